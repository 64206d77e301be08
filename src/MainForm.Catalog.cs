using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm
{
    private TabPage BuildGamingLatencyTab()
    {
        // The tab has an outer two-row layout: the guidance banner sits in an auto-sized row 0,
        // and row 1 takes the remaining height for a 60/40 grid of setting cards and the guide
        // panel.
        TabPage tab = new TabPage("🎮 Gaming & Latency")
        {
            BackColor = Theme.Canvas,
            Padding = new Padding(10)
        };

        TableLayoutPanel mainLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1
        };
        // Row 0 sizes to the banner so that row 1, at 100 percent, gets everything that is left.
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        InstructionCard guidanceCard = Theme.CreateInstructionBanner(
            "Gaming & Anti-Lag Latency Optimization Guidance",
            "1. Review legacy TCP ACK and buffering overrides; effects depend on Windows and application behavior.  " +
            "2. Disable Windows Network Throttling and use a documented System Responsiveness value such as 10 or 20; effects vary by workload.  " +
            "3. Use 'Stage All Gaming Tweaks' or tune parameters individually.",
            Theme.Orange);
        mainLayout.Controls.Add(guidanceCard, 0, 0);

        TableLayoutPanel contentGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            BackColor = Color.Transparent
        };
        contentGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
        contentGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));

        // --- LEFT COLUMN: TCP TWEAKS ---
        TableLayoutPanel leftLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = 3,
            AutoSize = true,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 0, 8, 0)
        };
        leftLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // 1. Network Adapter Anti-Lag Card
        ModernGroupCard groupAdapter = new ModernGroupCard
        {
            Title = "Network Adapter Anti-Lag & Immediate ACK",
            Icon = "🎮",
            AccentColor = Theme.Orange,
            ItemCount = 3,
            Dock = DockStyle.Fill,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 14)
        };
        TableLayoutPanel tableAdapter = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 3,
            AutoSize = true,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 2, 0, 2)
        };
        tableAdapter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 63));
        tableAdapter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 37));

        // The row counter advances only when a row is added, so skipping MTU leaves no empty row
        // in the table.
        int rAdapter = 0;
        foreach (SettingDefinition s in Catalog.AdapterSettings)
        {
            if (s.Key == "MTU")
            {
                continue; // Exclude MTU from Gaming tab
            }

            // Every row on this tab registers with gamingControlCombos and OnGamingSettingHover,
            // so these controls are tracked separately from rows built elsewhere with other
            // collections.
            AddModernSettingRow(tableAdapter, rAdapter++, s, gamingControlCombos, OnGamingSettingHover);
        }
        groupAdapter.Controls.Add(tableAdapter);
        leftLayout.Controls.Add(groupAdapter, 0, 0);

        // 2. MMCSS & Throttling Card
        ModernGroupCard groupGlobal = new ModernGroupCard
        {
            Title = "Multimedia Class Scheduler (MMCSS) & Throttling",
            Icon = "⚡",
            AccentColor = Theme.Cobalt,
            ItemCount = 8,
            Dock = DockStyle.Fill,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 14)
        };
        TableLayoutPanel tableGlobal = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 8,
            AutoSize = true,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 2, 0, 2)
        };
        tableGlobal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 63));
        tableGlobal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 37));

        // The order of this array sets the order of the rows; a key with no match in
        // Catalog.GlobalSettings is skipped without leaving a gap.
        string[] gamingKeys = new[]
        {
            "NetworkThrottlingIndex",
            "SystemResponsiveness",
            "MMCSSGamePriority",
            "MMCSSGpuPriority",
            "MMCSSSchedulingCategory",
            "MMCSSClockRate",
            "MMCSSBackgroundOnly",
            "MMCSSAffinity"
        };
        int rGlobal = 0;
        foreach (string key in gamingKeys)
        {
            // The key comparison ignores case, and when several definitions match, only the first
            // is used.
            SettingDefinition? def = Catalog.GlobalSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (def != null)
            {
                AddModernSettingRow(tableGlobal, rGlobal++, def, gamingControlCombos, OnGamingSettingHover);
            }
        }
        groupGlobal.Controls.Add(tableGlobal);
        leftLayout.Controls.Add(groupGlobal, 0, 1);

        // 3. Memory, Ports, & DNS Card
        ModernGroupCard groupMemory = new ModernGroupCard
        {
            Title = "Network Memory, Port Allocation & Host Cache",
            Icon = "🚀",
            AccentColor = Theme.Turquoise,
            ItemCount = 12,
            Dock = DockStyle.Fill,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 14)
        };
        TableLayoutPanel tableMemory = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 12,
            AutoSize = true,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 2, 0, 2)
        };
        tableMemory.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 63));
        tableMemory.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 37));

        // This works like gamingKeys: each key found in Catalog.GlobalSettings becomes a row in
        // this order, and keys that are not found are dropped.
        string[] memoryKeys = new[]
        {
            "MaxUserPort",
            "TcpTimedWaitDelay",
            "LargeSystemCache",
            "LanmanServerSize",
            "DnsPriority",
            "LocalPriority",
            "HostsPriority",
            "NetbtPriority",
            "NegativeCacheTime",
            "MaxConnectionsPerServer",
            "MaxConnectionsPer1_0Server",
            "SynAttackProtect"
        };
        int rMem = 0;
        foreach (string key in memoryKeys)
        {
            SettingDefinition? def = Catalog.GlobalSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (def != null)
            {
                AddModernSettingRow(tableMemory, rMem++, def, gamingControlCombos, OnGamingSettingHover);
            }
        }
        groupMemory.Controls.Add(tableMemory);
        leftLayout.Controls.Add(groupMemory, 0, 2);

        contentGrid.Controls.Add(leftLayout, 0, 0);

        // --- RIGHT COLUMN: GUIDE AND QUICK ACTIONS ---
        ModernGroupCard groupInfo = new ModernGroupCard
        {
            Title = "How Gaming Tweaks Work",
            Icon = "ℹ️",
            AccentColor = Theme.Cobalt,
            BadgeText = "Low-Latency Guide",
            Dock = DockStyle.Fill
        };

        FlowLayoutPanel infoPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false
        };

        // The label is stored in a field so the hover handler can replace its text later; the
        // starting MaximumSize width of 600 holds until the panel first raises SizeChanged.
        gamingSettingHelpLabel = new Label
        {
            Text = "Select or hover over any tweak on the left to inspect its registry path, default behavior, and latency benefits.\r\n\r\n" +
                   "• Nagle's Algorithm (TCPNoDelay): When enabled by default, Windows bundles small packets together before sending. Legacy overrides may not affect modern applications. Measure behavior before and after a change.\r\n\r\n" +
                   "• TCP Ack Frequency: Setting to 1 forces Windows to ACK every received packet immediately without waiting for a 200ms delayed timer.\r\n\r\n" +
                   "• System Responsiveness: MMCSS uses this value for scheduling background work. Values below 10 are treated as 20; this is not a foreground CPU guarantee.",
            Font = Theme.BodyFont,
            ForeColor = Theme.DarkText,
            AutoSize = true,
            MaximumSize = new Size(600, 0),
            Margin = new Padding(0, 0, 0, 20)
        };

        // Keeps the wrapped label inside the panel: width = max(180, client width − 16), so a 400
        // px panel gives 384 and a 150 px panel stays at 180. A height of 0 in MaximumSize leaves
        // the height unlimited, and the property is assigned only when the width actually changes.
        infoPanel.SizeChanged += (_, _) =>
        {
            int width = Math.Max(180, infoPanel.ClientSize.Width - 16);
            if (gamingSettingHelpLabel.MaximumSize.Width != width)
            {
                gamingSettingHelpLabel.MaximumSize = new Size(width, 0);
            }
        };

        infoPanel.Controls.Add(gamingSettingHelpLabel);

        Button btnApplyAllGaming = Theme.CreateButton("Stage All Gaming Tweaks", Theme.Orange, Color.White, false, 34);
        // ApplyPreset("gaming") only stages the changes; the message box tells the user that
        // nothing is applied until 'Apply Changes' is clicked.
        btnApplyAllGaming.Click += (_, _) =>
        {
            ApplyPreset("gaming");
            MessageBox.Show(this, "All Gaming & Low Latency tweaks staged into pending list!\r\nClick 'Apply Changes' when ready.", "Windows Connection Performance Suite", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        infoPanel.Controls.Add(btnApplyAllGaming);

        groupInfo.Controls.Add(infoPanel);
        contentGrid.Controls.Add(groupInfo, 1, 0);

        mainLayout.Controls.Add(contentGrid, 0, 1);
        tab.Controls.Add(mainLayout);
        return tab;
    }

    /// <summary>
    /// Both properties can be read within the assembly but can be set only inside MainForm.
    /// </summary>
    internal Task? InitialInspection { get; private set; }
    internal bool InitialInspectionStarted { get; private set; }

    /// <summary>
    /// Runs read on the thread pool, then runs apply with its result; it returns true only when
    /// apply has run. It returns false immediately if another inspection holds
    /// inspectionCancellation or the form is disposed, so two calls never overlap. It also returns
    /// false on cancellation, on any exception from read or apply, and when the form is disposed
    /// while read is running.
    /// </summary>
    private async Task<bool> InspectAsync<T>(string label, Func<T> read, Action<T> apply)
    {
        if (inspectionCancellation is not null || IsDisposed)
        {
            return false;
        }
        using CancellationTokenSource cancellation = new();
        // Publishing the token source in the shared field is what blocks other calls, and it makes
        // the running inspection cancellable; the field is cleared in the finally block so the
        // next inspection can start.
        inspectionCancellation = cancellation;
        (Control Control, bool Enabled)[] controls = Controls.Cast<Control>().Where(c => c != statusStrip).Select(c => (c, c.Enabled)).ToArray();
        foreach ((Control Control, _) in controls)
        {
            Control.Enabled = false;
        }
        cancelInspectionButton.Visible = true;
        statusLabel.Text = label + "…";
        UseWaitCursor = true;
        try
        {
            T result = await Task.Run(() =>
            {
                // The token is exposed through CommandRunner.InspectionCancellation on the worker
                // thread for the duration of read, and it is set back to CancellationToken.None in
                // finally whether read returns or throws.
                CommandRunner.InspectionCancellation.Value = cancellation.Token;
                try
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    return read();
                }
                finally
                {
                    CommandRunner.InspectionCancellation.Value = CancellationToken.None;
                }
            }, cancellation.Token);
            // A cancel requested after read finished is still honoured here, so its result is
            // thrown away and never applied.
            cancellation.Token.ThrowIfCancellationRequested();
            if (IsDisposed)
            {
                return false;
            }
            // When awaited from the UI thread, execution resumes on that thread, which lets apply
            // update controls.
            apply(result);
            return true;
        }
        catch (OperationCanceledException)
        {
            if (!IsDisposed)
            {
                statusLabel.Text = "Inspection cancelled; previous displayed data was retained.";
            }
            return false;
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                SetInspectionStatus(label + " failed: " + ex.Message);
            }
            return false;
        }
        finally
        {
            inspectionCancellation = null;
            if (!IsDisposed)
            {
                // The recorded Enabled values are restored only while the form still exists; a
                // disposed form is left alone.
                foreach ((Control control, bool enabled) in controls)
                {
                    control.Enabled = enabled;
                }
                cancelInspectionButton.Visible = false;
                UseWaitCursor = false;
            }
        }
    }
    private async Task RefreshAllDataAsync()
    {
        // The current selection is captured on the UI thread before the read, because the read
        // delegate runs on a worker thread and uses only this id.
        string? selectedId = (adapterCombo.SelectedItem as NetworkAdapterInfo)?.Id ?? selectedAdapter?.Id;
        await InspectAsync("Reading network configuration", () =>
        {
            List<string> notices = new List<string>();
            List<NetworkAdapterInfo> loadedAdapters = NetworkService.GetNetworkAdapters();
            // The same adapter is reselected by Id when it still exists; otherwise the first
            // adapter is used, and an empty list gives null, which skips every per-adapter read
            // below.
            NetworkAdapterInfo? loadedSelected = loadedAdapters.FirstOrDefault(a => a.Id == selectedId) ?? loadedAdapters.FirstOrDefault();
            Dictionary<string, string> loadedTcp = NetworkService.ReadCurrentTcpGlobalSettings();
            Dictionary<string, string> loadedAdapterSettings = loadedSelected is null ? new Dictionary<string, string>() : NetworkService.ReadAdapterSettings(loadedSelected.Id);
            string? driverPath = loadedSelected is null ? null : NetworkService.FindDriverSubKey(loadedSelected.Id);
            // Optional reads through the scope, which records a failed read as a notice and keeps
            // the fallback.
            var scope = new AdapterInspectionScope { notices = notices, path = driverPath ?? "", selected = loadedSelected! };
            T Optional<T>(Func<T> read, T fallback, string feature) => scope.ReadSafely(read, fallback, feature);
            // Driver properties are read only when a driver subkey was found; otherwise an empty
            // dictionary stands in.
            Dictionary<string, DriverPropertyState> driver = Optional(() => driverPath is null ? new Dictionary<string, DriverPropertyState>() : scope.ReadDriverProperties(), new Dictionary<string, DriverPropertyState>(), "Driver inspection");
            // WLAN state stays null, meaning unknown, when no adapter is selected or when the
            // adapter's Id is not among the interfaces returned by
            // NetworkInterface.GetAllNetworkInterfaces.
            bool? wifi = loadedSelected is null || !NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Id == loadedSelected.Id)
                ? null
                : Optional(() => scope.ReadWifi(), (bool?)null, "WLAN state");
            bool? ipv6Binding = loadedSelected is null ? null : Optional(() => scope.ReadIpv6(), (bool?)null, "IPv6 binding read");
            bool? ipv4Binding = loadedSelected is null ? null : Optional(() => scope.ReadIpv4(), (bool?)null, "IPv4 binding read");
            // If this read fails, the fallback false makes the precedence label show IPv6 as
            // preferred.
            bool ipv4Precedence = Optional(NetworkService.ReadIpv4Precedence, false, "IPv4 precedence read");
            string? hosts = Optional(NetworkService.ReadHostsFile, null, "Hosts read");
            List<string> qos = Optional(NetworkService.GetActiveQosPolicies, new List<string>(), "QoS unavailable");
            // Backups and audit logs are loaded without the Optional wrapper, so a failure there
            // throws, and InspectAsync reports it as a failed inspection and applies nothing.
            return new InspectionState(loadedAdapters, loadedSelected, loadedTcp, loadedAdapterSettings, driverPath, driver, wifi, hosts, qos, BackupService.LoadAllBackups(), BackupService.ReadAuditLogs(), notices, ipv6Binding, ipv4Binding, ipv4Precedence);
        }, state =>
        {
            // The flag is set for the whole apply step and cleared in finally, even if one of the
            // update helpers throws.
            isUpdatingUi = true;
            try
            {
                adapters = state.Adapters;
                selectedAdapter = state.Selected;
                adapterCombo.Items.Clear();
                adapterCombo.Items.AddRange(adapters.Cast<object>().ToArray());
                // The combo is refilled from the new adapter list and then pointed at the adapter
                // chosen during the read, which may be null.
                adapterCombo.SelectedItem = selectedAdapter;
                currentTcpSettings = state.Tcp;
                currentAdapterSettings = state.Adapter;
                inspectedDriverPath = state.DriverPath;
                driverStates = state.Driver;
                wifiAutoconfig = state.Wifi;
                ipv6BindingState = state.Ipv6Binding;
                ipv4BindingState = state.Ipv4Binding;
                ipv4PrecedenceState = state.Ipv4Precedence;

                UpdateAdapterTelemetryLabel();
                UpdateAdapterCardBadge();
                UpdateUiWithCurrentSettings();
                UpdateDriverTabInfo();
                UpdateWifiState();
                UpdateIpv6AndIpv4State();
                // The editor is reloaded only when the hosts file was read and
                // hostsEdits.CanReload approves the current editor text with discard false.
                if (state.Hosts != null && hostsEdits.CanReload(hostsEditorBox.Text, discard: false))
                {
                    AcceptHosts(state.Hosts);
                }
                SetBackupItems(state.Backups);
                // When the QoS read failed, its notice starts with the "QoS unavailable" label,
                // and that notice replaces the empty-list placeholder.
                SetQosItems(state.Qos, state.Notices.FirstOrDefault(n => n.StartsWith("QoS unavailable", StringComparison.Ordinal)));
                auditLogTextBox.Text = state.Logs;
                RefreshDiagnostics();
                // With no notices the status shows a refresh time; otherwise every notice is
                // joined with " | ".
                SetInspectionStatus(state.Notices.Count == 0 ? $"Settings refreshed at {DateTime.Now:T}." : string.Join(" | ", state.Notices));
            }
            finally
            {
                isUpdatingUi = false;
            }
        });
    }
    /// <summary>
    /// Puts the full text in the tooltip and a single-line version in the status label. Line breaks
    /// become single spaces, and anything longer than 178 characters is cut to 177 plus an
    /// ellipsis: a 200-character message shows 177 + "…" = 178 characters, while one of exactly 178
    /// is shown unchanged.
    /// </summary>
    private void SetInspectionStatus(string text)
    {
        statusLabel.ToolTipText = text;
        string compact = string.Join(" ", text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        statusLabel.Text = compact.Length <= 178 ? compact : compact.Substring(0, 177) + "…";
    }

    /// <summary>
    /// Every pending change passes through PendingScope.Capture together with the adapter list, the
    /// current selection and both adapter-scope checkbox states, so the scope is taken from the
    /// state at the moment the change is staged.
    /// </summary>
    private PendingChange CreatePendingChange(string key, string category, string name, string target, string current, string value) =>
        PendingScope.Capture(new PendingChange(key, category, name, target, current, value), adapters, selectedAdapter, dontModifyAdaptersCheck.Checked, modifyAllAdaptersCheck.Checked);
    /// <summary>
    /// The accepted text is recorded in hostsEdits before it is put in the editor, so the tracker
    /// and the editor hold the same content and the status can report no unsaved edits.
    /// </summary>
    private void AcceptHosts(string text)
    {
        hostsEdits.Accept(text);
        hostsEditorBox.Text = text;
        hostsStatusLabel.Text = "Hosts content loaded; no unsaved edits.";
    }

    private void UpdateWifiState()
    {
        // The previous flag value is saved and restored rather than cleared, so calling this
        // during RefreshAllDataAsync, where the flag is already true, leaves it true for the rest
        // of that update.
        bool previous = isUpdatingUi;
        isUpdatingUi = true;
        try
        {
            // The checkbox can be used only when the WLAN state is known and the process is an
            // administrator. It is checked when automatic connection is currently off, so an
            // unknown (null) state shows unchecked and disabled.
            wifiScanCheckBox.Enabled = wifiAutoconfig.HasValue && isAdministrator;
            wifiScanCheckBox.Checked = wifiAutoconfig == false;
            wifiScanCheckBox.Text = wifiAutoconfig.HasValue
                ? "Disable WLAN automatic connection (currently " + (wifiAutoconfig.Value ? "enabled" : "disabled") + ")"
                : "WLAN automatic connection unavailable for this adapter";
        }
        finally
        {
            isUpdatingUi = previous;
        }
    }

    private void UpdateIpv6AndIpv4State()
    {
        // Returns without doing anything when the labels have not been created.
        if (ipv6StateLabel is null || ipv4StateLabel is null || routePrecedenceLabel is null)
        {
            return;
        }

        bool selectedExists = selectedAdapter != null;
        bool ipv6Active = ipv6BindingState ?? false;
        bool ipv4Active = ipv4BindingState ?? false;

        // Each binding has three states: known shows bound or unbound; null with an adapter
        // selected shows "Inspecting..."; null with no adapter selected shows "No adapter
        // selected".
        string ipv6Text = ipv6BindingState.HasValue
            ? (ipv6Active ? "Active / Enabled (Bound to ms_tcpip6)" : "Inactive / Disabled (Unbound from ms_tcpip6)")
            : (selectedExists ? "Inspecting..." : "No adapter selected");
        string ipv4Text = ipv4BindingState.HasValue
            ? (ipv4Active ? "Active / Enabled (Bound to ms_tcpip)" : "Inactive / Disabled (Unbound from ms_tcpip)")
            : (selectedExists ? "Inspecting..." : "No adapter selected");

        // Only a confirmed true shows IPv4 preference; false and null both show the IPv6 default
        // text.
        string precedenceText = ipv4PrecedenceState == true
            ? "Prefer IPv4 over IPv6 (Low-Latency Steering: Prefix Policy 0x20 Active)"
            : "Prefer IPv6 over IPv4 (Windows Default / Native Dual-Stack: Prefix Policy 0x00)";

        ipv6StateLabel.Text = "● IPv6 Protocol Binding: " + ipv6Text;
        ipv6StateLabel.ForeColor = ipv6BindingState.HasValue ? (ipv6Active ? Theme.BadgeActiveFg : Theme.BadgeInactiveFg) : Theme.BadgeInactiveFg;
        ipv6StateLabel.BackColor = ipv6BindingState.HasValue ? (ipv6Active ? Theme.BadgeActiveBg : Theme.BadgeInactiveBg) : Theme.BadgeInactiveBg;

        ipv4StateLabel.Text = "● IPv4 Protocol Binding: " + ipv4Text;
        ipv4StateLabel.ForeColor = ipv4BindingState.HasValue ? (ipv4Active ? Theme.BadgeActiveFg : Theme.BadgeInactiveFg) : Theme.BadgeInactiveFg;
        ipv4StateLabel.BackColor = ipv4BindingState.HasValue ? (ipv4Active ? Theme.BadgeActiveBg : Theme.BadgeInactiveBg) : Theme.BadgeInactiveBg;

        routePrecedenceLabel.Text = "⚡ Outbound Routing Precedence: " + precedenceText;
        routePrecedenceLabel.ForeColor = ipv4PrecedenceState == true ? Theme.BadgePendingFg : Theme.BadgeInfoFg;
        routePrecedenceLabel.BackColor = ipv4PrecedenceState == true ? Theme.BadgePendingBg : Theme.BadgeInfoBg;

        // Update one-click action button availability
        bool adminState = isAdministrator && selectedExists;
        if (toggleIpv6Btn != null)
        {
            toggleIpv6Btn.Enabled = adminState && ipv6BindingState.HasValue;
        }
        if (toggleIpv4Btn != null)
        {
            toggleIpv4Btn.Enabled = adminState && ipv4BindingState.HasValue;
        }
        if (switchToPureIpv4Btn != null)
        {
            switchToPureIpv4Btn.Enabled = adminState && (ipv6BindingState == true || ipv4BindingState != true);
        }
        if (switchToPureIpv6Btn != null)
        {
            switchToPureIpv6Btn.Enabled = adminState && (ipv4BindingState == true || ipv6BindingState != true);
        }
        if (enableDualStackBtn != null)
        {
            enableDualStackBtn.Enabled = adminState && (ipv6BindingState != true || ipv4BindingState != true);
        }
        if (preferIpv4Btn != null)
        {
            // Changing the precedence is a system-wide setting, so these two buttons depend only
            // on administrator rights and not on an adapter selection.
            preferIpv4Btn.Enabled = isAdministrator;
        }
        if (preferIpv6Btn != null)
        {
            preferIpv6Btn.Enabled = isAdministrator;
        }
    }
    /// <summary>
    /// Rebuilds the backup list and keeps the previous selection by snapshot Id. If that Id is
    /// gone, the first item is selected; an empty list leaves nothing selected, and if several
    /// items share the Id, the first one is chosen.
    /// </summary>
    private void SetBackupItems(List<(string Path, BackupSnapshot Snapshot)> backups)
    {
        string? selected = (backupsListBox.SelectedItem as BackupListItem)?.Snapshot.Id;
        backupsListBox.Items.Clear();
        foreach ((string path, BackupSnapshot snapshot) in backups)
        {
            backupsListBox.Items.Add(new BackupListItem(path, snapshot));
        }
        backupsListBox.SelectedItem = backupsListBox.Items.Cast<BackupListItem>().FirstOrDefault(b => b.Snapshot.Id == selected);
        if (backupsListBox.SelectedIndex < 0 && backupsListBox.Items.Count > 0)
        {
            backupsListBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// An empty policy list is never left blank: the failure notice, or a "none configured"
    /// message, is added as a plain string item, so code reading this list can find a non-policy
    /// entry in it.
    /// </summary>
    private void SetQosItems(List<string> policies, string? failure = null)
    {
        qosActiveListBox.Items.Clear();
        foreach (string policy in policies)
        {
            qosActiveListBox.Items.Add(policy);
        }
        if (policies.Count == 0)
        {
            qosActiveListBox.Items.Add(failure ?? "No application QoS policies configured.");
        }
    }
}
