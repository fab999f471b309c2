/*
 * Tests the built-in HLS HTTP server and the HLS prefetch input over real loopback sockets. The
 * server test writes a playlist under HlsOutputPaths.RootDirectory and sends raw HTTP/1.1 request
 * lines over TCP to check status codes, content type, escape from the root and method handling.
 * The prefetch tests use HlsSourceServer, an HttpListener origin on a free loopback port whose
 * playlist and segment bytes the test controls. They check that HlsPrefetchInput re-serves a
 * window of segments on its own loopback URL, and that it refuses a master playlist with several
 * variants. TestLog keeps log lines in memory for services that need an IAppLog.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using IPVideoTranscoder.Core;
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Services;
using IPVideoTranscoder.Utilities;

namespace IPVideoTranscoder.Tests;

public class HlsTests
{
    [Fact]
    public async Task HlsServerServesOnlyFilesBelowItsRoot()
    {
        await using var server = new HlsServer(new TestLog());
        await server.StartAsync();
        // The HLS root is shared rather than per-test, so a random folder name keeps runs apart,
        // and the finally block removes it.
        var folder = Path.Combine(HlsOutputPaths.RootDirectory, "test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            File.WriteAllText(Path.Combine(folder, "index.m3u8"), "#EXTM3U\n");
            var name = Path.GetFileName(folder);
            Assert.StartsWith("HTTP/1.1 200 OK", await RequestAsync($"GET /hls/{name}/index.m3u8 HTTP/1.1"));
            Assert.Contains("application/vnd.apple.mpegurl", await RequestAsync($"GET /hls/{name}/index.m3u8 HTTP/1.1"));
            // A path whose .. segment would climb out of the root gets 404, the same answer as any
            // path outside /hls/.
            Assert.StartsWith("HTTP/1.1 404", await RequestAsync("GET /hls/../settings.json HTTP/1.1"));
            Assert.StartsWith("HTTP/1.1 404", await RequestAsync("GET /other HTTP/1.1"));
            Assert.StartsWith("HTTP/1.1 405", await RequestAsync($"POST /hls/{name}/index.m3u8 HTTP/1.1"));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Sends one request line, a Host header and the blank line that ends the headers, then reads
    /// until the server closes the connection. The call therefore returns only if the server closes
    /// after each response.
    /// </summary>
    private static async Task<string> RequestAsync(string requestLine)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, HlsOutputPaths.HttpPort);
        var stream = client.GetStream();
        var request = Encoding.ASCII.GetBytes(requestLine + "\r\nHost: localhost\r\n\r\n");
        await stream.WriteAsync(request, 0, request.Length);
        using var reader = new StreamReader(stream, Encoding.ASCII);
        return await reader.ReadToEndAsync();
    }

    [Fact]
    public async Task PrefetchServesALoopbackWindowOfTheSourceSegments()
    {
        using var source = new HlsSourceServer();
        // The playlist has media sequence 5 and four segments, 5.ts to 8.ts.
        source.Playlist = LivePlaylist(5, 4);
        await using var prefetch = await HlsPrefetchInput.CreateAsync(source.Url + "live.m3u8");
        using var http = new HttpClient();
        var playlist = await http.GetStringAsync(prefetch.InputUrl);
        Assert.Contains("#EXT-X-MEDIA-SEQUENCE:", playlist);
        // The first .ts line of the prefetch playlist is resolved against its own URL. Its number
        // is the sequence, so the fetched bytes must equal what the origin generates for that
        // sequence.
        var first = playlist.Split('\n').First(line => line.EndsWith(".ts"));
        var segment = await http.GetByteArrayAsync(new Uri(new Uri(prefetch.InputUrl), first));
        Assert.Equal(HlsSourceServer.Segment(long.Parse(first.Replace(".ts", ""))), segment);
        Assert.True(prefetch.Snapshot().BufferedSegments >= 1);
    }

    [Fact]
    public async Task PrefetchRefusesAMasterPlaylistWithSeveralVariants()
    {
        using var source = new HlsSourceServer();
        source.Playlist = "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=1000\nlow.m3u8\n#EXT-X-STREAM-INF:BANDWIDTH=5000\nhigh.m3u8\n";
        await Assert.ThrowsAsync<HlsPrefetchUnsupportedException>(() => HlsPrefetchInput.CreateAsync(source.Url + "master.m3u8"));
    }

    /// <summary>
    /// Builds a live media playlist with target duration 2, listing count segments named by
    /// sequence number, each with a 2-second EXTINF. For example, (5, 4) lists 5.ts through 8.ts.
    /// </summary>
    internal static string LivePlaylist(long firstSequence, int count)
    {
        var text = new StringBuilder($"#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:2\n#EXT-X-MEDIA-SEQUENCE:{firstSequence}\n");
        for (var i = 0; i < count; i++) text.Append("#EXTINF:2.000,\n").Append(firstSequence + i).Append(".ts\n");
        return text.ToString();
    }
}

/// <summary>A loopback HLS origin: the playlist the test sets, and numbered MPEG-TS segments (synthetic unless the test hands its own).</summary>
internal sealed class HlsSourceServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public HlsSourceServer()
    {
        // Port 0 lets the operating system pick a free port. The probe is stopped so HttpListener
        // can bind that port under the URL prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }
    public string Playlist { get; set; } = "";
    /// <summary>
    /// Produces the bytes for a segment number. It defaults to Segment, and a test may assign its
    /// own.
    /// </summary>
    public Func<long, byte[]> Segments { get; set; } = Segment;

    /// <summary>
    /// Makes 20 packets of 188 bytes. Each starts with the MPEG-TS sync byte 0x47 and has the low
    /// byte of the sequence as its second byte, so different sequence numbers give different
    /// bodies.
    /// </summary>
    public static byte[] Segment(long sequence)
    {
        var data = new byte[188 * 20];
        for (var i = 0; i < data.Length; i += 188) { data[i] = 0x47; data[i + 1] = (byte)sequence; }
        return data;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and returning then ends the
            // serving loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var path = context.Request.Url!.AbsolutePath;
            // Any path ending in .m3u8 gets whatever Playlist holds at that moment. Any other file
            // name is parsed as a segment number.
            var body = path.EndsWith(".m3u8") ? Encoding.UTF8.GetBytes(Playlist) : Segments(long.Parse(Path.GetFileNameWithoutExtension(path)));
            context.Response.ContentLength64 = body.Length;
            // Errors from clients that hang up mid-response are ignored so the loop keeps serving.
            try { await context.Response.OutputStream.WriteAsync(body, 0, body.Length); context.Response.Close(); }
            catch (Exception) { }
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// Records each entry as "Level: message" under a lock on the list, since services may log from
/// several threads. It raises EntryWritten the way the real log does, and formats errors as the
/// message followed by the exception's Message.
/// </summary>
internal sealed class TestLog : IAppLog
{
    public List<string> Lines { get; } = [];
    public event EventHandler<LogEntry>? EntryWritten;
    public void Information(string message) => Write("Information", message);
    public void Warning(string message) => Write("Warning", message);
    public void Error(Exception exception, string message) => Write("Error", $"{message}: {exception.Message}");

    private void Write(string level, string message)
    {
        lock (Lines) Lines.Add($"{level}: {message}");
        EntryWritten?.Invoke(this, new LogEntry(DateTimeOffset.Now, level, message));
    }
}
