/*
 * Declares channel persistence: a setup call, listing, insert-or-update, delete by id, and
 * file-based export, backup validation and restore.
 */
using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.Core;

public interface IChannelRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TranscodeChannel>> GetAllAsync(CancellationToken cancellationToken = default);

    Task UpsertAsync(TranscodeChannel channel, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    Task ExportAsync(string path, CancellationToken cancellationToken = default);

    Task<int> ValidateBackupAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// Restore hands back a channel list, while Export returns nothing and ValidateBackup returns
    /// only a number.
    /// </summary>
    Task<IReadOnlyList<TranscodeChannel>> RestoreAsync(string path, CancellationToken cancellationToken = default);
}
