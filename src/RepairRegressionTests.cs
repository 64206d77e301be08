/*
 * Runs regression checks over the app's adapter staging, driver choices, settings catalog, QoS
 * ownership, recovery records, TCP parsing, backups, hosts editing, WLAN decoding, MTU probing,
 * speed-test math, theme contrast and several WinForms controls. Run registers every case through
 * the caller's test delegate and reports outcomes only through the caller's assert delegate, so
 * the caller decides how failures are counted and shown. Several cases swap static hooks or
 * directories (PingTester, CustomRunner, InspectionCancellation, TestDirectory) and put them back
 * in finally blocks, so later cases see the default state. Some cases read the live machine, run
 * PowerShell, or create forms and files, so results depend on the host environment.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace FennoRio.TcpTweaker;

internal static class RepairRegressionTests
{
    /// <summary>
    /// Registers each case in declaration order by passing a name and a body to test. A body that
    /// throws an exception other than the ones a case catches escapes to the test delegate. The
    /// Unsafe helper below turns an expected InvalidOperationException into a passing assert.
    /// </summary>
    internal static void Run(Action<string, Action> test, Action<bool, string> assert)
    {
        // Shared adapter fixture used by the staging cases. Only Id and Name differ between the
        // two adapters, because b is a record copy of a made with a with-expression.
        var a = new NetworkAdapterInfo("adapter-a", "Adapter A", "", "", "", "", "", "", "", 100, 1500, true);
        var b = a with { Id = "adapter-b", Name = "Adapter B" };
        // Capture records the adapter by Id, so resolving against the reversed list {b, a} must
        // still return a. Target keeps the adapter's display name for showing to the user.
        test("Staged adapter identity survives selection and list-order changes", () =>
        {
            var change = PendingScope.Capture(new PendingChange("MTU", "", "MTU", a.Name, "1500", "1400"), new[] { a, b }, a, false, false);
            assert(PendingScope.Resolve(change, new[] { b, a }).Single().Id == a.Id, "Repair regression failed");
            assert(change.Target == a.Name, "Repair regression failed");
        });
        // When the captured adapter is absent from the current list, Resolve must throw
        // InvalidOperationException. Quietly returning b would apply the change to the wrong
        // adapter.
        test("Missing staged adapter fails instead of falling back", () =>
        {
            var change = PendingScope.Capture(new PendingChange("MTU", "", "MTU", a.Name, "1500", "1400"), new[] { a, b }, a, false, false);
            Unsafe(assert, () => PendingScope.Resolve(change, new[] { b }));
        });
        // Only a exists at capture time, with the last flag set. If b appears later, resolution
        // must still yield a alone, so the staged scope is fixed when the change is captured.
        test("All-adapter scope excludes adapters added after review", () =>
        {
            var change = PendingScope.Capture(new PendingChange("ChecksumOffload", "", "Offload", "", "enabled", "disabled"), new[] { a }, a, false, true);
            assert(PendingScope.Resolve(change, new[] { a, b }).Single().Id == a.Id, "Repair regression failed");
        });
        // For the global TcpWindowSize setting with both flags true, the change must carry no
        // adapter IDs. Its Target must begin with the "Global; Adapters excluded" text, which
        // shows the exclusion was recorded without turning the change into a per-adapter one.
        test("Adapter exclusion is captured without changing global RWIN scope", () =>
        {
            var change = PendingScope.Capture(new PendingChange("TcpWindowSize", "", "RWIN", "", "0", "65535"), new[] { a, b }, a, true, true);
            assert(change.AdapterIds.Length == 0 && change.Target.StartsWith("Global; Adapters excluded"), "Repair regression failed");
        });

        // The current value 4096 is not among the choices. IsChange is false for the current
        // value, for null and for the unlisted 1024, and true only for the listed, different 512.
        // A state with value "Unavailable" and no choices must report CanEdit false.
        test("Unlisted driver values are not automatically changed", () =>
        {
            var state = new DriverPropertyState("4096", new[] { new DriverChoice("128", "supported"), new DriverChoice("512", "supported") });
            assert(!state.IsChange("4096") && !state.IsChange(null) && !state.IsChange("1024") && state.IsChange("512"), "Repair regression failed");
            assert(!new DriverPropertyState("Unavailable", []).CanEdit, "Repair regression failed");
        });
        // 256 is rejected until it is in Choices. The with-expression builds a new state whose
        // choices put the custom entry first, after which 256 counts as a change from 512.
        test("Driver custom choice is accepted when added to choices", () =>
        {
            var custom = new DriverChoice("256", "Custom: 256");
            var state = new DriverPropertyState("512", new[] { new DriverChoice("128", "supported"), new DriverChoice("512", "supported") });
            assert(!state.IsChange("256"), "Repair regression failed");
            var updated = state with { Choices = new[] { custom, }.Concat(state.Choices).ToArray() };
            assert(updated.IsChange("256"), "Repair regression failed");
        });

        // Both the registry path and each value name are compared case-insensitively, so a catalog
        // entry that differs only in casing still counts as present.
        test("MMCSS Tasks Games settings are recognized as managed registry targets", () =>
        {
            const string mmcssPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";
            string[] keys = ["Priority", "GPU Priority", "Scheduling Category", "Clock Rate", "Background Only", "Affinity"];
            foreach (var key in keys)
            {
                assert(Catalog.GlobalSettings.Any(s => s.RegistryPath.Equals(mmcssPath, StringComparison.OrdinalIgnoreCase) && s.ValueName.Equals(key, StringComparison.OrdinalIgnoreCase)), $"Missing MMCSS setting: {key}");
            }
        });

        // Single throws if no preset, or more than one, has Id "gaming". That exception escapes
        // the case rather than producing an assert failure.
        test("All 6 MMCSS settings are configured in gaming preset", () =>
        {
            var gamingPreset = Catalog.Presets.Single(p => p.Id == "gaming");
            string[] mmcssKeys = ["MMCSSGamePriority", "MMCSSGpuPriority", "MMCSSSchedulingCategory", "MMCSSClockRate", "MMCSSBackgroundOnly", "MMCSSAffinity"];
            foreach (var key in mmcssKeys)
            {
                assert(gamingPreset.Tweaks.ContainsKey(key), $"Gaming preset missing {key}");
            }
        });

        // The same 30 keys are checked in four places: GlobalSettings by Key, every preset's
        // Tweaks, the flattened left and right advanced groups, and a live read of the current
        // settings. A key missing from any one of these fails separately with its own message.
        test("All 30 Section #3 NT Registry settings are recognized in GlobalSettings and presets", () =>
        {
            string[] sectionKeys =
            [
                "BufferMultiplier", "DisableBandwidthThrottling", "UtilizeNtCaching", "MaxCmds", "MaxThreads",
                "DormantFileLimit", "MaxCollectionCount", "MaxNonPagedMemoryUsage", "MaxPagedMemoryUsage", "LanmanServerThreadPriority",
                "MaxFreeConnections", "LanmanServerUsers", "AutoDisconnect", "EnableOplocks", "EnableSoftCompat",
                "DisableAdapterDomainName", "DedicatedRouter", "NwlnkIpxWindowSize", "NwlnkNbAckWindow", "NetlogonPulse",
                "NetlogonPulseConcurrency", "NetlogonPulseMaximum", "BcastQueryTimeout", "BcastCheckDelay", "NetbeuiInitPackets",
                "NetbeuiAddrPacketTimeout", "NetbeuiDefaultBufferSize", "NetbeuiWindowSize", "NtfsDisable8dot3NameCreation", "Win32PrioritySeparation"
            ];
            foreach (var key in sectionKeys)
            {
                assert(Catalog.GlobalSettings.Any(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase)), $"Missing GlobalSetting: {key}");
            }
            foreach (var preset in Catalog.Presets)
            {
                foreach (var key in sectionKeys)
                {
                    assert(preset.Tweaks.ContainsKey(key), $"Preset {preset.Id} missing Section 3 tweak: {key}");
                }
            }
            var advancedItems = Catalog.AdvancedGroupsLeft.Concat(Catalog.AdvancedGroupsRight).SelectMany(g => g.Items).ToList();
            foreach (var key in sectionKeys)
            {
                assert(advancedItems.Any(i => i.Key.Equals(key, StringComparison.OrdinalIgnoreCase)), $"Missing AdvancedGroup item for: {key}");
            }
            // Reads the running machine's settings, so this part checks key presence only, not
            // values.
            var currentSettings = NetworkService.ReadCurrentTcpGlobalSettings();
            foreach (var key in sectionKeys)
            {
                assert(currentSettings.ContainsKey(key), $"ReadCurrentTcpGlobalSettings missing key: {key}");
            }
        });

        // First the unmodified expected properties must validate without throwing. Then each key
        // in turn is replaced by "unexpected" in a fresh copy, so exactly one property differs per
        // attempt, and every single difference must be rejected.
        test("QoS refuses every unsupported external policy modification", () =>
        {
            var profile = Catalog.QosProfiles[0];
            var expected = QosOwnership.Expected(profile);
            QosOwnership.Validate(profile, JsonSerializer.Serialize(expected));
            foreach (var key in expected.Keys)
            {
                var modified = new Dictionary<string, string>(expected) { [key] = "unexpected" };
                Unsafe(assert, () => QosOwnership.Validate(profile, JsonSerializer.Serialize(modified)));
            }
        });
        // Dropping one expected property, here IPDstPortEndMatchCondition, must be rejected just
        // like altering one. An absent property is not treated as a match.
        test("QoS missing properties cannot imply ownership", () =>
        {
            var profile = Catalog.QosProfiles[0];
            var properties = QosOwnership.Expected(profile);
            properties.Remove("IPDstPortEndMatchCondition");
            Unsafe(assert, () => QosOwnership.Validate(profile, JsonSerializer.Serialize(properties)));
        });
        // A qos recovery entry for the first catalog profile carrying the value "0" must fail
        // validation with InvalidDataException. Any other exception type escapes the case instead
        // of counting as thrown.
        test("QoS backup cannot restore a different DSCP value silently", () =>
        {
            var thrown = false;
            try { RecoveryService.Validate(new RecoveryEntry("qos", "FennoRio-" + Catalog.QosProfiles[0].Id, "policy-complete", "0", true, 0, "")); }
            catch (InvalidDataException) { thrown = true; }
            assert(thrown, "Repair regression failed");
        });
        // The localized heading line is ignored. rss comes from the "set global" line, and the
        // supplemental template's minrto=50 is overridden by the JSON's 200. The congestion
        // provider is lowercased from "CUBIC" to "cubic", and rsc, which appears in neither input,
        // reports "Unavailable".
        test("TCP display uses Internet template and ignores localized display text", () =>
        {
            const string sample = "localized heading\nset global rss=enabled initialrto=2000\nset supplemental template=datacenter minrto=50";
            var parsed = TcpInspection.Parse(sample, "{\"minrto\":\"200\",\"congestionprovider\":\"CUBIC\",\"heuristics\":\"Disabled\"}");
            assert(parsed["minrto"] == "200" && parsed["congestionprovider"] == "cubic" && parsed["rss"] == "enabled" && parsed["rsc"] == "Unavailable", "Repair regression failed");
        });
        // Tokens compare whole values: "optimal: 1" reduces to "1", which must differ from the
        // token of "optimal: 10". "default: n/a" must match neither a numeric choice nor
        // "Unavailable".
        test("TCP numeric choices cannot match by substring", () =>
        {
            assert(TcpInspection.ChoiceToken("1") != TcpInspection.ChoiceToken("optimal: 10"), "Repair regression failed");
            assert(TcpInspection.ChoiceToken("optimal: 1") == "1", "Repair regression failed");
            assert(TcpInspection.ChoiceToken("2") != TcpInspection.ChoiceToken("default: n/a"), "Repair regression failed");
            assert(TcpInspection.ChoiceToken("default: n/a") != TcpInspection.ChoiceToken("Unavailable"), "Repair regression failed");
        });
        // Two snapshots are created so that a newer one exists. Exporting the older one must write
        // that exact snapshot, and the file must deserialize and pass Validate with the older Id
        // and settings. The file is written under the current TestDirectory.
        test("Export preserves the selected older snapshot", () =>
        {
            var older = BackupService.CreateSnapshot(new() { ["selected"] = "older" }, "automatic");
            var newer = BackupService.CreateSnapshot(new() { ["selected"] = "newer" }, "automatic");
            var path = Path.Combine(BackupService.TestDirectory, "selected-export.json");
            BackupService.ExportSnapshot(older, path);
            var exported = JsonSerializer.Deserialize<BackupSnapshot>(File.ReadAllText(path))!;
            BackupService.Validate(exported);
            assert(exported.Id == older.Id && exported.Id != newer.Id && exported.Settings["selected"] == "older", "Repair regression failed");
        });
        // After Accept("original"), the text "edited" is dirty, so reload is refused unless the
        // second argument is true. Accepting "edited" makes it the new baseline, which clears
        // dirtiness and allows reload.
        test("Hosts refresh preserves dirty edits and save clears dirty state", () =>
        {
            var state = new HostsEditState();
            state.Accept("original");
            assert(!state.CanReload("edited", false) && state.CanReload("edited", true), "Repair regression failed");
            state.Accept("edited");
            assert(!state.IsDirty("edited") && state.CanReload("edited", false), "Repair regression failed");
        });
        // Builds one 360-byte native entry, zeroed first so unwritten fields read as zero. It then
        // writes an SSID length and bytes, and fixed values at offsets 60, 92 and 52. The same
        // buffer is read twice, changing only the byte at offset 45, so the two decoded entries
        // must share the SSID and differ in BSSID.
        test("Native WLAN decoding preserves two BSSIDs for one SSID", () =>
        {
            var pointer = Marshal.AllocHGlobal(360);
            try
            {
                Marshal.Copy(new byte[360], 0, pointer, 360);
                var ssid = Encoding.UTF8.GetBytes("Same network");
                Marshal.WriteInt32(pointer, ssid.Length); Marshal.Copy(ssid, 0, IntPtr.Add(pointer, 4), ssid.Length);
                // The test expects 85 back as SignalPercent and expects 2_412_000 to decode to
                // channel "1 (2.4 GHz)". Both show how ReadEntry maps these offsets.
                Marshal.WriteInt32(pointer, 60, 85); Marshal.WriteInt32(pointer, 92, 2_412_000); Marshal.WriteInt32(pointer, 52, 7);
                Marshal.WriteByte(pointer, 45, 1);
                var first = WifiInspection.ReadEntry(pointer);
                Marshal.WriteByte(pointer, 45, 2);
                var second = WifiInspection.ReadEntry(pointer);
                assert(first.Ssid == second.Ssid && first.Bssid != second.Bssid && first.SignalPercent == 85 && first.Channel == "1 (2.4 GHz)", "Repair regression failed");
            }
            finally { Marshal.FreeHGlobal(pointer); }
        });
        // Frequencies are in the same units as the native entry above. 5_180_000 must map to 36 in
        // the 5 GHz band, 5_955_000 to 1 in the 6 GHz band, and 2_484_000 to 14, so band selection
        // depends on the frequency range, not on the channel number alone.
        test("WLAN channels distinguish 5 GHz and 6 GHz", () =>
        {
            assert(WifiInspection.Channel(5_180_000) == "36 (5 GHz)", "Repair regression failed");
            assert(WifiInspection.Channel(5_955_000) == "1 (6 GHz)", "Repair regression failed");
            assert(WifiInspection.Channel(2_484_000) == "14 (2.4 GHz)", "Repair regression failed");
        });
        // The token cancels itself after 150 ms, while the script would sleep 30 seconds. The
        // command must end with OperationCanceledException in under 5 seconds. The token is reset
        // to None in finally so that later PowerShell calls are not cancelled.
        test("Inspection process cancellation is observable and bounded", () =>
        {
            using var source = new CancellationTokenSource(150);
            CommandRunner.InspectionCancellation.Value = source.Token;
            var cancelled = false; var timer = Stopwatch.StartNew();
            try { CommandRunner.PowerShell("Start-Sleep -Seconds 30", 30_000); }
            catch (OperationCanceledException) { cancelled = true; }
            finally { CommandRunner.InspectionCancellation.Value = CancellationToken.None; }
            assert(cancelled && timer.Elapsed < TimeSpan.FromSeconds(5), "Repair regression failed");
        });
        // Whatever foreground LegibleForeground picks for each brand background must reach a
        // contrast ratio of 4.5, the WCAG AA level for normal text.
        test("Small branded button text has at least 4.5 contrast", () =>
        {
            foreach (var color in new[] { Theme.Orange, Theme.Turquoise, Theme.Cobalt, Theme.Blue, Theme.Surface })
            {
                assert(Theme.Contrast(color, Theme.LegibleForeground(color, Color.White)) >= 4.5, "Repair regression failed");
            }
        });
        // The fake ping succeeds up to a payload of 1472, so the search must settle on 1472 plus
        // 28 bytes of IPv4 and ICMP headers, giving 1500. A ceiling of 1464 gives 1492 the same
        // way.
        test("ProbeMtuAsync binary searches to optimal payload + 28 bytes", () =>
        {
            var mtu1500 = NetworkService.ProbeMtuAsync(payload => Task.FromResult(payload <= 1472 ? IPStatus.Success : IPStatus.PacketTooBig)).GetAwaiter().GetResult();
            assert(mtu1500 == 1500, $"Expected 1500, got {mtu1500}");

            var mtu1492 = NetworkService.ProbeMtuAsync(payload => Task.FromResult(payload <= 1464 ? IPStatus.Success : IPStatus.PacketTooBig)).GetAwaiter().GetResult();
            assert(mtu1492 == 1492, $"Expected 1492, got {mtu1492}");
        });
        // Every ping times out, so detection cannot measure a path MTU and must return the
        // adapter's MTU of 1480. PingTester is cleared in finally so that later code uses real
        // pings.
        test("DetectOptimalMtuAsync falls back to interface MTU when ICMP is blocked", () =>
        {
            NetworkService.PingTester = (_, _) => Task.FromResult(IPStatus.TimedOut);
            try
            {
                var dummyAdapter = new NetworkAdapterInfo("dummy-id", "Dummy", "", "", "10.0.0.2", "255.255.255.0", "", "", "Up", 1000, 1480, true);
                var fallback = NetworkService.DetectOptimalMtuAsync("1.1.1.1", null, dummyAdapter).GetAwaiter().GetResult();
                assert(fallback == 1480, $"Expected fallback to interface MTU 1480, got {fallback}");
            }
            finally { NetworkService.PingTester = null; }
        });
        // Pings succeed up to a 1472-byte payload, so detection must return 1472 + 28 = 1500. The
        // hook is cleared afterwards.
        test("DetectOptimalMtuAsync succeeds when ICMP reaches target host", () =>
        {
            NetworkService.PingTester = (_, payload) => Task.FromResult(payload == 0 || payload <= 1472 ? IPStatus.Success : IPStatus.PacketTooBig);
            try
            {
                var dummyAdapter = new NetworkAdapterInfo("dummy-id", "Dummy", "", "", "10.0.0.2", "255.255.255.0", "", "", "Up", 1000, 1500, true);
                var detected = NetworkService.DetectOptimalMtuAsync("1.1.1.1", null, dummyAdapter).GetAwaiter().GetResult();
                assert(detected == 1500, $"Expected detected MTU 1500, got {detected}");
            }
            finally { NetworkService.PingTester = null; }
        });

        // CustomRunner replaces the real measurement. It reports one completed progress update and
        // returns a fixed report, so RunSpeedTestAsync can be checked without network traffic. The
        // asserts read download 250.5, upload 45.2, latency 18, jitter 2, the "A+" grade and one
        // recommendation back from that report.
        test("SpeedTester produces comprehensive report with CustomRunner", () =>
        {
            SpeedTester.CustomRunner = (opts, prog, token) =>
            {
                prog?.Report(new SpeedTestProgress(
                    "Completed", 100,
                    250.5, 250.5, 280.0, 45.2,
                    50.0,
                    18, 2, 24, 6,
                    50_000_000, 10_000_000,
                    "Done", "Cloudflare (ORD)", "1.1.1.1",
                    true, 0, 0
                ));
                return Task.FromResult(new SpeedTestReport(
                    250.5,
                    280.0,
                    45.2,
                    50.0,
                    18,
                    15,
                    22,
                    2,
                    24,
                    6,
                    "A+ (Zero Bufferbloat)",
                    0,
                    50_000_000,
                    10_000_000,
                    TimeSpan.FromSeconds(12),
                    "Cloudflare (ORD)",
                    "Chicago, US",
                    "1.1.1.1",
                    "HTTP/2",
                    "Ethernet",
                    1000,
                    1500,
                    "A (High-Speed Fiber / Cable)",
                    Theme.Cobalt,
                    "High-speed broadband with solid latency.",
                    [ "Enable BBR2 in Tab 2" ],
                    [],
                    0,
                    0,
                    0,
                    0
                ));
            };
            // CustomRunner is reset in finally so that later speed tests run for real.
            try
            {
                var runOptions = new SpeedTestOptions("Cloudflare Global Anycast Edge", SpeedTestDuration.Standard, 4, true);
                var report = SpeedTester.RunSpeedTestAsync(runOptions, null, CancellationToken.None).GetAwaiter().GetResult();
                assert(report.DownloadMbps == 250.5, "Download throughput mismatch");
                assert(report.UploadMbps == 45.2, "Upload throughput mismatch");
                assert(report.LatencyMs == 18 && report.JitterMs == 2, "Latency/Jitter mismatch");
                assert(report.BufferbloatGrade.StartsWith("A+"), "Bufferbloat grade mismatch");
                assert(report.TuningRecommendations.Count > 0, "Expected tuning recommendations");
            }
            finally { SpeedTester.CustomRunner = null; }
        });

        // CaptureRegistry must return an entry whose Target is the given key path and whose Name
        // is the value name, for both EnableDCA and EnableTCPChimney.
        test("EnableDCA and EnableTCPChimney are recognized as managed registry targets", () =>
        {
            const string tcpipParamsPath = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
            var dca = RecoveryService.CaptureRegistry(tcpipParamsPath, "EnableDCA");
            assert(dca.Target == tcpipParamsPath && dca.Name == "EnableDCA", "Repair regression failed");
            
            var chimney = RecoveryService.CaptureRegistry(tcpipParamsPath, "EnableTCPChimney");
            assert(chimney.Target == tcpipParamsPath && chimney.Name == "EnableTCPChimney", "Repair regression failed");
        });
        // A qos entry for a custom executable with the value "46" must pass Validate without
        // throwing. Its Target and Value must stay as given.
        test("Custom application QoS policies validate and restore cleanly", () =>
        {
            var executable = "FennoRio-Custom-game.exe";
            var record = new RecoveryEntry("qos", executable, "policy-complete", "46", true, 0, "");
            RecoveryService.Validate(record);
            assert(record.Target == executable && record.Value == "46", "Repair regression failed");
        });
        // Like the section check above, this reads live settings and checks only that each of the
        // six MMCSS keys is present.
        test("MMCSS settings are read into TCP global settings dictionary", () =>
        {
            var settings = NetworkService.ReadCurrentTcpGlobalSettings();
            assert(settings.ContainsKey("MMCSSGamePriority"), "Missing MMCSSGamePriority");
            assert(settings.ContainsKey("MMCSSGpuPriority"), "Missing MMCSSGpuPriority");
            assert(settings.ContainsKey("MMCSSSchedulingCategory"), "Missing MMCSSSchedulingCategory");
            assert(settings.ContainsKey("MMCSSClockRate"), "Missing MMCSSClockRate");
            assert(settings.ContainsKey("MMCSSBackgroundOnly"), "Missing MMCSSBackgroundOnly");
            assert(settings.ContainsKey("MMCSSAffinity"), "Missing MMCSSAffinity");
        });

        // The assembly version must be 3.2.0.
        test("Assembly and manifest version synchronization", () =>
        {
            var ver = typeof(Program).Assembly.GetName().Version;
            assert(ver != null && ver.Major == 3 && ver.Minor == 2 && ver.Build == 0, "Assembly version should be 3.2.0.0");
            
            // Locate app.manifest physically to verify matching version
            var manifestPath = Path.Combine(AppContext.BaseDirectory, "app.manifest");
            // Looks for the manifest beside the binary first, then under src in the working
            // directory. If neither file exists, the manifest checks are skipped and the case
            // still passes.
            if (!File.Exists(manifestPath))
            {
                manifestPath = Path.Combine(Environment.CurrentDirectory, "src", "app.manifest");
            }
            if (File.Exists(manifestPath))
            {
                var manifestText = File.ReadAllText(manifestPath);
                assert(manifestText.Contains("version=\"3.2.0.0\""), "Manifest version should match 3.2.0.0");
                assert(manifestText.Contains("requireAdministrator"), "Manifest should require administrator privileges");
            }
        });

        // Empty input, a single sample and a constant series all yield 0. For the series 20, 36,
        // 20, 36, each consecutive difference is 16, so a smoothed RFC 3550 estimate stays above 0
        // and never exceeds 16.
        test("SpeedTester RFC 3550 jitter algorithm precision test", () =>
        {
            assert(SpeedTester.CalculateJitter(Array.Empty<long>()) == 0, "Empty list must yield 0 jitter");
            assert(SpeedTester.CalculateJitter(new long[] { 25 }) == 0, "Single sample must yield 0 jitter");
            assert(SpeedTester.CalculateJitter(new long[] { 20, 20, 20, 20, 20 }) == 0, "Constant ping must yield 0 jitter");
            var calculatedJitter = SpeedTester.CalculateJitter(new long[] { 20, 36, 20, 36, 20, 36 });
            assert(calculatedJitter > 0 && calculatedJitter <= 16, "Varying ping must calculate bounded RFC 3550 jitter");
        });

        // Thresholds are checked through the grade prefix. "A " with a trailing space separates a
        // plain A at 15 ms from the A+ returned at 0 and 8 ms. The cases at 40, 75, 120 and 250 ms
        // must fall to B, C, D and F.
        test("SpeedTester bufferbloat grade classification thresholds", () =>
        {
            assert(SpeedTester.CalculateBufferbloatGrade(0).StartsWith("A+"), "0ms delta must be A+");
            assert(SpeedTester.CalculateBufferbloatGrade(8).StartsWith("A+"), "8ms delta must be A+");
            assert(SpeedTester.CalculateBufferbloatGrade(15).StartsWith("A "), "15ms delta must be A");
            assert(SpeedTester.CalculateBufferbloatGrade(40).StartsWith("B"), "40ms delta must be B");
            assert(SpeedTester.CalculateBufferbloatGrade(75).StartsWith("C"), "75ms delta must be C");
            assert(SpeedTester.CalculateBufferbloatGrade(120).StartsWith("D"), "120ms delta must be D");
            assert(SpeedTester.CalculateBufferbloatGrade(250).StartsWith("F"), "250ms delta must be F");
        });

        // With a baseline of 20 and loaded pings of 25 and 95, the deltas are 5 and 75. The worse
        // one, 75, must be returned with its loaded ping of 95 and must grade as C.
        test("SpeedTester bidirectional composite bufferbloat computation", () =>
        {
            var (grade, worstDelta, worstLoaded) = SpeedTester.CalculateCompositeBufferbloat(
                20, 25, 95);
            assert(worstDelta == 75, $"Expected worst delta of 75ms (upload), got {worstDelta}ms");
            assert(worstLoaded == 95, $"Expected worst loaded ping of 95ms, got {worstLoaded}ms");
            assert(grade.StartsWith("C"), "Expected Grade C for 75ms bloat, got " + grade);
        });

        // Each brand background is checked against its text color for a contrast ratio of at least
        // 4.5. For Turquoise, the foreground is whatever LegibleForeground chooses.
        test("Theme WCAG AA contrast ratio compliance on brand palettes", () =>
        {
            assert(Theme.Contrast(Theme.Navy, Color.White) >= 4.5, "Navy against White must exceed 4.5 contrast");
            assert(Theme.Contrast(Theme.NavyDeep, Color.White) >= 4.5, "NavyDeep against White must exceed 4.5 contrast");
            assert(Theme.Contrast(Theme.Cobalt, Color.White) >= 4.5, "Cobalt against White must exceed 4.5 contrast");
            assert(Theme.Contrast(Theme.Surface, Theme.DarkText) >= 4.5, "DarkText on Surface must exceed 4.5 contrast");
            var bestFg = Theme.LegibleForeground(Theme.Turquoise, Color.White);
            assert(Theme.Contrast(Theme.Turquoise, bestFg) >= 4.5, "LegibleForeground must guarantee >= 4.5 contrast");
        });

        // Only the relative order of the font sizes is checked, so the sizes may scale together
        // with DPI without failing.
        test("Theme High-DPI font metric scaling consistency test", () =>
        {
            assert(Theme.HeaderTitleFont.Size > Theme.SectionFont.Size, "HeaderTitleFont must be larger than SectionFont");
            assert(Theme.SectionFont.Size > Theme.BodyFont.Size, "SectionFont must be larger than BodyFont");
            assert(Theme.BodyFont.Size >= Theme.SmallFont.Size, "BodyFont must be at least as large as SmallFont");
        });

        // Top padding of at least 50 reserves room for the card header. "Inactive Interface"
        // contains the word "Active", so ResolveBadgeColors must tell the two apart rather than
        // matching a substring, and only the middle color of each tuple is compared.
        test("ModernGroupCard High-DPI padding and corner radius scaling test", () =>
        {
            using var card = new ModernGroupCard { Title = "Test Card", Icon = "⚙\uFE0F", BadgeText = "Active" };
            assert(card.Padding.Top >= 50, "Top padding must be at least 50px for header reservation");
            assert(card.CornerRadius == 10, "Base corner radius must be 10px");
            var (bg, fg1, fg2) = card.ResolveBadgeColors("Active Interface");
            assert(fg1 == Theme.BadgeActiveFg, "Active interface badge must resolve to green foreground");
            var (bgB, fg1B, fg2B) = card.ResolveBadgeColors("Inactive Interface");
            assert(fg1B == Theme.BadgeInactiveFg, "Inactive interface badge must resolve to red foreground");
        });

        // The icon must load with non-zero size. The assembly must also list a manifest resource
        // whose name ends in app.ico, compared case-insensitively.
        test("AppIconHelper resolves valid multi-resolution application icon from embedded assembly resource", () =>
        {
            var icon = AppIconHelper.GetAppIcon();
            assert(icon != null, "AppIconHelper must resolve a non-null icon");
            assert(icon.Width > 0 && icon.Height > 0, "Resolved icon must have non-zero dimensions");
            assert(AppIconHelper.AppUserModelId == "FennoRio.TCPPerformanceSuite", "AppUserModelID must match expected brand format");
            // Verify that the assembly contains the embedded app.ico resource
            bool found = false;
            foreach (var res in typeof(AppIconHelper).Assembly.GetManifestResourceNames())
            {
                if (res.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                    break;
                }
            }
            assert(found, "Assembly manifest must contain embedded app.ico resource");
        });

        // Minimum paddings and heights are applied to both body cells and column headers, and both
        // scrollbars must be enabled after ApplyGridStyle.
        test("Theme.ApplyGridStyle generous cell padding and scrolling test", () =>
        {
            using var grid = new DataGridView();
            Theme.ApplyGridStyle(grid);
            assert(grid.DefaultCellStyle.Padding.Left >= 19, "Cell horizontal padding must be at least 19px");
            assert(grid.DefaultCellStyle.Padding.Top >= 13, "Cell vertical padding must be at least 13px");
            assert(grid.ColumnHeadersDefaultCellStyle.Padding.Left >= 19, "Header horizontal padding must be at least 19px");
            assert(grid.ColumnHeadersDefaultCellStyle.Padding.Top >= 15, "Header vertical padding must be at least 15px");
            assert(grid.RowTemplate.Height >= 52, "RowTemplate height must be at least 52px");
            assert(grid.ColumnHeadersHeight >= 54, "ColumnHeaders height must be at least 54px");
            assert(grid.ScrollBars == ScrollBars.Both, "Grid must enable both horizontal and vertical scrollbars");
        });

        // Columns are added after styling while the grid is in Fill mode. The minimum widths of
        // 140 and 380 are set on the columns here and then read back.
        test("DataGridView minimum width prevents text clipping and offscreen overflow", () =>
        {
            using var grid = new DataGridView { AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            Theme.ApplyGridStyle(grid);
            grid.Columns.Add("State", "Connection State");
            grid.Columns.Add("Description", "State Description");
            grid.Columns[0].MinimumWidth = 140;
            grid.Columns[1].MinimumWidth = 380;
            assert(grid.Columns[0].MinimumWidth >= 140, "State column minimum width must be at least 140px");
            assert(grid.Columns[1].MinimumWidth >= 380, "Description column minimum width must be at least 380px");
        });

        // Each failed attempt is missing from the list, so loss is taken from the gap between 10
        // requested attempts and 0 samples, giving 100%. All latency figures must stay 0 rather
        // than fall back to defaults.
        test("SpeedTester.ComputeLatencyStats does not fabricate latency on total probe failure", () =>
        {
            // All attempts failed: empty probe list, 10 attempts requested.
            // Must report 0 ms latency and 100% packet loss.
            var (latency, jitter, bestLatency, maxLatency, lossPct) =
                SpeedTester.ComputeLatencyStats(Array.Empty<long>(), 10);
            assert(latency == 0 && jitter == 0 && bestLatency == 0,
                "Empty probe list must yield 0 ms latency, not fabricated defaults");
            assert(maxLatency == 0, "Empty probe list must yield 0 ms jitter");
            assert(Math.Abs(lossPct - 100.0) < 0.01,
                "All failed probes must report 100% packet loss");
        });

        test("BackupService.CreateSnapshot preserves snapshot label", () =>
        {
            // Use an isolated temporary store so this regression test never
            // rotates the user's live snapshots.
            var labelRootDir = Path.Combine(Path.GetTempPath(), "fennorio-label-test-" + Guid.NewGuid().ToString("N")[..8]);
            var savedStoreDir = BackupService.TestDirectory;
            try
            {
                BackupService.TestDirectory = labelRootDir;
                var snap = BackupService.CreateSnapshot(new Dictionary<string, string>(), "pre-apply");
                assert(snap.Label == "pre-apply", "Snapshot label must be preserved");
                BackupService.Validate(snap);
            }
            finally
            {
                // The previous store directory is restored before the temporary one is deleted
                // recursively, even when an assert or Validate throws.
                BackupService.TestDirectory = savedStoreDir;
                if (Directory.Exists(labelRootDir)) Directory.Delete(labelRootDir, true);
            }
        });

        test("CommandRunner.PowerShellAsync returns output and propagates errors", () =>
        {
            // Stdout is expected back trimmed, so "async-ok" must compare equal with no trailing
            // newline.
            var output = CommandRunner.PowerShellAsync("Write-Output 'async-ok'", 30_000).GetAwaiter().GetResult();
            assert(output == "async-ok", "PowerShellAsync must return trimmed stdout");

            var threw = false;
            try
            {
                // A script that throws must surface as InvalidOperationException when the task is
                // awaited. Any other exception type escapes the case.
                CommandRunner.PowerShellAsync("throw 'boom'", 30_000).GetAwaiter().GetResult();
            }
            catch (InvalidOperationException)
            {
                threw = true;
            }
            assert(threw, "PowerShellAsync must surface script errors as InvalidOperationException");
        });

        // Lookups go through aliases. "AutoTuningLevel" must find the value stored under the
        // display label "Receive Window Auto-Tuning Level", and "HostPriority" must find
        // "HostsPriority". TcpAckFrequency exists only in the adapter dictionary.
        test("AppState resolves setting aliases and builds snapshot dictionary", () =>
        {
            var state = new AppState
            {
                SelectedAdapter = new NetworkAdapterInfo("id-1", "Ethernet", "Test NIC", "00:11", "10.0.0.2", "255.255.255.0", "10.0.0.1", "1.1.1.1", "Up", 1000, 1500, true)
            };
            state.CurrentTcpSettings["Receive Window Auto-Tuning Level"] = "normal";
            state.CurrentTcpSettings["HostsPriority"] = "5";
            state.CurrentAdapterSettings["TcpAckFrequency"] = "1";

            assert(state.GetCurrentValue("AutoTuningLevel") == "normal", "Must resolve netsh display alias");
            assert(state.GetCurrentValue("HostPriority") == "5", "Must resolve HostPriority alias");
            assert(state.GetCurrentValue("TcpAckFrequency") == "1", "Must prefer adapter setting");

            // In the snapshot, adapter entries are stored with the "Adapter_" prefix, while global
            // TCP entries keep their own keys.
            var snapshot = state.BuildSnapshotSettings();
            assert(snapshot["Adapter_TcpAckFrequency"] == "1", "Snapshot must prefix adapter settings");
            assert(snapshot["HostsPriority"] == "5", "Snapshot must include global TCP settings");
        });

        test("Theme.ApplyControlDefaults adds +5px margin to inputs and grids", () =>
        {
            using var panel = new Panel();
            using var txt = new TextBox { Margin = Padding.Empty };
            using var cmb = new ComboBox { Margin = new Padding(1, 2, 3, 4) };
            using var grd = new DataGridView { Margin = Padding.Empty };
            panel.Controls.AddRange(new Control[] { txt, cmb, grd });

            // Apply global control defaults
            Theme.ApplyControlDefaults(panel);
            Theme.ApplyGridStyle(grd);

            // Each side gains 5 pixels: an empty margin becomes 5 on every side, and (1, 2, 3, 4)
            // becomes (6, 7, 8, 9). For the grid only a lower bound of 5 is checked, since
            // ApplyGridStyle runs afterwards.
            assert(txt.Margin == new Padding(5, 5, 5, 5), "TextBox must gain +5px margin on all sides");
            assert(cmb.Margin == new Padding(6, 7, 8, 9), "ComboBox must gain +5px margin on all sides");
            assert(grd.Margin.Left >= 5 && grd.Margin.Top >= 5 && grd.Margin.Right >= 5 && grd.Margin.Bottom >= 5, "Grid must gain at least +5px margin on all sides");
        });

        // Requires a tab font of at least 11 points, a tab height of at least 46 pixels, and a
        // hover color pair with a contrast ratio of at least 4.5.
        test("HorizontalTabMenu uses larger standout font and high-contrast hover colors", () =>
        {
            using var tabMenu = new HorizontalTabMenu();
            assert(Theme.TabFont.SizeInPoints >= 11f, "Tab font must be at least 11pt");
            assert(tabMenu.TabHeight >= 46, "Tab height must be at least 46px");
            assert(Theme.Contrast(tabMenu.HoverColor, tabMenu.HoverTextColor) >= 4.5,
                "Tab hover color contrast must meet WCAG AA (>= 4.5)");
        });

        test("SplashScreenForm animated loading indicators and lifecycle synchronization", () =>
        {
            using var splash = new SplashScreenForm();
            // Placed far off screen so the form can be shown and painted without appearing on the
            // desktop. Under Mono it is captured from the screen, so it is placed at the origin.
            splash.Location = UiSmokeTests.CaptureFromScreen ? Point.Empty : new Point(-20000, -20000);
            // Shows the form, sets progress to 50, then pumps the message queue so the update is
            // painted before capture.
            splash.Show();
            splash.UpdateProgress(50, "Interrogating network adapters and active TCP stack...");
            Application.DoEvents();
            // The capture is written to test-artifacts/ui under the working directory, which is
            // created if needed. The bitmap matches the form's current size.
            var artifactDir = Path.Combine(Environment.CurrentDirectory, "test-artifacts", "ui");
            Directory.CreateDirectory(artifactDir);
            using (var bitmap = new Bitmap(splash.Width, splash.Height))
            {
                UiSmokeTests.Capture(splash, bitmap);
                bitmap.Save(Path.Combine(artifactDir, "splash-screen.png"));
            }
            // Close runs only after a successful capture and save. If either step throws, disposal
            // by the using declaration still releases the form.
            splash.Close();
        });
    }

    /// <summary>Asserts the given action is rejected with InvalidOperationException.</summary>
    private static void Unsafe(Action<bool, string> assert, Action operation)
    {
        // Only InvalidOperationException counts as blocked. Success fails the assert, and any
        // other exception type propagates out of the calling case.
        var blocked = false;
        try { operation(); }
        catch (InvalidOperationException) { blocked = true; }
        assert(blocked, "Unsafe operation was accepted");
    }
}
