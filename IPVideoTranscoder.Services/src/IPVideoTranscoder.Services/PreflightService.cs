/*
 * Runs four startup checks in a fixed order: settings, channel database, FFmpeg, then hardware.
 * Each check reports a Checking step followed by its outcome. The FFmpeg check reads the path from
 * the settings that the first check loaded, so the order matters. A check that throws becomes a
 * step with the exception message and that check's onError state. Only the first two checks can
 * fail the run; the other two fall back to warnings.
 */
using IPVideoTranscoder.Core;
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Utilities;

namespace IPVideoTranscoder.Services;

/// <summary>The checks the splash screen runs before the main window opens.</summary>
public sealed class PreflightService(ISettingsService settings, IChannelRepository channels, IHardwareDetectionService hardware, IAppLog log)
    : IPreflightService
{
    public async Task<PreflightResult> RunAsync(IProgress<PreflightStep> progress, CancellationToken cancellationToken = default)
    {
        var steps = new List<PreflightStep>();
        // done is the percentage reached after the check, and the Checking report uses done - 25,
        // so Settings reports 0 and then 25.
        async Task CheckAsync(string name, int done, PreflightState onError, Func<Task<(string Detail, PreflightState State)>> check)
        {
            progress.Report(new PreflightStep(name, "Checking…", PreflightState.Checking, done - 25));
            PreflightStep step;
            // Cancellation of the caller's token escapes and ends the whole run; any other
            // exception, including a cancellation from another source, is logged and kept as this
            // step's result.
            try
            {
                var (detail, state) = await check();
                step = new PreflightStep(name, detail, state, done);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                log.Error(ex, $"Preflight check '{name}' failed");
                step = new PreflightStep(name, ex.Message, onError, done);
            }
            steps.Add(step);
            progress.Report(step);
        }

        await CheckAsync("Settings", 25, PreflightState.Failed, async () =>
        {
            await settings.LoadAsync(cancellationToken);
            return ("Settings loaded", PreflightState.Passed);
        });
        await CheckAsync("Channel database", 50, PreflightState.Failed, async () =>
        {
            await channels.InitializeAsync(cancellationToken);
            return ("Channel database ready", PreflightState.Passed);
        });
        await CheckAsync("FFmpeg", 75, PreflightState.Warning, () =>
        {
            var path = settings.Current.FfmpegPath;
            // A path that does not resolve is a warning with the locator's description, not an
            // exception.
            return Task.FromResult(FfmpegLocator.Resolve(path) is { } found
                ? ($"FFmpeg found: {found}", PreflightState.Passed)
                : (FfmpegLocator.Describe(path), PreflightState.Warning));
        });
        await CheckAsync("Hardware", 100, PreflightState.Warning, async () =>
            ((await hardware.DetectAsync(cancellationToken)).Summary, PreflightState.Passed));
        // Succeeds unless some step ended Failed; warnings still count as success.
        return new PreflightResult(steps.All(step => step.State != PreflightState.Failed), steps);
    }
}
