/*
 * Declares a logging contract whose written entries can also be observed through an event.
 */
using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.Core;

public interface IAppLog
{
    event EventHandler<LogEntry>? EntryWritten;

    void Information(string message);

    void Warning(string message);

    void Error(Exception exception, string message);
}
