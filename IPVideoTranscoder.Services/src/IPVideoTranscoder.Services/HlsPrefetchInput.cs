/*
 * Turns a live HLS source into a local copy. It reads the media playlist, following a master
 * playlist only when it has exactly one variant, downloads MPEG-TS segments into a bounded
 * in-memory cache, and serves them with a regenerated playlist from a loopback HTTP listener at
 * InputUrl. CreateAsync builds the instance, whose constructor starts ServeAsync for the listener
 * and LoadAsync for refreshing, downloading and evicting, then waits until two contiguous segments
 * are cached. Cache, download, attempt and request state is shared between these tasks under
 * _gate. Segments served to clients move _lastRequested forward, which in turn sets what the
 * loader evicts and fetches next.
 */
using IPVideoTranscoder.Core;

using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IPVideoTranscoder.Services;

/// <summary>Bounded loopback HLS window that preserves its upstream discontinuity boundaries.</summary>
public sealed class HlsPrefetchInput : IAsyncDisposable
{
    /// <summary>
    /// Shared client for the public CreateAsync. Its own timeout is infinite because each playlist
    /// and segment request sets its own deadline (8 s and 20 s) with a linked token source.
    /// </summary>
    private static readonly HttpClient SharedHttp = new(new HttpClientHandler
    {
        MaxConnectionsPerServer = 64,
        UseCookies = false,
        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
    })
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>
    /// Per-response cap on a segment body. ReadBoundedAsync rejects larger bodies as unsupported
    /// rather than truncating them, and the scheduler reserves this much for each in-flight
    /// download.
    /// </summary>
    internal const int MaxSegmentBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Budget for cached bytes plus the reserve for in-flight downloads. With an empty cache, three
    /// downloads reserve 24 MiB, so the three-download limit is hit before this one.
    /// </summary>
    internal const int MaxCacheBytes = 32 * 1024 * 1024;
    private readonly HttpClient _http;
    /// <summary>
    /// Port 0 lets the OS pick a free loopback port, which the constructor reads back to build
    /// InputUrl.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop;
    /// <summary>
    /// Caps concurrent client handlers at eight. ServeAsync takes a slot before accepting, and
    /// ServeClientAsync returns it in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _clients = new(8);
    /// <summary>
    /// Client handler tasks still running, kept so DisposeAsync can await them before releasing the
    /// cache and the semaphore.
    /// </summary>
    private readonly HashSet<Task> _requests = [];
    /// <summary>
    /// Guards the cache, downloads, attempts, requests, byte count, _lastRequested and download
    /// statistics, which the loader, the request handlers and Snapshot all touch.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Downloaded segments keyed by media sequence. The sorted order is what Contiguous walks to
    /// find a gap-free run.
    /// </summary>
    private readonly SortedDictionary<long, CachedSegment> _cache = [];
    /// <summary>
    /// Downloads in flight by sequence. The scheduler starts one only when the sequence is in
    /// neither this nor _cache, and harvesting moves it from here into _cache.
    /// </summary>
    private readonly Dictionary<long, Task<CachedSegment>> _downloads = [];
    /// <summary>
    /// Failed download count per sequence. At 3 the loader stops retrying and Contiguous treats the
    /// sequence as a gap. Entries are removed on success or after the sequence leaves the upstream
    /// playlist.
    /// </summary>
    private readonly Dictionary<long, int> _attempts = [];
    private readonly Uri _mediaUri;
    /// <summary>
    /// Random per-instance path. Requests outside it get 404.
    /// </summary>
    private readonly string _prefix = "/" + Guid.NewGuid().ToString("N");
    private Task _loader = Task.CompletedTask;
    private Task _server = Task.CompletedTask;
    private int _cacheBytes;
    /// <summary>
    /// Highest segment sequence a client has fetched. It only moves forward, and it sets both the
    /// eviction point and the start of the download window.
    /// </summary>
    private long _lastRequested = -1;
    /// <summary>
    /// First sequence worth fetching, fixed at construction to the third-from-last segment of the
    /// first playlist.
    /// </summary>
    private long _firstWanted;
    private double _targetDuration;
    private double _lastDownloadMs;
    private double _lastDownloadMbps;
    /// <summary>
    /// Counts failure records dropped after their sequence fell off the upstream playlist.
    /// </summary>
    private long _expired;
    private long _downloadFailures;
    private string? _failure;
    /// <summary>
    /// Message of an HlsPrefetchUnsupportedException seen by the loader; CreateAsync turns it back
    /// into that exception.
    /// </summary>
    private string? _fallbackReason;
    private SourceInputException? _inputFailure;
    /// <summary>
    /// Zero until the first DisposeAsync call swaps it with Interlocked.
    /// </summary>
    private int _disposed;

    public string InputUrl { get; }
    /// <summary>
    /// The loader task writes these fields while CreateAsync polls them from another thread.
    /// </summary>
    public string? Failure => Volatile.Read(ref _failure);
    public string? FallbackReason => Volatile.Read(ref _fallbackReason);
    internal SourceInputException? InputFailure => Volatile.Read(ref _inputFailure);

    internal sealed record Playlist(double TargetDuration, List<Segment> Segments);
    /// <summary>
    /// DiscontinuitySequence counts the discontinuities before this segment, and Discontinuity
    /// marks a tag directly above it. ProgramDateTime keeps the whole tag line so it can be echoed
    /// unchanged.
    /// </summary>
    internal sealed record Segment(long Sequence, Uri Uri, double Duration, long DiscontinuitySequence, bool Discontinuity, string? ProgramDateTime);
    private sealed record CachedSegment(Segment Info, byte[] Data, double DownloadMs);

    /// <summary>
    /// Starts the listener and both background tasks before returning. Parse has already guaranteed
    /// at least two segments.
    /// </summary>
    private HlsPrefetchInput(Uri mediaUri, Playlist first, HttpClient http, CancellationToken token)
    {
        _http = http;
        _mediaUri = mediaUri;
        _stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Example: sequences 10 to 15 give index 3, so sequence 13. With only two segments the
        // index clamps to 0.
        _firstWanted = first.Segments[Math.Max(0, first.Segments.Count - 3)].Sequence;
        // One below the window, so the first download window and Snapshot both start at
        // _firstWanted.
        _lastRequested = _firstWanted - 1;
        _targetDuration = first.TargetDuration;
        _listener.Start(8);
        InputUrl = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}{_prefix}/index.m3u8";
        _server = ServeAsync();
        _loader = LoadAsync(first);
    }

    public static Task<HlsPrefetchInput> CreateAsync(string source, CancellationToken token = default)
        => CreateAsync(source, SharedHttp, token);

    internal static async Task<HlsPrefetchInput> CreateAsync(string source, HttpClient http, CancellationToken token = default)
    {
        (string text, Uri uri) = await ReadPlaylistAsync(HttpUri(source), http, token);
        // A master playlist is accepted only with a single variant and no alternate renditions or
        // session key. Anything else makes the caller fall back.
        string[] variants = text.Split('\n').Select(static line => line.Trim())
            .Where(static line => line.StartsWith("#EXT-X-STREAM-INF:")).ToArray();
        if (variants.Length > 0)
        {
            if (variants.Length != 1 || text.Contains("#EXT-X-MEDIA:", StringComparison.Ordinal)
                || text.Contains("#EXT-X-SESSION-KEY:", StringComparison.Ordinal))
                throw new HlsPrefetchUnsupportedException("multiple variants, separate renditions or session encryption");
            // The first non-comment line is the variant URI, resolved against the master's URI
            // after redirects.
            string target = text.Split('\n').Select(static line => line.Trim())
                .FirstOrDefault(static line => line.Length > 0 && !line.StartsWith('#'))
                ?? throw new HlsPrefetchUnsupportedException("master playlist has no media URI");
            (text, uri) = await ReadPlaylistAsync(HttpUri(new Uri(uri, target).AbsoluteUri), http, token);
        }
        Playlist first = Parse(text, uri);
        var prefetch = new HlsPrefetchInput(uri, first, http, token);
        try
        {
            // Polls every 100 ms for up to 35 s, checking the fallback reason, then the classified
            // input failure, then the generic failure.
            var timeout = Stopwatch.StartNew();
            while (timeout.Elapsed < TimeSpan.FromSeconds(35))
            {
                token.ThrowIfCancellationRequested();
                if (prefetch.FallbackReason is { } reason)
                    throw new HlsPrefetchUnsupportedException(reason);
                if (prefetch.InputFailure is { } inputFailure)
                    throw inputFailure;
                if (prefetch.Failure is not null)
                    throw new IOException(prefetch.Failure);
                // Two contiguous segments are the readiness bar. The lock is needed because
                // Contiguous reads the shared collections.
                lock (prefetch._gate)
                    if (prefetch.Contiguous().Count >= 2)
                        return prefetch;
                await Task.Delay(100, token);
            }
            throw new TimeoutException("HLS prebuffer did not fill within 35 seconds.");
        }
        catch
        {
            // Stops the background tasks and the listener before the error propagates.
            await prefetch.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Counts only ready segments past the last one served, with their total duration, alongside
    /// the running counters.
    /// </summary>
    public HlsPrefetchStats Snapshot()
    {
        lock (_gate)
        {
            var fresh = Contiguous()
                .Where(segment => segment.Info.Sequence > _lastRequested)
                .ToArray();
            return new(fresh.Length, fresh.Sum(segment => segment.Info.Duration),
                _cacheBytes, _lastDownloadMs, _lastDownloadMbps, _expired, _downloadFailures);
        }
    }

    /// <summary>
    /// Each pass runs every 100 ms until stop. It harvests finished downloads, refreshes the
    /// playlist when due, evicts and expires entries, then schedules downloads. An unhandled error
    /// ends the loop and is recorded in the failure fields.
    /// </summary>
    private async Task LoadAsync(Playlist current)
    {
        var stopped = _stop.Token;
        var lastPlaylist = Stopwatch.StartNew();
        var timeout = Stopwatch.StartNew();
        // First sequence of the latest playlist, kept so a refresh that goes backwards is caught.
        long expectedSequence = current.Segments[0].Sequence;
        try
        {
            while (!stopped.IsCancellationRequested)
            {
                KeyValuePair<long, Task<CachedSegment>>[] done;
                // Completed tasks are copied under the lock and awaited outside it, since a lock
                // cannot span an await.
                lock (_gate)
                    done = _downloads.Where(static pair => pair.Value.IsCompleted).ToArray();
                foreach (var pair in done)
                {
                    try
                    {
                        // Awaiting a completed task returns its segment or rethrows its error into
                        // the catches below.
                        CachedSegment segment = await pair.Value;
                        lock (_gate)
                        {
                            _downloads.Remove(pair.Key);
                            _attempts.Remove(pair.Key);
                            _cache.Add(pair.Key, segment);
                            _cacheBytes += segment.Data.Length;
                            _lastDownloadMs = segment.DownloadMs;
                            // Megabits per second is bits divided by microseconds. Example:
                            // 2,000,000 bytes in 500 ms gives 16,000,000 / 500,000 = 32.
                            _lastDownloadMbps = segment.Data.Length * 8.0 / (segment.DownloadMs * 1000);
                        }
                    }
                    catch (HlsPrefetchUnsupportedException ex)
                    {
                        // Records the reason before rethrowing; the outer catch then fills
                        // _failure.
                        _fallbackReason = ex.Message;
                        throw;
                    }
                    catch (OperationCanceledException) when (stopped.IsCancellationRequested) { throw; }
                    catch (Exception exception) when (SourceInputException.FromException(exception) is { Kind: SourceInputFailureKind.Tls } inputFailure)
                    {
                        // A TLS failure on a segment ends the loader as a classified input failure
                        // instead of being retried.
                        throw inputFailure;
                    }
                    catch
                    {
                        // Other errors count against the sequence, and the scheduler retries it
                        // until three attempts have failed.
                        lock (_gate)
                        {
                            _downloads.Remove(pair.Key);
                            _downloadFailures++;
                            _attempts[pair.Key] = _attempts.GetValueOrDefault(pair.Key) + 1;
                        }
                    }
                }

                // The interval is a third of the target duration clamped to 1–3 s. For example, a
                // target of 6 gives 2 s and a target of 10 gives 3 s.
                if (lastPlaylist.Elapsed.TotalSeconds >= Math.Clamp(_targetDuration / 3, 1, 3))
                {
                    try
                    {
                        // The configured media URI is always refetched, but it is parsed against
                        // the URI reached after redirects.
                        var (refreshed, refreshUri) = await ReadPlaylistAsync(_mediaUri, _http, stopped);
                        Playlist next = Parse(refreshed, refreshUri);
                        // A first sequence lower than the last seen one means the upstream
                        // numbering restarted. This is reported as a Timeline failure, which ends
                        // the loader.
                        if (next.Segments[0].Sequence < expectedSequence)
                            throw new SourceInputException(SourceInputFailureKind.Timeline,
                                "HLS media sequence reset; re-probing the source.");
                        expectedSequence = next.Segments[0].Sequence;
                        current = next;
                        _targetDuration = next.TargetDuration;
                        // Measures the time since the last successful refresh.
                        timeout.Restart();
                    }
                    catch (HlsPrefetchUnsupportedException ex)
                    {
                        _fallbackReason = ex.Message;
                        throw;
                    }
                    catch (OperationCanceledException) when (stopped.IsCancellationRequested) { throw; }
                    catch (SourceInputException) { throw; }
                    catch
                    {
                        // Other refresh errors are counted and the previous playlist is kept,
                        // until 30 s pass without a successful refresh.
                        lock (_gate) _downloadFailures++;
                        if (timeout.Elapsed > TimeSpan.FromSeconds(30))
                            throw new IOException("HLS playlist unavailable for 30 seconds.");
                    }
                    // Restarted after failures too, so a failing refresh is retried at the normal
                    // interval.
                    lastPlaylist.Restart();
                }

                lock (_gate)
                {
                    // Keeps the last served segment and the two before it. For example, with
                    // _lastRequested at 100, keys below 98 are freed.
                    foreach (long key in _cache.Keys.Where(key => key < _lastRequested - 2).ToArray())
                    {
                        _cacheBytes -= _cache[key].Data.Length;
                        _cache.Remove(key);
                    }
                    // Failure records for sequences that have left the playlist can never be
                    // retried, so they are dropped and counted.
                    foreach (long key in _attempts.Keys
                        .Where(key => key < current.Segments[0].Sequence && !_downloads.ContainsKey(key)).ToArray())
                    {
                        _attempts.Remove(key);
                        _expired++;
                    }
                    // Matches the eviction point, so evicted segments are not fetched again.
                    long firstNeeded = Math.Max(_firstWanted, _lastRequested - 2);
                    foreach (Segment segment in current.Segments.Where(segment => segment.Sequence >= firstNeeded))
                    {
                        if (!_cache.ContainsKey(segment.Sequence) && !_downloads.ContainsKey(segment.Sequence)
                            && _attempts.GetValueOrDefault(segment.Sequence) < 3)
                        {
                            // Scheduling stops once three downloads run, eight segments are cached
                            // or in flight, or the byte reserve would pass the budget. For
                            // example, 20 MiB cached with one download running gives 20 + 16 = 36
                            // > 32.
                            if (_downloads.Count >= 3 || _cache.Count + _downloads.Count >= 8
                                || _cacheBytes + (_downloads.Count + 1) * MaxSegmentBytes > MaxCacheBytes) break;
                            // Registered under the lock, so no later pass sees the sequence as
                            // missing.
                            _downloads.Add(segment.Sequence, DownloadAsync(segment, stopped));
                        }
                    }
                }
                await Task.Delay(100, stopped);
            }
        }
        catch (OperationCanceledException) when (stopped.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // _failure takes the classified message, else the recorded fallback reason, else a
            // generic message naming the exception type.
            _inputFailure = SourceInputException.FromException(exception);
            _failure = _inputFailure?.Message
                ?? _fallbackReason ?? $"HLS prebuffer unavailable ({exception.GetType().Name}); source needs recovery.";
        }
        finally
        {
            Task[] pending;
            // Waits for downloads still running so none outlives the loader; their results and
            // errors are discarded.
            lock (_gate) pending = [.. _downloads.Values];
            try { await Task.WhenAll(pending); } catch { }
        }
    }

    /// <summary>
    /// Each segment gets 20 s, and the download is cancelled early when the instance stops.
    /// </summary>
    private async Task<CachedSegment> DownloadAsync(Segment segment, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        var watch = Stopwatch.StartNew();
        using var response = await _http.GetAsync(segment.Uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        byte[] bytes = await ReadBoundedAsync(response.Content, MaxSegmentBytes, timeout.Token);
        // Only whole 188-byte MPEG-TS packets, each starting with sync byte 0x47, are accepted; a
        // 376-byte body needs 0x47 at bytes 0 and 188. Failing this causes a fallback, not a
        // retry.
        if (bytes.Length == 0 || bytes.Length % 188 != 0 || Enumerable.Range(0, bytes.Length / 188).Any(index => bytes[index * 188] != 0x47))
            throw new HlsPrefetchUnsupportedException("media is not whole MPEG-TS packets");
        // The elapsed time is floored at 0.001 ms so the Mbps division never divides by zero.
        return new(segment, bytes, Math.Max(0.001, watch.Elapsed.TotalMilliseconds));
    }

    /// <summary>
    /// Must be called under _gate. Returns the gap-free run of cached segments that the playlist
    /// and Snapshot expose.
    /// </summary>
    private List<CachedSegment> Contiguous()
    {
        var result = new List<CachedSegment>();
        // While a download between the last served sequence and the first cached key is still
        // running, nothing is exposed, so the run does not start past that segment.
        if (_cache.Count > 0 && _downloads.Keys.Any(sequence => sequence > _lastRequested && sequence < _cache.First().Key))
            return result;
        foreach (CachedSegment segment in _cache.Values)
        {
            // Example: with cache 5, 6, 8, 9 and 7 downloading or failed once or twice, this
            // returns 5, 6. If 7 failed three times or was never fetched, it returns 8, 9.
            if (result.Count > 0 && segment.Info.Sequence != result[^1].Info.Sequence + 1)
            {
                long missing = result[^1].Info.Sequence + 1;
                if (_downloads.ContainsKey(missing)) break;
                int attempts = _attempts.GetValueOrDefault(missing);
                if (attempts is > 0 and < 3) break;

                // A missing sequence that is neither downloading nor being retried
                // is a gap in the window; restart the contiguous run after it.
                result.Clear();
            }
            result.Add(segment);
        }
        return result;
    }

    internal string RenderPlaylist()
    {
        lock (_gate)
        {
            List<CachedSegment> segments = Contiguous();
            // With no ready segments, a header-only playlist with no segment entries is returned.
            if (segments.Count == 0) return "#EXTM3U\n#EXT-X-TARGETDURATION:6\n";
            Segment first = segments[0].Info;
            // No EXT-X-ENDLIST is written, so the output stays live. The media and discontinuity
            // sequences come from the first exposed segment, keeping numbering aligned with
            // upstream.
            var text = new StringBuilder($"#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:{Math.Ceiling(_targetDuration).ToString(CultureInfo.InvariantCulture)}\n#EXT-X-MEDIA-SEQUENCE:{first.Sequence}\n#EXT-X-DISCONTINUITY-SEQUENCE:{first.DiscontinuitySequence}\n");
            foreach (CachedSegment cached in segments)
            {
                // Tags are re-emitted per segment so upstream discontinuity boundaries survive.
                if (cached.Info.Discontinuity) text.AppendLine("#EXT-X-DISCONTINUITY");
                if (cached.Info.ProgramDateTime is { } pdt) text.AppendLine(pdt);
                // The relative "<sequence>.ts" URI resolves under the prefix path that
                // ServeClientAsync parses.
                text.Append("#EXTINF:").Append(cached.Info.Duration.ToString("0.######", CultureInfo.InvariantCulture)).Append(",\n")
                    .Append(cached.Info.Sequence).Append(".ts\n");
            }
            return text.ToString();
        }
    }

    private async Task ServeAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // Takes a handler slot before accepting, returning it here if accept fails;
                // otherwise the handler returns it.
                await _clients.WaitAsync(_stop.Token);
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
                catch { _clients.Release(); throw; }
                Task request = ServeClientAsync(client);
                // Added before the continuation is attached, so a handler that has already
                // finished is still removed.
                lock (_gate) _requests.Add(request);
                // Drop finished requests from the tracked set.
                request.ContinueWith(done =>
                {
                    lock (_gate) _requests.Remove(done);
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (SocketException) when (_stop.IsCancellationRequested) { }
    }

    private async Task ServeClientAsync(TcpClient client)
    {
        using (client)
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
        {
            // The whole request and response must finish within 15 s, and each connection carries
            // one request.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            // Timeouts and I/O or socket errors end the connection without a response, and the
            // finally block frees the slot in every case.
            try
            {
                using NetworkStream stream = client.GetStream();
                var header = new byte[8192];
                int read = 0;
                // Reads until the blank line ending the headers or until the 8 KiB buffer fills. A
                // client that closes first gets no reply.
                while (read < header.Length)
                {
                    int count = await stream.ReadAsync(header.AsMemory(read), timeout.Token);
                    if (count == 0) return;
                    read += count;
                    // Rescans from the start, so a terminator split across reads is still found.
                    if (Encoding.ASCII.GetString(header, 0, read).Contains("\r\n\r\n", StringComparison.Ordinal)) break;
                }
                // Only the request line matters: method, target and version separated by single
                // spaces. Anything but GET leaves the target empty and yields 404.
                string[] line = Encoding.ASCII.GetString(header, 0, read).Split('\r')[0].Split(' ');
                string target = line.Length == 3 && line[0] == "GET" ? line[1] : "";
                byte[] data = [];
                string contentType = "video/mp2t";
                // A segment path is prefix + "/<sequence>.ts". The prefix is 33 characters, so for
                // a 40-character target the slice starts at 34 with length 40 − 33 − 4 = 3.
                if (target == _prefix + "/index.m3u8")
                {
                    data = Encoding.UTF8.GetBytes(RenderPlaylist());
                    contentType = "application/vnd.apple.mpegurl";
                }
                else if (target.StartsWith(_prefix + "/", StringComparison.Ordinal)
                    && target.EndsWith(".ts", StringComparison.Ordinal)
                    && long.TryParse(target.AsSpan(_prefix.Length + 1, target.Length - _prefix.Length - 4), out long sequence))
                {
                    lock (_gate)
                        if (_cache.TryGetValue(sequence, out CachedSegment? segment))
                        {
                            data = segment.Data;
                            // Serving is what advances _lastRequested, which drives eviction and
                            // the download window. An evicted or not-yet-cached sequence just gets
                            // 404.
                            _lastRequested = Math.Max(_lastRequested, sequence);
                        }
                }
                // Cached segments and rendered playlists are never empty, so an empty body means
                // not found.
                string status = data.Length == 0 ? "404 Not Found" : "200 OK";
                byte[] headers = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {data.Length}\r\nContent-Type: {contentType}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(headers, timeout.Token);
                await stream.WriteAsync(data, timeout.Token);
            }
            catch when (timeout.IsCancellationRequested) { }
            catch (IOException) { }
            catch (SocketException) { }
            finally { _clients.Release(); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.Cancel();
        // Stopping the listener also ends a pending accept.
        _listener.Stop();
        try { await Task.WhenAll(_loader, _server); } catch { }
        Task[] requests;
        // Handlers using the cache and the semaphore must finish before those are cleared and
        // disposed.
        lock (_gate) requests = [.. _requests];
        try { await Task.WhenAll(requests); } catch { }

        // The bounded download tasks are drained, so release the cache only
        // under the same lock used by the request handlers.
        lock (_gate)
        {
            _cache.Clear();
            _cacheBytes = 0;
        }
        // Disposed only now because handlers release it in their finally blocks.
        _clients.Dispose();
        _stop.Dispose();
    }

    /// <summary>
    /// Has an 8 s deadline and a 1 MiB cap. Returns the text and the final request URI after
    /// redirects, which becomes the base for relative URIs.
    /// </summary>
    private static async Task<(string Text, Uri Uri)> ReadPlaylistAsync(Uri uri, HttpClient http, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
            using HttpResponseMessage response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            byte[] data = await ReadBoundedAsync(response.Content, 1024 * 1024, timeout.Token);
            return (Encoding.UTF8.GetString(data), response.RequestMessage?.RequestUri ?? uri);
        }
        catch (Exception exception) when (SourceInputException.FromException(exception) is { Kind: SourceInputFailureKind.Tls } inputFailure)
        {
            // TLS failures are rethrown as a classified SourceInputException; other errors
            // propagate unchanged.
            throw inputFailure;
        }
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, int limit, CancellationToken token)
    {
        // A declared length over the limit fails before reading. With no header, the comparison
        // with null is false and the streaming check applies.
        if (content.Headers.ContentLength > limit)
            throw new HlsPrefetchUnsupportedException("HLS response exceeds its size limit");
        using Stream stream = await content.ReadAsStreamAsync(token);
        using var data = new MemoryStream(limit);
        var block = new byte[16 * 1024];
        while (true)
        {
            int read = await stream.ReadAsync(block, token);
            if (read == 0) break;
            // Fails as soon as the running total would pass the limit, without truncating.
            if (data.Length + read > limit) throw new HlsPrefetchUnsupportedException("HLS response exceeds its size limit");
            data.Write(block, 0, read);
        }
        return data.ToArray();
    }

    private static Uri HttpUri(string value)
    {
        // Relative URIs and any scheme other than http or https are unsupported.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https"))
            throw new HlsPrefetchUnsupportedException("non-HTTP HLS resource");
        return uri;
    }

    internal static Playlist Parse(string text, Uri baseUri)
    {
        // Blank lines are dropped after trimming. The first line must be #EXTM3U, optionally
        // preceded by a byte order mark.
        string[] lines = text.Split('\n').Select(static line => line.Trim()).Where(static line => line.Length > 0).ToArray();
        if (lines.Length == 0 || lines[0].TrimStart('\uFEFF') != "#EXTM3U")
            throw new HlsPrefetchUnsupportedException("invalid HLS playlist");
        // These are prefix matches. "#EXT-X-MEDIA:" keeps its colon, so "#EXT-X-MEDIA-SEQUENCE:"
        // does not match it, while ENDLIST and PLAYLIST-TYPE rule out finished or VOD playlists.
        string[] unsupported =
        [
            "#EXT-X-KEY:", "#EXT-X-MAP:", "#EXT-X-BYTERANGE:", "#EXT-X-PART:", "#EXT-X-PRELOAD-HINT:",
            "#EXT-X-SKIP:", "#EXT-X-GAP", "#EXT-X-DATERANGE:", "#EXT-X-START:", "#EXT-X-I-FRAMES-ONLY",
            "#EXT-X-STREAM-INF:", "#EXT-X-MEDIA:", "#EXT-X-ENDLIST", "#EXT-X-DEFINE:", "#EXT-X-PLAYLIST-TYPE:",
            "#EXT-X-CONTENT-STEERING:", "#EXT-X-SERVER-CONTROL:",
        ];
        if (lines.Any(line => unsupported.Any(tag => line.StartsWith(tag, StringComparison.Ordinal))))
            throw new HlsPrefetchUnsupportedException("encrypted, mapped, byte-range, low-latency, VOD or complex HLS playlist");
        static long ParseSequence(string value)
        {
            // NumberStyles.None allows digits only, so signs and spaces fail.
            if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long result) || result < 0)
                throw new HlsPrefetchUnsupportedException("invalid HLS sequence number");
            return result;
        }
        static double ParseDuration(string value)
        {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
                throw new HlsPrefetchUnsupportedException("invalid HLS duration");
            return result;
        }
        long mediaSequence = 0;
        long discontinuitySequence = 0;
        double target = 0;
        double nextDuration = 0;
        bool nextDiscontinuity = false;
        string? nextProgramDateTime = null;
        var segments = new List<Segment>();
        foreach (string line in lines)
        {
            // Each slice offset is the tag's length, so only the value after the colon is parsed.
            // EXTINF drops any title after the comma.
            if (line.StartsWith("#EXT-X-MEDIA-SEQUENCE:")) mediaSequence = ParseSequence(line[22..]);
            else if (line.StartsWith("#EXT-X-DISCONTINUITY-SEQUENCE:")) discontinuitySequence = ParseSequence(line[30..]);
            else if (line.StartsWith("#EXT-X-TARGETDURATION:")) target = ParseDuration(line[22..]);
            else if (line.StartsWith("#EXTINF:")) nextDuration = ParseDuration(line[8..].Split(',')[0]);
            else if (line == "#EXT-X-DISCONTINUITY") nextDiscontinuity = true;
            else if (line.StartsWith("#EXT-X-PROGRAM-DATE-TIME:")) nextProgramDateTime = line;
            else if (!line.StartsWith('#'))
            {
                // A segment without EXTINF keeps 0 and fails. NaN passes the range pattern but
                // fails IsFinite.
                if (nextDuration is <= 0 or > 60 || !double.IsFinite(nextDuration))
                    throw new HlsPrefetchUnsupportedException("invalid HLS segment duration");
                segments.Add(new(mediaSequence, HttpUri(new Uri(baseUri, line).AbsoluteUri),
                    nextDuration, discontinuitySequence, nextDiscontinuity, nextProgramDateTime));
                // Sequences count up from EXT-X-MEDIA-SEQUENCE, one per URI line, and overflow
                // throws.
                mediaSequence = checked(mediaSequence + 1);
                // Example: DISCONTINUITY-SEQUENCE:4 with a tag before the second of three segments
                // gives 4, 4 (flagged), then 5.
                if (nextDiscontinuity) discontinuitySequence++;
                nextDuration = 0; nextDiscontinuity = false; nextProgramDateTime = null;
            }
        }
        // Windows of 2 to 256 segments and target durations up to 60 s are accepted.
        if (target is <= 0 or > 60 || !double.IsFinite(target) || segments.Count is < 2 or > 256)
            throw new HlsPrefetchUnsupportedException("unsupported HLS window or target duration");
        return new(target, segments);
    }
}

/// <summary>
/// Thrown for sources or responses outside what the prefetcher handles. CreateAsync surfaces it,
/// and the loader records its message as FallbackReason.
/// </summary>
public sealed class HlsPrefetchUnsupportedException(string message) : NotSupportedException(message);
