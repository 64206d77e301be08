/*
 * Builds the Wi-Fi & IPv6 tab and handles the DNS, hosts-file and QoS actions for the main form.
 * The tab is a TabControl with three sub-pages, switched by a HorizontalTabMenu linked to it.
 * Controls that other code in the form updates later are stored in fields. Button and checkbox
 * events hand async work to SafeRunAsync, together with a short label for the operation. The DNS,
 * hosts and QoS handlers share one sequence: check preconditions, show the wait cursor, run the
 * change through RunUiOperationAsync to get an (ok, msg) pair, write an audit entry, refresh the
 * affected view, then report msg in a message box.
 */
using System.Drawing;
using System.Diagnostics;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm : Form
{
    #region Wi-Fi & IPv6 Protocol Lab Tab Construction

    /// <summary>
    /// Assigns wifiScanStatusLabel, wifiGrid, wifiScanCheckBox, the three state labels and the
    /// seven protocol and route buttons as fields, so code that reads those fields must run after
    /// this method has built the page. The method returns the finished page without adding it
    /// anywhere; the caller places it in the form.
    /// </summary>
    private TabPage BuildWifiIpv6Tab()
    {
        var page = new TabPage("📶 Wi-Fi & IPv6")
        {
            BackColor = Theme.Canvas,
            Padding = new Padding(8)
        };

        var subTabs = new TabControl
        {
            Dock = DockStyle.Fill
        };

        // Sub-Tab 1: Wi-Fi Scanner & WLAN Autoconfiguration
        var wifiScanSubPage = new TabPage("📶 Wi-Fi Signal & WLAN Autoconfiguration")
        {
            BackColor = Theme.Canvas,
            Padding = new Padding(12)
        };

        var wifiScanLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1
        };
        // Row 0 sizes itself to the instruction banner's height, and row 1 takes all remaining
        // height for the card. The same two-row pattern is repeated for the IPv6 sub-page and the
        // advisor sub-page.
        wifiScanLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        wifiScanLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var wifiBanner = Theme.CreateInstructionBanner(
            "Wi-Fi Signal Inspection & Gaming WLAN Autoconfiguration Instructions",
            "1. Click 'Refresh WLAN Snapshot' to read Windows cached access points, signal levels, channels, and bands.  2. The WLAN autoconfiguration control disables automatic wireless connections. Use it only when you intend to manage connectivity manually.",
            Theme.Turquoise);
        wifiScanLayout.Controls.Add(wifiBanner, 0, 0);

        var wifiScanCard = new ModernGroupCard
        {
            Dock = DockStyle.Fill,
            AccentColor = Theme.Turquoise,
            Icon = "📶",
            Title = "Wi-Fi Signal Analyzer & WLAN Autoconfiguration",
            BadgeText = "WLAN Beacon",
            Padding = new Padding(18, 52, 18, 14),
            AutoSize = false
        };

        var wifiCardLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3
        };
        // The card uses three rows: a fixed 32 px status line, the grid stretching to fill the
        // middle, and a fixed 74 px footer that holds the button row and the caption under it.
        wifiCardLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
        wifiCardLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        wifiCardLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 74f));

        wifiScanStatusLabel = new Label
        {
            Text = "Reads Windows cached BSSID records; authentication is not inspected.",
            Font = Theme.SmallFont,
            ForeColor = Theme.Muted,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 4)
        };
        wifiCardLayout.Controls.Add(wifiScanStatusLabel, 0, 0);

        // Columns are added in the order SSID, BSSID, Signal, Channel, Radio, Security, so code
        // that adds rows to wifiGrid must pass six values in that positional order.
        wifiGrid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            BackgroundColor = Theme.Surface,
            BorderStyle = BorderStyle.None,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        Theme.ApplyGridStyle(wifiGrid);
        wifiGrid.Columns.Add("SSID", "Network (SSID)");
        wifiGrid.Columns.Add("BSSID", "Access point (BSSID)");
        wifiGrid.Columns.Add("Signal", "Signal");
        wifiGrid.Columns.Add("Channel", "Channel");
        wifiGrid.Columns.Add("Radio", "Band / Radio");
        wifiGrid.Columns.Add("Security", "Security");
        // In Fill mode the columns share the grid's width, but none can shrink below these
        // minimums. Together they need 160+150+85+85+120+240 = 840 px before the grid has to
        // scroll sideways.
        wifiGrid.Columns[0].MinimumWidth = 160;
        wifiGrid.Columns[1].MinimumWidth = 150;
        wifiGrid.Columns[2].MinimumWidth = 85;
        wifiGrid.Columns[3].MinimumWidth = 85;
        wifiGrid.Columns[4].MinimumWidth = 120;
        wifiGrid.Columns[5].MinimumWidth = 240;
        wifiCardLayout.Controls.Add(wifiGrid, 0, 1);

        // TopDown flow with WrapContents off stacks the inner button row above the caption label,
        // in the order they are added.
        var wifiActionPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(0, 6, 0, 0)
        };

        var flowLayout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        var refreshWifiBtn = Theme.CreateButton("📶 Refresh WLAN Snapshot", Theme.Turquoise, Color.White, false, 34);
        // The lambda delays the call until the click happens; "Wi-Fi Scan" is the operation name
        // given to SafeRunAsync.
        refreshWifiBtn.Click += (_, _) => SafeRunAsync(() => ReadWifiSnapshotAsync(), "Wi-Fi Scan");
        wifiScanCheckBox = new CheckBox
        {
            Text = "Disable WLAN automatic connection (manual reconnection may be required)",
            Font = Theme.BodyBoldFont,
            ForeColor = Theme.Navy,
            AutoSize = true,
            Margin = new Padding(16, 6, 0, 0)
        };
        // CheckedChanged fires on every change of Checked, including assignments from code.
        // Setting the box from code to show the current state therefore also starts
        // ToggleWifiBackgroundScanAsync.
        wifiScanCheckBox.CheckedChanged += (_, _) => SafeRunAsync(() => ToggleWifiBackgroundScanAsync(), "Toggle Wi-Fi Background Scan");

        flowLayout.Controls.AddRange(new Control[] { refreshWifiBtn, wifiScanCheckBox });
        wifiActionPanel.Controls.Add(flowLayout);

        wifiActionPanel.Controls.Add(new Label
        {
            Text = "Disabling WLAN autoconfiguration prevents Windows from automatically connecting this adapter. It does not guarantee lower latency.",
            Font = Theme.SmallFont,
            ForeColor = Theme.Muted,
            AutoSize = true,
            Margin = new Padding(0, 2, 0, 0)
        });

        wifiCardLayout.Controls.Add(wifiActionPanel, 0, 2);
        wifiScanCard.Controls.Add(wifiCardLayout);
        wifiScanLayout.Controls.Add(wifiScanCard, 0, 1);
        wifiScanSubPage.Controls.Add(wifiScanLayout);

        // Sub-Tab 2: IPv6 Protocol Binding Lab
        var ipv6LabSubPage = new TabPage("🌐 IPv6 & IPv4 Stack Management")
        {
            BackColor = Theme.Canvas,
            Padding = new Padding(12)
        };

        var ipv6Layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1
        };
        ipv6Layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        ipv6Layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var ipv6Banner = Theme.CreateInstructionBanner(
            "Dual-Stack Protocol Binding & Route Steering Guidance",
            "1. Protocol Bindings: Toggle IPv6 or IPv4 binding on your active adapter, or switch to pure IPv4 / pure IPv6 / dual-stack.  2. Route Precedence: Switch outbound prefix policy between 'Prefer IPv4 over IPv6' (0x20) and 'Prefer IPv6 over IPv4' (Windows default) without disabling protocols.",
            Theme.Blue);
        ipv6Layout.Controls.Add(ipv6Banner, 0, 0);

        var ipv6Card = new ModernGroupCard
        {
            Dock = DockStyle.Fill,
            AccentColor = Theme.Blue,
            Icon = "🌐",
            Title = "Dual-Stack IPv4 / IPv6 Bindings & Route Steering",
            BadgeText = "Stack Control",
            Padding = new Padding(20, 52, 20, 16),
            AutoSize = false
        };

        // AutoScroll lets this vertical stack of badges, headings, buttons and captions scroll
        // when the card is shorter than its content.
        var ipv6CardFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true
        };

        // With AutoSize on, a MaximumSize of width 1100 and height 0 makes the label wrap at 1100
        // px and grow downward instead of widening without limit.
        ipv6CardFlow.Controls.Add(new Label
        {
            Text = "Manage adapter protocol bindings (ms_tcpip & ms_tcpip6) and system route precedence for low-latency gaming and troubleshooting.",
            Font = Theme.BodyFont,
            ForeColor = Theme.DarkText,
            AutoSize = true,
            MaximumSize = new Size(1100, 0),
            Margin = new Padding(0, 0, 0, 12)
        });

        // State List Badges
        ipv6StateLabel = new Label
        {
            Text = "● IPv6 Protocol Binding: Inspecting...",
            Font = Theme.BodyBoldFont,
            ForeColor = Theme.BadgeInfoFg,
            BackColor = Theme.BadgeInfoBg,
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(8, 4, 8, 4),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 6)
        };

        ipv4StateLabel = new Label
        {
            Text = "● IPv4 Protocol Binding: Inspecting...",
            Font = Theme.BodyBoldFont,
            ForeColor = Theme.BadgeInfoFg,
            BackColor = Theme.BadgeInfoBg,
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(8, 4, 8, 4),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 6)
        };

        routePrecedenceLabel = new Label
        {
            Text = "⚡ Outbound Routing Precedence: Inspecting...",
            Font = Theme.BodyBoldFont,
            ForeColor = Theme.BadgeInfoFg,
            BackColor = Theme.BadgeInfoBg,
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(8, 4, 8, 4),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 16)
        };

        // AddRange keeps the order IPv6, IPv4, route precedence. Only the last badge has a 16 px
        // bottom margin, which separates the group from the heading below.
        ipv6CardFlow.Controls.AddRange(new Control[] { ipv6StateLabel, ipv4StateLabel, routePrecedenceLabel });

        // Individual Protocol Action Buttons
        ipv6CardFlow.Controls.Add(new Label
        {
            Text = "Adapter Protocol Bindings (ms_tcpip & ms_tcpip6)",
            Font = Theme.BodyBoldFont,
            ForeColor = Theme.Navy,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 8)
        });

        var protocolToggleFlow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 0, 0, 8) };
        // The buttons are stored in fields rather than locals so other code in the form can reach
        // them after construction.
        toggleIpv6Btn = Theme.CreateButton("Toggle IPv6 Binding (Enable / Disable)", Theme.Blue, Color.White, false, 34);
        toggleIpv6Btn.Click += (_, _) => SafeRunAsync(() => ToggleAdapterIpv6Async(), "Toggle IPv6");

        toggleIpv4Btn = Theme.CreateButton("Toggle IPv4 Binding (Enable / Disable)", Theme.Cobalt, Color.White, false, 34);
        toggleIpv4Btn.Click += (_, _) => SafeRunAsync(() => ToggleAdapterIpv4Async(), "Toggle IPv4");

        protocolToggleFlow.Controls.AddRange(new Control[] { toggleIpv6Btn, toggleIpv4Btn });
        ipv6CardFlow.Controls.Add(protocolToggleFlow);

        // Presets
        var presetToggleFlow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 0, 0, 6) };
        // The three preset buttons sit on one left-to-right row, and each starts its own async
        // method through SafeRunAsync.
        switchToPureIpv4Btn = Theme.CreateButton("Switch to Pure IPv4 (IPv4 On / IPv6 Off)", Theme.Cobalt, Color.White, false, 34);
        switchToPureIpv4Btn.Click += (_, _) => SafeRunAsync(() => SwitchToPureIpv4Async(), "Switch to Pure IPv4");

        switchToPureIpv6Btn = Theme.CreateButton("Switch to Pure IPv6 (IPv6 On / IPv4 Off)", Theme.Navy, Color.White, false, 34);
        switchToPureIpv6Btn.Click += (_, _) => SafeRunAsync(() => SwitchToPureIpv6Async(), "Switch to Pure IPv6");

        enableDualStackBtn = Theme.CreateButton("Enable Both (Dual-Stack)", Theme.SuccessGreen, Color.White, false, 34);
        enableDualStackBtn.Click += (_, _) => SafeRunAsync(() => EnableDualStackAsync(), "Enable Dual-Stack");

        presetToggleFlow.Controls.AddRange(new Control[] { switchToPureIpv4Btn, switchToPureIpv6Btn, enableDualStackBtn });
        ipv6CardFlow.Controls.Add(presetToggleFlow);

        ipv6CardFlow.Controls.Add(new Label
        {
            Text = "Disabling IPv6 on the active adapter forces pure IPv4 routing, eliminating lag and timeouts caused by broken ISP IPv6 routes. Switching to pure IPv6 enforces IPv6-only testing. Dual-stack keeps both active.",
            Font = Theme.SmallFont,
            ForeColor = Theme.Muted,
            AutoSize = true,
            MaximumSize = new Size(1100, 0),
            Margin = new Padding(0, 2, 0, 18)
        });

        // Route Precedence
        ipv6CardFlow.Controls.Add(new Label
        {
            Text = "Outbound Route Precedence (Windows Prefix Policies / RFC 3484)",
            Font = Theme.BodyBoldFont,
            ForeColor = Theme.Navy,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 8)
        });

        var routeToggleFlow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 0, 0, 6) };
        // This handler calls SetPreferIpv4Async, while preferIpv6Btn calls SetPreferIpv6Async, so
        // the two buttons set opposite precedence states instead of sharing one toggle.
        preferIpv4Btn = Theme.CreateButton("Prefer IPv4 Over IPv6 (Low-Latency Steering: 0x20)", Theme.Orange, Color.White, false, 34);
        preferIpv4Btn.Click += (_, _) => SafeRunAsync(() => SetPreferIpv4Async(), "Set IPv4 Preference");

        preferIpv6Btn = Theme.CreateButton("Prefer IPv6 Over IPv4 (Windows Default Precedence: 0x00)", Theme.Turquoise, Color.White, false, 34);
        preferIpv6Btn.Click += (_, _) => SafeRunAsync(() => SetPreferIpv6Async(), "Restore IPv6 Default Precedence");

        routeToggleFlow.Controls.AddRange(new Control[] { preferIpv4Btn, preferIpv6Btn });
        ipv6CardFlow.Controls.Add(routeToggleFlow);

        ipv6CardFlow.Controls.Add(new Label
        {
            Text = "Configures Windows prefix policy (DisabledComponents = 0x20) so IPv4 is preferred over IPv6 for dual-stack destinations while keeping both protocol stacks functional. Click 'Prefer IPv6' to restore default Windows behavior.",
            Font = Theme.SmallFont,
            ForeColor = Theme.Muted,
            AutoSize = true,
            MaximumSize = new Size(1100, 0),
            Margin = new Padding(0, 2, 0, 0)
        });

        ipv6Card.Controls.Add(ipv6CardFlow);
        ipv6Layout.Controls.Add(ipv6Card, 0, 1);
        ipv6LabSubPage.Controls.Add(ipv6Layout);

        subTabs.TabPages.Add(wifiScanSubPage);
        subTabs.TabPages.Add(ipv6LabSubPage);
        // The third sub-page keeps its grid in a local variable, so only its own button handler
        // can fill it.
        subTabs.TabPages.Add(BuildWifiAdvisorSubPage());

        // LinkTo connects the menu to subTabs, and the menu is used to switch between the three
        // pages added just above.
        var subTabMenu = new HorizontalTabMenu
        {
            Dock = DockStyle.Top,
            ActiveAccentColor = Theme.Turquoise,
            TabHeight = 44,
            Height = 54,
            BackColor = Theme.PaleBlue
        };
        subTabMenu.LinkTo(subTabs);

        // subTabs is added before subTabMenu, which puts the menu at the back of the z-order.
        // WinForms docks the back-most control first, so the menu takes the top 54 px and the Fill
        // tab control gets only the space below it. Reversing the two Add calls would let the tab
        // control extend under the menu.
        var contentWrapper = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas };
        contentWrapper.Controls.Add(subTabs);
        contentWrapper.Controls.Add(subTabMenu);

        page.Controls.Add(contentWrapper);
        return page;
    }

    /// <summary>
    /// Builds the crowding advisor page. Unlike the other sub-pages, its click handler does the
    /// scan and analysis itself, without SafeRunAsync.
    /// </summary>
    private TabPage BuildWifiAdvisorSubPage()
    {
        var page = new TabPage("📡 Wi-Fi Crowding Advisor")
        {
            BackColor = Theme.Canvas,
            Padding = new Padding(12)
        };

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var banner = Theme.CreateInstructionBanner(
            "Wi-Fi Channel Overlap & Co-Channel Interference Advisor",
            "Scans ambient BSSID beacon broadcasts to calculate channel contention. Identifies crowded channels causing airtime collision packet loss and suggests cleaner spectrum allocations.",
            Theme.Turquoise);
        layout.Controls.Add(banner, 0, 0);

        var card = new ModernGroupCard
        {
            Dock = DockStyle.Fill,
            AccentColor = Theme.Turquoise,
            Icon = "📡",
            Title = "Airtime Contention & Channel Crowding Analysis",
            BadgeText = "Spectrum Audit",
            Padding = new Padding(18, 52, 18, 14),
            AutoSize = false
        };

        // Row 0 gives the grid all the height, and row 1 is a fixed 48 px strip that holds the
        // single action button.
        var cardFlow = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2 };
        cardFlow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        cardFlow.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));

        var gridAdvisor = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            BackgroundColor = Theme.Surface,
            BorderStyle = BorderStyle.None,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        Theme.ApplyGridStyle(gridAdvisor);
        gridAdvisor.Columns.Add("Channel", "Radio Channel");
        gridAdvisor.Columns.Add("Count", "Competing Networks");
        gridAdvisor.Columns.Add("MaxSignal", "Peak Signal");
        gridAdvisor.Columns.Add("Assessment", "Interference Assessment");
        gridAdvisor.Columns[0].MinimumWidth = 140;
        gridAdvisor.Columns[1].MinimumWidth = 150;
        gridAdvisor.Columns[2].MinimumWidth = 100;
        gridAdvisor.Columns[3].MinimumWidth = 260;

        cardFlow.Controls.Add(gridAdvisor, 0, 0);

        // RightToLeft flow places the only button against the right edge of the strip.
        var actionPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 6, 0, 0) };
        var runAnalysisBtn = Theme.CreateButton("📡 Analyze Channel Crowding", Theme.Turquoise, Color.White, false, 34);
        // The button is disabled while the handler runs so a second click cannot start an
        // overlapping scan. The finally block re-enables it on success and on failure.
        runAnalysisBtn.Click += async (_, _) =>
        {
            runAnalysisBtn.Enabled = false;
            try
            {
                // ScanWifiNetworks runs on a thread-pool thread. Because the await resumes on the
                // WinForms UI context, the grid updates after it run on the UI thread.
                var scan = await Task.Run(NetworkService.ScanWifiNetworks);
                // The grid is cleared only after the scan has returned. If the scan throws, the
                // previous results stay visible.
                gridAdvisor.Rows.Clear();
                // Each score becomes one row: channel name, network count, peak signal and
                // assessment, in the column order defined above.
                var scores = WifiChannelAdvisor.AnalyzeCrowding(scan.Networks);
                foreach (var s in scores)
                {
                    // The peak signal is shown as a percentage string; for example, a
                    // MaxSignalPercent of 78 appears as "78%".
                    gridAdvisor.Rows.Add(s.ChannelName, s.NetworkCount, $"{s.MaxSignalPercent}%", s.Assessment);
                }
                // When the analysis yields no scores, one placeholder row takes their place, so an
                // empty result still shows text instead of a blank grid.
                if (gridAdvisor.Rows.Count == 0)
                {
                    gridAdvisor.Rows.Add("No Wi-Fi networks", "0", "0%", "No active ambient wireless beacons detected.");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the scan or the analysis is shown as an informational box,
                // with its message appended after a fixed prefix.
                MessageBox.Show(this, "Wi-Fi analysis unavailable: " + ex.Message, "Wi-Fi Advisor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                runAnalysisBtn.Enabled = true;
            }
        };

        actionPanel.Controls.Add(runAnalysisBtn);
        cardFlow.Controls.Add(actionPanel, 0, 1);

        card.Controls.Add(cardFlow);
        layout.Controls.Add(card, 0, 1);
        page.Controls.Add(layout);

        return page;
    }

    #endregion

    #region DNS Resolver

    /// <summary>
    /// The selected index is used directly as a position in Catalog.DnsResolvers, so the combo's
    /// items must follow the same order. An index of -1 (no selection) or one past the end leaves
    /// both address boxes unchanged.
    /// </summary>
    private void OnDnsPresetChanged()
    {
        int idx = dnsPresetCombo.SelectedIndex;
        if (idx >= 0 && idx < Catalog.DnsResolvers.Count)
        {
            var r = Catalog.DnsResolvers[idx];
            primaryDnsBox.Text = r.PrimaryIpv4;
            secondaryDnsBox.Text = r.SecondaryIpv4;
        }
    }

    /// <summary>
    /// The adapter check comes first, so a missing adapter is reported even when the process is not
    /// elevated. Either failed check returns before anything changes and before an audit entry is
    /// written.
    /// </summary>
    private async Task ApplySelectedDnsAsync()
    {
        if (selectedAdapter == null)
        {
            MessageBox.Show(this, "Please select an active network adapter in the TCP Optimizer tab first.", "Windows Connection Performance Suite", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to modify adapter DNS configuration.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Both addresses are trimmed and copied into locals. The operation lambda captures these
        // values, not the text boxes.
        string pDns = primaryDnsBox.Text.Trim();
        string sDns = secondaryDnsBox.Text.Trim();

        UseWaitCursor = true;
        var (ok, msg) = await RunUiOperationAsync(() => NetworkService.SetAdapterDns(selectedAdapter.Name, pDns, sDns));
        UseWaitCursor = false;

        // The audit entry is written whether or not the change succeeded, and records the adapter,
        // both addresses and the result message.
        BackupService.LogAudit($"DNS change on {selectedAdapter.Name}: {pDns} / {sDns} - {msg}");
        // The refresh finishes before the message box opens, so the form behind the dialog already
        // shows the outcome.
        await RefreshAllDataAsync();
        MessageBox.Show(this, msg, ok ? "DNS Updated" : "DNS Update Notice", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    #endregion

    #region Hosts Editor

    private async Task ReloadHostsContentAsync()
    {
        // The prompt appears only when hostsEdits reports that the editor text differs from the
        // last accepted content. Any answer other than Yes cancels the reload.
        if (hostsEdits.IsDirty(hostsEditorBox.Text) &&
            MessageBox.Show(this, "Discard unsaved hosts edits and reload from disk?", "Unsaved hosts edits", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        // InspectAsync receives a description, the reader and a callback. AcceptHosts gets the
        // text read from disk, and that makes it the new accepted baseline.
        await InspectAsync("Reloading hosts content", NetworkService.ReadHostsFile, text =>
        {
            AcceptHosts(text);
            statusLabel.Text = "Hosts content reloaded.";
        });
    }

    private async Task SaveHostsContentAsync()
    {
        // Saving checks elevation but not the dirty state, so an unchanged buffer is still
        // written.
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to edit the Windows hosts file.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        UseWaitCursor = true;
        // The editor text is captured before the await, so the value that was saved is the same
        // value later passed to Accept.
        string content = hostsEditorBox.Text;
        var (ok, msg) = await RunUiOperationAsync(() => NetworkService.SaveHostsFile(content));
        UseWaitCursor = false;
        // The baseline moves only on success. After a failed save the edits still count as
        // unsaved, and ReloadHostsContentAsync will still ask before discarding them.
        if (ok)
        {
            hostsEdits.Accept(content);
            hostsStatusLabel.Text = "Hosts content saved.";
        }
        BackupService.LogAudit($"Hosts save success={ok}: {msg}");
        MessageBox.Show(this, msg, ok ? "Hosts File Saved" : "Hosts Save Error", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
    }

    #endregion

    #region QoS Policies

    private async Task RefreshActiveQosPoliciesAsync()
    {
        // InspectAsync reports through its bool result whether the read succeeded. On success the
        // callback fills the list; on failure the list is emptied and shows a note pointing to the
        // status text.
        if (!await InspectAsync("Reading QoS policies", NetworkService.GetActiveQosPolicies,
            policies =>
            {
                SetQosItems(policies);
                statusLabel.Text = "QoS policies refreshed.";
            }))
        {
            SetQosItems(new List<string>(), "QoS inspection unavailable; see status.");
        }
    }

    /// <summary>
    /// The profile is passed through unchanged to NetworkService.ApplyGameQosPolicy. Without
    /// elevation the method returns before any audit entry or refresh.
    /// </summary>
    private async Task ApplyGameQosAsync(QosGameProfile profile)
    {
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to create Windows QoS network policies.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        UseWaitCursor = true;
        var (ok, msg) = await RunUiOperationAsync(() => NetworkService.ApplyGameQosPolicy(profile));
        UseWaitCursor = false;

        BackupService.LogAudit($"QoS result success={ok}: {msg}");
        // The policy list is reloaded even when applying failed, so it reflects whatever Windows
        // now holds before the result box appears.
        await RefreshActiveQosPoliciesAsync();
        MessageBox.Show(this, msg, "Gaming QoS Policy", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    #endregion
}
