#nullable enable

namespace IPVideoTranscoder.Services;

/// <summary>
/// Immutable snapshot of the prefetch buffer.
/// </summary>
/// <param name="CachedBytes">Total bytes held in the segment cache.</param>
/// <param name="LastDownloadMs">Duration of the most recent download.</param>
/// <param name="LastDownloadMbps">Throughput of the most recent download.</param>
public sealed record HlsPrefetchStats(
    int BufferedSegments,
    double BufferedSeconds,
    int CachedBytes,
    double LastDownloadMs,
    double LastDownloadMbps,
    long ExpiredSegments,
    long DownloadFailures);
