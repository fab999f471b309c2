/*
 * Integration tests that start channels through TranscodeManager and check what reaches a loopback
 * UDP socket, the FFmpeg arguments and the channel's diagnostic counters. Each test gets its own
 * folder, settings and manager, starting with the repository's stub ffmpeg. Real test media comes
 * from the ffmpeg on PATH, made through lavfi test sources. Some tests switch to a bash script
 * that logs its arguments and prints set output. They therefore need bash, chmod and ffmpeg on the
 * machine.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Services;

namespace IPVideoTranscoder.Tests;

/// <summary>HLS prefetch, app-paced CBR UDP, muxrate recovery and the stderr diagnostics of TranscodeManager.</summary>
public sealed class ChannelDeliveryTests : IAsyncLifetime
{
    private readonly string _folder = TestFolder.Create();
    private readonly TestLog _log = new();
    private SettingsService _settings = null!;
    private TranscodeManager _manager = null!;

    public async Task InitializeAsync()
    {
        _settings = new SettingsService(_folder);
        // The settings are saved before the manager is built. FakeFfmpegAsync later changes the
        // path on the same SettingsService while the manager exists.
        await UseFfmpegAsync(Path.Combine(StartupServicesTests.RepositoryRoot(), "stubs", "ffmpeg"));
        _manager = TranscodeManagerTests.Manager(_settings, _log);
    }

    public async Task DisposeAsync()
    {
        // The manager is disposed before the folder is deleted, so no running process still holds
        // files in it.
        await _manager.DisposeAsync();
        TestFolder.Delete(_folder);
    }

    private Task UseFfmpegAsync(string path) => _settings.SaveAsync(new AppSettings { FfmpegPath = path });

    private void Ffmpeg(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -y -f lavfi -i testsrc=size=320x240:rate=25 " +
            $"-f lavfi -i sine=sample_rate=48000 -pix_fmt yuv420p -c:v libx264 -preset ultrafast -g 25 -c:a aac {arguments}") { UseShellExecute = false, WorkingDirectory = _folder })!;
        // Waits without a timeout, so a hung ffmpeg stalls the test.
        process.WaitForExit();
    }

    /// <summary>A stand-in FFmpeg that records its arguments, writes the given stderr and progress, then waits to be ended.</summary>
    private async Task<string> FakeFfmpegAsync(string stderr, string progress = "")
    {
        var script = Path.Combine(_folder, "fake-ffmpeg");
        // Each launch appends one line of arguments to args.log, so its line count is the number
        // of runs. The stderr and progress texts are printf formats, so the \n passed in from C#
        // becomes a newline. The final sleep keeps the process alive, so the manager sees a
        // running FFmpeg and not an exit.
        File.WriteAllText(script, $"#!/bin/bash\necho \"$@\" >> '{_folder}/args.log'\nprintf '{stderr}' >&2\nsleep 1\nprintf '{progress}'\nsleep 60\n");
        Process.Start("chmod", $"+x \"{script}\"")!.WaitForExit();
        await UseFfmpegAsync(script);
        return Path.Combine(_folder, "args.log");
    }

    private static (UdpClient Receiver, int Port) Receiver()
    {
        var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Binding to port 0 lets the OS choose a free port, which is read back for the output URL.
        return (receiver, ((IPEndPoint)receiver.Client.LocalEndPoint).Port);
    }

    [Fact]
    public async Task AnHlsSourceRunsThroughThePrefetchBuffer()
    {
        // 30 seconds cut into 2-second segments gives files seg0.ts to seg14.ts, which is why
        // segment numbers wrap with n % 15.
        Ffmpeg("-t 30 -f hls -hls_time 2 -hls_list_size 0 -hls_segment_filename seg%d.ts source.m3u8");
        using var source = new HlsSourceServer { Playlist = HlsTests.LivePlaylist(0, 4), Segments = n => File.ReadAllBytes(Path.Combine(_folder, $"seg{n % 15}.ts")) };
        var clock = Stopwatch.StartNew();
        // Every 500 ms the playlist is rebuilt with a first sequence of elapsed seconds / 2 and
        // four entries, so the source behaves like a live stream that moves forward one segment
        // every 2 seconds.
        using var timer = new Timer(_ => source.Playlist = HlsTests.LivePlaylist((long)clock.Elapsed.TotalSeconds / 2, 4), null, 0, 500);
        var (receiver, port) = Receiver();
        using (receiver)
        {
            var channel = TranscodeManagerTests.Channel(source.Url + "live.m3u8", OutputType.Udp, $"udp://127.0.0.1:{port}");
            channel.InputType = InputType.Hls;
            await _manager.StartAsync(channel);
            var receive = receiver.ReceiveAsync();
            // Assert.Same checks that the receive finished before the 40-second delay did.
            Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(40_000)));
            await TranscodeManagerTests.WaitUntilAsync(() => channel.HlsLastDownloadMs > 0);
            Assert.True(channel.HlsPrefetchEnabled);
            // 0x47 is the MPEG-TS sync byte, so the first datagram starts on a TS packet boundary.
            Assert.Equal(0x47, (await receive).Buffer[0]);
        }
    }

    [Fact]
    public async Task AMasterPlaylistWithSeveralVariantsIsReadDirectly()
    {
        var args = await FakeFfmpegAsync("");
        using var source = new HlsSourceServer { Playlist = "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=1000\nlow.m3u8\n#EXT-X-STREAM-INF:BANDWIDTH=5000\nhigh.m3u8\n" };
        var channel = TranscodeManagerTests.Channel(source.Url + "master.m3u8", OutputType.Udp, "udp://127.0.0.1:9");
        await _manager.StartAsync(channel);
        await TranscodeManagerTests.WaitUntilAsync(() => File.Exists(args));
        Assert.False(channel.HlsPrefetchEnabled);
        // echo drops the quotes, so the Replace calls put them back around the input before
        // comparing.
        Assert.Contains($"-i \"{source.Url}master.m3u8\"", File.ReadAllText(args).Replace("-i ", "-i \"").Replace(".m3u8 ", ".m3u8\" "));
        Assert.Contains(_log.Lines, line => line.Contains("HLS prefetch not used (multiple variants"));
    }

    [Fact]
    public async Task PassThroughCbrIsPacedAsWholeDatagramsAtTheSetRate()
    {
        Ffmpeg("-t 10 source.ts");
        var (receiver, port) = Receiver();
        using (receiver)
        {
            var channel = TranscodeManagerTests.Channel(Path.Combine(_folder, "source.ts"), OutputType.Udp, $"udp://127.0.0.1:{port}");
            channel.Video.Codec = VideoCodec.PassThrough;
            channel.Video.PassThroughMuxrateKbps = 1500;
            await _manager.StartAsync(channel);
            var first = await receiver.ReceiveAsync();
            var clock = Stopwatch.StartNew();
            long bytes = 0;
            while (clock.Elapsed < TimeSpan.FromSeconds(3))
            {
                var datagram = await receiver.ReceiveAsync();
                // 1316 bytes is seven 188-byte TS packets, so each datagram must hold whole
                // packets.
                Assert.Equal(1316, datagram.Buffer.Length);
                bytes += datagram.Buffer.Length;
            }
            var kbps = bytes * 8 / clock.Elapsed.TotalSeconds / 1000;
            // At 1500 kbps, 3 seconds is about 562,500 bytes, or roughly 427 datagrams; a rate
            // within 30% either way passes.
            Assert.InRange(kbps, 1500 * 0.7, 1500 * 1.3);
            Assert.Equal((1316, (byte)0x47), (first.Buffer.Length, first.Buffer[0]));
            Assert.True(channel.UdpPacingWaitSeconds > 0);
        }
    }

    [Fact]
    public async Task ANicAddressNotOnThisPcStopsThePacedOutput()
    {
        var channel = TranscodeManagerTests.Channel(Path.Combine(_folder, "any.ts"), OutputType.Udp, "udp://203.0.113.77@127.0.0.1:9");
        channel.Video.Codec = VideoCodec.PassThrough;
        channel.Video.PassThroughMuxrateKbps = 1500;
        await _manager.StartAsync(channel);
        await TranscodeManagerTests.WaitUntilAsync(() => channel.Status == ChannelStatus.Error);
        Assert.StartsWith("The UDP output cannot use the local interface address 203.0.113.77", channel.StatusMessage);
    }

    [Fact]
    public async Task TheMuxrateWarningRestartsFfmpegAtTheSaferRate()
    {
        var args = await FakeFfmpegAsync("[mpegts @ 0x1] dts < pcr, TS is invalid\\n");
        var channel = TranscodeManagerTests.Channel("udp://@239.0.0.1:5000", OutputType.Udp, "udp://127.0.0.1:9");
        channel.InputType = InputType.Udp;
        channel.Video.BitrateKbps = 4000;
        await _manager.StartAsync(channel);
        // Three lines mean three launches: the first run and two restarts, each after the fake
        // prints the dts < pcr warning again.
        await TranscodeManagerTests.WaitUntilAsync(() => File.Exists(args) && File.ReadAllLines(args).Length >= 3);
        var runs = File.ReadAllLines(args);
        // The muxrate rises from 5175k to 7800k to 11700k, about 1.5 times per restart.
        Assert.Contains("-muxrate 5175k", runs[0]);
        Assert.Contains("-muxrate 7800k", runs[1]);
        Assert.Contains("-muxrate 11700k", runs[2]);
        // Restarts for the muxrate warning must not count as channel errors.
        Assert.Equal(0, channel.ErrorCount);
        Assert.Contains(_log.Lines, line => line.Contains("restarting FFmpeg at 7800 kbps"));
    }

    [Fact]
    public async Task StderrLinesFeedTheDiagnosticCounters()
    {
        // The lines give one TLS failure, two decoder errors, two transport warnings and one HLS
        // skip of 3 segments. The progress block, repeated six times at speed 0.61x, should lead
        // to the slow media timeline message.
        await FakeFfmpegAsync(string.Join("\\n", "[tls] certificate verify failed", "[h264 @ 0x1] error while decoding MB 3 4", "[h264 @ 0x1] concealing 20 DC errors",
            "[mpegts @ 0x2] Packet corrupt (stream = 0)", "[mpegts @ 0x2] continuity check failed for pid 256", "[hls @ 0x3] skipping 3 segments ahead, expired from playlists", ""),
            string.Concat(Enumerable.Repeat("fps=25\\nspeed=0.61x\\nprogress=continue\\n", 6)));
        var channel = TranscodeManagerTests.Channel("rtsp://camera/live", OutputType.Mp4, Path.Combine(_folder, "out.mp4"));
        channel.InputType = InputType.Rtsp;
        await _manager.StartAsync(channel);
        await TranscodeManagerTests.WaitUntilAsync(() => channel.StatusMessage.Contains("slow media timeline"));
        Assert.Equal((1, 2, 2), (channel.SourceFailureCount, channel.DecoderErrorCount, channel.TransportWarningCount));
        Assert.Equal((true, 3), (channel.InputStarved, channel.HlsSkippedSegments));
        Assert.True(channel.HasDeliveryWarning);
    }
}
