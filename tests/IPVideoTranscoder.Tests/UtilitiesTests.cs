/*
 * Checks the static helpers that turn user-entered URLs and choices into working values. It covers
 * mapping HLS public URLs to local playlist paths, inferring the input type from a URL,
 * translating a WebRTC gateway URL to RTSP, and parsing UDP destinations with a network interface
 * address. It also covers restricting and coercing codecs by output and source, falling back
 * between hardware accelerations, matching local LAN addresses, and locating and describing the
 * ffmpeg executable. Every test calls the helpers directly, with no shared state.
 */
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Utilities;

namespace IPVideoTranscoder.Tests;

public class UtilitiesTests
{
    [Fact]
    public void HlsOutputPathsMapPublishedUrlsToTheLocalRoot()
    {
        // The display name " Sports HD! " is expected to become the path segment "sports-hd":
        // trimmed, lower-cased, the space turned into a hyphen and the "!" dropped.
        var url = HlsOutputPaths.BuildPublicUrl("192.0.2.7", " Sports HD! ");
        Assert.Equal($"http://192.0.2.7:{HlsOutputPaths.HttpPort}/hls/sports-hd/index.m3u8", url);
        Assert.Equal(Path.Combine("/data/hls", "sports-hd", "index.m3u8"), HlsOutputPaths.GetLocalPlaylistPath(url, "/data/hls"));
        // A URL that ends at the channel folder still maps to that folder's index.m3u8.
        Assert.Equal(Path.Combine("/data/hls", "a", "index.m3u8"), HlsOutputPaths.GetLocalPlaylistPath("http://h:8080/hls/a", "/data/hls"));
        // With no root, a plain path is only trimmed and returned.
        Assert.Equal("/videos/out.m3u8", HlsOutputPaths.GetLocalPlaylistPath(" /videos/out.m3u8 ", null));
    }

    [Theory]
    [InlineData(InputType.Http, "rtsp://cam/1", InputType.Rtsp)]
    [InlineData(InputType.Rtsp, "\"https://cdn/live/master.m3u8?token=1\"", InputType.Hls)]
    [InlineData(InputType.Rtsp, "https://cdn/live/stream", InputType.Http)]
    [InlineData(InputType.WebRtc, "http://gw:8889/cam", InputType.WebRtc)]
    [InlineData(InputType.Rtsp, "srt://host:9000", InputType.Srt)]
    [InlineData(InputType.Rtsp, "udp://@239.0.0.1:5000", InputType.Udp)]
    [InlineData(InputType.Rtsp, "/media/clip.mp4", InputType.LocalFile)]
    [InlineData(InputType.Webcam, "Integrated Camera", InputType.Webcam)]
    public void InputTypeResolverReadsTheUrlAndKeepsTheSelectionOtherwise(InputType selected, string url, InputType expected) =>
        Assert.Equal(expected, InputTypeResolver.Resolve(selected, url));

    [Fact]
    public void WebRtcGatewayUrlMapsToTheRtspPortOfTheSamePath()
    {
        // The gateway port 8889 becomes 8554, the scheme becomes rtsp, and the trailing /whep is
        // dropped, so the path stays the same. A URL that is already RTSP is returned unchanged.
        Assert.Equal("rtsp://10.1.1.2:8554/cam/main", WebRtcGatewayUrl.ToRtsp("https://10.1.1.2:8889/cam/main/whep"));
        Assert.Equal("rtsp://gw:8554/cam", WebRtcGatewayUrl.ToRtsp("rtsp://gw:8554/cam"));
        Assert.Throws<ArgumentException>(() => WebRtcGatewayUrl.ToRtsp("not a url"));
    }

    [Fact]
    public void UdpDestinationUrlReadsEveryNicForm()
    {
        // The interface address may come before "@" in the host part. The ttl value stays in the
        // query dictionary.
        Assert.True(UdpDestinationUrl.TryParse("udp://10.0.0.5@239.1.1.1:1234?ttl=4", out var address, out var nic, out var query));
        Assert.Equal(("udp://239.1.1.1:1234", "10.0.0.5", "4"), (address, nic, query["ttl"]));
        Assert.True(UdpDestinationUrl.TryParse("udp://239.1.1.1:1234?localaddr=10.0.0.6", out _, out nic, out query));
        Assert.Equal("10.0.0.6", nic);
        // localaddr is taken as the interface address and removed from the query.
        Assert.Empty(query);
        Assert.True(UdpDestinationUrl.TryParse("udp://@239.1.1.1:1234", out address, out nic, out _));
        // A leading "@" with nothing before it gives an empty interface address.
        Assert.Equal(("udp://239.1.1.1:1234", ""), (address, nic));
        Assert.False(UdpDestinationUrl.TryParse("udp://239.1.1.1", out _, out _, out _));
        Assert.False(UdpDestinationUrl.TryParse("rtp://239.1.1.1:1234", out _, out _, out _));
        Assert.True(UdpDestinationUrl.IsMulticastHost("239.255.0.1"));
        Assert.False(UdpDestinationUrl.IsMulticastHost("192.168.1.1"));
        // Query values are percent-encoded, so the space in "x y" becomes %20.
        Assert.Equal("udp://h:1?a=1&b=x%20y", UdpDestinationUrl.NormalizeForFfmpeg("udp://h:1", new Dictionary<string, string> { ["a"] = "1", ["b"] = "x y" }));
    }

    [Fact]
    public void TransportCodecConstraintsFollowTheOutputAndTheSource()
    {
        // Source-dependent: RTSP into RTMP allows passthrough, while a webcam source into UDP does
        // not.
        Assert.Equal([VideoCodec.H264, VideoCodec.H265, VideoCodec.PassThrough], TransportCodecConstraints.VideoFor(OutputType.Rtmp, InputType.Rtsp));
        Assert.DoesNotContain(VideoCodec.PassThrough, TransportCodecConstraints.VideoFor(OutputType.Udp, InputType.Webcam));
        Assert.Equal([AudioCodec.Opus], TransportCodecConstraints.AudioFor(OutputType.WebRtc, InputType.Rtsp));
        // When the requested codec is not allowed, Coerce picks the only allowed one. Mpeg2 is
        // allowed for SRT, so it is kept.
        Assert.Equal(AudioCodec.Opus, TransportCodecConstraints.Coerce(AudioCodec.Aac, TransportCodecConstraints.AudioFor(OutputType.WebRtc, InputType.Rtsp)));
        Assert.Equal(VideoCodec.Mpeg2, TransportCodecConstraints.Coerce(VideoCodec.Mpeg2, TransportCodecConstraints.VideoFor(OutputType.Srt, InputType.Rtsp)));
    }

    [Fact]
    public void HardwareAccelerationCoerceFallsBackToAutoThenTheFirst()
    {
        Assert.Equal(HardwareAcceleration.AmdAmf, HardwareAccelerationOptions.Coerce(HardwareAcceleration.AmdAmf, [HardwareAcceleration.Auto, HardwareAcceleration.AmdAmf]));
        // Falls back to Auto when it is offered, otherwise to the first option.
        Assert.Equal(HardwareAcceleration.Auto, HardwareAccelerationOptions.Coerce(HardwareAcceleration.NvidiaNvenc, [HardwareAcceleration.None, HardwareAcceleration.Auto]));
        Assert.Equal(HardwareAcceleration.None, HardwareAccelerationOptions.Coerce(HardwareAcceleration.NvidiaNvenc, [HardwareAcceleration.None]));
    }

    [Fact]
    public void LanAddressHelperMatchesActiveAddresses()
    {
        // The candidate is trimmed before it is compared with the active addresses.
        Assert.True(LanAddressHelper.IsActiveLocalAddress(" 10.0.0.5", ["192.168.1.2", "10.0.0.5"]));
        Assert.False(LanAddressHelper.IsActiveLocalAddress("10.0.0.9", ["10.0.0.5"]));
        Assert.DoesNotContain("127.0.0.1", LanAddressHelper.GetAllLanAddresses());
    }

    [Fact]
    public void FfmpegLocatorPrefersTheConfiguredFileAndSaysWhatItFound()
    {
        // GetTempFileName creates the file, so the configured path exists and is returned
        // unchanged.
        var file = Path.GetTempFileName();
        try
        {
            Assert.Equal(file, FfmpegLocator.Resolve(file));
            Assert.Contains(file, FfmpegLocator.Describe(file));
            // A random folder name makes sure this path does not exist. Resolve must then look
            // elsewhere, but Describe still names the configured path.
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ffmpeg");
            Assert.NotEqual(missing, FfmpegLocator.Resolve(missing));
            Assert.Contains(missing, FfmpegLocator.Describe(missing));
        }
        finally { File.Delete(file); }
    }
}
