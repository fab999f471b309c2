/*
 * Serves files under the HLS output root over plain HTTP, one request per connection. StartAsync
 * binds the first free port from 8080 to 8099, publishes it through HlsOutputPaths.BoundPort and
 * starts a background accept loop; if every port is taken, the server stays off. The accept loop
 * hands each connection to a pool-thread handler, bounded by a 64-slot semaphore and a 30-second
 * linked timeout. The handler answers only GET or HEAD under /hls/, maps the path inside the root,
 * writes one response and closes. DisposeAsync cancels the shared token, stops the listener and
 * awaits the loop.
 */
#nullable enable

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IPVideoTranscoder.Core;

namespace IPVideoTranscoder.Services;

/// <summary>
/// Minimal embedded HTTP/1.1 file server for the generated HLS package.
/// </summary>
public sealed class HlsServer : IAsyncDisposable
{
    /// <summary>
    /// Extra connections beyond 64 running handlers are closed at once rather than queued.
    /// </summary>
    private const int MaximumClients = 64;
    private const int PreferredPort = 8080;
    /// <summary>
    /// Ports 8080 through 8099 inclusive are tried in order, giving 20 candidates.
    /// </summary>
    private const int LastPort = 8099;

    private readonly IAppLog log;
    /// <summary>
    /// Set to 1 by Interlocked.Exchange in DisposeAsync, so only the first dispose call proceeds;
    /// StartAsync reads it with Volatile.Read.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Every client handler links to this token, so cancelling it in DisposeAsync ends the accept
    /// loop and all handlers.
    /// </summary>
    private readonly CancellationTokenSource cancellationSource;
    private TcpListener? listener;
    private Task? acceptLoop;
    private readonly SemaphoreSlim clients;

    public HlsServer(IAppLog log)
    {
        this.log = log;
        cancellationSource = new CancellationTokenSource();
        clients = new SemaphoreSlim(MaximumClients, MaximumClients);
    }

    public Task StartAsync()
    {
        // Calling again after a successful bind, or after disposal, does nothing.
        if (listener is not null || Volatile.Read(ref disposed) != 0) return Task.CompletedTask;
        Directory.CreateDirectory(IPVideoTranscoder.Utilities.HlsOutputPaths.RootDirectory);
        SocketException? lastError = null;
        for (var port = PreferredPort; port <= LastPort; port++)
        {
            TcpListener? candidate = null;
            try
            {
                candidate = new TcpListener(IPAddress.Any, port);
                candidate.Start();
                listener = candidate;
                IPVideoTranscoder.Utilities.HlsOutputPaths.BoundPort = port;
                acceptLoop = Task.Run(() => AcceptLoopAsync(cancellationSource.Token));
                // Example: with 8080 and 8081 busy, the loop binds 8082 and logs a warning naming
                // both ports.
                if (port == PreferredPort)
                    log.Information($"Embedded HLS server listening on port {port}.");
                else
                    log.Warning($"Port {PreferredPort} was in use; HLS server listening on {port}.");
                return Task.CompletedTask;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                // Only address-in-use errors move on to the next port; any other SocketException
                // propagates out of StartAsync.
                lastError = ex;
                try { candidate?.Stop(); } catch { /* candidate may never have started */ }
            }
        }

        // Reaching here means all 20 ports failed: listener stays null, BoundPort is untouched and
        // no accept loop runs.
        log.Warning($"Embedded HLS server is disabled — ports {PreferredPort}-{LastPort} are already in use ({lastError?.Message}).");
        return Task.CompletedTask;
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var client = await listener!.AcceptTcpClientAsync(cancellationToken);
                // Cap the handler count so the process cannot be driven out of threads.
                if (!clients.Wait(0))
                {
                    // When all 64 slots are taken, Wait(0) returns false without blocking and the
                    // client gets no response.
                    client.Dispose();
                    continue;
                }
                // Not awaited; the slot taken above is released in the finally block however the
                // handler ends.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        // The 30 seconds cover the whole request, including the file copy, and
                        // server shutdown cancels it too through the link.
                        timeout.CancelAfter(TimeSpan.FromSeconds(30));
                        await HandleClientAsync(client, timeout.Token);
                    }
                    catch (Exception ex) when (ex is OperationCanceledException
                        or IOException or ObjectDisposedException or SocketException)
                    {
                        // Client disconnected or server shutdown.
                    }
                    catch (Exception ex)
                    {
                        // Unexpected handler faults are logged.
                        log.Warning($"HLS client handler failed: {ex.Message}");
                    }
                    finally
                    {
                        client.Dispose();
                        clients.Release();
                    }
                }, CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Other accept errors are logged and the loop keeps accepting.
                log.Error(ex, "HLS server accept failed");
            }
        }
    }

    private static async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        // `using` so the socket is disposed no matter how the request ends.
        using var _client = client;
        client.NoDelay = true;
        using var stream = client.GetStream();

        using var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, leaveOpen: true);
        using var headersTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Headers must arrive within 5 seconds, a tighter limit nested inside the 30-second one.
        headersTimeout.CancelAfter(TimeSpan.FromSeconds(5));

        var requestLine = await ReadBoundedLineAsync(reader, headersTimeout.Token);
        if (string.IsNullOrWhiteSpace(requestLine)) return;

        var headerBytes = requestLine.Length;
        string? line;
        do
        {
            line = await ReadBoundedLineAsync(reader, headersTimeout.Token);
            // Each header line counts its length plus 2 for CRLF; example: a 100-character request
            // line plus 200 header lines of 80 characters gives 100 + 200 × 82 = 16,500, over the
            // limit. The loop stops at the blank line or end of stream.
            headerBytes += (line?.Length ?? 0) + 2;
            if (headerBytes > 16_384) throw new IOException("HLS request headers too large.");
        }
        while (!string.IsNullOrEmpty(line));

        var parts = requestLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || parts[0] is not ("GET" or "HEAD"))
        {
            await WriteStatusAsync(stream, 405, "Method Not Allowed", cancellationToken);
            return;
        }

        // The query is cut off before percent-decoding, so "/hls/a%20b.m3u8?x=1" becomes "/hls/a
        // b.m3u8".
        var target = Uri.UnescapeDataString(parts[1].Split('?', 2)[0]);
        if (!target.StartsWith("/hls/", StringComparison.OrdinalIgnoreCase))
        {
            await WriteStatusAsync(stream, 404, "Not Found", cancellationToken);
            return;
        }

        var relativePath = target["/hls/".Length..].Replace('/', Path.DirectorySeparatorChar);
        // The confinement check below uses this root.
        var root = Path.GetFullPath(IPVideoTranscoder.Utilities.HlsOutputPaths.RootDirectory) + Path.DirectorySeparatorChar;
        // GetFullPath collapses ".." segments, so "/hls/../x" resolves outside root and fails the
        // prefix test; the trailing separator on root keeps a sibling folder whose name starts the
        // same from matching.
        var filePath = Path.GetFullPath(Path.Combine(root, relativePath));
        if (!filePath.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(filePath))
        {
            await WriteStatusAsync(stream, 404, "Not Found", cancellationToken);
            return;
        }

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        var contentType = extension switch
        {
            ".m3u8" => "application/vnd.apple.mpegurl",
            ".ts" => "video/mp2t",
            ".m4s" => "video/iso.segment",
            ".mp4" => "video/mp4",
            _ => "application/octet-stream"
        };

        // Playlists are read whole so Content-Length equals the bytes sent even if the file
        // changes in between; other files use their on-disk length.
        byte[]? playlist = extension == ".m3u8"
            ? await File.ReadAllBytesAsync(filePath, cancellationToken)
            : null;
        var fileLength = playlist?.Length ?? new FileInfo(filePath).Length;
        // Advertise HTTP/1.1 with Content-Length + Connection: close to avoid advertising
        // HTTP keep-alive while unconditionally dropping the connection.
        var headers = $"HTTP/1.1 200 OK\r\nContent-Type: {contentType}\r\nContent-Length: {fileLength}\r\n" +
            "Cache-Control: no-cache, no-store\r\nAccess-Control-Allow-Origin: *\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(headers), cancellationToken);

        // HEAD gets the same headers, including Content-Length, but no body.
        if (parts[0] == "HEAD") return;
        if (playlist is not null)
        {
            await stream.WriteAsync(playlist, cancellationToken);
            return;
        }

        // Sharing Write and Delete lets another process keep writing or remove the file while it
        // is streamed.
        using var file = new FileStream(filePath, FileMode.Open,
            FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
            65_536, FileOptions.Asynchronous);
        await file.CopyToAsync(stream, cancellationToken);
    }

    /// <summary>
    /// Reads one character at a time and stops right at the newline; returns the line without a
    /// trailing CR, the partial text at end of stream, or null if nothing was read. Past 4096
    /// characters it throws IOException.
    /// </summary>
    public static async Task<string?> ReadBoundedLineAsync(
        TextReader reader, CancellationToken token)
    {
        var line = new StringBuilder();
        var buffer = new char[1];
        while (await reader.ReadAsync(buffer.AsMemory(), token) != 0)
        {
            if (buffer[0] == '\n') return line.ToString().TrimEnd('\r');
            if (line.Length >= 4096) throw new IOException("HLS request line too large.");
            line.Append(buffer[0]);
        }
        return line.Length == 0 ? null : line.ToString();
    }

    private static async Task WriteStatusAsync(Stream stream, int status, string description, CancellationToken cancellationToken)
    {
        // The body repeats the status, such as "404 Not Found", and its UTF-8 byte count goes into
        // Content-Length.
        byte[] body = Encoding.UTF8.GetBytes($"{status} {description}");
        string header = $"HTTP/1.1 {status} {description}\r\nContent-Type: text/plain; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header), cancellationToken);
        await stream.WriteAsync(body, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        try { cancellationSource.Cancel(); } catch (ObjectDisposedException) { }
        // Stopping the listener ends the pending accept so the loop can finish.
        try { listener?.Stop(); } catch { /* listener may never have successfully started */ }
        if (acceptLoop is not null)
        {
            // Only the accept loop is awaited; handlers already running may still be working when
            // this returns.
            try { await acceptLoop.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* expected during shutdown */ }
            catch (Exception ex) { log.Warning($"HLS server shutdown: {ex.Message}"); }
        }

        // The semaphore is not disposed; a worker may still release it.
        try { cancellationSource.Dispose(); } catch (ObjectDisposedException) { }
        // StartAsync still returns early afterwards, because disposed stays 1.
        listener = null; acceptLoop = null;
        log.Information("Stopped embedded HLS server.");
    }
}
