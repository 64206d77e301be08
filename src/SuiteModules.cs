/*
 * Measures network conditions from this machine in three independent ways. It compares ping
 * round-trip times to public IPv4 and IPv6 resolver addresses, ranks a fixed list of DNS resolvers
 * by ping latency, and counts IPv4 TCP connections by state from the Windows extended TCP table.
 * Each tester is a static class with one entry point that returns an immutable record or a list of
 * records, and the testers share no state. Ping failures and exceptions become loss counts or
 * failed entries instead of propagating, and the TCP snapshot falls back to an all-zero record
 * stamped with the current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace FennoRio.TcpTweaker
{
    /// <summary>
    /// DUAL-STACK IPv4 vs IPv6 REGIONAL ROUTING RACE DUEL SCORE
    /// </summary>
    public sealed record DualStackRaceResult(
        long Ipv4AvgMs,
        long Ipv6AvgMs,
        int Ipv4LossPercent,
        int Ipv6LossPercent,
        string FasterStack,
        string Recommendation);

    /// <summary>
    /// Probes three IPv4 hosts and then three IPv6 hosts one after another, never in parallel, and
    /// sums up averages, loss and a verdict string.
    /// </summary>
    public static class DualStackRaceTester
    {
        public static async Task<DualStackRaceResult> RunDuelAsync(CancellationToken cancellationToken = default)
        {
            string[] ipv4Hosts = { "1.1.1.1", "8.8.8.8", "9.9.9.9" };
            string[] ipv6Hosts = { "2606:4700:4700::1111", "2001:4860:4860::8888", "2620:fe::fe" };

            var v4Times = new List<long>();
            int v4Loss = 0;

            foreach (var host in ipv4Hosts)
            {
                // Cancellation is only checked between probes, so a ping that has already been
                // sent runs until its 1200 ms timeout.
                cancellationToken.ThrowIfCancellationRequested();
                // Mono's Ping can still count a finished send as in progress, so each probe uses
                // its own Ping.
                using var ping = new Ping();
                try
                {
                    var reply = await ping.SendPingAsync(host, 1200);
                    // Any status other than Success, such as a timeout, counts as a lost probe
                    // rather than a time.
                    if (reply.Status == IPStatus.Success) v4Times.Add(reply.RoundtripTime);
                    else v4Loss++;
                }
                catch { v4Loss++; }
            }

            var v6Times = new List<long>();
            int v6Loss = 0;
            // When the OS lacks IPv6, no IPv6 probes are sent, so v6Loss stays 0 and its loss
            // percent reads 0.
            bool v6Supported = Socket.OSSupportsIPv6;

            if (v6Supported)
            {
                foreach (var host in ipv6Hosts)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using var ping = new Ping();
                    try
                    {
                        var reply = await ping.SendPingAsync(host, 1200);
                        if (reply.Status == IPStatus.Success) v6Times.Add(reply.RoundtripTime);
                        else v6Loss++;
                    }
                    catch { v6Loss++; }
                }
            }

            // The cast truncates, so times of 10 and 11 ms average 10.5 and become 10. With no
            // successful replies the average is 0, which the branches below treat as unreachable
            // rather than fast.
            long v4Avg = v4Times.Count > 0 ? (long)v4Times.Average() : 0;
            long v6Avg = v6Times.Count > 0 ? (long)v6Times.Average() : 0;
            // Integer division means one lost probe out of three gives 100 / 3 = 33.
            int v4LossPercent = (v4Loss * 100) / Math.Max(1, ipv4Hosts.Length);
            int v6LossPercent = (v6Loss * 100) / Math.Max(1, ipv6Hosts.Length);

            string fasterStack;
            string recommendation;

            // This check comes before the averages are compared, so a 0 average from an
            // unreachable stack is never taken as the faster one.
            if (!v6Supported || v6Times.Count == 0)
            {
                fasterStack = "IPv4 (IPv6 not reachable on this network)";
                recommendation = "IPv6 is not routed by your ISP or gateway. Enabling 'Prefer IPv4 over IPv6' avoids fallback timeouts.";
            }
            // An unreachable IPv4 leaves v4Avg at 0 in the same way.
            else if (v4Times.Count == 0)
            {
                fasterStack = "IPv6 (IPv4 not reachable on this network)";
                recommendation = "IPv4 is not routed by your ISP or gateway. Keep the native IPv6 stack; 'Prefer IPv4 over IPv6' would add fallback timeouts.";
            }
            else if (v4Avg < v6Avg)
            {
                fasterStack = $"IPv4 ({v4Avg} ms vs. IPv6 {v6Avg} ms)";
                recommendation = $"IPv4 routes {v6Avg - v4Avg} ms faster on your ISP path. 'Prefer IPv4 over IPv6' is recommended for competitive gaming.";
            }
            else if (v6Avg < v4Avg)
            {
                fasterStack = $"IPv6 ({v6Avg} ms vs. IPv4 {v4Avg} ms)";
                recommendation = $"IPv6 routes {v4Avg - v6Avg} ms faster with direct peering. Native IPv6 stack is optimal.";
            }
            else
            {
                // Averages that are equal after truncation land here; for example, 20.4 and 20.9
                // both become 20.
                fasterStack = $"Identical Latency ({v4Avg} ms)";
                recommendation = "Both IPv4 and IPv6 deliver parity routing across tested tier-1 backbones.";
            }

            return new DualStackRaceResult(v4Avg, v6Avg, v4LossPercent, v6LossPercent, fasterStack, recommendation);
        }
    }

    /// <summary>
    /// DNS RESOLVER LATENCY FAILOVER RACER
    /// </summary>
    public sealed record DnsBenchItem(string Name, string ServerIp, long LatencyMs, bool Success);

    /// <summary>
    /// Measures the ping round trip to each resolver address and sends no DNS query, so a resolver
    /// that drops ping shows as failed.
    /// </summary>
    public static class DnsFailoverTester
    {
        public static async Task<List<DnsBenchItem>> BenchmarkResolversAsync()
        {
            var results = new List<DnsBenchItem>();
            var resolvers = new[]
            {
                ("Cloudflare (Primary)", "1.1.1.1"),
                ("Cloudflare (Secondary)", "1.0.0.1"),
                ("Google (Primary)", "8.8.8.8"),
                ("Google (Secondary)", "8.8.4.4"),
                ("Quad9 Secure", "9.9.9.9"),
                ("Cisco OpenDNS", "208.67.222.222"),
                ("AdGuard DNS", "94.140.14.14")
            };

            foreach (var (name, ip) in resolvers)
            {
                // Mono's Ping can still count a finished send as in progress, so each probe uses
                // its own Ping.
                using var ping = new Ping();
                try
                {
                    var reply = await ping.SendPingAsync(ip, 1000);
                    // Failed replies record a latency of -1, so they can be told apart from a real
                    // 0 ms reply.
                    results.Add(new DnsBenchItem(name, ip, reply.Status == IPStatus.Success ? reply.RoundtripTime : -1, reply.Status == IPStatus.Success));
                }
                catch
                {
                    results.Add(new DnsBenchItem(name, ip, -1, false));
                }
            }

            // Successful entries sort first because true orders before false under descending
            // order, and each group is sorted by ascending latency. Failed entries all carry -1
            // and keep their list order, since LINQ ordering is stable.
            return results.OrderByDescending(r => r.Success).ThenBy(r => r.LatencyMs).ToList();
        }
    }

    /// <summary>
    /// ACTIVE TCP SOCKET & QUEUE DENSITY WHITE-GLOVE MONITORING
    /// </summary>
    public sealed record SocketMonitorSnapshot(
        int TotalConnections,
        int EstablishedCount,
        int TimeWaitCount,
        int CloseWaitCount,
        int ListeningCount,
        int OtherCount,
        DateTime Timestamp);

    /// <summary>
    /// Reads the IPv4 TCP table for all processes through iphlpapi and tallies the rows by
    /// connection state.
    /// </summary>
    public static class SocketMonitor
    {
        private const int AF_INET = 2;
        private const int TCP_TABLE_OWNER_PID_ALL = 5;

        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);

        public static SocketMonitorSnapshot CaptureSnapshot()
        {
            int buffSize = 0;
            // The first call passes no buffer, so the API writes the size it needs into buffSize.
            GetExtendedTcpTable(IntPtr.Zero, ref buffSize, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            if (buffSize <= 0)
            {
                return new SocketMonitorSnapshot(0, 0, 0, 0, 0, 0, DateTime.Now);
            }

            IntPtr tcpTablePtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(buffSize);
            try
            {
                // The table can grow between the two calls, and any nonzero result, including one
                // for a buffer that is now too small, yields an all-zero snapshot.
                if (GetExtendedTcpTable(tcpTablePtr, ref buffSize, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0) != 0)
                {
                    return new SocketMonitorSnapshot(0, 0, 0, 0, 0, 0, DateTime.Now);
                }

                // The buffer starts with a 4-byte entry count, followed by the rows.
                int numEntries = System.Runtime.InteropServices.Marshal.ReadInt32(tcpTablePtr);
                int established = 0, timeWait = 0, closeWait = 0, listening = 0, other = 0;

                for (int i = 0; i < numEntries; i++)
                {
                    // Each owner-PID row holds six 4-byte fields, 24 bytes in all, with the state
                    // first. The state of row 2 therefore sits at 4 + 48 = 52.
                    int stateOffs = 4 + (i * 24);
                    uint state = (uint)System.Runtime.InteropServices.Marshal.ReadInt32(IntPtr.Add(tcpTablePtr, stateOffs));

                    switch (state)
                    {
                        // These are MIB_TCP_STATE values, and any other state, such as SYN_SENT,
                        // is counted under other.
                        case 2: listening++; break;
                        case 5: established++; break;
                        case 8: closeWait++; break;
                        case 11: timeWait++; break;
                        default: other++; break;
                    }
                }

                return new SocketMonitorSnapshot(numEntries, established, timeWait, closeWait, listening, other, DateTime.Now);
            }
            catch
            {
                return new SocketMonitorSnapshot(0, 0, 0, 0, 0, 0, DateTime.Now);
            }
            finally
            {
                // Runs on every exit from the try block, including the early failure return, so
                // the buffer is freed exactly once.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(tcpTablePtr);
            }
        }
    }

    /// <summary>
    /// WI-FI CHANNEL UTILIZATION & CROWDING AUDIT
    /// </summary>
    public sealed record ChannelCrowdingScore(
        string ChannelName,
        int NetworkCount,
        int MaxSignalPercent,
        string Assessment);
}
