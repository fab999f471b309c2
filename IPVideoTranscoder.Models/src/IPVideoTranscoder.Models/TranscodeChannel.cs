/*
 * Models for transcoding channels, their export file, application settings and license data.
 * TranscodeChannel holds two kinds of properties: configuration that System.Text.Json saves, and
 * live telemetry marked JsonIgnore, which starts at its defaults whenever an instance is created
 * or loaded. ApplyConfiguration copies the saved configuration onto a running instance and leaves
 * its live counters alone. CreateDuplicate round-trips the channel through JSON, so the copy gets
 * only the configuration. ChannelDataDocument wraps a list of channels for export and import.
 * LicenseStatus works out expiry and GUI lock flags from its state and the current clock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading;

namespace IPVideoTranscoder.Models
{
    public sealed class TranscodeChannel
    {
        /// <summary>
        /// A new Guid is made on every construction, including deserialization, where the stored
        /// value then replaces it; ApplyConfiguration depends on this Id matching, and
        /// CreateDuplicate replaces it.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "New Channel";
        public InputType InputType { get; set; }
        public string SourceUrl { get; set; } = "";
        public OutputType OutputType { get; set; }
        public string DestinationUrl { get; set; } = "";
        public VideoOptions Video { get; set; } = new();
        public AudioOptions Audio { get; set; } = new();
        public bool AutoStart { get; set; }
        public bool AutoReconnect { get; set; } = true;
        public int ReconnectDelaySeconds { get; set; } = 5;
        public bool RetryForever { get; set; } = true;
        /// <summary>
        /// The status is stored as an int and read and written only through Volatile, so a thread
        /// that reads it sees the latest value another thread wrote, without a lock.
        /// </summary>
        [JsonIgnore] public ChannelStatus Status { get => (ChannelStatus)Volatile.Read(ref _status); set => Volatile.Write(ref _status, (int)value); }
        [JsonIgnore] public string StatusMessage { get; set; } = "Stopped";
        private int _status; private int _inputStarved; private double _fps;
        /// <summary>
        /// Fps and the other metric setters below go through Set, so writing the same reading again
        /// leaves the field unchanged.
        /// </summary>
        [JsonIgnore] public double Fps { get => _fps; set => Set(ref _fps, value); }
        private double _currentBitrate; private double _inputBitrate; private TimeSpan _uptime; private double _cpuUsage;
        [JsonIgnore] public double CurrentBitrateKbps { get => _currentBitrate; set => Set(ref _currentBitrate, value); }
        /// <summary>Media bitrate measured from input packets. Output downloads remain in <see cref="CurrentBitrateKbps"/>.</summary>
        [JsonIgnore] public double InputBitrateKbps { get => _inputBitrate; set => Set(ref _inputBitrate, value); }
        [JsonIgnore] public TimeSpan Uptime { get => _uptime; set => Set(ref _uptime, value); }
        [JsonIgnore] public double CpuUsage { get => _cpuUsage; set => Set(ref _cpuUsage, value); }
        /// <summary>Live GPU utilization (0-100).</summary>
        [JsonIgnore] private double _gpuUsage;
        [JsonIgnore] public double GpuUsage { get => _gpuUsage; set => Set(ref _gpuUsage, value); }
        /// <summary>True when this channel requested a GPU video codec; used to show the live GPU meter.</summary>
        [JsonIgnore] public bool UsesGpu { get; set; }
        /// <summary>Current FFmpeg transcoding speed multiplier (e.g. 1.03 for 1.03x).</summary>
        [JsonIgnore] public double EncodingSpeed { get; set; }
        /// <summary>True when output speed/progress fell behind wall-clock input timing.</summary>
        [JsonIgnore] public bool InputStarved { get => Volatile.Read(ref _inputStarved) != 0; set => Volatile.Write(ref _inputStarved, value ? 1 : 0); }
        [JsonIgnore] public long HlsSkippedSegments { get; set; }
        [JsonIgnore] public bool InputBitrateIsAdvertised { get; set; }
        [JsonIgnore] public bool HlsPrefetchEnabled { get; set; }
        [JsonIgnore] public int HlsBufferedSegments { get; set; }
        [JsonIgnore] public double HlsBufferedSeconds { get; set; }
        [JsonIgnore] public double HlsLastDownloadMs { get; set; }
        [JsonIgnore] public double HlsLastDownloadMbps { get; set; }
        [JsonIgnore] public long HlsFetchFailures { get; set; }
        [JsonIgnore] public long HlsExpiredFetches { get; set; }
        [JsonIgnore] public double UdpInputWaitSeconds { get; set; }
        [JsonIgnore] public double UdpPacingWaitSeconds { get; set; }
        [JsonIgnore] public long UdpSendRetries { get; set; }
        /// <summary>
        /// The text check ignores case, so a message containing "Slow Media Timeline" raises the
        /// warning even when InputStarved is false.
        /// </summary>
        [JsonIgnore] public bool HasDeliveryWarning => InputStarved || StatusMessage.Contains("slow media timeline", StringComparison.OrdinalIgnoreCase);
        [JsonIgnore] private int _errorCount;
        [JsonIgnore] public int ErrorCount { get => _errorCount; set => Set(ref _errorCount, value); }
        [JsonIgnore] private int _recoveryCount;
        [JsonIgnore] public int RecoveryCount { get => _recoveryCount; set => Set(ref _recoveryCount, value); }
        [JsonIgnore] private int _sourceFailureCount;
        [JsonIgnore] public int SourceFailureCount { get => _sourceFailureCount; set => Set(ref _sourceFailureCount, value); }
        [JsonIgnore] private int _decoderErrorCount;
        [JsonIgnore] public int DecoderErrorCount { get => _decoderErrorCount; set => Set(ref _decoderErrorCount, value); }
        [JsonIgnore] private int _transportWarningCount;
        [JsonIgnore] public int TransportWarningCount { get => _transportWarningCount; set => Set(ref _transportWarningCount, value); }
        [JsonIgnore] private long _droppedFrames;
        [JsonIgnore] public long DroppedFrames { get => _droppedFrames; set => Set(ref _droppedFrames, value); }
        /// <summary>
        /// Days are padded to at least two digits, so 1 day 2 h 3 min 4 s shows as "01.02:03:04".
        /// </summary>
        [JsonIgnore] public string UptimeDisplay => Uptime.ToString(@"dd\.hh\:mm\:ss");
        /// <summary>
        /// Readings below 1 kbps, including zero, show as a dash. Otherwise the value is divided by
        /// 1000 with two decimals, so 4500 kbps shows as "4.50 Mbps".
        /// </summary>
        private static string FormatMbps(double kbps) => kbps < 1 ? "—" : $"{kbps / 1000.0:N2} Mbps";
        [JsonIgnore] public string BitrateDisplay => FormatMbps(CurrentBitrateKbps);
        [JsonIgnore] public string InputBitrateDisplay => FormatMbps(InputBitrateKbps);
        [JsonIgnore] public string FpsDisplay => $"{Fps:N1}";
        /// <summary>GPU% is shown in the header beside the CPU% for GPU-accelerated channels (live value).</summary>
        [JsonIgnore] public string ResourceUsageDisplay => UsesGpu ? $"GPU {GpuUsage:N0}% / CPU {CpuUsage:N0}%" : $"CPU {CpuUsage:N0}%";
        /// <summary>
        /// Puts the counters on one line with short labels, e.g. "R 2  Src 1  HLS skip 0  Dec 0  TS
        /// 3  Drop 12". It reads HlsSkippedSegments, which does not go through Set.
        /// </summary>
        [JsonIgnore] public string DiagnosticsDisplay => $"R {RecoveryCount}  Src {SourceFailureCount}  HLS skip {HlsSkippedSegments}  Dec {DecoderErrorCount}  TS {TransportWarningCount}  Drop {DroppedFrames}";
        /// <summary>
        /// Any status without its own arm, including the enum's zero value if it has no case here,
        /// shows the hollow circle.
        /// </summary>
        [JsonIgnore] public string StateIndicator => Status switch
        {
            ChannelStatus.Running      => "●",
            ChannelStatus.Starting     => "◐",
            ChannelStatus.Reconnecting => "↻",
            ChannelStatus.Error        => "×",
            ChannelStatus.Stopping     => "■",
            _                          => "○"
        };
        [JsonIgnore] public string StatusDisplay => StatusMessage;
        /// <summary>
        /// Compares with EqualityComparer&lt;T&gt;.Default and returns early on a match, so an
        /// unchanged value causes no write. No notification is raised in either case.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value; // Never raise per-frame UI notifications.
        }
        /// <summary>
        /// Copies only the persisted configuration properties. Status, counters and rates stay as
        /// they are, so a running channel keeps its live telemetry after its settings are saved.
        /// </summary>
        public void ApplyConfiguration(TranscodeChannel saved)
        {
            // Refuses configuration from another channel, because copying it would give this
            // instance another channel's source and destination while keeping its own Id.
            if (Id != saved.Id) throw new ArgumentException("Configuration belongs to a different channel.", nameof(saved));
            Name = saved.Name; InputType = saved.InputType; SourceUrl = saved.SourceUrl; OutputType = saved.OutputType;
            // Video and Audio are assigned by reference, so this channel and saved share the same
            // option objects afterwards, and an edit made through either one shows on both.
            DestinationUrl = saved.DestinationUrl; Video = saved.Video; Audio = saved.Audio; AutoStart = saved.AutoStart;
            AutoReconnect = saved.AutoReconnect; ReconnectDelaySeconds = saved.ReconnectDelaySeconds; RetryForever = saved.RetryForever;
        }
        public TranscodeChannel CreateDuplicate()
        {
            // Serializing and then deserializing gives a deep copy of Video and Audio. Every
            // JsonIgnore property is dropped, so the copy starts with StatusMessage "Stopped" and
            // zeroed counters.
            var copy = System.Text.Json.JsonSerializer.Deserialize<TranscodeChannel>(System.Text.Json.JsonSerializer.Serialize(this))!;
            // The copy needs a new Id, or it would carry the source channel's Id from the JSON.
            // The name gets " Copy" added, so "News" becomes "News Copy".
            copy.Id = Guid.NewGuid(); copy.Name = Name + " Copy"; return copy;
        }
    }

    /// <summary>
    /// The defaults give a GOP of 60 frames at 30 fps, which is one keyframe interval every two
    /// seconds at 1920×1080 and 4000 kbps.
    /// </summary>
    public sealed class VideoOptions
    {
        public bool Enabled { get; set; } = true;
        public VideoCodec Codec { get; set; }
        public HardwareAcceleration HardwareAcceleration { get; set; }
        public int BitrateKbps { get; set; } = 4000;
        public int Fps { get; set; } = 30;
        public int Width { get; set; } = 1920;
        public int Height { get; set; } = 1080;
        public int Gop { get; set; } = 60;
        public bool Deinterlace { get; set; }
        public string Preset { get; set; } = "medium";
        public string Profile { get; set; } = "high";
        public int Quality { get; set; } = 23;
        public bool ConstantBitrate { get; set; } = true;
        public int PassThroughMuxrateKbps { get; set; }
    }

    public sealed class AudioOptions
    {
        public bool Enabled { get; set; } = true;
        public AudioCodec Codec { get; set; }
        public int SampleRate { get; set; } = 48000;
        public int BitrateKbps { get; set; } = 128;
        public int Channels { get; set; } = 2;
    }

    /// <summary>
    /// SchemaVersion is written into every export, so readers can tell which document layout they
    /// were given.
    /// </summary>
    public sealed class ChannelDataDocument
    {
        public int SchemaVersion { get; set; } = 1;
        /// <summary>
        /// The timestamp is taken when the object is constructed. When a document is loaded, the
        /// deserializer replaces it with the stored export time.
        /// </summary>
        public DateTimeOffset ExportedUtc { get; set; } = DateTimeOffset.UtcNow;
        public List<TranscodeChannel> Channels { get; set; } = [];
    }

    /// <summary>
    /// Global preferences. AutoReconnect and ReconnectDelaySeconds have the same defaults as the
    /// per-channel properties of the same names on TranscodeChannel.
    /// </summary>
    public sealed class AppSettings
    {
        public bool LaunchAtWindowsStartup { get; set; }
        public string FfmpegPath { get; set; } = "";
        public bool AutoStartChannels { get; set; }
        public bool AutoReconnect { get; set; } = true;
        public int ReconnectDelaySeconds { get; set; } = 5;
        public HardwareAcceleration DefaultEncoder { get; set; }
        public string PreferredGpuName { get; set; } = "";
        public string MinimumLogLevel { get; set; } = "Information";
        public string Theme { get; set; } = "Light";
        public string Language { get; set; } = "English";
        public int ThemeRevision { get; set; }
    }

    /// <summary>
    /// Persisted licensing state.
    /// </summary>
    public sealed class LicenseInfo
    {
        /// <summary>
        /// Buyer details default to empty strings rather than null. Together with LicenseType
        /// "Trial" and IsActivated false, a new instance describes an unregistered trial with no
        /// buyer data.
        /// </summary>
        public string Name { get; set; } = "";
        public string Company { get; set; } = "";
        public string Email { get; set; } = "";
        public string Country { get; set; } = "";
        public string CountryCode { get; set; } = "";
        /// <summary>Buyer mobile number.</summary>
        public string MobileNumber { get; set; } = "";

        /// <summary>"Trial" | "Standard" (1-month) | "One-Year".</summary>
        public string LicenseType { get; set; } = "Trial";

        #region Trial window (user trials only)
        public DateTimeOffset TrialStartUtc { get; set; }          // when the trial began; default = never started
        #endregion

        /// <summary>True once a license key has been installed for this machine.</summary>
        public bool IsActivated { get; set; }
        /// <summary>Hash of the installed license key.</summary>
        public string LicenseKeyHash { get; set; } = "";
        /// <summary>Most recent clock/time-status evidence used for rollback detection.</summary>
        public DateTimeOffset LastSeenUtc { get; set; }
    }

    /// <summary>
    /// Pending trial registration verification.
    /// </summary>
    public sealed record TrialRegistrationResult(string VerificationId, int ExpiresInSeconds, string Message);

    /// <summary>
    /// Current license state as shown to the application.
    /// </summary>
    public sealed record LicenseStatus(
        LicenseState State,
        int DaysRemaining,
        string DisplayText,
        DateTimeOffset? ExpiresAtUtc = null,
        DateTimeOffset? OfflineUntilUtc = null,
        string Plan = "",
        string InstalledKey = "")
    {
        /// <summary>True when the trial has expired or the expiry time has been reached.</summary>
        public bool IsPastExpiry => State is LicenseState.TrialExpired
            || (ExpiresAtUtc.HasValue && DateTimeOffset.UtcNow >= ExpiresAtUtc.Value);

        /// <summary>True when the state is <see cref="LicenseState.TrialExpired"/>.</summary>
        public bool IsHardExpired => State is LicenseState.TrialExpired;

        /// <summary>True whenever the GUI should be forced read-only: the license itself has run out
        /// (<see cref="IsPastExpiry"/>) <i>or</i> the trial window is over
        /// (<see cref="IsHardExpired"/>).</summary>
        public bool GuiLocked => IsPastExpiry || IsHardExpired;
    }
}
