/*
 * Works out a higher mux rate for a UDP H.264 constant-bitrate channel that has no pass-through
 * mux rate. Each instance allows at most two raises, caps them at 200,000 kbps and keeps the last
 * raised rate.
 */
namespace IPVideoTranscoder.Services;

/// <summary>Keeps automatic CBR recoveries deterministic and bounded for one channel session.</summary>
internal sealed class CbrMuxrateRecovery
{
    public int MinimumRateKbps { get; private set; }

    public int Adjustments { get; private set; }

    public bool TryIncrease(
        IPVideoTranscoder.Models.TranscodeChannel channel,
        int appliedRate,
        out int saferRate)
    {
        saferRate = 0;
        if (!channel.Video.Enabled
            || channel.Video.Codec != IPVideoTranscoder.Models.VideoCodec.H264
            || !channel.Video.ConstantBitrate
            || channel.Video.PassThroughMuxrateKbps != 0
            || !FfmpegCommandBuilder.IsUdpOutput(channel)
            || appliedRate <= 0 || appliedRate >= 200_000 || Adjustments >= 2)
        {
            return false;
        }

        // Raises the rate by half and rounds up to the next 100 kbps, so 4,050 × 1.5 = 6,075
        // becomes 6,100.
        saferRate = Math.Min(
            200_000,
            (int)Math.Ceiling(appliedRate * 1.5 / 100.0) * 100);
        MinimumRateKbps = saferRate;
        Adjustments++;
        return true;
    }
}
