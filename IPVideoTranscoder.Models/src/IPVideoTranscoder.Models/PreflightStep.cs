/*
 * Records one preflight check's state and progress, plus an overall result holding its steps.
 */
namespace IPVideoTranscoder.Models;

public sealed record PreflightStep(string Name, string Detail, PreflightState State, int Progress);

public sealed record PreflightResult(bool CanContinue, IReadOnlyList<PreflightStep> Steps);
