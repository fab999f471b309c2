/*
 * Immutable records describing detected GPU adapters and the machine's overall hardware encoding
 * support.
 */
namespace IPVideoTranscoder.Models;

public sealed record GpuAdapterInfo(
    string Name,
    string Vendor,
    string DriverVersion,
    string DriverDate,
    string PnpDeviceId,
    HardwareAcceleration Encoder,
    string DriverDownloadUrl,
    string DriverDownloadLabel)
{
    /// <summary>
    /// A blank DriverVersion yields Name alone and hides DriverDate too; Name "A", version "1.2"
    /// and a blank date give "A  ·  driver 1.2".
    /// </summary>
    public string SummaryLine =>
        string.IsNullOrWhiteSpace(DriverVersion)
            ? Name
            : $"{Name}  ·  driver {DriverVersion}" + (string.IsNullOrWhiteSpace(DriverDate) ? "" : $" ({DriverDate})");
}

public sealed record HardwareCapabilities(
    bool Nvidia,
    bool Intel,
    bool Amd,
    HardwareAcceleration Recommended,
    string Summary,
    IReadOnlyList<GpuAdapterInfo> Adapters);
