/*
 * Builds the main form's tab pages: TCP Optimizer, Presets, Diagnostics, Speed Test, Backups &
 * Restore, and the pending-changes card shown under the tabs. A few static helpers compose the
 * layouts: auto-sizing stacks, read-only grids, wrapping notes, banner-plus-card pages, sub-tab
 * menus, and grids with a button row. Each builder stores the controls it creates in fields of the
 * partial class, so other methods of MainForm can read and update them later. Event handlers check
 * isUpdatingUi so that programmatic refreshes don't stage changes. Long-running actions go through
 * SafeRunAsync.
 */
using System.Globalization;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm
{
    /// <summary>TCP parameter categories shown as rows on the TCP Optimizer page.</summary>
    private static readonly string[] TcpPageCategories = ["Core TCP/IP Stack", "Hardware Offloading", "RFC 1323 Options", "Path MTU", "Network Security"];

    /// <summary>Connection classes of the speed slider (1–10) and the RWIN step each suggests.</summary>
    private static readonly (string Label, int RwinStep)[] ConnectionSpeeds =
    [
        ("Up to 1 Mbps (Dial-up / ISDN)", 2), ("1–5 Mbps (Basic DSL)", 3), ("5–25 Mbps (DSL / Mobile)", 5), ("25–50 Mbps (Cable / VDSL)", 7),
        ("50–100 Mbps (Broadband)", 8), ("100–250 Mbps (Fast Broadband)", 9), ("250–500 Mbps (Fiber)", 10), ("500 Mbps–1 Gbps (Gigabit Fiber)", 11),
        ("1–2.5 Gbps (Multi-Gigabit)", 12), ("2.5–10 Gbps (10G Fiber / LAN)", 13)
    ];

    /// <summary>
    /// Builds a one-column panel docked to the top whose height follows its content (AutoSize with
    /// GrowAndShrink), which lets the pages with AutoScroll scroll. Callers often add controls
    /// without cell coordinates, and each one then takes the next free row.
    /// </summary>
    private static TableLayoutPanel CreateStack(int rows) => new()
    {
        Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = rows, BackColor = Color.Transparent
    };

    /// <summary>
    /// Builds a read-only grid that selects whole rows and fills its width, with one column per
    /// tuple in the order given. Values passed later to Rows.Add must follow that order. For
    /// example, the DNS grid expects name, address, round trip and result.
    /// </summary>
    private static DataGridView CreateGrid(params (string Name, string Header, int MinWidth)[] columns)
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MinimumSize = new Size(0, 200)
        };
        Theme.ApplyGridStyle(grid);
        // Columns.Add returns the new column's index, which is used here to look up the column and
        // set its minimum width. Fill mode then shares any spare width but never shrinks a column
        // below that minimum.
        foreach (var (name, header, minWidth) in columns) grid.Columns[grid.Columns.Add(name, header)].MinimumWidth = minWidth;
        return grid;
    }

    /// <summary>
    /// Builds a note label whose font and color fall back to Theme.SmallFont and Theme.Muted when
    /// null. A MaximumSize of 1100 wide and 0 high makes the AutoSize label wrap at 1100 pixels
    /// instead of growing wider. UseMnemonic is false so that an '&amp;' in the text shows
    /// literally.
    /// </summary>
    private static Label CreateNote(string text, Font? font = null, Color? color = null) => new()
    {
        Text = text, Font = font ?? Theme.SmallFont, ForeColor = color ?? Theme.Muted, AutoSize = true, MaximumSize = new Size(1100, 0), UseMnemonic = false, Margin = new Padding(0, 2, 0, 6)
    };

    /// <summary>A sub-page holding a banner and one card whose content fills it.</summary>
    private static TabPage CreateCardPage(string text, string bannerTitle, string bannerBody, ModernGroupCard card, Control content)
    {
        var page = new TabPage(text) { BackColor = Theme.Canvas, Padding = new Padding(12) };
        // The first row sizes to the banner and the second row takes all remaining height (100
        // percent), so the card fills whatever space the banner leaves.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.Controls.Add(Theme.CreateInstructionBanner(bannerTitle, bannerBody, card.AccentColor), 0, 0);
        // Dock and AutoSize set by the caller are overwritten here. The card must stretch to the
        // page rather than shrink to its content, or the Fill-docked grids inside it would
        // collapse.
        card.Dock = DockStyle.Fill;
        card.AutoSize = false;
        card.Controls.Add(content);
        layout.Controls.Add(card, 0, 1);
        page.Controls.Add(layout);
        return page;
    }

    /// <summary>Sub-pages under a horizontal section menu, as on the DNS and QoS pages.</summary>
    private static Panel CreateSubTabs(params TabPage[] pages)
    {
        // The menu is linked to the TabControl with LinkTo and serves as the visible section menu
        // above the pages. Pages appear in argument order.
        var subTabs = new TabControl { Dock = DockStyle.Fill };
        subTabs.TabPages.AddRange(pages);
        var menu = new HorizontalTabMenu { Dock = DockStyle.Top, ActiveAccentColor = Theme.Turquoise, TabHeight = 44, Height = 54, BackColor = Theme.PaleBlue };
        menu.LinkTo(subTabs);
        var wrapper = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas };
        wrapper.Controls.Add(subTabs);
        // The menu is added after the TabControl. WinForms docks controls in reverse order of
        // addition, so the Top-docked menu is placed first and the Fill-docked TabControl takes
        // only the space below it.
        wrapper.Controls.Add(menu);
        return wrapper;
    }

    /// <summary>
    /// Tab 0: adapter scope, connection speed, RWIN, the TCP parameter rows, MTU and the
    /// baseline / current / optimal / custom choice.
    /// </summary>
    private TabPage BuildTcpOptimizerTab()
    {
        // AutoScroll works together with the top-docked, auto-sizing root stack: once the cards
        // grow taller than the page, it scrolls.
        var page = new TabPage("⚡ TCP Optimizer") { BackColor = Theme.Canvas, Padding = new Padding(8), AutoScroll = true };
        var root = CreateStack(6);
        root.Controls.Add(Theme.CreateInstructionBanner("TCP/IP Stack Optimization Workflow",
            "1. Choose the network adapter (or exclude adapters / include all).  2. Set your connection speed and receive window, or choose Windows default, current or optimal values.  3. Every change is staged in the pending list; review it and click 'Apply Changes'.",
            Theme.Cobalt), 0, 0);

        // adapterCard is kept as a field; the banner goes in row 0 and this card in row 1 of the
        // root stack.
        adapterCard = new ModernGroupCard { Title = "Network Adapter Selection", Icon = "🔌", AccentColor = Theme.Turquoise, Dock = DockStyle.Fill, AutoSize = true };
        var adapterFlow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent };
        adapterCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.BodyFont, Width = 760 };
        adapterCombo.SelectedIndexChanged += (_, _) =>
        {
            // While isUpdatingUi is set, for example while the combo is being refilled, selection
            // changes are ignored. Anything that isn't a NetworkAdapterInfo, such as a null
            // selection after the items are cleared, is ignored as well.
            if (isUpdatingUi || adapterCombo.SelectedItem is not NetworkAdapterInfo chosen) return;
            // selectedAdapter is assigned before RefreshAllData runs, so the refresh works with
            // the newly chosen adapter.
            selectedAdapter = chosen;
            RefreshAllData();
        };
        var scopeRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent };
        dontModifyAdaptersCheck = new CheckBox { Text = "Don't modify adapters (global settings only)", Font = Theme.BodyFont, AutoSize = true, Margin = new Padding(0, 4, 18, 0) };
        modifyAllAdaptersCheck = new CheckBox { Text = "Apply adapter settings to all adapters", Font = Theme.BodyFont, AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
        scopeRow.Controls.AddRange([dontModifyAdaptersCheck, modifyAllAdaptersCheck]);
        // The placeholder text stays until something sets this label for a selected adapter.
        adapterIpLabel = new Label { Text = "🌐 No network adapter selected", Font = Theme.BodyBoldFont, AutoSize = true, Padding = new Padding(8, 4, 8, 4), Margin = new Padding(0, 8, 0, 0), BorderStyle = BorderStyle.FixedSingle };
        adapterFlow.Controls.AddRange([adapterCombo, scopeRow, adapterIpLabel]);
        adapterCard.Controls.Add(adapterFlow);
        root.Controls.Add(adapterCard, 0, 1);

        var speedCard = new ModernGroupCard { Title = "Connection Speed & TCP Receive Window (RWIN)", Icon = "📶", AccentColor = Theme.Cobalt, BadgeText = "Dynamic Stack", Dock = DockStyle.Fill, AutoSize = true };
        var speedStack = CreateStack(6);
        speedValueLabel = new Label { Font = Theme.SectionFont, ForeColor = Theme.Navy, AutoSize = true };
        // The slider covers the 10 entries of ConnectionSpeeds. The saved speed must lie in 1–10,
        // because a TrackBar rejects values outside Minimum..Maximum. Value is set in the
        // initializer, before the ValueChanged handler below is attached, so this initial value
        // does not run that handler.
        speedSlider = new TrackBar { Minimum = 1, Maximum = 10, Value = NetworkService.GetSavedConnectionSpeed(), TickStyle = TickStyle.BottomRight, Dock = DockStyle.Fill, Height = 34 };
        speedHintLabel = CreateNote("");
        speedSlider.ValueChanged += (_, _) =>
        {
            // The slider value is 1-based and the array is 0-based. For example, value 5 selects
            // index 4, ("50–100 Mbps (Broadband)", 8), so the hint shows RwinSteps[8]. The largest
            // RwinStep is 13, so RwinSteps needs at least 14 entries.
            var speed = ConnectionSpeeds[speedSlider.Value - 1];
            speedValueLabel.Text = "Connection speed: " + speed.Label;
            speedHintLabel.Text = "Suggested receive window: " + RwinSteps[speed.RwinStep].DisplayText;
            // The labels always follow the slider, but the suggested window goes through
            // SetRwinValue only when the change comes from the user, not during a UI refresh.
            if (!isUpdatingUi) SetRwinValue(RwinSteps[speed.RwinStep].Value);
        };
        rwinValueLabel = new Label { Text = RwinSteps[0].DisplayText, Font = Theme.BodyBoldFont, ForeColor = Theme.Cobalt, AutoSize = true, Margin = new Padding(0, 10, 0, 0) };
        // This slider's positions are indices into RwinSteps, from 0 to its last entry.
        rwinSlider = new TrackBar { Minimum = 0, Maximum = RwinSteps.Length - 1, TickStyle = TickStyle.BottomRight, Dock = DockStyle.Fill, Height = 34 };
        rwinSlider.ValueChanged += (_, _) =>
        {
            // syncingRwin is checked first: while it is set, the handler does nothing at all.
            // During a UI refresh only the step's display is updated, through ShowRwinStep with
            // null. Otherwise the step's value is set through SetRwinValue.
            if (syncingRwin) return;
            if (isUpdatingUi) ShowRwinStep(rwinSlider.Value, null); else SetRwinValue(RwinSteps[rwinSlider.Value].Value);
        };
        var rwinRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent };
        rwinBytesBox = new TextBox { Text = "Default", Width = 130, Font = Theme.BodyBoldFont, TextAlign = HorizontalAlignment.Center };
        rwinBytesBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // SuppressKeyPress keeps the Enter key from reaching the single-line TextBox, which
            // would otherwise beep.
            e.SuppressKeyPress = true;
            ApplyRwinBytesText(rwinBytesBox.Text);
        };
        var setRwinButton = Theme.CreateButton("✓ Set Bytes", Theme.Surface, Theme.Cobalt, true, 28);
        // Clicking the button and pressing Enter in the box both pass the same text to
        // ApplyRwinBytesText.
        setRwinButton.Click += (_, _) => ApplyRwinBytesText(rwinBytesBox.Text);
        // The detail note starts with step 0's text, matching the initial rwinValueLabel and the
        // slider's starting position of 0.
        rwinDetailLabel = CreateNote(RwinSteps[0].DetailText);
        rwinDetailLabel.Margin = new Padding(8, 6, 0, 0);
        rwinRow.Controls.AddRange([rwinBytesBox, setRwinButton, rwinDetailLabel]);
        speedStack.Controls.AddRange([speedValueLabel, speedSlider, speedHintLabel, rwinValueLabel, rwinSlider, rwinRow]);
        speedCard.Controls.Add(speedStack);
        root.Controls.Add(speedCard, 0, 2);

        var choiceCard = new ModernGroupCard { Title = "Setting Values", Icon = "🎚", AccentColor = Theme.Orange, Dock = DockStyle.Fill, AutoSize = true };
        var choiceRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent };
        // All four radio buttons share one container, so WinForms keeps exactly one of them
        // checked. 'Current settings' starts checked.
        radioWindowsDefault = new RadioButton { Text = "Windows default", AutoSize = true, Font = Theme.BodyBoldFont, Margin = new Padding(0, 4, 24, 4) };
        radioCurrent = new RadioButton { Text = "Current settings", AutoSize = true, Font = Theme.BodyBoldFont, Margin = new Padding(0, 4, 24, 4), Checked = true };
        radioOptimal = new RadioButton { Text = "Optimal", AutoSize = true, Font = Theme.BodyBoldFont, Margin = new Padding(0, 4, 24, 4) };
        radioCustom = new RadioButton { Text = "Custom", AutoSize = true, Font = Theme.BodyBoldFont, Margin = new Padding(0, 4, 24, 4) };
        // CheckedChanged fires on the button being unchecked as well as on the one being checked,
        // so each handler acts only when its own button becomes checked. Windows default passes
        // false to StageBaselineOrOptimal and Optimal passes true. Custom has no handler.
        radioWindowsDefault.CheckedChanged += (_, _) => { if (radioWindowsDefault.Checked && !isUpdatingUi) StageBaselineOrOptimal(false); };
        radioOptimal.CheckedChanged += (_, _) => { if (radioOptimal.Checked && !isUpdatingUi) StageBaselineOrOptimal(true); };
        radioCurrent.CheckedChanged += (_, _) =>
        {
            if (!radioCurrent.Checked || isUpdatingUi) return;
            // Choosing 'Current settings' discards everything staged and reloads the controls from
            // the current settings. The pending list is refreshed last so it shows the emptied
            // list.
            pendingChanges.Clear();
            UpdateUiWithCurrentSettings();
            UpdatePendingListUi();
        };
        choiceRow.Controls.AddRange([radioWindowsDefault, radioCurrent, radioOptimal, radioCustom]);
        choiceCard.Controls.Add(choiceRow);
        root.Controls.Add(choiceCard, 0, 3);

        var tcpCard = new ModernGroupCard { Title = "TCP/IP Stack Parameters", Icon = "⚙\uFE0F", AccentColor = Theme.Navy, Dock = DockStyle.Fill, AutoSize = true };
        var tcpHelp = CreateNote("Hover over a parameter to see what it controls.", Theme.BodyFont, Theme.DarkText);
        var rows = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, BackColor = Color.Transparent };
        // Only global settings whose Category is one of TcpPageCategories get a row here. Each row
        // receives tcpControlCombos and a hover callback that writes the setting's name,
        // description, default and optimal value into tcpHelp.
        foreach (var def in Catalog.GlobalSettings.Where(s => TcpPageCategories.Contains(s.Category)))
            rows.Controls.Add(BuildSettingRow(def, tcpControlCombos, d => tcpHelp.Text = $"📌 {d.DisplayName} — {d.Description}  (Default: {d.DefaultValue}, Optimal: {d.OptimalValue})"));
        var mtuRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent, Margin = new Padding(0, 8, 0, 0) };
        mtuBox = new TextBox { Width = 90, Font = Theme.BodyBoldFont, TextAlign = HorizontalAlignment.Center };
        // Enter and leaving the box both call StageMtuText. Pressing Enter and then tabbing away
        // therefore calls it twice with the same text, so it has to tolerate a repeat.
        mtuBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; StageMtuText(); } };
        mtuBox.Leave += (_, _) => StageMtuText();
        testMtuButton = Theme.CreateButton("📏 Test MTU", Theme.Turquoise, Color.White, false, 30);
        // This runs the same DetectMtuAsync as the 'Detect Optimal MTU' button on the Diagnostics
        // tab.
        testMtuButton.Click += (_, _) => SafeRunAsync(DetectMtuAsync, "MTU Detection");
        mtuRow.Controls.AddRange([new Label { Text = "Adapter MTU (bytes):", Font = Theme.BodyBoldFont, ForeColor = Theme.Navy, AutoSize = true, Margin = new Padding(0, 7, 6, 0) }, mtuBox, testMtuButton]);
        var tcpStack = CreateStack(3);
        tcpStack.Controls.AddRange([tcpHelp, rows, mtuRow]);
        tcpCard.Controls.Add(tcpStack);
        root.Controls.Add(tcpCard, 0, 4);

        page.Controls.Add(root);
        return page;
    }

    /// <summary>Tab 4: one card per catalog preset, each staged through its PresetButtonHandler.</summary>
    private TabPage BuildPresetsTab()
    {
        var page = new TabPage("🎛 Presets") { BackColor = Theme.Canvas, Padding = new Padding(8), AutoScroll = true };
        // Uses one row per preset plus one for the banner, which is added first without
        // coordinates and so takes row 0.
        var root = CreateStack(Catalog.Presets.Count + 1);
        root.Controls.Add(Theme.CreateInstructionBanner("Workload Presets",
            "1. Pick the preset that matches your workload.  2. 'Stage Preset' only fills the pending list.  3. Review the staged values and click 'Apply Changes'; a recovery snapshot is taken first.",
            Theme.Orange));
        // Accents repeat every four presets. For example, preset index 4 gets accents[4 % 4],
        // which is Orange again, like index 0.
        Color[] accents = [Theme.Orange, Theme.Cobalt, Theme.Turquoise, Theme.Muted];
        for (int i = 0; i < Catalog.Presets.Count; i++)
        {
            var preset = Catalog.Presets[i];
            // The badge shows how many settings the preset contains, for example "6 settings" for
            // a preset with six entries.
            var card = new ModernGroupCard { Title = preset.Label, AccentColor = accents[i % accents.Length], BadgeText = $"{preset.Settings.Count} settings", Dock = DockStyle.Fill, AutoSize = true };
            var descPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent };
            var lblPresetSub = CreateNote(preset.Description, Theme.BodyBoldFont, Theme.DarkText);
            var lblPresetDesc = CreateNote(preset.Details);
            var resizer = new PresetDescriptionResizer { descPanel = descPanel, lblPresetSub = lblPresetSub, lblPresetDesc = lblPresetDesc };
            // Resizing descPanel is forwarded to a PresetDescriptionResizer that holds the panel
            // and both of its labels.
            descPanel.Resize += resizer.OnResize;
            var stageButton = Theme.CreateButton("＋ Stage Preset", card.AccentColor, Color.White, false, 32);
            // Each button gets its own handler instance holding its own preset and this form, so
            // clicking a card stages that card's preset.
            stageButton.Click += new PresetButtonHandler { preset = preset, owner = this }.OnClick;
            descPanel.Controls.AddRange([lblPresetSub, lblPresetDesc, stageButton]);
            card.Controls.Add(descPanel);
            root.Controls.Add(card);
        }
        page.Controls.Add(root);
        return page;
    }

    /// <summary>
    /// Tab 8: adapter details, ping, MTU and bufferbloat, the IPv4/IPv6 duel, the TCP socket
    /// monitor and the DNS resolver benchmark.
    /// </summary>
    private TabPage BuildDiagnosticsTab()
    {
        // There is no AutoScroll here because the sub-tab wrapper fills the page and each sub-page
        // sizes its own content.
        var page = new TabPage("🩺 Diagnostics") { BackColor = Theme.Canvas, Padding = new Padding(8) };

        // Columns, in order: name, description, status, IPv4, mask, gateway, DNS, MAC, speed, MTU.
        // Rows added to this grid must supply values in that order.
        adapterInfoGrid = CreateGrid(("Name", "Adapter", 140), ("Description", "Description", 180), ("Status", "Status", 80), ("Ip", "IPv4 Address", 120),
            ("Mask", "Subnet Mask", 110), ("Gateway", "Gateway", 110), ("Dns", "DNS Servers", 140), ("Mac", "MAC Address", 140), ("Speed", "Link Speed", 90), ("Mtu", "MTU", 60));
        var adapterPage = CreateCardPage("🔌 Adapter Details", "Active Network Adapter Inventory",
            "Lists every non-loopback adapter Windows reports with its addresses, link speed and MTU. Use 'Refresh' in the header to read them again.",
            new ModernGroupCard { Title = "Network Adapters", Icon = "🔌", AccentColor = Theme.Cobalt, BadgeText = "Live Inventory" }, adapterInfoGrid);

        pingGrid = CreateGrid(("Label", "Target", 140), ("Host", "Host", 120), ("Min", "Min (ms)", 80), ("Avg", "Avg (ms)", 80), ("Max", "Max (ms)", 80), ("Loss", "Loss", 70), ("Rating", "Rating", 120));
        startPingButton = Theme.CreateButton("▶ Start Latency Test", Theme.Turquoise, Color.White, false, 34);
        // The run is passed to SafeRunAsync together with the title "Latency Test".
        startPingButton.Click += (_, _) => SafeRunAsync(RunPingTestAsync, "Latency Test");
        var pingPage = CreateCardPage("📡 Ping & Latency", "ICMP Latency to Public Resolvers and Your Gateway",
            "Sends four echo requests to each target and reports minimum, average and maximum round trip and loss.",
            new ModernGroupCard { Title = "Ping / Latency Test", Icon = "📡", AccentColor = Theme.Turquoise, BadgeText = "4 Probes Each" }, GridWithButtons(pingGrid, startPingButton));

        // The panel stacks the MTU and bufferbloat controls top to bottom without wrapping, and
        // scrolls when the card is too short for them.
        var benchFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.Transparent };
        mtuProgressBar = new ProgressBar { Width = 520, Height = 18, Style = ProgressBarStyle.Continuous, Margin = new Padding(0, 4, 0, 4) };
        mtuResultLabel = CreateNote("MTU not tested yet.", Theme.BodyBoldFont, Theme.Navy);
        var mtuButton = Theme.CreateButton("📏 Detect Optimal MTU", Theme.Cobalt, Color.White, false, 34);
        mtuButton.Click += (_, _) => SafeRunAsync(DetectMtuAsync, "MTU Detection");
        bufferbloatGradeLabel = new Label { Text = "Bufferbloat grade: not measured", Font = Theme.SectionFont, ForeColor = Theme.Navy, AutoSize = true, Margin = new Padding(0, 18, 0, 4) };
        bufferbloatDetailLabel = CreateNote("Measures how much latency rises while the link is loaded in both directions (quick speed test).");
        bufferbloatRunButton = Theme.CreateButton("📊 Run Bufferbloat Benchmark", Theme.Orange, Color.White, false, 34);
        bufferbloatRunButton.Click += (_, _) => SafeRunAsync(RunBufferbloatBenchmarkAsync, "Bufferbloat Benchmark");
        benchFlow.Controls.AddRange([new Label { Text = "Path MTU Discovery", Font = Theme.SectionFont, ForeColor = Theme.Navy, AutoSize = true }, mtuResultLabel, mtuProgressBar, mtuButton,
            bufferbloatGradeLabel, bufferbloatDetailLabel, bufferbloatRunButton]);
        var benchPage = CreateCardPage("📏 MTU & Bufferbloat", "MTU Detection & Bufferbloat Under Load",
            "1. Detect the largest unfragmented packet on the path (Don't Fragment probes).  2. Run the bufferbloat benchmark to grade latency under load.",
            new ModernGroupCard { Title = "MTU & Performance Benchmarks", Icon = "📏", AccentColor = Theme.Cobalt, BadgeText = "Benchmarks" }, benchFlow);

        // Columns are protocol, average latency and loss, one row per stack.
        dualStackGrid = CreateGrid(("Stack", "Protocol", 120), ("Avg", "Average Latency", 140), ("Loss", "Loss", 80));
        dualStackResultLabel = CreateNote("Run the duel to compare IPv4 and IPv6 routing.", Theme.BodyBoldFont, Theme.Navy);
        dualStackRunButton = Theme.CreateButton("⚔ Run IPv4 vs IPv6 Duel", Theme.Blue, Color.White, false, 34);
        dualStackRunButton.Click += (_, _) => SafeRunAsync(RunDualStackDuelAsync, "IPv4 vs IPv6 Duel");
        // The result label is the first action given to GridWithButtons, so it sits at the right
        // edge with the run button to its left.
        var duelPage = CreateCardPage("🌐 IPv4 vs IPv6", "Dual-Stack Routing Race",
            "Pings three public resolvers over IPv4 and over IPv6 and reports which stack routes faster on your connection.",
            new ModernGroupCard { Title = "IPv4 vs IPv6 Duel", Icon = "🌐", AccentColor = Theme.Blue, BadgeText = "Dual-Stack" }, GridWithButtons(dualStackGrid, dualStackResultLabel, dualStackRunButton));

        socketSummaryGrid = CreateGrid(("State", "Connection State", 140), ("Count", "Sockets", 90), ("Description", "State Description", 380));
        socketRefreshButton = Theme.CreateButton("🔄 Capture Socket Snapshot", Theme.Cobalt, Color.White, false, 34);
        // Unlike the other diagnostics buttons, the snapshot is taken synchronously on the UI
        // thread rather than through SafeRunAsync.
        socketRefreshButton.Click += (_, _) => RefreshSocketSnapshot();
        var socketPage = CreateCardPage("🔌 TCP Sockets", "Live TCP Connection State Monitor",
            "Counts the machine's IPv4 TCP connections by state. Many TIME_WAIT or CLOSE_WAIT sockets point at port exhaustion or applications not closing connections.",
            new ModernGroupCard { Title = "TCP Socket Monitor", Icon = "🔌", AccentColor = Theme.Navy, BadgeText = "IPv4 Table" }, GridWithButtons(socketSummaryGrid, socketRefreshButton));

        // dnsGrid and dnsButton are locals, reachable only through the closure below and not
        // through fields.
        var dnsGrid = CreateGrid(("Name", "Resolver", 180), ("Ip", "Address", 130), ("Latency", "Round Trip", 110), ("Result", "Result", 110));
        var dnsButton = Theme.CreateButton("⏱ Benchmark DNS Resolvers", Theme.Turquoise, Color.White, false, 34);
        dnsButton.Click += (_, _) => SafeRunAsync(async () =>
        {
            // The button is disabled for the duration of the run. The finally block re-enables it
            // even when the benchmark throws, so the button never stays disabled.
            dnsButton.Enabled = false;
            try
            {
                var results = await DnsFailoverTester.BenchmarkResolversAsync();
                dnsGrid.Rows.Clear();
                // A failed result shows "Timeout" and "Unreachable" instead of a latency. For
                // example, a success at 23 ms shows "23 ms" and "Reachable".
                foreach (var r in results) dnsGrid.Rows.Add(r.Name, r.ServerIp, r.Success ? $"{r.LatencyMs} ms" : "Timeout", r.Success ? "Reachable" : "Unreachable");
                // The first successful entry is reported as the fastest. That holds only if
                // BenchmarkResolversAsync returns results ordered fastest first. If no entry
                // succeeded, the status says that no resolver answered.
                statusLabel.Text = results.FirstOrDefault(r => r.Success) is { } best ? $"Fastest resolver: {best.Name} ({best.LatencyMs} ms)." : "No resolver answered.";
            }
            finally { dnsButton.Enabled = true; }
        }, "DNS Benchmark");
        var dnsPage = CreateCardPage("⏱ DNS Benchmark", "DNS Resolver Latency Benchmark",
            "Measures the round trip to seven public resolvers, fastest first. Apply the winner on the DNS & Hosts tab.",
            new ModernGroupCard { Title = "DNS Resolver Benchmark", Icon = "⏱", AccentColor = Theme.Turquoise, BadgeText = "7 Resolvers" }, GridWithButtons(dnsGrid, dnsButton));

        // Sub-pages appear in the menu in this order, starting with Adapter Details.
        page.Controls.Add(CreateSubTabs(adapterPage, pingPage, benchPage, duelPage, socketPage, dnsPage));
        return page;
    }

    /// <summary>A grid or list filling the space above a right-aligned row of controls.</summary>
    private static Control GridWithButtons(Control grid, params Control[] actions)
    {
        // The grid takes all remaining height (100 percent) and the action row sizes to its
        // content beneath it.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, BackColor = Color.Transparent };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // With RightToLeft flow, the first action given is placed at the far right. On the Backups
        // tab, for example, Restore sits rightmost, followed leftwards by New Snapshot, Export and
        // Import.
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, BackColor = Color.Transparent, Padding = new Padding(0, 6, 0, 0) };
        row.Controls.AddRange(actions);
        layout.Controls.Add(grid, 0, 0);
        layout.Controls.Add(row, 0, 1);
        return layout;
    }

    /// <summary>Tab 9: the speed test with its live figures, grade, advice and log.</summary>
    private TabPage BuildSpeedTestTab()
    {
        // The root stack's five rows hold, from top to bottom: the banner, the controls, the
        // metric tiles, the result card and the log.
        var page = new TabPage("🚀 Speed Test") { BackColor = Theme.Canvas, Padding = new Padding(8), AutoScroll = true };
        var root = CreateStack(5);
        root.Controls.Add(Theme.CreateInstructionBanner("Built-in Speed & Bufferbloat Test",
            "1. Choose a duration and click 'Start'.  2. Download and upload run with parallel streams while latency is probed under load.  3. Copy the report or stage the suggested tweaks.",
            Theme.Orange), 0, 0);

        var controlCard = new ModernGroupCard { Title = "Test Control", Icon = "🚀", AccentColor = Theme.Orange, Dock = DockStyle.Fill, AutoSize = true };
        var controlStack = CreateStack(3);
        var buttonRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent };
        speedTestDurationCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.BodyFont, Width = 220, Margin = new Padding(0, 6, 8, 0) };
        speedTestDurationCombo.Items.AddRange(["Quick (about 10 s)", "Standard (about 20 s)", "Thorough (about 35 s)"]);
        // Index 1 selects "Standard (about 20 s)" as the default. The item order is what the
        // selected index refers to.
        speedTestDurationCombo.SelectedIndex = 1;
        speedTestStartButton = Theme.CreateButton("▶ Start", Theme.Orange, Color.White, false, 34);
        speedTestStartButton.Click += (_, _) => SafeRunAsync(RunSpeedTestAsync, "Speed Test");
        speedTestStopButton = Theme.CreateButton("■ Stop", Theme.Surface, Theme.DangerRed, true, 34);
        // Stop starts disabled. Its handler uses a null-conditional call, so a click while
        // speedTestCts is null does nothing.
        speedTestStopButton.Enabled = false;
        speedTestStopButton.Click += (_, _) => speedTestCts?.Cancel();
        speedTestCopyButton = Theme.CreateButton("📋 Copy Report", Theme.Surface, Theme.Cobalt, true, 34);
        // Copy Report and Stage Suggested Tweaks are created disabled; this method never enables
        // them.
        speedTestCopyButton.Enabled = false;
        speedTestCopyButton.Click += (_, _) => CopySpeedTestReportToClipboard();
        speedTestApplyTweaksButton = Theme.CreateButton("＋ Stage Suggested Tweaks", Theme.Cobalt, Color.White, false, 34);
        speedTestApplyTweaksButton.Enabled = false;
        speedTestApplyTweaksButton.Click += (_, _) => StageSpeedTestTweaks();
        buttonRow.Controls.AddRange([speedTestDurationCombo, speedTestStartButton, speedTestStopButton, speedTestCopyButton, speedTestApplyTweaksButton]);
        speedTestProgressBar = new ProgressBar { Dock = DockStyle.Fill, Height = 18, Margin = new Padding(0, 8, 0, 4) };
        // The status note starts with the speed test's server base URL.
        speedTestStatusLabel = CreateNote("Ready. Server: " + SpeedTester.ServerBaseUrl, Theme.BodyFont, Theme.DarkText);
        controlStack.Controls.AddRange([buttonRow, speedTestProgressBar, speedTestStatusLabel]);
        controlCard.Controls.Add(controlStack);
        root.Controls.Add(controlCard, 0, 1);

        // A single row of five tiles. The local Tile function below adds one 20 percent column
        // style per call, so its five calls make five equal columns totalling 100 percent. Each
        // call returns the value and sub labels, which are deconstructed into the speed test's
        // fields.
        var tiles = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 5, RowCount = 1, BackColor = Color.Transparent };
        (Label Value, Label Sub) Tile(string title, string icon, Color accent, int column)
        {
            var card = new ModernGroupCard { Title = title, Icon = icon, AccentColor = accent, Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 0, 8, 8) };
            // The value label shows a dash until a measurement is written into it.
            var value = new Label { Text = "—", Font = Theme.HeaderTitleFont, ForeColor = Theme.Navy, AutoSize = true };
            var sub = CreateNote("");
            var stack = CreateStack(2);
            stack.Controls.AddRange([value, sub]);
            card.Controls.Add(stack);
            // The column style is added before the card is placed, so the target column already
            // has its share when the card lands in it.
            tiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            tiles.Controls.Add(card, column, 0);
            return (value, sub);
        }
        (speedTestDownloadValLabel, speedTestDownloadSubLabel) = Tile("Download", "⬇", Theme.Cobalt, 0);
        (speedTestUploadValLabel, speedTestUploadSubLabel) = Tile("Upload", "⬆", Theme.Turquoise, 1);
        (speedTestLatencyValLabel, speedTestLatencySubLabel) = Tile("Latency", "⏱", Theme.Blue, 2);
        (speedTestJitterValLabel, speedTestJitterSubLabel) = Tile("Jitter", "〰", Theme.Navy, 3);
        (speedTestBufferbloatValLabel, speedTestBufferbloatSubLabel) = Tile("Bufferbloat", "📊", Theme.Orange, 4);
        root.Controls.Add(tiles, 0, 2);

        var resultCard = new ModernGroupCard { Title = "Result & Advice", Icon = "🏁", AccentColor = Theme.Cobalt, Dock = DockStyle.Fill, AutoSize = true };
        var resultStack = CreateStack(5);
        speedTestServerLabel = CreateNote("Server: —", Theme.BodyFont, Theme.DarkText);
        speedTestClientIpLabel = CreateNote("Client: —", Theme.BodyFont, Theme.DarkText);
        // The grade badge starts with white text on Theme.Muted and the text "Not tested".
        speedTestGradeBadge = new Label { Text = "Not tested", Font = Theme.SectionFont, ForeColor = Color.White, BackColor = Theme.Muted, AutoSize = true, Padding = new Padding(10, 4, 10, 4), Margin = new Padding(0, 8, 0, 4) };
        speedTestGradeSummary = CreateNote("", Theme.BodyFont, Theme.DarkText);
        speedTestAdvicePanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent };
        resultStack.Controls.AddRange([speedTestServerLabel, speedTestClientIpLabel, speedTestGradeBadge, speedTestGradeSummary, speedTestAdvicePanel]);
        resultCard.Controls.Add(resultStack);
        root.Controls.Add(resultCard, 0, 3);

        // AutoSize is off and Height is fixed at 360, giving the Fill-docked log grid a real area.
        // Inside an auto-sizing stack, a Fill-docked grid would otherwise get no height of its
        // own.
        var logCard = new ModernGroupCard { Title = "Measurement Log", Icon = "📜", AccentColor = Theme.Navy, Dock = DockStyle.Fill, AutoSize = false, Height = 360 };
        speedTestGrid = CreateGrid(("Time", "Time", 80), ("Phase", "Phase", 100), ("Metric", "Metric", 140), ("Value", "Value", 140), ("Assessment", "Assessment", 260));
        logCard.Controls.Add(speedTestGrid);
        root.Controls.Add(logCard, 0, 4);

        page.Controls.Add(root);
        return page;
    }

    /// <summary>Tab 10: recovery snapshots with restore, export and import, the diff viewer and the audit log.</summary>
    private TabPage BuildBackupsTab()
    {
        var page = new TabPage("💾 Backups & Restore") { BackColor = Theme.Canvas, Padding = new Padding(8) };

        // IntegralHeight false lets the list fill its cell exactly, instead of snapping to a whole
        // number of items.
        backupsListBox = new ListBox { Dock = DockStyle.Fill, Font = Theme.BodyFont, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };
        var restoreButton = Theme.CreateButton("↩ Restore Selected", Theme.Cobalt, Color.White, false, 34);
        restoreButton.Click += (_, _) => SafeRunAsync(RestoreSelectedBackupAsync, "Restore Snapshot");
        var snapshotButton = Theme.CreateButton("💾 New Snapshot", Theme.Turquoise, Color.White, false, 34);
        snapshotButton.Click += (_, _) => SafeRunAsync(CreateManualSnapshotAsync, "Create Snapshot");
        var exportButton = Theme.CreateButton("📤 Export", Theme.Surface, Theme.Cobalt, true, 34);
        exportButton.Click += (_, _) => SafeRunAsync(ExportBackupAsync, "Export Backup");
        var importButton = Theme.CreateButton("📥 Import", Theme.Surface, Theme.Cobalt, true, 34);
        // Import is called directly rather than through SafeRunAsync, unlike the other three
        // snapshot buttons.
        importButton.Click += (_, _) => ImportBackup();
        var listPage = CreateCardPage("💾 Snapshots", "Recovery Snapshots",
            "Every apply and every system operation journals the values it replaced. Select a snapshot and click 'Restore Selected' to write those values back on this computer.",
            new ModernGroupCard { Title = "Recovery Snapshots", Icon = "💾", AccentColor = Theme.Cobalt, BadgeText = "Verified Journal" },
            GridWithButtons(backupsListBox, restoreButton, snapshotButton, exportButton, importButton));

        // Columns: setting, snapshot value, current value, difference.
        diffGrid = CreateGrid(("Setting", "Setting", 200), ("Snapshot", "Snapshot Value", 160), ("Current", "Current Value", 160), ("Change", "Difference", 110));
        diffCompareButton = Theme.CreateButton("⏳ Compare Selected Snapshot", Theme.Cobalt, Color.White, false, 34);
        // The comparison runs synchronously on the click.
        diffCompareButton.Click += (_, _) => CompareSelectedSnapshot();
        var diffPage = CreateCardPage("⏳ Snapshot Diff", "Stack Snapshot Diff Inspector",
            "Compares the settings recorded in the selected snapshot with the values read from this computer now.",
            new ModernGroupCard { Title = "Snapshot Diff Viewer", Icon = "⏳", AccentColor = Theme.Orange, BadgeText = "Diff" }, GridWithButtons(diffGrid, diffCompareButton));

        // Read-only and without word wrap, with both scroll bars, so that long audit lines stay on
        // one line and can be scrolled sideways.
        auditLogTextBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = Theme.CodeFont, BackColor = Theme.Surface };
        var auditPage = CreateCardPage("📜 Audit Log", "Audit Log", "Every write, restore and rejected operation is recorded with a timestamp.",
            new ModernGroupCard { Title = "Audit Log", Icon = "📜", AccentColor = Theme.Navy, BadgeText = "Append Only" }, auditLogTextBox);

        // The sub-pages appear in this order: snapshots, diff, audit log.
        page.Controls.Add(CreateSubTabs(listPage, diffPage, auditPage));
        return page;
    }

    /// <summary>The card under every tab: the pending list with Apply Changes and Clear.</summary>
    private ModernGroupCard BuildExecutionControlCard()
    {
        // The card has a fixed height of 190 instead of auto-sizing. The top padding of 50 pushes
        // the list and buttons below the card's top edge. The badge starts at "0 pending".
        var card = new ModernGroupCard { Title = "Pending Changes & Execution Control", Icon = "🧾", AccentColor = Theme.Orange, BadgeText = "0 pending", AutoSize = false, Height = 190, Padding = new Padding(16, 50, 16, 10), Margin = new Padding(8, 4, 8, 4) };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent };
        // The pending list takes all width left over by the button column, which is only as wide
        // as its buttons.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        pendingListBox = new ListBox { Dock = DockStyle.Fill, Font = Theme.SmallFont, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false, HorizontalScrollbar = true };
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, BackColor = Color.Transparent };
        applyPendingButton = Theme.CreateButton("✔ Apply Changes", Theme.Cobalt, Color.White, false, 38);
        // Both buttons get a minimum width of 190, so the stacked buttons line up at the same
        // width.
        applyPendingButton.MinimumSize = new Size(190, 38);
        // Applying runs through SafeRunAsync under the title "Apply Changes".
        applyPendingButton.Click += (_, _) => SafeRunAsync(ApplyPendingChangesAsync, "Apply Changes");
        clearPendingButton = Theme.CreateButton("✖ Clear", Theme.Surface, Theme.DangerRed, true, 34);
        clearPendingButton.MinimumSize = new Size(190, 34);
        clearPendingButton.Click += (_, _) =>
        {
            // Clearing empties pendingChanges, refreshes the list, then reloads the controls from
            // current settings so that they stop showing the staged values. Finally it reports the
            // result in statusLabel.
            pendingChanges.Clear();
            UpdatePendingListUi();
            UpdateUiWithCurrentSettings();
            statusLabel.Text = "Pending changes cleared.";
        };
        buttons.Controls.AddRange([applyPendingButton, clearPendingButton]);
        layout.Controls.Add(pendingListBox, 0, 0);
        layout.Controls.Add(buttons, 1, 0);
        card.Controls.Add(layout);
        return card;
    }
}
