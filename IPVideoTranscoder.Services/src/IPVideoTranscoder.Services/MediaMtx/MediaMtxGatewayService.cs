/*
 * Makes sure an RTSP gateway answers for a WebRTC channel. When the gateway address is this PC and
 * nothing accepts connections on the RTSP port, it starts a mediamtx executable found beside the
 * application or on PATH. Every successful call returns the RTSP form of the WebRTC URL. One
 * semaphore serializes starting and stopping. The service keeps at most one child process, which
 * StopAsync or DisposeAsync kills.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using IPVideoTranscoder.Core;
using IPVideoTranscoder.Utilities;

namespace IPVideoTranscoder.Services;

/// <summary>Starts a local MediaMTX when a WebRTC channel needs a gateway on this PC that is not yet running.</summary>
public sealed class MediaMtxGatewayService(IAppLog log) : IMediaMtxGatewayService
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Serializes start and stop, so two channels cannot each launch a process or race on _process.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;

    public async Task<string> EnsureAvailableAsync(string webrtcUrl, CancellationToken cancellationToken = default)
    {
        var rtsp = WebRtcGatewayUrl.ToRtsp(webrtcUrl);
        // For a gateway on another host only the URL is converted; nothing is started or checked.
        if (!IsThisPc(new Uri(rtsp).Host)) return rtsp;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Checked again under the gate, so a gateway started by a concurrent call, or started
            // outside this application, is reused.
            if (await IsListeningAsync()) return rtsp;
            var name = OperatingSystem.IsWindows() ? "mediamtx.exe" : "mediamtx";
            // The application folder is searched before each PATH entry, with spaces and quotes
            // stripped from the entries; the first existing file wins.
            var executable = new[] { AppContext.BaseDirectory }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split([Path.PathSeparator], StringSplitOptions.RemoveEmptyEntries))
                .Select(directory => Path.Combine(directory.Trim().Trim('"'), name))
                .FirstOrDefault(File.Exists)
                ?? throw new InvalidOperationException($"The WebRTC gateway is not running and {name} was not found beside the application or on PATH. Install MediaMTX or start it yourself.");
            // A previously started child that no longer answers is killed first, so only one
            // process is ever owned.
            await StopProcessAsync();
            _process = Process.Start(new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(executable)!,
            });
            var waited = Stopwatch.StartNew();
            // Polls the port every 200 ms; if the process exits or 10 seconds pass first, it is
            // killed and the start fails.
            while (!await IsListeningAsync())
            {
                if (_process!.HasExited || waited.Elapsed > StartTimeout)
                {
                    await StopProcessAsync();
                    throw new InvalidOperationException($"MediaMTX ({executable}) was started but its RTSP port {WebRtcGatewayUrl.RtspPort} did not open within {StartTimeout.TotalSeconds:0} seconds.");
                }
                await Task.Delay(200, cancellationToken);
            }
            log.Information($"Started the MediaMTX WebRTC gateway ({executable}, process {_process.Id}) for {rtsp}.");
            return rtsp;
        }
        finally { _gate.Release(); }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try { await StopProcessAsync(); }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private async Task StopProcessAsync()
    {
        if (_process is null) return;
        // The field is cleared before any waiting, so later calls see no process and the object is
        // disposed even if Kill throws.
        using var process = _process;
        _process = null;
        if (process.HasExited) return;
        process.Kill();
        // WaitForExit blocks, so it runs on the thread pool, for at most 5 seconds.
        await Task.Run(() => process.WaitForExit(5000));
        log.Information("Stopped the MediaMTX WebRTC gateway.");
    }

    /// <summary>
    /// "localhost", any loopback address, or an address that is active on a local interface counts
    /// as this PC; other host names do not.
    /// </summary>
    private static bool IsThisPc(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || (IPAddress.TryParse(host, out var address) && (IPAddress.IsLoopback(address) || LanAddressHelper.IsActiveLocalAddress(host, LanAddressHelper.GetAllLanAddresses())));

    private static async Task<bool> IsListeningAsync()
    {
        using var client = new TcpClient();
        try
        {
            var connect = client.ConnectAsync(IPAddress.Loopback, WebRtcGatewayUrl.RtspPort);
            // Counts as listening only if the connect completes within 500 ms and the client
            // reports it is connected.
            return await Task.WhenAny(connect, Task.Delay(500)) == connect && client.Connected;
        }
        catch (SocketException) { return false; }
    }
}
