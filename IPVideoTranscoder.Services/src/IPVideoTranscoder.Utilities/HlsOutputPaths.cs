namespace IPVideoTranscoder.Utilities;

/// <summary>Where HLS outputs are written and the URL the embedded HLS server publishes them at.</summary>
public static class HlsOutputPaths
{
    private const int DefaultPort = 8080;

    public static string RootDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IPVideoTranscoderPro", "hls");

    /// <summary>The port HlsServer listens on; 0 until it has started.</summary>
    public static int BoundPort { get; set; }

    /// <summary>
    /// Until the server binds, URLs use 8080. A URL built before startup can therefore name a
    /// different port from the one finally bound.
    /// </summary>
    public static int HttpPort => BoundPort > 0 ? BoundPort : DefaultPort;

    public static string BuildPublicUrl(string host, string channelName) =>
        $"http://{host}:{HttpPort}/hls/{Slug(channelName)}/index.m3u8";

    /// <summary>The local playlist behind a published /hls/ URL, or the destination itself when it is a file path.</summary>
    public static string GetLocalPlaylistPath(string destination, string? root)
    {
        var value = destination.Trim();
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")
            || !uri.AbsolutePath.StartsWith("/hls/", StringComparison.OrdinalIgnoreCase))
            return value;
        // '.' and '..' segments are dropped. Each remaining segment becomes a directory or file
        // under the root, e.g. /hls/News%20One/ gives root/News One/index.m3u8.
        var parts = Uri.UnescapeDataString(uri.AbsolutePath.Substring("/hls/".Length))
            .Split(['/'], StringSplitOptions.RemoveEmptyEntries)
            .Where(part => part is not ("." or ".."))
            .ToList();
        // A path that ends in a directory gets index.m3u8 appended, e.g. /hls/news becomes
        // root/news/index.m3u8.
        if (parts.Count == 0 || !parts[^1].EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)) parts.Add("index.m3u8");
        return Path.Combine([root ?? RootDirectory, .. parts]);
    }

    /// <summary>
    /// Lowercases the name and maps every non-letter, non-digit to '-'. Leading and trailing dashes
    /// are trimmed but inner runs are kept, e.g. "My  Show!" becomes "my--show". A name with no
    /// letters or digits becomes "stream".
    /// </summary>
    private static string Slug(string value)
    {
        var slug = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(slug) ? "stream" : slug;
    }
}
