/*
 * Holds helpers for a Windows network tuning tool: a crowding score for scanned Wi-Fi channels, a
 * repair routine that resets DNS, ARP, routes, Winsock and TCP/IP once a restore point is made, a
 * direct-cable static addressing helper with a DHCP revert, window icon loading, the in-memory
 * settings state, and a checksummed backup store. The repair and bridge routines run inside
 * NetworkService.Attempt and report progress through BackupService.LogAudit. AppState's
 * BuildSnapshotSettings output can become a BackupSnapshot through CreateSnapshot. While a journal
 * scope from BeginJournal is open, Record adds recovery entries to that snapshot and rewrites its
 * file. Backups are loaded, exported or imported only after Validate passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker;

public static class WifiChannelAdvisor
{
    /// <summary>
    /// Returns one score per distinct channel, in ascending channel order; an empty input list
    /// gives an empty result.
    /// </summary>
    public static List<ChannelCrowdingScore> AnalyzeCrowding(List<WifiNetworkInfo> networks)
    {
        var scores = new List<ChannelCrowdingScore>();
        // Every group has at least one network, so the Count and Max calls below always have data.
        var channelGroups = networks.GroupBy(n => n.Channel).OrderBy(g => g.Key);

        foreach (var group in channelGroups)
        {
            int ssidCount = group.Count();
            // The strongest signal on the channel is kept, not an average, so one loud nearby AP
            // dominates the reported figure.
            int maxSignal = group.Max(n => n.SignalPercent);

            string severity;
            // Thresholds are by AP count alone: 1 is clean, 2–3 moderate, 4–5 congested, 6 or more
            // severe. For example, 4 networks on channel 6 fall through to "Congested" whatever
            // their signal strength.
            if (ssidCount == 1)
            {
                severity = "Clean (Single AP - Minimal Interference)";
            }
            else if (ssidCount <= 3)
            {
                severity = "Moderate (Low Co-Channel Contention)";
            }
            else if (ssidCount <= 5)
            {
                severity = "Congested (Frequent Airtime Collisions)";
            }
            else
            {
                severity = "Severe Overlap (Heavy Packet Retransmissions)";
            }

            scores.Add(new ChannelCrowdingScore(group.Key, ssidCount, maxSignal, severity));
        }

        return scores;
    }
}

public static class NetworkRepairWizard
{
    public static (bool Success, string Message) ExecuteFullRepair()
    {
        // The lambda below holds the steps and the string after it is the success message.
        return NetworkService.Attempt(() =>
        {
            var restoreResult = NetworkService.CreateRestorePoint();
            // Throwing here stops the lambda before any reset command runs, so the stack is never
            // changed without a restore point.
            if (!restoreResult.Success)
            {
                throw new InvalidOperationException("Repair aborted: Unable to verify Windows System Restore Point. " + restoreResult.Message);
            }

            BackupService.LogAudit("Initiated One-Click Network Stack & Routing Repair Wizard with verified restore point.");

            // Execute step-by-step resets, logging non-fatal failures
            RunStep("Flush DNS Cache", () => NetworkService.RunCommand("ipconfig", "/flushdns"));
            // Each RunStep catches its own exception, so a failing step is logged and the later
            // resets still run in this fixed order.
            RunStep("Delete ARP Cache", () => NetworkService.RunCommand("netsh", "interface ip delete arpcache"));
            RunStep("Reset Route Table", () => NetworkService.RunCommand("route", "-f"));
            RunStep("Reset Winsock Catalog", () => NetworkService.RunCommand("netsh", "winsock reset"));
            // Use absolute System.IO.Path.GetTempPath() to prevent relative log creation in SYSTEM32.
            var logPath = Path.Combine(Path.GetTempPath(), "fennorio_repair_reset.log");
            // The reset log path is quoted because the temp folder can contain spaces.
            RunStep("Reset TCP/IP Stack", () => NetworkService.RunCommand("netsh", $"int ip reset \"{logPath}\""));

            BackupService.LogAudit("Completed One-Click Network Stack & Routing Repair Wizard.");
        }, "Full network stack repair executed (Restore Point, ARP, DNS, Routing, Winsock). Restart Windows to complete reactivation.");
    }

    /// <summary>
    /// Runs one action and turns any exception it throws into an audit-log warning instead of
    /// passing it on.
    /// </summary>
    internal static void RunStep(string stepName, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            BackupService.LogAudit("Repair Wizard warning during " + stepName + ": " + ex.Message);
        }
    }
}

public static class DirectLanBridge
{
    /// <summary>
    /// The two peers get fixed addresses in the same /24, .1 for the host and .2 for the other
    /// side, so both ends must pick opposite roles to reach each other.
    /// </summary>
    public static (bool Success, string Message) ConfigureDirectPeer(string adapterName, string adapterId, bool isHost)
    {
        string ip = isHost ? "192.168.123.1" : "192.168.123.2";
        // The subnet string appears only in the log and result messages; the scripts use the
        // prefix length 24 instead.
        string subnet = "255.255.255.0";

        // Each PowerShell script is prefixed with RecoveryService.AdapterScript(adapterId), and
        // the commands after it refer to $a.ifIndex.
        return NetworkService.Attempt(() =>
        {
            // Capture previous DHCP state
            var wasDhcp = CommandRunner.PowerShell(
                RecoveryService.AdapterScript(adapterId) + "(Get-NetIPInterface -InterfaceIndex $a.ifIndex -AddressFamily IPv4).Dhcp -eq 'Enabled'", 
                30000).Trim();

            // The captured DHCP state is only written to this audit entry and is not used to
            // restore anything later.
            BackupService.LogAudit($"Direct LAN Bridge configuring on {adapterName}: Assigning {ip}/24 (Previous DHCP: {wasDhcp}).");

            // Static assignment script (no gateway/DNS defined)
            CommandRunner.PowerShell(RecoveryService.AdapterScript(adapterId) +
                $"New-NetIPAddress -InterfaceIndex $a.ifIndex -IPAddress '{ip}' -PrefixLength 24 -SkipAsSource $false -PolicyStore ActiveStore -ErrorAction SilentlyContinue; " +
                $"Set-NetIPAddress -InterfaceIndex $a.ifIndex -IPAddress '{ip}' -PrefixLength 24 -ErrorAction SilentlyContinue",
                30000);

            // Set MTU 1500
            VerifiedOperations.Mtu(adapterId, 1500);

            BackupService.LogAudit($"Direct LAN Bridge active on {adapterName} with IP {ip}/{subnet}.");
        }, $"Direct LAN Hotseat Bridge configured on {adapterName} with IP {ip}/{subnet}. Connect direct Ethernet cable to peer PC.");
    }

    /// <summary>
    /// Clears the static IPv4 addresses, turns DHCP and automatic DNS back on, restarts the
    /// adapter, and then sets the MTU to 1500 again.
    /// </summary>
    public static (bool Success, string Message) RevertToDhcp(string adapterName, string adapterId)
    {
        return NetworkService.Attempt(() =>
        {
            CommandRunner.PowerShell(RecoveryService.AdapterScript(adapterId) +
                "Remove-NetIPAddress -InterfaceIndex $a.ifIndex -AddressFamily IPv4 -Confirm:$false -ErrorAction SilentlyContinue; " +
                "Set-NetIPInterface -InterfaceIndex $a.ifIndex -AddressFamily IPv4 -Dhcp Enabled; " +
                "Set-DnsClientServerAddress -InterfaceIndex $a.ifIndex -ResetServerAddresses; " +
                "Restart-NetAdapter -Name $a.Name -Confirm:$false",
                30000);

            // This MTU call runs after the adapter restart in the script above.
            VerifiedOperations.Mtu(adapterId, 1500);
            BackupService.LogAudit($"Direct LAN Bridge reverted on {adapterName}: Reset to Automatic DHCP.");
        }, $"Reverted {adapterName} back to Automatic DHCP / Dynamic IP configuration.");
    }
}

public static class AppIconHelper
{
    /// <summary>
    /// Holds the first icon that loads successfully; a failed lookup leaves it null, so the next
    /// call searches again.
    /// </summary>
    private static Icon? _cachedIcon;
    private static readonly object _syncLock = new();

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, nint wParam, IntPtr lParam);
    [System.Runtime.InteropServices.DllImport("shell32.dll", SetLastError = true)]
    private static extern void SetCurrentProcessExplicitAppUserModelID([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string AppID);

    /// <summary>
    /// WM_SETICON with ICON_SMALL and ICON_BIG sets the title-bar and taskbar icons separately,
    /// which is why both are sent.
    /// </summary>
    private const int WM_SETICON = 0x0080;
    private const int ICON_SMALL = 0;
    private const int ICON_BIG = 1;

    /// <summary>
    /// This ID is passed to SetCurrentProcessExplicitAppUserModelID, which gives the process an
    /// explicit identity that Windows uses to group its taskbar windows.
    /// </summary>
    public const string AppUserModelId = "FennoRio.TCPPerformanceSuite";

    /// <summary>
    /// Failures are only traced, so startup goes on without the explicit ID.
    /// </summary>
    public static void InitializeAppUserModelId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"Could not register AppUserModelID: {ex.Message}");
        }
    }

    /// <summary>
    /// The lock ensures that concurrent callers load the icon only once and then share the same
    /// cached instance.
    /// </summary>
    public static Icon? GetAppIcon()
    {
        lock (_syncLock)
        {
            if (_cachedIcon is not null) return _cachedIcon;

            try
            {
                var assembly = typeof(AppIconHelper).Assembly;
                
                // 1. Try loading from embedded resources first
                var resourceNames = assembly.GetManifestResourceNames();
                // The first resource name ending in app.ico is used, ignoring case, so a
                // namespaced name such as Assets.app.ico also matches.
                foreach (var resourceName in resourceNames)
                {
                    if (resourceName.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase))
                    {
                        using var stream = assembly.GetManifestResourceStream(resourceName);
                        if (stream is not null)
                        {
                            _cachedIcon = new Icon(stream);
                            return _cachedIcon;
                        }
                    }
                }
                
                // 2. Try loading from file path in application directory
                var baseDir = AppContext.BaseDirectory;
                var icoPath = Path.Combine(baseDir, "app.ico");
                if (File.Exists(icoPath))
                {
                    _cachedIcon = new Icon(icoPath);
                    return _cachedIcon;
                }
                
                // 3. Try loading from relative property path
                if (File.Exists("app.ico"))
                {
                    _cachedIcon = new Icon("app.ico");
                    return _cachedIcon;
                }
                
                // 4. Extract from compiled executable itself
                var exePath = Environment.ProcessPath ?? Application.ExecutablePath;
                if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                {
                    _cachedIcon = Icon.ExtractAssociatedIcon(exePath);
                    return _cachedIcon;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"Failed to load application icon: {ex.Message}");
            }

            // Reached when every source fails or throws; callers must handle the null.
            return null;
        }
    }

    /// <summary>
    /// Sets Form.Icon and also sends the icon to the native window. If the handle does not exist
    /// yet, that step is deferred to HandleCreated, which also fires again whenever the handle is
    /// recreated.
    /// </summary>
    public static void ApplyToForm(Form form)
    {
        var icon = GetAppIcon();
        if (icon is null) return;

        form.Icon = icon;

        if (form.IsHandleCreated)
        {
            StampWindowIcons(form.Handle, icon);
        }
        else
        {
            form.HandleCreated += (s, e) =>
            {
                if (form.IsHandleCreated)
                {
                    StampWindowIcons(form.Handle, icon);
                }
            };
        }
    }

    public static void StampWindowIcons(IntPtr hWnd, Icon icon)
    {
        // A zero handle means there is no window to send to, so nothing is done.
        if (hWnd == IntPtr.Zero || icon is null) return;

        try
        {
            SendMessage(hWnd, WM_SETICON, ICON_SMALL, icon.Handle);
            SendMessage(hWnd, WM_SETICON, ICON_BIG, icon.Handle);
        }
        catch
        {
            // Ignore if we can't stamp the active window handle icons
        }
    }
}
/// <summary>
/// Holds the values read from the system (TCP and adapter settings) and the user's pending changes.
/// Every dictionary matches keys without regard to case.
/// </summary>
public sealed class AppState
{
    public List<NetworkAdapterInfo> Adapters { get; set; } = [];
    public NetworkAdapterInfo? SelectedAdapter { get; set; }
    public Dictionary<string, string> CurrentTcpSettings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> CurrentAdapterSettings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, PendingChange> PendingChanges { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Copies the TCP settings and adds adapter settings under an "Adapter_" prefix, but only while
    /// an adapter is selected. For example, an adapter key "Jumbo" becomes "Adapter_Jumbo".
    /// </summary>
    public Dictionary<string, string> BuildSnapshotSettings()
    {
        var snapshot = new Dictionary<string, string>(CurrentTcpSettings, StringComparer.OrdinalIgnoreCase);

        if (SelectedAdapter is not null)
        {
            foreach (var kv in CurrentAdapterSettings)
            {
                snapshot[$"Adapter_{kv.Key}"] = kv.Value;
            }
        }

        return snapshot;
    }

    /// <summary>
    /// Looks up in this order: a real adapter value, a real TCP value, then a raw "default: N/A"
    /// placeholder, then alias keys, then a human-readable TCP key. It returns an empty string if
    /// nothing matches.
    /// </summary>
    public string GetCurrentValue(string key)
    {
        if (CurrentAdapterSettings.TryGetValue(key, out var adapterVal) &&
            !string.IsNullOrWhiteSpace(adapterVal) &&
            !adapterVal.Equals("default: N/A", StringComparison.OrdinalIgnoreCase))
        {
            return adapterVal;
        }

        if (CurrentTcpSettings.TryGetValue(key, out var tcpVal) &&
            !string.IsNullOrWhiteSpace(tcpVal) &&
            !tcpVal.Equals("default: N/A", StringComparison.OrdinalIgnoreCase))
        {
            return tcpVal;
        }

        // At this point a non-blank value can only be the "default: N/A" placeholder, which is
        // returned only when no real value exists.
        if (!string.IsNullOrWhiteSpace(adapterVal)) return adapterVal;
        if (!string.IsNullOrWhiteSpace(tcpVal)) return tcpVal;

        // Robust fallback mapping (handle plural/singular variations in collected keys)
        if (key.Equals("HostPriority", StringComparison.OrdinalIgnoreCase) &&
            CurrentTcpSettings.TryGetValue("HostsPriority", out var hostsPriority))
        {
            return hostsPriority;
        }
        if (key.Equals("HostsPriority", StringComparison.OrdinalIgnoreCase) &&
            CurrentTcpSettings.TryGetValue("HostPriority", out var hostPriority))
        {
            return hostPriority;
        }
        if (key.Equals("Size", StringComparison.OrdinalIgnoreCase) &&
            CurrentTcpSettings.TryGetValue("LanmanServerSize", out var lanmanServerSize))
        {
            return lanmanServerSize;
        }
        if (key.Equals("LanmanServerSize", StringComparison.OrdinalIgnoreCase) &&
            CurrentTcpSettings.TryGetValue("Size", out var size))
        {
            return size;
        }

        // Maps short keys to longer display-style names. For example, "AutoTuningLevel" is then
        // looked up as "Receive Window Auto-Tuning Level" in the TCP settings.
        var readableKey = key switch
        {
            "AutoTuningLevel" => "Receive Window Auto-Tuning Level",
            "CongestionProvider" => "Add-On Congestion Control Provider",
            "ReceiveSideScaling" => "Receive-Side Scaling State",
            "ReceiveSegmentCoalescing" => "Receive Segment Coalescing State",
            "EcnCapability" => "ECN Capability",
            "Timestamps" => "RFC 1323 Timestamps",
            "InitialRto" => "Initial RTO",
            "MaxSynRetransmissions" => "Max SYN Retransmissions",
            "NonSackRttResiliency" => "Non Sack Rtt Resiliency",
            _ => key
        };

        return CurrentTcpSettings.TryGetValue(readableKey, out var v) ? v : "";
    }
}

public static class BackupService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly object Gate = new();
    /// <summary>
    /// The active journal snapshot is held per async flow, so only code running in the flow that
    /// called BeginJournal, or flows started from it, adds entries to that snapshot.
    /// </summary>
    private static readonly AsyncLocal<BackupSnapshot?> Current = new();

    public static string? TestDirectory { get; set; }
    /// <summary>
    /// Setting TestDirectory moves backups and logs under another root.
    /// </summary>
    private static string BaseDirectory => TestDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FennoRio.com TCP Tweaker");
    public static string BackupDirectory => Path.Combine(BaseDirectory, "Backups");
    public static string LogDirectory => Path.Combine(BaseDirectory, "Logs");
    public static string AuditLogPath => Path.Combine(LogDirectory, "audit.log");

    public static BackupSnapshot CreateSnapshot(Dictionary<string, string> settings, string label = "automatic")
    {
        // A blank label becomes "automatic". The settings are copied into a new case-insensitive
        // dictionary, so later changes to the caller's dictionary are not included.
        var snapshot = new BackupSnapshot { Label = string.IsNullOrWhiteSpace(label) ? "automatic" : label, Settings = new(settings, StringComparer.OrdinalIgnoreCase) };
        Save(snapshot);
        return snapshot;
    }

    /// <summary>
    /// Dispose the returned scope to end the journal; until then every Record call goes into this
    /// snapshot.
    /// </summary>
    public static IDisposable BeginJournal(BackupSnapshot snapshot)
    {
        Current.Value = snapshot;
        return new JournalScope();
    }

    public static void Record(RecoveryEntry entry)
    {
        lock (Gate)
        {
            RecoveryService.Validate(entry);
            // With no open journal, a fresh snapshot is used, so the entry is saved alone instead
            // of joining an existing backup.
            var snapshot = Current.Value ?? new BackupSnapshot();
            // An entry with the same Kind, Target and Name as one already recorded is skipped, but
            // the snapshot is still saved.
            if (!snapshot.Recovery.Any(e => e.Kind == entry.Kind && e.Target == entry.Target && e.Name == entry.Name))
            {
                snapshot.Recovery.Add(entry);
            }
            Save(snapshot);
        }
    }

    private sealed class JournalScope : IDisposable
    {
        public void Dispose()
        {
            Current.Value = null;
        }
    }

    /// <summary>
    /// Serializes a fixed subset of fields, with settings sorted by ordinal key, so dictionary
    /// order does not change the hash. Label and Sha256 are not hashed, so changing them does not
    /// change the checksum.
    /// </summary>
    public static string Hash(BackupSnapshot snapshot)
    {
        var stable = JsonSerializer.Serialize(new
        {
            snapshot.SchemaVersion,
            snapshot.Id,
            snapshot.Timestamp,
            snapshot.MachineName,
            snapshot.OsVersion,
            Settings = snapshot.Settings.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray(),
            snapshot.Recovery
        });
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(stable)));
    }

    public static void Validate(BackupSnapshot snapshot)
    {
        // Requires schema 2, non-null settings and recovery lists, at most 4096 entries, and an Id
        // of exactly 8 hex digits.
        if (snapshot.SchemaVersion != 2 || snapshot.Settings is null || snapshot.Recovery is null || snapshot.Recovery.Count > 4096 || snapshot.Id.Length != 8 || !snapshot.Id.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Unsupported backup schema. Legacy display-only backups cannot be restored safely.");
        }
        if (!string.Equals(snapshot.Sha256, Hash(snapshot), StringComparison.Ordinal)) throw new InvalidDataException("Backup checksum mismatch.");
        foreach (var entry in snapshot.Recovery) RecoveryService.Validate(entry);
    }

    private static void Save(BackupSnapshot snapshot)
    {
        Directory.CreateDirectory(BackupDirectory);
        // The hash is set before serializing, so the stored Sha256 matches the content written.
        snapshot.Sha256 = Hash(snapshot);
        var target = Path.Combine(BackupDirectory, $"tcp-tweaker-{snapshot.Id}.json");
        var temp = target + ".tmp";
        // Writing to a .tmp file and then moving it over the target means a reader never sees a
        // half-written backup.
        File.WriteAllText(temp, JsonSerializer.Serialize(snapshot, JsonOptions));
        File.Move(temp, target, overwrite: true);
    }

    public static List<(string Path, BackupSnapshot Snapshot)> LoadAllBackups()
    {
        var results = new List<(string Path, BackupSnapshot Snapshot)>();
        if (!Directory.Exists(BackupDirectory)) return results;

        // Files are visited newest first by last write time, so the result list is ordered the
        // same way.
        foreach (var path in Directory.GetFiles(BackupDirectory, "*.json").OrderByDescending(File.GetLastWriteTimeUtc))
        {
            try
            {
                var snapshot = JsonSerializer.Deserialize<BackupSnapshot>(File.ReadAllText(path)) ?? throw new InvalidDataException();
                Validate(snapshot);
                // Valid backups with no recovery entries are left out silently; only invalid files
                // are logged.
                if (snapshot.Recovery.Count > 0) results.Add((path, snapshot));
            }
            catch (Exception ex)
            {
                LogAudit($"Backup rejected: {Path.GetFileName(path)}: {ex.Message}");
            }
        }
        return results;
    }

    public static bool ExportSnapshot(BackupSnapshot snapshot, string targetPath)
    {
        Validate(snapshot);
        File.WriteAllText(targetPath, JsonSerializer.Serialize(snapshot, JsonOptions));
        return true;
    }

    public static bool ExportBackup(string sourcePath, string targetPath)
    {
        // The source is checked before copying, and any failure is logged with false returned,
        // unlike ExportSnapshot, which lets exceptions reach the caller.
        try { Validate(JsonSerializer.Deserialize<BackupSnapshot>(File.ReadAllText(sourcePath)) ?? throw new InvalidDataException()); File.Copy(sourcePath, targetPath, true); return true; }
        catch (Exception ex) { LogAudit("Export failed: " + ex.Message); return false; }
    }

    public static BackupSnapshot? ImportBackup(string sourcePath)
    {
        try
        {
            // The limit is 8 × 1024 × 1024 = 8,388,608 bytes, checked before the file is read.
            if (new FileInfo(sourcePath).Length > 8 * 1024 * 1024) throw new InvalidDataException("Backup is too large.");
            var snapshot = JsonSerializer.Deserialize<BackupSnapshot>(File.ReadAllText(sourcePath));
            if (snapshot is null) throw new InvalidDataException();
            Validate(snapshot);
            // The first 8 characters of an "N"-format GUID are hex digits, so the new Id passes
            // Validate. Because Id is hashed, Save then recomputes the checksum, and the import
            // lands in a new file rather than overwriting the source's name.
            snapshot.Id = Guid.NewGuid().ToString("N")[..8];
            Save(snapshot);
            return snapshot;
        }
        catch (Exception ex) { LogAudit("Import rejected: " + ex.Message); return null; }
    }

    /// <summary>
    /// Appends a local ISO-8601 timestamped line. Only IO and access errors are caught and traced;
    /// any other exception reaches the caller.
    /// </summary>
    public static void LogAudit(string message)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            File.AppendAllText(AuditLogPath, $"[{DateTime.Now:O}] {message}{Environment.NewLine}");
        }
        catch (IOException ex)
        {
            System.Diagnostics.Trace.WriteLine("Failed to write audit log (IO): " + ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            System.Diagnostics.Trace.WriteLine("Failed to write audit log (Access): " + ex.Message);
        }
    }

    public static string ReadAuditLogs()
    {
        // When no log exists, a placeholder sentence is returned instead of an empty string.
        if (!File.Exists(AuditLogPath)) return "No audit logs recorded yet.";
        return File.ReadAllText(AuditLogPath);
    }
}
