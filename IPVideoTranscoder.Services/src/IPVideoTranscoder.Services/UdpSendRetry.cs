/*
 * Sends one UDP datagram through a caller-supplied send delegate. It retries only when the socket
 * reports would-block or no buffer space, and only until a time budget runs out, two seconds by
 * default. The result tells the caller whether any retry happened. A short send throws IOException
 * instead of retrying. The file also defines an exception that carries the local interface address
 * a socket failure relates to.
 */
using System.Net.Sockets;
using System.Diagnostics;

namespace IPVideoTranscoder.Services;

/// <summary>
/// Socket failure tied to a specific local interface address.
/// </summary>
internal sealed class UdpInterfaceUnavailableException : InvalidOperationException
{
    public UdpInterfaceUnavailableException(string localAddress, string message) : base(message) => LocalAddress = localAddress;

    public string LocalAddress { get; }
}


/// <summary>
/// Retries transient UDP send saturation (would-block or no buffer space) within a time budget.
/// </summary>
internal static class UdpSendRetry
{
    internal static readonly TimeSpan Budget = TimeSpan.FromSeconds(2);

    internal static async ValueTask<bool> SendAsync(
        ReadOnlyMemory<byte> packet,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask<int>> send,
        CancellationToken token,
        Action? onRetry = null,
        TimeSpan? budget = null)
    {
        var started = Stopwatch.GetTimestamp();
        var retried = false;
        var delayMs = 2;
        var limit = budget ?? Budget;

        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var sent = await send(packet, token).ConfigureAwait(false);
                if (sent != packet.Length)
                {
                    throw new IOException("Incomplete UDP datagram send.");
                }
                // True means at least one saturation retry happened before the datagram went out.
                return retried;
            }
            catch (SocketException exception) when (exception.SocketErrorCode is SocketError.WouldBlock or SocketError.NoBufferSpaceAvailable)
            {
                // Elapsed time also counts time spent inside send calls, so the budget covers the
                // whole operation, not just the waits.
                var remaining = limit - Stopwatch.GetElapsedTime(started);
                if (remaining <= TimeSpan.Zero)
                {
                    // With the budget spent, the original socket exception is rethrown so the
                    // caller still sees its error code.
                    throw;
                }
                retried = true;
                onRetry?.Invoke();
                // Waits double from 2 ms up to a 20 ms cap (2, 4, 8, 16, 20, 20 ms), and each one
                // is cut to the time left so the last wait never overshoots the budget.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(delayMs, remaining.TotalMilliseconds)), token).ConfigureAwait(false);
                delayMs = Math.Min(20, delayMs * 2);
            }
        }
    }
}
