/*
 * Converts a WebRTC viewer or WHEP URL into an RTSP URL on the same host and path at port 8554.
 * rtsp URLs pass through unchanged, and anything else throws ArgumentException.
 */
namespace IPVideoTranscoder.Utilities;

/// <summary>Maps a MediaMTX WebRTC page or WHEP URL to the gateway's RTSP address of the same path.</summary>
public static class WebRtcGatewayUrl
{
    public const int RtspPort = 8554;

    public static string ToRtsp(string webrtcUrl)
    {
        if (!Uri.TryCreate(webrtcUrl?.Trim(), UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
            throw new ArgumentException("Enter a MediaMTX WebRTC URL such as http://192.168.1.10:8889/channel.", nameof(webrtcUrl));
        if (uri.Scheme is "rtsp") return uri.AbsoluteUri;
        if (uri.Scheme is not ("http" or "https"))
            throw new ArgumentException($"'{webrtcUrl}' is not a MediaMTX WebRTC URL.", nameof(webrtcUrl));
        var path = uri.AbsolutePath.TrimEnd('/');
        if (path.EndsWith("/whep", StringComparison.OrdinalIgnoreCase)) path = path.Substring(0, path.Length - "/whep".Length);
        return new UriBuilder("rtsp", uri.Host, RtspPort, path).Uri.AbsoluteUri;
    }
}
