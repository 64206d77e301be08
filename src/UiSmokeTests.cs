/*
 * Runs the main form headlessly as a smoke test. It shows the form off screen (or at the origin
 * under Mono) and pumps the message loop until the initial inspection task finishes. It then runs
 * interaction checks against private MainForm members through reflection, and saves screenshots of
 * every top-level and nested tab at two window sizes under test-artifacts/ui in the current
 * directory. Failed checks throw InvalidOperationException, waits past 120 seconds throw
 * TimeoutException, and Run returns 0 only when everything passes. Private members are looked up
 * by name, so renaming them in MainForm breaks these tests at runtime, not at compile time.
 */
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker;

internal static class UiSmokeTests
{
    // Enumerates every control beneath the given parent, depth first.
    private static IEnumerable<Control> Descendants(Control parent)
    {
        // Each child is yielded before its own descendants, so the order is pre-order and the
        // recursion depth equals the control nesting depth.
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var deeper in Descendants(child))
            {
                yield return deeper;
            }
        }
    }

    // Mono's DrawToBitmap paints a form's own background but none of its child controls. Under
    // Mono (run on Xvfb) the window is therefore shown at the screen's origin and captured from the
    // screen.
    internal static readonly bool CaptureFromScreen = Type.GetType("Mono.Runtime") != null;

    /// <summary>
    /// Callers allocate the bitmap at the form's current width and height, which both capture paths
    /// fill from the top-left corner.
    /// </summary>
    internal static void Capture(Form form, Bitmap bitmap)
    {
        if (!CaptureFromScreen)
        {
            form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
            return;
        }
        // Refresh repaints synchronously, so the screen holds the current layout before its pixels
        // are copied.
        form.Refresh();
        using var graphics = Graphics.FromImage(bitmap);
        // Copying from form.Location only shows the form because Run places it at the origin
        // whenever this path is taken.
        graphics.CopyFromScreen(form.Location, Point.Empty, form.Size);
    }

    public static int Run()
    {
        string root = Path.Combine(Environment.CurrentDirectory, "test-artifacts", "ui");
        Directory.CreateDirectory(root);
        // Set before the form is created, so the backup service already sees the test folder under
        // the artifact root when the form first uses it.
        BackupService.TestDirectory = Path.Combine(root, "app-data");
        ApplicationConfiguration.Initialize();

        using var form = new MainForm(null);
        form.WindowState = FormWindowState.Normal;
        form.StartPosition = FormStartPosition.Manual;
        // Manual start position is required for Location to apply. The far-off coordinates keep
        // the window out of view while it still renders. Under Mono it is captured from the screen
        // instead, so it is placed at the origin (see Capture).
        form.Location = CaptureFromScreen ? Point.Empty : new Point(-20000, -20000);
        form.ShowInTaskbar = false;
        form.Show();
        var timer = Stopwatch.StartNew();

        // The started flag is tested first so InitialInspection is not read before inspection has
        // begun.
        while (!form.InitialInspectionStarted || !form.InitialInspection.IsCompleted)
        {
            // Without pumping messages here, work the inspection posts back to the UI thread could
            // never run.
            Application.DoEvents();
            Thread.Sleep(10);
            if (timer.Elapsed > TimeSpan.FromSeconds(120))
            {
                throw new TimeoutException("Initial inspection did not complete.");
            }
        }

        // Retrieve results to assure the background task completed successfully.
        form.InitialInspection.GetAwaiter().GetResult();
        // Interaction checks run before rendering; each one puts back the form state it changed,
        // so the screenshots show the form's real data.
        RunInteractionChecks(form);
        var tabs = (TabControl)typeof(MainForm)
            .GetField("mainTabs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            !.GetValue(form)!;

        // Navigation lives in the horizontal menu strip. Activating an item is
        // equivalent to selecting its tab, which is verified below.
        var navigation = (HorizontalTabMenu)typeof(MainForm)
            .GetField("mainSectionMenu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            !.GetValue(form)!;
        // Screenshot names include only the width, so every size needs a distinct width or its
        // files overwrite each other.
        var sizes = new[]
        {
            new Size(1320, 860),
            new Size(1080, 720)
        };

        foreach (var size in sizes)
        {
            form.Size = size;
            for (int index = 0; index < tabs.TabPages.Count; index++)
            {
                // Selection goes through the menu strip, not the TabControl, so the check below
                // proves the menu drives the tabs.
                navigation.SelectIndex(index);
                Application.DoEvents();
                if (tabs.SelectedIndex != index)
                {
                    throw new InvalidOperationException("Navigation selection failed.");
                }

                using var bitmap = new Bitmap(form.Width, form.Height);
                Capture(form, bitmap);
                // For example, index 2 at 1080 wide is saved as tab-2-1080.png.
                bitmap.Save(Path.Combine(root, $"tab-{index}-{size.Width}.png"));

                // Verify any nested TabControls by rendering every child page at each window size.
                foreach (var nested in Descendants(tabs.TabPages[index]).OfType<TabControl>())
                {
                    for (int sub = 0; sub < nested.TabPages.Count; sub++)
                    {
                        nested.SelectedIndex = sub;
                        Application.DoEvents();
                        using var subBitmap = new Bitmap(form.Width, form.Height);
                        Capture(form, subBitmap);
                        subBitmap.Save(Path.Combine(root, $"tab-{index}-sub-{sub}-{size.Width}.png"));
                    }
                    // Returning to the first sub-page means the next window size starts nested
                    // tabs from the same state.
                    nested.SelectedIndex = 0;
                }

                ScrollableControl target = tabs.TabPages[index].Controls.OfType<ScrollableControl>().FirstOrDefault() ?? tabs.TabPages[index];
                // A vertical offset of 2000 aims for the bottom of the page; WinForms limits the
                // position to the actual scroll range.
                target.AutoScrollPosition = new Point(0, 2000);
                Application.DoEvents();
                using var lowerBitmap = new Bitmap(form.Width, form.Height);
                Capture(form, lowerBitmap);
                lowerBitmap.Save(Path.Combine(root, $"tab-{index}-lower-{size.Width}.png"));
                // Scrolling back keeps the next screenshot of this page from starting scrolled
                // down.
                target.AutoScrollPosition = Point.Empty;
            }
        }
        Console.WriteLine($"Rendered {tabs.TabPages.Count} tabs at two window sizes. No write actions invoked.");
        form.Close();
        // Zero is the only result; every failure leaves this method by an exception.
        return 0;
    }

    // Waits for a task while pumping the message loop so posted UI updates can run,
    // then rethrows any failure from the task.
    private static void Wait(Task task)
    {
        var timer = Stopwatch.StartNew();
        // Uses the same 120-second deadline as the initial-inspection wait in Run.
        while (!task.IsCompleted)
        {
            Application.DoEvents();
            Thread.Sleep(10);
            if (timer.Elapsed > TimeSpan.FromSeconds(120))
            {
                throw new TimeoutException("UI operation exceeded test deadline.");
            }
        }

        // GetResult rethrows the task's own exception instead of wrapping it in an
        // AggregateException.
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// A missing field fails on the null-forgiving dereference, and a wrong T fails on the cast, so
    /// typos surface as exceptions.
    /// </summary>
    private static T GetField<T>(MainForm form, string name)
    {
        return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
    }

    private static void SetField(MainForm form, string name, object? value)
    {
        typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, value);
    }

    private static object? Invoke(MainForm form, string name, params object?[] args)
    {
        // Returns the method's return value, or null for void methods; exceptions thrown inside
        // arrive wrapped in TargetInvocationException.
        return typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args);
    }

    private static void RunInteractionChecks(MainForm form)
    {
        void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        // Exercises the real control state, not merely text formatting.
        bool applied = false;
        // The probe blocks for up to 10 seconds unless the inspection token is cancelled first,
        // which gives the test time to press cancel. After a cancel it throws
        // OperationCanceledException instead of returning 1.
        var probe = () =>
        {
            var token = CommandRunner.InspectionCancellation.Value;
            token.WaitHandle.WaitOne(10000);
            token.ThrowIfCancellationRequested();
            return 1;
        };
        // InspectAsync is generic, so it is closed over int to match the probe's result and the
        // apply callback.
        var method = typeof(MainForm).GetMethod("InspectAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .MakeGenericMethod(typeof(int));
        var pending = (Task<bool>)method.Invoke(form, [
            "Regression cancellation",
            probe,
            (Action<int>)(_ => applied = true)
        ])!;
        // A single pump lets the form show the cancel button before it is checked.
        Application.DoEvents();

        var cancel = GetField<ToolStripButton>(form, "cancelInspectionButton");
        Check(cancel.Visible && cancel.Enabled && !pending.IsCompleted, "Inspection did not yield a usable cancel control.");
        cancel.PerformClick();
        Wait(pending);
        // A cancelled inspection must return false, never run the apply callback, and hide the
        // cancel button again.
        Check(!applied && !pending.Result && !cancel.Visible, "Cancelled inspection updated controls.");
        Console.WriteLine("PASS UI inspection cancellation and message-loop responsiveness");

        var hostsEditor = GetField<TextBox>(form, "hostsEditorBox");
        string committed = hostsEditor.Text;
        hostsEditor.Text = committed + "\r\n# unsaved regression fixture";
        string edited = hostsEditor.Text;
        Wait((Task)Invoke(form, "RefreshAllDataAsync")!);
        Check(hostsEditor.Text == edited, "Refresh discarded unsaved hosts edits.");
        // Called with the text saved before the edit, so the editor holds the committed hosts
        // content again after the check.
        Invoke(form, "AcceptHosts", committed);
        Console.WriteLine("PASS UI refresh preserves unsaved hosts edits");

        var drivers = GetField<Dictionary<string, ComboBox>>(form, "driverControlCombos");
        // The real driver states are kept so they can be restored once the fixtures below are
        // done.
        var states = GetField<Dictionary<string, DriverPropertyState>>(form, "driverStates");
        // The current value 4096 is not among the offered choices 128 and 512, so the combo must
        // still select 4096 and not count it as a change.
        var unlisted = new Dictionary<string, DriverPropertyState>
        {
            ["*ReceiveBuffers"] = new("4096", [new DriverChoice("128", "supported"), new DriverChoice("512", "supported")])
        };
        SetField(form, "driverStates", unlisted);
        Invoke(form, "UpdateDriverTabInfo");
        Check(((DriverChoice)drivers["*ReceiveBuffers"].SelectedItem!).Value == "4096", "Driver current value was replaced by a default.");
        Check(!unlisted["*ReceiveBuffers"].IsChange(((DriverChoice)drivers["*ReceiveBuffers"].SelectedItem!).Value), "Unchanged driver value became dirty.");
        const string Unavailable = "Unavailable";
        // An empty dictionary stands for an adapter with no driver properties, so the combo must
        // be disabled and show the Unavailable entry.
        SetField(form, "driverStates", new Dictionary<string, DriverPropertyState>());
        Invoke(form, "UpdateDriverTabInfo");
        Check(!drivers["*ReceiveBuffers"].Enabled && ((DriverChoice)drivers["*ReceiveBuffers"].SelectedItem!).Value == Unavailable,
            "Unavailable adapter retained previous driver choices.");
        SetField(form, "driverStates", states);
        Invoke(form, "UpdateDriverTabInfo");
        Console.WriteLine("PASS UI driver values survive unlisted states and adapter changes");

        // The three-valued state is tested both ways: false must check the scan box, and null (no
        // WLAN adapter selected) must leave it disabled and unchecked.
        bool? originalWifiState = GetField<bool?>(form, "wifiAutoconfig");
        SetField(form, "wifiAutoconfig", false);
        Invoke(form, "UpdateWifiState");
        Check(GetField<CheckBox>(form, "wifiScanCheckBox").Checked, "Disabled WLAN state was not reflected.");
        SetField(form, "wifiAutoconfig", null);
        Invoke(form, "UpdateWifiState");
        Check(!GetField<CheckBox>(form, "wifiScanCheckBox").Enabled && !GetField<CheckBox>(form, "wifiScanCheckBox").Checked,
            "Non-WLAN selection retained old state.");
        SetField(form, "wifiAutoconfig", originalWifiState);
        Invoke(form, "UpdateWifiState");
        Console.WriteLine("PASS UI WLAN state and unavailable-adapter synchronization");

        // This reads the machine's real WLAN state, so any of the three status prefixes counts as
        // a pass, including on hosts without WLAN.
        Wait((Task)Invoke(form, "ReadWifiSnapshotAsync")!);
        string scanStatus = GetField<Label>(form, "wifiScanStatusLabel").Text;
        Check(scanStatus.StartsWith("Windows cached snapshot:") ||
            scanStatus.StartsWith("No WLAN interfaces") ||
            scanStatus.StartsWith("WLAN inspection unavailable"), "WLAN inspection did not expose a clear outcome.");
        Console.WriteLine("PASS UI native WLAN inspection exposes success, absence or failure");

        // These fixtures pair an enabled IPv6 binding with a disabled IPv4 binding and active IPv4
        // precedence, so each label must show its own state.
        SetField(form, "ipv6BindingState", true);
        SetField(form, "ipv4BindingState", false);
        SetField(form, "ipv4PrecedenceState", true);
        Invoke(form, "UpdateIpv6AndIpv4State");
        Check(GetField<Label>(form, "ipv6StateLabel").Text.Contains("Enabled"), "IPv6 enabled binding state was not reflected.");
        Check(GetField<Label>(form, "ipv4StateLabel").Text.Contains("Disabled"), "IPv4 disabled binding state was not reflected.");
        Check(GetField<Label>(form, "routePrecedenceLabel").Text.Contains("0x20 Active"), "IPv4 route precedence 0x20 was not reflected.");
        Console.WriteLine("PASS UI dual-stack IPv4/IPv6 binding and route precedence state synchronization");

        var firstBackup = new BackupSnapshot();
        var secondBackup = new BackupSnapshot();
        var backupItems = new List<(string File, BackupSnapshot Snapshot)> { ("older.json", firstBackup), ("newer.json", secondBackup) };
        Invoke(form, "SetBackupItems", backupItems);
        var backupsList = GetField<ListBox>(form, "backupsListBox");
        backupsList.SelectedIndex = 0;
        // After the in-place reverse, index 0 holds the newer snapshot, so a selection kept by
        // index would fail the Id comparison.
        backupItems.Reverse();
        Invoke(form, "SetBackupItems", backupItems);
        Check(((BackupListItem)backupsList.SelectedItem!).Snapshot.Id == firstBackup.Id, "Backup selection followed a changed list index.");
        // Reloads the real backup list in place of the two fixture snapshots.
        Invoke(form, "RefreshBackupsList");
        Console.WriteLine("PASS UI backup selection is stable across reordering");
    }
}
