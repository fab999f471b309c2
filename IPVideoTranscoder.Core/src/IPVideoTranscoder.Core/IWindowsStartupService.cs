/*
 * Reads and sets whether the application is enabled at Windows startup.
 */
namespace IPVideoTranscoder.Core;

public interface IWindowsStartupService
{
    bool IsEnabled { get; }

    void SetEnabled(bool enabled);
}
