/*
 * Immutable speed-test settings with defaults for target, duration, four streams and bufferbloat.
 */
namespace FennoRio.TcpTweaker;

public sealed record SpeedTestOptions(
    string TargetServer = "Cloudflare Global Anycast Edge",
    SpeedTestDuration Duration = SpeedTestDuration.Standard,
    int ParallelStreams = 4,
    bool EnableBufferbloatCheck = true);
