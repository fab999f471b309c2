/*
 * Starts a single-instance WinForms application: a named mutex turns away a second launch, and the
 * running instance's window is brought forward instead. Crash reporting is set up next, then the
 * services are registered and the HLS server is started. After that a splash dialog runs the
 * preflight checks, and the main form runs only if the splash returns OK. The shared _cleanUiExit
 * flag records whether the process left by a known path. The ProcessExit handler uses it to tell a
 * normal exit from an abrupt one, which it appends to crash-error.log.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using IPVideoTranscoder.Core;
using IPVideoTranscoder.Logging;
using IPVideoTranscoder.Services;
using IPVideoTranscoder.Data;
using IPVideoTranscoder.Licensing;
using Microsoft.Win32;

namespace IPVideoTranscoder.UI;

internal static class Program
{
    /// <summary>
    /// Stays null until the log service is resolved from the container, so the early handlers must
    /// tolerate a missing log.
    /// </summary>
    private static IAppLog? _log;
    /// <summary>
    /// Set to 1 on every planned exit path: ApplicationExit, a duplicate launch, a cancelled
    /// splash, or a startup error. ProcessExit treats a 0 as an unexpected exit.
    /// Interlocked.Exchange reads and sets it in one step, so only the first caller sees 0.
    /// </summary>
    private static int _cleanUiExit;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [STAThread]
    private static void Main()
    {
        // An STA Main cannot be async, so it blocks on RunAsync. GetResult rethrows the original
        // exception rather than an AggregateException.
        RunAsync().GetAwaiter().GetResult();
    }

    private static async Task RunAsync()
    {
        using Mutex mutex = new(true, @"Local\IPVideoTranscoderPro.v2", out bool isNew);
        // isNew is false when another process in this session already owns the mutex. The using
        // declaration keeps ownership until RunAsync returns, which happens after Application.Run
        // ends.
        if (!isNew)
        {
            ActivateExistingInstance();
            MessageBox.Show("IP Video Transcoder Pro is already running. Use the window in the taskbar.", "IP Video Transcoder Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Marking this exit as clean stops the ProcessExit handler from logging the deliberate
            // early return as a crash.
            Interlocked.Exchange(ref _cleanUiExit, 1); // duplicate launch is intentional
            return;
        }

        // These handlers are registered before DI is built, so failures during setup are still
        // written to the crash log.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        ConfigureNativeCrashDumps();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // If the flag was already 1, a known exit path ran; otherwise the process is ending
            // without ApplicationExit and gets a crash entry.
            if (Interlocked.Exchange(ref _cleanUiExit, 1) == 1) return;
            WriteCrashFile("ProcessExit", "Process left without ApplicationExit. Typical of an OS kill, OOM, or a native crash.");
        };

        try
        {
            // WinForms initialization and WM association.
            ApplicationConfiguration.Initialize();
            // Gives the process an explicit AppUserModelID, which Windows uses to group its
            // taskbar buttons.
            if (OperatingSystem.IsWindows()) SetCurrentProcessExplicitAppUserModelID("TorviLix.IPVideoTranscoderPro.v2");
            // Windows Forms delivers several exception types to WinForms'
            // thread-exception dispatcher. WinForms itself decides what is safe to
            // continue from; exiting the process from an earlier handler prevents
            // the designated Application.ThreadException receiver from running.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ApplicationExit += (_, _) =>
            {
                Interlocked.Exchange(ref _cleanUiExit, 1);
                _log?.Information("ApplicationExit — managed UI is shutting down.");
            };

            // Setup DI
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IPVideoTranscoderPro");

            ServiceCollection services = new();
            // Factory registrations are used where a constructor needs the app data folder. Each
            // singleton is built on its first resolve and then shared.
            services.AddSingleton<IAppLog>(_ => new AppLog(Path.Combine(appData, "Logs")));
            services.AddSingleton<ISettingsService>(_ => new SettingsService(appData));
            services.AddSingleton<IChannelRepository>(_ => new SqliteChannelRepository(appData));
            services.AddSingleton<ILicenseService>(_ => new LicenseService(appData));
            services.AddSingleton<IFfmpegCommandBuilder, FfmpegCommandBuilder>();
            services.AddSingleton<IHardwareDetectionService, HardwareDetectionService>();
            services.AddSingleton<IMediaMtxGatewayService, MediaMtxGatewayService>();
            services.AddSingleton<ITranscodeManager, TranscodeManager>();
            services.AddSingleton<IPreflightService, PreflightService>();

            services.AddSingleton<HlsServer>();
            services.AddSingleton<IWindowsStartupService>(_ => new WindowsStartupService(Environment.ProcessPath ?? Application.ExecutablePath));
            services.AddTransient<SplashForm>();
            services.AddTransient<MainForm>();

            ServiceProvider provider = services.BuildServiceProvider();
            // The rest of RunAsync must not wait for a message loop: after the splash none may run.
            await using System.Runtime.CompilerServices.ConfiguredAsyncDisposable providerDisposal = provider.ConfigureAwait(false);
            IAppLog log = provider.GetRequiredService<IAppLog>();
            // Publishing the log here lets OnUnhandledException log as well as write the crash
            // file from now on.
            _log = log;
            log.Information($"Application starting: version {Application.ProductVersion}, " +
                            $"runtime {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}, " +
                            $"architecture {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}, " +
                            $"OS {System.Runtime.InteropServices.RuntimeInformation.OSDescription}.");
            // Keep the splash shell light; the saved theme is applied after the splash.
            Theme.SetMode("Light");
            // The HLS server is started before the splash, so the preflight checks run with it
            // already up.
            await provider.GetRequiredService<HlsServer>().StartAsync();

            // Application-level exception handling.
            // Application.ThreadException and TaskScheduler.UnobservedTaskException
            // keep the process alive after logging: each is one unexpected bug on one thread,
            // not proof the whole transcode engine is corrupt.
            Application.ThreadException += (_, e) =>
            {
                // The user sees only the exception message; the full text goes to the log and the
                // crash file.
                log.Error(e.Exception, "Unhandled UI exception");
                WriteCrashFile("Unhandled UI exception", e.Exception.ToString());
                MessageBox.Show(e.Exception.Message, "Unexpected error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                log.Error(e.Exception, "Unhandled task exception");
                WriteCrashFile("Unhandled task exception", e.Exception.ToString());
                // Marking the exception observed keeps the runtime from escalating it.
                e.SetObserved();
            };

            using (SplashForm splash = provider.GetRequiredService<SplashForm>())
            {
                // ShowDialog returns Cancel when the user uses the Close button or closes the
                // window. In that case the app exits without starting the main form, and the
                // provider is disposed on return.
                if (splash.ShowDialog() != DialogResult.OK) { Interlocked.Exchange(ref _cleanUiExit, 1); return; }
            }

            // The saved theme is applied only after the splash, so MainForm is built with the
            // user's colours.
            Theme.SetMode(provider.GetRequiredService<ISettingsService>().Current.Theme);
            Application.Run(provider.GetRequiredService<MainForm>());
        }
        catch (Exception ex)
        {
            // startup-error.log is overwritten and holds only the latest failure, while
            // crash-error.log keeps a history. Setting the flag stops ProcessExit from adding a
            // second entry.
            string crashPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IPVideoTranscoderPro", "startup-error.log");
            Directory.CreateDirectory(Path.GetDirectoryName(crashPath)!);
            File.WriteAllText(crashPath, ex.ToString());
            WriteCrashFile("Startup Error", ex.ToString());
            Interlocked.Exchange(ref _cleanUiExit, 1);
            MessageBox.Show(ex.ToString(), "IP Video Transcoder Pro — Startup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is not always an Exception, so other objects are turned into their
        // string form.
        string details = e.ExceptionObject is Exception ex ? ex.ToString() : Convert.ToString(e.ExceptionObject)!;
        string title = e.IsTerminating ? "UnhandledException (terminating)" : "UnhandledException";
        // Logging is wrapped in a try so that a failure in the log cannot stop the crash file from
        // being written.
        try { _log?.Error(e.ExceptionObject as Exception ?? new Exception(details), title); } catch { }
        WriteCrashFile(title, details ?? "(null)");
    }

    private static void WriteCrashFile(string title, string details)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IPVideoTranscoderPro");
            Directory.CreateDirectory(dir);
            Process p = Process.GetCurrentProcess();
            // Each entry holds a timestamp with offset, the title, the working set and the managed
            // heap size, then the details, and ends with a "---" separator.
            string prefix =
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {title}{Environment.NewLine}" +
                $"WorkingSet={p.WorkingSet64}  GC={GC.GetTotalMemory(false)}{Environment.NewLine}{details}{Environment.NewLine}---{Environment.NewLine}";
            // Appending keeps earlier entries. The surrounding catch means writing a crash record
            // never throws from inside an exception handler.
            File.AppendAllText(Path.Combine(dir, "crash-error.log"), prefix);
        }
        catch { }
    }

    /// <summary>
    /// Windows Error Reporting LocalDumps: when the process crashes natively,
    /// Windows writes a user dump into the CrashDumps folder.
    /// This does not change transcoding behavior — only diagnostics.
    /// </summary>
    private static void ConfigureNativeCrashDumps()
    {
        try
        {
            string dumpDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IPVideoTranscoderPro", "CrashDumps");
            Directory.CreateDirectory(dumpDir);
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\Windows Error Reporting\LocalDumps\IPVideoTranscoder.UI.exe");
            // DumpFolder is stored as an expandable string under the per-user LocalDumps key named
            // after the executable. WER uses it only when that exe crashes natively.
            key?.SetValue("DumpFolder", dumpDir, RegistryValueKind.ExpandString);
            // WER keeps at most this many dumps in the folder.
            key?.SetValue("DumpCount", 3, RegistryValueKind.DWord);
            key?.SetValue("DumpType", 1, RegistryValueKind.DWord); // 1 = mini dump
        }
        catch { /* best effort; WER disabled by policy is fine */ }
    }

    private static void ActivateExistingInstance()
    {
        try
        {
            Process current = Process.GetCurrentProcess();
            // Finds another process with the same name that already has a main window, excluding
            // this process.
            Process? existing = Process.GetProcessesByName(current.ProcessName)
                .FirstOrDefault(process => process.Id != current.Id && process.MainWindowHandle != IntPtr.Zero);
            if (existing is null) return;
            ShowWindow(existing.MainWindowHandle, 9);
            SetForegroundWindow(existing.MainWindowHandle);
        }
        catch { /* best effort */ }
    }
}
