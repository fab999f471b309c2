/*
 * Lists the video and audio codecs each output transport accepts, and snaps a chosen codec into
 * that list. Pass-through is appended last, except for WebRTC or NDI outputs and webcam or
 * screen-capture inputs, where it is not offered.
 */
using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.Utilities;

/// <summary>The codecs each output transport can carry; pass-through where it can carry the source as it is.</summary>
public static class TransportCodecConstraints
{
    public static VideoCodec[] VideoFor(OutputType output, InputType input)
    {
        VideoCodec[] codecs = output switch
        {
            OutputType.Rtmp => [VideoCodec.H264, VideoCodec.H265],
            OutputType.Hls or OutputType.Mp4 or OutputType.WebRtc => [VideoCodec.H264, VideoCodec.H265, VideoCodec.Av1],
            _ => [VideoCodec.H264, VideoCodec.H265, VideoCodec.Mpeg2, VideoCodec.Av1]
        };
        // Example: RTMP output from an RTSP input gives H264, H265, PassThrough; the same output
        // from a webcam gives only H264 and H265.
        return CanPassThrough(output, input) ? [.. codecs, VideoCodec.PassThrough] : codecs;
    }

    public static AudioCodec[] AudioFor(OutputType output, InputType input)
    {
        AudioCodec[] codecs = output switch
        {
            OutputType.Rtmp => [AudioCodec.Aac, AudioCodec.Mp3],
            OutputType.Hls or OutputType.Mp4 => [AudioCodec.Aac, AudioCodec.Opus, AudioCodec.Mp3],
            OutputType.WebRtc => [AudioCodec.Opus],
            _ => [AudioCodec.Aac, AudioCodec.Mp2, AudioCodec.Mp3, AudioCodec.Opus]
        };
        return CanPassThrough(output, input) ? [.. codecs, AudioCodec.PassThrough] : codecs;
    }

    /// <summary>
    /// A disallowed value falls back to the first entry, which is never pass-through; for example,
    /// Mpeg2 for HLS becomes H264. An empty list keeps the value.
    /// </summary>
    public static T Coerce<T>(T value, IReadOnlyList<T> allowed) where T : struct =>
        allowed.Contains(value) || allowed.Count == 0 ? value : allowed[0];

    private static bool CanPassThrough(OutputType output, InputType input) =>
        output is not (OutputType.WebRtc or OutputType.Ndi) && input is not (InputType.Webcam or InputType.ScreenCapture);
}
