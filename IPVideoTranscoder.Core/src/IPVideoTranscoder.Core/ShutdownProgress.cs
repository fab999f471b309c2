/*
 * Immutable shutdown progress report giving a completed count, a total and a message.
 */
namespace IPVideoTranscoder.Core;

public readonly record struct ShutdownProgress(int Completed, int Total, string Message);
