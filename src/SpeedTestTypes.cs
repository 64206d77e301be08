/*
 * Declares two positional records for speed test data: a progress snapshot with throughput,
 * latency and byte counts, and a text log row.
 */
namespace FennoRio.TcpTweaker;

/// <summary>
/// The last three parameters are optional, so callers may omit the finished flag (false) and the
/// loaded ping values (zero).
/// </summary>
public sealed record SpeedTestProgress(
    string Phase,
    int Percent,
    double InstantMbps,
    double AverageDownloadMbps,
    double PeakDownloadMbps,
    double AverageUploadMbps,
    double PeakUploadMbps,
    long LatencyMs,
    long JitterMs,
    long LoadedLatencyMs,
    long BufferbloatDeltaMs,
    long BytesDownloaded,
    long BytesUploaded,
    string StatusMessage,
    string ServerInfo,
    string ClientIp,
    bool IsFinished = false,
    long DownloadLoadedPingMs = 0,
    long UploadLoadedPingMs = 0);

/// <summary>
/// Each field is a string, so the values arrive already formatted as text.
/// </summary>
public sealed record SpeedLogEntry(
    string Time,
    string Phase,
    string Metric,
    string Value,
    string Assessment);
