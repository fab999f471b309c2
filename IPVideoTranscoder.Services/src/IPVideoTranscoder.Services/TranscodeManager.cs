/*
 * Keeps one Session per running channel, keyed by channel id, each with its own background loop.
 * The loop starts FFmpeg, waits for it to end, then restarts, finishes or gives up. StartAsync
 * does the one-time setup (FFmpeg path, hardware detection, the WebRTC gateway, the output folder)
 * before starting RunAsync. RunAsync calls RunOnceAsync for each FFmpeg run, and RunFfmpegAsync
 * runs the process next to readers for its progress and error output, an optional HLS prefetch
 * watcher and an optional UDP pacer. All of these write live figures and status onto the shared
 * TranscodeChannel and raise ChannelUpdated from whichever thread saw the change. StopAsync
 * removes the session and cancels its Stop token, which kills the process tree and ends the loop.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Net;
using System.Net.Sockets;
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
    /// <summary>
    /// Consecutive failed runs allowed when RetryForever is off: runs that never reached Running
    /// count 1, 2, 3, and the fourth stops the channel.
    /// </summary>
    private const int ReconnectAttempts = 3;
    /// <summary>
    /// A GPU engine counter name beginning "pid_1234_" is credited to process 1234.
    /// </summary>
    private static readonly Regex GpuEngineProcess = new(@"^pid_(\d+)_", RegexOptions.CultureInvariant);
    /// <summary>
    /// Reads the number of playlist segments FFmpeg reports skipping, which is added to
    /// HlsSkippedSegments.
    /// </summary>
    private static readonly Regex SkippedSegments = new(@"skipping (\d+) segments? ahead, expired from playlists", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private readonly ConcurrentDictionary<Guid, Session> _sessions = new();
    /// <summary>
    /// Looks up GPU use per process id through QueryGpuEngineUsage.
    /// </summary>
    private readonly AsyncGpuUsageSampler _gpuSampler = new(QueryGpuEngineUsage);
    /// <summary>
    /// Detected on the first start and reused by every later start and run.
    /// </summary>
    private HardwareCapabilities? _hardware;

    public event EventHandler<TranscodeChannel>? ChannelUpdated;

    public async Task StartAsync(TranscodeChannel channel, CancellationToken cancellationToken = default)
    {
        var session = new Session(channel);
        // A channel whose id already has a session is left alone, so a second StartAsync does
        // nothing.
        if (!_sessions.TryAdd(channel.Id, session)) return;
        try
        {
            SetStatus(channel, ChannelStatus.Starting, "Starting…");
            session.Ffmpeg = FfmpegLocator.Resolve(settings.Current.FfmpegPath)
                ?? throw new InvalidOperationException(FfmpegLocator.Describe(settings.Current.FfmpegPath));
            _hardware ??= await hardware.DetectAsync(cancellationToken);
            var effective = FfmpegCommandBuilder.ResolveEffectiveHardware(channel.Video.HardwareAcceleration, _hardware);
            // The channel is marked as using the GPU only when the effective acceleration is a GPU
            // encoder and the video is enabled and re-encoded rather than passed through.
            channel.UsesGpu = effective is HardwareAcceleration.NvidiaNvenc or HardwareAcceleration.IntelQuickSync or HardwareAcceleration.AmdAmf
                && channel.Video.Enabled && channel.Video.Codec != VideoCodec.PassThrough;
            // The arguments are discarded; the call makes a Build that throws fail the start
            // before any process runs.
            builder.Build(channel, _hardware);
            if (channel.InputType == InputType.WebRtc) await gateway.EnsureAvailableAsync(channel.SourceUrl, cancellationToken);
            if (channel.OutputType == OutputType.WebRtc) await gateway.EnsureAvailableAsync(channel.DestinationUrl, cancellationToken);
            var outputFile = channel.OutputType switch
            {
                OutputType.Hls => HlsOutputPaths.GetLocalPlaylistPath(channel.DestinationUrl, null),
                OutputType.Mp4 => channel.DestinationUrl.Trim(),
                _ => null
            };
            // Only HLS and MP4 outputs give a file path whose folder is created; for other outputs
            // the path is null and this is skipped.
            if (Path.GetDirectoryName(outputFile) is { Length: > 0 } folder) Directory.CreateDirectory(folder);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any setup failure other than cancellation removes the session and marks the channel
            // Error without throwing to the caller.
            _sessions.TryRemove(channel.Id, out _);
            Fail(channel, ex.Message);
            return;
        }
        catch
        {
            // Cancellation puts the channel back to Stopped and rethrows.
            _sessions.TryRemove(channel.Id, out _);
            SetStatus(channel, ChannelStatus.Stopped, "Stopped");
            throw;
        }
        // The loop starts only after setup succeeded; StopAsync awaits this task.
        session.Loop = Task.Run(() => RunAsync(session));
    }

    public async Task StopAsync(Guid channelId, CancellationToken cancellationToken = default)
    {
        // Removing first means a second StopAsync for the same id returns at once, and the loop's
        // own TryRemove calls find nothing.
        if (!_sessions.TryRemove(channelId, out var session)) return;
        var channel = session.Channel;
        SetStatus(channel, ChannelStatus.Stopping, "Stopping…");
        session.Stop.Cancel();
        // Cancelling Stop kills the FFmpeg tree through the registration in RunFfmpegAsync, so the
        // loop ends soon after.
        await session.Loop;
        SetStopped(channel, "Stopped");
        log.Information($"Channel '{channel.Name}' stopped.");
    }

    public async Task RestartAsync(TranscodeChannel channel, CancellationToken cancellationToken = default)
    {
        await StopAsync(channel.Id, cancellationToken);
        await StartAsync(channel, cancellationToken);
    }

    public async Task StopAllAsync(IProgress<ShutdownProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // A snapshot of the sessions at the time of the call; each is stopped concurrently, and
        // completed is raised with Interlocked because the stops finish on different threads.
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
        // Counts failed runs in a row; a run that reached Running restarts the count at 1.
        var failedRuns = 0;
        while (!session.Stop.IsCancellationRequested)
        {
            string reason;
            try
            {
                reason = await RunOnceAsync(session);
            }
            catch (SourceInputException ex) when (!session.Stop.IsCancellationRequested)
            {
                // A source failure is counted and falls through to the reconnect path with its
                // message as the reason.
                channel.SourceFailureCount++;
                reason = ex.Message;
            }
            catch (Exception ex) when (!session.Stop.IsCancellationRequested)
            {
                // Any other exception ends the channel in Error without reconnecting.
                _sessions.TryRemove(channel.Id, out _);
                Fail(channel, ex.Message);
                return;
            }
            catch (OperationCanceledException) when (session.Stop.IsCancellationRequested) { return; }
            // A stop requested while the run was ending takes precedence over every other outcome.
            if (session.Stop.IsCancellationRequested) return;
            if (session.RestartRequested)
            {
                // A restart asked for by muxrate recovery runs again at once, with no delay and
                // without counting as an error.
                session.RestartRequested = false;
                continue;
            }
            // Set only when FFmpeg exited with code 0 on a local file source, so the channel stops
            // instead of reconnecting.
            if (session.Finished)
            {
                _sessions.TryRemove(channel.Id, out _);
                SetStopped(channel, "Finished: the source file was read to its end");
                log.Information($"Channel '{channel.Name}' finished: FFmpeg read the source file to its end.");
                return;
            }

            channel.ErrorCount++;
            // Example: runs that never reach Running count 1, 2, 3, 4; with 3 allowed, the fourth
            // gives up unless RetryForever is on.
            failedRuns = session.ReachedRunning ? 1 : failedRuns + 1;
            log.Warning($"Channel '{channel.Name}': FFmpeg run ended ({reason}). {string.Join(" | ", session.LastErrors)}");
            // Without AutoReconnect the first failed run ends the channel.
            if (!channel.AutoReconnect || (!channel.RetryForever && failedRuns > ReconnectAttempts))
            {
                _sessions.TryRemove(channel.Id, out _);
                Fail(channel, channel.AutoReconnect ? $"{reason} (gave up after {ReconnectAttempts} reconnect attempts)" : reason);
                return;
            }
            channel.RecoveryCount++;
            SetStatus(channel, ChannelStatus.Reconnecting, $"Reconnecting in {channel.ReconnectDelaySeconds}s: {reason}");
            // Waits at least 1 second even when ReconnectDelaySeconds is 0 or negative; a stop
            // during the wait ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, channel.ReconnectDelaySeconds)), session.Stop.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>One FFmpeg run: through the HLS prefetch where it serves the source, and paced by this application for CBR pass-through UDP.</summary>
    private async Task<string> RunOnceAsync(Session session)
    {
        var channel = session.Channel;
        // Set by StartAsync before this loop began.
        var hardware = _hardware!;
        HlsPrefetchInput? prefetch = null;
        TcpListener? pacedInput = null;
        Socket? sender = null;
        try
        {
            if (FfmpegCommandBuilder.IsHlsSource(channel))
            {
                // An unsupported source lets FFmpeg read the URL itself; any other failure except
                // source-input errors and cancellation ends this run with a reason, while those
                // two propagate to RunAsync.
                try { prefetch = await HlsPrefetchInput.CreateAsync(InputTypeResolver.NormalizeSourceUrl(channel.SourceUrl), session.Stop.Token); }
                catch (HlsPrefetchUnsupportedException ex) { log.Information($"Channel '{channel.Name}': HLS prefetch not used ({ex.Message}); FFmpeg reads the source directly."); }
                catch (Exception ex) when (ex is not (SourceInputException or OperationCanceledException)) { return $"HLS source unavailable: {ex.Message}"; }
                channel.HlsPrefetchEnabled = prefetch is not null;
            }
            // Only the concrete builder offers the alternative argument forms; any other
            // IFfmpegCommandBuilder always gets the plain Build.
            var full = builder as FfmpegCommandBuilder;
            // Pacing applies only to UDP output with video passed through, at the calculated CBR
            // muxrate; otherwise the rate is 0 and FFmpeg sends UDP itself.
            var pacedRate = FfmpegCommandBuilder.IsUdpOutput(channel) && channel.Video.Enabled && channel.Video.Codec == VideoCodec.PassThrough
                ? FfmpegCommandBuilder.CalculateOutputMuxrateKbps(channel) : 0;
            string arguments;
            IPEndPoint? destination = null;
            // Choice of arguments in order: paced UDP, then the prefetch input, then a muxrate
            // override from recovery, then the plain command.
            if (full is not null && pacedRate > 0)
            {
                (sender, destination) = OpenUdpSender(channel);
                // Port 0 lets the OS choose a free loopback port, which goes into FFmpeg's output
                // URL; a backlog of 1 suffices because only FFmpeg connects.
                pacedInput = new TcpListener(IPAddress.Loopback, 0);
                pacedInput.Start(1);
                arguments = full.BuildForPacedUdp(channel, hardware, null, $"tcp://127.0.0.1:{((IPEndPoint)pacedInput.LocalEndpoint).Port}", null, prefetch?.InputUrl);
            }
            else if (full is not null && prefetch is not null) arguments = full.BuildWithInput(channel, hardware, null, prefetch.InputUrl, session.MuxrateOverride);
            else if (full is not null && session.MuxrateOverride is int muxrate) arguments = full.BuildWithMuxrate(channel, hardware, null, muxrate);
            else arguments = builder.Build(channel, hardware);
            // With pacing, the pacer runs as the pump, getting the process exit task so it can
            // stop waiting for a connection.
            var exitCode = await RunFfmpegAsync(session, arguments, prefetch,
                pacedInput is null ? null : (exited, token) => PaceUdpAsync(channel, pacedInput, sender!, destination!, pacedRate, exited, token));
            // Thrown only after FFmpeg and its readers have ended; the finally block still
            // releases the listener, socket and prefetch.
            if (prefetch?.InputFailure is { } inputFailure) throw inputFailure;
            session.Finished = exitCode == 0 && InputTypeResolver.Resolve(channel.InputType, channel.SourceUrl) == InputType.LocalFile;
            // The reason prefers a source failure, then a prefetch failure, then the newest error
            // line, then the exit code.
            return session.SourceFailure ?? prefetch?.Failure ?? session.LastErrors.LastOrDefault() ?? $"FFmpeg exited with code {exitCode}.";
        }
        finally
        {
            // Stopping the listener also ends any accept still pending in the pacer.
            pacedInput?.Stop();
            sender?.Dispose();
            if (prefetch is not null) await prefetch.DisposeAsync();
        }
    }

    private async Task<int> RunFfmpegAsync(Session session, string arguments, HlsPrefetchInput? prefetch, Func<Task, CancellationToken, Task>? pump)
    {
        // Per-run state is reset here, while MuxrateOverride and the counters on the channel carry
        // over between runs.
        session.ReachedRunning = false;
        session.SourceFailure = null;
        session.SlowBlocks = 0;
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
        // The CPU baseline starts at the process start, so the first sample covers the whole time
        // until then.
        session.CpuTime = TimeSpan.Zero;
        session.CpuClock.Restart();
        // Linked to Stop and also cancelled once the process and readers are done, which ends the
        // prefetch watcher.
        using var runEnded = CancellationTokenSource.CreateLinkedTokenSource(session.Stop.Token);
        var exited = process.WaitForExitAsync();
        var progress = Task.Run(() => ReadProgressAsync(session, process));
        var errors = Task.Run(() => ReadErrorsAsync(session, process));
        var watch = prefetch is null ? Task.CompletedTask : WatchPrefetchAsync(session.Channel, prefetch, process, runEnded.Token);
        var paced = pump is null ? Task.CompletedTask : Task.Run(async () =>
        {
            // A pacer failure before a stop is kept as an error line and kills FFmpeg so the run
            // ends; failures after a stop are ignored.
            try { await pump(exited, session.Stop.Token); }
            catch (Exception ex) when (!session.Stop.IsCancellationRequested)
            {
                session.LastErrors.Enqueue($"UDP output failed: {ex.Message}");
                EndProcessTree(process);
            }
            catch (Exception) { }
        });
        // A stop kills the process tree, which completes exited.
        using (session.Stop.Token.Register(() => EndProcessTree(process)))
        {
            await exited;
            // The output readers end at end of stream; the pacer ends when FFmpeg's connection
            // closes or FFmpeg exits before connecting.
            await Task.WhenAll(progress, errors, paced);
            runEnded.Cancel();
            await watch;
        }
        return process.ExitCode;
    }

    private static async Task WatchPrefetchAsync(TranscodeChannel channel, HlsPrefetchInput prefetch, Process process, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Copies the buffer statistics onto the channel once a second; a prefetch failure
                // kills FFmpeg so the run ends with that failure as its reason.
                await Task.Delay(1000, token);
                var stats = prefetch.Snapshot();
                channel.HlsBufferedSegments = stats.BufferedSegments;
                channel.HlsBufferedSeconds = stats.BufferedSeconds;
                channel.HlsLastDownloadMs = stats.LastDownloadMs;
                channel.HlsLastDownloadMbps = stats.LastDownloadMbps;
                channel.HlsFetchFailures = stats.DownloadFailures;
                channel.HlsExpiredFetches = stats.ExpiredSegments;
                if (prefetch.Failure is null) continue;
                EndProcessTree(process);
                return;
            }
        }
        catch (OperationCanceledException) { }
    }

    private static (Socket Socket, IPEndPoint Destination) OpenUdpSender(TranscodeChannel channel)
    {
        if (!UdpDestinationUrl.TryParse(channel.DestinationUrl, out var address, out var localAddress, out var query))
            throw new InvalidOperationException($"'{channel.DestinationUrl}' is not a valid UDP destination.");
        var uri = new Uri(address);
        // A host name resolves to its first IPv4 address; First throws if the name has none.
        var host = IPAddress.TryParse(uri.Host, out var ip) ? ip : Dns.GetHostAddresses(uri.Host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        // Non-blocking: SendTo returns or throws at once instead of waiting for buffer space.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { Blocking = false };
        try
        {
            // Binds to the chosen local interface with an OS-chosen port; with no local address
            // the OS routes.
            if (localAddress.Length > 0) socket.Bind(new IPEndPoint(IPAddress.Parse(localAddress), 0));
            if (UdpDestinationUrl.IsMulticastHost(uri.Host))
            {
                // TTL comes from a "ttl" query value, defaulting to 16; the multicast interface is
                // set only when a local address was given.
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, int.TryParse(query.GetValueOrDefault("ttl"), out var ttl) ? ttl : 16);
                if (localAddress.Length > 0) socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Parse(localAddress).GetAddressBytes());
            }
        }
        catch (Exception ex) when (ex is SocketException or FormatException)
        {
            // A local address that cannot be parsed, bound or used for multicast is reported as
            // UdpInterfaceUnavailableException carrying that address.
            socket.Dispose();
            throw new UdpInterfaceUnavailableException(localAddress,
                $"The UDP output cannot use the local interface address {localAddress}: it is not active on this PC ({ex.Message}). Select an active address, or remove it for automatic routing.");
        }
        return (socket, new IPEndPoint(host, uri.Port));
    }

    /// <summary>Sends FFmpeg's TS on as 1316-byte datagrams (7 × 188) at the CBR rate, until FFmpeg's connection ends.</summary>
    private static async Task PaceUdpAsync(TranscodeChannel channel, TcpListener input, Socket socket, IPEndPoint destination, int rateKbps,
        Task ffmpegExited, CancellationToken token)
    {
        var accept = input.AcceptTcpClientAsync(token);
        // If FFmpeg exits before connecting, the listener is stopped to end the accept and its
        // outcome is swallowed.
        if (await Task.WhenAny(accept, ffmpegExited) != accept)
        {
            input.Stop();
            try { using var _ = await accept; } catch (Exception ex) when (ex is SocketException or ObjectDisposedException or OperationCanceledException) { }
            return;
        }
        using var client = await accept;
        using var stream = client.GetStream();
        // Seven 188-byte TS packets, 1316 bytes, per datagram.
        var packet = new byte[7 * 188];
        var bitsPerSecond = rateKbps * 1000.0;
        var clock = Stopwatch.StartNew();
        long sentBits = 0;
        while (true)
        {
            var waited = Stopwatch.StartNew();
            var filled = 0;
            // Reads until the buffer is full or the stream ends; time spent here is FFmpeg
            // supplying data more slowly than the pace.
            for (int read; filled < packet.Length && (read = await stream.ReadAsync(packet, filled, packet.Length - filled, token)) > 0;) filled += read;
            channel.UdpInputWaitSeconds += waited.Elapsed.TotalSeconds;
            // Trailing bytes of an incomplete TS packet are dropped: 1000 bytes left give 940 (5 ×
            // 188); zero ends the pacer.
            var length = filled - filled % 188;
            if (length == 0) return;
            // Seconds the sent data runs ahead of real time: at 5000 kbps, 100 datagrams
            // (1,052,800 bits) are 0.21056 s of data, so at 0.2 s elapsed it waits about 0.0106 s.
            // More than 1 s behind resets the budget to now instead of sending a burst.
            var ahead = sentBits / bitsPerSecond - clock.Elapsed.TotalSeconds;
            if (ahead > 0.002)
            {
                await Task.Delay(TimeSpan.FromSeconds(ahead), token);
                channel.UdpPacingWaitSeconds += ahead;
            }
            else if (ahead < -1) sentBits = (long)(clock.Elapsed.TotalSeconds * bitsPerSecond);
            // Each attempt sends the first datagram.Length bytes of packet to the destination;
            // every retry increments UdpSendRetries.
            await UdpSendRetry.SendAsync(packet.AsMemory(0, length),
                (datagram, _) => new ValueTask<int>(socket.SendTo(packet, 0, datagram.Length, SocketFlags.None, destination)), token, () => channel.UdpSendRetries++);
            // Counts bytes actually sent, so a short final datagram still keeps the timing exact.
            sentBits += length * 8L;
        }
    }

    private async Task ReadProgressAsync(Session session, Process process)
    {
        var channel = session.Channel;
        // Slowness is judged only for live sources; a local file can run faster or slower than
        // real time.
        var live = InputTypeResolver.Resolve(channel.InputType, channel.SourceUrl) != InputType.LocalFile;
        // Collects key=value lines until a progress= line closes the block.
        var block = new Dictionary<string, string>();
        while (await process.StandardOutput.ReadLineAsync() is { } line)
        {
            var separator = line.IndexOf('=');
            // Lines without '=' or with an empty key are ignored.
            if (separator <= 0) continue;
            var key = line.Substring(0, separator).Trim();
            block[key] = line.Substring(separator + 1).Trim();
            // Values are applied only when a block ends; after a stop no more status is published.
            if (key != "progress" || session.Stop.IsCancellationRequested) continue;

            // A missing or unparsable value keeps the previous figure.
            channel.Fps = Number(block, "fps") ?? channel.Fps;
            channel.CurrentBitrateKbps = Number(block, "bitrate", "kbits/s") ?? channel.CurrentBitrateKbps;
            channel.EncodingSpeed = Number(block, "speed", "x") ?? channel.EncodingSpeed;
            channel.DroppedFrames = (long)(Number(block, "drop_frames") ?? channel.DroppedFrames);
            // out_time_us is in microseconds and a tick is 100 ns, so 2,500,000 µs becomes
            // 25,000,000 ticks, 2.5 s; negative values are ignored.
            if (Number(block, "out_time_us") is { } microseconds && microseconds >= 0) channel.Uptime = TimeSpan.FromTicks((long)microseconds * 10);
            // Five blocks in a row at a speed above 0 but below 0.95 mark the input as starved;
            // any other speed resets the count.
            session.SlowBlocks = live && channel.EncodingSpeed is > 0 and < 0.95 ? session.SlowBlocks + 1 : 0;
            channel.InputStarved = session.SlowBlocks >= 5;
            SampleResources(session, process);
            // Marks that this run produced progress, which restarts RunAsync's failure count.
            session.ReachedRunning = true;
            SetStatus(channel, ChannelStatus.Running, channel.InputStarved
                ? $"Running · slow media timeline: the source delivers {channel.EncodingSpeed:N2}× real time"
                : session.SourceFailure ?? $"Running · {channel.Fps:N1} fps · {channel.EncodingSpeed:N2}×");
            block.Clear();
        }
    }

    private async Task ReadErrorsAsync(Session session, Process process)
    {
        var channel = session.Channel;
        while (await process.StandardError.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Locked so concurrent trimming keeps only the five newest lines.
            lock (session.LastErrors)
            {
                session.LastErrors.Enqueue(line.Trim());
                while (session.LastErrors.Count > 5) session.LastErrors.TryDequeue(out _);
            }
            bool Has(string text) => line.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
            // Only the first matching category counts for each line; the source failure also
            // replaces the status message.
            if (SourceInputException.FromFfmpegLine(line) is { } sourceFailure)
            {
                channel.SourceFailureCount++;
                session.SourceFailure = sourceFailure.Message;
                SetStatus(channel, channel.Status, sourceFailure.Message);
            }
            else if (Has("error while decoding") || Has("concealing")) channel.DecoderErrorCount++;
            else if (Has("continuity check failed") || Has("Packet corrupt") || Has("PES packet size mismatch")) channel.TransportWarningCount++;
            else if (SkippedSegments.Match(line) is { Success: true } skipped) channel.HlsSkippedSegments += long.Parse(skipped.Groups[1].Value, CultureInfo.InvariantCulture);
            else if (Has("dts < pcr, TS is invalid")) RecoverMuxrate(session, process);
        }
    }

    private void RecoverMuxrate(Session session, Process process)
    {
        var channel = session.Channel;
        // The rate FFmpeg is using: the override from an earlier recovery, else the calculated
        // muxrate.
        var applied = session.MuxrateOverride ?? FfmpegCommandBuilder.CalculateOutputMuxrateKbps(channel);
        // At most one restart per run: once RestartRequested is set, later "dts < pcr" lines are
        // ignored until RunAsync clears it; with no safer rate nothing changes.
        if (session.RestartRequested || !session.MuxrateRecovery.TryIncrease(channel, applied, out var saferRate)) return;
        session.MuxrateOverride = saferRate;
        session.RestartRequested = true;
        log.Warning($"Channel '{channel.Name}': the TS muxrate {applied} kbps is too low for the stream (dts < pcr); restarting FFmpeg at {saferRate} kbps.");
        // Killing FFmpeg ends the run; RunAsync sees RestartRequested and starts again at once
        // with the new override.
        EndProcessTree(process);
    }

    private void SampleResources(Session session, Process process)
    {
        try
        {
            // CPU use since the last sample, as a share of all cores: 400 ms of CPU over 1000 ms
            // on 4 cores is 10%. An exited process throws InvalidOperationException, which is
            // ignored.
            var cpu = process.TotalProcessorTime;
            var wall = session.CpuClock.Elapsed.TotalMilliseconds;
            if (wall > 0) session.Channel.CpuUsage = Math.Clamp((cpu - session.CpuTime).TotalMilliseconds / wall / Environment.ProcessorCount * 100, 0, 100);
            session.CpuTime = cpu;
            session.CpuClock.Restart();
            if (session.Channel.UsesGpu) session.Channel.GpuUsage = _gpuSampler.GetUsage(process.Id);
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Strips the suffix before parsing with the invariant culture: "1234.5kbits/s" gives 1234.5,
    /// while "N/A" or a missing key gives null.
    /// </summary>
    private static double? Number(Dictionary<string, string> block, string key, string suffix = "") =>
        block.TryGetValue(key, out var text) && double.TryParse(suffix.Length > 0 && text.EndsWith(suffix) ? text.Substring(0, text.Length - suffix.Length) : text,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static void EndProcessTree(Process process)
    {
        // Kills the whole tree so child processes end too; a process that exits or is otherwise
        // out of reach at that moment is ignored.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or AggregateException) { }
    }

    private void Fail(TranscodeChannel channel, string message)
    {
        log.Warning($"Channel '{channel.Name}' stopped with an error: {message}");
        SetStatus(channel, ChannelStatus.Error, message);
    }

    private void SetStopped(TranscodeChannel channel, string message)
    {
        // Clears the live figures so a stopped channel does not show the last run's rates.
        channel.Fps = 0; channel.CurrentBitrateKbps = 0; channel.EncodingSpeed = 0; channel.CpuUsage = 0; channel.GpuUsage = 0;
        SetStatus(channel, ChannelStatus.Stopped, message);
    }

    private void SetStatus(TranscodeChannel channel, ChannelStatus status, string message)
    {
        channel.Status = status;
        channel.StatusMessage = message;
        // Raised on whichever thread changed the status.
        ChannelUpdated?.Invoke(this, channel);
    }

    private static IReadOnlyDictionary<int, double> QueryGpuEngineUsage()
    {
        // Collects every GPU engine instance in one pass, keyed by the process id in its name.
        using var searcher = new ManagementObjectSearcher("SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine");
        var usage = new Dictionary<int, double>();
        foreach (ManagementBaseObject engine in searcher.Get())
        {
            var match = GpuEngineProcess.Match(engine["Name"]?.ToString() ?? "");
            if (!match.Success) continue;
            var processId = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            // Adds the engines of one process together, so 30 and 20 on two engines give 50.
            usage[processId] = usage.GetValueOrDefault(processId) + Convert.ToDouble(engine["UtilizationPercentage"], CultureInfo.InvariantCulture);
        }
        return usage;
    }

    /// <summary>
    /// Stop is created once per session and never reset, so a stopped session cannot run again; the
    /// per-run fields are reset at each FFmpeg start, while MuxrateOverride and MuxrateRecovery
    /// persist across runs.
    /// </summary>
    private sealed class Session(TranscodeChannel channel)
    {
        public TranscodeChannel Channel { get; } = channel;
        public CancellationTokenSource Stop { get; } = new();
        public Task Loop { get; set; } = Task.CompletedTask;
        public string Ffmpeg { get; set; } = "";
        public bool ReachedRunning { get; set; }
        public bool RestartRequested { get; set; }
        public bool Finished { get; set; }
        public int? MuxrateOverride { get; set; }
        public CbrMuxrateRecovery MuxrateRecovery { get; } = new();
        public string? SourceFailure { get; set; }
        public int SlowBlocks { get; set; }
        public ConcurrentQueue<string> LastErrors { get; } = new();
        public TimeSpan CpuTime { get; set; }
        public Stopwatch CpuClock { get; } = new();
    }
}
