/*
 * Builds two top-level tab pages for the main window. One handles DNS resolver selection and
 * hosts-file editing; the other handles per-game QoS policies and NIC driver properties. Each page
 * wraps a two-page TabControl with a HorizontalTabMenu docked above it and linked to it. The
 * builders only create controls and store selected ones in form fields (the DNS combo and boxes,
 * the hosts editor and status label, the QoS list box, the driver label, and driverControlCombos)
 * for the action methods to read. Every button hands an async method and a caption to
 * SafeRunAsync, and the Catalog lists set how many rows or items are generated.
 */
namespace FennoRio.TcpTweaker;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns the DNS &amp; Hosts page. Its resolver sub-page and hosts editor sub-page share one
    /// layout pattern: a banner on top and a card filling the rest.
    /// </summary>
    private TabPage BuildDnsHostsTab()
    {
        var page = new TabPage("🌐 DNS & Hosts") { BackColor = Theme.Canvas, Padding = new Padding(8) };

        var dnsSubTab = new TabControl { Dock = DockStyle.Fill };

        // --- DNS SUB-TAB ---
        var dnsCardPage = new TabPage("🛡 DNS Resolvers") { BackColor = Theme.Canvas, Padding = new Padding(12) };
        // The AutoSize row takes the banner's natural height, and the 100% row gives every
        // remaining pixel to the card below it; the hosts and QoS pages repeat this two-row
        // pattern.
        var dnsLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        dnsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        dnsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var dnsInst = Theme.CreateInstructionBanner(
            "DNS Resolver Addresses (IPv4)",
            "1. Choose a high-performance privacy resolver (Cloudflare, Google, Quad9, AdGuard, OpenDNS).  " +
            "2. Click 'Apply DNS' to bind these servers directly to your active adapter.  " +
            "3. Use 'Flush Cache' to immediately purge stale resolver entries from Windows.",
            Theme.Turquoise);
        dnsLayout.Controls.Add(dnsInst, 0, 0);

        // The 52 px top padding pushes the docked content panel 52 px below the card's top edge;
        // the sides get 20 px.
        var dnsCard = new ModernGroupCard
        {
            Dock = DockStyle.Fill,
            AccentColor = Theme.Turquoise,
            Icon = "🛡\uFE0F",
            Title = "Encrypted & Fast Public DNS Resolvers",
            BadgeText = "Zero Tracking",
            Padding = new Padding(20, 52, 20, 16),
            AutoSize = false
        };

        // TopDown with WrapContents off stacks every child in one column, and AutoScroll adds a
        // scrollbar once that column is taller than the card.
        var dnsPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

        dnsPanel.Controls.Add(new Label
        {
            Text = "Switch your active network adapter to low-latency, privacy-respecting DNS resolvers with zero tracking and built-in malware blocking.",
            Font = Theme.BodyFont,
            ForeColor = Theme.DarkText,
            AutoSize = true,
            MaximumSize = new Size(1300, 0),
            Margin = new Padding(0, 0, 0, 16)
        });

        dnsPanel.Controls.Add(new Label { Text = "Select DNS Provider:", Font = Theme.SectionFont, ForeColor = Theme.Navy, AutoSize = true, Margin = new Padding(0, 0, 0, 4) });
        dnsPresetCombo = new ComboBox { Width = 760, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.BodyFont, Margin = new Padding(0, 4, 0, 14) };
        // Only the resolver names go into the combo, so item index N corresponds to
        // Catalog.DnsResolvers entry N.
        foreach (var res in Catalog.DnsResolvers) dnsPresetCombo.Items.Add(res.Name);
        // The first entry is selected before the handler is attached, so OnDnsPresetChanged does
        // not run while the DNS text boxes below do not exist yet; it fills them once they do.
        // With an empty catalog, nothing is selected.
        if (dnsPresetCombo.Items.Count > 0) dnsPresetCombo.SelectedIndex = 0;
        dnsPresetCombo.SelectedIndexChanged += (_, _) => OnDnsPresetChanged();
        dnsPanel.Controls.Add(dnsPresetCombo);

        dnsPanel.Controls.Add(new Label { Text = "Primary IPv4 DNS Server:", Font = Theme.BodyBoldFont, ForeColor = Theme.DarkText, AutoSize = true });
        primaryDnsBox = new TextBox { Width = 760, Font = Theme.BodyFont, Margin = new Padding(0, 4, 0, 12) };
        dnsPanel.Controls.Add(primaryDnsBox);

        dnsPanel.Controls.Add(new Label { Text = "Secondary IPv4 DNS Server:", Font = Theme.BodyBoldFont, ForeColor = Theme.DarkText, AutoSize = true });
        secondaryDnsBox = new TextBox { Width = 760, Font = Theme.BodyFont, Margin = new Padding(0, 4, 0, 18) };
        dnsPanel.Controls.Add(secondaryDnsBox);
        // This call runs whether or not the catalog had entries, so OnDnsPresetChanged can also be
        // reached with no item selected.
        OnDnsPresetChanged();

        var dnsBtns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        var applyDnsBtn = Theme.CreateButton("✔ Apply DNS to Active Adapter", Theme.Turquoise, Color.White, false, 34);
        // Both DNS buttons pass a method group plus a short caption to SafeRunAsync rather than
        // awaiting in the Click handler.
        applyDnsBtn.Click += (_, _) => SafeRunAsync(ApplySelectedDnsAsync, "Apply DNS");
        var flushDnsBtn = Theme.CreateButton("🧹 Flush Cache", Theme.Surface, Theme.Cobalt, true, 34);
        flushDnsBtn.Click += (_, _) => SafeRunAsync(FlushDnsAsync, "Flush DNS");
        dnsBtns.Controls.AddRange([applyDnsBtn, flushDnsBtn]);
        dnsPanel.Controls.Add(dnsBtns);

        dnsCard.Controls.Add(dnsPanel);
        dnsLayout.Controls.Add(dnsCard, 0, 1);
        dnsCardPage.Controls.Add(dnsLayout);

        // --- HOSTS SUB-TAB ---
        var hostsCardPage = new TabPage("📝 Hosts File Editor") { BackColor = Theme.Canvas, Padding = new Padding(12) };
        var hostsLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        hostsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        hostsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var hostsInst = Theme.CreateInstructionBanner(
            "Windows Local Hosts Mapping & DNS Override",
            "1. Add local IP-to-hostname mappings directly (e.g. '127.0.0.1 telemetry.example.com').  " +
            "2. Click 'Save Hosts File' to persist changes (an automatic backup is generated before write).  " +
            "3. Click 'Reload' to discard unsaved edits and reload from disk.",
            Theme.Blue);
        hostsLayout.Controls.Add(hostsInst, 0, 0);

        var hostsCard = new ModernGroupCard
        {
            Dock = DockStyle.Fill,
            AccentColor = Theme.Blue,
            Icon = "📝",
            Title = "Windows Hosts File Editor",
            BadgeText = "Local Overrides",
            Padding = new Padding(18, 52, 18, 14),
            AutoSize = false
        };

        // The editor layout has three rows: a fixed 32 px status row, an editor row that takes the
        // remaining height, and a fixed 48 px button row.
        var editorLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3 };
        editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        editorLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));

        // The status label starts with the path from NetworkService.HostsFilePath and is kept in a
        // field rather than a local.
        hostsStatusLabel = new Label { Text = $"Location: {NetworkService.HostsFilePath}", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, Margin = new Padding(0, 4, 0, 4) };
        editorLayout.Controls.Add(hostsStatusLabel, 0, 0);

        // With WordWrap off and both scrollbars on, each hosts entry stays on one visual line and
        // long lines scroll horizontally; the builder puts no text into the editor.
        hostsEditorBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Font = Theme.CodeFont,
            BackColor = Theme.Surface,
            BorderStyle = BorderStyle.FixedSingle
        };
        editorLayout.Controls.Add(hostsEditorBox, 0, 1);

        // RightToLeft flow places the first control added at the right edge, so Save sits
        // rightmost and Reload appears to its left.
        var hostsBtnPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 6, 0, 0) };
        var saveHostsBtn = Theme.CreateButton("💾 Save Hosts File", Theme.Blue, Color.White, false, 34);
        saveHostsBtn.Click += (_, _) => SafeRunAsync(SaveHostsContentAsync, "Save Hosts");
        var loadHostsBtn = Theme.CreateButton("↺ Reload", Theme.Surface, Theme.Cobalt, true, 34);
        loadHostsBtn.Click += (_, _) => SafeRunAsync(ReloadHostsContentAsync, "Reload Hosts");
        hostsBtnPanel.Controls.AddRange([saveHostsBtn, loadHostsBtn]);
        editorLayout.Controls.Add(hostsBtnPanel, 0, 2);

        hostsCard.Controls.Add(editorLayout);
        hostsLayout.Controls.Add(hostsCard, 0, 1);
        hostsCardPage.Controls.Add(hostsLayout);

        dnsSubTab.TabPages.Add(dnsCardPage);
        dnsSubTab.TabPages.Add(hostsCardPage);

        var hostsMenuBar = new HorizontalTabMenu { Dock = DockStyle.Top, ActiveAccentColor = Theme.Turquoise, TabHeight = 44, Height = 54, BackColor = Theme.PaleBlue };
        hostsMenuBar.LinkTo(dnsSubTab);

        var dnsHostsWrapper = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas };
        dnsHostsWrapper.Controls.Add(dnsSubTab);
        // The menu bar is added after the TabControl, which puts it later in the Controls
        // collection; WinForms docks such later controls first, so the Top-docked bar claims the
        // top 54 px and the Fill-docked TabControl takes the rest.
        dnsHostsWrapper.Controls.Add(hostsMenuBar);

        page.Controls.Add(dnsHostsWrapper);
        return page;
    }

    /// <summary>
    /// Returns the QoS &amp; Driver page. It has a per-game QoS sub-page with a row per
    /// Catalog.QosProfiles entry plus an active-policy list, and a driver sub-page with a row per
    /// Catalog.DriverTweaks entry.
    /// </summary>
    private TabPage BuildGamingQosDriverTab()
    {
        var page = new TabPage("🎯 QoS & Driver") { BackColor = Theme.Canvas, Padding = new Padding(8) };

        var qosDriverSubTab = new TabControl { Dock = DockStyle.Fill };

        // --- PER-GAME QOS SUB-TAB ---
        var qosCardPage = new TabPage("🎮 Per-Game QoS Policies") { BackColor = Theme.Canvas, Padding = new Padding(12) };
        var qosContainer = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        qosContainer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        qosContainer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var qosInst = Theme.CreateInstructionBanner(
            "Per-Game DSCP Traffic Prioritization Guidance",
            "1. Select your game title to inject a high-priority QoS policy.  " +
            "2. Policies request DSCP 46; handling depends on Windows, applications, routers, and network policy.  " +
            "3. Refresh or remove active QoS policies below.",
            Theme.Orange);
        qosContainer.Controls.Add(qosInst, 0, 0);

        var qosCard = new ModernGroupCard
        {
            Dock = DockStyle.Fill,
            AccentColor = Theme.Orange,
            Icon = "🎮",
            Title = "Per-Game Network QoS (DSCP Tagging)",
            BadgeText = "DSCP 46 EF",
            Padding = new Padding(18, 52, 18, 14),
            AutoSize = false
        };

        // The same three-row split as the hosts editor: 32 px for the note, a flexible middle for
        // the game list, and 48 px for the buttons.
        var qosPanel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3 };
        qosPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        qosPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        qosPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));

        var qosNote = new Label
        {
            Text = "Tags game packets with DSCP 46 (Expedited Forwarding) for router and switch priority.",
            Font = Theme.SmallFont,
            ForeColor = Theme.Muted,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 4)
        };
        qosPanel.Controls.Add(qosNote, 0, 0);

        var gamesListPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        gamesListPanel.Controls.Add(new Label { Text = "Available Competitive Game Profiles:", Font = Theme.SectionFont, ForeColor = Theme.Navy, AutoSize = true, Margin = new Padding(0, 0, 0, 6) });

        // Each profile gets a fixed 960×52 panel whose children use absolute coordinates. The name
        // sits at y=4, the process/DSCP line at y=26, and the button at x=780, so nothing reflows
        // when the window width changes.
        foreach (var game in Catalog.QosProfiles)
        {
            var row = new Panel { Width = 960, Height = 52, Margin = new Padding(0, 2, 0, 4) };
            var nameLabel = new Label { Text = game.GameName, Font = Theme.BodyBoldFont, ForeColor = Theme.DarkText, Location = new Point(0, 4), AutoSize = true };
            var fileLabel = new Label { Text = $"Process: {game.ExecutablePattern} | DSCP Value: {game.DscpValue} (Expedited Forwarding)", Font = Theme.SmallFont, ForeColor = Theme.Muted, Location = new Point(0, 26), AutoSize = true };
            var applyBtn = Theme.CreateButton("＋ Prioritize Game", Theme.Orange, Color.White, false, 32);
            applyBtn.Location = new Point(780, 8);
            // The foreach variable is a fresh variable on each iteration, so every button's lambda
            // captures its own profile. With three profiles, the third row's button passes the
            // third profile to ApplyGameQosAsync.
            applyBtn.Click += (_, _) => SafeRunAsync(() => ApplyGameQosAsync(game), "Apply QoS Policy");
            row.Controls.AddRange([nameLabel, fileLabel, applyBtn]);
            gamesListPanel.Controls.Add(row);
        }

        gamesListPanel.Controls.Add(new Label { Text = "Active Windows QoS Policies:", Font = Theme.SectionFont, ForeColor = Theme.Navy, AutoSize = true, Margin = new Padding(0, 10, 0, 4) });
        // The list box is stored in a form field for the refresh and remove handlers; this builder
        // adds no items to it.
        qosActiveListBox = new ListBox { Width = 960, Height = 100, Font = Theme.SmallFont, BorderStyle = BorderStyle.FixedSingle };
        gamesListPanel.Controls.Add(qosActiveListBox);

        qosPanel.Controls.Add(gamesListPanel, 0, 1);

        var qosBtnPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 6, 0, 0) };
        var refreshQosBtn = Theme.CreateButton("🔄 Refresh Active", Theme.Surface, Theme.Cobalt, true, 34);
        // Refresh and Remove act on the list box above through their own async methods, each
        // wrapped by SafeRunAsync with its own caption.
        refreshQosBtn.Click += (_, _) => SafeRunAsync(RefreshActiveQosPoliciesAsync, "Refresh QoS Policies");
        var removeQosBtn = Theme.CreateButton("− Remove Selected", Theme.Surface, Theme.DangerRed, true, 34);
        removeQosBtn.Click += (_, _) => SafeRunAsync(RemoveSelectedQosAsync, "Remove QoS Policy");
        qosBtnPanel.Controls.AddRange([refreshQosBtn, removeQosBtn]);
        qosPanel.Controls.Add(qosBtnPanel, 0, 2);

        qosCard.Controls.Add(qosPanel);
        qosContainer.Controls.Add(qosCard, 0, 1);
        qosCardPage.Controls.Add(qosContainer);

        // --- NIC ADVANCED DRIVER SETTINGS SUB-TAB ---
        var driverCardPage = new TabPage("⚙\uFE0F NIC Advanced Driver Settings") { BackColor = Theme.Canvas, Padding = new Padding(12) };
        var driverContainer = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        driverContainer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        driverContainer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var driverInst = Theme.CreateInstructionBanner(
            "Network Interface Card (NIC) Driver Hardware Tuning Instructions",
            "1. Review driver-advertised properties for the selected adapter.  " +
            "2. Change only the values you intend to test; performance and energy effects vary.  " +
            "3. Click 'Apply Driver Tweaks' to persist settings.",
            Theme.Cobalt);
        driverContainer.Controls.Add(driverInst, 0, 0);

        var driverCard = new ModernGroupCard
        {
            Dock = DockStyle.Fill,
            AccentColor = Theme.Cobalt,
            Icon = "⚙\uFE0F",
            Title = "NIC Driver & Hardware Optimization",
            BadgeText = "Hardware Tuning",
            Padding = new Padding(18, 52, 18, 14),
            AutoSize = false
        };

        var driverPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

        // The label is kept in a field and starts with placeholder text; nothing in this builder
        // changes that text.
        driverSubKeyLabel = new Label { Text = "Selected Adapter Driver: Detecting...", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, Margin = new Padding(0, 2, 0, 10) };
        driverPanel.Controls.Add(driverSubKeyLabel);

        // The power-throttling strip is a fixed 960×72 panel using absolute child positions, like
        // the game rows, with its button placed at x=765.
        var powerTuningPanel = new Panel { Width = 960, Height = 72, BackColor = Color.FromArgb(240, 246, 252), Padding = new Padding(12, 8, 12, 8), Margin = new Padding(0, 0, 0, 10) };
        var tweakTitle = new Label { Text = "Disable Power Throttling & Green Ethernet", Font = Theme.BodyBoldFont, ForeColor = Theme.Navy, Location = new Point(12, 8), AutoSize = true };
        var tweakDesc = new Label { Text = "Disables supported Ethernet energy-saving properties; latency and power effects depend on hardware.", Font = Theme.SmallFont, ForeColor = Theme.Muted, Location = new Point(12, 34), AutoSize = true };
        var tweakBtn = Theme.CreateButton("⚡ Disable Throttling", Theme.Turquoise, Color.White, false, 34);
        tweakBtn.Location = new Point(765, 16);
        tweakBtn.Click += (_, _) => SafeRunAsync(DisableDriverPowerThrottlingAsync, "Disable Driver Power Throttling");
        powerTuningPanel.Controls.AddRange([tweakTitle, tweakDesc, tweakBtn]);
        driverPanel.Controls.Add(powerTuningPanel);

        // Each tweak gets a row with a title, an option combo, a Custom button and a description.
        // The combo is registered in driverControlCombos under the tweak's Keyword. That is an
        // indexer assignment, so a later tweak with the same Keyword replaces the earlier combo in
        // the dictionary without throwing.
        foreach (var tweak in Catalog.DriverTweaks)
        {
            var row = new Panel { Width = 960, Height = 64, Margin = new Padding(0, 2, 0, 4) };
            var titleLabel = new Label { Text = tweak.DisplayName, Font = Theme.BodyBoldFont, ForeColor = Theme.Navy, Location = new Point(0, 2), AutoSize = true };
            var combo = new ComboBox { Width = 210, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.BodyFont, Location = new Point(0, 28) };
            foreach (var choice in tweak.Options) combo.Items.Add(choice);
            // A tweak with no options leaves its combo empty with no selection, and the Custom
            // button then starts from combo.Text.
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            driverControlCombos[tweak.Keyword] = combo;

            var customBtn = new Button
            {
                Text = "Custom...",
                Font = Theme.SmallBoldFont,
                BackColor = Theme.Surface,
                ForeColor = Theme.Cobalt,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(218, 27),
                Width = 92,
                Height = 32,
                Cursor = Cursors.Hand
            };
            customBtn.FlatAppearance.BorderColor = Theme.Border;
            customBtn.Click += (_, _) =>
            {
                // The dialog is seeded with the selected DriverChoice's Value when the selected
                // item is a DriverChoice; otherwise combo.Text is used, which is empty when
                // nothing is selected.
                var currentVal = (combo.SelectedItem as DriverChoice)?.Value ?? combo.Text;
                using var dlg = new CustomValueDialog(tweak.DisplayName, tweak.Description, tweak.Keyword, currentVal, tweak.Options);
                // The row changes only on OK with a value that is not blank; Cancel, or an empty
                // or whitespace entry, leaves the combo and driverStates untouched.
                if (dlg.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.CustomValue))
                {
                    // The value is trimmed before use, so an entry of " 1 " becomes Value "1" with
                    // the label "Custom: 1".
                    var customVal = dlg.CustomValue.Trim();
                    var customChoice = new DriverChoice(customVal, "Custom: " + customVal);
                    // The custom choice is inserted at index 0 and selected directly, so it shows
                    // at the top of the dropdown and becomes the current selection.
                    combo.Items.Insert(0, customChoice);
                    combo.SelectedItem = customChoice;
                    // driverStates is updated only when it already has an entry for this Keyword;
                    // if not, only the combo reflects the custom value.
                    if (driverStates.TryGetValue(tweak.Keyword, out var state))
                    {
                        // Choices with the same Value as the custom one are dropped before it is
                        // put first. For example, choices [("1", "On"), ("0", "Off")] with custom
                        // "0" become [("0", "Custom: 0"), ("1", "On")].
                        var updatedChoices = state.Choices.Where(c => c.Value != customVal).ToList();
                        updatedChoices.Insert(0, customChoice);
                        // The with expression makes a new state value that differs only in Choices
                        // and stores it back under the same key.
                        driverStates[tweak.Keyword] = state with { Choices = updatedChoices };
                    }
                }
            };

            var descLabel = new Label { Text = tweak.Description, Font = Theme.SmallFont, ForeColor = Theme.Muted, Location = new Point(295, 8), Size = new Size(650, 44) };
            row.Controls.AddRange([titleLabel, combo, customBtn, descLabel]);
            driverPanel.Controls.Add(row);
        }

        var driverBtns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 10, 0, 0) };
        var applyDriverBtn = Theme.CreateButton("✔ Apply Driver Tweaks", Theme.Cobalt, Color.White, false, 34);
        // The apply button runs ApplyDriverPropertiesAsync through SafeRunAsync, separately from
        // the power-throttling button above.
        applyDriverBtn.Click += (_, _) => SafeRunAsync(ApplyDriverPropertiesAsync, "Apply Driver Properties");
        driverBtns.Controls.Add(applyDriverBtn);
        driverPanel.Controls.Add(driverBtns);

        driverCard.Controls.Add(driverPanel);
        driverContainer.Controls.Add(driverCard, 0, 1);
        driverCardPage.Controls.Add(driverContainer);

        qosDriverSubTab.TabPages.Add(qosCardPage);
        qosDriverSubTab.TabPages.Add(driverCardPage);

        var qosMenuBar = new HorizontalTabMenu { Dock = DockStyle.Top, ActiveAccentColor = Theme.Turquoise, TabHeight = 44, Height = 54, BackColor = Theme.PaleBlue };
        // The menu bar is linked to the sub-tab control after both sub-pages have been added, the
        // same order used on the DNS page.
        qosMenuBar.LinkTo(qosDriverSubTab);

        var qosWrapper = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas };
        qosWrapper.Controls.Add(qosDriverSubTab);
        // As on the DNS page, the menu bar is added after the TabControl, so it docks first to the
        // top strip and the TabControl fills the space below.
        qosWrapper.Controls.Add(qosMenuBar);

        page.Controls.Add(qosWrapper);
        return page;
    }
}
