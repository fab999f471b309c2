/*
 * Named value sets for stream input and output protocols, video and audio codecs, hardware
 * encoders, channel lifecycle, license status and preflight outcomes.
 */
namespace IPVideoTranscoder.Models;

public enum InputType
{
    Rtsp,
    Rtmp,
    Udp,
    Http,
    Hls,
    LocalFile,
    MpegTs,
    Webcam,
    ScreenCapture,
    Rist,
    Ndi,
    WebRtc,
    Srt,
}

public enum OutputType
{
    Rtmp,
    Rtsp,
    Udp,
    Srt,
    Hls,
    MpegTs,
    Mp4,
    Rist,
    Ndi,
    WebRtc,
}

public enum VideoCodec
{
    H264,
    H265,
    Av1,
    Mpeg2,
    PassThrough,
}

public enum AudioCodec
{
    Aac,
    Mp3,
    Opus,
    Mp2,
    PassThrough,
}

public enum HardwareAcceleration
{
    Auto,
    None,
    NvidiaNvenc,
    IntelQuickSync,
    AmdAmf,
    D3D11Va,
}

/// <summary>
/// Members take implicit values from zero, so Stopped is a default ChannelStatus, just as Auto,
/// Unregistered and Checking are the defaults of their enums; reordering shifts every stored
/// number.
/// </summary>
public enum ChannelStatus
{
    Stopped,
    Starting,
    Running,
    Reconnecting,
    Stopping,
    Error,
}

public enum LicenseState
{
    Unregistered,
    Trial,
    Licensed,
    TrialExpired,
}

public enum PreflightState
{
    Checking,
    Passed,
    Warning,
    Failed,
}
