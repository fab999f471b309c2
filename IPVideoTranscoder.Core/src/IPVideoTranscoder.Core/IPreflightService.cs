/*
 * Runs preflight checks, reporting each step through a progress sink, and returns one result.
 */
using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.Core;

public interface IPreflightService
{
    Task<PreflightResult> RunAsync(IProgress<PreflightStep> progress, CancellationToken cancellationToken = default);
}
