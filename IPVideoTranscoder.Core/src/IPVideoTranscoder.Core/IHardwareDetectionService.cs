/*
 * Lists installed GPU adapters synchronously and detects hardware capabilities asynchronously,
 * with cancellation.
 */
using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.Core;

public interface IHardwareDetectionService
{
    IReadOnlyList<GpuAdapterInfo> GetInstalledAdapters();

    Task<HardwareCapabilities> DetectAsync(CancellationToken cancellationToken = default);
}
