/*
 * Runs a fixed sequence of named checks against one hidden MainForm, reaching its private fields
 * and handlers by reflection through the nested Driver and reading the results back from the
 * registry, PowerShell and log files. The checks share that form, its live pending-change
 * dictionary and the selected adapter, so they depend on their order. The Backups check restores
 * the snapshot the Apply check made. The invalid-input check expects the empty NameServer left by
 * the DNS check. Dialogs opened by a handler are answered by a timer that ticks inside their modal
 * loops while Driver waits for the handler's task.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace FennoRio.TcpTweaker;

/// <summary>
/// One check per job of the program, driven through MainForm's own handlers as a user starts
/// them, then the rules and error paths those jobs rest on. They write real system settings, so
/// they run only on the Windows host stand-in (stubs/winhost.sh sets WINHOST_STATE); dialogs are
/// answered the way a user would.
/// </summary>
internal static class JobTests
{
    /// <summary>
    /// Global TCP/IP parameter key; a per-adapter key is built from it by appending Interfaces and
    /// the adapter id.
    /// </summary>
    private const string TcpParameters = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
    /// <summary>
    /// Covers private and public members, static and instance, so reflection reaches MainForm's
    /// private fields and handlers as well as the protected Control methods.
    /// </summary>
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>
    /// test registers a named check with its body, and assert takes a condition and the message
    /// used when it is false.
    /// </summary>
    internal static void Run(Action<string, Action> test, Action<bool, string> assert)
    {
        string? state = Environment.GetEnvironmentVariable("WINHOST_STATE");
        // Without the state directory nothing runs, because the checks write system settings and
        // read logs from that directory.
        if (state is null)
        {
            Console.WriteLine("SKIP job checks: they change system settings and run only on the Windows host stand-in (stubs/winhost.sh).");
            return;
        }
        // Snapshots go to a fresh folder per run, named from the first 8 hex digits of a GUID in N
        // format, and the folder is cleared again at the end.
        BackupService.TestDirectory = Path.Combine(Environment.CurrentDirectory, "test-artifacts", "jobs-" + Guid.NewGuid().ToString("N")[..8]);
        // Manual placement far off-screen lets the form create its handles and run its handlers
        // without appearing. The null constructor argument is passed through unchanged.
        using var form = new MainForm(null) { StartPosition = FormStartPosition.Manual, Location = new Point(-20000, -20000), ShowInTaskbar = false };
        var ui = new Driver(form);
        // Showing the form starts its first inspection, which the first check waits for before
        // reading any control.
        form.Show();
        test("Start: menu, header, section menu, eleven tabs, execution card and status bar, filled by the first inspection", () =>
        {
            // Polls with the message loop pumping, then GetResult rethrows any exception the
            // inspection task ended with instead of leaving it unobserved.
            ui.Wait(() => form.InitialInspectionStarted && form.InitialInspection!.IsCompleted);
            form.InitialInspection!.GetAwaiter().GetResult();
            assert(form.MainMenuStrip?.Items.Count == 5 && ui.Get<GradientHeaderPanel>("headerPanel").Visible, "Menu or header missing");
            assert(ui.Get<TabControl>("mainTabs").TabPages.Count == 11 && ui.Get<HorizontalTabMenu>("mainSectionMenu").Controls.Count == 11, "Tabs or section menu incomplete");
            assert(ui.Get<ModernGroupCard>("executionControlCard").Visible && ui.Get<StatusStrip>("statusStrip").Items.Count >= 2, "Execution card or status bar missing");
            // The adapter id must parse as a GUID because it becomes the name of the per-adapter
            // registry key built below.
            assert(ui.Get<ComboBox>("adapterCombo").SelectedItem is NetworkAdapterInfo { IsActive: true } adapter && Guid.TryParse(adapter.Id, out _), "No active adapter selected");
            assert(ui.Get<Dictionary<string, ComboBox>>("tcpControlCombos")["AutoTuningLevel"].Text == "normal", "TCP settings not shown");
            assert(ui.Get<Dictionary<string, ComboBox>>("driverControlCombos")["*FlowControl"].Enabled, "Driver properties not read");
            assert(ui.Get<TextBox>("hostsEditorBox").Text.Contains("localhost") && ui.Get<bool?>("ipv6BindingState") == true && ui.Get<bool?>("wifiAutoconfig") == true, "Hosts, bindings or WLAN state not read");
        });

        test("Start: half a wheel notch from a touchpad scrolls the page under the pointer", () =>
        {
            // The form is moved on-screen for this check only, because the wheel filter is
            // expected to act on the page under the pointer.
            form.Location = Point.Empty;
            ui.Get<TabControl>("mainTabs").SelectedIndex = 1;
            var page = ui.Get<TabControl>("mainTabs").TabPages[1].Controls.OfType<SmoothScrollPanel>().Single();
            Application.DoEvents();
            // Centres the pointer on the scrollable page of the second tab so the filter finds
            // that page as its target.
            Cursor.Position = page.PointToScreen(new Point(page.ClientSize.Width / 2, page.ClientSize.Height / 2));
            // 0x020A is the Windows mouse-wheel message; the delta sits in the high word of
            // wParam. A delta of -60 is half of a standard 120-unit notch, and being negative it
            // scrolls down.
            var wheel = Message.Create(page.Handle, 0x020A, new IntPtr(-60 << 16), IntPtr.Zero);
            // PreFilterMessage returning true means the filter consumed the message.
            // AutoScrollPosition reports a page scrolled down as a negative Y.
            assert(ui.Get<MouseWheelMessageFilter>("mouseWheelFilter").PreFilterMessage(ref wheel) && page.AutoScrollPosition.Y < 0, "The page did not scroll");
            // Scroll position and form location are put back so later checks start from the same
            // layout.
            page.AutoScrollPosition = Point.Empty;
            form.Location = new Point(-20000, -20000);
        });
        // Read after the start checks because the first inspection fills selectedAdapter.
        NetworkAdapterInfo nic = ui.Get<NetworkAdapterInfo>("selectedAdapter");
        string nicKey = TcpParameters + @"\Interfaces\" + nic.Id;
        // This is MainForm's own dictionary, not a copy, so every later assert sees staging,
        // clearing and applying as they happen.
        var pending = ui.Get<Dictionary<string, PendingChange>>("pendingChanges");

        test("TCP Optimizer: speed slider, RWIN box, parameter combo, MTU box and choices stage changes", () =>
        {
            // Setting Value raises the slider's change handler, which is what stages the window
            // size.
            ui.Get<TrackBar>("speedSlider").Value = 3;
            assert(pending["TcpWindowSize"].NewValue == "262144", "Speed slider did not stage the suggested RWIN");
            ui.Call("ApplyRwinBytesText", "3000000");
            assert(pending["TcpWindowSize"].NewValue == "3000000" && ui.Get<TrackBar>("rwinSlider").Value == 8, "Typed RWIN not staged");
            ui.Select(ui.Get<Dictionary<string, ComboBox>>("tcpControlCombos")["CongestionProvider"], "bbr2");
            assert(pending["CongestionProvider"].NewValue == "bbr2", "Combo choice not staged");
            ui.Get<TextBox>("mtuBox").Text = "1480";
            // Typing into the box alone stages nothing; the MTU is staged only when this handler
            // runs.
            ui.Call("StageMtuText");
            assert(pending["MTU"].AdapterIds.SequenceEqual([nic.Id]), "MTU not staged for the selected adapter");
            ui.Get<RadioButton>("radioOptimal").Checked = true;
            assert(pending["EcnCapability"].NewValue == "enabled" && pending["NetbtPriority"].NewValue == "7", "Optimal choice staged nothing");
            ui.Clear();
            assert(pending.Count == 0, "Clear left changes staged");
        });

        // Four changes of different kinds are staged: a netsh global, a global registry value, a
        // per-adapter registry value and the adapter MTU. That is why the apply message must
        // report all 4.
        test("Apply: snapshot first, then each netsh, registry and adapter change is written and read back", () =>
        {
            ui.Clear();
            ui.Stage("AutoTuningLevel", "restricted");
            ui.Stage("DnsPriority", "6");
            ui.Stage("TcpAckFrequency", "1");
            ui.Get<TextBox>("mtuBox").Text = "1400";
            ui.Call("StageMtuText");
            var answers = ui.Run("ApplyPendingChangesAsync");
            assert(pending.Count == 0 && answers.Any(m => m.Contains("Successfully applied all 4")), "Apply did not finish: " + string.Join(" | ", answers));
            // Staging 1500 right after the 1400 was written checks that MTU staging still works
            // for the adapter; Clear then drops it unapplied.
            ui.Get<TextBox>("mtuBox").Text = "1500";
            ui.Call("StageMtuText");
            assert(pending.TryGetValue("MTU", out var mtu) && mtu.NewValue == "1500", "The adapter's former MTU was not staged");
            ui.Clear();
            assert(TcpInspection.Read()["autotuninglevel"] == "restricted", "netsh global not written");
            assert(Dword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "DnsPriority") == 6 && Dword(nicKey, "TcpAckFrequency") == 1, "Registry values not written");
            // The apply journals a pre-apply snapshot holding the values it replaced: Auto-Tuning
            // normal and DnsPriority 2000.
            var snapshot = BackupService.LoadAllBackups().Select(b => b.Snapshot).First(s => s.Label == "pre-apply");
            assert(snapshot.Recovery.Any(e => e.Kind == "tcp" && e.Value == "normal") && snapshot.Recovery.Any(e => e.Name == "DnsPriority" && e.Value == "2000"), "Originals not journaled");
        });

        test("Backups: restoring the pre-apply snapshot writes the originals back; the diff and audit log show it", () =>
        {
            ui.Call("RefreshBackupsList");
            var list = ui.Get<ListBox>("backupsListBox");
            // Picks the pre-apply snapshot made by the previous check, so this check fails if run
            // alone.
            list.SelectedItem = list.Items.Cast<BackupListItem>().First(b => b.Snapshot.Label == "pre-apply");
            ui.Call("CompareSelectedSnapshot");
            // The diff grid's fourth column holds the comparison state; at least one row must
            // differ from the live system.
            assert(ui.Get<DataGridView>("diffGrid").Rows.Cast<DataGridViewRow>().Any(r => r.Cells[3].Value as string == "Changed"), "Diff shows no change");
            ui.Run("RestoreSelectedBackupAsync");
            assert(TcpInspection.Read()["autotuninglevel"] == "normal" && Dword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "DnsPriority") == 2000, "Restore did not write the originals");
            // TcpAckFrequency did not exist before the apply, so restoring must delete it rather
            // than write some default.
            assert(Registry.LocalMachine.OpenSubKey(nicKey)!.GetValue("TcpAckFrequency") is null, "Value absent before apply was not removed");
            assert(ui.Get<TextBox>("auditLogTextBox").Text.Contains("Restored registry/DnsPriority"), "Audit log lacks the restore");
        });

        test("Advanced Settings: byte entry moves the slider, a catalog combo stages, hovering shows the inspector", () =>
        {
            ui.Get<TextBox>("advRwinBytesBox").Text = "16777216";
            // The byte box only stages through this handler; 16777216 is expected to land on
            // slider position 11.
            ui.Call("ApplyCustomAdvRwinByteInput");
            assert(ui.Get<TrackBar>("advRwinSlider").Value == 11 && pending["TcpWindowSize"].NewValue == "16777216", "RWIN entry not staged");
            ui.Select(ui.Get<Dictionary<string, ComboBox>>("advancedControlCombos")["NetbtPriority"], "7");
            assert(pending["NetbtPriority"].NewValue == "7", "Advanced combo not staged");
            var netbt = ui.Get<Dictionary<string, ComboBox>>("advancedControlCombos")["NetbtPriority"];
            // Selecting the custom entry opens CustomValueDialog, which Answer fills with 9 and
            // confirms.
            ui.Answer(() => ui.Select(netbt, "[✎ Enter Custom Value...]"), dialogValue: "9");
            assert(pending["NetbtPriority"].NewValue == "9", "Custom entry staged " + pending["NetbtPriority"].NewValue);
            ui.Answer(() => Driver.Click(Driver.FindButton(netbt.Parent!, "Custom...")), dialogValue: "11");
            assert(pending["NetbtPriority"].NewValue == "11" && netbt.Text == "11", "Custom value not shown: " + netbt.Text);
            // No dialogValue means the dialog is cancelled, leaving the combo on the custom entry.
            ui.Answer(() => ui.Select(netbt, "[✎ Enter Custom Value...]"));
            // Raises the protected OnKeyDown directly to press Enter on that combo; the staged
            // value must stay 11 from before.
            typeof(Control).GetMethod("OnKeyDown", Members)!.Invoke(netbt, [new KeyEventArgs(Keys.Enter)]);
            assert(pending["NetbtPriority"].NewValue == "11", "Enter after a cancelled dialog staged " + pending["NetbtPriority"].NewValue);
            // Hover handler invoked with the first item of the first left-hand group; the
            // inspector label must name its registry value.
            ui.Call("OnAdvancedItemHover", Catalog.AdvancedGroupsLeft[0].Items[0]);
            assert(ui.Get<Label>("advHelpLabel").Text.Contains("FEATURE_MAXCONNECTIONSPER1_0SERVER"), "Inspector text missing");
            ui.Clear();
        });

        test("BDP: bandwidth and latency give the product and stage Auto-Tuning and RWIN", () =>
        {
            // Worked example: 10 Gbps times 20 ms is 200,000,000 bits, or 25,000,000 bytes.
            // Divided by 1,048,576 that gives the 23.84 MB shown, and 25000000 is the RWIN staged
            // below.
            ui.Get<TextBox>("bdpSpeedBox").Text = "10";
            ui.Get<ComboBox>("bdpSpeedUnitCombo").SelectedItem = "Gbps";
            ui.Get<TextBox>("bdpLatencyBox").Text = "20";
            assert(ui.Get<Label>("bdpResultMbLabel").Text.StartsWith("BDP: 23.84 MB"), "Wrong BDP: " + ui.Get<Label>("bdpResultMbLabel").Text);
            ui.Call("StageAllBdpRecommendations");
            assert(pending["AutoTuningLevel"].NewValue == "experimental" && pending["TcpWindowSize"].NewValue == "25000000", "BDP recommendations not staged");
            ui.Clear();
        });

        test("Gaming & Latency: a row stages for the adapter and 'Stage All' stages the gaming preset", () =>
        {
            ui.Select(ui.Get<Dictionary<string, ComboBox>>("gamingControlCombos")["TCPNoDelay"], "optimal: 1");
            // A per-adapter row records the selected adapter's id, so the apply writes it under
            // that adapter's interface key.
            assert(pending["TCPNoDelay"].AdapterIds.SequenceEqual([nic.Id]), "Gaming row not staged for the adapter");
            var ack = ui.Get<Dictionary<string, ComboBox>>("gamingControlCombos")["TcpAckFrequency"];
            ui.Answer(() => Driver.Click(Driver.FindButton(ack.Parent!, "Custom...")), dialogValue: "3");
            assert(pending["TcpAckFrequency"].NewValue == "3" && ack.Text == "3", "Custom value not shown: " + ack.Text);
            ui.Call("ApplyPreset", "gaming");
            // Counts how many of the catalog's gaming preset keys are pending; more than 40 shows
            // the preset was staged and not just one row.
            assert(Catalog.Presets.Single(p => p.Id == "gaming").Settings.Keys.Count(pending.ContainsKey) > 40, "Gaming preset not staged");
            ui.Clear();
        });

        test("Presets: every menu preset id stages its catalog preset, the tab's button included", () =>
        {
            // Each menu preset must stage more than ten changes; pending is cleared between ids so
            // the counts stay separate.
            foreach (var id in new[] { "defaults", "broadband", "balanced", "optimal" })
            {
                ui.Call("ApplyPreset", id);
                assert(pending.Count > 10, "Preset staged nothing: " + id);
                ui.Clear();
            }
            // TTL 32 is written first so the defaults preset has something to undo.
            ui.Stage("DefaultTTL", "32");
            ui.Run("ApplyPendingChangesAsync");
            ui.Call("ApplyPreset", "defaults");
            var ttl = pending["DefaultTTL"].NewValue;
            ui.Clear();
            ui.Stage("DefaultTTL", ttl);
            ui.Run("ApplyPendingChangesAsync");
            // The registry holds the TTL as a DWORD, which reads back as a boxed int and so
            // matches the pattern 128.
            assert(Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters")!.GetValue("DefaultTTL") is 128, "Windows baseline did not restore TTL 128: " + ttl);
            // Clicks the stage-preset button on the fifth tab and collects the message box it
            // shows.
            var answers = ui.Answer(() => Driver.Click(Driver.FindButton(ui.Get<TabControl>("mainTabs").TabPages[4], "＋ Stage Preset")));
            assert(pending.Count > 10 && answers.Any(m => m.Contains("staged")), "Preset button staged nothing");
            ui.Clear();
        });

        test("DNS & Hosts: a preset applies to the adapter and reads back, DHCP resets it, hosts save and reload", () =>
        {
            // Index 1 is the first preset after the combo's first entry; the check expects the two
            // resolvers read back in that order.
            ui.Get<ComboBox>("dnsPresetCombo").SelectedIndex = 1;
            ui.Run("ApplySelectedDnsAsync");
            assert(PowerShell("(Get-DnsClientServerAddress -InterfaceIndex $a.ifIndex -AddressFamily IPv4).ServerAddresses -join ','", nic) == "8.8.8.8,8.8.4.4", "DNS not applied");
            assert(Registry.LocalMachine.OpenSubKey(nicKey)!.GetValue("NameServer") as string == "8.8.8.8,8.8.4.4", "NameServer not written");
            // Looks up the dhcp resolver by id instead of a fixed index.
            ui.Get<ComboBox>("dnsPresetCombo").SelectedIndex = Catalog.DnsResolvers.FindIndex(r => r.Id == "dhcp");
            var answers = ui.Run("ApplySelectedDnsAsync");
            // After the reset, the adapter's NameServer must be an empty string, not absent; a
            // later check relies on that.
            assert(answers.Any(m => m.StartsWith("DNS configuration verified.")) && Registry.LocalMachine.OpenSubKey(nicKey)!.GetValue("NameServer") as string == "", "DHCP DNS not restored: " + string.Join(" | ", answers));
            var editor = ui.Get<TextBox>("hostsEditorBox");
            editor.Text += "\r\n127.0.0.1 telemetry.example.com";
            ui.Run("SaveHostsContentAsync");
            assert(NetworkService.ReadHostsFile().Contains("telemetry.example.com"), "Hosts file not saved");
            // A reload right after saving must find no unsaved edits, so the editor text equals
            // the saved file.
            ui.Run("ReloadHostsContentAsync");
            assert(editor.Text.Contains("telemetry.example.com") && ui.Get<Label>("hostsStatusLabel").Text.Contains("no unsaved edits"), "Hosts not reloaded");
        });

        test("QoS & Drivers: a game policy applies and is removed; a driver property and power throttling are written", () =>
        {
            var list = ui.Get<ListBox>("qosActiveListBox");
            // Applies the second catalog QoS profile; the policy name in the list comes from that
            // profile.
            ui.Run("ApplyGameQosAsync", Catalog.QosProfiles[1]);
            assert(list.Items.Contains("FennoRio-cs2"), "QoS policy not listed");
            list.SelectedItem = "FennoRio-cs2";
            ui.Run("RemoveSelectedQosAsync");
            assert(!list.Items.Contains("FennoRio-cs2") && !NetworkService.GetActiveQosPolicies().Contains("FennoRio-cs2"), "QoS policy not removed");
            // The custom QoS dialog is answered with an executable name, from which the policy
            // name is built.
            ui.Run("ShowCustomQosDialogAsync", dialogValue: "game.exe");
            assert(list.Items.Contains("FennoRio-game.exe"), "Custom QoS policy not created");
            var combo = ui.Get<Dictionary<string, ComboBox>>("driverControlCombos")["*FlowControl"];
            // Choices are DriverChoice items, and the one whose Value is 0 is selected; that only
            // changes the combo until the apply handler writes it.
            combo.SelectedItem = combo.Items.Cast<DriverChoice>().First(c => c.Value == "0");
            ui.Run("ApplyDriverPropertiesAsync");
            string driver = NetworkService.FindDriverSubKey(nic.Id)!;
            assert(NetworkService.ReadDriverProperty(driver, "*FlowControl") == "0", "Driver property not written");
            ui.Run("DisableDriverPowerThrottlingAsync");
            assert(NetworkService.ReadDriverProperty(driver, "*EnergyEfficientEthernet") == "0" && NetworkService.ReadDriverProperty(driver, "EnableGreenEthernet") == "0", "Power saving not disabled");
            // After the power-throttling write, the driver rows must have been read again so the
            // combo shows the new value.
            assert((ui.Get<Dictionary<string, ComboBox>>("driverControlCombos")["*EnergyEfficientEthernet"].SelectedItem as DriverChoice)?.Value == "0", "Driver rows not refreshed");
        });

        test("Wi-Fi & IPv6: WLAN snapshot and crowding, autoconfiguration switch, protocol bindings and precedence", () =>
        {
            ui.Run("ReadWifiSnapshotAsync");
            var networks = NetworkService.ScanWifiNetworks().Networks;
            // The grid must list exactly the networks a fresh scan returns, and more than one, so
            // channel crowding can be grouped.
            assert(ui.Get<DataGridView>("wifiGrid").Rows.Count == networks.Count && networks.Count > 1, "WLAN snapshot empty");
            assert(WifiChannelAdvisor.AnalyzeCrowding(networks).Any(s => s.NetworkCount == 2), "Crowding not analysed");
            // Ticking the box starts an asynchronous switch; Answer waits until the form's cached
            // WLAN state turns false.
            ui.Answer(() => ui.Get<CheckBox>("wifiScanCheckBox").Checked = true, () => ui.Get<bool?>("wifiAutoconfig") == false);
            assert(VerifiedOperations.ReadWifi(nic.Id) == false, "WLAN autoconfiguration not switched off");
            ui.Run("ToggleAdapterIpv6Async");
            // The IPv6 binding is read back from the system and must also show as Disabled in the
            // label.
            assert(!VerifiedOperations.ReadIpv6(nic.Id) && ui.Get<Label>("ipv6StateLabel").Text.Contains("Disabled"), "IPv6 binding not toggled");
            ui.Run("SwitchToPureIpv6Async");
            assert(VerifiedOperations.ReadIpv6(nic.Id) && !VerifiedOperations.ReadIpv4(nic.Id), "Pure IPv6 not set");
            ui.Run("EnableDualStackAsync");
            assert(VerifiedOperations.ReadIpv6(nic.Id) && VerifiedOperations.ReadIpv4(nic.Id), "Dual stack not restored");
            ui.Run("SetPreferIpv4Async");
            // Prefer-IPv4 must show in both the system precedence read-back and the route label.
            assert(NetworkService.ReadIpv4Precedence() && ui.Get<Label>("routePrecedenceLabel").Text.Contains("0x20 Active"), "IPv4 precedence not set");
            ui.Run("SetPreferIpv6Async");
            assert(!NetworkService.ReadIpv4Precedence(), "IPv6 precedence not restored");
        });

        test("Tools: restore point, DNS flush, repair wizard, stack reset and the Direct LAN bridge with its revert", () =>
        {
            ui.Run("CreateRestorePointAsync");
            ui.Run("FlushDnsAsync");
            ui.Run("RunNetworkRepairWizardAsync");
            ui.Run("ResetNetworkStackAsync");
            // The restore point count is taken from the system after all four tools ran, so at
            // least three must exist.
            assert(int.Parse(PowerShell("@(Get-ComputerRestorePoint).Count", nic)) >= 3, "Restore points not created");
            // The netsh and ipconfig logs in the state directory show that the resets ran.
            assert(File.ReadAllText(Path.Combine(state, "netsh.log")).Contains("winsock reset") && File.Exists(Path.Combine(state, "ipconfig.log")), "Resets not run");
            // The dialog answer picks the bridge role. Peer then Host are applied in turn, and the
            // adapter must end up with DHCP off.
            ui.Run("SetupDirectLanBridgeAsync", dialogValue: "Peer");
            ui.Run("SetupDirectLanBridgeAsync", dialogValue: "Host");
            assert(PowerShell("(Get-NetIPInterface -InterfaceIndex $a.ifIndex -AddressFamily IPv4).Dhcp", nic) == "Disabled", "Bridge address not set");
            ui.Run("SetupDirectLanBridgeAsync", dialogValue: "Revert to DHCP");
            assert(PowerShell("(Get-NetIPInterface -InterfaceIndex $a.ifIndex -AddressFamily IPv4).Dhcp", nic) == "Enabled", "Bridge not reverted");
            // An executable script of that file name is placed in the working directory; when
            // launched it appends a line to opened.log, which proves the handler started it.
            File.WriteAllText("TCPOptimizer.exe", "#!/bin/sh\necho \"TCPOptimizer.exe launched\" >> \"$WINHOST_STATE/opened.log\"\n");
            Process.Start("chmod", "+x TCPOptimizer.exe").WaitForExit();
            // Any message box captured while waiting for the launch counts as an error.
            var errors = ui.Answer(() => ui.Call("LaunchExternalTcpOptimizer"), () => File.Exists(Path.Combine(state, "opened.log")));
            assert(errors.Count == 0 && File.ReadAllText(Path.Combine(state, "opened.log")).Contains("TCPOptimizer.exe launched"), "External optimizer not launched: " + string.Join(" | ", errors));
            File.Delete("TCPOptimizer.exe");
            string report = Path.Combine(state, "benchmark.txt");
            // The report path is typed into the save dialog; the file must name the adapter.
            ui.Answer(() => ui.Call("GenerateBenchmarkReport"), dialogValue: report);
            assert(File.Exists(report) && File.ReadAllText(report).Contains(nic.Name + " ("), "Benchmark report not exported");
        });

        test("Diagnostics: adapter grid, ping, MTU, IPv4/IPv6 duel, socket monitor, DNS benchmark and bufferbloat", () =>
        {
            // The adapter's row is found by name, with the gateway expected in the sixth column.
            assert(ui.Get<DataGridView>("adapterInfoGrid").Rows.Cast<DataGridViewRow>().Any(r => r.Cells[0].Value as string == nic.Name && r.Cells[5].Value as string == "192.168.77.1"), "Adapter grid empty or without its gateway");
            ui.Run("RunPingTestAsync");
            var ping = ui.Get<DataGridView>("pingGrid").Rows[0];
            assert(ping.Cells[1].Value as string == "1.1.1.1" && ping.Cells[5].Value as string == "0%", "Ping failed");
            ui.Run("DetectMtuAsync");
            assert(ui.Get<Label>("mtuResultLabel").Text == "Optimal MTU: 1500 bytes", "MTU not detected");
            ui.Run("RunDualStackDuelAsync");
            assert((ui.Get<DataGridView>("dualStackGrid").Rows[0].Cells[1].Value as string)!.EndsWith(" ms"), "Duel gave no IPv4 latency");
            ui.Call("RefreshSocketSnapshot");
            // The second summary row is expected to count listening sockets, and at least one must
            // exist.
            assert((int)ui.Get<DataGridView>("socketSummaryGrid").Rows[1].Cells[1].Value >= 1, "Socket monitor missed the listening server");
            var diagnostics = ui.Get<TabControl>("mainTabs").TabPages[8];
            var dnsButton = Driver.FindButton(diagnostics, "⏱ Benchmark DNS Resolvers");
            Driver.Click(dnsButton);
            // The button is clicked directly, so there is no task to await; the check takes the
            // button turning enabled again as the end of the run.
            ui.Wait(() => dnsButton.Enabled);
            // The results grid is the one on the Diagnostics tab whose first column header is
            // Resolver; all seven resolvers must be reachable.
            var dnsRows = Driver.Descendants(diagnostics).OfType<DataGridView>().Single(g => g.Columns[0].HeaderText == "Resolver").Rows.Cast<DataGridViewRow>();
            assert(dnsRows.Count() == 7 && dnsRows.All(r => r.Cells[3].Value as string == "Reachable"), "DNS benchmark failed");
            ui.Run("RunBufferbloatBenchmarkAsync");
            assert(ui.Get<Label>("bufferbloatGradeLabel").Text.StartsWith("Bufferbloat grade: A") && ui.Get<Label>("bufferbloatDetailLabel").Text.StartsWith("Idle "), "Bufferbloat not graded");
        });

        test("Speed Test: a Quick run measures the transfer, stages its tweaks, copies the report; Stop cancels a run", () =>
        {
            // Index 0 picks the first duration, which the check title calls Quick.
            ui.Get<ComboBox>("speedTestDurationCombo").SelectedIndex = 0;
            ui.Run("RunSpeedTestAsync");
            var report = ui.Get<SpeedTestReport>("lastSpeedTestReport");
            assert(report.DownloadMbps > 0 && report.UploadMbps > 0 && report.TotalBytesUploaded > 0 && report.LatencyMs > 0, "Speed test measured nothing");
            assert(ui.Get<Label>("speedTestGradeBadge").Text == report.QualityRating && ui.Get<FlowLayoutPanel>("speedTestAdvicePanel").Controls.Count > 0, "Result not shown");
            ui.Call("StageSpeedTestTweaks");
            assert(pending.ContainsKey("TcpWindowSize"), "Tweaks not staged");
            ui.Clear();
            var copied = ui.Answer(() => ui.Call("CopySpeedTestReportToClipboard"));
            assert(copied.Any(m => m.Contains("copied")), "Report not copied");
            // Called without Run so the task is not awaited; the check can then stop it mid-way.
            var run = (Task)ui.Call("RunSpeedTestAsync")!;
            // Waiting for some progress makes sure the run is under way before Stop is clicked.
            ui.Wait(() => ui.Get<ProgressBar>("speedTestProgressBar").Value > 0);
            Driver.Click(ui.Get<Button>("speedTestStopButton"));
            ui.Wait(() => run.IsCompleted);
            assert(ui.Get<Label>("speedTestStatusLabel").Text == "Speed test stopped.", "Stop did not cancel");
        });

        test("File and Help: quick snapshot, export and import, folders and links open, About", () =>
        {
            ui.Run("CreateManualSnapshotAsync");
            var snapshot = BackupService.LoadAllBackups().Select(b => b.Snapshot).First(s => s.Label == "manual");
            // The expected count is the number of distinct global registry locations, key plus
            // value name, lower-cased so case-only duplicates count once. Settings whose path
            // contains a colon are excluded.
            assert(snapshot.Recovery.Count(e => e.Kind == "registry") == Catalog.GlobalSettings.Where(d => !d.RegistryPath.Contains(':')).Select(d => (d.RegistryPath + "\\" + d.ValueName).ToLowerInvariant()).Distinct().Count(), "Snapshot incomplete");
            string file = Path.Combine(state, "exported.json");
            var list = ui.Get<ListBox>("backupsListBox");
            list.SelectedItem = list.Items.Cast<BackupListItem>().First(b => b.Snapshot.Id == snapshot.Id);
            // Exports the snapshot just made, selected by id, to a file typed into the save
            // dialog.
            ui.Run("ExportBackupAsync", dialogValue: file);
            // Importing that same file must report the same number of recoverable values, so the
            // round trip loses none.
            var imported = ui.Answer(() => ui.Call("ImportBackup"), dialogValue: file);
            assert(imported.Any(m => m.Contains($"with {snapshot.Recovery.Count} recoverable values")), "Export/import lost values");
            ui.Call("OpenDirectory", BackupService.BackupDirectory);
            ui.Call("OpenUrl", "https://fennorio.example/");
            // Both open requests are handled asynchronously, so the check polls opened.log until
            // the folder and the URL both appear.
            ui.Wait(() => File.ReadAllText(Path.Combine(state, "opened.log")) is var opened && opened.Contains(BackupService.BackupDirectory) && opened.Contains("https://fennorio.example/"));
            assert(ui.Answer(() => ui.Call("ShowAbout")).Any(m => m.Contains("Version 3.2.0")), "About missing");
        });

        test("Adapter exclusion keeps adapter changes unwritten and pending while global ones apply", () =>
        {
            // With adapters excluded, the per-adapter TcpDelAckTicks must stay pending and
            // unwritten while the global LocalPriority applies and leaves pending.
            ui.Get<CheckBox>("dontModifyAdaptersCheck").Checked = true;
            ui.Stage("TcpDelAckTicks", "0");
            ui.Stage("LocalPriority", "4");
            var answers = ui.Run("ApplyPendingChangesAsync");
            // Unticked again straight away so later checks write adapter values normally.
            ui.Get<CheckBox>("dontModifyAdaptersCheck").Checked = false;
            assert(pending.ContainsKey("TcpDelAckTicks") && !pending.ContainsKey("LocalPriority"), "Scope not honoured");
            assert(Registry.LocalMachine.OpenSubKey(nicKey)!.GetValue("TcpDelAckTicks") is null && answers.Any(m => m.Contains("adapter scope excluded")), "Excluded adapter written");
            ui.Clear();
        });

        test("A value the stack rejects fails its change, which stays pending with the reason", () =>
        {
            // netsh rejects this value, so the change must fail, stay pending and report the
            // command failure.
            ui.Stage("InitialRto", "5");
            var answers = ui.Run("ApplyPendingChangesAsync");
            assert(pending.ContainsKey("InitialRto") && answers.Any(m => m.Contains("Command failed")), "Rejected netsh value reported as applied");
            ui.Clear();
        });

        test("Invalid input is refused before anything changes", () =>
        {
            // A malformed primary address and an empty primary with a valid secondary must both be
            // refused.
            assert(!NetworkService.SetAdapterDns(nic.Name, "999.1.1.1", "").Success && !NetworkService.SetAdapterDns(nic.Name, "", "1.1.1.1").Success, "Bad DNS accepted");
            // The NameServer is still the empty string left by the DHCP reset in the DNS check.
            assert(Registry.LocalMachine.OpenSubKey(nicKey)!.GetValue("NameServer") as string == "", "Refused DNS changed the adapter");
            // An MTU of 100 is out of range and must never reach pending.
            ui.Get<TextBox>("mtuBox").Text = "100";
            ui.Call("StageMtuText");
            assert(!pending.ContainsKey("MTU"), "Out-of-range MTU staged");
            // Writing a driver value the driver does not offer is expected to throw.
            SelfTests.Throws(() => NetworkService.WriteDriverProperty(NetworkService.FindDriverSubKey(nic.Id)!, "*FlowControl", "9"));
        });

        test("A policy changed outside the program is not removed", () =>
        {
            // Creates a policy under the program's name prefix but with settings set outside the
            // program, so removal must detect the mismatch.
            PowerShell("New-NetQosPolicy -PolicyStore localhost -Name 'FennoRio-valorant' -AppPathNameMatchCondition 'VALORANT-Win64-Shipping.exe' -DSCPAction 10 | Out-Null", nic);
            var (ok, message) = NetworkService.RemoveGameQosPolicy("FennoRio-valorant");
            assert(!ok && message.Contains("differs") && NetworkService.GetActiveQosPolicies().Contains("FennoRio-valorant"), "Foreign policy removed");
            // Removes the foreign policy afterwards so it does not affect later runs.
            PowerShell("Remove-NetQosPolicy -PolicyStore localhost -Name 'FennoRio-valorant' -Confirm:$false", nic);
        });

        test("Hosts reload keeps unsaved edits unless the user discards them", () =>
        {
            var editor = ui.Get<TextBox>("hostsEditorBox");
            editor.Text += "\r\n# draft";
            // Answering No to the discard question must keep the draft line in the editor.
            ui.Run("ReloadHostsContentAsync", answer: DialogResult.No);
            assert(editor.Text.EndsWith("# draft"), "Reload discarded edits without asking");
            // The default Yes answer discards the draft and reloads the saved file.
            ui.Run("ReloadHostsContentAsync");
            assert(!editor.Text.Contains("# draft"), "Reload kept discarded edits");
        });

        test("A speed test whose server moves no data fails instead of reporting figures", () =>
        {
            // CreateSubKey opens the existing settings key; the server URL is swapped for one that
            // moves no data and restored in finally even when the check fails.
            using var settings = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\FennoRio\TcpTweaker");
            string original = (string)settings.GetValue("SpeedTestServerUrl")!;
            settings.SetValue("SpeedTestServerUrl", "http://127.0.0.1:9/");
            // Task.Run starts the async test off the UI thread, so blocking on GetResult here does
            // not wait on a UI context that is itself blocked.
            try { SelfTests.Throws(() => Task.Run(() => SpeedTester.RunSpeedTestAsync(new SpeedTestOptions(Duration: SpeedTestDuration.Quick), null, CancellationToken.None)).GetAwaiter().GetResult()); }
            finally { settings.SetValue("SpeedTestServerUrl", original); }
        });

        // Closing the form ends its handlers before the backup folder override is cleared.
        form.Close();
        BackupService.TestDirectory = null;
    }

    /// <summary>
    /// A DWORD value reads back from the registry as a boxed int. The cast throws when the key or
    /// value is missing, which fails the check.
    /// </summary>
    private static int Dword(string key, string name) => (int)Registry.LocalMachine.OpenSubKey(key)!.GetValue(name)!;

    /// <summary>
    /// The snippets passed in use $a; AdapterScript's text for the adapter id is put in front of
    /// each snippet so that $a is set before it runs.
    /// </summary>
    private static string PowerShell(string script, NetworkAdapterInfo nic) => CommandRunner.PowerShell(RecoveryService.AdapterScript(nic.Id) + script);

    /// <summary>Reaches MainForm's members and answers the dialogs its handlers open.</summary>
    private sealed class Driver(MainForm form)
    {
        /// <summary>
        /// Looks for a field first and falls back to a property of the same name, so the same call
        /// reads either kind of member.
        /// </summary>
        public T Get<T>(string field) => (T)(typeof(MainForm).GetField(field, Members)?.GetValue(form) ?? typeof(MainForm).GetProperty(field, Members)!.GetValue(form))!;

        /// <summary>
        /// Invokes any MainForm method by name; for async handlers the returned object is the Task,
        /// which Run waits on.
        /// </summary>
        public object? Call(string method, params object?[] args) => typeof(MainForm).GetMethod(method, Members)!.Invoke(form, args);

        /// <summary>
        /// Stages through the same method the form's own controls use, with Test as the third
        /// argument.
        /// </summary>
        public void Stage(string key, string value) => Call("StageSingleSetting", key, value, "Test");

        /// <summary>
        /// Clearing goes through the button's click handler, just as a user would clear.
        /// </summary>
        public void Clear() => Click(Get<Button>("clearPendingButton"));

        /// <summary>Clicks a button even when its tab page is not the one shown.</summary>
        public static void Click(Button button) => typeof(Control).GetMethod("OnClick", Members)!.Invoke(button, [EventArgs.Empty]);

        /// <summary>
        /// Matches items by their display text. A missing item gives index -1, which leaves nothing
        /// selected instead of throwing.
        /// </summary>
        public void Select(ComboBox combo, string item) => combo.SelectedIndex = combo.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == item);

        /// <summary>
        /// Returns the first button in depth-first order whose text matches exactly.
        /// </summary>
        public static Button FindButton(Control root, string text) => Descendants(root).OfType<Button>().First(b => b.Text == text);

        /// <summary>Runs a handler to completion, answering each message box (Yes/OK unless told) and custom-value dialog (cancelled when no value is given).</summary>
        public List<string> Run(string method, object? argument = null, DialogResult answer = DialogResult.Yes, string? dialogValue = null)
        {
            // Assigned inside the start action, so done can check the same task the handler
            // returned.
            Task task = null!;
            // A missing argument becomes an empty argument array, so handlers without parameters
            // can be invoked.
            var messages = Answer(() => task = (Task)Call(method, argument is null ? [] : [argument])!, () => task.IsCompleted, answer, dialogValue);
            // Rethrows a handler's exception so the check fails with it.
            task.GetAwaiter().GetResult();
            return messages;
        }

        public List<string> Answer(Action start, Func<bool>? done = null, DialogResult answer = DialogResult.Yes, string? dialogValue = null)
        {
            var messages = new List<string>();
            // A Forms timer ticks on the UI thread, including inside a dialog's modal loop, so it
            // can answer a dialog the start action is blocked on.
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                // Copied to an array first, because setting DialogResult closes the dialog and
                // changes OpenForms during the loop.
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f != form).ToArray())
                {
                    if (dialog is CustomValueDialog custom)
                    {
                        Descendants(custom).OfType<TextBox>().First().Text = dialogValue ?? "";
                        // No value means Cancel, so a check can cancel the dialog by leaving
                        // dialogValue out.
                        custom.DialogResult = dialogValue is null ? DialogResult.Cancel : DialogResult.OK;
                        continue;
                    }
                    if (Descendants(dialog).OfType<Button>().FirstOrDefault(b => b.Text is "Save" or "Open") is { } openSave)
                    {
                        // Mono's file dialog: the file name is typed, then Save or Open clicked.
                        Descendants(dialog).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = dialogValue ?? "";
                        openSave.PerformClick();
                        continue;
                    }
                    // Reads the message box text from its private field when present, otherwise
                    // the window title; the texts are collected in the order the boxes appear.
                    messages.Add(dialog.GetType().GetField("msgbox_text", Members)?.GetValue(dialog) as string ?? dialog.Text);
                    bool yesNo = Descendants(dialog).OfType<Button>().Any(b => b.Text == "Yes");
                    // Only a box with a Yes button gets the chosen answer; any other box is
                    // confirmed with OK.
                    dialog.DialogResult = yesNo ? answer : DialogResult.OK;
                }
            };
            timer.Start();
            start();
            // Without a done condition, the action's own return ends the wait, which suits actions
            // that block on their dialog.
            if (done is not null) Wait(done);
            // One more pass of the message loop lets a dialog's closing finish before the timer is
            // disposed.
            Application.DoEvents();
            return messages;
        }

        public void Wait(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            // Pumps the message loop between checks so the form's async continuations and the
            // dialog timer can run on this thread.
            while (!done())
            {
                Application.DoEvents();
                Thread.Sleep(10);
                // Three minutes is the limit for any wait; past it the check fails with a timeout.
                if (clock.Elapsed > TimeSpan.FromMinutes(3)) throw new TimeoutException("The operation did not finish.");
            }
        }

        /// <summary>
        /// Walks the whole control tree depth-first, each parent before its children, so nested
        /// panels and cards are searched too.
        /// </summary>
        public static IEnumerable<Control> Descendants(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
    }
}
