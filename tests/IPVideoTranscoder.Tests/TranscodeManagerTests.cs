/*
 * Runs TranscodeManager end to end. InitializeAsync renders a six-second test clip with ffmpeg,
 * saves settings that point the manager at the stubs/ffmpeg script, and records each status raised
 * through ChannelUpdated. Each test builds a channel with Channel, starts it, and polls its
 * properties with WaitUntilAsync, because the manager reports progress asynchronously. Manager,
 * Channel and WaitUntilAsync are internal so that other test classes can build the same manager
 * and channels. DisposeAsync disposes the manager before deleting the test folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using IPVideoTranscoder.Core;
using IPVideoTranscoder.Logging;
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Services;
using IPVideoTranscoder.Utilities;

namespace IPVideoTranscoder.Tests;

/// <summary>Runs channels through the real FFmpeg (behind stubs/ffmpeg) on a clip the test makes with lavfi.</summary>
public sealed class TranscodeManagerTests : IAsyncLifetime
{
    private readonly string _folder = TestFolder.Create();
    /// <summary>
    /// Every status passed to ChannelUpdated, in arrival order, so tests can count transitions such
    /// as two Starting events for two runs.
    /// </summary>
    private readonly List<ChannelStatus> _updates = [];
    private SettingsService _settings = null!;
    private TranscodeManager _manager = null!;
    private string _clip = "";

    public async Task InitializeAsync()
    {
        _clip = Path.Combine(_folder, "clip.mp4");
        // Makes a 320x240, 25 fps test pattern with a 440 Hz tone, cut to 6 seconds, with a
        // keyframe every 25 frames. The duration check in the MP4 test relies on the 6 seconds.
        using (var make = Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -f lavfi -i testsrc=size=320x240:rate=25 " +
            $"-f lavfi -i sine=frequency=440:sample_rate=48000 -t 6 -pix_fmt yuv420p -c:v libx264 -preset ultrafast -g 25 -c:a aac \"{_clip}\"") { UseShellExecute = false })!)
            make.WaitForExit();
        _settings = new SettingsService(_folder);
        await _settings.SaveAsync(new AppSettings { FfmpegPath = Path.Combine(StartupServicesTests.RepositoryRoot(), "stubs", "ffmpeg") });
        _manager = Manager(_settings);
        // Both the handler and the assertions lock the list, so it is safe if the event is raised
        // off the test thread.
        _manager.ChannelUpdated += (_, channel) => { lock (_updates) _updates.Add(channel.Status); };
    }

    public async Task DisposeAsync()
    {
        await _manager.DisposeAsync();
        TestFolder.Delete(_folder);
    }

    internal static TranscodeManager Manager(ISettingsService settings, IAppLog? log = null)
    {
        log ??= new TestLog();
        // The hardware service gets a delegate that returns an empty collection, so no test
        // depends on the machine's devices.
        return new TranscodeManager(new FfmpegCommandBuilder(), new HardwareDetectionService(() => []), settings, new MediaMtxGatewayService(log), log);
    }

    internal static TranscodeChannel Channel(string source, OutputType output, string destination) => new()
    {
        Name = "Test " + output, InputType = InputType.LocalFile, SourceUrl = source, OutputType = output, DestinationUrl = destination,
        ReconnectDelaySeconds = 30,
        Video = new VideoOptions { Codec = VideoCodec.H264, Width = 320, Height = 240, Fps = 25, BitrateKbps = 800, Preset = "ultrafast" },
    };

    /// <summary>
    /// Checks the condition before each 100 ms delay, so a condition that is already true returns
    /// at once. It throws TimeoutException once more than `seconds` (default 30) have passed.
    /// </summary>
    internal static async Task WaitUntilAsync(Func<bool> condition, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("The condition was not met in time.");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task AFileRecordsToAWholeMp4AndFinishesAtItsEnd()
    {
        var output = Path.Combine(_folder, "recordings", "out.mp4");
        var channel = Channel(_clip, OutputType.Mp4, output);
        // The second run shows that a channel that finished can be started again and overwrite the
        // same output.
        for (var run = 1; run <= 2; run++)
        {
            await _manager.StartAsync(channel);
            await WaitUntilAsync(() => channel.Status == ChannelStatus.Stopped);
        }
        // Counters are still zero after two runs, so reaching the end of a file counts as neither
        // an error nor a recovery.
        Assert.Equal(("Finished: the source file was read to its end", 0, 0), (channel.StatusMessage, channel.ErrorCount, channel.RecoveryCount));
        Assert.True(channel.Uptime > TimeSpan.FromSeconds(5));
        lock (_updates)
            Assert.Equal((2, true, false), (_updates.Count(status => status == ChannelStatus.Starting), _updates.Contains(ChannelStatus.Running), _updates.Contains(ChannelStatus.Reconnecting)));
        using var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{output}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // ffprobe prints the duration in seconds. The 5.5–6.5 range brackets the 6-second clip, so
        // the whole file was recorded.
        Assert.InRange(double.Parse(probe.StandardOutput.ReadToEnd().Trim(), System.Globalization.CultureInfo.InvariantCulture), 5.5, 6.5);
    }

    [Fact]
    public async Task UdpOutputsReachALoopbackReceiverAndStopAllReportsEachChannel()
    {
        // Port 0 lets the OS pick a free loopback port. Nothing listens on the second channel's
        // port + 1.
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
        var first = Channel(_clip, OutputType.Udp, $"udp://127.0.0.1:{port}");
        var second = Channel(_clip, OutputType.Udp, $"udp://127.0.0.1:{port + 1}");
        await _manager.StartAsync(first);
        await _manager.StartAsync(second);
        // Starting first again while it runs must not add a channel: StopAllAsync below still
        // reports a total of 2.
        await _manager.StartAsync(first);
        var receive = receiver.ReceiveAsync();
        // WhenAny bounds the wait to 20 seconds. Assert.Same fails if the delay won instead of a
        // datagram arriving.
        Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(20_000)));
        var datagram = (await receive).Buffer;
        // 1316 bytes is seven 188-byte MPEG transport stream packets, and 0x47 is the transport
        // stream sync byte.
        Assert.Equal((1316, (byte)0x47), (datagram.Length, datagram[0]));

        var reports = new List<ShutdownProgress>();
        await _manager.StopAllAsync(new SyncProgress<ShutdownProgress>(reports.Add));
        Assert.Equal(new ShutdownProgress(0, 2, "Stopping 2 channel(s)…"), reports[0]);
        // The first report announces the total. The completion counts are sorted, so the test does
        // not depend on which channel stops first.
        Assert.Equal([1, 2], reports.Skip(1).Select(report => report.Completed).OrderBy(n => n));
        Assert.All([first, second], channel => Assert.Equal(ChannelStatus.Stopped, channel.Status));
    }

    [Fact]
    public async Task HlsOutputIsServedByTheEmbeddedServer()
    {
        await using var server = new HlsServer(new TestLog());
        await server.StartAsync();
        // A random eight-character suffix keeps this channel's folder under the shared HLS root
        // from clashing with other runs.
        var name = "test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var channel = Channel(_clip, OutputType.Hls, HlsOutputPaths.BuildPublicUrl("127.0.0.1", name));
        try
        {
            await _manager.StartAsync(channel);
            var playlist = Path.Combine(HlsOutputPaths.RootDirectory, name, "index.m3u8");
            // Waits until the playlist lists a segment, so the HTTP requests below have something
            // to fetch.
            await WaitUntilAsync(() => File.Exists(playlist) && File.ReadAllText(playlist).Contains(".ts"));
            using var http = new HttpClient();
            var text = await http.GetStringAsync(channel.DestinationUrl);
            var segment = text.Split('\n').First(line => line.Trim().EndsWith(".ts")).Trim();
            // The segment name in the playlist is relative, so it is resolved against the playlist
            // URL.
            var bytes = await http.GetByteArrayAsync(new Uri(new Uri(channel.DestinationUrl), segment));
            Assert.Equal(0x47, bytes[0]);
        }
        finally
        {
            await _manager.StopAsync(channel.Id);
            // The HLS root is not built from _folder, so TestFolder.Delete would not remove this
            // channel's folder.
            Directory.Delete(Path.Combine(HlsOutputPaths.RootDirectory, name), true);
        }
    }

    [Fact]
    public async Task ASourceThatCannotOpenIsRetriedThenFails()
    {
        var channel = Channel(Path.Combine(_folder, "missing.mp4"), OutputType.Mp4, Path.Combine(_folder, "never.mp4"));
        channel.ReconnectDelaySeconds = 1;
        channel.RetryForever = false;
        await _manager.StartAsync(channel);
        await WaitUntilAsync(() => channel.Status == ChannelStatus.Error);
        // RecoveryCount 3 and ErrorCount 4: the first failed open plus three reconnect attempts,
        // after which the manager gives up.
        Assert.Equal((3, 4), (channel.RecoveryCount, channel.ErrorCount));
        Assert.Contains("gave up after 3 reconnect attempts", channel.StatusMessage);
        Assert.Contains("missing.mp4", channel.StatusMessage);
        lock (_updates) Assert.Contains(ChannelStatus.Reconnecting, _updates);

        channel.AutoReconnect = false;
        await _manager.StartAsync(channel);
        // With AutoReconnect off, one more failure brings ErrorCount to 5 and RecoveryCount stays
        // at 3. Counters carry over between starts.
        await WaitUntilAsync(() => channel.Status == ChannelStatus.Error && channel.ErrorCount == 5);
        Assert.Equal(3, channel.RecoveryCount);
    }

    [Fact]
    public async Task StoppingWhileTheHlsPlaylistIsStillAwaitedEndsStopped()
    {
        var stalled = new TcpListener(IPAddress.Loopback, 0);
        stalled.Start();
        try
        {
            // The listener accepts the connection but never answers, so the HLS input stays
            // waiting for its playlist.
            var channel = Channel($"http://127.0.0.1:{((IPEndPoint)stalled.LocalEndpoint).Port}/live.m3u8", OutputType.Udp, "udp://127.0.0.1:9");
            channel.InputType = InputType.Hls;
            await _manager.StartAsync(channel);
            // Awaiting the accept makes sure the request is open before the stop.
            using var accepted = await stalled.AcceptTcpClientAsync();
            await _manager.StopAsync(channel.Id);
            Assert.Equal((ChannelStatus.Stopped, "Stopped"), (channel.Status, channel.StatusMessage));
        }
        finally { stalled.Stop(); }
    }

    [Fact]
    public async Task WithoutFfmpegTheChannelShowsTheLocatorsText()
    {
        await _settings.SaveAsync(new AppSettings { FfmpegPath = Path.Combine(_folder, "no-ffmpeg") });
        var channel = Channel(_clip, OutputType.Mp4, Path.Combine(_folder, "x.mp4"));
        using (new PathOverride(_folder))
        {
            await _manager.StartAsync(channel);
            // Asserted straight after StartAsync returns, so the missing executable is reported
            // during the start itself, with FfmpegLocator.Describe's text.
            Assert.Equal((ChannelStatus.Error, FfmpegLocator.Describe(_settings.Current.FfmpegPath)), (channel.Status, channel.StatusMessage));
        }
    }
}
