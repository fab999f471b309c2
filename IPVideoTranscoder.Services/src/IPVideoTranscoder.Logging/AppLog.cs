/*
 * Writes each log entry as one line to a file named after the entry's local date, then raises
 * EntryWritten with the entry. For errors, the file gets the full exception text while the entry
 * carries only the exception message. A lock serializes the appends, and IO failures while writing
 * the file are dropped.
 */
using IPVideoTranscoder.Core;
using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.Logging;

/// <summary>Appends one line per entry to a daily log file and announces each entry.</summary>
public sealed class AppLog : IAppLog
{
    private readonly string _directory;
    private readonly object _gate = new();

    public AppLog(string directory)
    {
        _directory = directory;
        Directory.CreateDirectory(directory);
    }

    public event EventHandler<LogEntry>? EntryWritten;

    public void Information(string message) => Write("Information", message, message);

    public void Warning(string message) => Write("Warning", message, message);

    public void Error(Exception exception, string message) => Write("Error", $"{message}: {exception.Message}", $"{message}: {exception}");

    private void Write(string level, string message, string fileText)
    {
        var entry = new LogEntry(DateTimeOffset.Now, level, message);
        // Newlines are replaced with " | ", so a multi-line exception text stays on one line of
        // the file.
        var line = $"{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {fileText.Replace(Environment.NewLine, " | ")}{Environment.NewLine}";
        lock (_gate)
        {
            try { File.AppendAllText(Path.Combine(_directory, $"app-{entry.Timestamp:yyyyMMdd}.log"), line); }
            catch (IOException) { }
        }
        // The event is raised after the lock is released, so handlers run on the writing thread
        // without blocking other writers.
        EntryWritten?.Invoke(this, entry);
    }
}
