/*
 * Measures connection quality over HTTP and turns the results into a graded report with a log and
 * advice. The run first reads the server's trace for the client address and location. It then
 * probes idle latency. Next come a download phase and then an upload phase, each with parallel
 * streams feeding a shared byte meter and optional latency probes running alongside. Progress runs
 * from 0 to 10 percent for idle probes, 10–54 for download, 55–99 for upload and 100 at the end.
 * When CustomRunner is set, it replaces the whole network run.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using Microsoft.Win32;

namespace FennoRio.TcpTweaker;

/// <summary>
/// HTTP speed test against a speed-test edge: idle latency and RFC 3550 jitter, multi-stream
/// download and upload throughput, loaded latency during each direction (bufferbloat) and probe
/// loss. The server's base URL is the SpeedTestServerUrl setting under HKCU\SOFTWARE\FennoRio\TcpTweaker,
/// else the public default. Its endpoints: __down?bytes=N sends N bytes, __up takes a request
/// body, cdn-cgi/trace reports the client address.
/// </summary>
public static class SpeedTester
{
    public const string DefaultServerUrl = "https://speed.cloudflare.com/";

    /// <summary>Test hook: when set, it replaces the network run.</summary>
    internal static Func<SpeedTestOptions, IProgress<SpeedTestProgress>?, CancellationToken, Task<SpeedTestReport>>? CustomRunner { get; set; }

    public static string ServerBaseUrl
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\FennoRio\TcpTweaker");
                if (key?.GetValue("SpeedTestServerUrl") is string url && Uri.TryCreate(url.TrimEnd('/') + "/", UriKind.Absolute, out var uri)) return uri.ToString();
            }
            catch (Exception ex) { Trace.WriteLine("Speed test server setting unreadable: " + ex.Message); }
            return DefaultServerUrl;
        }
    }

    public static Task<SpeedTestReport> RunSpeedTestAsync(SpeedTestOptions options, IProgress<SpeedTestProgress>? progress, CancellationToken cancellationToken)
        => CustomRunner is not null ? CustomRunner(options, progress, cancellationToken) : RunNetworkTestAsync(options, progress, cancellationToken);

    /// <summary>RFC 3550 interarrival jitter over consecutive samples: J += (|D| − J) / 16.</summary>
    public static long CalculateJitter(IReadOnlyList<long> samples)
    {
        double jitter = 0;
        // Fewer than two samples give 0. For samples 20, 36 and 20 the jitter is 16/16 = 1, then 1
        // + (16 − 1)/16 = 1.94, which rounds to 2.
        for (int i = 1; i < samples.Count; i++) jitter += (Math.Abs(samples[i] - samples[i - 1]) - jitter) / 16.0;
        return (long)Math.Round(jitter);
    }

    /// <summary>Grade for the latency added under load: up to 10 ms A+, 30 A, 60 B, 100 C, 200 D, beyond that F.</summary>
    public static string CalculateBufferbloatGrade(long deltaMs) => deltaMs switch
    {
        <= 10 => "A+ (Zero Bufferbloat)",
        <= 30 => "A (Minimal Bufferbloat)",
        <= 60 => "B (Moderate Bufferbloat)",
        <= 100 => "C (Noticeable Bufferbloat)",
        <= 200 => "D (Severe Bufferbloat)",
        _ => "F (Critical Bufferbloat)"
    };

    /// <summary>The worse of the download and upload phases sets the grade.</summary>
    public static (string Grade, long WorstDeltaMs, long WorstLoadedMs) CalculateCompositeBufferbloat(long idleMs, long downloadLoadedMs, long uploadLoadedMs)
    {
        // A negative delta counts as 0, and a tie goes to download. With idle 20, download 70 and
        // upload 45, the deltas are 50 and 25, so the result is grade B, 50 and 70.
        long down = Math.Max(0, downloadLoadedMs - idleMs), up = Math.Max(0, uploadLoadedMs - idleMs);
        return down >= up ? (CalculateBufferbloatGrade(down), down, downloadLoadedMs) : (CalculateBufferbloatGrade(up), up, uploadLoadedMs);
    }

    /// <summary>
    /// Median latency, jitter, minimum, maximum and loss from the successful probes of the given
    /// number of attempts. With no successful probe every latency figure is 0 and loss is 100%.
    /// </summary>
    public static (long LatencyMs, long JitterMs, long MinLatencyMs, long MaxLatencyMs, double PacketLossPercent) ComputeLatencyStats(IReadOnlyList<long> samples, int attempts)
    {
        // Loss is computed before the empty check: 8 successes out of 10 attempts give 20%.
        double loss = attempts <= 0 ? 0 : 100.0 * (attempts - samples.Count) / attempts;
        if (samples.Count == 0) return (0, 0, 0, 0, attempts <= 0 ? 0 : 100.0);
        var sorted = samples.OrderBy(s => s).ToList();
        // For an even count the middle two are averaged in integer math: 10, 20, 30, 40 give 25.
        // Jitter uses the unsorted samples because it compares consecutive probes.
        long median = sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
        return (median, CalculateJitter(samples), sorted[0], sorted[^1], Math.Max(0, loss));
    }

    private static async Task<SpeedTestReport> RunNetworkTestAsync(SpeedTestOptions options, IProgress<SpeedTestProgress>? progress, CancellationToken token)
    {
        // Sets the seconds for each direction and the number of idle probes; any duration other
        // than Quick or Thorough gets 8 s and 16 probes.
        var (phaseSeconds, pingCount) = options.Duration switch
        {
            SpeedTestDuration.Quick => (4, 8),
            SpeedTestDuration.Thorough => (15, 30),
            _ => (8, 16)
        };
        var baseUri = new Uri(ServerBaseUrl);
        var logs = new List<SpeedLogEntry>();
        void Log(string phase, string metric, string value, string assessment) => logs.Add(new(DateTime.Now.ToString("HH:mm:ss"), phase, metric, value, assessment));
        var started = Stopwatch.StartNew();
        // The one client serves the trace, the probes and every stream, and lives until both
        // phases finish; each request has its own 30 s limit.
        using var client = new HttpClient { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(30) };
        // .NET Framework allows two connections per host by default; the streams and the latency
        // probe each need their own.
        ServicePointManager.FindServicePoint(baseUri).ConnectionLimit = Math.Max(1, options.ParallelStreams) + 2;

        // Server and client identity.
        var trace = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A failed trace is only logged, and the fields below fall back to defaults; cancellation
        // still propagates.
        try
        {
            string text = await client.GetStringAsync("cdn-cgi/trace").WaitAsync(token);
            foreach (var line in text.Split('\n'))
            {
                int eq = line.IndexOf('=');
                // Each line is split at its first '='; a line with no key before the '=' is
                // skipped.
                if (eq > 0) trace[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Log("Setup", "Server trace", "unavailable", ex.Message); }
        string clientIp = trace.TryGetValue("ip", out var ip) ? ip : "Unknown";
        string serverName = options.TargetServer + (trace.TryGetValue("colo", out var colo) ? $" ({colo})" : "");
        string serverLocation = trace.TryGetValue("loc", out var loc) ? loc : baseUri.Host;
        string httpVersion = trace.TryGetValue("http", out var http) ? http.ToUpperInvariant() : "HTTP/1.1";
        Log("Setup", "Server", serverName, baseUri.ToString());

        // Builds one progress snapshot; a null meter reports zeros, and the completion flag stays
        // false until the final report.
        SpeedTestProgress Progress(string phase, int percent, double instant, Meter? down, Meter? up, long latency, long jitter, long loaded, long bloat, string status, long dlPing = 0, long ulPing = 0)
            => new(phase, percent, instant, down?.AverageMbps ?? 0, down?.PeakMbps ?? 0, up?.AverageMbps ?? 0, up?.PeakMbps ?? 0, latency, jitter, loaded, bloat,
                down?.Bytes ?? 0, up?.Bytes ?? 0, status, serverName, clientIp, false, dlPing, ulPing);

        // Idle latency.
        var idle = new List<long>();
        // Probes run one after another and failures are skipped; the percent reaches 10 on the
        // last probe, and the status shows the lowest latency so far.
        for (int i = 0; i < pingCount; i++)
        {
            long? rtt = await ProbeAsync(client, token);
            if (rtt is long value) idle.Add(value);
            progress?.Report(Progress("Latency", (i + 1) * 10 / pingCount, 0, null, null, idle.Count > 0 ? idle.Min() : 0, CalculateJitter(idle), 0, 0, $"Measuring idle latency ({i + 1}/{pingCount})..."));
        }
        // ProbeAsync turns cancellation into null, so a cancelled run surfaces here instead.
        token.ThrowIfCancellationRequested();
        var (latency, jitter, minLatency, maxLatency, idleLoss) = ComputeLatencyStats(idle, pingCount);
        Log("Latency", "Idle latency", $"{latency} ms", $"min {minLatency} ms, max {maxLatency} ms, jitter {jitter} ms, loss {idleLoss:N0}%");

        // Download, then upload, each with loaded-latency probes running alongside.
        var down = new Meter();
        // Each phase adds up to 44 to its base percent. Download reports its loaded latency as the
        // download ping, and upload reports it as the upload ping.
        var (downLoaded, downProbes, downAttempts) = await RunPhaseAsync("Download", 10, down, phaseSeconds, options.ParallelStreams, client, token,
            ct => DownloadStreamAsync(client, down, ct), options.EnableBufferbloatCheck,
            (percent, instant, loaded) => progress?.Report(Progress("Download", percent, instant, down, null, latency, jitter, loaded, Math.Max(0, loaded - latency), $"Download: {instant:N1} Mbps", loaded, 0)));
        Log("Download", "Throughput", $"{down.AverageMbps:N2} Mbps", $"peak {down.PeakMbps:N2} Mbps, {down.Bytes:N0} bytes");
        var up = new Meter();
        var (upLoaded, upProbes, upAttempts) = await RunPhaseAsync("Upload", 55, up, phaseSeconds, options.ParallelStreams, client, token,
            ct => UploadStreamAsync(client, up, ct), options.EnableBufferbloatCheck,
            (percent, instant, loaded) => progress?.Report(Progress("Upload", percent, instant, down, up, latency, jitter, loaded, Math.Max(0, loaded - latency), $"Upload: {instant:N1} Mbps", 0, loaded)));
        Log("Upload", "Throughput", $"{up.AverageMbps:N2} Mbps", $"peak {up.PeakMbps:N2} Mbps, {up.Bytes:N0} bytes");

        var (grade, worstDelta, worstLoaded) = CalculateCompositeBufferbloat(latency, downLoaded, upLoaded);
        // Loss pools idle and loaded probes. With 15 of 16 idle and 28 of 30 loaded successes, 3
        // of 46 attempts are lost, which is 6.5%.
        int attempts = pingCount + downAttempts + upAttempts;
        double loss = attempts == 0 ? 0 : 100.0 * (attempts - idle.Count - downProbes - upProbes) / attempts;
        Log("Bufferbloat", "Grade", grade, $"+{worstDelta} ms under load (download {downLoaded} ms, upload {upLoaded} ms)");

        var adapter = NetworkService.GetNetworkAdapters().FirstOrDefault(a => a.IsActive);
        // The combined loss, not only idle loss, can force an F rating.
        var (rating, color, summary) = RateQuality(down.AverageMbps, up.AverageMbps, latency, loss);
        var recommendations = Recommend(down.AverageMbps, latency, jitter, worstDelta, loss);
        var report = new SpeedTestReport(down.AverageMbps, down.PeakMbps, up.AverageMbps, up.PeakMbps, latency, minLatency, maxLatency, jitter,
            worstLoaded, worstDelta, grade, Math.Round(loss, 1), down.Bytes, up.Bytes, started.Elapsed, serverName, serverLocation, clientIp, httpVersion,
            adapter?.Name ?? "Unknown", adapter?.SpeedMbps ?? 0, adapter?.CurrentMtu ?? 0, rating, color, summary, recommendations, logs,
            downLoaded, Math.Max(0, downLoaded - latency), upLoaded, Math.Max(0, upLoaded - latency));
        progress?.Report(new SpeedTestProgress("Completed", 100, 0, down.AverageMbps, down.PeakMbps, up.AverageMbps, up.PeakMbps, latency, jitter,
            worstLoaded, worstDelta, down.Bytes, up.Bytes, "Speed test complete.", serverName, clientIp, true, downLoaded, upLoaded));
        return report;
    }

    /// <summary>
    /// Runs the streams for the phase duration while probing latency every 250 ms, reporting the
    /// percent done, the current Mbps and the loaded latency after each probe. Returns the median
    /// loaded latency (0 without a successful probe), the successful probes and the attempts.
    /// </summary>
    private static async Task<(long LoadedMs, int Probes, int Attempts)> RunPhaseAsync(string phase, int basePercent, Meter meter, int seconds, int streams,
        HttpClient client, CancellationToken token, Func<CancellationToken, Task> stream, bool probeLoaded, Action<int, double, long> report)
    {
        // The phase ends at its duration or on outer cancellation; both stop the workers through
        // the linked token.
        using var phaseEnd = CancellationTokenSource.CreateLinkedTokenSource(token);
        phaseEnd.CancelAfter(TimeSpan.FromSeconds(seconds));
        // The meter starts before the workers so their first bytes fall inside the timed span.
        meter.Start();
        // ToList starts every worker at once; each one loops until the phase token fires.
        var workers = Enumerable.Range(0, Math.Max(1, streams)).Select(_ => stream(phaseEnd.Token)).ToList();
        var loaded = new List<long>();
        int attempts = 0;
        var clock = Stopwatch.StartNew();
        // Each pass runs one probe, waits 250 ms, samples the meter and reports, so passes are
        // spaced by the probe's round trip plus 250 ms.
        while (!phaseEnd.IsCancellationRequested)
        {
            if (probeLoaded)
            {
                attempts++;
                // A probe that ends after the phase cutoff is discarded and its attempt taken
                // back, so the cutoff never counts as loss.
                if (await ProbeAsync(client, phaseEnd.Token) is long rtt && !phaseEnd.IsCancellationRequested) loaded.Add(rtt);
                else if (phaseEnd.IsCancellationRequested) attempts--;
            }
            // A delay cut short by the phase end is swallowed so the final sample and report still
            // happen.
            try { await Task.Delay(250, phaseEnd.Token); } catch (OperationCanceledException) { }
            double instant = meter.Sample();
            long loadedMs = loaded.Count > 0 ? ComputeLatencyStats(loaded, loaded.Count).LatencyMs : 0;
            // With an 8 s phase, 4 s elapsed gives 22.5, which is truncated to 22. The cap of 44
            // keeps download below 55 and upload below 100.
            int percent = basePercent + (int)Math.Min(44, clock.Elapsed.TotalSeconds * 45 / seconds);
            report(percent, instant, loadedMs);
        }
        // Worker errors, including the cancellation at phase end, are swallowed unless the caller
        // cancelled; a phase that moved nothing is caught by the byte check below.
        try { await Task.WhenAll(workers); } catch (Exception) when (!token.IsCancellationRequested) { }
        // Covers a caller cancellation that arrived while the workers ended without throwing.
        token.ThrowIfCancellationRequested();
        // The meter stops only after the workers finish, so the average covers every counted byte.
        meter.Stop();
        if (meter.Bytes == 0) throw new IOException($"The {phase.ToLowerInvariant()} transferred no data; check the speed-test server ({client.BaseAddress}).");
        return (loaded.Count > 0 ? ComputeLatencyStats(loaded, loaded.Count).LatencyMs : 0, loaded.Count, attempts);
    }

    /// <summary>Round trip of an empty download request in milliseconds, or null when it fails.</summary>
    private static async Task<long?> ProbeAsync(HttpClient client, CancellationToken token)
    {
        try
        {
            var watch = Stopwatch.StartNew();
            // Headers-read timing of a zero-byte request measures the round trip without a body
            // transfer.
            using var response = await client.GetAsync("__down?bytes=0", HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // The floor of 1 ms keeps a success apart from 0, which callers treat as no successful
            // probe.
            return Math.Max(1, watch.ElapsedMilliseconds);
        }
        catch (Exception) { return null; }
    }

    private static async Task DownloadStreamAsync(HttpClient client, Meter meter, CancellationToken token)
    {
        // The buffer is reused across responses. Bytes are counted per read, so the meter moves
        // during each 25,000,000-byte response rather than after it.
        var buffer = new byte[81920];
        while (!token.IsCancellationRequested)
        {
            using var response = await client.GetAsync("__down?bytes=25000000", HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            using var body = await response.Content.ReadAsStreamAsync();
            int read;
            while ((read = await body.ReadAsync(buffer, 0, buffer.Length, token)) > 0) meter.Add(read);
        }
    }

    private static async Task UploadStreamAsync(HttpClient client, Meter meter, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // Bytes are counted as the body is written to the request stream, before the server's
            // response arrives.
            using var response = await client.PostAsync("__up", new CountingContent(4_000_000, meter), token);
            response.EnsureSuccessStatusCode();
        }
    }

    /// <summary>A request body of the given size whose bytes are counted as they are written.</summary>
    private sealed class CountingContent(long length, Meter meter) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var buffer = new byte[65536];
            for (long sent = 0; sent < length;)
            {
                // The last chunk is shorter: 4,000,000 bytes are 61 full chunks plus 2,304.
                int count = (int)Math.Min(buffer.Length, length - sent);
                await stream.WriteAsync(buffer, 0, count);
                sent += count;
                meter.Add(count);
            }
        }

        /// <summary>
        /// Reporting the length up front lets the request declare its size.
        /// </summary>
        protected override bool TryComputeLength(out long size) { size = length; return true; }
    }

    /// <summary>Thread-safe byte counter with average and peak megabits per second.</summary>
    private sealed class Meter
    {
        /// <summary>
        /// Workers update bytes through Interlocked; lastBytes and lastSample are touched only by
        /// Sample on the phase loop.
        /// </summary>
        private long bytes, lastBytes;
        private readonly Stopwatch clock = new();
        private TimeSpan lastSample;
        public long Bytes => Interlocked.Read(ref bytes);
        public double PeakMbps { get; private set; }
        /// <summary>
        /// For example, 50,000,000 bytes in 8 s give 50 Mbps.
        /// </summary>
        public double AverageMbps => clock.Elapsed.TotalSeconds > 0 ? Bytes * 8 / clock.Elapsed.TotalSeconds / 1_000_000 : 0;
        public void Start() => clock.Start();
        public void Stop() => clock.Stop();
        public void Add(int count) => Interlocked.Add(ref bytes, count);

        /// <summary>Megabits per second since the previous sample; the highest becomes the peak.</summary>
        public double Sample()
        {
            var now = clock.Elapsed;
            long total = Bytes;
            double seconds = (now - lastSample).TotalSeconds;
            // For example, 2,500,000 bytes in 0.25 s give 80 Mbps; the peak is the highest of
            // these interval rates, so it depends on the sampling spacing.
            double mbps = seconds > 0 ? (total - lastBytes) * 8 / seconds / 1_000_000 : 0;
            lastSample = now; lastBytes = total;
            PeakMbps = Math.Max(PeakMbps, mbps);
            return mbps;
        }
    }

    private static (string Rating, Color Color, string Summary) RateQuality(double downMbps, double upMbps, long latencyMs, double loss)
    {
        // Loss of 5% or more overrides any throughput.
        if (loss >= 5) return ("F (Unstable Connection)", Theme.DangerRed, $"{loss:N0}% of latency probes were lost; the connection is unreliable.");
        // A+ needs both 500 Mbps and under 20 ms; 500 Mbps with higher latency falls to A.
        return downMbps switch
        {
            >= 500 when latencyMs < 20 => ("A+ (Gigabit-Class Fiber)", Theme.SuccessGreen, "Gigabit-class throughput with very low latency."),
            >= 100 => ("A (High-Speed Fiber / Cable)", Theme.Cobalt, "High-speed broadband with solid latency."),
            >= 25 => ("B (Solid Broadband)", Theme.Blue, "Comfortable for HD streaming, video calls and online gaming."),
            >= 10 => ("C (Basic Broadband)", Theme.Orange, "Adequate for browsing and single HD streams; large transfers are slow."),
            >= 3 => ("D (Slow Connection)", Theme.DarkOrange, "Web browsing works, but streaming and downloads will struggle."),
            _ => ("F (Very Slow Connection)", Theme.DangerRed, $"Measured {downMbps:N2} Mbps down / {upMbps:N2} Mbps up.")
        };
    }

    /// <summary>
    /// Bytes in flight for the bandwidth and round trip (at least 1 ms), and the Auto-Tuning level
    /// that window needs, by the rule the BDP tab stages with.
    /// </summary>
    internal static (double Bytes, string AutoTuning) BandwidthDelay(double mbps, long latencyMs)
    {
        // At 100 Mbps and 20 ms the product is 250,000 bytes, which gives restricted; a latency of
        // 0 counts as 1 ms.
        double bytes = mbps * 1_000_000 * Math.Max(1, latencyMs) / 1000.0 / 8.0;
        return (bytes, AutoTuningLevelFor(bytes));
    }

    /// <summary>The Auto-Tuning level staged for a bandwidth-delay product: highlyrestricted below 64 KB, restricted below 1 MB, experimental beyond 16 MB, else normal.</summary>
    internal static string AutoTuningLevelFor(double bdpBytes) => bdpBytes > 16777216 ? "experimental" : bdpBytes < 65536 ? "highlyrestricted" : bdpBytes < 1048576 ? "restricted" : "normal";

    /// <summary>Advice from the measured figures; the BDP line is what "Apply tweaks" stages.</summary>
    private static List<string> Recommend(double downMbps, long latencyMs, long jitterMs, long bloatMs, double loss)
    {
        var advice = new List<string>();
        // Uses the download average and the idle median latency.
        var (bdp, autoTuning) = BandwidthDelay(downMbps, latencyMs);
        // The figure is in binary megabytes (1,048,576 bytes).
        advice.Add($"Bandwidth-delay product is {bdp / 1048576.0:N2} MB: stage an RWIN of at least that size and Auto-Tuning '{autoTuning}'.");
        if (bloatMs > 30) advice.Add($"Latency rises {bloatMs} ms under load: enable SQM / Smart Queue Management on your router and review QoS policies.");
        if (jitterMs > 10) advice.Add($"Jitter of {jitterMs} ms: prefer a wired connection and review the Gaming & Latency tab.");
        if (loss > 0) advice.Add($"{loss:N1}% probe loss: check cabling, Wi-Fi signal and driver power saving.");
        if (latencyMs > 60) advice.Add("High idle latency: try a closer DNS resolver and check the route with the Diagnostics tab.");
        return advice;
    }
}
