/*
 * Holds the program's whole tuning catalog as static data: setting definitions for system-wide and
 * per-interface TCP/IP, registry and adapter values, four named presets that map setting ids to
 * values, DNS resolver choices, per-game DSCP tags, NIC driver keyword options and two lists of
 * grouped entries with icons and theme colors. No method runs here; everything is exposed through
 * public static fields. The id given first to each SettingDefinition is the key that the presets
 * and the grouped items use to refer back to it, so renaming an id means changing it everywhere it
 * is repeated. Values are kept as display strings, not raw numbers, so whatever consumes them has
 * to parse or match text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace FennoRio.TcpTweaker;

/// <summary>
/// A static class with no constructor or methods, only field initializers that run once before the
/// first use of a static member. Each field is readonly, so it cannot be reassigned, but the List
/// it holds can still be changed. An Add, Remove or element replacement made through any field is
/// seen by every other reader of Catalog, because they all share the same instance.
/// </summary>
public static class Catalog
{
    /// <summary>
    /// Each entry passes, in order, an id, a category heading, a title, a description, a location,
    /// a value name, three value strings and its choices. The location takes one of three forms: a
    /// "netsh:" keyword, a "netadapter:" keyword, or a registry subkey path with no hive prefix.
    /// The value name is kept apart from the id because they can differ: LanmanServerSize stores
    /// "Size", and the NWLink and NetBEUI window entries both store "WindowSize" under different
    /// subkeys. Value strings mix forms such as "Default (5000)", "optimal: 10", "65535 (64 KB)"
    /// and bare "30". NetworkThrottlingIndex even lists both "disabled: ffffffff" and "Disabled
    /// (0xFFFFFFFF)".
    /// </summary>
    public static readonly List<SettingDefinition> GlobalSettings =
    [
        new SettingDefinition("TcpWindowSize", "TCP Receive Window (RWIN)", "TCP Window Size (RWIN Registry)", "Determines the TCP receive window (RWIN) buffer size in the registry (TcpWindowSize and GlobalMaxTcpWindowSize). Minimum 16 KB to Maximum 1 GB.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpWindowSize", "Default (Auto)", "65535", "Default (Auto)",
            new[]{ "Default (Auto)", "16384 (16 KB - Min)", "32768 (32 KB)", "65535 (64 KB)", "131072 (128 KB)", "262144 (256 KB)", "524288 (512 KB)", "1048576 (1 MB)", "2097152 (2 MB)", "4194304 (4 MB)", "8388608 (8 MB)", "16777216 (16 MB)", "33554432 (32 MB)", "67108864 (64 MB)", "134217728 (128 MB)", "268435456 (256 MB)", "536870912 (512 MB)", "1073741823 (1 GB - Max)" }),
        new SettingDefinition("AutoTuningLevel", "Core TCP/IP Stack", "TCP Window Auto-Tuning Level", "Controls dynamic TCP receive window sizing to maximize connection bandwidth and minimize buffer overflows.", 
            "netsh:autotuninglevel", "autotuninglevel", "normal", "normal", "normal",
            new[]{ "normal", "disabled", "highlyrestricted", "restricted", "experimental" }),
        new SettingDefinition("CongestionProvider", "Core TCP/IP Stack", "TCP Congestion Provider", "Algorithm regulating how TCP scales throughput and responds to packet congestion or drops.", 
            "netsh:congestionprovider", "congestionprovider", "default", "cubic", "cubic",
            new[]{ "default", "cubic", "bbr2", "ctcp", "newreno" }),
        new SettingDefinition("ReceiveSideScaling", "Hardware Offloading", "Receive-Side Scaling (RSS)", "Enables network receive processing to be distributed across multiple CPU cores.", 
            "netsh:rss", "rss", "enabled", "enabled", "enabled",
            new[]{ "enabled", "disabled" }),
        new SettingDefinition("ReceiveSegmentCoalescing", "Hardware Offloading", "Receive Segment Coalescing (RSC)", "Combines multiple incoming packets into larger segments. The latency, CPU and throughput tradeoffs depend on the workload.", 
            "netsh:rsc", "rsc", "enabled", "disabled", "enabled",
            new[]{ "enabled", "disabled" }),
        new SettingDefinition("EcnCapability", "Core TCP/IP Stack", "Explicit Congestion Notification (ECN)", "Allows routers to notify endpoints of impending congestion without dropping packets.", 
            "netsh:ecncapability", "ecncapability", "disabled", "enabled", "enabled",
            new[]{ "disabled", "enabled" }),
        new SettingDefinition("Timestamps", "RFC 1323 Options", "TCP Timestamps (RFC 1323)", "Adds 12-byte timestamp headers to packets for fine-grained RTT measurement. Typically disabled to reduce header overhead.", 
            "netsh:timestamps", "timestamps", "disabled", "disabled", "disabled",
            new[]{ "disabled", "enabled" }),
        new SettingDefinition("InitialRto", "Core TCP/IP Stack", "Initial Retransmission Timeout (ms)", "How long TCP waits before resending an unacknowledged initial SYN connection packet.", 
            "netsh:initialrto", "initialrto", "2000", "1000", "2000",
            new[]{ "1000", "2000", "3000" }),
        new SettingDefinition("MaxSynRetransmissions", "Core TCP/IP Stack", "Max SYN Retransmissions", "The number of connection attempts TCP makes before aborting.", 
            "netsh:maxsynretransmissions", "maxsynretransmissions", "4", "2", "3",
            new[]{ "2", "3", "4" }),
        new SettingDefinition("NonSackRttResiliency", "Core TCP/IP Stack", "Non-SACK RTT Resiliency", "Provides extra resiliency for non-selective-acknowledgment connections.", 
            "netsh:nonsackrttresiliency", "nonsackrttresiliency", "disabled", "disabled", "disabled",
            new[]{ "disabled", "enabled" }),
        new SettingDefinition("NetworkThrottlingIndex", "Multimedia & Gaming", "Network Throttling Index", "Windows limits non-multimedia network processing to prioritize audio/video. Disabling unlocks full network bandwidth during gaming.", 
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", "10", "disabled: ffffffff", "disabled: ffffffff",
            new[]{ "disabled: ffffffff", "optimal: 10", "default: 10", "20", "70", "Disabled (0xFFFFFFFF)" }),
        new SettingDefinition("SystemResponsiveness", "Multimedia & Gaming", "System Responsiveness", "Reserves CPU scheduling for background tasks. Values below 10 are treated as 20 by Windows. A value of 10 is an optional workload-dependent adjustment.", 
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", "20", "10", "optimal: 10",
            new[]{ "optimal: 10", "gaming: 10", "default: 20", "10", "20" }),
        new SettingDefinition("MaxUserPort", "Dynamic Ports", "Max User Port (Dynamic Ports)", "Maximum port number allocated for outbound connections. Increasing to 65534 prevents socket exhaustion under heavy load.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "MaxUserPort", "Default (5000)", "65534", "65534",
            new[]{ "65534", "32768", "Default (5000)", "5000" }),
        new SettingDefinition("TcpTimedWaitDelay", "Dynamic Ports", "TCP Timed Wait Delay (seconds)", "Time a connection stays in TIME_WAIT state before being recycled. Lowering to 30 frees sockets 4x faster.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpTimedWaitDelay", "Default (120)", "30", "30",
            new[]{ "30", "60", "Default (120)", "120" }),
        new SettingDefinition("LargeSystemCache", "Memory & Cache", "Large System Cache", "0 optimizes physical memory for application performance (recommended for Gaming and Desktop). 1 prioritizes filesystem cache.", 
            @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "LargeSystemCache", "0", "0", "enabled: 1",
            new[]{ "enabled: 1", "default: 0", "1", "0" }),
        new SettingDefinition("LanmanServerSize", "Memory & Cache", "Lanman Server Optimization", "Configures server memory buffer size. 1 = Minimal memory, 2 = Balanced, 3 = High performance network file transfers.", 
            @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "Size", "1", "optimized: 3", "optimized: 3",
            new[]{ "optimized: 3", "balanced: 2", "default: 1", "3", "2", "1" }),
        new SettingDefinition("DnsPriority", "Host Resolution", "DNS Name Resolution Priority", "Priority level of standard DNS queries compared to legacy NetBIOS or local hosts files (lower number = higher priority).", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "DnsPriority", "2000", "6", "6",
            new[]{ "6", "2000" }),
        new SettingDefinition("NegativeCacheTime", "Host Resolution", "DNS Negative Cache TTL", "Controls the time in seconds that the Windows DNS resolver caches negative responses (failed lookups). 0 disables negative caching, allowing immediate query retries.", 
            @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "NegativeCacheTime", "5", "0", "0",
            new[]{ "0", "5", "10", "30", "60" }),
        new SettingDefinition("ScalingHeuristics", "Core TCP/IP Stack", "TCP Window Scaling Heuristics", "Windows internal heuristics that automatically limit receive window auto-tuning under certain conditions. Disabling ensures uninterrupted auto-tuning.", 
            "netsh:heuristics", "heuristics", "disabled", "disabled", "disabled",
            new[]{ "disabled", "enabled" }),
        new SettingDefinition("MinRto", "Core TCP/IP Stack", "Min Retransmission Timeout (ms)", "The minimum timeout threshold for TCP retransmission packets (default is 300ms).", 
            "netsh:minrto", "minrto", "300", "300", "300",
            new[]{ "300", "200", "100" }),
        new SettingDefinition("NonBestEffortLimit", "Quality of Service (QoS)", "Non-Best Effort Limit (% Reserved QoS Bandwidth)", "Controls the bandwidth reservation limit for QoS-aware applications. Changing this does not recover a fixed percentage of idle bandwidth.", 
            @"SOFTWARE\Policies\Microsoft\Windows\Psched", "NonBestEffortLimit", "Default (20%)", "0", "0",
            new[]{ "0", "10", "20", "0%", "Default (20%)" }),
        new SettingDefinition("DoNotUseNLA", "Quality of Service (QoS)", "Do Not Use NLA (Network Location Awareness for QoS)", "Allows QoS policies to apply across all network interfaces even when domain or enterprise NLA is not present.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\QoS", "Do not use NLA", "default: 0", "optimal: 1", "optimal: 1",
            new[]{ "optimal: 1", "default: 0", "1 (Enabled)", "Default (0)" }),
        new SettingDefinition("MaxConnectionsPerServer", "Web Concurrency", "Max Connections Per HTTP/1.1 Server", "Increases simultaneous outbound HTTP/1.1 connections per web server (default 2 or 6, optimized to 8 or 16).", 
            @"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPERSERVER", "explorer.exe", "Default (6)", "8", "8",
            new[]{ "8", "16", "10", "Default (6)", "6" }),
        new SettingDefinition("MaxConnectionsPer1_0Server", "Web Concurrency", "Max Connections Per HTTP/1.0 Server", "Increases simultaneous outbound HTTP/1.0 connections per web server (default 4, optimized to 8 or 16).", 
            @"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPER1_0SERVER", "explorer.exe", "Default (4)", "8", "8",
            new[]{ "8", "16", "10", "Default (4)", "4" }),
        new SettingDefinition("LocalPriority", "Host Resolution", "Local Host Resolution Priority", "Priority level of local hostname lookup compared to DNS and NetBIOS (lower = higher priority).", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "LocalPriority", "499", "4", "4",
            new[]{ "4", "499" }),
        new SettingDefinition("HostsPriority", "Host Resolution", "Hosts File Resolution Priority", "Priority level of the local hosts file compared to DNS (lower = higher priority).", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "HostsPriority", "500", "5", "5",
            new[]{ "5", "500" }),
        new SettingDefinition("NetbtPriority", "Host Resolution", "NetBIOS Name Resolution Priority", "Priority level of legacy NetBIOS name resolution (lower = higher priority).", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider", "NetbtPriority", "2001", "7", "7",
            new[]{ "7", "2001" }),
        new SettingDefinition("SynAttackProtect", "Network Security", "SYN Flood Attack Protection", "Enables TCP SYN attack protection threshold handling under high connection loads.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "SynAttackProtect", "1", "1", "1",
            new[]{ "1", "0" }),
        new SettingDefinition("Chimney", "Hardware Offloading", "TCP Chimney Offload", "Transfers network processing from the CPU to the network adapter processor. In modern Windows (10/11), this is deprecated and set to disabled.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnableTCPChimney", "disabled", "disabled", "disabled",
            new[]{ "disabled", "enabled", "automatic" }),
        new SettingDefinition("EnableDCA", "Hardware Offloading", "Direct Cache Access (DCA)", "Allows capable network controllers to deliver incoming data directly into CPU processor cache, reducing memory bus latency.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnableDCA", "enabled", "enabled", "enabled",
            new[]{ "enabled", "disabled" }),
        new SettingDefinition("DisableTaskOffload", "Hardware Offloading", "Task Offload (DisableTaskOffload)", "Enables or disables delegating packet processing tasks (checksum calculation, large send) to the network adapter.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableTaskOffload", "0 (Enabled)", "0 (Enabled)", "0 (Enabled)",
            new[]{ "0 (Enabled)", "1 (Disabled)" }),
        new SettingDefinition("EnablePMTUDiscovery", "Path MTU", "Path MTU Discovery (EnablePMTUDiscovery)", "Enables automatic detection of the path MTU to avoid packet fragmentation across diverse routing gateways.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnablePMTUDiscovery", "1 (Enabled)", "1 (Enabled)", "1 (Enabled)",
            new[]{ "1 (Enabled)", "0 (Disabled)" }),
        new SettingDefinition("EnablePMTUBHDetect", "Path MTU", "PMTU Black Hole Detection (EnablePMTUBHDetect)", "Detects black-hole routers that drop packets larger than their MTU without returning ICMP fragmentation-needed notifications.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnablePMTUBHDetect", "0 (Disabled)", "0 (Disabled)", "0 (Disabled)",
            new[]{ "0 (Disabled)", "1 (Enabled)" }),
        new SettingDefinition("DisableUserTOSSetting", "Quality of Service (QoS)", "Disable User TOS Setting (Type of Service)", "Controls whether user-mode applications can modify Type of Service (TOS) / DSCP priority bits in IP packet headers.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableUserTOSSetting", "0 (Allowed)", "0 (Allowed)", "0 (Allowed)",
            new[]{ "0 (Allowed)", "1 (Blocked)" }),
        new SettingDefinition("DefaultTOSValue", "Quality of Service (QoS)", "Default TOS Value (DSCP Header Value)", "The default Type of Service (TOS) value stamped on outgoing IP packets.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DefaultTOSValue", "0", "0", "0",
            new[]{ "0", "46", "32", "8" }),
        new SettingDefinition("DefaultTTL", "Core TCP/IP Stack", "Time to Live (TTL)", "Default time-to-live limit (hop count) stamped on outgoing IP packets before they are discarded.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DefaultTTL", "128", "64", "64",
            new[]{ "64", "128", "32", "Default (128)" }),
        new SettingDefinition("ChecksumOffload", "Hardware Offloading", "Checksum Offloading", "Enables or disables delegating TCP/IP packet checksum calculations to the network adapter hardware.", 
            "netadapter:checksum", "ChecksumOffload", "enabled", "disabled", "enabled",
            new[]{ "enabled", "disabled" }),
        new SettingDefinition("LargeSendOffload", "Hardware Offloading", "Large Send Offload (LSO)", "Enables the network adapter to divide large data blocks into TCP segments, reducing CPU overhead during bulk transfers.", 
            "netadapter:lso", "LargeSendOffload", "enabled", "disabled", "enabled",
            new[]{ "enabled", "disabled" }),
        new SettingDefinition("EnableFastOpen", "Core TCP/IP Stack", "TCP Fast Open (TFO)", "Enables TCP Fast Open for zero-RTT handshakes on repeated connections. 0 = Disabled, 1 = Client Enabled, 2 = Server Enabled, 3 = Both Enabled.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "EnableFastOpen", "0 (Disabled)", "3 (Client & Server)", "3 (Client & Server)",
            new[]{ "0 (Disabled)", "1 (Client)", "2 (Server)", "3 (Client & Server)" }),
        new SettingDefinition("HyStart", "Core TCP/IP Stack", "TCP HyStart++ (Paced Slow Start)", "Replaces standard exponential slow start overshoot with delay-based pacing heuristics to prevent initial packet drops on Gigabit connections.", 
            "netsh:hystart", "hystart", "disabled", "enabled", "enabled",
            new[]{ "enabled", "disabled" }),
        new SettingDefinition("RACK", "Core TCP/IP Stack", "RACK-TLP Loss Recovery", "Recent ACKs & Tail Loss Probe replaces duplicate ACK counting with time-based loss detection, reducing latency recovery stalls.", 
            "netsh:rack", "rack", "disabled", "enabled", "enabled",
            new[]{ "enabled", "disabled" }),
        new SettingDefinition("TcpMaxConnectResponseRetransmissions", "Core TCP/IP Stack", "SYN-ACK Connection Retransmissions", "Limits how many times Windows re-sends SYN-ACK before aborting half-open incoming connections. Lower values protect resources during traffic bursts.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpMaxConnectResponseRetransmissions", "Default (2)", "1", "2",
            new[]{ "1", "2", "3", "Default (2)" }),
        new SettingDefinition("KeepAliveTime", "Core TCP/IP Stack", "TCP KeepAlive Time (ms)", "Controls how often TCP sends keepalive packets to verify an idle connection is still active. 300000 ms (5 min) recycles dead sockets faster.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "KeepAliveTime", "Default (7200000)", "300000", "600000",
            new[]{ "300000 (5 min - Optimal)", "600000 (10 min)", "1800000 (30 min)", "Default (7200000)" }),
        new SettingDefinition("PMTUDiscoveryRetries", "Path MTU", "PMTU Discovery Retry Attempts", "Number of times Path MTU discovery attempts unfragmented transmission before stepping down packet size across black-hole routers.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "PMTUDiscoveryRetries", "Default (3)", "4", "3",
            new[]{ "3", "4", "5", "Default (3)" }),
        new SettingDefinition("MaxCacheTtl", "Host Resolution", "DNS Positive Cache Max TTL", "The maximum time (in seconds) the Windows DNS client caches successful query answers. Default is 86400 (1 day); 300-3600 ensures swift IP updates.", 
            @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "MaxCacheTtl", "Default (86400)", "300", "1800",
            new[]{ "300 (5 min)", "1800 (30 min)", "3600 (1 hr)", "Default (86400)" }),
        new SettingDefinition("EnableMulticast", "Host Resolution", "LLMNR Multicast Name Resolution", "Link-Local Multicast Name Resolution queries local subnet peers. Disabling reduces local network chatter and eliminates LLMNR poisoning vectors.", 
            @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", "EnableMulticast", "1 (Enabled - Default)", "0 (Disabled - Recommended)", "0 (Disabled - Recommended)",
            new[]{ "0 (Disabled - Recommended)", "1 (Enabled - Default)" }),
        new SettingDefinition("MMCSSGamePriority", "Multimedia & Gaming", "MMCSS Games Thread Priority", "Sets Multimedia Class Scheduler Service thread scheduling priority for gaming processes (1 to 8; 6 is optimal high priority).", 
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Priority", "Default (6)", "6", "6",
            new[]{ "6", "5", "4", "Default (6)" }),
        new SettingDefinition("MMCSSGpuPriority", "Multimedia & Gaming", "MMCSS Games GPU Priority", "Configures GPU thread scheduling priority for games within MMCSS (typically 8 for high performance, 18 for maximum priority, 0 for default).", 
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "GPU Priority", "Default (8)", "8", "8",
            new[]{ "8", "18", "0", "Default (8)" }),
        new SettingDefinition("MMCSSSchedulingCategory", "Multimedia & Gaming", "MMCSS Scheduling Category", "Sets the MMCSS scheduling category for gaming processes (High reserves maximum scheduling slices for game threads).", 
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Scheduling Category", "Default (High)", "High", "High",
            new[]{ "High", "Medium", "Low", "Default (High)" }),
        new SettingDefinition("MMCSSClockRate", "Multimedia & Gaming", "MMCSS Timer Clock Rate", "Sets the timer resolution clock rate for gaming tasks in 100-nanosecond units (10000 = 1 ms resolution timer).", 
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Clock Rate", "Default (10000)", "10000", "10000",
            new[]{ "10000", "Default (10000)" }),
        new SettingDefinition("MMCSSBackgroundOnly", "Multimedia & Gaming", "MMCSS Background Only", "Indicates whether games run exclusively in the background. 'False' ensures foreground games receive full CPU slice allocation.", 
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Background Only", "Default (False)", "False", "False",
            new[]{ "False", "True", "Default (False)" }),
        new SettingDefinition("MMCSSAffinity", "Multimedia & Gaming", "MMCSS Processor Affinity Mask", "CPU core affinity bitmask for gaming MMCSS threads. 0 allows unconstrained scheduling across all CPU cores.", 
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Affinity", "Default (0)", "0", "0",
            new[]{ "0", "Default (0)" }),
        new SettingDefinition("BufferMultiplier", "Winsock / AFD", "AFD Buffer Multiplier", "Determines the multiplier that sets the buffer size for AFD sockets. Higher values improve socket throughput under load.", 
            @"SYSTEM\CurrentControlSet\Services\Afd\Parameters", "BufferMultiplier", "512 (Default)", "1024 (Optimal)", "1024 (Optimal)",
            new[]{ "512 (Default)", "1024 (Optimal)", "256", "2048" }),
        new SettingDefinition("DisableBandwidthThrottling", "Lanman Workstation", "Workstation Bandwidth Throttling", "Disables bandwidth throttling for the LanmanWorkstation redirector to eliminate network throughput caps.", 
            @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "DisableBandwidthThrottling", "0 (Throttling Enabled - Default)", "1 (Throttling Disabled - Optimal)", "1 (Throttling Disabled - Optimal)",
            new[]{ "0 (Throttling Enabled - Default)", "1 (Throttling Disabled - Optimal)" }),
        new SettingDefinition("UtilizeNtCaching", "Lanman Workstation", "Workstation NT Caching", "Controls whether the redirector uses the NT cache manager for file access across the network.", 
            @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "UtilizeNtCaching", "1 (Enabled - Default)", "1 (Enabled - Default)", "1 (Enabled - Default)",
            new[]{ "1 (Enabled - Default)", "0 (Disabled)" }),
        new SettingDefinition("MaxCmds", "Lanman Workstation", "Workstation Max Network Control Blocks", "Specifies the maximum number of network control blocks (NCBs) the redirector can reserve for concurrent SMB operations.", 
            @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "MaxCmds", "50 (Default)", "100 (Optimal)", "100 (Optimal)",
            new[]{ "50 (Default)", "100 (Optimal)", "256", "512", "2048 (Max)" }),
        new SettingDefinition("MaxThreads", "Lanman Workstation", "Workstation Max Threads", "Sets the number of execution threads available to the LanmanWorkstation network redirector.", 
            @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "MaxThreads", "17 (Default)", "64 (Optimal)", "64 (Optimal)",
            new[]{ "17 (Default)", "64 (Optimal)", "32", "128" }),
        new SettingDefinition("DormantFileLimit", "Lanman Workstation", "Workstation Dormant File Limit", "Specifies the maximum number of closed files that should remain open in the shared cache to accelerate re-access.", 
            @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "DormantFileLimit", "45 (Default)", "1024 (Optimal)", "1024 (Optimal)",
            new[]{ "45 (Default)", "1024 (Optimal)", "256", "512" }),
        new SettingDefinition("MaxCollectionCount", "Lanman Workstation", "Workstation Max Collection Count", "Controls the threshold count for character-mode named pipe and write-behind operations before packet transmission.", 
            @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "MaxCollectionCount", "16 (Default)", "32 (Optimal)", "32 (Optimal)",
            new[]{ "16 (Default)", "32 (Optimal)", "64" }),
        new SettingDefinition("MaxNonPagedMemoryUsage", "Lanman Server", "Server Max NonPaged Memory", "Specifies the maximum size in megabytes of nonpaged pool memory that LanmanServer can allocate. 0 allocates dynamically.", 
            @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "MaxNonPagedMemoryUsage", "0 (Unlimited - Default)", "0 (Unlimited - Default)", "0 (Unlimited - Default)",
            new[]{ "0 (Unlimited - Default)", "16", "32", "64", "128" }),
        new SettingDefinition("MaxPagedMemoryUsage", "Lanman Server", "Server Max Paged Memory", "Specifies the maximum size in megabytes of paged pool memory that LanmanServer can allocate. 0 allocates dynamically.", 
            @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "MaxPagedMemoryUsage", "0 (Unlimited - Default)", "0 (Unlimited - Default)", "0 (Unlimited - Default)",
            new[]{ "0 (Unlimited - Default)", "64", "128", "256", "512" }),
        new SettingDefinition("LanmanServerThreadPriority", "Lanman Server", "Server Thread Priority", "Sets the execution priority of server worker threads relative to the base process priority (1 = normal, 2 = high priority).", 
            @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "ThreadPriority", "1 (Normal - Default)", "2 (High Priority - Optimal)", "2 (High Priority - Optimal)",
            new[]{ "1 (Normal - Default)", "2 (High Priority - Optimal)", "0 (Low)" }),
        new SettingDefinition("MaxFreeConnections", "Lanman Server", "Server Max Free Connections", "Controls the maximum number of free connection blocks maintained per network endpoint for swift incoming handshakes.", 
            @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "MaxFreeConnections", "4 (Default)", "8 (Optimal)", "8 (Optimal)",
            new[]{ "4 (Default)", "8 (Optimal)", "16", "32" }),
        new SettingDefinition("LanmanServerUsers", "Lanman Server", "Server Concurrent Users", "Maximum number of simultaneous users permitted to log on to the local server over SMB.", 
            @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "Users", "Default (Unlimited)", "Default (Unlimited)", "Default (Unlimited)",
            new[]{ "Default (Unlimited)", "10", "25", "50", "100" }),
        new SettingDefinition("AutoDisconnect", "Lanman Server", "Server Auto Disconnect Timeout", "Time in minutes before an idle network session is disconnected. 0 disables automatic disconnection.", 
            @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "autodisconnect", "15 (Default)", "0 (Disabled - Optimal)", "0 (Disabled - Optimal)",
            new[]{ "0 (Disabled - Optimal)", "15 (Default)", "30", "60" }),
        new SettingDefinition("EnableOplocks", "Lanman Server", "Server Opportunistic Locking", "Enables opportunistic locking (oplocks) allowing network clients to lock and cache files locally.", 
            @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "enableoplocks", "1 (Enabled - Default)", "1 (Enabled - Default)", "1 (Enabled - Default)",
            new[]{ "1 (Enabled - Default)", "0 (Disabled)" }),
        new SettingDefinition("EnableSoftCompat", "Lanman Server", "Server Soft Compatibility", "Enables soft compatibility mapping for shared legacy applications reading files on the server.", 
            @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "enablesoftcompat", "1 (Enabled - Default)", "1 (Enabled - Default)", "1 (Enabled - Default)",
            new[]{ "1 (Enabled - Default)", "0 (Disabled)" }),
        new SettingDefinition("DisableAdapterDomainName", "Host Resolution", "Disable Adapter Domain Name Registration", "Prevents registration of adapter-specific primary DNS domain names, preventing DNS leakage and reducing query traffic.", 
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableAdapterDomainName", "0 (Disabled - Default)", "1 (Enabled - Optimal)", "1 (Enabled - Optimal)",
            new[]{ "0 (Disabled - Default)", "1 (Enabled - Optimal)" }),
        new SettingDefinition("DedicatedRouter", "Legacy Transports", "NWLink Dedicated Router", "Designates whether the system acts as a dedicated 16-packet routing node for NWLink IPX packets.", 
            @"SYSTEM\CurrentControlSet\Services\NwlnkIpx\Parameters", "DedicatedRouter", "0 (Disabled - Default)", "0 (Disabled - Default)", "0 (Disabled - Default)",
            new[]{ "0 (Disabled - Default)", "1 (Enabled)" }),
        new SettingDefinition("NwlnkIpxWindowSize", "Legacy Transports", "NWLink IPX Window Size", "Specifies the SPX receive packet window size for NWLink IPX/SPX connections.", 
            @"SYSTEM\CurrentControlSet\Services\NwlnkIpx\Parameters", "WindowSize", "1 (Default)", "4 (Optimal)", "4 (Optimal)",
            new[]{ "1 (Default)", "4 (Optimal)", "8" }),
        new SettingDefinition("NwlnkNbAckWindow", "Legacy Transports", "NWLink NetBIOS Ack Window", "Specifies the ACK window threshold for NetBIOS over NWLink before sending an acknowledgment packet.", 
            @"SYSTEM\CurrentControlSet\Services\NwlnkNb\Parameters", "AckWindow", "0 (Default - Auto)", "0 (Default - Auto)", "0 (Default - Auto)",
            new[]{ "0 (Default - Auto)", "1", "2", "4" }),
        new SettingDefinition("NetlogonPulse", "NetLogon", "NetLogon Pulse Frequency", "Defines the synchronization pulse frequency in seconds for NetLogon domain account replication.", 
            @"SYSTEM\CurrentControlSet\Services\Netlogon\Parameters", "Pulse", "300 (Default)", "120 (Optimal)", "120 (Optimal)",
            new[]{ "300 (Default)", "120 (Optimal)", "60", "600" }),
        new SettingDefinition("NetlogonPulseConcurrency", "NetLogon", "NetLogon Pulse Concurrency", "Specifies the maximum number of backup domain controllers receiving concurrent synchronization pulses.", 
            @"SYSTEM\CurrentControlSet\Services\Netlogon\Parameters", "PulseConcurrency", "10 (Default)", "20 (Optimal)", "20 (Optimal)",
            new[]{ "10 (Default)", "20 (Optimal)", "5", "50" }),
        new SettingDefinition("NetlogonPulseMaximum", "NetLogon", "NetLogon Pulse Maximum", "Controls the maximum interval multiplier between pulses before forced replication is triggered.", 
            @"SYSTEM\CurrentControlSet\Services\Netlogon\Parameters", "PulseMaximum", "1 (Default)", "2 (Optimal)", "2 (Optimal)",
            new[]{ "1 (Default)", "2 (Optimal)", "4" }),
        new SettingDefinition("BcastQueryTimeout", "WINS & NetBT", "NetBT Broadcast Query Timeout", "Time in milliseconds to wait for NetBIOS broadcast name query responses before re-querying or failing.", 
            @"SYSTEM\CurrentControlSet\Services\Netbt\Parameters", "BcastQueryTimeout", "750 (Default)", "500 (Optimal)", "500 (Optimal)",
            new[]{ "750 (Default)", "500 (Optimal)", "250", "1000" }),
        new SettingDefinition("BcastCheckDelay", "WINS & NetBT", "NetBT Broadcast Check Delay", "Delay in milliseconds between NetBIOS broadcast name verification packets.", 
            @"SYSTEM\CurrentControlSet\Services\Netbt\Parameters", "BcastCheckDelay", "750 (Default)", "500 (Optimal)", "500 (Optimal)",
            new[]{ "750 (Default)", "500 (Optimal)", "250", "1000" }),
        new SettingDefinition("NetbeuiInitPackets", "Legacy Transports", "NetBEUI Init Packets", "Initial number of packet descriptors allocated per network interface by NetBEUI (NBF).", 
            @"SYSTEM\CurrentControlSet\Services\Nbf\Parameters", "InitPackets", "2 (Default)", "4 (Optimal)", "4 (Optimal)",
            new[]{ "2 (Default)", "4 (Optimal)", "8" }),
        new SettingDefinition("NetbeuiAddrPacketTimeout", "Legacy Transports", "NetBEUI Addr Packet Timeout", "Timeout interval for retransmitting address verification packets in NetBEUI.", 
            @"SYSTEM\CurrentControlSet\Services\Nbf\Parameters", "AddrPacketTimeout", "2 (Default)", "2 (Default)", "2 (Default)",
            new[]{ "2 (Default)", "1", "4" }),
        new SettingDefinition("NetbeuiDefaultBufferSize", "Legacy Transports", "NetBEUI Default Buffer Size", "NetBEUI frame buffer allocation size multiplier.", 
            @"SYSTEM\CurrentControlSet\Services\Nbf\Parameters", "DefaultBufferSize", "1 (Default)", "1 (Default)", "1 (Default)",
            new[]{ "1 (Default)", "2", "4" }),
        new SettingDefinition("NetbeuiWindowSize", "Legacy Transports", "NetBEUI Window Size", "Specifies the number of frames NetBEUI sends before waiting for an acknowledgment.", 
            @"SYSTEM\CurrentControlSet\Services\Nbf\Parameters", "WindowSize", "4 (Default)", "7 (Optimal)", "7 (Optimal)",
            new[]{ "4 (Default)", "7 (Optimal)", "10" }),
        new SettingDefinition("NtfsDisable8dot3NameCreation", "File System", "NTFS 8.3 Name Creation", "Disables MS-DOS 8.3 short filename generation on NTFS partitions to boost directory traversal speed.", 
            @"SYSTEM\CurrentControlSet\Control\FileSystem", "NtfsDisable8dot3NameCreation", "0 (Enabled)", "1 (Disabled - Optimal)", "1 (Disabled - Optimal)",
            new[]{ "0 (Enabled)", "1 (Disabled - Optimal)", "2 (Per Volume)" }),
        new SettingDefinition("Win32PrioritySeparation", "CPU Scheduling", "Win32 Priority Separation", "Controls the quantum length and boost distribution between foreground and background task threads.", 
            @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", "2 (Default)", "38 (Foreground Boost - Optimal)", "38 (Foreground Boost - Optimal)",
            new[]{ "2 (Default)", "38 (Foreground Boost - Optimal)", "40 (Balanced High)", "24 (Fixed Quanta)" })
    ];

    /// <summary>
    /// These four settings use "adapter:" locations. The grouped items below place the same value
    /// names under an Interfaces\{NIC} registry path, so they are per-interface values rather than
    /// stack-wide ones. TCPNoDelay, TcpAckFrequency and TcpDelAckTicks carry "default: n/a" as
    /// their first and third value strings, while MTU uses "Default (1500)". Presets key these ids
    /// in the same dictionary as global ids. An id repeated across both lists would therefore
    /// receive one shared preset value.
    /// </summary>
    public static readonly List<SettingDefinition> AdapterSettings =
    [
        new SettingDefinition("TCPNoDelay", "Adapter Latency", "TCP NoDelay (Nagle's Algorithm)", "Disables Nagle's buffering algorithm so small packets are transmitted immediately without waiting for an ACK. Legacy override; effectiveness varies by Windows and application.", 
            "adapter:TCPNoDelay", "TCPNoDelay", "default: n/a", "optimal: 1", "default: n/a",
            new[]{ "default: n/a", "optimal: 1", "0", "1", "Default (0)" }),
        new SettingDefinition("TcpAckFrequency", "Adapter Latency", "TCP Ack Frequency", "Controls delayed-ACK behavior. 1 sends an ACK response for every single packet immediately (workload-dependent). 2 waits for packet pairs (bulk throughput).", 
            "adapter:TcpAckFrequency", "TcpAckFrequency", "default: n/a", "optimal: 1", "default: n/a",
            new[]{ "default: n/a", "optimal: 1", "2", "1", "Default (2)" }),
        new SettingDefinition("TcpDelAckTicks", "Adapter Latency", "TCP Del Ack Ticks", "Controls the delay timer for ACKs (0 disables delayed ACK timer completely).", 
            "adapter:TcpDelAckTicks", "TcpDelAckTicks", "default: n/a", "optimal: 0", "default: n/a",
            new[]{ "default: n/a", "optimal: 0", "0", "Default (0)" }),
        new SettingDefinition("MTU", "Adapter MTU", "Maximum Transmission Unit (MTU)", "The largest packet size (in bytes) that can be sent over this network interface without fragmentation. Standard Ethernet is 1500; PPPoE DSL is 1492.", 
            "adapter:MTU", "MTU", "Default (1500)", "1500", "1500",
            new[]{ "1500", "1492", "1480", "1450", "Default (1500)" })
    ];

    /// <summary>
    /// There are four presets, each with an Id, a Label, a Description, Details text and a map from
    /// setting id to the value it stages. Coverage differs between them: only gaming and defaults
    /// list the MMCSS keys, and HyStart, RACK, EnableFastOpen and KeepAliveTime appear in none, so
    /// a preset is silent on every id it omits. Values need not match a choice verbatim. For
    /// example, gaming sets BufferMultiplier to "1024" while the choices hold "1024 (Optimal)",
    /// whereas defaults writes the full "512 (Default)". The indexer-style initializer overwrites a
    /// repeated key instead of throwing, so a duplicated line silently keeps its last value.
    /// </summary>
    public static readonly List<PresetProfile> Presets = [
        new PresetProfile(
            Id: "gaming",
            Label: "⚡ Ultra-Low Latency & Competitive Gaming",
            Description: "A workload preset for evaluating TCP and adapter behavior; improvements are not guaranteed.",
            Details: "Disables Nagle's algorithm (TCPNoDelay=1), sets TCP ACK frequency (TcpAckFrequency=1), disables multimedia throttling (0xFFFFFFFF), sets system responsiveness to 10% (workload-dependent scheduling), sets Initial RTO to 1000ms, and disables RSC for comparison testing.",
            Settings: new Dictionary<string, string> {
                ["AutoTuningLevel"] = "normal",
                ["CongestionProvider"] = "cubic",
                ["ReceiveSideScaling"] = "enabled",
                ["ReceiveSegmentCoalescing"] = "disabled",
                ["EcnCapability"] = "enabled",
                ["Timestamps"] = "disabled",
                ["InitialRto"] = "1000",
                ["MaxSynRetransmissions"] = "2",
                ["NetworkThrottlingIndex"] = "Disabled (0xFFFFFFFF)",
                ["SystemResponsiveness"] = "10",
                ["MaxUserPort"] = "65534",
                ["TcpTimedWaitDelay"] = "30",
                ["LargeSystemCache"] = "0",
                ["LanmanServerSize"] = "3",
                ["DnsPriority"] = "6",
                ["NegativeCacheTime"] = "0",
                ["TCPNoDelay"] = "1",
                ["TcpAckFrequency"] = "1",
                ["TcpDelAckTicks"] = "0",
                ["MTU"] = "1500",
                
                ["ScalingHeuristics"] = "disabled",
                ["MinRto"] = "300",
                ["NonBestEffortLimit"] = "0%",
                ["DoNotUseNLA"] = "1 (Enabled)",
                ["MaxConnectionsPerServer"] = "16",
                ["MaxConnectionsPer1_0Server"] = "16",
                ["LocalPriority"] = "4",
                ["HostsPriority"] = "5",
                ["NetbtPriority"] = "7",
                ["SynAttackProtect"] = "1",
                ["DefaultTTL"] = "64",
                ["TcpWindowSize"] = "65535",
                ["ChecksumOffload"] = "disabled",
                ["LargeSendOffload"] = "disabled",
                ["MMCSSGamePriority"] = "6",
                ["MMCSSGpuPriority"] = "8",
                ["MMCSSSchedulingCategory"] = "High",
                ["MMCSSClockRate"] = "10000",
                ["MMCSSBackgroundOnly"] = "False",
                ["MMCSSAffinity"] = "0",

                ["BufferMultiplier"] = "1024",
                ["DisableBandwidthThrottling"] = "1",
                ["UtilizeNtCaching"] = "1",
                ["MaxCmds"] = "100",
                ["MaxThreads"] = "64",
                ["DormantFileLimit"] = "1024",
                ["MaxCollectionCount"] = "32",
                ["MaxNonPagedMemoryUsage"] = "0",
                ["MaxPagedMemoryUsage"] = "0",
                ["LanmanServerThreadPriority"] = "2",
                ["MaxFreeConnections"] = "8",
                ["LanmanServerUsers"] = "Default (Unlimited)",
                ["AutoDisconnect"] = "0",
                ["EnableOplocks"] = "1",
                ["EnableSoftCompat"] = "1",
                ["DisableAdapterDomainName"] = "1",
                ["DedicatedRouter"] = "0",
                ["NwlnkIpxWindowSize"] = "4",
                ["NwlnkNbAckWindow"] = "0",
                ["NetlogonPulse"] = "120",
                ["NetlogonPulseConcurrency"] = "20",
                ["NetlogonPulseMaximum"] = "2",
                ["BcastQueryTimeout"] = "500",
                ["BcastCheckDelay"] = "500",
                ["NetbeuiInitPackets"] = "4",
                ["NetbeuiAddrPacketTimeout"] = "2",
                ["NetbeuiDefaultBufferSize"] = "1",
                ["NetbeuiWindowSize"] = "7",
                ["NtfsDisable8dot3NameCreation"] = "1",
                ["Win32PrioritySeparation"] = "38"
            }
        ),
        new PresetProfile(
            Id: "broadband",
            Label: "🚀 High-Bandwidth Broadband & Streaming",
            Description: "Maximized download throughput for Gigabit, fiber broadband, 4K streaming, and massive file transfers.",
            Details: "Enables full TCP window auto-tuning, Cubic congestion provider, Receive-Side Scaling (RSS), Receive Segment Coalescing (RSC), unthrottles network processing, optimizes Lanman server memory buffers, and configures large system caching for sustained throughput.",
            Settings: new Dictionary<string, string> {
                ["AutoTuningLevel"] = "normal",
                ["CongestionProvider"] = "cubic",
                ["ReceiveSideScaling"] = "enabled",
                ["ReceiveSegmentCoalescing"] = "enabled",
                ["EcnCapability"] = "enabled",
                ["Timestamps"] = "disabled",
                ["InitialRto"] = "2000",
                ["MaxSynRetransmissions"] = "3",
                ["NetworkThrottlingIndex"] = "Disabled (0xFFFFFFFF)",
                ["SystemResponsiveness"] = "10",
                ["MaxUserPort"] = "65534",
                ["TcpTimedWaitDelay"] = "30",
                ["LargeSystemCache"] = "1",
                ["LanmanServerSize"] = "3",
                ["DnsPriority"] = "6",
                ["NegativeCacheTime"] = "0",
                ["TCPNoDelay"] = "Default (0)",
                ["TcpAckFrequency"] = "Default (2)",
                ["TcpDelAckTicks"] = "Default (0)",
                ["MTU"] = "1500",
                
                ["ScalingHeuristics"] = "disabled",
                ["MinRto"] = "300",
                ["NonBestEffortLimit"] = "0%",
                ["DoNotUseNLA"] = "1 (Enabled)",
                ["MaxConnectionsPerServer"] = "16",
                ["MaxConnectionsPer1_0Server"] = "16",
                ["LocalPriority"] = "4",
                ["HostsPriority"] = "5",
                ["NetbtPriority"] = "7",
                ["SynAttackProtect"] = "1",
                ["DefaultTTL"] = "64",
                ["TcpWindowSize"] = "16777216",
                ["ChecksumOffload"] = "enabled",
                ["LargeSendOffload"] = "enabled",

                ["BufferMultiplier"] = "1024",
                ["DisableBandwidthThrottling"] = "1",
                ["UtilizeNtCaching"] = "1",
                ["MaxCmds"] = "100",
                ["MaxThreads"] = "64",
                ["DormantFileLimit"] = "1024",
                ["MaxCollectionCount"] = "32",
                ["MaxNonPagedMemoryUsage"] = "0",
                ["MaxPagedMemoryUsage"] = "0",
                ["LanmanServerThreadPriority"] = "2",
                ["MaxFreeConnections"] = "8",
                ["LanmanServerUsers"] = "Default (Unlimited)",
                ["AutoDisconnect"] = "0",
                ["EnableOplocks"] = "1",
                ["EnableSoftCompat"] = "1",
                ["DisableAdapterDomainName"] = "1",
                ["DedicatedRouter"] = "0",
                ["NwlnkIpxWindowSize"] = "4",
                ["NwlnkNbAckWindow"] = "0",
                ["NetlogonPulse"] = "120",
                ["NetlogonPulseConcurrency"] = "20",
                ["NetlogonPulseMaximum"] = "2",
                ["BcastQueryTimeout"] = "500",
                ["BcastCheckDelay"] = "500",
                ["NetbeuiInitPackets"] = "4",
                ["NetbeuiAddrPacketTimeout"] = "2",
                ["NetbeuiDefaultBufferSize"] = "1",
                ["NetbeuiWindowSize"] = "7",
                ["NtfsDisable8dot3NameCreation"] = "1",
                ["Win32PrioritySeparation"] = "38"
            }
        ),
        new PresetProfile(
            Id: "balanced",
            Label: "🌐 Balanced Productivity & Home Performance",
            Description: "Safe, modern configuration providing high stability and fast web response for everyday browsing and work.",
            Details: "Keeps Windows Auto-Tuning normal, enables RSS for multi-core packet handling, unthrottles multimedia network limits, sets dynamic port range, and cleans up DNS resolution priority.",
            Settings: new Dictionary<string, string> {
                ["AutoTuningLevel"] = "normal",
                ["CongestionProvider"] = "default",
                ["ReceiveSideScaling"] = "enabled",
                ["ReceiveSegmentCoalescing"] = "enabled",
                ["EcnCapability"] = "disabled",
                ["Timestamps"] = "disabled",
                ["InitialRto"] = "2000",
                ["MaxSynRetransmissions"] = "4",
                ["NetworkThrottlingIndex"] = "Disabled (0xFFFFFFFF)",
                ["SystemResponsiveness"] = "20",
                ["MaxUserPort"] = "65534",
                ["TcpTimedWaitDelay"] = "60",
                ["LargeSystemCache"] = "0",
                ["LanmanServerSize"] = "2",
                ["DnsPriority"] = "6",
                ["NegativeCacheTime"] = "0",
                ["TCPNoDelay"] = "Default (0)",
                ["TcpAckFrequency"] = "Default (2)",
                ["TcpDelAckTicks"] = "Default (0)",
                ["MTU"] = "1500",
                
                ["ScalingHeuristics"] = "disabled",
                ["MinRto"] = "300",
                ["NonBestEffortLimit"] = "0%",
                ["DoNotUseNLA"] = "1 (Enabled)",
                ["MaxConnectionsPerServer"] = "10",
                ["MaxConnectionsPer1_0Server"] = "10",
                ["LocalPriority"] = "4",
                ["HostsPriority"] = "5",
                ["NetbtPriority"] = "7",
                ["SynAttackProtect"] = "1",
                ["DefaultTTL"] = "64",
                ["TcpWindowSize"] = "1048576",
                ["ChecksumOffload"] = "enabled",
                ["LargeSendOffload"] = "enabled",

                ["BufferMultiplier"] = "512",
                ["DisableBandwidthThrottling"] = "0",
                ["UtilizeNtCaching"] = "1",
                ["MaxCmds"] = "50",
                ["MaxThreads"] = "17",
                ["DormantFileLimit"] = "45",
                ["MaxCollectionCount"] = "16",
                ["MaxNonPagedMemoryUsage"] = "0",
                ["MaxPagedMemoryUsage"] = "0",
                ["LanmanServerThreadPriority"] = "1",
                ["MaxFreeConnections"] = "4",
                ["LanmanServerUsers"] = "Default (Unlimited)",
                ["AutoDisconnect"] = "15",
                ["EnableOplocks"] = "1",
                ["EnableSoftCompat"] = "1",
                ["DisableAdapterDomainName"] = "0",
                ["DedicatedRouter"] = "0",
                ["NwlnkIpxWindowSize"] = "1",
                ["NwlnkNbAckWindow"] = "0",
                ["NetlogonPulse"] = "300",
                ["NetlogonPulseConcurrency"] = "10",
                ["NetlogonPulseMaximum"] = "1",
                ["BcastQueryTimeout"] = "750",
                ["BcastCheckDelay"] = "750",
                ["NetbeuiInitPackets"] = "2",
                ["NetbeuiAddrPacketTimeout"] = "2",
                ["NetbeuiDefaultBufferSize"] = "1",
                ["NetbeuiWindowSize"] = "4",
                ["NtfsDisable8dot3NameCreation"] = "0",
                ["Win32PrioritySeparation"] = "2"
            }
        ),
        new PresetProfile(
            Id: "defaults",
            Label: "↩ Windows-oriented baseline (review before applying)",
            Description: "Restores all managed settings and overrides back to clean out-of-the-box Windows defaults.",
            Details: "Re-enables standard multimedia throttling, resets system responsiveness to 20%, removes TCPNoDelay and TcpAckFrequency adapter overrides, and stages a Windows-oriented TCP baseline that must be reviewed for this OS.",
            Settings: new Dictionary<string, string> {
                ["AutoTuningLevel"] = "normal",
                ["CongestionProvider"] = "default",
                ["ReceiveSideScaling"] = "enabled",
                ["ReceiveSegmentCoalescing"] = "enabled",
                ["EcnCapability"] = "disabled",
                ["Timestamps"] = "disabled",
                ["InitialRto"] = "2000",
                ["MaxSynRetransmissions"] = "4",
                ["NetworkThrottlingIndex"] = "10",
                ["SystemResponsiveness"] = "20",
                ["MaxUserPort"] = "Default (5000)",
                ["TcpTimedWaitDelay"] = "Default (120)",
                ["LargeSystemCache"] = "0",
                ["LanmanServerSize"] = "1",
                ["DnsPriority"] = "2000",
                ["NegativeCacheTime"] = "5",
                ["TCPNoDelay"] = "Default (0)",
                ["TcpAckFrequency"] = "Default (2)",
                ["TcpDelAckTicks"] = "Default (0)",
                ["MTU"] = "Default (1500)",
                
                ["ScalingHeuristics"] = "disabled",
                ["MinRto"] = "300",
                ["NonBestEffortLimit"] = "Default (20%)",
                ["DoNotUseNLA"] = "Default (0)",
                ["MaxConnectionsPerServer"] = "Default (6)",
                ["MaxConnectionsPer1_0Server"] = "Default (4)",
                ["LocalPriority"] = "499",
                ["HostsPriority"] = "500",
                ["NetbtPriority"] = "2001",
                ["SynAttackProtect"] = "1",
                ["DefaultTTL"] = "128",
                ["TcpWindowSize"] = "Default (Auto)",
                ["ChecksumOffload"] = "enabled",
                ["LargeSendOffload"] = "enabled",
                ["MMCSSGamePriority"] = "Default (6)",
                ["MMCSSGpuPriority"] = "Default (8)",
                ["MMCSSSchedulingCategory"] = "Default (High)",
                ["MMCSSClockRate"] = "Default (10000)",
                ["MMCSSBackgroundOnly"] = "Default (False)",
                ["MMCSSAffinity"] = "Default (0)",

                ["BufferMultiplier"] = "512 (Default)",
                ["DisableBandwidthThrottling"] = "0 (Throttling Enabled - Default)",
                ["UtilizeNtCaching"] = "1 (Enabled - Default)",
                ["MaxCmds"] = "50 (Default)",
                ["MaxThreads"] = "17 (Default)",
                ["DormantFileLimit"] = "45 (Default)",
                ["MaxCollectionCount"] = "16 (Default)",
                ["MaxNonPagedMemoryUsage"] = "0 (Unlimited - Default)",
                ["MaxPagedMemoryUsage"] = "0 (Unlimited - Default)",
                ["LanmanServerThreadPriority"] = "1 (Normal - Default)",
                ["MaxFreeConnections"] = "4 (Default)",
                ["LanmanServerUsers"] = "Default (Unlimited)",
                ["AutoDisconnect"] = "15 (Default)",
                ["EnableOplocks"] = "1 (Enabled - Default)",
                ["EnableSoftCompat"] = "1 (Enabled - Default)",
                ["DisableAdapterDomainName"] = "0 (Disabled - Default)",
                ["DedicatedRouter"] = "0 (Disabled - Default)",
                ["NwlnkIpxWindowSize"] = "1 (Default)",
                ["NwlnkNbAckWindow"] = "0 (Default - Auto)",
                ["NetlogonPulse"] = "300 (Default)",
                ["NetlogonPulseConcurrency"] = "10 (Default)",
                ["NetlogonPulseMaximum"] = "1 (Default)",
                ["BcastQueryTimeout"] = "750 (Default)",
                ["BcastCheckDelay"] = "750 (Default)",
                ["NetbeuiInitPackets"] = "2 (Default)",
                ["NetbeuiAddrPacketTimeout"] = "2 (Default)",
                ["NetbeuiDefaultBufferSize"] = "1 (Default)",
                ["NetbeuiWindowSize"] = "4 (Default)",
                ["NtfsDisable8dot3NameCreation"] = "0 (Enabled)",
                ["Win32PrioritySeparation"] = "2 (Default)"
            }
        )
    ];

    /// <summary>
    /// Each option holds an id, a display name, a primary and a secondary IPv4 address, a
    /// DNS-over-HTTPS endpoint and a note. The last entry, "dhcp", leaves both addresses and the
    /// endpoint empty. Its note describes returning the adapter to automatically obtained DNS
    /// rather than naming servers.
    /// </summary>
    public static readonly List<DnsResolverOption> DnsResolvers =
    [
        new DnsResolverOption("cloudflare", "Cloudflare DNS (1.1.1.1)", "1.1.1.1", "1.0.0.1", "https://cloudflare-dns.com/dns-query", "Public IPv4 DNS resolver. Review provider privacy terms and measure from your connection."),
        new DnsResolverOption("google", "Google Public DNS (8.8.8.8)", "8.8.8.8", "8.8.4.4", "https://dns.google/dns-query", "High reliability and extensive worldwide routing infrastructure."),
        new DnsResolverOption("quad9", "Quad9 Secure (9.9.9.9)", "9.9.9.9", "149.112.112.112", "https://dns.quad9.net/dns-query", "Blocks malicious hostnames, phishing, and malware domains automatically."),
        new DnsResolverOption("adguard", "AdGuard DNS (Ad-Blocking)", "94.140.14.14", "94.140.15.15", "https://dns.adguard-dns.com/dns-query", "Filters advertisements, tracking counters, and phishing domains at the DNS level."),
        new DnsResolverOption("opendns", "Cisco OpenDNS", "208.67.222.222", "208.67.220.220", "https://doh.opendns.com/dns-query", "Enterprise-grade uptime with content filtering options."),
        new DnsResolverOption("dhcp", "Automatic (DHCP / ISP Default)", "", "", "", "Reverts adapter DNS settings to obtain automatically from your local router or ISP.")
    ];

    /// <summary>
    /// Each profile pairs an id and a display name with a game's executable file name, a DSCP
    /// number, a class label and a note. Every entry uses 46, the Expedited Forwarding code point,
    /// so the number and the "Expedited Forwarding (EF)" text agree only as long as they are
    /// changed together. DSCP is a six-bit field, so any value placed here has to lie between 0 and
    /// 63; 46 is binary 101110.
    /// </summary>
    public static readonly List<QosGameProfile> QosProfiles =
    [
        new QosGameProfile("valorant", "Valorant (Riot Games)", "VALORANT-Win64-Shipping.exe", 46, "Expedited Forwarding (EF)", "Prioritizes low-latency tick packets with DSCP 46 (Voice/Real-time class)."),
        new QosGameProfile("cs2", "Counter-Strike 2 (Valve)", "cs2.exe", 46, "Expedited Forwarding (EF)", "Prioritizes competitive 64/128-subtick networking traffic."),
        new QosGameProfile("fortnite", "Fortnite (Epic Games)", "FortniteClient-Win64-Shipping.exe", 46, "Expedited Forwarding (EF)", "Ensures build and movement packets avoid buffer queuing delay."),
        new QosGameProfile("cod", "Call of Duty / Warzone", "cod.exe", 46, "Expedited Forwarding (EF)", "Requests DSCP 46 for matching traffic; network equipment determines treatment."),
        new QosGameProfile("apex", "Apex Legends (EA / Respawn)", "r5apex.exe", 46, "Expedited Forwarding (EF)", "Tags tick packets for priority transmission through local routers."),
        new QosGameProfile("overwatch", "Overwatch 2 (Blizzard)", "Overwatch.exe", 46, "Expedited Forwarding (EF)", "Requests DSCP 46; application and network behavior determine results.")
    ];

    /// <summary>
    /// Each option gives an adapter advanced-property keyword, a label, a description, two bare
    /// numeric strings and its choices. Most choices begin with that number followed by its meaning
    /// in parentheses, while the buffer entries list bare numbers. Keywords with a leading asterisk
    /// follow the standardized NDIS naming; EnableGreenEthernet, RoamingSensitivityLevel,
    /// PreferredBand, PwrSaveMode and FastRoaming have none. In every entry both numbers match the
    /// leading number of some choice. For example, *FlowControl pairs "3" and "0" with "3 (Rx &amp;
    /// Tx Enabled)" and "0 (Disabled)". *SpeedDuplex offers only codes 0, 4, 6 and 7.
    /// </summary>
    public static readonly List<DriverTweakOption> DriverTweaks =
    [
        new DriverTweakOption("*InterruptModeration", "Interrupt Moderation", "Controls whether the NIC batches packet interrupts. Compare latency and CPU usage with representative workloads.", "1", "0", new[]{ "0 (Disabled)", "1 (Enabled)" }),
        new DriverTweakOption("*FlowControl", "Flow Control", "Allows endpoints to pause packet transmission under congestion. Disabling changes congestion handling and may increase packet loss.", "3", "0", new[]{ "0 (Disabled)", "1 (Tx Enabled)", "2 (Rx Enabled)", "3 (Rx & Tx Enabled)" }),
        new DriverTweakOption("*PriorityVLANTag", "Priority & VLAN Tagging", "Enables IEEE 802.1p QoS packet priority tags and VLAN tagging through the NIC hardware.", "3", "3", new[]{ "0 (Disabled)", "1 (Packet Priority Enabled)", "2 (VLAN Enabled)", "3 (Priority & VLAN Enabled)" }),
        new DriverTweakOption("*SpeedDuplex", "Speed & Duplex", "Negotiates physical Ethernet wire link rate.", "0", "0", new[]{ "0 (Auto Negotiation)", "4 (100 Mbps Full Duplex)", "6 (1.0 Gbps Full Duplex)", "7 (2.5 Gbps Full Duplex)" }),
        new DriverTweakOption("*ReceiveBuffers", "Receive Buffers (Ring Size)", "Hardware memory buffer for inbound frames. Higher values prevent packet loss under bursts.", "256", "512", new[]{ "128", "256", "512", "1024", "2048" }),
        new DriverTweakOption("*TransmitBuffers", "Transmit Buffers (Ring Size)", "Hardware memory buffer for outbound frames. Higher values prevent dropouts during intense uploads.", "256", "512", new[]{ "128", "256", "512", "1024", "2048" }),
        new DriverTweakOption("*EnergyEfficientEthernet", "Energy Efficient Ethernet (EEE)", "Puts physical Ethernet PHY to sleep between packet transmissions. Wake delay and power effects depend on the hardware.", "1", "0", new[]{ "0 (Disabled)", "1 (Enabled)" }),
        new DriverTweakOption("EnableGreenEthernet", "Green Ethernet (Power Saving)", "Scales transmit power down when idle. Effects depend on adapter and workload.", "1", "0", new[]{ "0 (Disabled / Performance)", "1 (Enabled)" }),
        new DriverTweakOption("RoamingSensitivityLevel", "Wi-Fi Roaming Sensitivity", "Controls how aggressively the Wi-Fi card seeks alternative access points. Lower values may delay roaming; evaluate coverage and reconnection behavior.", "3", "1", new[]{ "1 (Lowest / Steady Gaming)", "2 (Medium-Low)", "3 (Medium)", "4 (Medium-High)", "5 (Highest)" }),
        new DriverTweakOption("PreferredBand", "Wi-Fi Preferred Band", "Steers connection toward higher frequency low-interference bands.", "0", "2", new[]{ "0 (No Preference)", "1 (Prefer 2.4 GHz)", "2 (Prefer 5 GHz)", "3 (Prefer 6 GHz)" }),
        new DriverTweakOption("*UDPChecksumOffloadIPv4", "UDP Checksum Offload (IPv4)", "Offloads UDP packet checksum calculations to adapter hardware, optimizing QUIC/HTTP3 and game traffic.", "3", "3", new[]{ "0 (Disabled)", "1 (Tx Enabled)", "2 (Rx Enabled)", "3 (Rx & Tx Enabled)" }),
        new DriverTweakOption("*UDPChecksumOffloadIPv6", "UDP Checksum Offload (IPv6)", "Offloads UDP IPv6 packet checksum calculations to adapter hardware.", "3", "3", new[]{ "0 (Disabled)", "1 (Tx Enabled)", "2 (Rx Enabled)", "3 (Rx & Tx Enabled)" }),
        new DriverTweakOption("PwrSaveMode", "Wi-Fi Power Save (CAM)", "Configures Wi-Fi radio sleep behavior. 0 (CAM / Continuous Access Mode) prevents radio micro-sleeps, reducing latency jitter.", "2", "0", new[]{ "0 (CAM - Continuous Active)", "1 (Maximum Power Saving)", "2 (Fast PSP - Auto)" }),
        new DriverTweakOption("FastRoaming", "802.11r Fast BSS Transition", "Enables seamless mesh access point handoff without performing a full 4-way WPA re-authentication.", "1", "1", new[]{ "0 (Disabled)", "1 (Enabled)" })
    ];

    /// <summary>
    /// Each group has a title, its items, an icon string and a Theme color. An item takes a setting
    /// id, a short label, a bool, choices, two value strings, a description, a full location, a
    /// title and a subtitle. The ids reuse GlobalSettings ids, but the choices and values are
    /// separate literals that can differ. For example, InitialRto starts here with "3000" while its
    /// SettingDefinition starts with "2000". The location is either an HKLM path ending in the
    /// value name or a netsh command with X or alternatives in place of the value. The bool is set
    /// on entries such as InitialRto and MaxCmds and cleared on UtilizeNtCaching and
    /// MaxSynRetransmissions.
    /// </summary>
    public static readonly List<AdvancedGroupDefinition> AdvancedGroupsLeft =
    [
        new AdvancedGroupDefinition("Internet Explorer Optimization", new List<AdvancedGroupItem> {
            new AdvancedGroupItem("MaxConnectionsPer1_0Server", "MaxConnectionsPer1_0Server :", true, new[]{ "8", "16", "10", "Default (4)" }, "Default (4)", "8", "Increases simultaneous outbound HTTP/1.0 connections per web server (default 4, optimized to 8 or 16).", @"HKLM\SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPER1_0SERVER", "Max Connections (HTTP/1.0)", "FEATURE_MAXCONNECTIONSPER1_0SERVER • Concurrency"),
            new AdvancedGroupItem("MaxConnectionsPerServer", "MaxConnectionsPerServer :", true, new[]{ "8", "16", "10", "Default (6)" }, "Default (6)", "8", "Increases simultaneous outbound HTTP/1.1 connections per web server (default 6, optimized to 8 or 16).", @"HKLM\SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_MAXCONNECTIONSPERSERVER", "Max Connections (HTTP/1.1)", "FEATURE_MAXCONNECTIONSPERSERVER • Concurrency")
        }, "🌐", Theme.Blue),

        new AdvancedGroupDefinition("Host Resolution Priority", new List<AdvancedGroupItem> {
            new AdvancedGroupItem("LocalPriority", "LocalPriority :", true, new[]{ "4", "499" }, "499", "4", "Priority level of local hostname lookup compared to DNS and NetBIOS (lower number = higher priority).", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider\LocalPriority", "Local Hostname Priority", "LocalPriority • Lower number = higher priority"),
            new AdvancedGroupItem("HostsPriority", "HostPriority :", true, new[]{ "5", "500" }, "500", "5", "Priority level of local hosts file resolution compared to DNS (lower number = higher priority).", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider\HostsPriority", "Hosts File Priority", "HostsPriority • Static hosts file mapping"),
            new AdvancedGroupItem("DnsPriority", "DnsPriority :", true, new[]{ "6", "2000" }, "2000", "6", "Priority level of standard DNS queries compared to legacy NetBIOS (lower number = higher priority).", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider\DnsPriority", "DNS Server Priority", "DnsPriority • Standard DNS resolution priority"),
            new AdvancedGroupItem("NetbtPriority", "NetbtPriority :", true, new[]{ "7", "2001" }, "2001", "7", "Priority level of legacy NetBIOS name resolution (lower number = higher priority).", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider\NetbtPriority", "NetBIOS Name Priority", "NetbtPriority • Legacy WINS / NetBIOS resolution")
        }, "🧭", Theme.Turquoise),

        new AdvancedGroupDefinition("Retransmissions", new List<AdvancedGroupItem> {
            new AdvancedGroupItem("MaxSynRetransmissions", "Max SYN Retransmissions :", false, new[]{ "4", "2", "3" }, "4", "4", "The number of connection attempts TCP makes before aborting unacknowledged SYN packets.", "netsh int tcp set global maxsynretransmissions=X", "Max SYN Retransmissions", "maxsynretransmissions • Initial SYN retry attempts"),
            new AdvancedGroupItem("NonSackRttResiliency", "NonSackRttResiliency :", false, new[]{ "disabled", "enabled" }, "disabled", "disabled", "Provides extra round-trip time resiliency for non-selective-acknowledgment connections.", "netsh int tcp set global nonsackrttresiliency=disabled|enabled", "Non-SACK RTT Resiliency", "nonsackrttresiliency • Round-trip timeout tolerance")
        }, "🔁", Theme.Cobalt),

        new AdvancedGroupDefinition("Retransmit Timeout (RTO)", new List<AdvancedGroupItem> {
            new AdvancedGroupItem("InitialRto", "Initial RTO :", true, new[]{ "2000", "1000", "3000" }, "3000", "2000", "How long TCP waits (in ms) before resending an unacknowledged initial SYN connection packet.", "netsh int tcp set global initialrto=X", "Initial Retransmit Timeout (RTO)", "initialrto • Initial connection SYN wait (ms)"),
            new AdvancedGroupItem("MinRto", "Min RTO :", true, new[]{ "300", "200", "100" }, "300", "300", "The minimum timeout threshold (in ms) for TCP retransmission packets (default is 300ms).", "netsh int tcp set global minrto=X", "Minimum Retransmit Timeout (Min RTO)", "minrto • Minimum timeout threshold (ms)")
        }, "⏱️", Theme.Orange),

        new AdvancedGroupDefinition("Lanman Workstation (Redirector)", new List<AdvancedGroupItem> {
            new AdvancedGroupItem("DisableBandwidthThrottling", "Bandwidth Throttling :", false, new[]{ "1 (Throttling Disabled - Optimal)", "0 (Throttling Enabled - Default)" }, "0 (Throttling Enabled - Default)", "1 (Throttling Disabled - Optimal)", "Disables bandwidth throttling for the LanmanWorkstation redirector across slow links.", @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters\DisableBandwidthThrottling", "Workstation Bandwidth Throttling", "DisableBandwidthThrottling • Redirector throughput cap"),
            new AdvancedGroupItem("UtilizeNtCaching", "Utilize NT Caching :", false, new[]{ "1 (Enabled - Default)", "0 (Disabled)" }, "1 (Enabled - Default)", "1 (Enabled - Default)", "Controls whether the redirector uses the NT cache manager for network files.", @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters\UtilizeNtCaching", "Workstation NT Caching", "UtilizeNtCaching • NT file cache manager"),
            new AdvancedGroupItem("MaxCmds", "MaxCmds (NCBs) :", true, new[]{ "100 (Optimal)", "50 (Default)", "256", "512", "2048 (Max)" }, "50 (Default)", "100 (Optimal)", "Maximum network control blocks reserved for concurrent SMB operations.", @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters\MaxCmds", "Workstation Max Control Blocks", "MaxCmds • Concurrent SMB command blocks"),
            new AdvancedGroupItem("MaxThreads", "MaxThreads :", true, new[]{ "64 (Optimal)", "17 (Default)", "32", "128" }, "17 (Default)", "64 (Optimal)", "Execution threads available to the LanmanWorkstation network redirector.", @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters\MaxThreads", "Workstation Max Threads", "MaxThreads • Network redirector worker threads"),
            new AdvancedGroupItem("DormantFileLimit", "Dormant File Limit :", true, new[]{ "1024 (Optimal)", "45 (Default)", "256", "512" }, "45 (Default)", "1024 (Optimal)", "Maximum closed files that remain open in cache to accelerate re-access.", @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters\DormantFileLimit", "Workstation Dormant File Limit", "DormantFileLimit • Cached closed file handle limit"),
            new AdvancedGroupItem("MaxCollectionCount", "Max Collection Count :", true, new[]{ "32 (Optimal)", "16 (Default)", "64" }, "16 (Default)", "32 (Optimal)", "Threshold count for character-mode named pipe operations before transmit.", @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters\MaxCollectionCount", "Workstation Max Collection Count", "MaxCollectionCount • Named pipe packet buffer count")
        }, "💻", Theme.Blue),

        new AdvancedGroupDefinition("WINS & NetBT Resolution", new List<AdvancedGroupItem> {
            new AdvancedGroupItem("BcastQueryTimeout", "Bcast Query Timeout :", true, new[]{ "500 (Optimal)", "750 (Default)", "250", "1000" }, "750 (Default)", "500 (Optimal)", "Milliseconds to wait for broadcast name query responses.", @"HKLM\SYSTEM\CurrentControlSet\Services\Netbt\Parameters\BcastQueryTimeout", "NetBT Broadcast Query Timeout", "BcastQueryTimeout • Broadcast response wait (ms)"),
            new AdvancedGroupItem("BcastCheckDelay", "Bcast Check Delay :", true, new[]{ "500 (Optimal)", "750 (Default)", "250", "1000" }, "750 (Default)", "500 (Optimal)", "Milliseconds delay between broadcast name verification packets.", @"HKLM\SYSTEM\CurrentControlSet\Services\Netbt\Parameters\BcastCheckDelay", "NetBT Broadcast Check Delay", "BcastCheckDelay • Delay between verify packets (ms)")
        }, "📡", Theme.Turquoise),

        new AdvancedGroupDefinition("NetLogon Domain Replication", new List<AdvancedGroupItem> {
            new AdvancedGroupItem("NetlogonPulse", "Pulse Frequency :", true, new[]{ "120 (Optimal)", "300 (Default)", "60", "600" }, "300 (Default)", "120 (Optimal)", "Pulse frequency in seconds for NetLogon domain account replication.", @"HKLM\SYSTEM\CurrentControlSet\Services\Netlogon\Parameters\Pulse", "NetLogon Pulse Frequency", "Pulse • Replication pulse timer (sec)"),
            new AdvancedGroupItem("NetlogonPulseConcurrency", "Pulse Concurrency :", true, new[]{ "20 (Optimal)", "10 (Default)", "5", "50" }, "10 (Default)", "20 (Optimal)", "Maximum domain controllers receiving concurrent synchronization pulses.", @"HKLM\SYSTEM\CurrentControlSet\Services\Netlogon\Parameters\PulseConcurrency", "NetLogon Pulse Concurrency", "PulseConcurrency • Concurrent partner domain syncs"),
            new AdvancedGroupItem("NetlogonPulseMaximum", "Pulse Maximum :", true, new[]{ "2 (Optimal)", "1 (Default)", "4" }, "1 (Default)", "2 (Optimal)", "Maximum interval multiplier between pulses before forced replication.", @"HKLM\SYSTEM\CurrentControlSet\Services\Netlogon\Parameters\PulseMaximum", "NetLogon Pulse Maximum", "PulseMaximum • Maximum pulse interval multiplier")
        }, "🔑", Theme.Cobalt)
    ];

    /// <summary>
    /// This list is built the same way as the left-hand list. Its choice lists often lead with the
    /// "Optimal"-labelled string and can omit spellings that the matching SettingDefinition
    /// accepts. NetworkThrottlingIndex here lacks "Disabled (0xFFFFFFFF)", the string every
    /// non-default preset stages. SystemResponsiveness lacks the bare "10" and "20". The three
    /// entries in the Nagle group are the only locations in either grouped list that contain the
    /// {NIC} token, and their ids match AdapterSettings.
    /// </summary>
    public static readonly List<AdvancedGroupDefinition> AdvancedGroupsRight =
    [
        new AdvancedGroupDefinition("Type/Quality of Service", new List<AdvancedGroupItem> {
            new AdvancedGroupItem("NonBestEffortLimit", "QoS: NonBestEffortLimit :", true, new[]{ "0", "10", "20", "Default (20%)" }, "Default (20%)", "0", "Controls the reservation limit for QoS-aware applications; this is not a throughput guarantee.", @"HKLM\SOFTWARE\Policies\Microsoft\Windows\Psched\NonBestEffortLimit", "QoS Bandwidth Reservation Limit", "NonBestEffortLimit • Reserved bandwidth percentage"),
            new AdvancedGroupItem("DoNotUseNLA", "QoS: Do not use NLA :", false, new[]{ "optimal: 1", "default: 0" }, "default: 0", "optimal: 1", "Allows QoS policies to apply across all network interfaces without requiring enterprise domain NLA.", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\QoS\Do not use NLA", "Apply QoS Without NLA", "Do not use NLA • Enforces QoS without domain NLA")
        }, "⚡", Theme.Turquoise),

        new AdvancedGroupDefinition("Gaming Tweak - Network Throttling Index", new List<AdvancedGroupItem> {
            new AdvancedGroupItem("NetworkThrottlingIndex", "NetworkThrottlingIndex:", false, new[]{ "disabled: ffffffff", "optimal: 10", "default: 10", "20", "70" }, "default: 10", "disabled: ffffffff", "Disabling network throttling stops Windows from limiting non-multimedia network packets during games.", @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\NetworkThrottlingIndex", "Network Throttling Index", "NetworkThrottlingIndex • Multimedia packet throttle"),
            new AdvancedGroupItem("SystemResponsiveness", "SystemResponsiveness:", false, new[]{ "optimal: 10", "gaming: 10", "default: 20" }, "default: 20", "optimal: 10", "Reserves CPU scheduling for background tasks. Setting to 10 is optimal balanced; values below 10 are treated as 20.", @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\SystemResponsiveness", "System Responsiveness", "SystemResponsiveness • CPU scheduling reserve (%)")
        }, "🎮", Theme.Orange),

        new AdvancedGroupDefinition("Gaming Tweak - Disable Nagle's algorithm", new List<AdvancedGroupItem> {
            new AdvancedGroupItem("TcpAckFrequency", "TcpAckFrequency:", false, new[]{ "default: n/a", "optimal: 1", "2" }, "default: n/a", "default: n/a", "1 sends immediate ACK responses for every packet (workload-dependent). Default n/a waits for packet pairs.", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{NIC}\TcpAckFrequency", "TCP ACK Frequency", "TcpAckFrequency • 1 sends immediate packet ACKs"),
            new AdvancedGroupItem("TCPNoDelay", "TCPNoDelay:", false, new[]{ "default: n/a", "optimal: 1", "0" }, "default: n/a", "default: n/a", "Legacy TCP buffering override; effectiveness depends on Windows and the application.", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{NIC}\TCPNoDelay", "Disable Nagle's Algorithm (TCPNoDelay)", "TCPNoDelay • Legacy TCP buffering override"),
            new AdvancedGroupItem("TcpDelAckTicks", "TcpDelAckTicks:", false, new[]{ "default: n/a", "optimal: 0" }, "default: n/a", "default: n/a", "0 completely disables the 200ms delayed ACK timer.", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{NIC}\TcpDelAckTicks", "TCP Delayed ACK Ticks", "TcpDelAckTicks • 0 disables 200ms delayed ACK timer")
        }, "🚀", Theme.Cobalt),

        new AdvancedGroupDefinition("Network Memory Allocation", new List<AdvancedGroupItem> {
            new AdvancedGroupItem("LargeSystemCache", "LargeSystemCache:", false, new[]{ "enabled: 1", "default: 0" }, "default: 0", "enabled: 1", "1 prioritizes system working cache for sustained network filesystem throughput and transfers.", @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\LargeSystemCache", "Large System Cache", "LargeSystemCache • File system working cache set"),
            new AdvancedGroupItem("LanmanServerSize", "Size:", false, new[]{ "optimized: 3", "balanced: 2", "default: 1" }, "default: 1", "optimized: 3", "Configures server buffer size. 1 = Minimal memory, 2 = Balanced, 3 = High performance network file transfers.", @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters\Size", "Server Memory Cache Size", "Size • LanmanServer buffer memory allocation")
        }, "💾", Theme.Blue),

        new AdvancedGroupDefinition("Dynamic Port Allocation", new List<AdvancedGroupItem> {
            new AdvancedGroupItem("MaxUserPort", "MaxUserPort :", true, new[]{ "65534", "32768", "Default (5000)" }, "Default (5000)", "65534", "Maximum port number allocated for outbound connections. Expanding to 65534 prevents socket exhaustion.", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\MaxUserPort", "Max Dynamic User Ports", "MaxUserPort • Dynamic socket port range (up to 65534)"),
            new AdvancedGroupItem("TcpTimedWaitDelay", "TcpTimedWaitDelay :", true, new[]{ "30", "60", "Default (120)" }, "Default (120)", "30", "Time in seconds connections stay in TIME_WAIT before being recycled. 30 frees sockets 4x faster.", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\TcpTimedWaitDelay", "TCP Timed Wait Delay", "TcpTimedWaitDelay • TIME_WAIT recycling timer (sec)")
        }, "🚪", Theme.Navy),

        new AdvancedGroupDefinition("Lanman Server Optimization", new List<AdvancedGroupItem> {
            new AdvancedGroupItem("MaxFreeConnections", "Max Free Connections :", true, new[]{ "8 (Optimal)", "4 (Default)", "16", "32" }, "4 (Default)", "8 (Optimal)", "Maximum free connection blocks maintained per network endpoint.", @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters\MaxFreeConnections", "Server Max Free Connections", "MaxFreeConnections • Idle endpoint connection blocks"),
            new AdvancedGroupItem("LanmanServerThreadPriority", "Thread Priority :", false, new[]{ "2 (High Priority - Optimal)", "1 (Normal - Default)", "0 (Low)" }, "1 (Normal - Default)", "2 (High Priority - Optimal)", "Execution priority of LanmanServer worker threads.", @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters\ThreadPriority", "Server Thread Priority", "ThreadPriority • Worker thread priority"),
            new AdvancedGroupItem("AutoDisconnect", "Auto Disconnect :", true, new[]{ "0 (Disabled - Optimal)", "15 (Default)", "30", "60" }, "15 (Default)", "0 (Disabled - Optimal)", "Minutes before idle network session is disconnected (0 = disabled).", @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters\autodisconnect", "Server Auto Disconnect Timeout", "autodisconnect • Minutes before idle session drop"),
            new AdvancedGroupItem("EnableOplocks", "Enable Oplocks :", false, new[]{ "1 (Enabled - Default)", "0 (Disabled)" }, "1 (Enabled - Default)", "1 (Enabled - Default)", "Enables opportunistic file locking for client-side network caching.", @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters\enableoplocks", "Server Opportunistic Locking", "enableoplocks • Opportunistic lock caching"),
            new AdvancedGroupItem("EnableSoftCompat", "Soft Compatibility :", false, new[]{ "1 (Enabled - Default)", "0 (Disabled)" }, "1 (Enabled - Default)", "1 (Enabled - Default)", "Soft compatibility mapping for legacy applications reading shared files.", @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters\enablesoftcompat", "Server Soft Compatibility", "enablesoftcompat • Legacy shared file mapping"),
            new AdvancedGroupItem("MaxNonPagedMemoryUsage", "Max NonPaged Memory :", true, new[]{ "0 (Unlimited - Default)", "16", "32", "64", "128" }, "0 (Unlimited - Default)", "0 (Unlimited - Default)", "Maximum MB of nonpaged pool memory LanmanServer can allocate (0 = auto).", @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters\MaxNonPagedMemoryUsage", "Server Max NonPaged Memory", "MaxNonPagedMemoryUsage • Pool size in MB (0 = auto)"),
            new AdvancedGroupItem("MaxPagedMemoryUsage", "Max Paged Memory :", true, new[]{ "0 (Unlimited - Default)", "64", "128", "256", "512" }, "0 (Unlimited - Default)", "0 (Unlimited - Default)", "Maximum MB of paged pool memory LanmanServer can allocate (0 = auto).", @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters\MaxPagedMemoryUsage", "Server Max Paged Memory", "MaxPagedMemoryUsage • Pool size in MB (0 = auto)"),
            new AdvancedGroupItem("LanmanServerUsers", "Concurrent Users :", true, new[]{ "Default (Unlimited)", "10", "25", "50", "100" }, "Default (Unlimited)", "Default (Unlimited)", "Maximum simultaneous users allowed to connect to the server.", @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters\Users", "Server Concurrent Users", "Users • Maximum simultaneous SMB sessions")
        }, "🗄️", Theme.Blue),

        new AdvancedGroupDefinition("Winsock, Filesystem & CPU", new List<AdvancedGroupItem> {
            new AdvancedGroupItem("BufferMultiplier", "AFD Buffer Multiplier :", true, new[]{ "1024 (Optimal)", "512 (Default)", "256", "2048" }, "512 (Default)", "1024 (Optimal)", "Socket buffer size multiplier for Winsock AFD.", @"HKLM\SYSTEM\CurrentControlSet\Services\Afd\Parameters\BufferMultiplier", "AFD Buffer Multiplier", "BufferMultiplier • Winsock AFD socket buffer multiplier"),
            new AdvancedGroupItem("DisableAdapterDomainName", "Disable Domain Registration :", false, new[]{ "1 (Enabled - Optimal)", "0 (Disabled - Default)" }, "0 (Disabled - Default)", "1 (Enabled - Optimal)", "Disables adapter primary domain name registration to prevent DNS leakage.", @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\DisableAdapterDomainName", "Disable Domain Name Registration", "DisableAdapterDomainName • Prevents adapter DNS leakage"),
            new AdvancedGroupItem("NtfsDisable8dot3NameCreation", "NTFS 8.3 Name Creation :", false, new[]{ "1 (Disabled - Optimal)", "0 (Enabled)", "2 (Per Volume)" }, "0 (Enabled)", "1 (Disabled - Optimal)", "Disables MS-DOS 8.3 short filename creation to speed up NTFS directory operations.", @"HKLM\SYSTEM\CurrentControlSet\Control\FileSystem\NtfsDisable8dot3NameCreation", "NTFS 8.3 Name Creation", "NtfsDisable8dot3NameCreation • 8.3 short name generation"),
            new AdvancedGroupItem("Win32PrioritySeparation", "Win32 Priority Separation :", true, new[]{ "38 (Foreground Boost - Optimal)", "2 (Default)", "40 (Balanced High)", "24 (Fixed Quanta)" }, "2 (Default)", "38 (Foreground Boost - Optimal)", "Thread quantum length and scheduling boost between foreground and background.", @"HKLM\SYSTEM\CurrentControlSet\Control\PriorityControl\Win32PrioritySeparation", "Win32 Priority Separation", "Win32PrioritySeparation • Quantum scheduling & foreground boost")
        }, "⚙️", Theme.Orange),

        new AdvancedGroupDefinition("Legacy Transports (NWLink & NetBEUI)", new List<AdvancedGroupItem> {
            new AdvancedGroupItem("DedicatedRouter", "Dedicated Router :", false, new[]{ "0 (Disabled - Default)", "1 (Enabled)" }, "0 (Disabled - Default)", "0 (Disabled - Default)", "Specifies if computer acts as a dedicated 16-packet routing node for IPX.", @"HKLM\SYSTEM\CurrentControlSet\Services\NwlnkIpx\Parameters\DedicatedRouter", "NWLink Dedicated Router", "DedicatedRouter • Dedicated IPX routing mode"),
            new AdvancedGroupItem("NwlnkIpxWindowSize", "NWLink IPX Window Size :", true, new[]{ "4 (Optimal)", "1 (Default)", "8" }, "1 (Default)", "4 (Optimal)", "SPX receive packet window size for NWLink IPX/SPX connections.", @"HKLM\SYSTEM\CurrentControlSet\Services\NwlnkIpx\Parameters\WindowSize", "NWLink IPX Window Size", "WindowSize • SPX packet window size"),
            new AdvancedGroupItem("NwlnkNbAckWindow", "NWLink NetBIOS Ack Window :", true, new[]{ "0 (Default - Auto)", "1", "2", "4" }, "0 (Default - Auto)", "0 (Default - Auto)", "ACK window threshold before sending an acknowledgment packet.", @"HKLM\SYSTEM\CurrentControlSet\Services\NwlnkNb\Parameters\AckWindow", "NWLink NetBIOS Ack Window", "AckWindow • NetBIOS over NWLink ACK window"),
            new AdvancedGroupItem("NetbeuiInitPackets", "NetBEUI Init Packets :", true, new[]{ "4 (Optimal)", "2 (Default)", "8" }, "2 (Default)", "4 (Optimal)", "Initial packet descriptors allocated per interface by NetBEUI.", @"HKLM\SYSTEM\CurrentControlSet\Services\Nbf\Parameters\InitPackets", "NetBEUI Init Packets", "InitPackets • Initial NBF packet allocation"),
            new AdvancedGroupItem("NetbeuiAddrPacketTimeout", "NetBEUI Addr Timeout :", true, new[]{ "2 (Default)", "1", "4" }, "2 (Default)", "2 (Default)", "Timeout interval for retransmitting address verification packets in NetBEUI.", @"HKLM\SYSTEM\CurrentControlSet\Services\Nbf\Parameters\AddrPacketTimeout", "NetBEUI Addr Packet Timeout", "AddrPacketTimeout • Address packet retry timeout"),
            new AdvancedGroupItem("NetbeuiDefaultBufferSize", "NetBEUI Default Buffer :", true, new[]{ "1 (Default)", "2", "4" }, "1 (Default)", "1 (Default)", "NetBEUI frame buffer allocation size multiplier.", @"HKLM\SYSTEM\CurrentControlSet\Services\Nbf\Parameters\DefaultBufferSize", "NetBEUI Default Buffer Size", "DefaultBufferSize • Frame buffer multiplier"),
            new AdvancedGroupItem("NetbeuiWindowSize", "NetBEUI Window Size :", true, new[]{ "7 (Optimal)", "4 (Default)", "10" }, "4 (Default)", "7 (Optimal)", "Number of frames NetBEUI sends before waiting for an acknowledgment.", @"HKLM\SYSTEM\CurrentControlSet\Services\Nbf\Parameters\WindowSize", "NetBEUI Window Size", "WindowSize • Frame acknowledgment window")
        }, "🔌", Theme.Cobalt)
    ];
}
