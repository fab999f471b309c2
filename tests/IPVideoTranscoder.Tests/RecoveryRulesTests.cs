/*
 * Covers small recovery helpers used around transcoding. It tests UDP send retry on a full socket
 * buffer, CBR muxrate raising after failures, the single-batch channel start coordinator,
 * classification of source input errors, and background GPU usage sampling driven by a manual
 * clock. Each test drives its helper through delegates or a TimeProvider, so no real socket,
 * process or wait is needed.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Services;

namespace IPVideoTranscoder.Tests;

public class RecoveryRulesTests
{
    [Fact]
    public async Task UdpSendRetryRetriesSaturationThenSucceeds()
    {
        var attempts = 0; var retries = 0;
        // The delegate throws NoBufferSpaceAvailable on the first two attempts and succeeds on the
        // third. That gives three attempts and two retry callbacks, and true reports that a retry
        // happened.
        var retried = await UdpSendRetry.SendAsync(new byte[1316], (packet, _) =>
            ++attempts < 3 ? throw new SocketException((int)SocketError.NoBufferSpaceAvailable) : new ValueTask<int>(packet.Length),
            CancellationToken.None, () => retries++);
        Assert.True(retried);
        Assert.Equal((3, 2), (attempts, retries));
    }

    [Fact]
    public async Task UdpSendRetryRethrowsOnceTheBudgetIsSpent()
    {
        // WouldBlock never clears, so once the 30 ms budget runs out the socket error itself is
        // rethrown.
        var error = await Assert.ThrowsAsync<SocketException>(async () => await UdpSendRetry.SendAsync(new byte[188],
            (_, _) => throw new SocketException((int)SocketError.WouldBlock), CancellationToken.None, budget: TimeSpan.FromMilliseconds(30)));
        Assert.Equal(SocketError.WouldBlock, error.SocketErrorCode);
        // The delegate reports 100 of 188 bytes sent. A short send raises IOException instead of
        // being retried.
        await Assert.ThrowsAsync<IOException>(async () => await UdpSendRetry.SendAsync(new byte[188], (_, _) => new ValueTask<int>(100), CancellationToken.None));
    }

    [Fact]
    public void CbrMuxrateRecoveryRaisesH264UdpCbrTwiceAtMost()
    {
        var channel = new TranscodeChannel { OutputType = OutputType.Udp, DestinationUrl = "udp://239.1.1.1:1234" };
        var recovery = new CbrMuxrateRecovery();
        // Starting from 5175, the first raise gives 7800 and the second 11700. A third is refused,
        // so one recovery instance allows at most two raises.
        Assert.True(recovery.TryIncrease(channel, 5175, out var safer));
        Assert.Equal(7800, safer);
        Assert.True(recovery.TryIncrease(channel, safer, out safer));
        Assert.Equal(11700, safer);
        Assert.False(recovery.TryIncrease(channel, safer, out _));

        channel.Video.Codec = VideoCodec.H265;
        // A fresh instance is used, so the refusal comes from the codec (and below, the SRT
        // output) rather than from raises already spent.
        Assert.False(new CbrMuxrateRecovery().TryIncrease(channel, 5175, out _));
        channel.Video.Codec = VideoCodec.H264;
        channel.OutputType = OutputType.Srt;
        Assert.False(new CbrMuxrateRecovery().TryIncrease(channel, 5175, out _));
    }

    [Fact]
    public async Task StartBatchCoordinatorRunsOneBatchAndCancelsIt()
    {
        var coordinator = new StartBatchCoordinator();
        var started = new TaskCompletionSource<bool>();
        var batch = coordinator.RunAsync(async token => { started.SetResult(true); await Task.Delay(Timeout.Infinite, token); });
        await started.Task;
        Assert.True(coordinator.IsRunning);
        // While a batch runs, a second RunAsync returns false at once without running its
        // delegate.
        Assert.False(await coordinator.RunAsync(_ => Task.CompletedTask));
        coordinator.Cancel();
        // Cancel cancels the running batch's token. Its RunAsync still completes with true, even
        // though the batch ended by cancellation, and IsRunning clears.
        Assert.True(await batch);
        Assert.False(coordinator.IsRunning);
    }

    [Fact]
    public void SourceInputExceptionNamesTheFailure()
    {
        // Classification looks into inner exceptions: AuthenticationException maps to Tls and a
        // WebException with NameResolutionFailure to Dns. A 404 status in the HttpRequestException
        // text becomes a readable message. An exception it does not recognise, and an FFmpeg
        // progress line, give null.
        Assert.Equal(SourceInputFailureKind.Tls, SourceInputException.FromException(new IOException("x", new AuthenticationException()))!.Kind);
        var notFound = SourceInputException.FromException(new HttpRequestException("Response status code does not indicate success: 404 (Not Found)."));
        Assert.Equal("Source returned HTTP 404 Not Found.", notFound!.Message);
        var dns = new HttpRequestException("send failed", new System.Net.WebException("no host", System.Net.WebExceptionStatus.NameResolutionFailure));
        Assert.Equal(SourceInputFailureKind.Dns, SourceInputException.FromException(dns)!.Kind);
        Assert.Null(SourceInputException.FromException(new TimeoutException()));
        Assert.Equal(SourceInputFailureKind.Tls, SourceInputException.FromFfmpegLine("[tls] certificate verify failed")!.Kind);
        Assert.Null(SourceInputException.FromFfmpegLine("frame=  100 fps=25"));
    }

    [Fact]
    public async Task GpuUsageSamplerRefreshesInTheBackgroundAndClampsValues()
    {
        // The clock only moves when the test sets Now, so the refresh interval is crossed without
        // waiting.
        var clock = new ManualClock();
        var calls = 0;
        var sampler = new AsyncGpuUsageSampler(() =>
        {
            calls++;
            return calls == 1 ? new Dictionary<int, double> { [7] = 140, [8] = double.NaN } : throw new InvalidOperationException();
        }, clock);
        // The first call returns 0 at once while sampling starts in the background. The loop polls
        // for up to about one second for a value to appear.
        Assert.Equal(0, sampler.GetUsage(7));
        for (var i = 0; i < 100 && sampler.GetUsage(7) == 0; i++) await Task.Delay(10);
        // 140 is clamped to 100 and NaN becomes 0. Only one sample has been taken before the clock
        // moves.
        Assert.Equal(100, sampler.GetUsage(7));
        Assert.Equal(0, sampler.GetUsage(8));
        Assert.Equal(1, calls);
        // After 31 seconds a GetUsage call starts another sample. That sample throws, and usage
        // for adapter 7 falls back to 0.
        clock.Now += TimeSpan.FromSeconds(31);
        sampler.GetUsage(7);
        for (var i = 0; i < 100 && sampler.GetUsage(7) != 0; i++) await Task.Delay(10);
        Assert.Equal(0, sampler.GetUsage(7));
    }

    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
