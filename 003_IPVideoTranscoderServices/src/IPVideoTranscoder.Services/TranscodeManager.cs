using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Text.RegularExpressions;
using IPVideoTranscoder.Core;
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Utilities;

namespace IPVideoTranscoder.Services;

/// <summary>Runs one FFmpeg process per channel, watches its progress and recovers it when it ends unasked.</summary>
public sealed class TranscodeManager(
    IFfmpegCommandBuilder builder,
    IHardwareDetectionService hardware,
    ISettingsService settings,
    IMediaMtxGatewayService gateway,
    IAppLog log) : ITranscodeManager
{
    private const int ReconnectAttempts = 3;
    private static readonly Regex GpuEngineProcess = new(@"^pid_(\d+)_", RegexOptions.CultureInvariant);
    private readonly ConcurrentDictionary<Guid, Session> _sessions = new();
    private readonly AsyncGpuUsageSampler _gpuSampler = new(QueryGpuEngineUsage);
    private HardwareCapabilities? _hardware;

    public event EventHandler<TranscodeChannel>? ChannelUpdated;

    public async Task StartAsync(TranscodeChannel channel, CancellationToken cancellationToken = default)
    {
        var session = new Session(channel);
        if (!_sessions.TryAdd(channel.Id, session)) return;
        try
        {
            SetStatus(channel, ChannelStatus.Starting, "Starting…");
            session.Ffmpeg = FfmpegLocator.Resolve(settings.Current.FfmpegPath)
                ?? throw new InvalidOperationException(FfmpegLocator.Describe(settings.Current.FfmpegPath));
            _hardware ??= await hardware.DetectAsync(cancellationToken);
            var effective = FfmpegCommandBuilder.ResolveEffectiveHardware(channel.Video.HardwareAcceleration, _hardware);
            channel.UsesGpu = effective is HardwareAcceleration.NvidiaNvenc or HardwareAcceleration.IntelQuickSync or HardwareAcceleration.AmdAmf
                && channel.Video.Enabled && channel.Video.Codec != VideoCodec.PassThrough;
            builder.Build(channel, _hardware);
            if (channel.InputType == InputType.WebRtc) await gateway.EnsureAvailableAsync(channel.SourceUrl, cancellationToken);
            if (channel.OutputType == OutputType.WebRtc) await gateway.EnsureAvailableAsync(channel.DestinationUrl, cancellationToken);
            var outputFile = channel.OutputType switch
            {
                OutputType.Hls => HlsOutputPaths.GetLocalPlaylistPath(channel.DestinationUrl, null),
                OutputType.Mp4 => channel.DestinationUrl.Trim(),
                _ => null
            };
            if (Path.GetDirectoryName(outputFile) is { Length: > 0 } folder) Directory.CreateDirectory(folder);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _sessions.TryRemove(channel.Id, out _);
            Fail(channel, ex.Message);
            return;
        }
        catch
        {
            _sessions.TryRemove(channel.Id, out _);
            SetStatus(channel, ChannelStatus.Stopped, "Stopped");
            throw;
        }
        session.Loop = Task.Run(() => RunAsync(session));
    }

    public async Task StopAsync(Guid channelId, CancellationToken cancellationToken = default)
    {
        if (!_sessions.TryRemove(channelId, out var session)) return;
        var channel = session.Channel;
        SetStatus(channel, ChannelStatus.Stopping, "Stopping…");
        session.Stop.Cancel();
        await session.Loop;
        channel.Fps = 0; channel.CurrentBitrateKbps = 0; channel.EncodingSpeed = 0; channel.CpuUsage = 0; channel.GpuUsage = 0;
        SetStatus(channel, ChannelStatus.Stopped, "Stopped");
        log.Information($"Channel '{channel.Name}' stopped.");
    }

    public async Task RestartAsync(TranscodeChannel channel, CancellationToken cancellationToken = default)
    {
        await StopAsync(channel.Id, cancellationToken);
        await StartAsync(channel, cancellationToken);
    }

    public async Task StopAllAsync(IProgress<ShutdownProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var running = _sessions.Values.ToList();
        var completed = 0;
        progress?.Report(new ShutdownProgress(0, running.Count, running.Count == 0 ? "No channels running" : $"Stopping {running.Count} channel(s)…"));
        await Task.WhenAll(running.Select(async session =>
        {
            await StopAsync(session.Channel.Id, cancellationToken);
            progress?.Report(new ShutdownProgress(Interlocked.Increment(ref completed), running.Count, $"Stopped {session.Channel.Name}"));
        }));
    }

    public async ValueTask DisposeAsync() => await StopAllAsync();

    private async Task RunAsync(Session session)
    {
        var channel = session.Channel;
        var failedRuns = 0;
        while (!session.Stop.IsCancellationRequested)
        {
            int exitCode;
            try
            {
                exitCode = await RunFfmpegAsync(session, builder.Build(channel, _hardware!));
            }
            catch (Exception ex) when (!session.Stop.IsCancellationRequested)
            {
                _sessions.TryRemove(channel.Id, out _);
                Fail(channel, ex.Message);
                return;
            }
            if (session.Stop.IsCancellationRequested) return;

            channel.ErrorCount++;
            failedRuns = session.ReachedRunning ? 1 : failedRuns + 1;
            var reason = session.LastErrors.LastOrDefault() ?? $"FFmpeg exited with code {exitCode}.";
            log.Warning($"Channel '{channel.Name}': FFmpeg exited with code {exitCode}. {string.Join(" | ", session.LastErrors)}");
            if (!channel.AutoReconnect || (!channel.RetryForever && failedRuns > ReconnectAttempts))
            {
                _sessions.TryRemove(channel.Id, out _);
                Fail(channel, channel.AutoReconnect ? $"{reason} (gave up after {ReconnectAttempts} reconnect attempts)" : reason);
                return;
            }
            channel.RecoveryCount++;
            SetStatus(channel, ChannelStatus.Reconnecting, $"Reconnecting in {channel.ReconnectDelaySeconds}s: {reason}");
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, channel.ReconnectDelaySeconds)), session.Stop.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task<int> RunFfmpegAsync(Session session, string arguments)
    {
        session.ReachedRunning = false;
        session.LastErrors.Clear();
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(session.Ffmpeg, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
        };
        process.Start();
        session.CpuTime = TimeSpan.Zero;
        session.CpuClock.Restart();
        var progress = Task.Run(() => ReadProgressAsync(session, process));
        var errors = Task.Run(() => ReadErrorsAsync(session, process));
        using (session.Stop.Token.Register(() => EndProcessTree(process)))
        {
            await process.WaitForExitAsync();
            await Task.WhenAll(progress, errors);
        }
        return process.ExitCode;
    }

    private async Task ReadProgressAsync(Session session, Process process)
    {
        var channel = session.Channel;
        var block = new Dictionary<string, string>();
        while (await process.StandardOutput.ReadLineAsync() is { } line)
        {
            var separator = line.IndexOf('=');
            if (separator <= 0) continue;
            var key = line.Substring(0, separator).Trim();
            block[key] = line.Substring(separator + 1).Trim();
            if (key != "progress" || session.Stop.IsCancellationRequested) continue;

            channel.Fps = Number(block, "fps") ?? channel.Fps;
            channel.CurrentBitrateKbps = Number(block, "bitrate", "kbits/s") ?? channel.CurrentBitrateKbps;
            channel.EncodingSpeed = Number(block, "speed", "x") ?? channel.EncodingSpeed;
            channel.DroppedFrames = (long)(Number(block, "drop_frames") ?? channel.DroppedFrames);
            if (Number(block, "out_time_us") is { } microseconds && microseconds >= 0) channel.Uptime = TimeSpan.FromTicks((long)microseconds * 10);
            SampleResources(session, process);
            session.ReachedRunning = true;
            SetStatus(channel, ChannelStatus.Running, $"Running · {channel.Fps:N1} fps · {channel.EncodingSpeed:N2}×");
            block.Clear();
        }
    }

    private async Task ReadErrorsAsync(Session session, Process process)
    {
        while (await process.StandardError.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            lock (session.LastErrors)
            {
                session.LastErrors.Enqueue(line.Trim());
                while (session.LastErrors.Count > 5) session.LastErrors.TryDequeue(out _);
            }
        }
    }

    private void SampleResources(Session session, Process process)
    {
        try
        {
            var cpu = process.TotalProcessorTime;
            var wall = session.CpuClock.Elapsed.TotalMilliseconds;
            if (wall > 0) session.Channel.CpuUsage = Math.Clamp((cpu - session.CpuTime).TotalMilliseconds / wall / Environment.ProcessorCount * 100, 0, 100);
            session.CpuTime = cpu;
            session.CpuClock.Restart();
            if (session.Channel.UsesGpu) session.Channel.GpuUsage = _gpuSampler.GetUsage(process.Id);
        }
        catch (InvalidOperationException) { }
    }

    private static double? Number(Dictionary<string, string> block, string key, string suffix = "") =>
        block.TryGetValue(key, out var text) && double.TryParse(suffix.Length > 0 && text.EndsWith(suffix) ? text.Substring(0, text.Length - suffix.Length) : text,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static void EndProcessTree(Process process)
    {
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or AggregateException) { }
    }

    private void Fail(TranscodeChannel channel, string message)
    {
        log.Warning($"Channel '{channel.Name}' stopped with an error: {message}");
        SetStatus(channel, ChannelStatus.Error, message);
    }

    private void SetStatus(TranscodeChannel channel, ChannelStatus status, string message)
    {
        channel.Status = status;
        channel.StatusMessage = message;
        ChannelUpdated?.Invoke(this, channel);
    }

    private static IReadOnlyDictionary<int, double> QueryGpuEngineUsage()
    {
        using var searcher = new ManagementObjectSearcher("SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine");
        var usage = new Dictionary<int, double>();
        foreach (ManagementBaseObject engine in searcher.Get())
        {
            var match = GpuEngineProcess.Match(engine["Name"]?.ToString() ?? "");
            if (!match.Success) continue;
            var processId = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            usage[processId] = usage.GetValueOrDefault(processId) + Convert.ToDouble(engine["UtilizationPercentage"], CultureInfo.InvariantCulture);
        }
        return usage;
    }

    private sealed class Session(TranscodeChannel channel)
    {
        public TranscodeChannel Channel { get; } = channel;
        public CancellationTokenSource Stop { get; } = new();
        public Task Loop { get; set; } = Task.CompletedTask;
        public string Ffmpeg { get; set; } = "";
        public bool ReachedRunning { get; set; }
        public ConcurrentQueue<string> LastErrors { get; } = new();
        public TimeSpan CpuTime { get; set; }
        public Stopwatch CpuClock { get; } = new();
    }
}
