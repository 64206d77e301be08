/*
 * Applies the staged network settings to the registry, to netsh and to individual adapters, then
 * reports which of them succeeded. The work begins on the UI thread, which checks for staged
 * changes, administrator rights and the user's consent, and copies the staged list and checkbox
 * state. It saves a snapshot and opens a journal before any change is written. A background task
 * then handles each change on its own, so one change's failure never stops the others. Back on the
 * UI thread, only the keys that succeeded leave the pending collection, and the view is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Runs the whole apply flow from a UI event. Any of the three dialogs can end it early without
    /// writing anything. Exceptions thrown outside a single change's own try block reach the outer
    /// catch and are shown to the user. In that case the pending collection is left untouched,
    /// because keys are removed only after the background task returns.
    /// </summary>
    private async Task ApplyPendingChangesAsync()
        {
            // With nothing staged there is nothing to journal or apply, so the method stops before
            // elevation is checked or a snapshot is taken.
            if (pendingChanges.Count == 0)
            {
                // An information box only; the method then returns without changing any state.
                MessageBox.Show(this, "No changes currently staged. Make selections or choose a preset first.", "Windows Connection Performance Suite", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Registry and netsh writes need elevation, so without it the flow never reaches the
            // snapshot or the background task.
            if (!isAdministrator)
            {
                // Asks whether to restart elevated instead of trying the writes and collecting
                // access errors for each one.
                var elevationResult = MessageBox.Show(
                    this,
                    "Administrator privileges are required to apply network stack registry and netsh changes.\r\n\r\n" +
                    "Would you like to restart Windows Connection Performance Suite as Administrator now?",
                    "Administrator Elevation Required",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                // Only an explicit Yes restarts; No or closing the dialog simply leaves the form
                // as it is.
                if (elevationResult == DialogResult.Yes)
                {
                    // RestartAsAdmin is called here, and this method still returns right after it,
                    // so no change is applied by the current non-elevated instance.
                    RestartAsAdmin();
                }

                // This return covers both answers, so an unelevated process never goes past this
                // point.
                return;
            }

            // The count shown here is the staged count when the dialog opens, and it is the same
            // list that plannedChanges copies below.
            var confirmResult = MessageBox.Show(
                this,
                $"Apply {pendingChanges.Count} staged network tweak(s)?\r\n\r\n" +
                "Adapter targets are those named in the staged list. Exclusion still prevents adapter writes. Original values are journaled; failed or skipped settings remain pending.",
                "Confirm Network Optimization",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            // Anything other than Yes cancels before the snapshot, so a cancelled apply leaves no
            // snapshot or journal behind.
            if (confirmResult != DialogResult.Yes)
            {
                return;
            }

            // Everything from here on is inside one try block. Its finally clause re-enables the
            // form and clears the wait cursor even when the snapshot, the task or the refresh
            // throws.
            try
            {
                // Set before the first blocking call, so the cursor changes while the snapshot is
                // still being built.
                UseWaitCursor = true;
                // The slider value is saved before the snapshot and before any tweak runs. If this
                // call throws, the outer catch reports it and nothing else is applied.
                NetworkService.SaveConnectionSpeed(speedSlider.Value);

                // Snapshot settings are built on the UI thread from appState, before any value is
                // changed, so they describe the state before the apply.
                var snapshotSettings = appState.BuildSnapshotSettings();
                // The snapshot is labelled "pre-apply". It is opened as the journal inside the
                // task, and its Id appears in the success message at the end.
                var snapshot = BackupService.CreateSnapshot(snapshotSettings, "pre-apply");
                // The checkbox is read here on the UI thread, because WinForms controls belong to
                // that thread. The background task sees only this captured bool, so toggling the
                // box mid-run has no effect.
                var skipAdapters = dontModifyAdaptersCheck.Checked;
                // ToList copies the pending values. The background loop iterates this copy while
                // the real collection is changed only on the UI thread after the await, so the two
                // never touch at once.
                var plannedChanges = pendingChanges.Values.ToList();

                // Disabling the form stops the user from restaging or pressing Apply again while
                // the task runs. It is turned back on at 779 and again in finally.
                Enabled = false;
                // Task.Run moves the slow registry and netsh work off the UI thread. The await
                // resumes on the WinForms synchronization context, so the code after it can touch
                // controls and pendingChanges. The lambda returns a tuple of the applied count,
                // the error texts and the keys that succeeded.
                var result = await Task.Run(() =>
                {
                    // The journal is scoped to the task body by using, so it is disposed when the
                    // loop ends or when an exception escapes the lambda.
                    using var journal = BackupService.BeginJournal(snapshot);
                    // Adapters are listed once per apply. Every change resolves its targets
                    // against this same list, so all changes see a consistent set of adapters.
                    var adapters = NetworkService.GetNetworkAdapters();
                    // Counts successful changes only. Skipped adapter changes and failures are not
                    // counted, so applied plus errors.Count can equal the planned count.
                    var applied = 0;
                    // Collects one line for each failed or skipped change. The UI shows these, and
                    // errors.Count decides which final message is used.
                    var errors = new List<string>();
                    // Holds the Key of each successful change. After the await, only these keys
                    // are removed from pendingChanges, so everything else stays staged.
                    var appliedKeys = new List<string>();

                    // Changes run in the order of the copied list. A later change can overwrite a
                    // value an earlier one wrote; for example, TcpWindowSize and
                    // GlobalMaxTcpWindowSize both write the same two values.
                    foreach (var change in plannedChanges)
                    {
                        // A change counts as a failure unless its branch sets this flag to true.
                        var changeSuccess = false;
                        var changeMessage = "Unsupported setting or no eligible adapter.";

                        // This try block wraps a single change. An exception from any branch is
                        // turned into a failure for that change alone, and the loop moves on to
                        // the next one.
                        try
                        {
                            var newValue = change.NewValue;
                            // These are exact, case-sensitive matches against placeholder texts.
                            // Such a change throws and lands in the catch below, so it is logged
                            // as failed and stays pending until an explicit value is staged.
                            if (newValue == "Unavailable" || newValue == "Mixed")
                            {
                                throw new InvalidOperationException("Select an explicit setting value before applying.");
                            }

                            // Both keys take the same path and write both values, TcpWindowSize
                            // and GlobalMaxTcpWindowSize, to the same number. Staging either key
                            // therefore sets both.
                            if (change.Key.Equals("TcpWindowSize", StringComparison.OrdinalIgnoreCase) ||
                                change.Key.Equals("GlobalMaxTcpWindowSize", StringComparison.OrdinalIgnoreCase))
                            {
                                // Any value containing "Default" deletes the values instead of
                                // writing them. Only the delete of GlobalMaxTcpWindowSize decides
                                // success; the result of the other delete is ignored.
                                if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase))
                                {
                                    NetworkService.DeleteRegistryValue(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize");
                                    var globalResult = NetworkService.DeleteRegistryValue(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "GlobalMaxTcpWindowSize");
                                    changeSuccess = globalResult.Success;
                                    changeMessage = globalResult.Message;
                                    // Per-adapter deletes happen only when adapters are not
                                    // excluded. Their results are not checked, so a failed delete
                                    // on an adapter does not fail the change.
                                    if (!skipAdapters)
                                    {
                                        // PendingScope.Resolve picks, from the adapter list
                                        // fetched above, the adapters this change targets.
                                        foreach (var adapter in PendingScope.Resolve(change, adapters))
                                        {
                                            NetworkService.DeleteRegistryValue($@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{adapter.Id}", "TcpWindowSize");
                                        }
                                    }
                                }
                                else
                                {
                                    // ExtractFirstInt is given 65535 as its second argument. The
                                    // two checks below then keep the number inside 0 to
                                    // 1073741823.
                                    var windowValue = ExtractFirstInt(change.NewValue, 65535);
                                    // A negative number becomes 65535, not 0. For example, "-5" is
                                    // written as 65535.
                                    if (windowValue < 0)
                                    {
                                        windowValue = 65535;
                                    }
                                    // Larger numbers are capped. For example, "2147483647" is
                                    // written as 1073741823.
                                    if (windowValue > 1073741823)
                                    {
                                        windowValue = 1073741823;
                                    }

                                    // The TcpWindowSize outcome is discarded. As in the Default
                                    // path, only the GlobalMaxTcpWindowSize write decides
                                    // changeSuccess and changeMessage.
                                    NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", windowValue);
                                    var globalResult = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "GlobalMaxTcpWindowSize", windowValue);
                                    changeSuccess = globalResult.Success;
                                    changeMessage = globalResult.Message;

                                    // Adapter interface keys get the same clamped window value,
                                    // unless adapters are excluded. These writes do not affect
                                    // success either.
                                    if (!skipAdapters)
                                    {
                                        foreach (var adapter in PendingScope.Resolve(change, adapters))
                                        {
                                            NetworkService.WriteRegistryDword($@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{adapter.Id}", "TcpWindowSize", windowValue);
                                        }
                                    }
                                }
                            }
                            else if (change.Key.Equals("AutoTuningLevel", StringComparison.OrdinalIgnoreCase))
                            {
                                // netsh global settings get the value lowercased, so a staged
                                // "Normal" is passed as "normal". The same applies to rss, rsc,
                                // ecncapability, timestamps, nonsackrttresiliency and heuristics
                                // below.
                                var outcome = NetworkService.ApplyGlobalNetsh("autotuninglevel", change.NewValue.ToLowerInvariant());
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("CongestionProvider", StringComparison.OrdinalIgnoreCase))
                            {
                                // The congestion provider has its own NetworkService call, but the
                                // value is lowercased in the same way as the netsh keywords.
                                var outcome = NetworkService.ApplyCongestionProvider(change.NewValue.ToLowerInvariant());
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("ReceiveSideScaling", StringComparison.OrdinalIgnoreCase))
                            {
                                // RSS uses the same global netsh path as autotuning, with the
                                // keyword "rss".
                                var outcome = NetworkService.ApplyGlobalNetsh("rss", change.NewValue.ToLowerInvariant());
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("ReceiveSegmentCoalescing", StringComparison.OrdinalIgnoreCase))
                            {
                                // Segment coalescing maps to the "rsc" keyword.
                                var outcome = NetworkService.ApplyGlobalNetsh("rsc", change.NewValue.ToLowerInvariant());
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("EcnCapability", StringComparison.OrdinalIgnoreCase))
                            {
                                // ECN maps to the "ecncapability" keyword; the value is
                                // lowercased.
                                var outcome = NetworkService.ApplyGlobalNetsh("ecncapability", change.NewValue.ToLowerInvariant());
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("Timestamps", StringComparison.OrdinalIgnoreCase))
                            {
                                // Timestamps map to the "timestamps" keyword.
                                var outcome = NetworkService.ApplyGlobalNetsh("timestamps", change.NewValue.ToLowerInvariant());
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("InitialRto", StringComparison.OrdinalIgnoreCase))
                            {
                                // This value is not lowercased, because it is passed through as
                                // numeric text. MaxSynRetransmissions and MinRto below do the
                                // same.
                                var outcome = NetworkService.ApplyGlobalNetsh("initialrto", change.NewValue);
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("MaxSynRetransmissions", StringComparison.OrdinalIgnoreCase))
                            {
                                // Passed to netsh as staged, with no parsing or range check here.
                                var outcome = NetworkService.ApplyGlobalNetsh("maxsynretransmissions", change.NewValue);
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("NonSackRttResiliency", StringComparison.OrdinalIgnoreCase))
                            {
                                // Maps to the "nonsackrttresiliency" keyword, lowercased.
                                var outcome = NetworkService.ApplyGlobalNetsh("nonsackrttresiliency", change.NewValue.ToLowerInvariant());
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("EnableFastOpen", StringComparison.OrdinalIgnoreCase))
                            {
                                // The number is taken from the staged text with 0 as the second
                                // argument, then written as a DWORD under Tcpip Parameters.
                                var val = ExtractFirstInt(change.NewValue, 0);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnableFastOpen", val);
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("HyStart", StringComparison.OrdinalIgnoreCase))
                            {
                                // SetTcp is not given an outcome to check. If it returns without
                                // throwing, the change counts as applied with the message below;
                                // if it throws, the catch marks the change as failed.
                                RecoveryService.SetTcp("hystart", change.NewValue.ToLowerInvariant());
                                changeMessage = $"Verified HyStart = {change.NewValue}.";
                                changeSuccess = true;
                            }
                            else if (change.Key.Equals("RACK", StringComparison.OrdinalIgnoreCase))
                            {
                                // Same pattern as HyStart: success means SetTcp returned without
                                // an exception.
                                RecoveryService.SetTcp("rack", change.NewValue.ToLowerInvariant());
                                changeMessage = $"Verified RACK = {change.NewValue}.";
                                changeSuccess = true;
                            }
                            else if (change.Key.Equals("TcpMaxConnectResponseRetransmissions", StringComparison.OrdinalIgnoreCase))
                            {
                                // Here "Default" and the second argument of ExtractFirstInt are
                                // both 2, so "Default" and text with no number end up the same.
                                var val = change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) ? 2 : ExtractFirstInt(change.NewValue, 2);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpMaxConnectResponseRetransmissions", val);
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("KeepAliveTime", StringComparison.OrdinalIgnoreCase))
                            {
                                // The two defaults differ. "Default" writes 7200000, while 300000
                                // is the second argument to ExtractFirstInt. So "Default" and "5
                                // minutes (300000)" can lead to very different values.
                                var val = change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) ? 7200000 : ExtractFirstInt(change.NewValue, 300000);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "KeepAliveTime", val);
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("PMTUDiscoveryRetries", StringComparison.OrdinalIgnoreCase))
                            {
                                // "Default" and the ExtractFirstInt argument are both 3 for PMTU
                                // discovery retries.
                                var val = change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) ? 3 : ExtractFirstInt(change.NewValue, 3);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "PMTUDiscoveryRetries", val);
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("MaxCacheTtl", StringComparison.OrdinalIgnoreCase))
                            {
                                // "Default" writes 86400, while 300 is the ExtractFirstInt
                                // argument. The value goes under the Dnscache service, not Tcpip.
                                var val = change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) ? 86400 : ExtractFirstInt(change.NewValue, 300);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "MaxCacheTtl", val);
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("EnableMulticast", StringComparison.OrdinalIgnoreCase))
                            {
                                // Any text containing "Disabled", or starting with "0", writes 0;
                                // everything else writes 1. For example, "0 (Off)" writes 0 and
                                // "Enabled" writes 1.
                                var val = change.NewValue.Contains("Disabled", StringComparison.OrdinalIgnoreCase) || change.NewValue.StartsWith("0") ? 0 : 1;
                                var outcome = NetworkService.WriteRegistryDword(@"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", "EnableMulticast", val);
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("MMCSSGamePriority", StringComparison.OrdinalIgnoreCase))
                            {
                                // There is no "Default" check here, so the staged text must carry
                                // the number itself; 6 is the second argument.
                                var val = ExtractFirstInt(change.NewValue, 6);
                                var outcome = NetworkService.WriteRegistryDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Priority", val);
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("MMCSSGpuPriority", StringComparison.OrdinalIgnoreCase))
                            {
                                // "Default" and the ExtractFirstInt argument are both 8 for the
                                // Games task GPU Priority.
                                var val = change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) ? 8 : ExtractFirstInt(change.NewValue, 8);
                                var outcome = NetworkService.WriteRegistryDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "GPU Priority", val);
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("MMCSSSchedulingCategory", StringComparison.OrdinalIgnoreCase))
                            {
                                // Medium is tested before Low, and anything else becomes "High".
                                // For example, "Low" gives "Low", "Medium" gives "Medium" and
                                // "Default" gives "High". The value is written as a string, not a
                                // DWORD.
                                var val = change.NewValue.Contains("Medium", StringComparison.OrdinalIgnoreCase) ? "Medium" : change.NewValue.Contains("Low", StringComparison.OrdinalIgnoreCase) ? "Low" : "High";
                                var outcome = NetworkService.WriteRegistryString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Scheduling Category", val);
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("MMCSSClockRate", StringComparison.OrdinalIgnoreCase))
                            {
                                // Both paths give 10000 for Clock Rate when no number is present
                                // or when "Default" is chosen.
                                var val = change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) ? 10000 : ExtractFirstInt(change.NewValue, 10000);
                                var outcome = NetworkService.WriteRegistryDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Clock Rate", val);
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("MMCSSBackgroundOnly", StringComparison.OrdinalIgnoreCase))
                            {
                                // Any text containing "True" (case-insensitive) writes the string
                                // "True"; all other text writes "False".
                                var val = change.NewValue.Contains("True", StringComparison.OrdinalIgnoreCase) ? "True" : "False";
                                var outcome = NetworkService.WriteRegistryString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Background Only", val);
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("MMCSSAffinity", StringComparison.OrdinalIgnoreCase))
                            {
                                // "Default" writes 0, and 0 is also the ExtractFirstInt argument
                                // for the Affinity value.
                                var val = change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) ? 0 : ExtractFirstInt(change.NewValue, 0);
                                var outcome = NetworkService.WriteRegistryDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Affinity", val);
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("NetworkThrottlingIndex", StringComparison.OrdinalIgnoreCase))
                            {
                                // "Disabled" or text containing "ffffffff" becomes -1. In a 32-bit
                                // int, -1 has all bits set, the same pattern as the hex text
                                // matched here.
                                var val = change.NewValue.Contains("Disabled", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("ffffffff", StringComparison.OrdinalIgnoreCase) ? -1 : ExtractFirstInt(change.NewValue, -1);
                                var outcome = NetworkService.WriteRegistryDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", val);
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("SystemResponsiveness", StringComparison.OrdinalIgnoreCase))
                            {
                                // SystemResponsiveness is written under SystemProfile itself, not
                                // under the Games task key; 20 is the second argument.
                                var val = ExtractFirstInt(change.NewValue, 20);
                                var outcome = NetworkService.WriteRegistryDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", val);
                                changeSuccess = outcome.Success;
                                changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("MaxUserPort", StringComparison.OrdinalIgnoreCase))
                            {
                                // "Default" removes MaxUserPort instead of writing a number, so
                                // the value simply no longer exists afterwards.
                                if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase))
                                {
                                    var outcome = NetworkService.DeleteRegistryValue(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "MaxUserPort");
                                    changeSuccess = outcome.Success; changeMessage = outcome.Message;
                                }
                                else
                                {
                                    // Without "Default", the number is parsed with 65534 as the
                                    // second argument and written as a DWORD.
                                    var val = ExtractFirstInt(change.NewValue, 65534);
                                    var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "MaxUserPort", val);
                                    changeSuccess = outcome.Success; changeMessage = outcome.Message;
                                }
                            }
                            else if (change.Key.Equals("TcpTimedWaitDelay", StringComparison.OrdinalIgnoreCase))
                            {
                                // TcpTimedWaitDelay follows the same delete-or-write pattern as
                                // MaxUserPort.
                                if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase))
                                {
                                    var outcome = NetworkService.DeleteRegistryValue(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpTimedWaitDelay");
                                    changeSuccess = outcome.Success; changeMessage = outcome.Message;
                                }
                                else
                                {
                                    // The second argument is 30 for TcpTimedWaitDelay.
                                    var val = ExtractFirstInt(change.NewValue, 30);
                                    var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpTimedWaitDelay", val);
                                    changeSuccess = outcome.Success; changeMessage = outcome.Message;
                                }
                            }
                            else if (change.Key.Equals("LargeSystemCache", StringComparison.OrdinalIgnoreCase))
                            {
                                // LargeSystemCache is written under Session Manager's Memory
                                // Management key, with 0 as the second argument.
                                var val = ExtractFirstInt(change.NewValue, 0);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "LargeSystemCache", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("LanmanServerSize", StringComparison.OrdinalIgnoreCase) || change.Key.Equals("Size", StringComparison.OrdinalIgnoreCase))
                            {
                                // Both the LanmanServerSize key and a bare "Size" key write the
                                // same "Size" value under LanmanServer Parameters.
                                var val = ExtractFirstInt(change.NewValue, 1);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "Size", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("DnsPriority", StringComparison.OrdinalIgnoreCase))
                            {
                                // The ServiceProvider priorities (Dns, Local, Hosts, Netbt) are
                                // written as separate DWORDs; 2000 is used here.
                                var val = ExtractFirstInt(change.NewValue, 2000);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "DnsPriority", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("NegativeCacheTime", StringComparison.OrdinalIgnoreCase))
                            {
                                // One staged number goes to three Dnscache values,
                                // NegativeCacheTime, NetFailureCacheTime and MaxNegativeCacheTtl.
                                var val = ExtractFirstInt(change.NewValue, 0);
                                NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "NegativeCacheTime", val);
                                NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "NetFailureCacheTime", val);
                                // Only this last write decides success; the two writes before it
                                // are not checked.
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "MaxNegativeCacheTtl", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("ScalingHeuristics", StringComparison.OrdinalIgnoreCase))
                            {
                                // Scaling heuristics map to the "heuristics" keyword, lowercased
                                // like the other netsh switches.
                                var outcome = NetworkService.ApplyGlobalNetsh("heuristics", change.NewValue.ToLowerInvariant());
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("MinRto", StringComparison.OrdinalIgnoreCase))
                            {
                                // MinRto goes to netsh unchanged, like InitialRto.
                                var outcome = NetworkService.ApplyGlobalNetsh("minrto", change.NewValue);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("NonBestEffortLimit", StringComparison.OrdinalIgnoreCase))
                            {
                                // "Default" deletes the policy value, and any other text writes
                                // the parsed number, with 0 as the second argument.
                                if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase))
                                {
                                    var outcome = NetworkService.DeleteRegistryValue(@"SOFTWARE\Policies\Microsoft\Windows\Psched", "NonBestEffortLimit");
                                    changeSuccess = outcome.Success; changeMessage = outcome.Message;
                                }
                                else
                                {
                                    // The value is written under the Psched policy key.
                                    var val = ExtractFirstInt(change.NewValue, 0);
                                    var outcome = NetworkService.WriteRegistryDword(@"SOFTWARE\Policies\Microsoft\Windows\Psched", "NonBestEffortLimit", val);
                                    changeSuccess = outcome.Success; changeMessage = outcome.Message;
                                }
                            }
                            else if (change.Key.Equals("DoNotUseNLA", StringComparison.OrdinalIgnoreCase))
                            {
                                // "Default" removes the value, and any other staged text writes 1.
                                // The text is not parsed, so "0" would also write 1.
                                if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase))
                                {
                                    var outcome = NetworkService.DeleteRegistryValue(@"SYSTEM\CurrentControlSet\Services\Tcpip\QoS", "Do not use NLA");
                                    changeSuccess = outcome.Success; changeMessage = outcome.Message;
                                }
                                else
                                {
                                    // The registry value name contains spaces, "Do not use NLA",
                                    // and must be spelled exactly this way.
                                    var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\QoS", "Do not use NLA", 1);
                                    changeSuccess = outcome.Success; changeMessage = outcome.Message;
                                }
                            }
                            else if (change.Key.Equals("MaxConnectionsPerServer", StringComparison.OrdinalIgnoreCase))
                            {
                                // Both executable-named values are deleted, but only the
                                // iexplore.exe delete decides success.
                                if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase))
                                {
                                    NetworkService.DeleteRegistryValue(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPERSERVER", "explorer.exe");
                                    var outcome = NetworkService.DeleteRegistryValue(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPERSERVER", "iexplore.exe");
                                    changeSuccess = outcome.Success; changeMessage = outcome.Message;
                                }
                                else
                                {
                                    // The same parsed number, with 8 as the second argument, goes
                                    // to both values. Only the second write's outcome is reported.
                                    var val = ExtractFirstInt(change.NewValue, 8);
                                    NetworkService.WriteRegistryDword(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPERSERVER", "explorer.exe", val);
                                    var outcome = NetworkService.WriteRegistryDword(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPERSERVER", "iexplore.exe", val);
                                    changeSuccess = outcome.Success; changeMessage = outcome.Message;
                                }
                            }
                            else if (change.Key.Equals("MaxConnectionsPer1_0Server", StringComparison.OrdinalIgnoreCase))
                            {
                                // Same two-value pattern as MaxConnectionsPerServer, but under the
                                // 1_0 server feature key.
                                if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase))
                                {
                                    NetworkService.DeleteRegistryValue(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPER1_0SERVER", "explorer.exe");
                                    var outcome = NetworkService.DeleteRegistryValue(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPER1_0SERVER", "iexplore.exe");
                                    changeSuccess = outcome.Success; changeMessage = outcome.Message;
                                }
                                else
                                {
                                    // The second argument is again 8; only the iexplore.exe
                                    // outcome counts.
                                    var val = ExtractFirstInt(change.NewValue, 8);
                                    NetworkService.WriteRegistryDword(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPER1_0SERVER", "explorer.exe", val);
                                    var outcome = NetworkService.WriteRegistryDword(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPER1_0SERVER", "iexplore.exe", val);
                                    changeSuccess = outcome.Success; changeMessage = outcome.Message;
                                }
                            }
                            else if (change.Key.Equals("LocalPriority", StringComparison.OrdinalIgnoreCase))
                            {
                                // LocalPriority uses 499 as the second argument.
                                var val = ExtractFirstInt(change.NewValue, 499);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "LocalPriority", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("HostsPriority", StringComparison.OrdinalIgnoreCase) || change.Key.Equals("HostPriority", StringComparison.OrdinalIgnoreCase))
                            {
                                // Both spellings, HostsPriority and HostPriority, write the
                                // "HostsPriority" value.
                                var val = ExtractFirstInt(change.NewValue, 500);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "HostsPriority", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("NetbtPriority", StringComparison.OrdinalIgnoreCase))
                            {
                                // NetbtPriority uses 2001 as the second argument.
                                var val = ExtractFirstInt(change.NewValue, 2001);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "NetbtPriority", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("SynAttackProtect", StringComparison.OrdinalIgnoreCase))
                            {
                                // SynAttackProtect uses 0 as the second argument under Tcpip
                                // Parameters.
                                var val = ExtractFirstInt(change.NewValue, 0);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "SynAttackProtect", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("Chimney", StringComparison.OrdinalIgnoreCase))
                            {
                                // Only an exact "enabled" (any case) writes 1. "Enabled (default)"
                                // writes 0 because Equals is used, not Contains.
                                var val = change.NewValue.Equals("enabled", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnableTCPChimney", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("EnableDCA", StringComparison.OrdinalIgnoreCase))
                            {
                                // EnableDCA uses the same exact-match rule as Chimney.
                                var val = change.NewValue.Equals("enabled", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnableDCA", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("DisableTaskOffload", StringComparison.OrdinalIgnoreCase))
                            {
                                // Text starting with "1" or containing "Disabled" writes 1,
                                // because this value switches offload off when it is 1.
                                var val = change.NewValue.StartsWith("1", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("Disabled", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableTaskOffload", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("EnablePMTUDiscovery", StringComparison.OrdinalIgnoreCase))
                            {
                                // This is the opposite sense: text starting with "0" or containing
                                // "Disabled" writes 0; all other text writes 1.
                                var val = change.NewValue.StartsWith("0", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("Disabled", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnablePMTUDiscovery", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("EnablePMTUBHDetect", StringComparison.OrdinalIgnoreCase))
                            {
                                // Text starting with "1" or containing "Enabled" writes 1.
                                // "Disabled" does not contain "Enabled", so it writes 0.
                                var val = change.NewValue.StartsWith("1", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("Enabled", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnablePMTUBHDetect", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("DisableUserTOSSetting", StringComparison.OrdinalIgnoreCase))
                            {
                                // Text starting with "1" or containing "Blocked" writes 1;
                                // anything else writes 0.
                                var val = change.NewValue.StartsWith("1", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("Blocked", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableUserTOSSetting", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("DefaultTOSValue", StringComparison.OrdinalIgnoreCase))
                            {
                                // DefaultTOSValue writes the parsed number, with 0 as the second
                                // argument.
                                var val = ExtractFirstInt(change.NewValue, 0);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DefaultTOSValue", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("DefaultTTL", StringComparison.OrdinalIgnoreCase))
                            {
                                // "Default" and the fallback for text with no number are both 128, the Windows default.
                                var val = change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) ? 128 : ExtractFirstInt(change.NewValue, 128);
                                // Written under Tcpip Parameters as a DWORD.
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DefaultTTL", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("BufferMultiplier", StringComparison.OrdinalIgnoreCase))
                            {
                                // BufferMultiplier goes under the Afd service, with 512 as the
                                // second argument.
                                var val = ExtractFirstInt(change.NewValue, 512);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Afd\Parameters", "BufferMultiplier", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("DisableBandwidthThrottling", StringComparison.OrdinalIgnoreCase))
                            {
                                // The LanmanWorkstation values from here to MaxCollectionCount
                                // each write one parsed number to their own value; this one uses
                                // 0.
                                var val = ExtractFirstInt(change.NewValue, 0);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "DisableBandwidthThrottling", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("UtilizeNtCaching", StringComparison.OrdinalIgnoreCase))
                            {
                                // UtilizeNtCaching uses 1 as the second argument.
                                var val = ExtractFirstInt(change.NewValue, 1);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "UtilizeNtCaching", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("MaxCmds", StringComparison.OrdinalIgnoreCase))
                            {
                                // MaxCmds uses 50 as the second argument.
                                var val = ExtractFirstInt(change.NewValue, 50);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "MaxCmds", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("MaxThreads", StringComparison.OrdinalIgnoreCase))
                            {
                                // MaxThreads uses 17 as the second argument.
                                var val = ExtractFirstInt(change.NewValue, 17);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "MaxThreads", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("DormantFileLimit", StringComparison.OrdinalIgnoreCase))
                            {
                                // DormantFileLimit uses 45 as the second argument.
                                var val = ExtractFirstInt(change.NewValue, 45);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "DormantFileLimit", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("MaxCollectionCount", StringComparison.OrdinalIgnoreCase))
                            {
                                // MaxCollectionCount uses 16 as the second argument.
                                var val = ExtractFirstInt(change.NewValue, 16);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "MaxCollectionCount", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("MaxNonPagedMemoryUsage", StringComparison.OrdinalIgnoreCase))
                            {
                                // The LanmanServer memory values both use 0 as the second
                                // argument.
                                var val = ExtractFirstInt(change.NewValue, 0);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "MaxNonPagedMemoryUsage", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("MaxPagedMemoryUsage", StringComparison.OrdinalIgnoreCase))
                            {
                                // Same key as MaxNonPagedMemoryUsage, with a different value name.
                                var val = ExtractFirstInt(change.NewValue, 0);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "MaxPagedMemoryUsage", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("LanmanServerThreadPriority", StringComparison.OrdinalIgnoreCase))
                            {
                                // The staged key name differs from the registry value, which is
                                // "ThreadPriority".
                                var val = ExtractFirstInt(change.NewValue, 1);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "ThreadPriority", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("MaxFreeConnections", StringComparison.OrdinalIgnoreCase))
                            {
                                // MaxFreeConnections uses 4 as the second argument.
                                var val = ExtractFirstInt(change.NewValue, 4);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "MaxFreeConnections", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("LanmanServerUsers", StringComparison.OrdinalIgnoreCase))
                            {
                                // "Default" or "Unlimited" writes -1, the all-bits-set int, to
                                // "Users".
                                var val = change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("Unlimited", StringComparison.OrdinalIgnoreCase) ? -1 : ExtractFirstInt(change.NewValue, -1);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "Users", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("AutoDisconnect", StringComparison.OrdinalIgnoreCase))
                            {
                                // The registry value name is lowercase, "autodisconnect"; 15 is
                                // the second argument.
                                var val = ExtractFirstInt(change.NewValue, 15);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "autodisconnect", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("EnableOplocks", StringComparison.OrdinalIgnoreCase))
                            {
                                // Written as lowercase "enableoplocks"; 1 is the second argument.
                                var val = ExtractFirstInt(change.NewValue, 1);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "enableoplocks", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("EnableSoftCompat", StringComparison.OrdinalIgnoreCase))
                            {
                                // Written as lowercase "enablesoftcompat"; 1 is the second
                                // argument.
                                var val = ExtractFirstInt(change.NewValue, 1);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "enablesoftcompat", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("DisableAdapterDomainName", StringComparison.OrdinalIgnoreCase))
                            {
                                // DisableAdapterDomainName is written under Tcpip Parameters, with
                                // 0 as the second argument.
                                var val = ExtractFirstInt(change.NewValue, 0);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableAdapterDomainName", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("DedicatedRouter", StringComparison.OrdinalIgnoreCase))
                            {
                                // The NwlnkIpx, NwlnkNb, Netlogon, Netbt and Nbf branches below
                                // each write one parsed number to a fixed service key.
                                var val = ExtractFirstInt(change.NewValue, 0);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\NwlnkIpx\Parameters", "DedicatedRouter", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("NwlnkIpxWindowSize", StringComparison.OrdinalIgnoreCase))
                            {
                                // The staged key is NwlnkIpxWindowSize, but the value written is
                                // "WindowSize".
                                var val = ExtractFirstInt(change.NewValue, 1);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\NwlnkIpx\Parameters", "WindowSize", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("NwlnkNbAckWindow", StringComparison.OrdinalIgnoreCase))
                            {
                                // The value written is "AckWindow" under NwlnkNb.
                                var val = ExtractFirstInt(change.NewValue, 0);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\NwlnkNb\Parameters", "AckWindow", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("NetlogonPulse", StringComparison.OrdinalIgnoreCase))
                            {
                                // Netlogon "Pulse" uses 300 as the second argument.
                                var val = ExtractFirstInt(change.NewValue, 300);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Netlogon\Parameters", "Pulse", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("NetlogonPulseConcurrency", StringComparison.OrdinalIgnoreCase))
                            {
                                // "PulseConcurrency" uses 10.
                                var val = ExtractFirstInt(change.NewValue, 10);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Netlogon\Parameters", "PulseConcurrency", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("NetlogonPulseMaximum", StringComparison.OrdinalIgnoreCase))
                            {
                                // "PulseMaximum" uses 1.
                                var val = ExtractFirstInt(change.NewValue, 1);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Netlogon\Parameters", "PulseMaximum", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("BcastQueryTimeout", StringComparison.OrdinalIgnoreCase))
                            {
                                // Both Netbt broadcast values use 750 as the second argument.
                                var val = ExtractFirstInt(change.NewValue, 750);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Netbt\Parameters", "BcastQueryTimeout", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("BcastCheckDelay", StringComparison.OrdinalIgnoreCase))
                            {
                                // Same key and second argument as BcastQueryTimeout.
                                var val = ExtractFirstInt(change.NewValue, 750);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Netbt\Parameters", "BcastCheckDelay", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("NetbeuiInitPackets", StringComparison.OrdinalIgnoreCase))
                            {
                                // The Nbf values use the staged key minus its "Netbeui" prefix as
                                // the value name.
                                var val = ExtractFirstInt(change.NewValue, 2);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Nbf\Parameters", "InitPackets", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("NetbeuiAddrPacketTimeout", StringComparison.OrdinalIgnoreCase))
                            {
                                // "AddrPacketTimeout" uses 2.
                                var val = ExtractFirstInt(change.NewValue, 2);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Nbf\Parameters", "AddrPacketTimeout", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("NetbeuiDefaultBufferSize", StringComparison.OrdinalIgnoreCase))
                            {
                                // "DefaultBufferSize" uses 1.
                                var val = ExtractFirstInt(change.NewValue, 1);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Nbf\Parameters", "DefaultBufferSize", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("NetbeuiWindowSize", StringComparison.OrdinalIgnoreCase))
                            {
                                // "WindowSize" under Nbf uses 4, separate from the NwlnkIpx value
                                // of the same name.
                                var val = ExtractFirstInt(change.NewValue, 4);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Services\Nbf\Parameters", "WindowSize", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("NtfsDisable8dot3NameCreation", StringComparison.OrdinalIgnoreCase))
                            {
                                // This value is written under Control\FileSystem, with 0 as the
                                // second argument.
                                var val = ExtractFirstInt(change.NewValue, 0);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Control\FileSystem", "NtfsDisable8dot3NameCreation", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("Win32PrioritySeparation", StringComparison.OrdinalIgnoreCase))
                            {
                                // This value is written under PriorityControl, with 2 as the
                                // second argument.
                                var val = ExtractFirstInt(change.NewValue, 2);
                                var outcome = NetworkService.WriteRegistryDword(@"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", val);
                                changeSuccess = outcome.Success; changeMessage = outcome.Message;
                            }
                            else if (change.Key.Equals("ChecksumOffload", StringComparison.OrdinalIgnoreCase) || change.Key.Equals("LargeSendOffload", StringComparison.OrdinalIgnoreCase))
                            {
                                // When adapters are excluded, or the change names no adapters, a
                                // notice is added and continue skips the tally below. The change
                                // is neither audited nor counted, and it stays pending.
                                if (skipAdapters || change.AdapterIds.Length == 0) 
                                {
                                    errors.Add($"{change.DisplayName}: adapter scope excluded or empty; restage to include adapters.");
                                    continue;
                                }
                                // Resolve may still find no match, for example when the named
                                // adapters are gone. That throws, and the catch records the change
                                // as failed.
                                var targets = PendingScope.Resolve(change, adapters);
                                if (targets.Count == 0) {
                                    throw new InvalidOperationException("No adapter selected.");
                                }
                                foreach (var target in targets) 
                                {
                                    // The second argument is true only for LargeSendOffload, and
                                    // the third is true only for an exact "enabled". SetOffload
                                    // returns nothing that is checked here, so an exception is the
                                    // only way an adapter can fail this change.
                                    NetworkService.SetOffload(target.Id, change.Key.Equals("LargeSendOffload", StringComparison.OrdinalIgnoreCase), change.NewValue.Equals("enabled", StringComparison.OrdinalIgnoreCase));
                                }
                                // Success is set only after every target has been handled without
                                // an exception.
                                changeSuccess = true; 
                                changeMessage = "Selected adapter driver values verified. Restart Windows to activate.";
                            }
                            else
                            {
                                // Every key not matched above is treated as a per-adapter setting,
                                // and needs included adapters just like the offload keys.
                                if (skipAdapters || change.AdapterIds.Length == 0)
                                {
                                    errors.Add($"{change.DisplayName}: adapter scope excluded or empty; restage to include adapters.");
                                    continue;
                                }

                                // Each resolved adapter is handled separately, and its own result
                                // and message are collected.
                                var targets = PendingScope.Resolve(change, adapters);
                                var perAdapterMessage = new List<string>();
                                // Starting from targets.Count > 0 makes an empty target list a
                                // failure. In that case perAdapterMessage stays empty, and the
                                // change message becomes an empty string.
                                var allApplied = targets.Count > 0;

                                foreach (var adapter in targets)
                                {
                                    var adapterSuccess = false;
                                    var adapterMessage = "";
                                    // TCP settings for one adapter live under the Interfaces
                                    // subkey named by that adapter's Id.
                                    var subKey = $@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{adapter.Id}";

                                    // "Default" or "n/a" deletes the value on this adapter; any
                                    // other text writes the parsed number.
                                    if (change.Key.Equals("TCPNoDelay", StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("n/a", StringComparison.OrdinalIgnoreCase))
                                        {
                                            var outcome = NetworkService.DeleteRegistryValue(subKey, "TCPNoDelay");
                                            adapterSuccess = outcome.Success; adapterMessage = outcome.Message;
                                        }
                                        else
                                        {
                                            // 1 is the second argument for TCPNoDelay.
                                            var val = ExtractFirstInt(change.NewValue, 1);
                                            var outcome = NetworkService.WriteRegistryDword(subKey, "TCPNoDelay", val);
                                            adapterSuccess = outcome.Success; adapterMessage = outcome.Message;
                                        }
                                    }
                                    else if (change.Key.Equals("TcpAckFrequency", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // TcpAckFrequency uses the same delete-or-write rule as
                                        // TCPNoDelay.
                                        if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("n/a", StringComparison.OrdinalIgnoreCase))
                                        {
                                            var outcome = NetworkService.DeleteRegistryValue(subKey, "TcpAckFrequency");
                                            adapterSuccess = outcome.Success; adapterMessage = outcome.Message;
                                        }
                                        else
                                        {
                                            // 1 is the second argument for TcpAckFrequency.
                                            var val = ExtractFirstInt(change.NewValue, 1);
                                            var outcome = NetworkService.WriteRegistryDword(subKey, "TcpAckFrequency", val);
                                            adapterSuccess = outcome.Success; adapterMessage = outcome.Message;
                                        }
                                    }
                                    else if (change.Key.Equals("TcpDelAckTicks", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // TcpDelAckTicks also deletes on "Default" or "n/a".
                                        if (change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) || change.NewValue.Contains("n/a", StringComparison.OrdinalIgnoreCase))
                                        {
                                            var outcome = NetworkService.DeleteRegistryValue(subKey, "TcpDelAckTicks");
                                            adapterSuccess = outcome.Success; adapterMessage = outcome.Message;
                                        }
                                        else
                                        {
                                            // 0 is the second argument for TcpDelAckTicks.
                                            var val = ExtractFirstInt(change.NewValue, 0);
                                            var outcome = NetworkService.WriteRegistryDword(subKey, "TcpDelAckTicks", val);
                                            adapterSuccess = outcome.Success; adapterMessage = outcome.Message;
                                        }
                                    }
                                    else if (change.Key.Equals("MTU", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // MTU is not written to the interface subkey here;
                                        // SetAdapterMtu gets both the adapter Name and Id.
                                        // "Default" gives 1500, and 1500 is also the second
                                        // argument.
                                        var mtu = change.NewValue.Contains("Default", StringComparison.OrdinalIgnoreCase) ? 1500 : ExtractFirstInt(change.NewValue, 1500);
                                        var outcome = NetworkService.SetAdapterMtu(adapter.Name, adapter.Id, mtu);
                                        adapterSuccess = outcome.Success; adapterMessage = outcome.Message;
                                    }

                                    // A key that matches none of the branches above leaves
                                    // adapterSuccess false, so an unknown key fails on every
                                    // adapter.
                                    if (!adapterSuccess) allApplied = false;
                                    // Each adapter adds one "Name: message" entry, even when the
                                    // message is empty.
                                    perAdapterMessage.Add($"{adapter.Name}: {adapterMessage}");
                                }

                                // A single adapter failure fails the whole change. For example,
                                // with adapters A ok and B denied, the change fails with the
                                // message "A: ...; B: ...", and it stays pending, so all targets
                                // are retried next time.
                                changeSuccess = allApplied;
                                changeMessage = string.Join("; ", perAdapterMessage);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The exception text becomes the message. Execution then falls through
                            // to the same failure bookkeeping as a branch that returned Success
                            // false.
                            changeSuccess = false;
                            changeMessage = ex.Message;
                        }

                        // Only this path records the key for removal, so failed changes remain
                        // staged.
                        if (changeSuccess)
                        { 
                            appliedKeys.Add(change.Key);
                            applied++; 
                            // The audit line names the change, its new value and the message from
                            // its branch.
                            BackupService.LogAudit($"Applied: {change.DisplayName} ➔ {change.NewValue} ({changeMessage})");
                        }
                        else 
                        { 
                            // Failures go both to the errors list shown to the user and to the
                            // audit log; the skipped adapter cases above reach only the errors
                            // list.
                            errors.Add($"{change.DisplayName}: {changeMessage}"); 
                            BackupService.LogAudit($"Failed: {change.DisplayName} ({changeMessage})");
                        }
                    }

                    // These three values are returned to the UI thread as a tuple.
                    return (applied, errors, appliedKeys);
                });

                // The form is re-enabled as soon as the task returns, before the refresh; finally
                // sets it again in case something throws.
                Enabled = true;

                var applied = result.applied;
                var errors = result.errors;

                // Removal is done by Key on the UI thread, after the task has finished, so the
                // background loop never sees the collection change.
                foreach (var key in result.appliedKeys) pendingChanges.Remove(key);

                // The pending list view is rebuilt first, then every view is refreshed with the
                // values now stored.
                UpdatePendingListUi();
                // The refresh is awaited, so an exception here is caught by the outer catch after
                // the changes have already been applied.
                await RefreshAllDataAsync();

                // errors also holds the skipped adapter notices, so even one skip selects the
                // message with notices.
                if (errors.Count == 0)
                {
                    // The all-success message includes the snapshot Id, so the user knows which
                    // snapshot holds the earlier values.
                    PromptRebootReminder(
                        "Windows Connection Performance Suite — Optimization Saved",
                        $"✔ Successfully applied all {applied} network tweak(s)!\r\n💾 Recovery Snapshot ID: {snapshot.Id}");
                }
                else
                {
                    // Every error line is listed in full, one per line, after the applied count.
                    PromptRebootReminder(
                        "Windows Connection Performance Suite — Optimization Saved with Notices",
                        $"✔ Applied {applied} tweak(s) with {errors.Count} notice(s):\r\n\r\n{string.Join("\r\n", errors)}");
                }
            }
            catch (Exception ex)
            {
                // This catch handles failures outside the per-change try block, such as the
                // snapshot, the journal or the refresh.
                ShowError("Failed to apply settings", ex);
            }
            finally
            {
                Enabled = true;
                UseWaitCursor = false;
            }
        }
}
