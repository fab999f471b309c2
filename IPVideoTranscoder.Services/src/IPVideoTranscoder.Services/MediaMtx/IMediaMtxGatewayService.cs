namespace IPVideoTranscoder.Services;

/// <summary>
/// Controls the optional local gateway process.
/// </summary>
public interface IMediaMtxGatewayService : IAsyncDisposable
{
    Task<string> EnsureAvailableAsync(string webrtcUrl, CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}
