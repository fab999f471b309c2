/*
 * Exposes the current application settings synchronously, with loading and saving done
 * asynchronously.
 */
using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.Core;

public interface ISettingsService
{
    AppSettings Current { get; }

    Task LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
