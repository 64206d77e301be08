/*
 * Entry point that chooses between two console test modes and the normal windowed start-up. Test
 * modes attach to the parent console, run a suite and exit with its result code. The normal path
 * sets up WinForms and, if the process is not elevated, tries to relaunch itself through the runas
 * verb; if that relaunch fails to start, the user can continue in read-only mode or quit. Finally
 * a splash screen is shown and handed to MainForm, which runs maximized.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker;

static class Program
{
    [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
    private static extern bool AttachConsole(int dwProcessId);
    private const int ATTACH_PARENT_PROCESS = -1;

    /// <summary>
    /// Returns true only when Process.Start gives back a process; any exception, including the one
    /// thrown when the user declines the UAC prompt, yields false.
    /// </summary>
    public static bool RelaunchAsAdmin(string[]? args = null)
    {
        try
        {
            string? currentPath = Environment.ProcessPath ?? Application.ExecutablePath;
            var startInfo = new ProcessStartInfo { UseShellExecute = true, Verb = "runas" };
            // When the app is running under the dotnet host, the host is relaunched with the
            // application's dll path as its first argument, followed by the original arguments.
            if (Path.GetFileNameWithoutExtension(currentPath).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            {
                startInfo.FileName = currentPath;
                string assemblyPath = Path.Combine(AppContext.BaseDirectory, "Windows Connection Performance Suite.dll");
                string argStr = args != null && args.Length > 0 ? " " + string.Join(" ", args) : "";
                startInfo.Arguments = $"\"{assemblyPath}\"{argStr}";
            }
            else
            {
                startInfo.FileName = currentPath;
                if (args != null && args.Length > 0)
                {
                    startInfo.Arguments = string.Join(" ", args);
                }
            }
            return Process.Start(startInfo) != null;
        }
        catch { return false; }
    }

    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--ui-test")
        {
            // A WinForms process has no console of its own, so attaching to the parent's console
            // lets test output reach the terminal that launched it.
            AttachConsole(ATTACH_PARENT_PROCESS);
            // AutoFlush pushes each write out at once, so output is not lost when Environment.Exit
            // ends the process.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Environment.Exit(UiSmokeTests.Run());
            return;
        }
        if (args.Length > 0 && (args[0] == "--test" || args[0] == "/self-test"))
        {
            AttachConsole(ATTACH_PARENT_PROCESS);
            try { Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }); } catch { }
            Environment.Exit(SelfTests.Run());
            return;
        }
        AppIconHelper.InitializeAppUserModelId();
        ApplicationConfiguration.Initialize();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (!NetworkService.IsAdministrator())
        {
            // If an elevated copy started, this unelevated instance returns at once and leaves the
            // window to that copy.
            if (RelaunchAsAdmin(args)) return;
            var res = MessageBox.Show(
                "Windows Connection Performance Suite requires Administrator privileges to apply system network changes.\r\n\r\n" +
                "Would you like to continue in Read-Only Mode to inspect configuration and view performance metrics without write privileges?",
                "Administrator Elevation Required",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            // Any answer other than Yes ends the program without opening a window.
            if (res != DialogResult.Yes) return;
        }
        var splash = new SplashScreenForm();
        splash.Show();
        splash.UpdateProgress(5, "Starting Windows Connection Performance Suite...");
        Application.Run(new MainForm(splash) { WindowState = FormWindowState.Maximized });
    }
}
