/*
 * Runs a console regression suite and returns an exit code: 0 when no case failed, 1 otherwise.
 * Before any case runs, backups are pointed at a fresh per-run folder, and the registry reader and
 * writer are replaced by an in-memory dictionary, so recovery cases never touch the live registry.
 * The fake writer also asserts that a saved backup already lists the target before anything is
 * written. Each case runs through the local Bat wrapper, which catches exceptions and tallies the
 * result. The repair checks run with these hooks in place; the job checks run after the hooks are
 * cleared.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text;
using Microsoft.Win32;

namespace FennoRio.TcpTweaker;

public static class SelfTests
{
    public static int Run()
    {
        var passed = 0; var failed = 0;
        string directory;
        // The "N" GUID format gives each run its own new folder for backups. The import and export
        // cases also write their JSON files into this folder.
        BackupService.TestDirectory = directory = Path.Combine(Environment.CurrentDirectory, "test-artifacts", "run-" + Guid.NewGuid().ToString("N"));
        var registry = new Dictionary<(string Path, string Name), RecoveryEntry>();
        // A key that is not in the dictionary reads as an entry with Exists false, an empty value
        // and the Unknown kind, which is how an absent registry value looks.
        RecoveryService.RegistryReader = (path, name) => registry.TryGetValue((path, name), out var entry) ? entry : new RecoveryEntry("registry", path, name, "", false, (int)RegistryValueKind.Unknown, "");
        RecoveryService.RegistryWriter = (path, name, value, kind) =>
        {
            // This check runs inside the writer. A write that reaches it before a saved backup
            // records the same path and name makes the current case fail.
            Assert(BackupService.LoadAllBackups().Any(b => b.Snapshot.Recovery.Any(e => e.Target == path && e.Name == name)), "Write occurred before backup");
            // Values are stored as JSON text, so a DWord 65535 becomes "65535" and a string
            // becomes quoted text. A null value is stored as an absent entry.
            registry[(path, name)] = new RecoveryEntry("registry", path, name, value == null ? "" : System.Text.Json.JsonSerializer.Serialize(value), value != null, (int)kind, "");
        };
        Bat("Missing registry value restored as absent", () =>
        {
            var snapshot = BackupService.CreateSnapshot(new(), "automatic");
            // Writing inside BeginJournal lets the snapshot record the prior, absent state. The
            // using block ends the journal before Restore runs.
            using (BackupService.BeginJournal(snapshot)) RecoveryService.WriteRegistry(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", 65535, RegistryValueKind.DWord);
            Assert(registry[(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize")].Exists);
            RecoveryService.Restore(snapshot);
            Assert(!registry[(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize")].Exists);
        });
        Bat("DWORD original value preserved across repeated writes", () =>
        {
            // This seeds an existing DWord (kind 4) holding "-1", so the case can check that the
            // first recorded original comes back rather than 123.
            registry[(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize")] = new("registry", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", "-1", true, 4, "");
            var snapshot = BackupService.CreateSnapshot(new(), "automatic");
            using (BackupService.BeginJournal(snapshot))
            {
                RecoveryService.WriteRegistry(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", 123, RegistryValueKind.DWord);
                RecoveryService.WriteRegistry(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", 456, RegistryValueKind.DWord);
            }
            // Two writes to the same path and name must leave exactly one recovery entry, the
            // value from before the first write.
            Assert(snapshot.Recovery.Count == 1);
            RecoveryService.Restore(snapshot);
            Assert(registry[(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize")].Value == "-1");
        });
        Bat("Original registry type survives rollback", () =>
        {
            // This seeds a String-kind value. After a DWord write, Restore must put the String
            // kind back, not the kind of the last write.
            registry[(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize")] = new("registry", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", "\"original\"", true, (int)RegistryValueKind.String, "");
            var snapshot = BackupService.CreateSnapshot(new(), "automatic");
            using (BackupService.BeginJournal(snapshot)) RecoveryService.WriteRegistry(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", 65535, RegistryValueKind.DWord);
            RecoveryService.Restore(snapshot);
            Assert(registry[(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize")].ValueKind == (int)RegistryValueKind.String);
        });
        Bat("Readback mismatch is a failure", () =>
        {
            // The shared writer is saved and put back in finally, so later cases keep the
            // dictionary-backed writer even if this case fails.
            var original = RecoveryService.RegistryWriter!;
            try
            {
                RecoveryService.RegistryWriter = (_, _, _, _) => { }; // Simulates a writer that does not persist.
                // The no-op writer leaves the dictionary unchanged, so the readback cannot show
                // 123 and WriteRegistry must throw.
                Throws(() => RecoveryService.WriteRegistry(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", 123, RegistryValueKind.DWord));
            }
            finally { RecoveryService.RegistryWriter = original; }
        });
        // Settings is changed after CreateSnapshot without recomputing Sha256, so the stored hash
        // no longer matches the content.
        Bat("Checksum rejects modified backup", () => { var snapshot = BackupService.CreateSnapshot(new(), "automatic"); snapshot.Settings["injected"] = "value"; Throws(() => BackupService.Validate(snapshot)); });
        // The hash is recomputed after setting SchemaVersion to 1, so the rejection has to come
        // from the version check, not from the checksum.
        Bat("Schema version rejected", () => { var snapshot = BackupService.CreateSnapshot(new(), "automatic"); snapshot.SchemaVersion = 1; snapshot.Sha256 = BackupService.Hash(snapshot); Throws(() => BackupService.Validate(snapshot)); });
        Bat("Unknown registry path rejected", () => Throws(() => RecoveryService.Validate(new("registry", @"SOFTWARE\Unknown", "Command", "\"bad\"", true, 1, ""))));
        // The "&" in the value chains a second command and must be refused.
        Bat("Command injection rejected", () => Throws(() => RecoveryService.Validate(new("tcp", "global", "rss", "enabled & calc", true, 0, ""))));
        Bat("Unknown operation rejected", () => Throws(() => RecoveryService.Validate(new("script", "", "", "calc", true, 0, ""))));
        Bat("Invalid adapter identity rejected", () =>
        {
            // "unknown" is not a GUID and is refused for both ipv6 and ipv4. The GUID entries
            // below are called without Throws, so a throw there fails the case.
            Throws(() => RecoveryService.Validate(new("ipv6", "unknown", "binding", "True", true, 0, "")));
            Throws(() => RecoveryService.Validate(new("ipv4", "unknown", "binding", "True", true, 0, "")));
            RecoveryService.Validate(new("ipv6", Guid.NewGuid().ToString(), "binding", "True", true, 0, ""));
            RecoveryService.Validate(new("ipv4", Guid.NewGuid().ToString(), "binding", "True", true, 0, ""));
        });
        Bat("AdapterScript matches braced and bare GUID identities", () =>
        {
            var id = Guid.NewGuid().ToString();
            // Both checks ignore case, so the GUID's letter case in the script does not matter.
            var script = RecoveryService.AdapterScript(id);
            Assert(script.Contains("{" + id + "}", StringComparison.OrdinalIgnoreCase));
            Assert(script.Contains(id, StringComparison.OrdinalIgnoreCase));
        });
        Bat("MTU policy store injection rejected", () => Throws(() => RecoveryService.Validate(new("mtu", Guid.NewGuid().ToString(), "ActiveStore; calc", "1500", true, 0, ""))));
        Bat("Cross-computer recovery rejected", () => { var snapshot = BackupService.CreateSnapshot(new(), "automatic"); snapshot.MachineName = "different-computer"; snapshot.Sha256 = BackupService.Hash(snapshot); Throws(() => RecoveryService.Restore(snapshot)); });
        // A snapshot whose hash is 64 'A' characters fails validation, and ImportBackup must
        // return null rather than throw.
        Bat("Import validates hash before copying", () => { string file = Path.Combine(directory, "bad.json"); File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(new BackupSnapshot { Sha256 = new('A', 64) })); Assert(BackupService.ImportBackup(file) == null); });
        Bat("Valid export and import preserve recovery", () =>
        {
            var snapshot = BackupService.CreateSnapshot(new(), "automatic");
            using (BackupService.BeginJournal(snapshot)) BackupService.Record(new("tcp", "global", "rss", "enabled", true, 0, ""));
            // The saved file is found by snapshot Id. Single fails the case if no file or several
            // files match.
            var source = BackupService.LoadAllBackups().Single(b => b.Snapshot.Id == snapshot.Id);
            string file = Path.Combine(directory, "export.json"); Assert(BackupService.ExportBackup(source.Path, file));
            // The import must keep the one recorded entry but receive a new Id.
            var imported = BackupService.ImportBackup(file); Assert(imported?.Recovery.Count == 1 && imported.Id != snapshot.Id);
        });
        // The fake ping receives the payload size. Success at every size must yield the top result
        // of 1500.
        Bat("MTU 1500 path", () => Assert(NetworkService.ProbeMtuAsync(_ => Task.FromResult(IPStatus.Success)).GetAwaiter().GetResult() == 1500));
        // Adding 28 bytes (20 for the IPv4 header, 8 for the ICMP header) turns the payload into a
        // packet size. Payload 1252 gives 1280 and succeeds, while 1253 gives 1281 and is too big,
        // so the probe must report 1280.
        Bat("MTU 1280 path below old search floor", () => Assert(NetworkService.ProbeMtuAsync(n => Task.FromResult(n + 28 <= 1280 ? IPStatus.Success : IPStatus.PacketTooBig)).GetAwaiter().GetResult() == 1280));
        Bat("All timeout MTU is inconclusive", () => Throws(() => NetworkService.ProbeMtuAsync(_ => Task.FromResult(IPStatus.TimedOut)).GetAwaiter().GetResult()));
        // Only payload 548 succeeds and every other size times out. A timeout must not be treated
        // like a too-big reply.
        Bat("Timeout after success is inconclusive", () => Throws(() => NetworkService.ProbeMtuAsync(n => Task.FromResult(n == 548 ? IPStatus.Success : IPStatus.TimedOut)).GetAwaiter().GetResult()));
        Bat("No successful MTU packet is inconclusive", () => Throws(() => NetworkService.ProbeMtuAsync(_ => Task.FromResult(IPStatus.PacketTooBig)).GetAwaiter().GetResult()));
        // The full System folder path is used, so cmd.exe is not looked up through PATH.
        var cmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
        Bat("Nonzero exit is not success", () => {
            // /d skips AutoRun commands and /c runs "exit 7". The case expects a failed result
            // with exit code 7, and RequireSuccess must throw.
            var result = CommandRunner.ExecuteAsync(cmd, "/d /c exit 7", 15000).GetAwaiter().GetResult();
            Assert(!result.Success && result.ExitCode == 7);
            Throws(() => result.RequireSuccess());
        });
        // The script writes 5000 lines to each of stdout and stderr. If one pipe went unread while
        // the other filled, the child would block and miss the 15 s limit. EncodedCommand takes
        // Base64 of UTF-16LE text, which is why Encoding.Unicode is used.
        Bat("Concurrent stdout and stderr cannot deadlock", () => { string script = "1..5000 | ForEach-Object { [Console]::Out.WriteLine('stdout'); [Console]::Error.WriteLine('stderr') }"; var r = CommandRunner.ExecuteAsync(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"), "-NoProfile -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)), 15000).GetAwaiter().GetResult(); Assert(r.Success && r.Output.Contains("stdout") && r.Error.Contains("stderr")); });
        // A 30-second sleep with a 300 ms timeout must report TimedOut, and the call must return
        // within 5 s.
        Bat("Timeout returns within a bounded interval", () => { var watch = Stopwatch.StartNew(); Assert(CommandRunner.ExecuteAsync(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"), "-NoProfile -Command \"Start-Sleep -Seconds 30\"", 300).GetAwaiter().GetResult().TimedOut && watch.ElapsedMilliseconds < 5000); });
        Bat("PowerShell error becomes failure", () => Throws(() => CommandRunner.PowerShell("Write-Error 'intentional regression fixture'", 30000)));
        // No preset may set SystemResponsiveness to "0", and the gaming value of the global
        // setting must not be "0" either.
        Bat("Gaming preset uses documented scheduling value", () => { Assert(Catalog.Presets.All(p => !p.Tweaks.TryGetValue("SystemResponsiveness", out var v) || v != "0")); Assert(Catalog.GlobalSettings.Single(s => s.Key == "SystemResponsiveness").GamingValue != "0"); });
        // The button must be a tab stop and expose its label as its accessible name.
        Bat("Navigation controls are keyboard accessible", () => { using var tabs = new HorizontalTabMenu(); using var button = new TabItemButton("Diagnostics", tabs, 0); Assert(button.TabStop && button.AccessibleName == "Diagnostics"); });
        Bat("Main form starts maximized for full screen coverage", () =>
        {
            using var form = new MainForm(null);
            Assert(form.WindowState == System.Windows.Forms.FormWindowState.Maximized,
                "MainForm WindowState should be Maximized at startup.");
        });
        Bat("Adapter exclusion wins over all-adapters option", () =>
        {
            var a = new NetworkAdapterInfo("one", "one", "", "", "", "", "", "", "", 100, 1500, true);
            // The with expression copies a and changes only Id and Name.
            var b = a with { Id = "two", Name = "two" };
            // With both flags true, nothing is chosen. With both false, only the selected adapter
            // is chosen. With only the last flag true, both adapters are chosen. With no selected
            // adapter and both flags false, none are chosen.
            Assert(NetworkService.SelectTargets(new[] { a, b }, a, true, true).Count == 0);
            Assert(NetworkService.SelectTargets(new[] { a, b }, a, false, false).Single().Id == "one");
            Assert(NetworkService.SelectTargets(new[] { a, b }, a, false, true).Count == 2);
            Assert(NetworkService.SelectTargets(new[] { a, b }, null, false, false).Count == 0);
        });
        // The repair checks get the same Bat and Assert, so their results go into the same counts.
        RepairRegressionTests.Run(Bat, Assert);
        RecoveryService.RegistryReader = null; RecoveryService.RegistryWriter = null; BackupService.TestDirectory = null; NetworkService.PingTester = null; SpeedTester.CustomRunner = null;
        // The job checks drive the program against the Windows host stand-in, after the hooks are cleared.
        JobTests.Run(Bat, Assert);
        Console.WriteLine($"{passed} passed, {failed} failed. No live registry or network writes were performed.");
        return failed == 0 ? 0 : 1;
        // Bat is a local function that captures passed and failed. An exception becomes a FAIL
        // line with its message, and the next case still runs.
        void Bat(string name, Action test) { try { test(); Console.WriteLine("PASS " + name); passed++; } catch (Exception ex) { Console.WriteLine("FAIL " + name + ": " + ex.Message); failed++; } }
    }
    /// <summary>
    /// The plain Exception carries the message that Bat prints.
    /// </summary>
    internal static void Assert(bool condition, string message = "Assertion failed") { if (!condition) throw new Exception(message); }
    /// <summary>
    /// Any exception type counts as a rejection. If the action returns normally, Assert throws
    /// "Invalid input was accepted".
    /// </summary>
    internal static void Throws(Action action) { bool threw = false; try { action(); } catch { threw = true; } Assert(threw, "Invalid input was accepted"); }
}
