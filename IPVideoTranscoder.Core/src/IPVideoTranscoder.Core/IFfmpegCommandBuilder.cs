/*
 * Builds one ffmpeg command string from a channel and detected hardware capabilities.
 */
using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.Core;

public interface IFfmpegCommandBuilder
{
    string Build(TranscodeChannel channel, HardwareCapabilities hardware, HardwareAcceleration? encoderOverride = null);
}
