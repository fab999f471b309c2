/*
 * Supplies, as C# extension members, the .NET 8 APIs that the services call, so the same code also
 * builds on .NET Framework 4.8. Those are double.IsFinite, a cancellable TcpListener accept, and
 * HttpRequestException's HttpRequestError and StatusCode properties. The last two are worked out
 * from the inner exception chain or, for the status, from the message text.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.RegularExpressions;

namespace IPVideoTranscoder.Services;

/// <summary>The kinds of HttpRequestException failure that the source probes tell apart.</summary>
internal enum HttpRequestError { Unknown, NameResolutionError, SecureConnectionError }

/// <summary>.NET 8 members that .NET Framework 4.8 lacks, doing the same work there.</summary>
internal static class Compat
{
    /// <summary>
    /// Matches a three-digit status from 100 to 599 followed by a space and an opening parenthesis,
    /// so "...: 404 (Not Found)." yields 404.
    /// </summary>
    private static readonly Regex StatusInMessage = new(@"\b([1-5]\d\d) \(", RegexOptions.CultureInvariant);

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(TcpListener listener)
    {
        /// <summary>Cancellation stops the listener, which ends the pending accept.</summary>
        public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken cancellationToken)
        {
            // An already-cancelled token throws here before the listener is touched, since
            // Register would otherwise call Stop at once.
            cancellationToken.ThrowIfCancellationRequested();
            using (cancellationToken.Register(listener.Stop))
            {
                // Stopping the listener makes the pending accept throw; the filter turns that into
                // cancellation only when the token fired, and other accept failures pass through
                // unchanged.
                try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }
    }

    extension(HttpRequestException exception)
    {
        public HttpRequestError HttpRequestError
        {
            get
            {
                // Walks the whole inner chain, so a SocketException nested several levels down is
                // still found; the first inner exception matching a case decides.
                for (var inner = exception.InnerException; inner is not null; inner = inner.InnerException)
                {
                    switch (inner)
                    {
                        case WebException { Status: WebExceptionStatus.NameResolutionFailure or WebExceptionStatus.ProxyNameResolutionFailure }:
                        case SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData }:
                            return HttpRequestError.NameResolutionError;
                        case WebException { Status: WebExceptionStatus.TrustFailure or WebExceptionStatus.SecureChannelFailure }:
                        case AuthenticationException:
                            return HttpRequestError.SecureConnectionError;
                    }
                }
                return HttpRequestError.Unknown;
            }
        }

        /// <summary>The HTTP status that EnsureSuccessStatusCode reported, or that a WebException response carried.</summary>
        public HttpStatusCode? StatusCode
        {
            get
            {
                // A WebException carrying an HTTP response takes precedence over parsing the
                // message.
                if (exception.InnerException is WebException { Response: HttpWebResponse response }) return response.StatusCode;
                var match = StatusInMessage.Match(exception.Message);
                // A message with no matching status gives null.
                return match.Success ? (HttpStatusCode)int.Parse(match.Groups[1].Value) : null;
            }
        }
    }
}
