using System.Collections.Generic;
using System;
using System.Text.Json;
using System.Drawing;

namespace FennoRio.TcpTweaker;

/// <summary>
/// Result of a speed test run against a single server, with throughput, latency, bufferbloat and adapter details.
/// </summary>
public sealed record SpeedTestReport(
    double DownloadMbps,
    double PeakDownloadMbps,
    double UploadMbps,
    double PeakUploadMbps,
    long LatencyMs,
    long MinLatencyMs,
    long MaxLatencyMs,
    long JitterMs,
    long LoadedLatencyMs,
    long BufferbloatDeltaMs,
    string BufferbloatGrade,
    double PacketLossPercent,
    long TotalBytesDownloaded,
    long TotalBytesUploaded,
    TimeSpan Duration,
    string ServerName,
    string ServerLocation,
    string ClientIp,
    string ClientHttpVersion,
    string ActiveAdapterName,
    long AdapterSpeedMbps,
    int AdapterMtu,
    string QualityRating,
    Color QualityColor,
    string QualitySummary,
    List<string> TuningRecommendations,
    List<SpeedLogEntry> Logs,
    // Per-direction bufferbloat (v3.2.0). The combined values above remain primary
    // and unchanged; these fields expose download-phase and upload-phase detail.
    long DownloadLoadedLatencyMs = 0,
    long DownloadBufferbloatDeltaMs = 0,
    long UploadLoadedLatencyMs = 0,
    long UploadBufferbloatDeltaMs = 0
);
