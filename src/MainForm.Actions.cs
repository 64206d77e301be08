/*
 * Implements the main window's actions: building the form, staging tuning values, running
 * diagnostics and speed tests, and saving, restoring, exporting and comparing snapshots. Setting
 * edits are staged into pendingChanges through StageSingleSetting and only written later, while
 * the isUpdatingUi and syncingRwin flags stop control change handlers from re-staging while code
 * refills controls; both are set before controls are touched and reset in finally blocks.
 * UI-started work goes through SafeRunAsync or RunUiOperationAsync, which turn exceptions into
 * status text, message boxes or failed results. After writes or restores RefreshAllDataAsync
 * reloads state, and UpdateUiWithCurrentSettings shows each setting's staged value, else its
 * current one.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm
{
    /// <summary>True while code moves the RWIN sliders, so their change handlers stage nothing.</summary>
    private bool syncingRwin;

    /// <summary>
    /// Builds the whole window, wires its events and the wheel filter, and reports progress to the
    /// splash screen (if any); the first inspection starts when the form is shown.
    /// </summary>
    public MainForm(SplashScreenForm? splash)
    {
        // Kept so LoadInitialDataAsync can report the later progress steps of the first
        // inspection.
        splashScreen = splash!;
        // Read once at construction; restore, custom QoS and direct LAN bridge actions check it
        // and refuse to run without elevation, and RestartAsAdmin relaunches the process rather
        // than changing it.
        isAdministrator = NetworkService.IsAdministrator();
        appState = new AppState();
        hostsEdits = new HostsEditState();
        mouseWheelFilter = new MouseWheelMessageFilter();
        // The filter is registered for the whole application, not just this form, so wheel
        // messages reach it wherever the pointer is.
        Application.AddMessageFilter(mouseWheelFilter);
        // Hidden until an inspection runs; it joins the status strip only after BuildLayout has
        // run.
        cancelInspectionButton = new ToolStripButton("✖ Cancel inspection") { Visible = false, ForeColor = Theme.DangerRed, Font = Theme.BodyBoldFont };
        cancelInspectionButton.Click += CancelInspection_Click;

        Text = "Windows Connection Performance Suite";
        Font = Theme.BodyFont;
        BackColor = Theme.Canvas;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1320, 860);
        MinimumSize = new Size(1000, 680);
        AppIconHelper.ApplyToForm(this);

        // Progress goes 15 and 35 here, then 50 and 95 in LoadInitialDataAsync, so the splash bar
        // only moves forward across construction and the first inspection.
        splash?.UpdateProgress(15, "Building tuning, diagnostics and recovery workspaces...");
        BuildLayout();
        // The menu is added after the layout so it docks above the header.
        BuildMenu();
        statusStrip.Items.Add(cancelInspectionButton);
        hostsEditorBox.TextChanged += HostsEditor_TextChanged;
        Shown += Form_Shown;
        FormClosing += Form_FormClosing;
        FormClosed += Form_FormClosed;
        // UpdatePendingListUi returns early while pendingListBox is null, so it must run after
        // BuildLayout to fill the initial pending counts.
        UpdatePendingListUi();
        splash?.UpdateProgress(35, "Workspace ready. Preparing the first inspection...");
        // Maximizing after Size and MinimumSize are set leaves those as the bounds the window
        // restores to.
        WindowState = FormWindowState.Maximized;
    }

    private async Task LoadInitialDataAsync()
    {
        // Uses ?. so the same path works when the form was built without a splash screen.
        splashScreen?.UpdateProgress(50, "Interrogating network adapters and active TCP stack...");
        await RefreshAllDataAsync();
        splashScreen?.UpdateProgress(95, "Inspection complete.");
    }

    /// <summary>
    /// Fire-and-forget wrapper for event handlers; any failure is shown as "Refresh failed".
    /// </summary>
    private void RefreshAllData() => SafeRunAsync(RefreshAllDataAsync, "Refresh");

    /// <summary>Runs an operation started from the UI; a failure is shown instead of escaping the event handler.</summary>
    private async void SafeRunAsync(Func<Task> work, string operation)
    {
        // Because this is async void the caller cannot await it, so every exception, including
        // those thrown after the first await, must be caught here or it would escape to the UI
        // message loop.
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            ShowError(operation + " failed", ex);
        }
    }

    /// <summary>Runs a system operation off the UI thread; an exception becomes a failed result.</summary>
    private async Task<(bool ok, string msg)> RunUiOperationAsync(Func<(bool Success, string Message)> operation)
    {
        // Set on the UI thread before the work starts; after the await the WinForms
        // synchronization context resumes this method on the UI thread, so the labels below can be
        // updated directly.
        statusLabel.Text = "Working…";
        try
        {
            // Task.Run takes the Func<(bool, string)> overload, so the operation runs on a
            // thread-pool thread and its tuple comes back as the task result.
            var (ok, msg) = await Task.Run(operation);
            // Command output can span lines; the status bar shows it on one.
            SetInspectionStatus(msg);
            return (ok, msg);
        }
        catch (Exception ex)
        {
            // The exception text becomes both the status and the returned message, so callers such
            // as restore can show it in their own warning box.
            statusLabel.Text = ex.Message;
            return (false, ex.Message);
        }
    }

    private void ShowError(string title, Exception ex)
    {
        // The audit entry is written before the disposal check, so a failure that arrives after
        // the window has closed is still recorded.
        BackupService.LogAudit(title + ": " + ex.Message);
        // A disposed form can neither own a message box nor update its labels, so only the log
        // entry survives.
        if (IsDisposed) return;
        statusLabel.Text = title + ": " + ex.Message;
        MessageBox.Show(this, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private void PromptRebootReminder(string title, string message)
    {
        MessageBox.Show(this, message + "\r\n\r\n🔁 Restart Windows to activate the changes.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Stages a catalog preset by id. "optimal" stages every setting's catalog optimal value.
    /// Nothing is written until Apply Changes.
    /// </summary>
    private void ApplyPreset(string presetId)
    {
        // "optimal" is not looked up among the catalog presets; it stages every TCP page setting,
        // MTU and the advanced preset through StageBaselineOrOptimal.
        if (presetId == "optimal")
        {
            StageBaselineOrOptimal(true);
            return;
        }
        var preset = Catalog.Presets.FirstOrDefault(p => p.Id == presetId);
        if (preset is null)
        {
            MessageBox.Show(this, "Unknown preset: " + presetId, "Windows Connection Performance Suite", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Raised while staging so change handlers fired by control updates do not stage the same
        // setting again; the finally block clears it even if a setting throws.
        isUpdatingUi = true;
        try
        {
            foreach (var setting in preset.Settings)
            {
                // TcpWindowSize goes through SetRwinValue so both sliders move too: any value
                // containing "Default" becomes 0 (auto), otherwise its first integer is used, so
                // "65535 bytes" stages 65535 and a value with no digits also becomes 0.
                if (setting.Key == "TcpWindowSize") SetRwinValue(setting.Value.Contains("Default") ? 0 : ExtractFirstInt(setting.Value, 0));
                else StageSingleSetting(setting.Key, setting.Value, "Preset");
            }
        }
        finally
        {
            isUpdatingUi = false;
        }
        // Controls are refreshed after the flag is cleared, then the pending list is rebuilt to
        // include the newly staged entries.
        UpdateUiWithCurrentSettings();
        UpdatePendingListUi();
        statusLabel.Text = $"Preset '{preset.Title}' staged ({pendingChanges.Count} pending). Click 'Apply Changes' to write.";
    }

    /// <summary>Stages the Windows default (or catalog optimal) value of every TCP page and advanced setting.</summary>
    private void StageBaselineOrOptimal(bool optimal)
    {
        isUpdatingUi = true;
        try
        {
            // Covers global and adapter settings that have a combo on the TCP page, plus MTU; each
            // setting's category is passed as the staging source.
            foreach (var def in Catalog.GlobalSettings.Concat(Catalog.AdapterSettings).Where(d => tcpControlCombos.ContainsKey(d.Key) || d.Key == "MTU"))
                StageSingleSetting(def.Key, optimal ? def.OptimalValue : def.DefaultValue, def.Category);
        }
        finally
        {
            isUpdatingUi = false;
        }
        // Advanced page values are staged separately, after the flag has been reset.
        SetAdvancedSettingsPreset(optimal);
        UpdateUiWithCurrentSettings();
        statusLabel.Text = $"{(optimal ? "Optimal" : "Windows default")} values staged ({pendingChanges.Count} pending). Click 'Apply Changes' to write.";
    }

    /// <summary>Moves both RWIN sliders to the nearest step, shows the exact bytes and stages TcpWindowSize.</summary>
    private void SetRwinValue(int bytes)
    {
        // The exact bytes are passed along so the boxes show the requested value rather than the
        // nearest step's rounded value.
        ShowRwinStep(NearestRwinStep(bytes), bytes);
        // Zero or negative bytes are staged as the text "Default (Auto)" instead of a number.
        StageSingleSetting("TcpWindowSize", bytes <= 0 ? "Default (Auto)" : bytes.ToString());
    }

    /// <summary>
    /// Index 0 is reserved for Default, so the search starts at 1 and RwinSteps needs at least two
    /// entries or First throws; OrderBy keeps the original order for equal distances, so a value
    /// exactly halfway between two steps picks the lower index.
    /// </summary>
    private static int NearestRwinStep(int bytes)
        => bytes <= 0 ? 0 : Enumerable.Range(1, RwinSteps.Length - 1).OrderBy(i => Math.Abs((long)RwinSteps[i].Value - bytes)).First();

    private void ShowRwinStep(int index, int? bytes)
    {
        var step = RwinSteps[index];
        // With explicit bytes those are shown; with null the step's own value is used; anything at
        // or below 0 shows "Default".
        string exact = (bytes ?? step.Value) <= 0 ? "Default" : (bytes ?? step.Value).ToString();
        // Slider value changes raised by these assignments see the flag and stage nothing, since
        // the caller decides what gets staged.
        syncingRwin = true;
        try
        {
            // Each page's control is skipped while null, so this can run whether one or both
            // copies of the RWIN controls exist.
            if (rwinSlider != null) rwinSlider.Value = index;
            if (advRwinSlider != null) advRwinSlider.Value = index;
        }
        finally
        {
            syncingRwin = false;
        }
        // Both pages' labels and boxes are written from the same step, so the TCP and Advanced
        // pages always show matching RWIN values.
        foreach (var label in new[] { rwinValueLabel, advRwinValueLabel }) if (label != null) label.Text = step.DisplayText;
        foreach (var label in new[] { rwinDetailLabel, advRwinDetailLabel }) if (label != null) label.Text = step.DetailText;
        foreach (var box in new[] { rwinBytesBox, advRwinBytesBox }) if (box != null) box.Text = exact;
    }

    /// <summary>Typed bytes on the TCP page go through the same parsing and limits as the Advanced page's box.</summary>
    private void ApplyRwinBytesText(string text)
    {
        // The TCP page's text is copied into the Advanced box first so both boxes share one
        // validation and staging path.
        advRwinBytesBox.Text = text;
        ApplyCustomAdvRwinByteInput();
    }

    /// <summary>Shows the staged receive window, else the current one, without staging anything.</summary>
    private void SyncRwinSliderWithCurrent()
    {
        // A staged TcpWindowSize takes precedence over the value currently read from the system.
        string value = pendingChanges.TryGetValue("TcpWindowSize", out var staged) ? staged.NewValue : GetCurrentValue("TcpWindowSize");
        // Unlike ApplyPreset, "Default" is matched case-insensitively here; for example "default"
        // maps to 0, which selects step 0.
        int bytes = value.Contains("Default", StringComparison.OrdinalIgnoreCase) ? 0 : ExtractFirstInt(value, 0);
        ShowRwinStep(NearestRwinStep(bytes), bytes);
    }

    private void UpdatePendingListUi()
    {
        // Null until BuildLayout has created the list.
        if (pendingListBox is null) return;
        // BeginUpdate and EndUpdate batch the rebuild so the list repaints once instead of once
        // per item.
        pendingListBox.BeginUpdate();
        pendingListBox.Items.Clear();
        // The change objects themselves are added, so the list shows each change's ToString.
        foreach (var change in pendingChanges.Values) pendingListBox.Items.Add(change);
        pendingListBox.EndUpdate();
        string summary = $"{pendingChanges.Count} pending";
        pendingCountLabel.Text = "🟡 Pending changes: " + pendingChanges.Count;
        executionControlCard.BadgeText = summary;
        // The chained assignment gives the Advanced and BDP pages the same summary text.
        advPendingSummaryLabel.Text = bdpPendingSummaryLabel.Text = summary;
    }

    /// <summary>Shows each setting's staged value, else its current value, in every combo and box, staging nothing.</summary>
    private void UpdateUiWithCurrentSettings()
    {
        // The previous value is restored instead of false, so a caller that already raised the
        // flag still has it raised afterwards.
        bool previous = isUpdatingUi;
        isUpdatingUi = true;
        try
        {
            foreach (var map in new[] { tcpControlCombos, advancedControlCombos, gamingControlCombos })
            {
                foreach (var pair in map)
                {
                    string value = pendingChanges.TryGetValue(pair.Key, out var staged) ? staged.NewValue : GetCurrentValue(pair.Key);
                    // When no item matches and the value is non-empty it is inserted as a custom
                    // item; an empty value leaves the current selection alone.
                    if (!SelectMatching(pair.Value, value) && value.Length > 0) SetCustomValueForCombo(pair.Value, value);
                }
            }
            // MTU shows the staged value, else the adapter's current MTU, else 1500 when no
            // adapter is selected.
            mtuBox.Text = pendingChanges.TryGetValue("MTU", out var mtu) ? mtu.NewValue : (selectedAdapter?.CurrentMtu ?? 1500).ToString();
            speedSlider.Value = NetworkService.GetSavedConnectionSpeed(speedSlider.Value);
            // ConnectionSpeeds is indexed by slider value minus one, so slider value 1 maps to
            // ConnectionSpeeds[0]; the slider's values therefore start at 1.
            speedValueLabel.Text = "Connection speed: " + ConnectionSpeeds[speedSlider.Value - 1].Label;
            // Each connection speed entry names an index into RwinSteps, whose display text is
            // shown as the suggested window.
            speedHintLabel.Text = "Suggested receive window: " + RwinSteps[ConnectionSpeeds[speedSlider.Value - 1].RwinStep].DisplayText;
            // Runs last so the RWIN sliders reflect the staged or current TcpWindowSize under the
            // same suppression flag.
            SyncRwinSliderWithCurrent();
        }
        finally
        {
            isUpdatingUi = previous;
        }
    }

    private string GetCurrentValue(string key) => appState.GetCurrentValue(key);

    /// <summary>The first whole number in the text ("512 (Default)" gives 512), or the fallback.</summary>
    private static int ExtractFirstInt(string text, int fallback)
    {
        // Null text is treated as empty, and the pattern allows a leading minus, so "-1
        // (disabled)" gives -1 and "Auto" gives the fallback.
        var match = Regex.Match(text ?? "", @"-?\d+");
        // A digit run too large for int, such as "99999999999", fails TryParse and also returns
        // the fallback.
        return match.Success && int.TryParse(match.Value, out int value) ? value : fallback;
    }

    /// <summary>Selects the item equal to the value, else the one with the same value token ("optimal: 10" and "10").</summary>
    private static bool SelectMatching(ComboBox combo, string value)
    {
        // Items whose ToString is null compare as empty strings.
        var items = combo.Items.Cast<object>().Select(i => i.ToString() ?? "").ToList();
        int index = items.FindIndex(i => i.Equals(value, StringComparison.OrdinalIgnoreCase));
        // The second pass compares parsed choice tokens and skips the "Enter Custom Value" entry
        // so that entry is never selected by a value.
        if (index < 0) index = items.FindIndex(i => !i.Contains("Enter Custom Value") && TcpInspection.ChoiceToken(i) == TcpInspection.ChoiceToken(value));
        // The index is only assigned when it changes, which avoids raising SelectedIndexChanged
        // for a selection that is already in place.
        if (index >= 0 && combo.SelectedIndex != index) combo.SelectedIndex = index;
        return index >= 0;
    }

    private static void SelectMatchingOrFirst(ComboBox combo, string value)
    {
        // With no match the first item is selected; an empty combo is left as it is.
        if (!SelectMatching(combo, value) && combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>Adds the value as an item ahead of the "Enter Custom Value" entry unless present, and selects it.</summary>
    private static void SetCustomValueForCombo(ComboBox combo, string value)
    {
        // Returns only when the matched item's text equals the value exactly; a token-only match,
        // such as "optimal: 10" selected for "10", still goes on to insert "10" as its own item.
        if (SelectMatching(combo, value) && combo.Text.Equals(value, StringComparison.OrdinalIgnoreCase)) return;
        // Inserting at the sentinel keeps "Enter Custom Value" last; without a sentinel the value
        // is appended at the end.
        int sentinel = combo.Items.Cast<object>().ToList().FindIndex(i => i.ToString()?.Contains("Enter Custom Value") == true);
        int index = sentinel >= 0 ? sentinel : combo.Items.Count;
        combo.Items.Insert(index, value);
        combo.SelectedIndex = index;
    }

    private void RefreshDiagnostics()
    {
        // The grid is rebuilt from the adapters list; a speed of 0 or less is shown as "Unknown".
        adapterInfoGrid.Rows.Clear();
        foreach (var a in adapters)
            adapterInfoGrid.Rows.Add(a.Name, a.Description, a.Status, a.IpAddress, a.SubnetMask, a.Gateway, a.DnsServers, a.MacAddress, a.SpeedMbps > 0 ? $"{a.SpeedMbps} Mbps" : "Unknown", a.CurrentMtu);
    }

    private async Task RunPingTestAsync()
    {
        // Disabled for the duration so a second click cannot start overlapping runs; the finally
        // block re-enables it even if a ping throws.
        startPingButton.Enabled = false;
        try
        {
            var targets = new List<(string Host, string Label)> { ("1.1.1.1", "Cloudflare DNS"), ("8.8.8.8", "Google DNS"), ("9.9.9.9", "Quad9 DNS") };
            // The selected adapter's gateway is added only when it is non-empty and not "N/A".
            if (selectedAdapter is { Gateway: var gateway } && gateway.Length > 0 && gateway != "N/A") targets.Add((gateway, "Default Gateway"));
            pingGrid.Rows.Clear();
            // Targets are pinged one at a time and each result is awaited, so rows appear in
            // target order.
            foreach (var (host, label) in targets)
            {
                statusLabel.Text = $"Pinging {label} ({host})...";
                var r = await NetworkService.MeasureLatencyAsync(host, label);
                pingGrid.Rows.Add(r.Label, r.Host, r.MinMs, r.AvgMs, r.MaxMs, $"{r.LossPercent}%", r.Rating);
            }
            statusLabel.Text = "Latency test complete.";
        }
        finally
        {
            startPingButton.Enabled = true;
        }
    }

    /// <summary>Probes the path MTU, shows it on the Diagnostics and TCP pages and stages it for the selected adapter.</summary>
    private async Task DetectMtuAsync()
    {
        testMtuButton.Enabled = false;
        // The marquee shows activity during the probe; the finally block switches to a full
        // continuous bar whether the probe succeeded or threw.
        mtuProgressBar.Style = ProgressBarStyle.Marquee;
        try
        {
            mtuResultLabel.Text = "Probing the path MTU...";
            // A Progress created on the UI thread posts each message back to that thread, so the
            // status label can be set from the probe.
            var progress = new Progress<string>(message => statusLabel.Text = message);
            int mtu = await NetworkService.DetectOptimalMtuAsync("1.1.1.1", progress, selectedAdapter);
            mtuResultLabel.Text = $"Optimal MTU: {mtu} bytes";
            mtuBox.Text = mtu.ToString();
            // Staging goes through the same range check and unchanged-value test as typed input.
            StageMtuText();
        }
        finally
        {
            mtuProgressBar.Style = ProgressBarStyle.Continuous;
            mtuProgressBar.Value = mtuProgressBar.Maximum;
            testMtuButton.Enabled = true;
        }
    }

    /// <summary>Stages the MTU typed in the box when it is in 576–9000 and differs from the adapter's.</summary>
    private void StageMtuText()
    {
        // Ignored while code is filling the box or when the box is blank.
        if (isUpdatingUi || mtuBox.Text.Trim().Length == 0) return;
        if (!int.TryParse(mtuBox.Text.Trim(), out int mtu) || mtu < 576 || mtu > 9000)
        {
            statusLabel.Text = "MTU must be a whole number from 576 to 9000.";
            return;
        }
        // With the adapter at 1500, typing 1500 stages nothing; if 1400 was already staged, typing
        // 1500 stages 1500 so the earlier pending value is replaced.
        if (!pendingChanges.ContainsKey("MTU") && mtu == (selectedAdapter?.CurrentMtu ?? 1500)) return;
        StageSingleSetting("MTU", mtu.ToString(), "Adapter MTU");
    }

    private async Task RunBufferbloatBenchmarkAsync()
    {
        bufferbloatRunButton.Enabled = false;
        try
        {
            // Reports still queued when the run ends would overwrite the result line.
            bool finished = false;
            var progress = new Progress<SpeedTestProgress>(p => { if (!finished) bufferbloatDetailLabel.Text = $"{p.StatusMessage}  (idle {p.LatencyMs} ms, loaded {p.LoadedLatencyMs} ms)"; });
            // A quick run with no cancellation token, so it always runs to the end or throws.
            var report = await SpeedTester.RunSpeedTestAsync(new SpeedTestOptions(Duration: SpeedTestDuration.Quick), progress, CancellationToken.None);
            // Set on the UI thread right after the await; progress callbacks still queued behind
            // it run later, see the flag and leave the final text alone.
            finished = true;
            bufferbloatGradeLabel.Text = "Bufferbloat grade: " + report.BufferbloatGrade;
            bufferbloatDetailLabel.Text = $"Idle {report.LatencyMs} ms • download load {report.DownloadLoadedLatencyMs} ms (+{report.DownloadBufferbloatDeltaMs}) • upload load {report.UploadLoadedLatencyMs} ms (+{report.UploadBufferbloatDeltaMs}) • {report.DownloadMbps:N1} / {report.UploadMbps:N1} Mbps";
        }
        finally
        {
            bufferbloatRunButton.Enabled = true;
        }
    }

    private async Task RunDualStackDuelAsync()
    {
        dualStackRunButton.Enabled = false;
        try
        {
            var r = await DualStackRaceTester.RunDuelAsync();
            dualStackGrid.Rows.Clear();
            // A 100% loss means no reply; for IPv6 an average of 0 is also treated as no reply.
            dualStackGrid.Rows.Add("IPv4", r.Ipv4LossPercent < 100 ? $"{r.Ipv4AvgMs} ms" : "No reply", $"{r.Ipv4LossPercent}%");
            dualStackGrid.Rows.Add("IPv6", r.Ipv6LossPercent < 100 && r.Ipv6AvgMs > 0 ? $"{r.Ipv6AvgMs} ms" : "No reply", $"{r.Ipv6LossPercent}%");
            dualStackResultLabel.Text = $"{r.FasterStack} — {r.Recommendation}";
        }
        finally
        {
            dualStackRunButton.Enabled = true;
        }
    }

    private void RefreshSocketSnapshot()
    {
        // Taken once, so all six rows describe the same moment and the TOTAL row's time stamp
        // applies to every count.
        var s = SocketMonitor.CaptureSnapshot();
        socketSummaryGrid.Rows.Clear();
        socketSummaryGrid.Rows.Add("ESTABLISHED", s.EstablishedCount, "Open connections exchanging data.");
        socketSummaryGrid.Rows.Add("LISTEN", s.ListeningCount, "Local services waiting for incoming connections.");
        socketSummaryGrid.Rows.Add("TIME_WAIT", s.TimeWaitCount, "Closed locally; the port is held until TcpTimedWaitDelay passes.");
        socketSummaryGrid.Rows.Add("CLOSE_WAIT", s.CloseWaitCount, "Closed by the peer; the local application has not closed its socket yet.");
        socketSummaryGrid.Rows.Add("OTHER", s.OtherCount, "Opening, closing and other transitional states.");
        socketSummaryGrid.Rows.Add("TOTAL", s.TotalConnections, $"IPv4 TCP table captured at {s.Timestamp:T}.");
    }

    private async Task RunSpeedTestAsync()
    {
        // A non-null token source means a run is in progress, so a second start is ignored.
        if (speedTestCts is not null) return;
        speedTestCts = new CancellationTokenSource();
        speedTestStartButton.Enabled = false;
        speedTestStopButton.Enabled = true;
        speedTestProgressBar.Value = 0;
        speedTestAdvicePanel.Controls.Clear();
        speedTestGrid.Rows.Clear();
        // The combo index is cast to the duration enum; -1 (nothing selected) is raised to 0, the
        // enum's first value.
        var options = new SpeedTestOptions(Duration: (SpeedTestDuration)Math.Max(0, speedTestDurationCombo.SelectedIndex));
        try
        {
            var report = await SpeedTester.RunSpeedTestAsync(options, new Progress<SpeedTestProgress>(ShowSpeedTestProgress), speedTestCts.Token);
            // Kept for StageSpeedTestTweaks and the benchmark report.
            lastSpeedTestReport = report;
            ShowSpeedTestReport(report);
            BackupService.LogAudit($"Speed test: {report.DownloadMbps:N2} / {report.UploadMbps:N2} Mbps, {report.LatencyMs} ms, {report.BufferbloatGrade}");
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the stop button is reported as a status only; any other exception
            // propagates to the caller.
            speedTestStatusLabel.Text = "Speed test stopped.";
        }
        finally
        {
            // Disposing and clearing the source here is what allows the next start and makes late
            // progress reports be dropped.
            speedTestCts.Dispose();
            speedTestCts = null;
            speedTestStartButton.Enabled = true;
            speedTestStopButton.Enabled = false;
        }
    }

    private void ShowSpeedTestProgress(SpeedTestProgress p)
    {
        // Reports arriving after the run has ended are ignored so they cannot overwrite the final
        // report.
        if (speedTestCts is null) return;
        speedTestProgressBar.Value = Math.Clamp(p.Percent, 0, 100);
        speedTestStatusLabel.Text = p.StatusMessage;
        speedTestServerLabel.Text = "Server: " + p.ServerInfo;
        speedTestClientIpLabel.Text = "Client: " + p.ClientIp;
        speedTestDownloadValLabel.Text = $"{p.AverageDownloadMbps:N1} Mbps";
        // Bytes are divided by 1048576, so 5242880 bytes shows as 5.0 MB.
        speedTestDownloadSubLabel.Text = $"Peak {p.PeakDownloadMbps:N1} • {p.BytesDownloaded / 1048576.0:N1} MB";
        speedTestUploadValLabel.Text = $"{p.AverageUploadMbps:N1} Mbps";
        speedTestUploadSubLabel.Text = $"Peak {p.PeakUploadMbps:N1} • {p.BytesUploaded / 1048576.0:N1} MB";
        speedTestLatencyValLabel.Text = $"{p.LatencyMs} ms";
        speedTestLatencySubLabel.Text = p.LoadedLatencyMs > 0 ? $"Loaded {p.LoadedLatencyMs} ms" : "Idle";
        speedTestJitterValLabel.Text = $"{p.JitterMs} ms";
        speedTestBufferbloatValLabel.Text = $"+{p.BufferbloatDeltaMs} ms";
    }

    private void ShowSpeedTestReport(SpeedTestReport r)
    {
        speedTestProgressBar.Value = 100;
        speedTestStatusLabel.Text = $"Completed in {r.Duration.TotalSeconds:N1} s.";
        speedTestServerLabel.Text = $"Server: {r.ServerName} • {r.ServerLocation}";
        speedTestClientIpLabel.Text = $"Client: {r.ClientIp} ({r.ClientHttpVersion}) • {r.ActiveAdapterName}, {r.AdapterSpeedMbps} Mbps link, MTU {r.AdapterMtu}";
        speedTestDownloadValLabel.Text = $"{r.DownloadMbps:N1} Mbps";
        speedTestDownloadSubLabel.Text = $"Peak {r.PeakDownloadMbps:N1} • {r.TotalBytesDownloaded / 1048576.0:N1} MB";
        speedTestUploadValLabel.Text = $"{r.UploadMbps:N1} Mbps";
        speedTestUploadSubLabel.Text = $"Peak {r.PeakUploadMbps:N1} • {r.TotalBytesUploaded / 1048576.0:N1} MB";
        speedTestLatencyValLabel.Text = $"{r.LatencyMs} ms";
        speedTestLatencySubLabel.Text = $"Min {r.MinLatencyMs} • Max {r.MaxLatencyMs} • Loss {r.PacketLossPercent:N1}%";
        speedTestJitterValLabel.Text = $"{r.JitterMs} ms";
        speedTestJitterSubLabel.Text = "RFC 3550";
        speedTestBufferbloatValLabel.Text = $"+{r.BufferbloatDeltaMs} ms";
        speedTestBufferbloatSubLabel.Text = r.BufferbloatGrade;
        speedTestGradeBadge.Text = r.QualityRating;
        speedTestGradeBadge.BackColor = r.QualityColor;
        // The text color is chosen for legibility against the rating color, with white passed as
        // the preferred color.
        speedTestGradeBadge.ForeColor = Theme.LegibleForeground(r.QualityColor, Color.White);
        speedTestGradeSummary.Text = r.QualitySummary;
        speedTestAdvicePanel.Controls.Clear();
        foreach (var advice in r.TuningRecommendations) speedTestAdvicePanel.Controls.Add(CreateNote("💡 " + advice, Theme.BodyFont, Theme.DarkText));
        speedTestGrid.Rows.Clear();
        foreach (var log in r.Logs) speedTestGrid.Rows.Add(log.Time, log.Phase, log.Metric, log.Value, log.Assessment);
        // Copy and Apply Tweaks become available only once a completed report exists.
        speedTestCopyButton.Enabled = speedTestApplyTweaksButton.Enabled = true;
    }

    /// <summary>Stages the receive window and Auto-Tuning level the last test's bandwidth-delay product calls for.</summary>
    private void StageSpeedTestTweaks()
    {
        // Does nothing until a speed test has completed.
        if (lastSpeedTestReport is not { } r) return;
        var (bdp, autoTuning) = SpeedTester.BandwidthDelay(r.DownloadMbps, r.LatencyMs);
        // The bandwidth-delay product is rounded and clamped to 16384–1073741823, so a product of
        // 12500.4 stages a 16384-byte window.
        SetRwinValue((int)Math.Clamp(Math.Round(bdp), 16384, 1073741823));
        StageSingleSetting("AutoTuningLevel", autoTuning);
        UpdateUiWithCurrentSettings();
        statusLabel.Text = $"Speed test tweaks staged ({pendingChanges.Count} pending). Click 'Apply Changes' to write.";
    }

    private void RefreshBackupsList()
    {
        SetBackupItems(BackupService.LoadAllBackups());
        auditLogTextBox.Text = BackupService.ReadAuditLogs();
    }

    /// <summary>
    /// Saves a snapshot whose journal records the current value of every catalog registry setting
    /// and TCP global, so restoring it writes this state back.
    /// </summary>
    private async Task CreateManualSnapshotAsync()
    {
        // The settings map is built on the UI thread before the background work starts.
        var settings = appState.BuildSnapshotSettings();
        var snapshot = await Task.Run(() =>
        {
            // The snapshot is created first, then the Record calls are made inside the journal
            // scope opened for it.
            var created = BackupService.CreateSnapshot(settings, "manual");
            var tcp = TcpInspection.Read();
            using (BackupService.BeginJournal(created))
            {
                // Only registry paths without ':' are captured this way.
                foreach (var def in Catalog.GlobalSettings.Where(d => !d.RegistryPath.Contains(':')))
                    BackupService.Record(RecoveryService.CaptureRegistry(def.RegistryPath, def.ValueName));
                // Only TCP parameters present in the reading and not "Unavailable" are journaled,
                // each with its read value.
                foreach (var parameter in RecoveryService.TcpParameters.Where(p => tcp.TryGetValue(p, out var v) && v != "Unavailable"))
                    BackupService.Record(new RecoveryEntry("tcp", "global", parameter, tcp[parameter], true));
            }
            BackupService.LogAudit($"Manual snapshot {created.Id} saved with {created.Recovery.Count} values.");
            return created;
        });
        // Back on the UI thread, the list and audit log are reloaded so the new snapshot appears.
        RefreshBackupsList();
        statusLabel.Text = $"Snapshot {snapshot.Id} saved with {snapshot.Recovery.Count} recoverable values.";
        MessageBox.Show(this, statusLabel.Text, "Backup Snapshot", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task RestoreSelectedBackupAsync()
    {
        // The checks run in order: a snapshot must be selected, the process must be elevated, then
        // the user confirms.
        if (backupsListBox.SelectedItem is not BackupListItem item)
        {
            MessageBox.Show(this, "Select a snapshot in the list first.", "Restore Snapshot", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to restore a snapshot.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (MessageBox.Show(this, $"Restore the {item.Snapshot.Recovery.Count} values journaled in snapshot {item.Snapshot.Id}?", "Restore Snapshot", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // If Restore throws, RunUiOperationAsync turns it into a failed result, so the success
        // message is only returned when Restore completes.
        var (ok, msg) = await RunUiOperationAsync(() => { RecoveryService.Restore(item.Snapshot); return (true, $"Snapshot {item.Snapshot.Id} restored and verified."); });
        BackupService.LogAudit($"Restore of {item.Snapshot.Id} success={ok}: {msg}");
        // Data is reloaded whether or not the restore succeeded, so the window shows what was
        // actually written.
        await RefreshAllDataAsync();
        if (ok) PromptRebootReminder("Snapshot Restored", msg);
        else MessageBox.Show(this, msg, "Restore incomplete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private async Task ExportBackupAsync()
    {
        // With nothing selected, the first listed snapshot is exported.
        var item = backupsListBox.SelectedItem as BackupListItem ?? backupsListBox.Items.OfType<BackupListItem>().FirstOrDefault();
        if (item is null)
        {
            MessageBox.Show(this, "There is no snapshot to export yet. Create one with 'Quick Backup Snapshot'.", "Export Snapshot", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new SaveFileDialog { Filter = "Configuration snapshot (*.json)|*.json", FileName = $"tcp-tweaker-{item.Snapshot.Id}.json" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string target = dialog.FileName;
        // The file is written on a thread-pool thread, using the path captured before the dialog
        // was disposed.
        await Task.Run(() => BackupService.ExportSnapshot(item.Snapshot, target));
        BackupService.LogAudit($"Exported snapshot {item.Snapshot.Id} to {target}");
        statusLabel.Text = $"Snapshot {item.Snapshot.Id} exported.";
    }

    private void ImportBackup()
    {
        using var dialog = new OpenFileDialog { Filter = "Configuration snapshot (*.json)|*.json" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // A null result means the file was rejected; the list is reloaded either way so the audit
        // log text updates.
        var snapshot = BackupService.ImportBackup(dialog.FileName);
        RefreshBackupsList();
        if (snapshot is null) MessageBox.Show(this, "The file was rejected; see the audit log for the reason.", "Import Snapshot", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else MessageBox.Show(this, $"Imported as snapshot {snapshot.Id} with {snapshot.Recovery.Count} recoverable values.", "Import Snapshot", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Lists each setting of the selected snapshot beside its current value, differences first.</summary>
    private void CompareSelectedSnapshot()
    {
        if (backupsListBox.SelectedItem is not BackupListItem item)
        {
            MessageBox.Show(this, "Select a snapshot on the Snapshots page first.", "Snapshot Diff", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var current = appState.BuildSnapshotSettings();
        // Keys are unioned case-insensitively: a key only in the current settings is "Added", one
        // only in the snapshot is "Removed".
        var rows = item.Snapshot.Settings.Keys.Union(current.Keys, StringComparer.OrdinalIgnoreCase).Select(key =>
        {
            string? old = item.Snapshot.Settings.TryGetValue(key, out var o) ? o : null;
            string? now = current.TryGetValue(key, out var n) ? n : null;
            string change = old is null ? "Added" : now is null ? "Removed" : old.Equals(now, StringComparison.OrdinalIgnoreCase) ? "Unchanged" : "Changed";
            return (key, old, now, change);
        }).OrderBy(r => r.change == "Unchanged").ThenBy(r => r.key, StringComparer.OrdinalIgnoreCase).ToList();
        diffGrid.Rows.Clear();
        foreach (var (key, old, now, change) in rows) diffGrid.Rows.Add(key, old ?? "—", now ?? "—", change);
        statusLabel.Text = $"Snapshot {item.Snapshot.Id}: {rows.Count(r => r.change != "Unchanged")} of {rows.Count} settings differ from now.";
    }

    private void GenerateBenchmarkReport()
    {
        // The default file name carries the current local time down to the minute.
        using var dialog = new SaveFileDialog { Filter = "Text report (*.txt)|*.txt", FileName = $"network-benchmark-{DateTime.Now:yyyyMMdd-HHmm}.txt" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var sb = new StringBuilder();
        sb.AppendLine("=== Windows Connection Performance Suite — Performance Benchmark Report ===");
        sb.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss} on {Environment.MachineName} ({Environment.OSVersion.VersionString})");
        sb.AppendLine();
        sb.AppendLine("Adapters:");
        foreach (var a in adapters) sb.AppendLine($"- {a.Name} ({a.Description}): {a.Status}, {a.IpAddress}, {a.SpeedMbps} Mbps, MTU {a.CurrentMtu}");
        sb.AppendLine();
        sb.AppendLine("Current TCP/IP settings:");
        foreach (var pair in appState.BuildSnapshotSettings().OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)) sb.AppendLine($"  {pair.Key} = {pair.Value}");
        sb.AppendLine();
        sb.AppendLine($"Pending changes ({pendingChanges.Count}):");
        foreach (var change in pendingChanges.Values) sb.AppendLine("  " + change);
        if (lastSpeedTestReport is { } r)
        {
            sb.AppendLine();
            sb.AppendLine($"Last speed test: {r.DownloadMbps:N2} Mbps down / {r.UploadMbps:N2} Mbps up, latency {r.LatencyMs} ms, jitter {r.JitterMs} ms, bufferbloat {r.BufferbloatGrade}, rating {r.QualityRating}");
        }
        // The report is written synchronously on the UI thread.
        File.WriteAllText(dialog.FileName, sb.ToString());
        statusLabel.Text = "Benchmark report saved to " + dialog.FileName;
    }

    private void ShowAbout()
    {
        // ToString(3) shows major.minor.build; a missing version shows nothing.
        MessageBox.Show(this,
            $"Windows Connection Performance Suite\r\nVersion {typeof(MainForm).Assembly.GetName().Version?.ToString(3)}\r\n\r\nInspects and tunes the Windows TCP/IP stack with staged, journaled and verified changes.\r\n\r\n© FennoRio.example",
            "About", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Creates an application-owned DSCP 46 policy for an executable the user names.</summary>
    private async Task ShowCustomQosDialogAsync()
    {
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to create Windows QoS network policies.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        using var dialog = new CustomValueDialog("Custom App QoS Policy", "Enter the executable file name of the application (for example game.exe). A DSCP 46 (Expedited Forwarding) policy named FennoRio-<file name> is created for it.",
            "qos:executable", "", Catalog.QosProfiles.Select(p => p.ExecutablePattern).ToArray());
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string executable = dialog.CustomValue;
        // Only a bare file name ending in .exe is accepted, so paths and separators are rejected.
        if (!Regex.IsMatch(executable, @"^[A-Za-z0-9_\-\.]+\.exe$", RegexOptions.IgnoreCase))
        {
            MessageBox.Show(this, "Enter a bare executable file name such as game.exe (letters, digits, '.', '-' and '_').", "Custom QoS Policy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The executable name fills the profile's first three fields, with DSCP 46.
        var profile = new QosGameProfile(executable, executable, executable, 46, "Expedited Forwarding (EF)", "Custom policy");
        var (ok, msg) = await RunUiOperationAsync(() => NetworkService.ApplyGameQosPolicy(profile));
        BackupService.LogAudit($"Custom QoS for {executable} success={ok}: {msg}");
        // The active policy list is refreshed whether or not creation succeeded.
        await RefreshActiveQosPoliciesAsync();
        MessageBox.Show(this, msg, "Custom QoS Policy", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>Configures the selected adapter as host or peer of a direct cable link, or reverts it to DHCP.</summary>
    private async Task SetupDirectLanBridgeAsync()
    {
        if (selectedAdapter is not { } adapter)
        {
            MessageBox.Show(this, "Please select an active network adapter in the TCP Optimizer tab first.", "Direct LAN Bridge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to configure adapter addresses.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        string[] modes = ["Host", "Peer", "Revert to DHCP"];
        using var dialog = new CustomValueDialog("Direct LAN Bridge", $"Choose how to configure {adapter.Name}: Host assigns 192.168.123.1/24, Peer assigns 192.168.123.2/24 for a direct cable to another PC; Revert to DHCP removes the static address.",
            "bridge:mode", "Host", modes);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The typed text is matched case-insensitively and replaced by the canonical mode, so
        // "host" becomes "Host"; anything else becomes empty.
        string mode = modes.FirstOrDefault(m => m.Equals(dialog.CustomValue, StringComparison.OrdinalIgnoreCase)) ?? "";
        if (mode.Length == 0)
        {
            MessageBox.Show(this, "Choose Host, Peer or Revert to DHCP.", "Direct LAN Bridge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Host passes true to ConfigureDirectPeer and Peer passes false; Revert to DHCP takes the
        // other branch.
        var (ok, msg) = await RunUiOperationAsync(() => mode == "Revert to DHCP"
            ? DirectLanBridge.RevertToDhcp(adapter.Name, adapter.Id)
            : DirectLanBridge.ConfigureDirectPeer(adapter.Name, adapter.Id, mode == "Host"));
        await RefreshAllDataAsync();
        MessageBox.Show(this, msg, "Direct LAN Bridge", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>Windows Explorer opens a web address in the default browser and a folder in a window.</summary>
    private void OpenWithExplorer(string target)
    {
        // The target is wrapped in quotes so paths with spaces reach Explorer as one argument;
        // launch errors go to ShowError.
        try { Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + target + "\""); }
        catch (Exception ex) { ShowError("Could not open " + target, ex); }
    }

    private void OpenUrl(string url) => OpenWithExplorer(url);

    private void OpenDirectory(string path)
    {
        // The folder is created first if missing so Explorer has something to open.
        Directory.CreateDirectory(path);
        OpenWithExplorer(path);
    }

    private void RestartAsAdmin()
    {
        // The executable path is dropped from the arguments; this instance exits only when the
        // elevated copy started.
        if (Program.RelaunchAsAdmin(Environment.GetCommandLineArgs().Skip(1).ToArray())) Application.Exit();
        else MessageBox.Show(this, "The elevated copy could not be started. The suite stays in read-only mode.", "Administrator Elevation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Moves a page's content into a SmoothScrollPanel, which the wheel filter scrolls. Content
    /// that fills the page keeps at least its preferred height, so a taller page scrolls instead
    /// of being cut off.
    /// </summary>
    private static void SetupTabPageScrolling(TabPage page)
    {
        var scroller = new SmoothScrollPanel { BackColor = page.BackColor };
        // The controls are copied to an array before Clear, which empties the page's collection.
        var content = page.Controls.Cast<Control>().ToArray();
        page.Controls.Clear();
        scroller.Controls.AddRange(content);
        // Page scrolling is turned off so only the scroller scrolls.
        page.AutoScroll = false;
        page.Controls.Add(scroller);
        scroller.Layout += (_, _) =>
        {
            // For each Fill-docked content control, the bottom of each child is its Top plus its
            // height (or preferred height when AutoSize and larger) plus its bottom margin and the
            // container's bottom padding; e.g. Top 600, Height 40, Margin 3, Padding 10 gives 653,
            // and no children gives 0.
            int height = content.Where(c => c.Dock == DockStyle.Fill).SelectMany(c => c.Controls.Cast<Control>().Select(child =>
                child.Top + Math.Max(child.Height, child.AutoSize ? child.GetPreferredSize(new Size(child.Width, 0)).Height : 0) + child.Margin.Bottom + c.Padding.Bottom)).DefaultIfEmpty(0).Max();
            // Assigning only when the height changes keeps the handler from re-triggering layout
            // with the same value.
            if (scroller.AutoScrollMinSize.Height != height) scroller.AutoScrollMinSize = new Size(0, height);
        };
    }
}
