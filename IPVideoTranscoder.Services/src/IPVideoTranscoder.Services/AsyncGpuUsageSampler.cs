/*
 * Serves per-process GPU usage from a cached snapshot while a background task refreshes it.
 * GetUsage answers at once from the last snapshot and, under the shared lock, starts a refresh
 * only when none is pending and 30 seconds have passed since the last one started. Refresh runs
 * the injected query off the caller's thread, clamps values, and swaps the snapshot in under the
 * same lock. Processes missing from the snapshot read as 0.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Management;
using System.Text.Json;
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Utilities;

namespace IPVideoTranscoder.Services;

/// <summary>Caches expensive per-process GPU performance counters and refreshes them in the background.</summary>
internal sealed class AsyncGpuUsageSampler
{
    private readonly Func<IReadOnlyDictionary<int, double>> _query;
    private readonly object _sync = new();
    private readonly TimeProvider _clock;
    private IReadOnlyDictionary<int, double> _usage;
    private DateTimeOffset _scheduledUtc;
    private bool _pending;

    public AsyncGpuUsageSampler(Func<IReadOnlyDictionary<int, double>> query, TimeProvider? clock = null)
    {
        _query = query;
        _clock = clock ?? TimeProvider.System;
        _usage = new Dictionary<int, double>();
        // MinValue makes the first GetUsage call start a refresh immediately.
        _scheduledUtc = DateTimeOffset.MinValue;
    }

    public double GetUsage(int processId)
    {
        lock (_sync)
        {
            if (!_pending && _clock.GetUtcNow() - _scheduledUtc >= TimeSpan.FromSeconds(30))
            {
                _scheduledUtc = _clock.GetUtcNow();
                _pending = true;
                Task.Run(Refresh);
            }
            return _usage.TryGetValue(processId, out double value) ? value : 0;
        }
    }

    private void Refresh()
    {
        IReadOnlyDictionary<int, double> usage;
        try
        {
            usage = _query()
                .ToDictionary(
                    pair => pair.Key,
                    pair => double.IsFinite(pair.Value) ? Math.Clamp(pair.Value, 0, 100) : 0);
        }
        catch
        {
            // A failing query leaves an empty snapshot, so every process reads 0 until the next
            // refresh.
            usage = new Dictionary<int, double>();
        }
        lock (_sync)
        {
            _usage = usage;
            _pending = false;
        }
    }
}
