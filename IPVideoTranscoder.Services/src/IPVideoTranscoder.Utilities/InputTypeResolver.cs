/*
 * Picks an input type from the scheme or shape of a source URL and falls back to the user's
 * selection. Quotes are stripped first. Absolute network URLs are classified by scheme, and some
 * schemes keep a compatible selection. Rooted paths and file: URLs become a local file unless
 * MpegTs is selected.
 */
using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.Utilities;

/// <summary>Infers the source type from what the source URL says, keeping the selection where it says nothing.</summary>
public static class InputTypeResolver
{
    public static InputType Resolve(InputType selected, string sourceUrl)
    {
        var source = NormalizeSourceUrl(sourceUrl);
        if (source.Length == 0) return selected;
        if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && !uri.IsFile)
        {
            return uri.Scheme.ToLowerInvariant() switch
            {
                "rtsp" or "rtsps" => selected == InputType.WebRtc ? selected : InputType.Rtsp,
                "rtmp" or "rtmps" => InputType.Rtmp,
                "udp" => selected == InputType.MpegTs ? selected : InputType.Udp,
                "srt" => InputType.Srt,
                "rist" => InputType.Rist,
                "http" or "https" when uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) => InputType.Hls,
                "http" or "https" => selected is InputType.Hls or InputType.WebRtc ? selected : InputType.Http,
                _ => selected
            };
        }
        // Drive paths such as C:\clips\a.ts parse as file URIs and reach this point. Relative
        // names also arrive here, are not rooted, and keep the selection.
        var isFile = source.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            || (source.IndexOfAny(Path.GetInvalidPathChars()) < 0 && Path.IsPathRooted(source));
        return isFile && selected != InputType.MpegTs ? InputType.LocalFile : selected;
    }

    public static string NormalizeSourceUrl(string? sourceUrl)
    {
        var value = (sourceUrl ?? "").Trim();
        while (value.Length >= 2 && (value[0], value[^1]) is ('"', '"') or ('\'', '\''))
            value = value.Substring(1, value.Length - 2).Trim();
        return value;
    }
}
