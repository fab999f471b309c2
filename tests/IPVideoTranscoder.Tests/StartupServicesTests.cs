/*
 * Covers the startup services: preflight checks, GPU detection and the WebRTC-to-RTSP gateway.
 * Preflight runs four named checks on the data folder and reports progress through SyncProgress,
 * so every report is recorded before RunAsync returns. Hardware detection receives a delegate that
 * lists display adapters, letting each test pick the GPUs it sees. The gateway tests swap PATH
 * with PathOverride to control whether the gateway executable can be found. They probe the RTSP
 * port on loopback to see whether it is running.
 */
using System.Net.Sockets;
using IPVideoTranscoder.Data;
using IPVideoTranscoder.Logging;
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Services;
using IPVideoTranscoder.Utilities;

namespace IPVideoTranscoder.Tests;

public sealed class StartupServicesTests : IDisposable
{
    private static readonly DisplayAdapter Nvidia = new("NVIDIA GeForce RTX 4060", "NVIDIA", "31.0.15.5222", "2024-03-01", "PCI\\VEN_10DE");
    private static readonly DisplayAdapter Intel = new("Intel(R) UHD Graphics 770", "Intel Corporation", "31.0.101.4502", "", "PCI\\VEN_8086");
    private static readonly DisplayAdapter Amd = new("AMD Radeon RX 7600", "Advanced Micro Devices, Inc.", "31.0.24002", "", "PCI\\VEN_1002");
    private readonly string _folder = TestFolder.Create();

    public void Dispose() => TestFolder.Delete(_folder);

    /// <summary>
    /// Unless a test passes its own, hardware detection sees only the Intel adapter, so the
    /// hardware check passes without querying the machine.
    /// </summary>
    private PreflightService Preflight(HardwareDetectionService? hardware = null) => new(new SettingsService(_folder),
        new SqliteChannelRepository(_folder), hardware ?? new HardwareDetectionService(() => [Intel]), new AppLog(Path.Combine(_folder, "Logs")));

    private static async Task<(PreflightResult Result, List<PreflightStep> Reported)> RunAsync(PreflightService preflight)
    {
        var reported = new List<PreflightStep>();
        // SyncProgress is used instead of Progress<T>, which would post reports to a captured
        // context or the thread pool, where they could still arrive after RunAsync returns.
        var result = await preflight.RunAsync(new SyncProgress<PreflightStep>(reported.Add));
        return (result, reported);
    }

    [Fact]
    public async Task PreflightPassesOnAGoodDataFolder()
    {
        var (result, reported) = await RunAsync(Preflight());
        Assert.True(result.CanContinue);
        Assert.Equal(["Settings", "Channel database", "FFmpeg", "Hardware"], result.Steps.Select(step => step.Name));
        Assert.All(result.Steps, step => Assert.Equal(PreflightState.Passed, step.State));
        Assert.Equal(PreflightState.Checking, reported[0].State);
        Assert.Equal(100, reported.Last().Progress);
        // Progress values never decrease, the first report is Checking and the last is 100.
        Assert.Equal(reported.Select(step => step.Progress).OrderBy(p => p), reported.Select(step => step.Progress));
    }

    [Fact]
    public async Task PreflightFailsOnABrokenFolderAndWarnsWithoutFfmpeg()
    {
        // settings.json cannot be parsed, and a directory sits where the database file belongs.
        // PATH points at the empty test folder, so FFmpeg cannot be found.
        File.WriteAllText(Path.Combine(_folder, "settings.json"), "{ broken");
        Directory.CreateDirectory(Path.Combine(_folder, "channels.db"));
        using (new PathOverride(_folder))
        {
            var (result, _) = await RunAsync(Preflight(new HardwareDetectionService(() => throw new InvalidOperationException("no WMI"))));
            Assert.False(result.CanContinue);
            // Both data failures stop startup, while a missing FFmpeg is only a Warning. The
            // hardware step still passes even though its adapter query throws.
            Assert.Equal([PreflightState.Failed, PreflightState.Failed, PreflightState.Warning, PreflightState.Passed], result.Steps.Select(step => step.State));
            Assert.Equal(FfmpegLocator.Describe(""), result.Steps[2].Detail);
        }
        // The settings failure is also written to the log file as an Error line naming the step.
        Assert.Contains("[Error] Preflight check 'Settings' failed", File.ReadAllText(Directory.GetFiles(Path.Combine(_folder, "Logs"))[0]));
    }

    [Fact]
    public async Task DetectionRecommendsNvencThenQuickSyncThenAmf()
    {
        var all = await new HardwareDetectionService(() => [Amd, Intel, Nvidia]).DetectAsync();
        // The recommendation prefers NvidiaNvenc, then IntelQuickSync, then AmdAmf, whatever the
        // adapter order. The options list Auto and None first, then the detected encoders, then
        // D3D11Va.
        Assert.Equal((true, true, true, HardwareAcceleration.NvidiaNvenc), (all.Nvidia, all.Intel, all.Amd, all.Recommended));
        Assert.Equal("GPU encoders: NVENC, Quick Sync, AMF; recommended NVENC", all.Summary);
        Assert.Equal([HardwareAcceleration.Auto, HardwareAcceleration.None, HardwareAcceleration.NvidiaNvenc, HardwareAcceleration.IntelQuickSync,
            HardwareAcceleration.AmdAmf, HardwareAcceleration.D3D11Va], HardwareAccelerationOptions.For(all));
        // Adapters keep the order the delegate returned, so index 0 is the AMD one.
        Assert.Equal("https://www.amd.com/en/support", all.Adapters[0].DriverDownloadUrl);
        Assert.Equal(HardwareAcceleration.IntelQuickSync, (await new HardwareDetectionService(() => [Amd, Intel]).DetectAsync()).Recommended);
        Assert.Equal(HardwareAcceleration.AmdAmf, (await new HardwareDetectionService(() => [Amd]).DetectAsync()).Recommended);

        var none = await new HardwareDetectionService(() => [new DisplayAdapter("Basic Display", "Microsoft", "", "", "")]).DetectAsync();
        Assert.Equal(HardwareAcceleration.None, none.Recommended);
        Assert.Equal([HardwareAcceleration.Auto, HardwareAcceleration.None], HardwareAccelerationOptions.For(none));
        // When the adapter query throws, GetInstalledAdapters returns an empty list rather than
        // propagating the exception.
        Assert.Empty(new HardwareDetectionService(() => throw new NotImplementedException()).GetInstalledAdapters());
    }

    [Fact]
    public async Task GatewayStartsTheStandInOnceAndStopsOnlyIt()
    {
        var log = new TestLog();
        await using var gateway = new MediaMtxGatewayService(log);
        // With the stubs folder first on PATH, the gateway executable is found and started. The
        // WHEP URL on port 8889 maps to RTSP on 8554 with the same stream name.
        using (new PathOverride(Path.Combine(RepositoryRoot(), "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH")))
            Assert.Equal("rtsp://127.0.0.1:8554/cam", await gateway.EnsureAvailableAsync("http://127.0.0.1:8889/cam/whep"));
        using (new PathOverride(_folder))
        {
            // PATH no longer finds the executable, yet these calls succeed because the gateway
            // already started is reused. A remote host maps to its own RTSP URL.
            Assert.Equal("rtsp://localhost:8554/cam", await gateway.EnsureAvailableAsync("http://localhost:8889/cam"));
            Assert.Equal("rtsp://203.0.113.9:8554/far", await gateway.EnsureAvailableAsync("http://203.0.113.9:8889/far"));
            Assert.True(Listening());
            await gateway.StopAsync();
            Assert.False(Listening());
            // After StopAsync ends the process it started, the next call has to start one again,
            // and fails because the executable is not on PATH.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => gateway.EnsureAvailableAsync("http://127.0.0.1:8889/cam"));
            Assert.Contains("mediamtx was not found beside the application or on PATH", error.Message);
        }
        await Assert.ThrowsAsync<ArgumentException>(() => gateway.EnsureAvailableAsync("nonsense"));
        // Exactly one Started line shows the gateway was launched once across all the successful
        // calls.
        Assert.Single(log.Lines, line => line.StartsWith("Information: Started the MediaMTX"));
    }

    [Fact]
    public async Task AGatewayThatDiedIsStartedAgainAndItsOldProcessReleased()
    {
        await using var gateway = new MediaMtxGatewayService(new TestLog());
        using var path = new PathOverride(Path.Combine(RepositoryRoot(), "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        await gateway.EnsureAvailableAsync("http://127.0.0.1:8889/cam/whep");
        // The private _process field is read by reflection so the test can kill the running
        // gateway from outside.
        var first = (System.Diagnostics.Process)typeof(MediaMtxGatewayService)
            .GetField("_process", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(gateway)!;
        first.Kill();
        first.WaitForExit();
        await gateway.EnsureAvailableAsync("http://127.0.0.1:8889/cam/whep");
        Assert.True(Listening());
        // Process.Id throws for an object no longer tied to a process, which shows the service let
        // go of the dead process before starting a new one.
        Assert.Throws<InvalidOperationException>(() => first.Id);
    }

    private static bool Listening()
    {
        using var client = new TcpClient();
        // A refused connection to the gateway's RTSP port on loopback means nothing is listening.
        try { client.Connect("127.0.0.1", WebRtcGatewayUrl.RtspPort); return true; }
        catch (SocketException) { return false; }
    }

    internal static string RepositoryRoot()
    {
        // Walks up from the test output directory until it reaches the folder that contains stubs.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs"))) directory = directory.Parent!;
        return directory.FullName;
    }
}

/// <summary>Reports progress on the reporting thread, so a test sees every report once the call returns.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

/// <summary>Sets PATH for the life of the object.</summary>
internal sealed class PathOverride : IDisposable
{
    /// <summary>
    /// The field initializer runs before the constructor body, so the old PATH is captured before
    /// it is replaced. Dispose restores it, and a null value removes the variable.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("PATH");

    public PathOverride(string path) => Environment.SetEnvironmentVariable("PATH", path);

    public void Dispose() => Environment.SetEnvironmentVariable("PATH", _previous);
}
