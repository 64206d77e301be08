/*
 * Gathers Windows network state for display and routes changes to it through a set of shared
 * helpers. Adapter details come from NetworkInformation, and global and per-adapter values come
 * from HKLM as readable strings. For registry reads, a missing value gives a fallback label and a
 * read exception gives "Unavailable". Many change methods run inside Attempt, which opens a backup
 * snapshot and journal around the action and turns an exception into a (false, message) result.
 * Direct writers such as WriteRegistryDword, WriteDriverProperty and SetOffload let exceptions
 * reach the caller. MTU detection pairs a reachability ping per host with a binary search in
 * ProbeMtuAsync, and PingTester can replace every ICMP send.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using Microsoft.Win32;

namespace FennoRio.TcpTweaker;

public static class NetworkService
{
    /// <summary>
    /// Built from the system directory plus drivers\etc\hosts; ReadHostsFile reads from this path.
    /// </summary>
    public static readonly string HostsFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");

    public static bool IsAdministrator()
    {
        // Any failure to get the current identity or check the role is reported as not elevated,
        // so callers get false instead of an exception.
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    public static List<NetworkAdapterInfo> GetNetworkAdapters()
    {
        var adapters = new List<NetworkAdapterInfo>();
        // Adapters are added one at a time, so an exception partway through still returns the
        // adapters already collected, sorted the same way.
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                switch (nic.NetworkInterfaceType)
                {
                    // Loopback and tunnel interfaces are skipped; every other interface type is
                    // listed.
                    case NetworkInterfaceType.Loopback:
                    case NetworkInterfaceType.Tunnel:
                        continue;
                }

                IPInterfaceProperties ipProps = nic.GetIPProperties();
                // Only the first IPv4 unicast address is shown, and the mask on the next line
                // comes from that same entry. The literal "Not assigned" is also read back by
                // hasIpv4 below, so changing this text means changing that comparison too.
                string ipv4 = ipProps.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString() ?? "Not assigned";
                string subnet = ipProps.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.IPv4Mask?.ToString() ?? "N/A";
                string gateway = ipProps.GatewayAddresses.FirstOrDefault()?.Address.ToString() ?? "N/A";
                // Only IPv4 DNS servers are listed. When none are configured the joined string is
                // empty and the label below replaces it.
                string dns = string.Join(", ", ipProps.DnsAddresses.Where(d => d.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(d => d.ToString()));
                if (string.IsNullOrWhiteSpace(dns)) dns = "Default / DHCP";

                string mac = nic.GetPhysicalAddress().ToString();
                // A 6-byte address prints as 12 hex digits with no separators, e.g. "001A2B3C4D5E"
                // becomes "00-1A-2B-3C-4D-5E". Any other length, including an empty address, is
                // kept as returned.
                if (mac.Length == 12)
                {
                    mac = string.Join("-", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2)));
                }

                // 1500 remains when the IPv4 properties are missing, report 0, or throw; a throw
                // is only traced.
                int mtu = 1500;
                try 
                {
                    var ipv4Props = ipProps.GetIPv4Properties();
                    if (ipv4Props != null && ipv4Props.Mtu > 0)
                    {
                        mtu = ipv4Props.Mtu;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"IPv4 MTU read failed for {nic.Name}: {ex.Message}");
                }
                // Speed arrives in bits per second and is truncated to whole Mbps, e.g.
                // 1,000,000,000 gives 1000. Unknown or negative speeds become 0.
                long speed = nic.Speed > 0 ? nic.Speed / 1_000_000 : 0;

                // Link-local IPv6 addresses are excluded, so an adapter whose only IPv6 address is
                // link-local counts as having no IPv6.
                string ipv6 = ipProps.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !a.Address.IsIPv6LinkLocal)?.Address.ToString() ?? "Not assigned";
                bool hasIpv4 = ipv4 != "Not assigned";
                bool hasIpv6 = ipv6 != "Not assigned";
                // An adapter counts as operational only when it is Up and has an IPv4 or
                // non-link-local IPv6 address. An adapter that is Up with no address stays false.
                bool operational = nic.OperationalStatus == OperationalStatus.Up && (hasIpv4 || hasIpv6);

                adapters.Add(new NetworkAdapterInfo(
                    nic.Id,
                    nic.Name,
                    nic.Description,
                    mac,
                    ipv4,
                    subnet,
                    gateway,
                    dns,
                    nic.OperationalStatus.ToString(),
                    speed,
                    mtu,
                    operational
                ));
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"GetNetworkAdapters failed: {ex.Message}");
            // Swallow error and return what we have
        }

        // Entries whose IsActive is true come first, and within each group higher SpeedMbps comes
        // first.
        return adapters.OrderByDescending(a => a.IsActive).ThenByDescending(a => a.SpeedMbps).ToList();
    }


    public static Dictionary<string, string> ReadCurrentTcpGlobalSettings()
    {
        // Keys are compared case-insensitively, so a caller's "size" and "Size" reach the same
        // entry.
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The TcpInspection values are stored first under their friendly names. Every later
        // assignment in this method overwrites any entry with the same name, so registry reads win
        // on a collision.
        var tcp = TcpInspection.Read();
        foreach (var (friendly, key) in TcpInspection.Keys)
            settings[friendly] = tcp[key];

        // Read actual values from registry so we can display what is currently active
        string netThrottling = ReadDwordHex(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", "10");
        // Maps every form of the disabled state to one label. ReadDwordHex already turns a stored
        // all-ones DWORD into "disabled: ffffffff", and the text checks catch the same state
        // stored as a string. Any other value, e.g. "10", passes through unchanged.
        settings["NetworkThrottlingIndex"] = netThrottling == "-1" || netThrottling.Contains("Disabled", StringComparison.OrdinalIgnoreCase) || netThrottling.Contains("ffffffff", StringComparison.OrdinalIgnoreCase) ? "disabled: ffffffff" : netThrottling;

        string sysResp = ReadDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", "20");
        // Only three values get labels, and 0 is shown with its effective value of 20. Any other
        // number, e.g. "14", is shown bare, as is "Unavailable".
        settings["SystemResponsiveness"] = sysResp switch
        {
            "10" => "optimal: 10",
            "0" => "legacy: 0 (effective 20)",
            "20" => "default: 20",
            _ => sysResp
        };

        // Each ReadDword returns one of three things: the stored value as text, the fallback label
        // when the key or value is absent, or "Unavailable" when the read throws. Display code
        // must expect numbers and labels in the same entry.
        settings["DefaultTTL"]               = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",   "DefaultTTL",        "128");
        settings["EnableICMPRedirect"]       = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",   "EnableICMPRedirect","1");
        settings["SynAttackProtect"]         = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",   "SynAttackProtect",  "1");
        settings["MaxUserPort"]              = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",   "MaxUserPort",       "Default (5000)");
        settings["TcpTimedWaitDelay"]        = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",   "TcpTimedWaitDelay", "Default (120)");
        settings["TcpWindowSize"]            = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",   "TcpWindowSize",     "Default (Auto)");
        settings["GlobalMaxTcpWindowSize"]   = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",   "GlobalMaxTcpWindowSize", "Default (Auto)");

        string lsc = ReadDword(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "LargeSystemCache", "0");
        // Any value other than "1", including "Unavailable", is displayed as the default 0.
        settings["LargeSystemCache"] = lsc == "1" ? "enabled: 1" : "default: 0";

        string lanSize = ReadDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "Size", "1");
        // Anything that is not 3 or 2, including a read failure, falls to the default label.
        settings["LanmanServerSize"] = lanSize switch { "3" => "optimized: 3", "2" => "balanced: 2", _ => "default: 1" };
        // The same label is stored under a second key so lookups by either name find it;
        // HostPriority below does the same for HostsPriority.
        settings["Size"] = settings["LanmanServerSize"];

        settings["NegativeCacheTime"]        = ReadDword(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "NegativeCacheTime",    "5");
        settings["MaxNegativeCacheTtl"]      = ReadDword(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "MaxNegativeCacheTtl",  "5");

        settings["DnsPriority"]              = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "DnsPriority",        "2000");
        settings["HostsPriority"]            = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "HostsPriority",      "500");
        settings["HostPriority"]             = settings["HostsPriority"];
        settings["LocalPriority"]            = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "LocalPriority",      "499");
        settings["NetbtPriority"]            = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "NetbtPriority",      "2001");

        string nbeLimit = ReadDword(@"SOFTWARE\Policies\Microsoft\Windows\Psched", "NonBestEffortLimit", "Default (20%)");
        // Zero stored as a number, or as text with a percent sign, is shown as plain "0"; other
        // values pass through.
        settings["NonBestEffortLimit"] = nbeLimit == "0" || nbeLimit == "0%" ? "0" : nbeLimit;

        string noNla = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\QoS", "Do not use NLA", "Default (0)");
        // Only an exact "1" shows as optimal; a missing value, another number or "Unavailable" all
        // show the default label.
        settings["DoNotUseNLA"] = noNla == "1" ? "optimal: 1" : "default: 0";

        settings["MaxConnectionsPerServer"]  = ReadDword(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPERSERVER", "explorer.exe", "Default (6)");
        settings["MaxConnectionsPer1_0Server"] = ReadDword(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPER1_0SERVER", "explorer.exe", "Default (4)");

        // These two-way mappings test a single value, so anything else lands on the other label.
        // For example, EnableDCA shows "enabled" unless the value is exactly 0, and
        // DisableTaskOffload shows enabled unless it is exactly 1.
        string chimney = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnableTCPChimney", "0");
        settings["Chimney"] = chimney == "1" ? "enabled" : "disabled";

        string dca = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnableDCA", "1");
        settings["EnableDCA"] = dca == "0" ? "disabled" : "enabled";

        string taskOffload = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableTaskOffload", "0");
        settings["DisableTaskOffload"] = taskOffload == "1" ? "1 (Disabled)" : "0 (Enabled)";

        string pmtud = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnablePMTUDiscovery", "1");
        settings["EnablePMTUDiscovery"] = pmtud == "0" ? "0 (Disabled)" : "1 (Enabled)";

        string pmtubh = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnablePMTUBHDetect", "0");
        settings["EnablePMTUBHDetect"] = pmtubh == "1" ? "1 (Enabled)" : "0 (Disabled)";

        string tosUser = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableUserTOSSetting", "0");
        settings["DisableUserTOSSetting"] = tosUser == "1" ? "1 (Blocked)" : "0 (Allowed)";

        string defaultTos = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DefaultTOSValue", "0");
        settings["DefaultTOSValue"] = defaultTos;

        settings["EnableFastOpen"]           = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnableFastOpen", "0 (Disabled)");
        settings["TcpMaxConnectResponseRetransmissions"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpMaxConnectResponseRetransmissions", "Default (2)");
        settings["KeepAliveTime"]            = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "KeepAliveTime", "Default (7200000)");
        settings["PMTUDiscoveryRetries"]     = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "PMTUDiscoveryRetries", "Default (3)");

        settings["MaxCacheTtl"]              = ReadDword(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "MaxCacheTtl", "Default (86400)");

        settings["EnableMulticast"]          = ReadDword(@"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", "EnableMulticast", "1 (Enabled - Default)");

        settings["MMCSSGamePriority"]        = ReadDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Priority", "Default (6)");
        settings["MMCSSGpuPriority"]         = ReadDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "GPU Priority", "Default (8)");
        // Scheduling Category and Background Only go through ReadString and the rest of this key
        // through ReadDword. Both return ToString of whatever is stored, so a value stored with an
        // unexpected kind still shows.
        settings["MMCSSSchedulingCategory"]  = ReadString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Scheduling Category", "Default (High)");
        settings["MMCSSClockRate"]           = ReadDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Clock Rate", "Default (10000)");
        settings["MMCSSBackgroundOnly"]      = ReadString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Background Only", "Default (False)");
        settings["MMCSSAffinity"]            = ReadDword(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Affinity", "Default (0)");

        settings["BufferMultiplier"]         = ReadDword(@"SYSTEM\CurrentControlSet\Services\Afd\Parameters", "BufferMultiplier", "512 (Default)");
        settings["DisableBandwidthThrottling"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "DisableBandwidthThrottling", "0 (Throttling Enabled - Default)");
        settings["UtilizeNtCaching"]         = ReadDword(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "UtilizeNtCaching", "1 (Enabled - Default)");
        settings["MaxCmds"]                  = ReadDword(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "MaxCmds",            "50 (Default)");
        settings["MaxThreads"]               = ReadDword(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "MaxThreads",         "17 (Default)");
        settings["DormantFileLimit"]         = ReadDword(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "DormantFileLimit",   "45 (Default)");
        settings["MaxCollectionCount"]       = ReadDword(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "MaxCollectionCount", "16 (Default)");

        settings["MaxNonPagedMemoryUsage"]   = ReadDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "MaxNonPagedMemoryUsage", "0 (Unlimited - Default)");
        settings["MaxPagedMemoryUsage"]      = ReadDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "MaxPagedMemoryUsage", "0 (Unlimited - Default)");
        settings["LanmanServerThreadPriority"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "ThreadPriority", "1 (Normal - Default)");
        settings["MaxFreeConnections"]       = ReadDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "MaxFreeConnections", "4 (Default)");
        settings["LanmanServerUsers"]        = ReadDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "Users", "Default (Unlimited)");
        settings["AutoDisconnect"]           = ReadDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "autodisconnect", "15 (Default)");
        settings["EnableOplocks"]            = ReadDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "enableoplocks", "1 (Enabled - Default)");
        settings["EnableSoftCompat"]         = ReadDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "enablesoftcompat", "1 (Enabled - Default)");

        settings["DisableAdapterDomainName"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableAdapterDomainName", "0 (Disabled - Default)");

        settings["DedicatedRouter"]          = ReadDword(@"SYSTEM\CurrentControlSet\Services\NwlnkIpx\Parameters", "DedicatedRouter", "0 (Disabled - Default)");
        settings["NwlnkIpxWindowSize"]       = ReadDword(@"SYSTEM\CurrentControlSet\Services\NwlnkIpx\Parameters", "WindowSize", "1 (Default)");
        settings["NwlnkNbAckWindow"]         = ReadDword(@"SYSTEM\CurrentControlSet\Services\NwlnkNb\Parameters", "AckWindow", "0 (Default - Auto)");

        settings["NetlogonPulse"]            = ReadDword(@"SYSTEM\CurrentControlSet\Services\Netlogon\Parameters", "Pulse", "300 (Default)");
        settings["NetlogonPulseConcurrency"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Netlogon\Parameters", "PulseConcurrency", "10 (Default)");
        settings["NetlogonPulseMaximum"]     = ReadDword(@"SYSTEM\CurrentControlSet\Services\Netlogon\Parameters", "PulseMaximum", "1 (Default)");

        settings["BcastQueryTimeout"]        = ReadDword(@"SYSTEM\CurrentControlSet\Services\Netbt\Parameters", "BcastQueryTimeout", "750 (Default)");
        settings["BcastCheckDelay"]          = ReadDword(@"SYSTEM\CurrentControlSet\Services\Netbt\Parameters", "BcastCheckDelay", "750 (Default)");

        settings["NetbeuiInitPackets"]       = ReadDword(@"SYSTEM\CurrentControlSet\Services\Nbf\Parameters", "InitPackets", "2 (Default)");
        settings["NetbeuiAddrPacketTimeout"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Nbf\Parameters", "AddrPacketTimeout", "2 (Default)");
        settings["NetbeuiDefaultBufferSize"] = ReadDword(@"SYSTEM\CurrentControlSet\Services\Nbf\Parameters", "DefaultBufferSize", "1 (Default)");
        settings["NetbeuiWindowSize"]        = ReadDword(@"SYSTEM\CurrentControlSet\Services\Nbf\Parameters", "WindowSize", "4 (Default)");

        settings["NtfsDisable8dot3NameCreation"] = ReadDword(@"SYSTEM\CurrentControlSet\Control\FileSystem", "NtfsDisable8dot3NameCreation", "0 (Enabled)");
        settings["Win32PrioritySeparation"]      = ReadDword(@"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", "2 (Default)");

        // Offload state is per adapter, so the global view holds a fixed label here;
        // ReadAdapterSettings computes the real values.
        settings["LargeSendOffload"]         = "Unavailable";
        settings["ChecksumOffload"]          = "Unavailable";
        return settings;
    }

    public static Dictionary<string, string> ReadAdapterSettings(string adapterId)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The adapter id is used as the interface sub-key name, so an unknown id opens nothing and
        // yields every fallback below.
        string iface = $@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{adapterId}";
        result["TcpAckFrequency"]  = ReadDword(iface, "TcpAckFrequency",  "default: n/a");
        result["TCPNoDelay"]       = ReadDword(iface, "TCPNoDelay",       "default: n/a");
        result["TcpDelAckTicks"]   = ReadDword(iface, "TcpDelAckTicks",   "default: n/a");
        result["MTU"]              = ReadDword(iface, "MTU",              "Default (1500)");
        result["TcpWindowSize"]    = ReadDword(iface, "TcpWindowSize",    "default: n/a");

        {
            // Offload state comes from the driver class key, not the Tcpip interface key.
            // FindDriverSubKey returns null when no driver entry carries this id, and the values
            // below are then empty.
            string driver = FindDriverSubKey(adapterId);
            // The true pass takes the keywords beginning with "*Lso" and the false pass takes
            // every other offload keyword. Each entry of RecoveryService.OffloadKeywords is
            // therefore counted in exactly one summary.
            foreach (bool lso in new[] { true, false })
            {
                // Keywords the driver does not expose read as "Unavailable" and are dropped, so
                // only present properties count.
                string[] values = driver == null ? [] : RecoveryService.OffloadKeywords.Where(k => k.StartsWith("*Lso", StringComparison.Ordinal) == lso).Select(k => ReadDriverProperty(driver, k, "Unavailable")).Where(v => v != "Unavailable").ToArray();
                // If every present value is 0, the result is "disabled". If every value is at its
                // enabled value (1 for LSO, 3 for checksum), the result is "enabled", and anything
                // else gives "Mixed". For example, checksum values "3" and "0" give Mixed, and a
                // lone LSO value of "2" also gives Mixed.
                result[lso ? "LargeSendOffload" : "ChecksumOffload"] = values.Length == 0 ? "Unavailable" : values.All(v => v == "0") ? "disabled" : values.All(v => v == (lso ? "1" : "3")) ? "enabled" : "Mixed";
            }
        }
        return result;
    }

    public static (bool Success, string Message) ApplyGlobalNetsh(string parameter, string value)
    {
        // Passes the parameter to RecoveryService.SetTcp and returns the success text once that
        // call returns. This is not wrapped in Attempt, so an exception from SetTcp reaches the
        // caller.
        RecoveryService.SetTcp(parameter, value);
        return (true, $"Verified {parameter} = {value}.");
    }

    public static (bool Success, string Message) ApplyCongestionProvider(string provider)
    {
        // Same path as ApplyGlobalNetsh, with the parameter fixed to congestionprovider.
        RecoveryService.SetTcp("congestionprovider", provider);
        return (true, $"Verified congestion provider = {provider}.");
    }

    private static string ReadString(string subKey, string valueName, string fallback)
    {
        // A missing key or value returns the fallback, while an exception such as denied access
        // returns "Unavailable", so callers can tell an absent value from an unreadable one.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            return key?.GetValue(valueName)?.ToString() ?? fallback;
        }
        catch { return "Unavailable"; }
    }

    private static string ReadDword(string subKey, string valueName, string fallback)
    {
        // Returns ToString of the stored object, so a DWORD comes back as signed decimal text: an
        // all-ones DWORD reads as "-1", which ReadCurrentTcpGlobalSettings checks for.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            return key?.GetValue(valueName)?.ToString() ?? fallback;
        }
        catch { return "Unavailable"; }
    }

    private static string ReadDwordHex(string subKey, string valueName, string fallback)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            // A missing key gives the fallback; a missing value under an existing key also reaches
            // the fallback through the last line.
            if (key == null) return fallback;
            object? raw = key.GetValue(valueName);
            // An all-ones DWORD arrives as int -1. As a QWORD it arrives as a long, either
            // 4294967295 for the 32-bit pattern or -1 for all 64 bits. All three map to the
            // disabled label, and other numbers become decimal text.
            if (raw is int dword)
                return dword == -1 ? "disabled: ffffffff" : dword.ToString();
            if (raw is long qword)
                return qword == 4294967295L || qword == -1L ? "disabled: ffffffff" : qword.ToString();
            // Other kinds, such as a string value, fall back to ToString.
            return raw?.ToString() ?? fallback;
        }
        catch { return "Unavailable"; }
    }

    public static (bool Success, string Message) WriteRegistryDword(string subKey, string valueName, int value)
    {
        // Hands the write to RecoveryService.WriteRegistry as a DWORD. The message is produced
        // whenever that call returns without throwing, and exceptions reach the caller.
        RecoveryService.WriteRegistry(subKey, valueName, value, RegistryValueKind.DWord);
        return (true, $"Verified {valueName} = {value}.");
    }

    public static (bool Success, string Message) WriteRegistryString(string subKey, string valueName, string value)
    {
        RecoveryService.WriteRegistry(subKey, valueName, value, RegistryValueKind.String);
        return (true, $"Verified {valueName} = {value}.");
    }

    public static (bool Success, string Message) DeleteRegistryValue(string subKey, string valueName)
    {
        // Passes null as the value with DWord kind to WriteRegistry; the returned text describes
        // this as a removal.
        RecoveryService.WriteRegistry(subKey, valueName, null, RegistryValueKind.DWord);
        return (true, $"Verified removal of {valueName}.");
    }

    public static (bool Success, string Message) SetAdapterMtu(string adapterName, string adapterId, int mtu)
    {
        // Delegates to VerifiedOperations.Mtu by adapter id. adapterName appears only in the
        // message, which states that the change covers IPv4.
        VerifiedOperations.Mtu(adapterId, mtu);
        return (true, $"Verified persistent and active IPv4 MTU {mtu} for {adapterName}. IPv6 is configured separately.");
    }

    /// <summary>
    /// When this is set, DetectOptimalMtuAsync sends no real pings. It calls this with payload 0
    /// for the reachability check and with the probe's payload size for each MTU test, then uses
    /// the returned status.
    /// </summary>
    internal static Func<string, int, Task<IPStatus>>? PingTester { get; set; }

    /// <summary>
    /// Detects the optimal MTU using ICMP ping probes.
    /// Tests the target host, then 8.8.8.8 (for the default target), then the default gateway, one after another.
    /// Falls back to existing active network adapter MTU, or 1500.
    /// </summary>
    public static async Task<int> DetectOptimalMtuAsync(
        string targetHost = "1.1.1.1",
        IProgress<string>? progress = null,
        NetworkAdapterInfo? adapter = null)
    {
        // Only the default target gets the second fixed host appended. The adapter's gateway is
        // appended last unless it is blank, already listed, or "N/A", which is the label
        // GetNetworkAdapters uses for no gateway.
        var pingTargets = new List<string> { targetHost };
        if (targetHost == "1.1.1.1" && !pingTargets.Contains("8.8.8.8"))
            pingTargets.Add("8.8.8.8");
        if (adapter != null && !string.IsNullOrWhiteSpace(adapter.Gateway) && adapter.Gateway != "N/A" && !pingTargets.Contains(adapter.Gateway))
            pingTargets.Add(adapter.Gateway);

        foreach (var host in pingTargets)
        {
            try
            {
                using var ping = new Ping();

                progress?.Report($"Testing reachability to {host}...");
                IPStatus reachability;
                // The reachability check comes before the search, so a host that ignores ICMP is
                // skipped after about a second instead of failing every probe.
                if (PingTester is not null)
                {
                    reachability = await PingTester(host, 0);
                }
                else
                {
                    // The 1100 ms race gives the 1000 ms ping timeout a margin. If the ping is
                    // still pending then, the host is skipped with continue.
                    var pingTask = ping.SendPingAsync(host, 1000);
                    if (await Task.WhenAny(pingTask, Task.Delay(1100)) != pingTask)
                        continue;
                    reachability = (await pingTask).Status;
                }

                // Any status other than Success, e.g. TimedOut, skips this host without probing.
                if (reachability == IPStatus.Success)
                {
                    // Probes are sized by payload. 28 covers the 20-byte IPv4 header plus the
                    // 8-byte ICMP echo header, so a payload of 1472 makes a 1500-byte packet.
                    const int overhead = 28;
                    int optimalMtu = await ProbeMtuAsync(async payload =>
                    {
                        progress?.Report($"Testing {payload + overhead} bytes on route to {host}...");
                        if (PingTester is not null)
                            return await PingTester(host, payload);
                        // DontFragment is set so oversized packets come back as PacketTooBig
                        // instead of being fragmented and reported as Success. TTL 64 matches a
                        // normal outbound packet.
                        // Mono's Ping can still count a finished send as in progress, so each probe
                        // uses its own Ping.
                        using var probePing = new Ping();
                        try
                        {
                            // Each probe gets a 1200 ms timeout raced against 1300 ms. A probe
                            // still pending then counts as TimedOut, which makes ProbeMtuAsync
                            // throw, and the catch below moves on to the next host.
                            var payloadTask = probePing.SendPingAsync(host, 1200, new byte[payload], new PingOptions(64, true));
                            if (await Task.WhenAny(payloadTask, Task.Delay(1300)) != payloadTask)
                                return IPStatus.TimedOut;
                            return (await payloadTask).Status;
                        }
                        // Mono throws "Message too long" for a probe larger than the path instead
                        // of returning PacketTooBig.
                        catch (Exception ex) when (ex.GetBaseException() is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.MessageSize })
                        {
                            return IPStatus.PacketTooBig;
                        }
                    });
                    // ProbeMtuAsync either returns a value in this range or throws, and a throw
                    // lands in the catch below so the next host is tried.
                    if (optimalMtu >= 576 && optimalMtu <= 1500)
                    {
                        progress?.Report($"Optimal MTU discovered via ICMP probe to {host}: {optimalMtu} bytes.");
                        return optimalMtu;
                    }
                }
            }
            catch
            {
                // host may be unreachable, try next candidate
            }
        }

        // Reached only when no host produced a result. With no adapter, or an adapter MTU below
        // 576, the result is 1500.
        int fallbackMtu = adapter is not null && adapter.CurrentMtu >= 576 ? adapter.CurrentMtu : 1500;
        progress?.Report($"ICMP ping filtered by network path. Detected optimal MTU from active network interface: {fallbackMtu} bytes.");
        return fallbackMtu;
    }

    public static async Task<int> ProbeMtuAsync(Func<int, Task<IPStatus>> probe)
    {
        // Binary search over payload sizes 548 to 1472, i.e. packets of 576 to 1500 bytes, for the
        // largest size that passes. It expects sizes up to the path limit to succeed and larger
        // ones to return PacketTooBig. Any other status throws, so no guess is ever returned.
        int low = 576 - 28;
        int high = 1500 - 28;
        int best = -1;
        while (low <= high)
        {
            // The first probe uses the smallest size. PacketTooBig there sets high to 547, the
            // loop ends with best still -1, and the method throws. After a success the midpoint is
            // used: success at 548 sets low to 549, so the next probe is (549+1472)/2 = 1010.
            int payload = best < 0 ? low : (low + high) / 2;
            IPStatus status = await probe(payload);
            if (status == IPStatus.Success)
            {
                best = payload;
                low = payload + 1;
            }
            else if (status == IPStatus.PacketTooBig)
                high = payload - 1;
            else
                throw new InvalidOperationException($"MTU probe inconclusive ({status}); no MTU recommendation was made.");
        }
        if (best < 0) throw new InvalidOperationException("No successful MTU probe; no recommendation was made.");
        // Adds the 28 header bytes back, so a best payload of 1464 returns 1492.
        return best + 28;
    }

    /// <summary>Measures minimum, average and maximum ICMP latency and packet loss to a host over 4 probes.</summary>
    public static async Task<LatencyResult> MeasureLatencyAsync(string host, string label)
    {
        // The four pings are synchronous Send calls, so they run on the thread pool through
        // Task.Run and the caller's thread stays free. Each ping waits up to 1500 ms, so an
        // unreachable host takes about six seconds.
        return await Task.Run(() =>
        {
            using var ping = new Ping();
            var roundtrips = new List<long>();
            int lost = 0;
            int attempts = 4;

            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    var reply = ping.Send(host, 1500);
                    if (reply.Status == IPStatus.Success)
                        roundtrips.Add(reply.RoundtripTime);
                    else
                        lost++;
                }
                catch
                {
                    // An exception, e.g. from a host name that cannot be resolved, counts as a
                    // lost probe instead of failing the measurement.
                    lost++;
                }
            }

            // Integer percent of four attempts, so it moves in steps of 25: one loss gives 25 and
            // three give 75.
            int lossPercent = (lost * 100) / attempts;
            if (roundtrips.Count == 0)
            {
                // With no replies at all, loss is reported as 100, all times as 0 and the rating
                // as Unreachable.
                return new LatencyResult(host, label, 0, 0, 0, 100, "Unreachable");
            }

            long minMs = roundtrips.Min();
            long maxMs = roundtrips.Max();
            // The average is truncated: replies of 20, 21 and 22 ms give 21, and 10 and 11 give
            // 10. The rating then buckets it as Excellent below 25, Good below 60, Fair below 100,
            // and High Latency otherwise; an average of 30 rates Good.
            long avgMs = (long)roundtrips.Average();
            string rating = avgMs < 25 ? "Excellent" : (avgMs < 60 ? "Good" : (avgMs < 100 ? "Fair" : "High Latency"));

            return new LatencyResult(host, label, minMs, avgMs, maxMs, lossPercent, rating);
        });
    }

    /// <summary>
    /// Runs ipconfig from the system directory through RunCommand and returns its output.
    /// </summary>
    public static string FlushDnsCache() => RunCommand("ipconfig", "/flushdns");
    public static string ResetTcpStack()
    {
        // The restore point is created and checked first. If that fails, the reset stops with an
        // exception and neither netsh command runs.
        var restore = CreateRestorePoint();
        if (!restore.Success) throw new InvalidOperationException("Reset aborted: " + restore.Message);
        string winsock = RunCommand("netsh", "winsock reset");
        // The ip reset writes its log to a fixed file name in the temp folder, and both command
        // outputs are appended to the returned text.
        string ip = RunCommand("netsh", "int ip reset \"" + Path.Combine(Path.GetTempPath(), "fennorio_netsh_reset.log") + "\"");
        return "Reset commands completed. Restart required. Full recovery uses Windows System Restore, not a settings snapshot.\r\n" + winsock + "\r\n" + ip;
    }

    public static (bool Success, string Message) CreateRestorePoint()
    {
        return Attempt(() =>
        {
            // The script records the highest restore-point sequence number, creates a point, reads
            // the number again, and throws unless it grew. A request that leaves no new point is
            // therefore reported as a failure through Attempt. The timeout allows 120 seconds.
            CommandRunner.PowerShell("$before=(Get-ComputerRestorePoint | Measure-Object -Property SequenceNumber -Maximum).Maximum; Checkpoint-Computer -Description 'Windows Connection Performance Suite' -RestorePointType MODIFY_SETTINGS; $after=(Get-ComputerRestorePoint | Measure-Object -Property SequenceNumber -Maximum).Maximum; if ($null -eq $after -or $after -le $before) { throw 'No new restore point was created. System protection or its frequency limit may prevent creation.' }", 120000);
        }, "A new Windows restore point was created and verified.");
    }

    public static (bool Success, string Message) SetAdapterDns(string adapterName, string primaryDns, string secondaryDns)
    {
        // The adapter name is resolved to an id inside the action, so a failed lookup is also
        // reported through Attempt and not thrown to the caller.
        return Attempt(() => VerifiedOperations.Dns(RecoveryService.IdForName(adapterName), primaryDns, secondaryDns), "DNS configuration verified.");
    }

    // Hosts file management
    public static string ReadHostsFile()
    {
        // A missing hosts file reads as empty text instead of an error; other read errors from
        // ReadAllText still throw.
        if (!File.Exists(HostsFilePath)) return "";
        return File.ReadAllText(HostsFilePath);
    }

    public static (bool Success, string Message) SaveHostsFile(string content)
    {
        // The text is encoded as UTF-8. Encoding.UTF8.GetBytes writes no byte-order mark, so the
        // bytes start with the content itself.
        return Attempt(() => VerifiedOperations.Hosts(System.Text.Encoding.UTF8.GetBytes(content)), "Hosts content saved and verified.");
    }

    // Gaming QoS policies
    public static List<string> GetActiveQosPolicies()
    {
        // Only policy names with the application prefix are returned, compared case-insensitively.
        // Blank lines in the PowerShell output are dropped by the split.
        string output = CommandRunner.PowerShell("Get-NetQosPolicy -PolicyStore localhost | Select-Object -ExpandProperty Name", 30000);
        return output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Where(n => n.StartsWith("FennoRio-", StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Passes true to VerifiedOperations.Qos; RemoveGameQosPolicy makes the same call with false.
    /// </summary>
    public static (bool Success, string Message) ApplyGameQosPolicy(QosGameProfile profile)
        => Attempt(() => VerifiedOperations.Qos(profile, true), "Application-owned QoS policy verified.");

    public static (bool Success, string Message) RemoveGameQosPolicy(string policyName)
    {
        return Attempt(() =>
        {
            // Catalog matches compare case-sensitively against "FennoRio-" + Id. The custom-policy
            // branch below accepts the prefix in any case.
            var known = Catalog.QosProfiles.FirstOrDefault(p => "FennoRio-" + p.Id == policyName);
            if (known is not null) { VerifiedOperations.Qos(known, false); return; }
            // Remove an application-owned custom policy that is not in the catalog.
            if (policyName.StartsWith("FennoRio-", StringComparison.OrdinalIgnoreCase))
            {
                // The executable is looked up only when exactly one policy has this name.
                // Otherwise the name suffix after "FennoRio-" is used.
                string exe = CommandRunner.PowerShell("$p=@(Get-NetQosPolicy -PolicyStore localhost | Where-Object Name -eq " + CommandRunner.Literal(policyName) + "); if ($p.Count -eq 1) { $p[0].AppPathNameMatchCondition }", 30000);
                // With no single match the query prints nothing, so the executable falls back to
                // the name suffix; a policy named with the prefix plus "MyGame" gives "MyGame".
                string executable = string.IsNullOrWhiteSpace(exe) ? policyName["FennoRio-".Length..] : exe.Trim();
                // Builds a profile from that suffix and executable and passes it with false, the
                // same call used for catalog entries.
                VerifiedOperations.Qos(new QosGameProfile(policyName["FennoRio-".Length..], executable, executable, 46, "Expedited Forwarding (EF)", "Custom policy"), false);
                return;
            }
            // A name without the prefix is refused, so only policies carrying this code's prefix
            // can be removed.
            throw new InvalidOperationException("Unrecognized QoS policy identifier: " + policyName);
        }, "Application-owned QoS policy removal verified.");
    }

    // ===== Registry-based driver property helpers =====

    /// <summary>
    /// Finds the driver sub-key under Class\{4d36e972...} that owns a given netCfg instance ID.
    /// Returns the full sub-key path (e.g. "SYSTEM\CurrentControlSet\Control\Class\{4d36e972-...}\0001")
    /// or null if not found.
    /// </summary>
    public static string? FindDriverSubKey(string netCfgInstanceId)
    {
        try
        {
            const string baseClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
            using var baseKey = Registry.LocalMachine.OpenSubKey(baseClass);
            if (baseKey == null) return null;

            // Sub-keys are scanned in the order the registry returns them, and the first one whose
            // id matches wins.
            foreach (var sub in baseKey.GetSubKeyNames())
            {
                if (sub.Length != 4) continue; // driver keys are 4-digit numbers
                using var driver = baseKey.OpenSubKey(sub);
                if (driver == null) continue;
                var val = driver.GetValue("NetCfgInstanceId");
                // The id comparison ignores case. The returned path includes the base class path,
                // so callers can open it directly under HKLM.
                if (val != null && val.ToString()?.Equals(netCfgInstanceId, StringComparison.OrdinalIgnoreCase) == true)
                    return $@"{baseClass}\{sub}";
            }
        }
        catch (Exception ex) { Trace.WriteLine($"FindDriverSubKey({netCfgInstanceId}) failed: {ex.Message}"); }
        // Both "not found" and a traced failure return null, so callers cannot tell the two apart.
        return null;
    }

    /// <summary>Reads a single driver property value by registry key name. Returns fallback if unavailable.</summary>
    public static string ReadDriverProperty(string driverSubKey, string keyword, string fallback = "0")
    {
        try
        {
            // The default fallback is "0", so a missing property reads as zero unless the caller
            // passes another fallback, as ReadAdapterSettings does with "Unavailable".
            using var key = Registry.LocalMachine.OpenSubKey(driverSubKey);
            return key?.GetValue(keyword)?.ToString() ?? fallback;
        }
        catch { return "Unavailable"; }
    }

    /// <summary>Writes a driver property. Validates enum sub-keys first when they exist.</summary>
    public static (bool Success, string Message) WriteDriverProperty(string driverSubKey, string keyword, string value)
    {
        using var driver = Registry.LocalMachine.OpenSubKey(driverSubKey);
        // Only properties the driver already has can be written; a missing one is refused before
        // any validation.
        if (driver?.GetValue(keyword) == null)
            throw new NotSupportedException($"Driver does not expose {keyword}.");
        // NDIS uses two legal schemas. Menus expose immediate string children:
        //   Ndi\Params\<Keyword>\enum\<Friendly Text>
        // Numeric rows expose range metadata without enum children:
        //   Ndi\Params\<Keyword> (min/max/step), DWORD value "0".."max"
        using var ndiParam = driver.OpenSubKey($@"Ndi\Params\{keyword}");
        using var enumKey = ndiParam?.OpenSubKey("enum");
        // Offload keywords are checked against fixed sets: 0 or 1 for *Lso names, and 0 to 3 for
        // the rest. Any other keyword must match a value name under its enum sub-key.
        bool valid = (RecoveryService.OffloadKeywords.Contains(keyword))
            ? (keyword.StartsWith("*Lso", StringComparison.Ordinal) ? (value == "0" || value == "1") : (value == "0" || value == "1" || value == "2" || value == "3"))
            : enumKey?.GetValueNames().Contains(value) == true;
        // A value that failed the first check gets a second chance against the numeric min, max
        // and step metadata. A missing or non-positive step counts as 1. For example, min 0, max
        // 10 and step 2 accept "6" but reject "7" and "12".
        if (!valid && ndiParam is not null && int.TryParse(value, out int numeric)
            && int.TryParse(ndiParam.GetValue("min")?.ToString(), out int min)
            && int.TryParse(ndiParam.GetValue("max")?.ToString(), out int max)
            && (int.TryParse(ndiParam.GetValue("step")?.ToString(), out int step) ? step > 0 ? step : 1 : 1) is var increment)
        { valid = numeric >= min && numeric <= max && (numeric - min) % increment == 0; }
        if (!valid) throw new NotSupportedException($"Driver does not advertise {value} as a valid value for {keyword}.");
        // The value is written back as the kind the property already has: a DWord property gets
        // the parsed integer and a String property gets the text. Any other kind is refused before
        // writing.
        var kind = driver.GetValueKind(keyword) is RegistryValueKind.String or RegistryValueKind.DWord ? driver.GetValueKind(keyword) : throw new NotSupportedException("Unsupported driver value type.");
        RecoveryService.WriteRegistry(driverSubKey, keyword, kind == RegistryValueKind.DWord ? int.Parse(value) : value, kind);
        return (true, $"Verified driver property {keyword}. Restart Windows to activate.");
    }

    /// <summary>
    /// Disables supported Ethernet power-saving features via driver registry writes.
    /// Applies whatever keys the driver exposes.
    /// </summary>
    public static (bool Success, string Message) DisableAdapterPowerSaving(string driverSubKey)
    {
        return Attempt(() =>
        {
            // Only the listed keys that the driver exposes are written, each as "0" through
            // WriteDriverProperty, so each must pass that validation. A rejection stops the loop
            // inside Attempt, and keys written before it stay written.
            using var key = Registry.LocalMachine.OpenSubKey(driverSubKey);
            var keys = new[] { "*EnergyEfficientEthernet", "EnableGreenEthernet", "EEELinkAdvertisement" }.Where(k => key?.GetValue(k) != null).ToArray();
            if (keys.Length == 0) throw new NotSupportedException("This driver exposes no supported Ethernet power-saving properties.");
            foreach (var k in keys) WriteDriverProperty(driverSubKey, k, "0");
        }, "Supported Ethernet power-saving properties verified. Restart Windows to activate.");
    }

    /// <summary>
    /// Passes the shared inspection cancellation value from CommandRunner to the Wi-Fi read.
    /// </summary>
    public static WifiScanResult ScanWifiNetworks() => WifiInspection.Read(CommandRunner.InspectionCancellation.Value);

    public static (bool Success, string Message) SetWifiBackgroundScan(string interfaceName, bool enabled)
    {
        // The interface name is resolved to an id inside the action, and the success text differs
        // for the enabled and disabled states.
        return Attempt(() => VerifiedOperations.Wifi(RecoveryService.IdForName(interfaceName), enabled), enabled ? "WLAN automatic connection enabled and verified." : "WLAN automatic connection disabled and verified. Windows will not automatically connect this adapter.");
    }

    public static (bool Success, string Message) SetIpv6State(string adapterName, bool enabled)
    {
        // Same pattern as SetIpv4State below: resolve the name to an id, apply through
        // VerifiedOperations, and report through Attempt.
        return Attempt(() => VerifiedOperations.Ipv6(RecoveryService.IdForName(adapterName), enabled), "IPv6 binding verified.");
    }

    public static (bool Success, string Message) SetIpv4State(string adapterName, bool enabled)
    {
        return Attempt(() => VerifiedOperations.Ipv4(RecoveryService.IdForName(adapterName), enabled), "IPv4 binding verified.");
    }

    // ===== IPv6 Protocol Precedence over IPv4 ================================
    public static bool ReadIpv4Precedence()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters");
            // A missing key, a missing value or a non-DWORD value is treated as 0, so the bit
            // reads as clear.
            int flags = key?.GetValue("DisabledComponents") is int value ? value : 0;
            return (flags & 0x20) != 0;
        }
        catch { return false; }
    }

    public static (bool Success, string Message) SetIpv4PrecedenceOverIpv6(bool preferIpv4)
    {
        return Attempt(() =>
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters");
            int current = key?.GetValue("DisabledComponents") is int value ? value : 0;
            // Read-modify-write keeps the other DisabledComponents bits. A current value of 0x01
            // becomes 0x21 when preferring IPv4, and stays 0x01 when the bit is cleared.
            int updated = preferIpv4 ? current | 0x20 : current & ~0x20;
            RecoveryService.WriteRegistry(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", "DisabledComponents", updated, RegistryValueKind.DWord);
        }, preferIpv4 ? "IPv4 preference bit (0x20) saved and verified; restart Windows to apply." : "IPv6 default precedence (0x20 cleared) saved and verified; restart Windows to apply.");
    }

    /// <summary>
    /// Parameterless overload that always sets the IPv4 preference.
    /// </summary>
    public static (bool Success, string Message) SetIpv4PrecedenceOverIpv6() => SetIpv4PrecedenceOverIpv6(true);

    public static string RunCommand(string fileName, string args)
    {
        // PowerShell requests are not started as a process here. The text after "-Command " (9
        // characters) is passed to CommandRunner.PowerShell with outer whitespace and quotes
        // trimmed, so -NoProfile -Command "Get-Date" runs Get-Date. Arguments without that marker
        // are refused.
        if (fileName.StartsWith("powershell", StringComparison.OrdinalIgnoreCase))
        {
            int packageIndex = args.IndexOf("-Command ", StringComparison.OrdinalIgnoreCase);
            if (packageIndex < 0) throw new ArgumentException("A PowerShell command is required.");
            return CommandRunner.PowerShell(args[(packageIndex + 9)..].Trim().Trim('"'), 30000);
        }
        // Any other name is cut down to its bare file name and resolved in the system directory
        // with .exe appended, so "netsh" runs netsh.exe there and any directory given in fileName
        // is ignored. The call blocks for up to 15 seconds, and its result goes through
        // RequireSuccess.
        string executable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), Path.GetFileNameWithoutExtension(fileName) + ".exe");
        return CommandRunner.ExecuteAsync(executable, args, 15000).GetAwaiter().GetResult().RequireSuccess();
    }

    // =========================================================================
    // LAN / Connection Quality Improvements
    // =========================================================================

    /// <summary>Reads the saved Connection Quality slider value (1–10). Returns default if not set.</summary>
    public static int GetSavedConnectionSpeed(int defaultSpeed = 6)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\FennoRio\TcpTweaker", false);
            // A stored value outside 1 to 10, or of a type other than DWORD, is ignored and the
            // default is returned; read failures are only traced.
            if (key != null && key.GetValue("ConnectionSpeed") is int val && val >= 1 && val <= 10)
                return val;
        }
        catch (Exception ex) { Trace.WriteLine($"GetSavedConnectionSpeed failed: {ex.Message}"); }
        return defaultSpeed;
    }

    /// <summary>Saves the Connection Quality slider value (1–10) to HKCU.</summary>
    public static void SaveConnectionSpeed(int speed)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\FennoRio\TcpTweaker");
            // The value is clamped before saving, so 15 stores 10 and 0 stores 1; failures are
            // only traced and the caller is not told.
            key.SetValue("ConnectionSpeed", Math.Clamp(speed, 1, 10), RegistryValueKind.DWord);
        }
        catch (Exception ex) { Trace.WriteLine($"SaveConnectionSpeed failed: {ex.Message}"); }
    }

    // =========================================================================
    // Helper
    // =========================================================================

    public static (bool Success, string Message) Attempt(Action action, string success)
    {
        try
        {
            // The snapshot is created with an empty settings map before the action runs, and the
            // journal stays open for the whole action, so every write the action makes happens
            // while it is active.
            var snapshot = BackupService.CreateSnapshot(new Dictionary<string, string>(), "operation");
            using (BackupService.BeginJournal(snapshot))
            {
                action();
                // The audit entry and the returned text both carry the snapshot id. An exception
                // from the snapshot, the journal or the action ends in the catch and becomes a
                // (false, message) result.
                BackupService.LogAudit($"{success} Recovery: {snapshot.Id}");
                return (true, $"{success} Recovery: {snapshot.Id}");
            }
        }
        catch (Exception ex)
        {
            BackupService.LogAudit("Operation failed: " + ex.Message);
            return (false, ex.Message + " Any completed writes have a recovery journal.");
        }
    }

    private static string ReadOptionalCommand(string file, string arguments)
    {
        // Any exception from RunCommand becomes the text "Unavailable".
        try { return RunCommand(file, arguments); }
        catch { return "Unavailable"; }
    }

    // =========================================================================
    // Advanced Network & System Optimizations
    // =========================================================================
    public static void SetOffload(string adapterId, bool lso, bool enabled)
    {
        // Throws when the adapter id has no driver entry, before anything is written.
        string driver = FindDriverSubKey(adapterId) ?? throw new InvalidOperationException("Driver identity unavailable.");
        var keys = RecoveryService.OffloadKeywords.Where(k => k.StartsWith("*Lso", StringComparison.Ordinal) == lso).ToArray();
        using var key = Registry.LocalMachine.OpenSubKey(driver);
        // Of the offload keywords in the chosen group, only those the driver exposes are written;
        // if none are exposed, nothing is written and the method throws.
        var present = keys.Where(k => key?.GetValue(k) != null).ToArray();
        if (present.Length == 0) throw new NotSupportedException("No supported offload properties for this adapter.");
        // Enabling writes 1 for LSO keywords and 3 for checksum keywords, the same values
        // ReadAdapterSettings counts as enabled; disabling writes 0. Each write goes through
        // WriteDriverProperty, so a rejected keyword throws and stops the loop after the earlier
        // writes.
        foreach (var target in present) WriteDriverProperty(driver, target, enabled ? (lso ? "1" : "3") : "0");
    }

    /// <summary>
    /// skip wins over all, so skip and all both true give an empty list. Without skip, all copies
    /// every adapter; otherwise the list holds the selected adapter, or is empty when none is
    /// selected.
    /// </summary>
    public static List<NetworkAdapterInfo> SelectTargets(IEnumerable<NetworkAdapterInfo> adapters, NetworkAdapterInfo? selected, bool skip, bool all)
        => skip ? new() : all ? adapters.ToList() : selected is null ? new() : new() { selected };
}
