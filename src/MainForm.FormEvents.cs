/*
 * Handles the main form's lifecycle and a few UI events, and defines the RWIN preset table and the
 * record that holds one inspection snapshot. When the form is first shown, it starts the initial
 * data load and keeps the task in InitialInspection. It closes the splash screen whether that load
 * succeeds or throws. Closing is refused while an inspection is running (the inspection is
 * cancelled instead) or while the user keeps unsaved hosts edits. Only when a close goes ahead is
 * a running speed test cancelled.
 */
using System.Diagnostics;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Ordered by ascending Value, with 0 meaning no override. Above 65,535 each step doubles the
    /// last, so shift factor n is 65,536 × 2^n (for example, 1 MB = 65,536 × 16 is factor 4). The
    /// last entry is capped at 0x3FFFFFFF instead of doubling.
    /// </summary>
    public static readonly RwinStepInfo[] RwinSteps =
    [
        new(0, "Default (Auto / Dynamic)", "No registry override; Windows TCP stack dynamically auto-tunes RWIN via BDP."),
        new(16_384, "16,384 Bytes (16 KB - Minimum)", "Minimum recommended RWIN. Constrains receive buffer for low-memory or high-loss links."),
        new(32_768, "32,768 Bytes (32 KB)", "Conservative buffer size for low-bandwidth connections."),
        new(65_535, "65,535 Bytes (64 KB - Standard 16-bit)", "Maximum standard unscaled TCP window. Classic default for dial-up & legacy networks."),
        new(131_072, "131,072 Bytes (128 KB)", "Window Scale shift factor 1. Good for basic DSL lines."),
        new(262_144, "262,144 Bytes (256 KB)", "Window Scale shift factor 2. Low bufferbloat broadband."),
        new(524_288, "524,288 Bytes (512 KB)", "Window Scale shift factor 3. Moderate cable and broadband."),
        new(1_048_576, "1,048,576 Bytes (1 MB)", "Window Scale shift factor 4. Recommended for 25-50 Mbps connections."),
        new(2_097_152, "2,097,152 Bytes (2 MB)", "Window Scale shift factor 5. Recommended for 50-100 Mbps connections."),
        new(4_194_304, "4,194,304 Bytes (4 MB)", "Window Scale shift factor 6. Recommended for 100-250 Mbps connections."),
        new(8_388_608, "8,388,608 Bytes (8 MB)", "Window Scale shift factor 7. Recommended for 250-500 Mbps connections."),
        new(16_777_216, "16,777,216 Bytes (16 MB - Default Max)", "Window Scale shift factor 8. Standard maximum window for Windows Auto-Tuning."),
        new(33_554_432, "33,554,432 Bytes (32 MB)", "Window Scale shift factor 9. Sustained gigabit throughput."),
        new(67_108_864, "67,108,864 Bytes (64 MB - High-Speed)", "Window Scale shift factor 10. Maximum window supported by Windows Experimental auto-tuning."),
        new(134_217_728, "134,217,728 Bytes (128 MB)", "Window Scale shift factor 11. Multi-gigabit 2.5G/5G connections."),
        new(268_435_456, "268,435,456 Bytes (256 MB)", "Window Scale shift factor 12. High-throughput 10 Gbps networks."),
        new(536_870_912, "536,870,912 Bytes (512 MB)", "Window Scale shift factor 13. Data center and high-performance links."),
        new(1_073_741_823, "1,073,741,823 Bytes (1 GB - Maximum)", "Window Scale shift factor 14 (0x3FFFFFFF). Absolute maximum DWORD value allowed in Windows registry.")
    ];

    public record RwinStepInfo(int Value, string DisplayText, string DetailText);
    /// <summary>
    /// Bundles everything one inspection pass gathers so it can be handed over as a single value.
    /// The trailing binding and precedence fields have defaults, so callers may leave them out.
    /// </summary>
    private sealed record InspectionState(List<NetworkAdapterInfo> Adapters, NetworkAdapterInfo Selected, Dictionary<string, string> Tcp, Dictionary<string, string> Adapter, string DriverPath, Dictionary<string, DriverPropertyState> Driver, bool? Wifi, string Hosts, List<string> Qos, List<(string AdapterKey, BackupSnapshot Backup)> Backups, string Logs, List<string> Notices, bool? Ipv6Binding = null, bool? Ipv4Binding = null, bool Ipv4Precedence = false);

    private void LaunchExternalTcpOptimizer()
    {
        // Checks the application's base directory first and then the working directory. The first
        // existing file wins, and the result is null if neither has one.
        string optimizerPath = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "TCPOptimizer.exe"),
            Path.Combine(Environment.CurrentDirectory, "TCPOptimizer.exe")
        }.FirstOrDefault(File.Exists);

        if (optimizerPath != null)
        {
            try
            {
                // Launch failures are shown to the user through ShowError instead of escaping the
                // click handler.
                Process.Start(new ProcessStartInfo(optimizerPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowError("Failed to launch TCP Optimizer", ex);
            }
        }
        else
        {
            MessageBox.Show(this, "TCPOptimizer.exe was not found in the application directory.\r\n\r\nYou can place an independently supplied TCPOptimizer.exe in the application folder to launch it directly from here.", "External TCP Optimizer", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// The flag is set before the task is created, so code that checks InitialInspectionStarted
    /// sees it while the load is still under way.
    /// </summary>
    private async void Form_Shown(object? sender, EventArgs e)
    {
        InitialInspectionStarted = true;
        InitialInspection = LoadInitialDataAsync();
        try
        {
            await InitialInspection;
        }
        finally
        {
            // This runs in finally so a failed or cancelled load still closes the splash screen
            // and brings the form to the front.
            if (splashScreen is not null && !splashScreen.IsDisposed)
            {
                splashScreen.FinishAndClose();
            }
            Activate();
            BringToFront();
        }
    }

    private void Form_FormClosed(object? sender, FormClosedEventArgs e)
    {
        // Removes the application-wide mouse wheel filter so it does not keep handling messages
        // after the form is gone.
        Application.RemoveMessageFilter(mouseWheelFilter);
        if (splashScreen is not null && !splashScreen.IsDisposed)
        {
            splashScreen.Dispose();
        }
    }

    private void Form_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // A running inspection blocks the close and is cancelled instead, so the user must close
        // again once it stops. The unsaved-hosts prompt is reached only when no inspection is
        // running.
        if (inspectionCancellation is not null)
        {
            inspectionCancellation.Cancel();
            e.Cancel = true;
            return;
        }
        if (hostsEdits.IsDirty(hostsEditorBox.Text) && MessageBox.Show(this, "Discard unsaved hosts edits and close?", "Unsaved hosts edits", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        // Reached only once the close is confirmed, so a declined close leaves the speed test
        // running.
        speedTestCts?.Cancel();
    }

    private void CancelInspection_Click(object? sender, EventArgs e) => inspectionCancellation?.Cancel();

    /// <summary>
    /// Recomputed on every keystroke by comparing the editor text against the tracked hosts edits.
    /// </summary>
    private void HostsEditor_TextChanged(object? sender, EventArgs e)
        => hostsStatusLabel.Text = hostsEdits.IsDirty(hostsEditorBox.Text)
            ? "Unsaved hosts edits — refresh will preserve them."
            : "No unsaved hosts edits.";
}
