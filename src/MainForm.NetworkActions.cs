/*
 * MainForm's network-action handlers: each one checks preconditions on the form's shared state
 * (selectedAdapter, isAdministrator, the cached IPv4/IPv6 binding flags, the driver combo and
 * state maps) before it does any work. Most of them then run the work through RunUiOperationAsync
 * or NetworkService.Attempt, which return an (ok, msg) pair. They usually write the outcome to
 * BackupService's audit log, reload the form with RefreshAllDataAsync and then show the message.
 * Before each await, the adapter Id is copied into a local, so the background lambda uses the
 * adapter chosen when the action started.
 */
namespace FennoRio.TcpTweaker;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// The selected list entry's text is used directly as the game name passed to
    /// RemoveGameQosPolicy.
    /// </summary>
    private async Task RemoveSelectedQosAsync()
    {
        if (qosActiveListBox.SelectedItem is null) return;
        string itemText = qosActiveListBox.SelectedItem.ToString() ?? "";
        string? gameName = itemText;

        // Any entry whose text is blank or begins with "No" (in any letter case) is ignored, so
        // such text never reaches the removal call.
        if (string.IsNullOrWhiteSpace(gameName) || gameName.StartsWith("No", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to remove QoS policies.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The success flag is discarded: the list is reloaded and the message is shown with an
        // Information icon whatever the outcome.
        var (_, msg) = await RunUiOperationAsync(() => NetworkService.RemoveGameQosPolicy(gameName));
        await RefreshActiveQosPoliciesAsync();
        MessageBox.Show(this, msg, "Remove QoS Policy", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    /// <summary>
    /// Rebuilds every driver combo from driverStates; a key with no state gets an "Unavailable"
    /// placeholder with no choices and no explicit CanEdit setting.
    /// </summary>
    private void UpdateDriverTabInfo()
    {
        driverSubKeyLabel.Text = selectedAdapter is null ? "No adapter selected." : $"Selected adapter: {selectedAdapter.Description} — only explicitly changed values are applied.";
        foreach (var kv in driverControlCombos)
        {
            var combo = kv.Value;
            combo.Items.Clear();
            if (!driverStates.TryGetValue(kv.Key, out var state)) state = new DriverPropertyState("Unavailable", Array.Empty<DriverChoice>());
            foreach (var choice in state.Choices) combo.Items.Add(choice);
            // Looks for the choice whose Value equals the current driver value, so the combo
            // starts on what is already applied.
            var selected = state.Choices.FirstOrDefault(c => c.Value == state.Current);
            // When no listed choice matches, a synthetic entry is added at the top. For example,
            // Current "3" with choices "1" and "2" inserts ("3", "Current; leave unchanged") at
            // index 0 and selects it. The placeholder state always lands here, because it has no
            // choices.
            if (selected is null)
            {
                selected = new DriverChoice(state.Current, "Current; leave unchanged");
                combo.Items.Insert(0, selected);
            }
            combo.SelectedItem = selected;
            combo.Enabled = state.CanEdit;
        }
    }

    private async Task DisableDriverPowerThrottlingAsync()
    {
        if (selectedAdapter is null) return;
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to modify adapter driver hardware settings.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The registry subkey is resolved before the wait cursor is shown; a null result stops the
        // action with a warning and nothing is changed.
        var subKey = NetworkService.FindDriverSubKey(selectedAdapter.Id);
        if (subKey is null)
        {
            MessageBox.Show(this, "Driver registry path could not be mapped for this adapter.", "Windows Connection Performance Suite", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        UseWaitCursor = true;
        var (ok, msg) = await RunUiOperationAsync(() => NetworkService.DisableAdapterPowerSaving(subKey));
        UseWaitCursor = false;

        // The outcome is logged whether it succeeded or failed; the data is then reloaded, and the
        // icon reflects ok.
        BackupService.LogAudit($"Driver power-saving result success={ok}: {msg}");
        await RefreshAllDataAsync();
        MessageBox.Show(this, msg, "NIC Power Optimization", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private async Task ApplyDriverPropertiesAsync()
    {
        // Both conditions share one generic message, so a missing adapter and a missing elevation
        // can't be told apart here.
        if (selectedAdapter is null || !isAdministrator)
        {
            MessageBox.Show(this, "Select an adapter and run as administrator.");
            return;
        }

        string adapterId = selectedAdapter.Id;
        // Keeps only combos that have a state entry and whose selected value state.IsChange
        // reports as a change. Each tuple stores the Current value from when the tab was filled as
        // "expected", so the write step can check it again.
        var choices = driverControlCombos
            .Where(p => driverStates.TryGetValue(p.Key, out var state) && state.IsChange((p.Value.SelectedItem as DriverChoice)?.Value))
            .Select(p => (property: p.Key, value: ((DriverChoice)p.Value.SelectedItem!).Value, expected: driverStates[p.Key].Current))
            .ToArray();
        if (choices.Length == 0) { MessageBox.Show(this, "No driver properties changed."); return; }
        // Builds the review text one line per change, for example "Speed: 1 → 2", joined with
        // CRLF, for the Yes/No confirmation.
        var changes = string.Join("\r\n", choices.Select(c => $"{c.property}: {c.expected} → {c.value}"));
        if (MessageBox.Show(this, $"Apply to {selectedAdapter.Name}?\r\n{changes}", "Review driver changes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        var (ok, msg) = await RunUiOperationAsync(() => NetworkService.Attempt(() =>
        {
            // The subkey is looked up again from the captured adapterId inside the operation,
            // because the adapter may have gone away since the tab was filled.
            string sub = NetworkService.FindDriverSubKey(adapterId) ?? throw new InvalidOperationException("Staged adapter is missing.");
            foreach (var choice in choices)
            {
                // Every property is re-read and compared with its expected value before anything
                // is written. A mismatch throws before the write loop, so either no values are
                // written or all of them are. The read uses the same "Unavailable" text that
                // UpdateDriverTabInfo uses for missing states.
                if (NetworkService.ReadDriverProperty(sub, choice.property, "Unavailable") != choice.expected) throw new InvalidOperationException("Driver state changed. Refresh and review before applying.");
            }
            // Writes happen only after every check has passed.
            foreach (var choice in choices) NetworkService.WriteDriverProperty(sub, choice.property, choice.value);
        }, $"Verified {choices.Length} changed driver settings. Restart Windows to activate."));
        await RefreshAllDataAsync();
        MessageBox.Show(this, msg, ok ? "Driver settings saved" : "Driver operation incomplete", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private async Task ReadWifiSnapshotAsync()
    {
        // InspectAsync is given a status label, the scan function and a callback that fills the
        // grid; a false return means the inspection did not finish, and the else branch clears the
        // grid.
        if (!await this.InspectAsync("Reading Windows WLAN snapshot", NetworkService.ScanWifiNetworks, result =>
        {
            wifiGrid.Rows.Clear();
            foreach (var network in result.Networks) wifiGrid.Rows.Add(network.Ssid, network.Bssid, $"{network.SignalPercent}%", network.Channel, network.RadioType, network.Encryption + " (authentication not inspected)");
            // With zero interfaces only the "none found" text is shown. Otherwise it shows the
            // count plus any warnings joined by "; ". For example, 5 networks and warnings "a" and
            // "b" give "Windows cached snapshot: 5 access points. a; b".
            wifiScanStatusLabel.Text = result.InterfaceCount == 0 ? "No WLAN interfaces found." : $"Windows cached snapshot: {result.Networks.Count} access points. " + string.Join("; ", result.Warnings);
            statusLabel.Text = wifiScanStatusLabel.Text;
        }))
        {
            wifiGrid.Rows.Clear();
            wifiScanStatusLabel.Text = "WLAN inspection unavailable or cancelled; see status for details.";
        }
    }

    private async Task ToggleWifiBackgroundScanAsync()
    {
        // isUpdatingUi stops this handler from acting when the form itself sets the checkbox
        // during a refresh.
        if (isUpdatingUi || selectedAdapter is null || wifiAutoconfig is null) return;
        // A checked box means autoconfiguration should be disabled, so the value passed to Wifi
        // later is the inverse.
        bool disable = wifiScanCheckBox.Checked;
        // When not elevated, or when the user declines, UpdateWifiState is called instead of
        // applying the change.
        if (!isAdministrator) { UpdateWifiState(); return; }
        if (disable && MessageBox.Show(this, "Disabling WLAN autoconfiguration prevents automatic wireless connections. Continue?", "WLAN automatic connection", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            UpdateWifiState(); return;
        }

        string adapterId = selectedAdapter.Id;
        var (ok, msg) = await RunUiOperationAsync(() => NetworkService.Attempt(() => VerifiedOperations.Wifi(adapterId, !disable), "WLAN automatic connection updated and verified."));
        await RefreshAllDataAsync();
        statusLabel.Text = msg;
        // The status label always gets the message; a dialog appears only on failure.
        if (!ok) MessageBox.Show(this, msg, "WLAN operation incomplete");
    }

    private async Task ToggleAdapterIpv6Async()
    {
        if (selectedAdapter is null)
        {
            MessageBox.Show(this, "Please select an active network adapter in the TCP Optimizer tab first.", "Windows Connection Performance Suite", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to modify adapter network bindings.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string adapterId = selectedAdapter.Id;
        // Uses the cached binding flag when known and reads the live state only when the cache is
        // null; the target is its inverse.
        bool current = ipv6BindingState ?? VerifiedOperations.ReadIpv6(adapterId);
        bool target = !current;

        // The disconnect warning appears only when disabling IPv6 while the cached IPv4 flag is
        // exactly false. A null IPv4 flag gives no prompt. For example, IPv6 true and IPv4 false
        // makes the target false, which triggers the prompt.
        if (!target && ipv4BindingState == false)
        {
            var ans = MessageBox.Show(this, "Disabling IPv6 while IPv4 is also disabled will disconnect this network adapter. Continue?", "Warning: Both Protocols Disabled", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (ans != DialogResult.Yes) return;
        }

        UseWaitCursor = true;
        var (ok, msg) = await RunUiOperationAsync(() => NetworkService.Attempt(() => VerifiedOperations.Ipv6(adapterId, target), $"IPv6 binding {(target ? "enabled" : "disabled")} and verified."));
        UseWaitCursor = false;

        BackupService.LogAudit(msg);
        await RefreshAllDataAsync();
        MessageBox.Show(this, msg, "IPv6 Stack Binding", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private async Task ToggleAdapterIpv4Async()
    {
        if (selectedAdapter is null)
        {
            MessageBox.Show(this, "Please select an active network adapter in the TCP Optimizer tab first.", "Windows Connection Performance Suite", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to modify adapter network bindings.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string adapterId = selectedAdapter.Id;
        // Mirrors the IPv6 toggle with the protocols swapped: cached flag first, live read only
        // when null.
        bool current = ipv4BindingState ?? VerifiedOperations.ReadIpv4(adapterId);
        bool target = !current;

        // Warns only when disabling IPv4 while the cached IPv6 flag is exactly false.
        if (!target && ipv6BindingState == false)
        {
            var ans = MessageBox.Show(this, "Disabling IPv4 while IPv6 is also disabled will disconnect this network adapter. Continue?", "Warning: Both Protocols Disabled", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (ans != DialogResult.Yes) return;
        }

        UseWaitCursor = true;
        var (ok, msg) = await RunUiOperationAsync(() => NetworkService.Attempt(() => VerifiedOperations.Ipv4(adapterId, target), $"IPv4 binding {(target ? "enabled" : "disabled")} and verified."));
        UseWaitCursor = false;

        BackupService.LogAudit(msg);
        await RefreshAllDataAsync();
        MessageBox.Show(this, msg, "IPv4 Stack Binding", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private async Task SwitchToPureIpv4Async()
    {
        if (selectedAdapter is null) { MessageBox.Show(this, "Please select an active network adapter in the TCP Optimizer tab first.", "Windows Connection Performance Suite", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (!isAdministrator) { MessageBox.Show(this, "Administrator privileges are required to modify adapter network bindings.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        string adapterId = selectedAdapter.Id;
        UseWaitCursor = true;
        // IPv4 is enabled before IPv6 is disabled, so the adapter never has both bindings off
        // between the two steps.
        var (ok, msg) = await RunUiOperationAsync(() => NetworkService.Attempt(() => { VerifiedOperations.Ipv4(adapterId, true); VerifiedOperations.Ipv6(adapterId, false); }, "Switched to pure IPv4: IPv4 binding enabled, IPv6 binding disabled."));
        UseWaitCursor = false;
        BackupService.LogAudit(msg);
        await RefreshAllDataAsync();
        MessageBox.Show(this, msg, "Protocol Binding Switch", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private async Task SwitchToPureIpv6Async()
    {
        if (selectedAdapter is null) { MessageBox.Show(this, "Please select an active network adapter in the TCP Optimizer tab first.", "Windows Connection Performance Suite", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (!isAdministrator) { MessageBox.Show(this, "Administrator privileges are required to modify adapter network bindings.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        string adapterId = selectedAdapter.Id;
        UseWaitCursor = true;
        // IPv6 is enabled before IPv4 is disabled, for the same reason as the pure IPv4 switch.
        var (ok, msg) = await RunUiOperationAsync(() => NetworkService.Attempt(() => { VerifiedOperations.Ipv6(adapterId, true); VerifiedOperations.Ipv4(adapterId, false); }, "Switched to pure IPv6: IPv6 binding enabled, IPv4 binding disabled."));
        UseWaitCursor = false;
        BackupService.LogAudit(msg);
        await RefreshAllDataAsync();
        MessageBox.Show(this, msg, "Protocol Binding Switch", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private async Task EnableDualStackAsync()
    {
        if (selectedAdapter is null) { MessageBox.Show(this, "Please select an active network adapter in the TCP Optimizer tab first.", "Windows Connection Performance Suite", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (!isAdministrator) { MessageBox.Show(this, "Administrator privileges are required to modify adapter network bindings.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        string adapterId = selectedAdapter.Id;
        UseWaitCursor = true;
        // Both calls only enable a binding, so their order does not matter here.
        var (ok, msg) = await RunUiOperationAsync(() => NetworkService.Attempt(() => { VerifiedOperations.Ipv4(adapterId, true); VerifiedOperations.Ipv6(adapterId, true); }, "Dual-stack enabled: both IPv4 and IPv6 bindings are active."));
        UseWaitCursor = false;
        BackupService.LogAudit(msg);
        await RefreshAllDataAsync();
        MessageBox.Show(this, msg, "Dual-Stack Binding", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private async Task SetPreferIpv4Async()
    {
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to adjust IPv4/IPv6 prefix routing policies.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        UseWaitCursor = true;
        // true asks for IPv4 precedence over IPv6; the reboot reminder is shown only on success,
        // and a failure shows a plain dialog and returns.
        var (ok, msg) = await RunUiOperationAsync(() => NetworkService.SetIpv4PrecedenceOverIpv6(true));
        UseWaitCursor = false;

        BackupService.LogAudit($"IPv4 preference result success={ok}: {msg}");
        await RefreshAllDataAsync();
        if (!ok)
        {
            MessageBox.Show(this, msg, "IPv4 preference failed");
            return;
        }
        PromptRebootReminder("IPv4 Precedence Configured", msg);
    }

    private async Task SetPreferIpv6Async()
    {
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to adjust IPv4/IPv6 prefix routing policies.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        UseWaitCursor = true;
        // false restores IPv6 precedence; the flow is otherwise the same as SetPreferIpv4Async.
        var (ok, msg) = await RunUiOperationAsync(() => NetworkService.SetIpv4PrecedenceOverIpv6(false));
        UseWaitCursor = false;

        BackupService.LogAudit($"IPv6 default preference result success={ok}: {msg}");
        await RefreshAllDataAsync();
        if (!ok)
        {
            MessageBox.Show(this, msg, "IPv6 preference failed");
            return;
        }
        PromptRebootReminder("IPv6 Default Precedence Restored", msg);
    }

    private async Task CreateRestorePointAsync()
    {
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to create a System Restore Point.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        statusLabel.Text = "Creating Windows System Restore Point...";
        UseWaitCursor = true;

        // Runs on a thread-pool task directly rather than through RunUiOperationAsync, so this
        // method manages the status label and cursor itself.
        var (ok, msg) = await Task.Run(() => NetworkService.CreateRestorePoint());

        UseWaitCursor = false;
        if (ok)
        {
            // Only a successful restore point is written to the audit log.
            BackupService.LogAudit("Windows System Restore Point created successfully.");
            MessageBox.Show(this, "Windows System Restore Point created successfully!", "Windows Connection Performance Suite", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            MessageBox.Show(this, $"Could not create System Restore Point: {msg}", "Restore Point Notice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // The status label returns to "Ready." on both success and failure.
        statusLabel.Text = "Ready.";
    }

    private async Task FlushDnsAsync()
    {
        // No elevation check is made, and the lambda reports true unconditionally. The audit line
        // usually reads success=true and the dialog always uses the Information icon; the output
        // is trimmed before display.
        var (ok, msg) = await RunUiOperationAsync(() => (true, NetworkService.FlushDnsCache()));
        BackupService.LogAudit($"DNS cache flush success={ok}: {msg}");
        MessageBox.Show(this, msg.Trim(), "Flush DNS Cache", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task ResetNetworkStackAsync()
    {
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to reset the network stack.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var confirm = MessageBox.Show(
            this,
            "Reset Winsock and TCP/IP configuration?\r\n\r\nA verified Windows restore point is required first. This may remove custom network configuration. Recovery uses Windows System Restore; app journals cannot reverse a complete stack reset. Restart required.",
            "Confirm Network Reset",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        if (confirm == DialogResult.Yes)
        {
            // The lambda reports true unconditionally, so a false ok here can only come from
            // RunUiOperationAsync itself.
            var (ok, msg) = await RunUiOperationAsync(() => (true, NetworkService.ResetTcpStack()));
            if (!ok) { MessageBox.Show(this, msg, "Network reset incomplete"); return; }
            BackupService.LogAudit("Executed Winsock & TCP/IP stack reset.");
            // A null message is replaced with an empty string before the reminder is shown.
            PromptRebootReminder("Network Stack Reset Complete", msg ?? "");
        }
    }

    private async Task RunNetworkRepairWizardAsync()
    {
        if (!isAdministrator)
        {
            MessageBox.Show(this, "Administrator privileges are required to repair the network stack and flush ARP/routing tables.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var confirm = MessageBox.Show(
            this,
            "Execute full network stack repair?\r\n\r\nThis will:\r\n" +
            "1. Flush Windows DNS cache\r\n" +
            "2. Delete and clear the ARP routing cache\r\n" +
            "3. Reset persistent IP routing tables (route -f)\r\n" +
            "4. Reset Winsock catalog\r\n" +
            "5. Reset TCP/IP stack with an automatic pre-restore backup.\r\n\r\n" +
            "A system restart is required after completion.",
            "Confirm Network Repair",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        if (confirm != DialogResult.Yes) return;

        // The method group is passed straight in and its success flag is discarded, so the reboot
        // reminder with the report appears whatever the outcome.
        var (_, report) = await RunUiOperationAsync(NetworkRepairWizard.ExecuteFullRepair);
        PromptRebootReminder("Network Repair Complete", report);
    }
}
