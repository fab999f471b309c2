/*
 * Checks the FFmpeg argument string built for one channel, with hardware capabilities passed
 * alongside. Each test covers one input and output pairing and matches fragments of the returned
 * string. A single builder instance serves every call. The last test rebuilds the same channel
 * after changing its fields, to walk through the pass-through muxrate rules.
 */
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Services;
using IPVideoTranscoder.Utilities;

namespace IPVideoTranscoder.Tests;

public class FfmpegCommandBuilderTests
{
    /// <summary>
    /// These capabilities report no GPU and recommend None, so encoder choice falls to software.
    /// The field is internal so other test classes can share it.
    /// </summary>
    internal static readonly HardwareCapabilities NoGpu = new(false, false, false, HardwareAcceleration.None, "CPU", []);
    private readonly FfmpegCommandBuilder _builder = new();

    [Fact]
    public void FileToUdpCbrBindsTheNicAndSetsMulticastTtl()
    {
        // The address before @ in the destination names the local interface. The builder moves it
        // into localaddr and drops it from the host of the output URL.
        var channel = new TranscodeChannel
        {
            InputType = InputType.LocalFile, SourceUrl = "/media/in.ts",
            OutputType = OutputType.Udp, DestinationUrl = "udp://10.0.0.5@239.1.1.1:1234",
        };
        var args = _builder.Build(channel, NoGpu);
        Assert.Contains("-readrate 1 -i \"/media/in.ts\"", args);
        Assert.Contains("-c:v libx264 -b:v 4000k", args);
        Assert.Contains("-muxrate 5175k", args);
        // The UDP URL carries pacing options tied to the muxrate (bitrate=5175000 for -muxrate
        // 5175k) plus ttl=16 for the multicast group.
        Assert.Contains("-f mpegts \"udp://239.1.1.1:1234?pkt_size=1316&buffer_size=4194304&bitrate=5175000&burst_bits=258750&fifo_size=28672&ttl=16&localaddr=10.0.0.5\"", args);
    }

    [Fact]
    public void HlsSourceToHlsOutputWritesThePublishedPlaylistLocally()
    {
        var channel = new TranscodeChannel
        {
            InputType = InputType.Http, SourceUrl = "https://cdn.example/live/index.m3u8",
            OutputType = OutputType.Hls, DestinationUrl = "http://192.0.2.1:8080/hls/news/index.m3u8",
        };
        var args = _builder.Build(channel, NoGpu);
        Assert.Contains("-http_persistent 0 -seg_max_retry 3 -live_start_index -1", args);
        Assert.Contains("-hls_time 4 -hls_list_size 6", args);
        // Although the destination is an HTTP URL, FFmpeg is told to write a local file under
        // HlsOutputPaths.RootDirectory, named from the path after /hls/, for the built-in HLS
        // server to publish.
        Assert.EndsWith($"-f hls \"{Path.Combine(HlsOutputPaths.RootDirectory, "news", "index.m3u8")}\"", args);
    }

    [Fact]
    public void RtspToRtmpFallsBackToSoftwareWhenTheRequestedGpuIsAbsent()
    {
        var channel = new TranscodeChannel
        {
            InputType = InputType.Rtsp, SourceUrl = "rtsp://camera/stream",
            OutputType = OutputType.Rtmp, DestinationUrl = "rtmp://server/live/key",
            Video = new VideoOptions { Codec = VideoCodec.H264, HardwareAcceleration = HardwareAcceleration.NvidiaNvenc },
        };
        var args = _builder.Build(channel, NoGpu);
        // NvidiaNvenc is requested but the capabilities lack it, so it resolves to None and the
        // software encoder is used. The same channel built with capabilities reporting that
        // encoder gets h264_nvenc.
        Assert.Equal(HardwareAcceleration.None, FfmpegCommandBuilder.ResolveEffectiveHardware(HardwareAcceleration.NvidiaNvenc, NoGpu));
        Assert.StartsWith("-hide_banner", args);
        Assert.Contains("-rtsp_transport tcp -timeout 10000000", args);
        Assert.Contains("-c:v libx264", args);
        Assert.Contains("-tune zerolatency", args);
        Assert.DoesNotContain("nvenc", args);
        Assert.EndsWith("-f flv \"rtmp://server/live/key\"", args);
        var nvidia = new HardwareCapabilities(true, false, false, HardwareAcceleration.NvidiaNvenc, "NVIDIA", []);
        Assert.Contains("-c:v h264_nvenc", _builder.Build(channel, nvidia));
    }

    [Fact]
    public void PassThroughTsCbrEnforcesItsRangeAndTheKnownSourceRate()
    {
        var channel = new TranscodeChannel
        {
            InputType = InputType.Udp, SourceUrl = "udp://@239.0.0.1:5000",
            OutputType = OutputType.Udp, DestinationUrl = "udp://127.0.0.1:6000",
            Video = new VideoOptions { Codec = VideoCodec.PassThrough, PassThroughMuxrateKbps = 6000 },
            Audio = new AudioOptions { Codec = AudioCodec.PassThrough },
        };
        var args = _builder.Build(channel, NoGpu);
        Assert.Contains("-c:v copy", args);
        Assert.Contains("-c:a copy", args);
        Assert.Contains("-muxrate 6000k", args);
        Assert.Contains("-flush_packets 1", args);

        // With a known source rate of 5800, a muxrate of 6000 is refused. A muxrate of 300 is
        // refused too. With 0, the muxrate is derived from the source and gives 7000.
        // BuildWithMuxrate rejects 400 with ArgumentOutOfRangeException.
        channel.InputBitrateKbps = 5800;
        Assert.Throws<InvalidOperationException>(() => _builder.Build(channel, NoGpu));
        channel.Video.PassThroughMuxrateKbps = 300;
        Assert.Throws<InvalidOperationException>(() => _builder.Build(channel, NoGpu));
        channel.Video.PassThroughMuxrateKbps = 0;
        Assert.Equal(7000, FfmpegCommandBuilder.CalculatePassThroughMuxrateKbps(channel));
        Assert.Throws<ArgumentOutOfRangeException>(() => _builder.BuildWithMuxrate(channel, NoGpu, null, 400));
    }
}
