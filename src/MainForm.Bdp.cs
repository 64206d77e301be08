/*
 * Builds the bandwidth-delay product tab: the user enters a bandwidth and a round-trip latency,
 * and the result labels show the BDP, an RWIN range and a suggested Windows auto-tuning level.
 * Every edit, unit change, preset click and measured ping ends in CalculateBdp, which re-parses
 * the two text boxes and rewrites all five result labels. The staging methods parse the same
 * inputs again on their own. They record changes in the form's shared pendingChanges collection,
 * which is only written to the system later through 'Apply Changes'. MeasureLivePingForBdpAsync
 * fills the latency box from a live ICMP probe, or from a TCP handshake if that fails, and then
 * recalculates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm
{
    /// <summary>
    /// Creates the controls, stores the ones other methods read in form fields, and wires their
    /// events. The last step is one CalculateBdp call, so the labels start from the default 1000
    /// Mbps and 20 ms inputs.
    /// </summary>
    private TabPage BuildBdpTab()
    {
        var tab = new TabPage("📐 BDP Calculator") { BackColor = Theme.Canvas, Padding = new Padding(8, 6, 8, 6) };
        // Row 0 sizes to the banner, row 1 takes the remaining height for the two cards, and row 2
        // reserves a fixed 48 pixels.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

        var banner = Theme.CreateInstructionBanner(
            "Bandwidth-Delay Product (BDP) & Optimal TCP Buffer Calculation",
            "1. Enter connection bandwidth and round-trip ping latency.  2. BDP calculates theoretical buffer size: BDP (Bytes) = [Bandwidth (bps) × Latency (ms)] / 8000.  3. Click 'Calculate BDP' or stage recommended Auto-Tuning and RWIN buffer settings.",
            Theme.Cobalt);
        banner.Margin = new Padding(0, 0, 0, 6);
        layout.Controls.Add(banner, 0, 0);

        var calcContainer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        calcContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        calcContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

        // Left: Inputs
        var inputCard = new ModernGroupCard { Title = "Connection Parameters", Icon = "📐", AccentColor = Theme.Turquoise, BadgeText = "Bandwidth & RTT", Dock = DockStyle.Fill };
        var inputFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.Transparent };

        // Speed
        inputFlow.Controls.Add(new Label { Text = "Connection Bandwidth:", Font = Theme.BodyBoldFont, ForeColor = Theme.Navy, AutoSize = true, UseMnemonic = false });
        var speedRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 2, 0, 4) };
        bdpSpeedBox = new TextBox { Text = "1000", Width = 120, Font = Theme.BodyFont };
        bdpSpeedUnitCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.BodyFont, Width = 100 };
        bdpSpeedUnitCombo.Items.AddRange(new object[] { "Mbps", "Gbps", "kbps" });
        bdpSpeedUnitCombo.SelectedIndex = 0;
        speedRow.Controls.AddRange(new Control[] { bdpSpeedBox, bdpSpeedUnitCombo });
        inputFlow.Controls.Add(speedRow);

        inputFlow.Controls.Add(new Label { Text = "Quick Bandwidth Presets:", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, UseMnemonic = false });
        var presetRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 2, 0, 6) };
        foreach (var speed in new[] { "50 Mbps", "100 Mbps", "500 Mbps", "1 Gbps", "2.5 Gbps", "10 Gbps" })
        {
            var btn = Theme.CreateButton(speed, Theme.Surface, Theme.Cobalt, true, 26);
            btn.Padding = new Padding(8, 2, 8, 2);
            // Setting the text and the unit can each fire a change event that recalculates. The
            // explicit CalculateBdp call still refreshes the labels when the clicked preset
            // matches the current values and no event fires.
            btn.Click += (_, _) =>
            {
                // Only Gbps and Mbps labels exist in the preset list, so stripping the unit leaves
                // the number. For example, "2.5 Gbps" becomes "2.5" with unit Gbps.
                if (speed.Contains("Gbps")) { bdpSpeedBox.Text = speed.Replace(" Gbps", ""); bdpSpeedUnitCombo.SelectedItem = "Gbps"; }
                else { bdpSpeedBox.Text = speed.Replace(" Mbps", ""); bdpSpeedUnitCombo.SelectedItem = "Mbps"; }
                CalculateBdp();
            };
            presetRow.Controls.Add(btn);
        }
        inputFlow.Controls.Add(presetRow);

        // Latency
        inputFlow.Controls.Add(new Label { Text = "Network Round-Trip Time (RTT / Latency):", Font = Theme.BodyBoldFont, ForeColor = Theme.Navy, AutoSize = true, UseMnemonic = false });
        var latencyRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 2, 0, 2) };
        bdpLatencyBox = new TextBox { Text = "20", Width = 100, Font = Theme.BodyFont };
        var msLabel = new Label { Text = "ms", Font = Theme.BodyFont, AutoSize = true, Margin = new Padding(4, 4, 10, 0) };
        bdpTestPingButton = Theme.CreateButton("📡 Test Live Ping", Theme.Turquoise, Color.White, false, 26);
        bdpTestPingButton.Click += async (_, _) => await MeasureLivePingForBdpAsync();
        latencyRow.Controls.AddRange(new Control[] { bdpLatencyBox, msLabel, bdpTestPingButton });
        inputFlow.Controls.Add(latencyRow);

        bdpLatencyStatusLabel = new Label { Text = "Live latency measurement ready.", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 0, 0, 4) };
        inputFlow.Controls.Add(bdpLatencyStatusLabel);

        inputFlow.Controls.Add(new Label { Text = "Typical Network Latency Ranges:", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true, UseMnemonic = false });
        var latencyPresetRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 2, 0, 6) };
        foreach (var (lbl, val) in new[] { ("5 ms (Fiber)", "5"), ("15 ms (Metro)", "15"), ("35 ms (Regional)", "35"), ("70 ms (Coast)", "70"), ("120 ms (Transat.)", "120") })
        {
            var btn = Theme.CreateButton(lbl, Theme.Surface, Theme.Cobalt, true, 26);
            btn.Padding = new Padding(8, 2, 8, 2);
            // The status text is set before CalculateBdp, and CalculateBdp never writes to the
            // status label, so the preset name stays visible.
            btn.Click += (_, _) => { bdpLatencyBox.Text = val; bdpLatencyStatusLabel.Text = "Selected preset: " + lbl; bdpLatencyStatusLabel.ForeColor = Theme.Muted; CalculateBdp(); };
            latencyPresetRow.Controls.Add(btn);
        }
        inputFlow.Controls.Add(latencyPresetRow);

        // Calc action
        var actionRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 2, 0, 6) };
        bdpCalculateButton = Theme.CreateButton("⚡ Calculate BDP", Theme.Cobalt, Color.White, false, 30);
        // The success message is written after the calculation, so it replaces any earlier status,
        // including a ping result.
        bdpCalculateButton.Click += (_, _) => { CalculateBdp(); bdpLatencyStatusLabel.Text = "BDP calculations updated successfully."; bdpLatencyStatusLabel.ForeColor = Theme.Cobalt; };
        actionRow.Controls.Add(bdpCalculateButton);
        inputFlow.Controls.Add(actionRow);

        // These handlers are attached only after the initial values and the unit's SelectedIndex
        // are set. That keeps recalculation from running while the rest of the tab is still being
        // built.
        bdpSpeedBox.TextChanged += (_, _) => CalculateBdp();
        bdpSpeedUnitCombo.SelectedIndexChanged += (_, _) => CalculateBdp();
        bdpLatencyBox.TextChanged += (_, _) => CalculateBdp();

        inputCard.Controls.Add(inputFlow);
        calcContainer.Controls.Add(inputCard, 0, 0);

        // Right: Results
        var resultCard = new ModernGroupCard { Title = "Buffer & RWIN Calculations", Icon = "📊", AccentColor = Theme.Orange, BadgeText = "Calculated BDP", Dock = DockStyle.Fill };
        var resFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.Transparent };

        // These texts are placeholders for 1000 Mbps at 20 ms: 1e9 × 0.02 / 8 = 2,500,000 bytes,
        // which is about 2,441 KB or 2.38 MB. The CalculateBdp call at the end of this method
        // overwrites them.
        bdpResultMbLabel = new Label { Text = "BDP: 2.38 MB (2,441 KB / 2,500,000 Bytes)", Font = Theme.SectionFont, ForeColor = Theme.Orange, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 2, 0, 2) };
        bdpResultRwinLabel = new Label { Text = "Recommended RWIN: 2.38 MB (1x minimum) to 4.77 MB (2x buffer)", Font = Theme.BodyBoldFont, ForeColor = Theme.Navy, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 2, 0, 2) };
        bdpAutoTuningLabel = new Label { Text = "Recommended Windows Auto-Tuning: normal (Supports up to 16 MB)", Font = Theme.BodyFont, ForeColor = Theme.DarkText, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 2, 0, 2) };
        bdpFormulaLabel = new Label { Text = "Formula: BDP = [1,000 Mbps × 20 ms] / 8 = 2,500,000 Bytes", Font = Theme.CodeFont, ForeColor = Theme.Cobalt, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 2, 0, 2) };
        bdpThroughputLabel = new Label { Text = "BDP defines buffer capacity needed to prevent throughput collapse over latency.", Font = Theme.BodyFont, ForeColor = Theme.SuccessGreen, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 2, 0, 6) };

        var resActionRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 4, 0, 6) };
        var stageAutoTuneBtn = Theme.CreateButton("＋ Stage Recommended Auto-Tuning", Theme.Orange, Color.White, false, 30);
        stageAutoTuneBtn.Click += (_, _) => StageBdpRecommendation();
        var stageRwinBtn = Theme.CreateButton("＋ Stage Recommended RWIN Buffer", Theme.Cobalt, Color.White, false, 30);
        stageRwinBtn.Click += (_, _) => StageBdpRwinRecommendation();
        var stageAllBtn = Theme.CreateButton("＋ Stage All BDP Recommendations", Theme.Turquoise, Color.White, false, 30);
        stageAllBtn.Click += (_, _) => StageAllBdpRecommendations();
        resActionRow.Controls.AddRange(new Control[] { stageAutoTuneBtn, stageRwinBtn, stageAllBtn });

        var presetHeader = new Label { Text = "Standard RWIN Size Presets:", Font = Theme.BodyBoldFont, ForeColor = Theme.Navy, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 4, 0, 2) };
        var presetButtonsFlow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 2, 0, 4) };
        // Each preset pairs a label with a byte count for SetRwinValue. The top value,
        // 1,073,741,823, is the same upper bound that StageBdpRwinRecommendation clamps to.
        var rwinPresets = new[]
        {
            ("Default (Auto)", 0),
            ("Min (16 KB)", 16384),
            ("64 KB", 65535),
            ("16 MB", 16777216),
            ("64 MB", 67108864),
            ("Max (1 GB)", 1073741823)
        };

        foreach (var (lbl, bytes) in rwinPresets)
        {
            var btn = Theme.CreateButton(lbl, Theme.Surface, Theme.Cobalt, true, 26);
            btn.Padding = new Padding(6, 2, 6, 2);
            btn.Margin = new Padding(2, 2, 2, 2);
            // A preset click stages only the RWIN value and leaves the calculated BDP untouched.
            btn.Click += (_, _) =>
            {
                SetRwinValue(bytes);
                UpdatePendingListUi();
                statusLabel.Text = $"TCP Receive Window (RWIN) preset '{lbl}' staged ({pendingChanges.Count} pending). Click 'Apply Changes' to write.";
            };
            presetButtonsFlow.Controls.Add(btn);
        }

        // Auto-sized labels only wrap once they have a maximum width. This keeps each label 24
        // pixels narrower than the panel, but never below 140. The height of 0 leaves their height
        // unbounded. Each width is compared before it is assigned, so an unchanged width does not
        // trigger another layout pass.
        resFlow.SizeChanged += (_, _) =>
        {
            int w = Math.Max(140, resFlow.ClientSize.Width - 24);
            if (bdpResultMbLabel.MaximumSize.Width != w) bdpResultMbLabel.MaximumSize = new Size(w, 0);
            if (bdpResultRwinLabel.MaximumSize.Width != w) bdpResultRwinLabel.MaximumSize = new Size(w, 0);
            if (bdpAutoTuningLabel.MaximumSize.Width != w) bdpAutoTuningLabel.MaximumSize = new Size(w, 0);
            if (bdpFormulaLabel.MaximumSize.Width != w) bdpFormulaLabel.MaximumSize = new Size(w, 0);
            if (bdpThroughputLabel.MaximumSize.Width != w) bdpThroughputLabel.MaximumSize = new Size(w, 0);
        };

        resFlow.Controls.AddRange(new Control[]
        {
            bdpResultMbLabel, bdpResultRwinLabel, bdpAutoTuningLabel, bdpFormulaLabel, bdpThroughputLabel, resActionRow, presetHeader, presetButtonsFlow
        });

        resultCard.Controls.Add(resFlow);
        calcContainer.Controls.Add(resultCard, 1, 0);

        layout.Controls.Add(calcContainer, 0, 1);

        // This label is not placed in any container here, so it does not appear on this tab.
        bdpPendingSummaryLabel = new Label(); // safety init
        tab.Controls.Add(layout);

        CalculateBdp();
        return tab;
    }

    /// <summary>
    /// Recomputes every result label from the current inputs. It can safely run before the fields
    /// exist, because it returns early when the input boxes are still null and skips any missing
    /// label.
    /// </summary>
    private void CalculateBdp()
    {
        if (bdpSpeedBox is null || bdpLatencyBox is null) return;

        // A comma is treated as a decimal separator, so "2,5" parses as 2.5 under the invariant
        // culture.
        string speedStr = bdpSpeedBox.Text.Trim().Replace(',', '.');
        string latStr = bdpLatencyBox.Text.Trim().Replace(',', '.');

        // Zero, negative and unparsable values in either box put every label into a "pending"
        // state instead of computing a BDP.
        if (!double.TryParse(speedStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double rawSpeed) || rawSpeed <= 0 ||
            !double.TryParse(latStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double latencyMs) || latencyMs <= 0)
        {
            if (bdpResultMbLabel is not null) bdpResultMbLabel.Text = "BDP: Enter valid positive numbers for bandwidth and latency.";
            if (bdpResultRwinLabel is not null) bdpResultRwinLabel.Text = "Recommended RWIN: Pending valid inputs";
            if (bdpAutoTuningLabel is not null) bdpAutoTuningLabel.Text = "Recommended Windows Auto-Tuning: Pending calculation";
            if (bdpFormulaLabel is not null) bdpFormulaLabel.Text = "Formula: BDP = [Bandwidth (bps) × Latency (s)] / 8";
            if (bdpThroughputLabel is not null) bdpThroughputLabel.Text = "Awaiting valid parameters.";
            return;
        }

        // A missing or unrecognised unit is treated as Mbps.
        string unit = bdpSpeedUnitCombo?.SelectedItem?.ToString() ?? "Mbps";
        double bps = unit switch
        {
            "Gbps" => rawSpeed * 1_000_000_000d,
            "kbps" => rawSpeed * 1_000d,
            _ => rawSpeed * 1_000_000d
        };

        // Dividing the milliseconds by 1000 gives seconds, and dividing by 8 turns bits into
        // bytes. For example, 1 Gbps at 120 ms gives 1e9 × 0.12 / 8 = 15,000,000 bytes.
        double bdpBytes = bps * (latencyMs / 1000.0) / 8.0;
        // KB and MB use binary units of 1024 and 1,048,576, while the byte count is decimal. That
        // is why 2,500,000 bytes shows as 2.38 MB.
        double bdpKb = bdpBytes / 1024.0;
        double bdpMb = bdpBytes / 1048576.0;

        if (bdpResultMbLabel is not null) bdpResultMbLabel.Text = $"BDP: {bdpMb:F2} MB ({bdpKb:N0} KB / {bdpBytes:N0} Bytes)";
        if (bdpResultRwinLabel is not null) bdpResultRwinLabel.Text = $"Recommended RWIN: {bdpMb:F2} MB (1x minimum) to {(bdpMb * 2):F2} MB (2x buffer)";

        string recommendedAutoTune = "normal";
        string autoTuneDesc = "normal (Recommended for Gigabit & modern broadband - scales to 16 MB)";

        // The first matching branch wins, and normal is used when none matches. At exactly
        // 16,777,216 bytes the level stays normal, and at exactly 65,536 bytes it is restricted.
        // For example, 15,000,000 bytes stays normal, while 10 Gbps at 20 ms gives 25,000,000
        // bytes and selects experimental.
        if (bdpBytes > 16777216) // > 16 MB
        {
            recommendedAutoTune = "experimental";
            autoTuneDesc = "experimental (Required for high BDP > 16 MB - scales window up to 64 MB)";
        }
        else if (bdpBytes < 65536)
        {
            recommendedAutoTune = "highlyrestricted";
            autoTuneDesc = "highlyrestricted (Window scaled very conservatively for very low-speed lines)";
        }
        else if (bdpBytes < 1048576)
        {
            recommendedAutoTune = "restricted";
            autoTuneDesc = "restricted (Window scaled up to 1 MB for basic broadband)";
        }

        if (bdpAutoTuningLabel is not null) bdpAutoTuningLabel.Text = "Recommended Windows Auto-Tuning: " + autoTuneDesc;
        // The ":G" format shows the values as entered, without padding. The "/ 8000" text matches
        // the millisecond form of the division done above.
        if (bdpFormulaLabel is not null) bdpFormulaLabel.Text = $"Formula: BDP = [{rawSpeed:G} {unit} ({bps:N0} bps) × {latencyMs:G} ms] / 8000 = {bdpBytes:N0} Bytes ({bdpMb:F2} MB)";
        if (bdpThroughputLabel is not null) bdpThroughputLabel.Text = "BDP estimate with " + recommendedAutoTune + " auto-tuning; measured throughput depends on complete network path.";
    }

    /// <summary>
    /// Stages only the auto-tuning level. Invalid inputs end the method silently, so nothing is
    /// staged and the status label is left as it was.
    /// </summary>
    private void StageBdpRecommendation()
    {
        if (bdpSpeedBox is null || bdpLatencyBox is null) return;
        string speedStr = bdpSpeedBox.Text.Trim().Replace(',', '.');
        string latStr = bdpLatencyBox.Text.Trim().Replace(',', '.');

        if (!double.TryParse(speedStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double rawSpeed) || rawSpeed <= 0 ||
            !double.TryParse(latStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double latencyMs) || latencyMs <= 0)
            return;

        string unit = bdpSpeedUnitCombo?.SelectedItem?.ToString() ?? "Mbps";
        double bps = unit switch { "Gbps" => rawSpeed * 1_000_000_000d, "kbps" => rawSpeed * 1_000d, _ => rawSpeed * 1_000_000d };
        double bdpBytes = bps * (latencyMs / 1000.0) / 8.0;
        // The staged level uses the thresholds shown: below 65,536 bytes it stages highlyrestricted,
        // below 1,048,576 bytes restricted, above 16,777,216 bytes experimental, otherwise normal.
        // So 50 Mbps at 5 ms stages highlyrestricted.
        string recommendedAutoTune = SpeedTester.AutoTuningLevelFor(bdpBytes);

        // Keeps the AutoTuningLevel combo on the main tab in step with the staged value, when that
        // combo has been registered.
        if (tcpControlCombos.TryGetValue("AutoTuningLevel", out var atCombo))
            SelectMatchingOrFirst(atCombo, recommendedAutoTune);

        // The change is stored under the "AutoTuningLevel" key, so staging again replaces that
        // entry and does not add a second one.
        pendingChanges["AutoTuningLevel"] = CreatePendingChange("AutoTuningLevel", "Core TCP/IP Stack", "TCP Window Auto-Tuning Level", "Global", GetCurrentValue("AutoTuningLevel"), recommendedAutoTune);
        UpdatePendingListUi();
        statusLabel.Text = $"Staged AutoTuningLevel = '{recommendedAutoTune}' ({pendingChanges.Count} pending). Click 'Apply Changes' to write.";
    }

    /// <summary>
    /// Stages the RWIN for one times the BDP, the lower end of the range shown in the label, not
    /// the doubled figure.
    /// </summary>
    private void StageBdpRwinRecommendation()
    {
        if (bdpSpeedBox is null || bdpLatencyBox is null) return;
        string speedStr = bdpSpeedBox.Text.Trim().Replace(',', '.');
        string latStr = bdpLatencyBox.Text.Trim().Replace(',', '.');

        if (!double.TryParse(speedStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double rawSpeed) || rawSpeed <= 0 ||
            !double.TryParse(latStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double latencyMs) || latencyMs <= 0)
            return;

        string unit = bdpSpeedUnitCombo?.SelectedItem?.ToString() ?? "Mbps";
        double bps = unit switch { "Gbps" => rawSpeed * 1_000_000_000d, "kbps" => rawSpeed * 1_000d, _ => rawSpeed * 1_000_000d };
        double bdpBytes = bps * (latencyMs / 1000.0) / 8.0;

        // Math.Round uses banker's rounding by default. The clamp keeps the value inside int range
        // before the cast. For example, 50 Mbps at 5 ms gives 31,250 bytes, which is kept as is.
        // 10 kbps at 5 ms gives 6.25 bytes, which is raised to 16,384. 10 Gbps at 1000 ms gives
        // 1.25e9, which is cut to 1,073,741,823.
        int recommendedRwin = (int)Math.Clamp(Math.Round(bdpBytes), 16384, 1073741823);
        SetRwinValue(recommendedRwin);
        UpdatePendingListUi();
        statusLabel.Text = $"Staged TCP Receive Window (RWIN) = {recommendedRwin:N0} bytes ({pendingChanges.Count} pending). Click 'Apply Changes' to write.";
    }

    /// <summary>
    /// Both staging methods write their own status first. The summary written last replaces them,
    /// and its count includes whatever each method staged.
    /// </summary>
    private void StageAllBdpRecommendations()
    {
        StageBdpRecommendation();
        StageBdpRwinRecommendation();
        statusLabel.Text = $"All BDP recommendations staged ({pendingChanges.Count} pending). Click 'Apply Changes' to write.";
    }

    /// <summary>
    /// Disables the button while a probe runs, so a second click cannot start a parallel
    /// measurement. The awaits resume on the UI thread, so the controls can be updated directly.
    /// </summary>
    private async Task MeasureLivePingForBdpAsync()
    {
        if (bdpTestPingButton is not null) { bdpTestPingButton.Enabled = false; bdpTestPingButton.Text = "Measuring..."; }
        if (bdpLatencyStatusLabel is not null) { bdpLatencyStatusLabel.Text = "Testing live network latency..."; bdpLatencyStatusLabel.ForeColor = Theme.Cobalt; }

        try
        {
            UseWaitCursor = true;
            (long Ms, string Method, string Host)? result = null;

            string[] icmpTargets = { "1.1.1.1", "8.8.8.8", "9.9.9.9", "www.google.com" };
            // The hosts are tried in order and the first successful reply wins. A failed or
            // timed-out host, or an exception from one host, just moves on to the next.
            foreach (var host in icmpTargets)
            {
                try
                {
                    using var ping = new System.Net.NetworkInformation.Ping();
                    var reply = await ping.SendPingAsync(host, 1200);
                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success && reply.RoundtripTime >= 0)
                    {
                        // An RTT of 0 ms is raised to 1, so the value written to the latency box
                        // always passes CalculateBdp's positive check.
                        result = (Math.Max(1, reply.RoundtripTime), "ICMP Ping", host);
                        break;
                    }
                }
                catch { }
            }

            // The TCP fallback runs only if every ICMP attempt failed. With the 1200 ms and 1500
            // ms limits, the timeouts alone can add up to about 10.8 seconds.
            if (result is null)
            {
                var tcpTargets = new[] { ("1.1.1.1", 443), ("8.8.8.8", 53), ("www.google.com", 443), ("www.cloudflare.com", 443) };
                foreach (var (host, port) in tcpTargets)
                {
                    try
                    {
                        using var tcp = new System.Net.Sockets.TcpClient();
                        // The stopwatch starts before ConnectAsync, so for host names the measured
                        // time includes name resolution as well as the handshake.
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        var connectTask = tcp.ConnectAsync(host, port);
                        // The connect races a 1500 ms delay. If the delay finishes first, the
                        // using statement disposes the client and the next target is tried.
                        // Awaiting connectTask after it wins lets a failed connection throw into
                        // the per-host catch.
                        if (await Task.WhenAny(connectTask, Task.Delay(1500)) == connectTask)
                        {
                            await connectTask;
                            sw.Stop();
                            result = (Math.Max(1, sw.ElapsedMilliseconds), "TCP Handshake", host);
                            break;
                        }
                    }
                    catch { }
                }
            }

            if (result is not null)
            {
                // Writing the box fires its TextChanged handler, which already recalculates. The
                // explicit call below still refreshes the labels when the measured value equals
                // the old text.
                bdpLatencyBox.Text = result.Value.Ms.ToString();
                if (bdpLatencyStatusLabel is not null) { bdpLatencyStatusLabel.Text = $"Measured RTT: {result.Value.Ms} ms via {result.Value.Method} ({result.Value.Host})"; bdpLatencyStatusLabel.ForeColor = Theme.SuccessGreen; }
                CalculateBdp();
            }
            else
            {
                if (bdpLatencyStatusLabel is not null) { bdpLatencyStatusLabel.Text = "Live probe timed out (ICMP/TCP blocked). Enter latency manually or select a preset."; bdpLatencyStatusLabel.ForeColor = Theme.DangerRed; }
            }
        }
        catch (Exception ex)
        {
            // Catches errors from outside the per-host attempts and reports them in the status
            // label.
            if (bdpLatencyStatusLabel is not null) { bdpLatencyStatusLabel.Text = "Probe error: " + ex.Message + ". Select a preset or enter manually."; bdpLatencyStatusLabel.ForeColor = Theme.DangerRed; }
        }
        finally
        {
            // Runs on every path, so the wait cursor and the button are always restored, even
            // after a timeout or an error.
            UseWaitCursor = false;
            if (bdpTestPingButton is not null) { bdpTestPingButton.Enabled = true; bdpTestPingButton.Text = "Test Live Ping"; }
        }
    }
}
