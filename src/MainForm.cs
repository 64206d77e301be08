/*
 * Builds the main window: a menu bar, a gradient header with the title, an admin badge and
 * quick-action buttons, eleven tab pages with a pill-style section menu, an execution card and a
 * status strip. Menu items and header buttons either run work through SafeRunAsync, stage presets
 * by key, or jump to a tab by a fixed index. Those indexes only stay correct while BuildLayout
 * adds the pages in the same order. The adapter, settings and pending-change properties all read
 * and write the shared appState, so every partial of the form sees one copy of that state. The
 * badge and telemetry updaters redraw the header from selectedAdapter whenever they are called.
 */
using System.Drawing.Text;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace FennoRio.TcpTweaker;

/// <summary>
/// Main window of the network stack optimizer: menu bar, header with quick actions, horizontal section navigation,
/// tuning and diagnostics tabs, and a status bar.
/// </summary>
public sealed partial class MainForm : Form
{
    // Delegated state properties pointing to centralized AppState
    private List<NetworkAdapterInfo> adapters { get => appState.Adapters; set => appState.Adapters = value; }
    /// <summary>
    /// Forwards to appState, so changing the selection here changes it for every part of the form
    /// that reads appState; null means no adapter is chosen, and both header updaters below handle
    /// that case.
    /// </summary>
    private NetworkAdapterInfo? selectedAdapter { get => appState.SelectedAdapter; set => appState.SelectedAdapter = value; }
    private Dictionary<string, string> currentTcpSettings { get => appState.CurrentTcpSettings; set => appState.CurrentTcpSettings = value; }
    private Dictionary<string, string> currentAdapterSettings { get => appState.CurrentAdapterSettings; set => appState.CurrentAdapterSettings = value; }
    /// <summary>
    /// Has no setter, so callers add to or remove from the shared dictionary instead of replacing
    /// it.
    /// </summary>
    private Dictionary<string, PendingChange> pendingChanges => appState.PendingChanges;

    protected override CreateParams CreateParams
    {
        get
        {
            // Starts from the base parameters so the styles WinForms already sets are kept, and
            // the OR only adds one extended-style bit.
            CreateParams cp = base.CreateParams;
            cp.ExStyle |= 0x02000000; // WS_EX_COMPOSITED: critical for flicker-free async background redraw updates
            return cp;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        // The base call runs first so the native Handle exists before the icons are stamped onto
        // it.
        base.OnHandleCreated(e);
        // A form without an Icon skips stamping and keeps the default window icon.
        if (Icon != null)
        {
            AppIconHelper.StampWindowIcons(Handle, Icon);
        }
    }

    // === Main menu bar ===
    private void BuildMenu()
    {
        // The custom renderer draws the menu in the theme colours; the padding gives the bar its
        // height.
        MenuStrip menu = new()
        {
            BackColor = Theme.Surface,
            ForeColor = Theme.Navy,
            Font = Theme.BodyBoldFont,
            Padding = new Padding(12, 6, 12, 6),
            Renderer = new FennoRioMenuRenderer()
        };

        // 📁 File Menu
        ToolStripMenuItem fileMenu = new("📁 File");
        // Async actions go through SafeRunAsync along with a label naming the action, while import
        // runs directly on the click.
        fileMenu.DropDownItems.Add("📤 Export Configuration Snapshot...", null, (_, _) => SafeRunAsync(ExportBackupAsync, "Export Backup"));
        fileMenu.DropDownItems.Add("📥 Import Configuration Snapshot...", null, (_, _) => ImportBackup());
        fileMenu.DropDownItems.Add("💾 Quick Backup Snapshot", null, (_, _) => SafeRunAsync(CreateManualSnapshotAsync, "Create Snapshot"));
        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        fileMenu.DropDownItems.Add("📂 Open Backups Directory", null, (_, _) => OpenDirectory(BackupService.BackupDirectory));
        fileMenu.DropDownItems.Add("📜 Open Audit Logs Directory", null, (_, _) => OpenDirectory(BackupService.LogDirectory));
        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        // The File menu repeats some preset entries by the same string keys ("defaults",
        // "optimal", "gaming") that the Presets menu uses, so both menus stage the same profile.
        fileMenu.DropDownItems.Add("↺ Stage Windows Baseline", null, (_, _) => ApplyPreset("defaults"));
        fileMenu.DropDownItems.Add("⚡ Stage Optimal Profile", null, (_, _) => ApplyPreset("optimal"));
        fileMenu.DropDownItems.Add("🎮 Stage Gaming Profile", null, (_, _) => ApplyPreset("gaming"));
        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        fileMenu.DropDownItems.Add("❌ Exit Application", null, (_, _) => Close());

        // ⚡ Presets Menu
        ToolStripMenuItem presetsMenu = new("⚡ Presets");
        presetsMenu.DropDownItems.Add("🚀 Apply Optimal Performance Preset", null, (_, _) => ApplyPreset("optimal"));
        presetsMenu.DropDownItems.Add("🎮 Apply Ultra-Low Gaming & Latency Preset", null, (_, _) => ApplyPreset("gaming"));
        presetsMenu.DropDownItems.Add("🎬 Apply High-Throughput Streaming Preset", null, (_, _) => ApplyPreset("broadband"));
        presetsMenu.DropDownItems.Add("💼 Apply Corporate / Office Safe Preset", null, (_, _) => ApplyPreset("balanced"));
        presetsMenu.DropDownItems.Add(new ToolStripSeparator());
        presetsMenu.DropDownItems.Add("↺ Restore Clean Windows Baseline", null, (_, _) => ApplyPreset("defaults"));
        presetsMenu.DropDownItems.Add(new ToolStripSeparator());
        // Index 4 is the Presets tab in the order BuildLayout adds pages; inserting or reordering
        // a page silently sends this item, and the other hard-coded indexes, to the wrong tab.
        presetsMenu.DropDownItems.Add("📋 View Full Presets Matrix...", null, (_, _) => mainTabs.SelectedIndex = 4);

        // 🛠 Tools Menu
        ToolStripMenuItem toolsMenu = new("🛠 Tools");
        toolsMenu.DropDownItems.Add("🛡 Create Windows System Restore Point", null, (_, _) => SafeRunAsync(CreateRestorePointAsync, "Create Restore Point"));
        toolsMenu.DropDownItems.Add("🧹 Flush & Purge Windows DNS Cache", null, (_, _) => SafeRunAsync(FlushDnsAsync, "Flush DNS"));
        toolsMenu.DropDownItems.Add("⚡ Full Reset Winsock & TCP/IP Stack", null, (_, _) => SafeRunAsync(ResetNetworkStackAsync, "Reset Network Stack"));
        toolsMenu.DropDownItems.Add("🛠 One-Click Network Stack & Routing Repair Wizard", null, (_, _) => SafeRunAsync(RunNetworkRepairWizardAsync, "Network Repair Wizard"));
        toolsMenu.DropDownItems.Add(new ToolStripSeparator());
        // Index 2 is the BDP tab and index 9 on the next line is the Speed Test tab, matching the
        // page order in BuildLayout.
        toolsMenu.DropDownItems.Add("📐 Bandwidth-Delay Product (BDP) Calculator", null, (_, _) => mainTabs.SelectedIndex = 2);
        toolsMenu.DropDownItems.Add("🚀 Launch Built-in Speed & Bufferbloat Test", null, (_, _) => mainTabs.SelectedIndex = 9);
        toolsMenu.DropDownItems.Add("🎮 Custom App QoS Policy Builder...", null, (_, _) => SafeRunAsync(ShowCustomQosDialogAsync, "Custom QoS Policy"));
        toolsMenu.DropDownItems.Add("🔗 One-Click Direct LAN / Hotseat Bridge...", null, (_, _) => SafeRunAsync(SetupDirectLanBridgeAsync, "Direct LAN Bridge"));
        toolsMenu.DropDownItems.Add("📊 Export Performance Benchmark Report...", null, (_, _) => GenerateBenchmarkReport());
        toolsMenu.DropDownItems.Add(new ToolStripSeparator());
        toolsMenu.DropDownItems.Add("🚀 Launch External TCP Optimizer...", null, (_, _) => LaunchExternalTcpOptimizer());

        // 🩺 Diagnostics Menu
        ToolStripMenuItem diagnosticsMenu = new("🩺 Diagnostics");
        // Three entries in this menu open the same page, index 8 (Diagnostics), rather than
        // separate tabs; the Wi-Fi entry opens index 7.
        diagnosticsMenu.DropDownItems.Add("📡 Inspect Active Adapters & Non-Fragmenting MTU", null, (_, _) => mainTabs.SelectedIndex = 8);
        diagnosticsMenu.DropDownItems.Add("📶 Run Wi-Fi Crowding & Signal Analysis", null, (_, _) => mainTabs.SelectedIndex = 7);
        diagnosticsMenu.DropDownItems.Add("🌐 Benchmark IPv4 vs. IPv6 Duel Latency", null, (_, _) => mainTabs.SelectedIndex = 8);
        diagnosticsMenu.DropDownItems.Add("🔌 Live Zero-Overhead TCP/UDP Socket Monitor", null, (_, _) => mainTabs.SelectedIndex = 8);
        diagnosticsMenu.DropDownItems.Add("📊 Run Bufferbloat Benchmark Under Load", null, (_, _) => mainTabs.SelectedIndex = 8);
        diagnosticsMenu.DropDownItems.Add(new ToolStripSeparator());
        // Index 10 is the Backups tab, the last page added in BuildLayout.
        diagnosticsMenu.DropDownItems.Add("⏳ Visual Stack Snapshot Diff Inspector", null, (_, _) => mainTabs.SelectedIndex = 10);

        // ❓ Help Menu
        ToolStripMenuItem helpMenu = new("❓ Help");
        helpMenu.DropDownItems.Add("🌐 Official Website (FennoRio.example)", null, (_, _) => OpenUrl("https://fennorio.example/"));
        helpMenu.DropDownItems.Add("🚀 Online Broadband Speed Test (fennorio.example)", null, (_, _) => OpenUrl("https://fennorio.example/internet-speed-test/"));
        helpMenu.DropDownItems.Add(new ToolStripSeparator());
        helpMenu.DropDownItems.Add("ℹ About Windows Connection Performance Suite", null, (_, _) => ShowAbout());

        // The array order sets the left-to-right order of the top-level menus.
        menu.Items.AddRange(new ToolStripItem[] { fileMenu, presetsMenu, toolsMenu, diagnosticsMenu, helpMenu });
        // Registers the strip as the form's main menu in addition to adding it as a child control.
        MainMenuStrip = menu;
        Controls.Add(menu);
    }

    private void BuildLayout()
    {
        // The header is 110 px tall and docked to the top; its padding insets the grid from the
        // gradient edges.
        headerPanel = new GradientHeaderPanel
        {
            Dock = DockStyle.Top,
            Height = 110,
            Padding = new Padding(18, 10, 18, 10)
        };

        TableLayoutPanel headerGrid = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            BackColor = Color.Transparent
        };
        // Column 0 sizes to the icon-and-title block; column 1 takes all remaining width for the
        // action buttons.
        headerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        headerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Left: App Icon + Title
        TableLayoutPanel left = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 2, 8, 0),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        // Fixed 62 px column for the app icon, so the title text always starts at the same offset.
        left.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));
        left.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        NetworkAppIcon appIcon = new()
        {
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 0, 8, 0)
        };

        FlowLayoutPanel textFlow = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.Transparent,
            AutoSize = true
        };

        FlowLayoutPanel statusFlow = new()
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 0, 0, 1)
        };

        Label mfr = new()
        {
            AutoSize = true,
            Text = "⚡ FENNORIO.EXAMPLE NETWORK ENGINE",
            ForeColor = Theme.Cobalt,
            Font = Theme.SmallFont,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 2, 8, 0)
        };

        adminBadge = new Label
        {
            AutoSize = true,
            Padding = new Padding(8, 3, 8, 3),
            Font = Theme.SmallBoldFont,
            ForeColor = isAdministrator ? Theme.BadgeActiveFg : Theme.BadgeInactiveFg,
            BackColor = isAdministrator ? Theme.BadgeActiveBg : Theme.BadgeInactiveBg,
            BorderStyle = BorderStyle.FixedSingle,
            Text = isAdministrator ? "🛡\uFE0F ADMINISTRATOR (ELEVATED)" : "🔒 READ-ONLY MODE (STANDARD USER)",
            Margin = new Padding(0, 0, 0, 0)
        };

        statusFlow.Controls.AddRange(new Control[] { mfr, adminBadge });

        // UseMnemonic is off so any ampersand in the title is shown as itself rather than turned
        // into an access-key underline.
        Label title = new()
        {
            AutoSize = true,
            Text = "Windows Connection Performance Suite",
            ForeColor = Theme.NavyDeep,
            Font = Theme.HeaderTitleFont,
            BackColor = Color.Transparent,
            UseMnemonic = false,
            Margin = new Padding(0, 1, 0, 1)
        };

        Label subtitle = new()
        {
            AutoSize = true,
            Text = "Precision Windows TCP/IP, Congestion Control & Network Stack Tuning • FennoRio.example",
            ForeColor = Theme.Muted,
            Font = Theme.HeaderSubtitleFont,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 1, 0, 0)
        };

        textFlow.Controls.AddRange(new Control[] { statusFlow, title, subtitle });

        left.Controls.Add(appIcon, 0, 0);
        left.Controls.Add(textFlow, 1, 0);

        // Right: Compact Quick Action Buttons (small footprint: 34px height, 4px vertical padding)
        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = true,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 14, 0, 0) // Shifted down 14px to vertically align center of buttons with center of title/menu text
        };

        Button refreshButton = Theme.CreateButton("🔄 Refresh", Theme.Blue, Color.White, false, 34);
        refreshButton.Padding = new Padding(10, 4, 10, 4);
        refreshButton.Click += (_, _) => RefreshAllData();

        Button backupButton = Theme.CreateButton("💾 Backup", Theme.Turquoise, Color.White, false, 34);
        backupButton.Padding = new Padding(10, 4, 10, 4);
        backupButton.Click += (_, _) => SafeRunAsync(CreateManualSnapshotAsync, "Create Snapshot");

        Button restoreButton = Theme.CreateButton("↩ Restore", Theme.Cobalt, Color.White, false, 34);
        restoreButton.Padding = new Padding(10, 4, 10, 4);
        // Picks the last page rather than a fixed index, so it reaches the Backups tab only while
        // that tab stays last (index 10 today).
        restoreButton.Click += (_, _) => mainTabs.SelectedIndex = mainTabs.TabPages.Count - 1; // Jump to Backups & Restore tab

        Button speedTestButton = Theme.CreateButton("🚀 Speed Test", Theme.Orange, Color.White, false, 34);
        speedTestButton.Padding = new Padding(10, 4, 10, 4);
        speedTestButton.Click += (_, _) => mainTabs.SelectedIndex = 9; // Jump to the Speed Test tab

        // The flow runs right to left, so the first control in this array sits rightmost: Speed
        // Test ends up at the right edge and Refresh furthest left.
        actions.Controls.AddRange(new Control[] { speedTestButton, restoreButton, backupButton, refreshButton });

        // Standard users get an extra elevation button; an elevated session never creates it, so
        // elevateButton stays unset.
        if (!isAdministrator)
        {
            elevateButton = Theme.CreateButton("🔒 Run as Admin", Theme.DarkOrange, Color.White, false, 34);
            elevateButton.Padding = new Padding(10, 4, 10, 4);
            elevateButton.Click += (_, _) => RestartAsAdmin();
            actions.Controls.Add(elevateButton);
            // Moving the button to child index 0 makes it the first control in the right-to-left
            // flow, which places it at the far right, ahead of the four buttons added earlier.
            actions.Controls.SetChildIndex(elevateButton, 0);
        }

        headerGrid.Controls.Add(left, 0, 0);
        headerGrid.Controls.Add(actions, 1, 0);
        headerPanel.Controls.Add(headerGrid);
        Controls.Add(headerPanel);

        // The menu handlers read mainTabs only when clicked, so the control just has to exist
        // before the first click, not when BuildMenu runs.
        mainTabs = new TabControl
        {
            Dock = DockStyle.Fill
        };

        // The add order below fixes the index of each page; the trailing numbers are the values
        // the menu and header handlers use.
        mainTabs.TabPages.Add(BuildTcpOptimizerTab());       // 0
        mainTabs.TabPages.Add(BuildAdvancedSettingsTab());   // 1
        mainTabs.TabPages.Add(BuildBdpTab());                // 2
        mainTabs.TabPages.Add(BuildGamingLatencyTab());      // 3
        mainTabs.TabPages.Add(BuildPresetsTab());            // 4
        mainTabs.TabPages.Add(BuildDnsHostsTab());           // 5
        mainTabs.TabPages.Add(BuildGamingQosDriverTab());    // 6
        mainTabs.TabPages.Add(BuildWifiIpv6Tab());           // 7
        mainTabs.TabPages.Add(BuildDiagnosticsTab());        // 8
        mainTabs.TabPages.Add(BuildSpeedTestTab());          // 9
        mainTabs.TabPages.Add(BuildBackupsTab());            // 10

        // Horizontal capsule-pill main section menu (attached above the TabControl)
        mainSectionMenu = new HorizontalTabMenu
        {
            Dock = DockStyle.Top,
            ActiveAccentColor = Theme.Turquoise,
            TabHeight = 52,
            Height = 68, // Total bounding height (52 tab height + 8px top margin + 8px bottom margin)
            BackColor = Theme.PaleBlue
        };
        // Linked only after all eleven pages have been added.
        mainSectionMenu.LinkTo(mainTabs);

        // Execution control card docked at the bottom of the host panel
        executionControlCard = BuildExecutionControlCard();
        // The card is docked to the bottom only after it is built, so it stacks under the tabs
        // inside the host panel.
        executionControlCard.Dock = DockStyle.Bottom;

        // Single unified layout panel acting as the host for the section menu, tabs and the execution card
        Panel mainHostPanel = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Canvas
        };
        // All three parts share one host panel; the z-order changes below, not this add order,
        // decide which one docks first.
        mainHostPanel.Controls.Add(mainTabs);
        mainHostPanel.Controls.Add(executionControlCard);
        mainHostPanel.Controls.Add(mainSectionMenu);
        Controls.Add(mainHostPanel);

        // Send the section menu and execution card behind the TabControl so docking reserves their space first
        mainSectionMenu.SendToBack();
        executionControlCard.SendToBack();
        mainTabs.BringToFront();

        // A 38 px strip without a sizing grip, added to the form itself rather than to the host
        // panel.
        statusStrip = new StatusStrip
        {
            BackColor = Theme.Surface,
            ForeColor = Theme.Muted,
            Font = Theme.BodyFont,
            Height = 38,
            Padding = new Padding(8, 2, 8, 2),
            SizingGrip = false
        };

        // Spring makes this label absorb all spare width, which pushes the pending-change counter
        // to the right end of the strip.
        statusLabel = new ToolStripStatusLabel("🟢 Ready. Stack operational & verified • FennoRio.example")
        {
            Spring = true,
            TextAlign = ContentAlignment.MiddleLeft
        };

        // Starts at zero; its text does not track pendingChanges by itself and has to be set again
        // when the count changes.
        pendingCountLabel = new ToolStripStatusLabel("🟡 Pending changes: 0")
        {
            ForeColor = Theme.Navy,
            Font = Theme.BodyBoldFont
        };

        statusStrip.Items.AddRange(new ToolStripItem[] { statusLabel, pendingCountLabel });
        Controls.Add(statusStrip);

        // Force layout update to dock container above status strip
        mainHostPanel.BringToFront();

        // Ensure theming applies cleanly to all controls
        Theme.ApplyControlDefaults(this);

        // Runs after the theme defaults are applied to the whole form, so scrolling is set up on
        // pages that are already fully built and styled.
        foreach (TabPage tabPage in mainTabs.TabPages)
        {
            SetupTabPageScrolling(tabPage);
        }
    }

    // === Dynamic Label Badges & Top Telemetry Legend ===
    private void UpdateAdapterCardBadge()
    {
        // Returns without effect until the adapter card has been built, so callers may run this
        // before the layout exists.
        if (adapterCard == null)
        {
            return;
        }

        // An adapter counts as active if IsActive is set or its Status equals "Up" in any case;
        // for example Status "up" with IsActive false still gets the active badge.
        bool active = selectedAdapter != null && (selectedAdapter.IsActive || string.Equals(selectedAdapter.Status, "Up", StringComparison.OrdinalIgnoreCase));
        if (selectedAdapter == null)
        {
            adapterCard.BadgeText = "● No Adapter Selected";
            adapterCard.BadgeBackColor = Theme.BadgeInactiveBg;
            adapterCard.BadgeForeColor = Theme.BadgeInactiveFg;
            adapterCard.BadgeBorderColor = Theme.BadgeInactiveBorder;
        }
        else if (active)
        {
            // The status is upper-cased for display, so "Up" shows as "● Active Interface (UP)".
            adapterCard.BadgeText = $"● Active Interface ({selectedAdapter.Status.ToUpperInvariant()})";
            adapterCard.BadgeBackColor = Theme.BadgeActiveBg;
            adapterCard.BadgeForeColor = Theme.BadgeActiveFg;
            adapterCard.BadgeBorderColor = Theme.BadgeActiveBorder;
        }
        else
        {
            adapterCard.BadgeText = $"● Inactive Interface ({selectedAdapter.Status.ToUpperInvariant()})";
            adapterCard.BadgeBackColor = Theme.BadgeInactiveBg;
            adapterCard.BadgeForeColor = Theme.BadgeInactiveFg;
            adapterCard.BadgeBorderColor = Theme.BadgeInactiveBorder;
        }
        // The badge is painted by the card itself, so changing its properties has to be followed
        // by a repaint request before it shows.
        adapterCard.Invalidate();
    }

    // Keeps the top Connection block locked to real-time Status, IP Address, Link Speed, and Framing details
    private void UpdateAdapterTelemetryLabel()
    {
        // Same early exit as the badge updater when the label has not been built yet.
        if (adapterIpLabel == null)
        {
            return;
        }

        // With no selection the label shows a neutral notice and returns before any adapter fields
        // are read.
        if (selectedAdapter == null)
        {
            adapterIpLabel.Text = "🌐 No network adapter selected";
            adapterIpLabel.ForeColor = Theme.Muted;
            adapterIpLabel.BackColor = Theme.NoticeBackground;
            return;
        }

        // Uses the same active test as UpdateAdapterCardBadge so the badge and this line always
        // agree.
        bool active = selectedAdapter.IsActive || string.Equals(selectedAdapter.Status, "Up", StringComparison.OrdinalIgnoreCase);
        // Blank or whitespace IPs are replaced by a text placeholder; a zero or negative SpeedMbps
        // shows "Auto Speed", and a non-positive CurrentMtu is displayed as 1500.
        string ipLabel = !string.IsNullOrWhiteSpace(selectedAdapter.IpAddress) ? selectedAdapter.IpAddress : "No IPv4 assigned";
        string speedLabel = selectedAdapter.SpeedMbps > 0 ? $"{selectedAdapter.SpeedMbps} Mbps" : "Auto Speed";
        int mtuValue = selectedAdapter.CurrentMtu > 0 ? selectedAdapter.CurrentMtu : 1500;

        string statusGlyph = active ? "●" : "○";
        // For example, an Up adapter at 1000 Mbps with CurrentMtu 0 reads "● UP | IP: … | Link:
        // 1000 Mbps | MTU: 1500 | MAC: …", with the fallback 1500 shown in place of the zero.
        adapterIpLabel.Text = $"{statusGlyph} {selectedAdapter.Status.ToUpperInvariant()}   |   IP: {ipLabel}   |   Link: {speedLabel}   |   MTU: {mtuValue}   |   MAC: {selectedAdapter.MacAddress}";
        // Colours follow the active test: badge-active colours for a live link, badge-inactive
        // colours otherwise.
        adapterIpLabel.ForeColor = active ? Theme.BadgeActiveFg : Theme.BadgeInactiveFg;
        adapterIpLabel.BackColor = active ? Theme.BadgeActiveBg : Theme.BadgeInactiveBg;
    }

    /// <summary>
    /// Depth-first search that returns the parent itself if it is a TabControl, otherwise the first
    /// one found in Controls order, or null when the subtree contains none. Each child is tested
    /// and then searched in full before moving to the next sibling, so a deeply nested TabControl
    /// under an earlier child wins over a direct TabControl child that comes later.
    /// </summary>
    private static TabControl? FindNestedTabControl(Control parent)
    {
        if (parent is TabControl direct)
        {
            return direct;
        }

        foreach (Control child in parent.Controls)
        {
            if (child is TabControl tc)
            {
                return tc;
            }

            TabControl? nested = FindNestedTabControl(child);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }
}
