/*
 * Controls transcoding channels: start, stop by id, restart and stop all, with optional shutdown
 * progress; channel updates are published through an event and disposal is asynchronous.
 */
using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.Core;

public interface ITranscodeManager : IAsyncDisposable
{
    event EventHandler<TranscodeChannel>? ChannelUpdated;

    Task StartAsync(TranscodeChannel channel, CancellationToken cancellationToken = default);

    Task StopAsync(Guid channelId, CancellationToken cancellationToken = default);

    Task RestartAsync(TranscodeChannel channel, CancellationToken cancellationToken = default);

    Task StopAllAsync(IProgress<ShutdownProgress>? progress = null, CancellationToken cancellationToken = default);
}
