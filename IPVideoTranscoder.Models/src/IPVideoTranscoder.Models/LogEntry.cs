/*
 * Immutable record of one log message with its timestamp and level text.
 */
namespace IPVideoTranscoder.Models;

public sealed record LogEntry(DateTimeOffset Timestamp, string Level, string Message);
