/*
 * Lists the display adapters, by default through a WMI query of Win32_VideoController. It maps
 * each one to the GPU encoder that its vendor or name text suggests, with a matching driver link
 * and label. DetectAsync turns that list into per-encoder flags, a recommended encoder and a
 * one-line summary. Another adapter source can be passed to the constructor in place of WMI. Any
 * failure while listing or describing adapters gives an empty list instead of an exception.
 */
using System.Management;
using IPVideoTranscoder.Core;
using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.Services;

/// <summary>One display adapter as Win32_VideoController reports it.</summary>
public sealed record DisplayAdapter(string Name, string Vendor, string DriverVersion, string DriverDate, string PnpDeviceId);

/// <summary>Finds the display adapters and the GPU encoders they bring.</summary>
public sealed class HardwareDetectionService : IHardwareDetectionService
{
    private readonly Func<IEnumerable<DisplayAdapter>> _adapterQuery;

    /// <summary>
    /// A null query falls back to the WMI one.
    /// </summary>
    public HardwareDetectionService(Func<IEnumerable<DisplayAdapter>>? adapterQuery = null) => _adapterQuery = adapterQuery ?? QueryWmiAdapters;

    public IReadOnlyList<GpuAdapterInfo> GetInstalledAdapters()
    {
        try
        {
            // ToList runs the query and every Describe call inside the try, so their exceptions
            // are caught here.
            return _adapterQuery().Select(Describe).ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// Runs on the thread pool because the WMI query blocks; the token only keeps the work from
    /// starting, not the query once it runs.
    /// </summary>
    public Task<HardwareCapabilities> DetectAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        var adapters = GetInstalledAdapters();
        bool Has(HardwareAcceleration encoder) => adapters.Any(adapter => adapter.Encoder == encoder);
        bool nvidia = Has(HardwareAcceleration.NvidiaNvenc), intel = Has(HardwareAcceleration.IntelQuickSync), amd = Has(HardwareAcceleration.AmdAmf);
        // Priority is NvidiaNvenc, then IntelQuickSync, then AmdAmf, so a PC with adapters of the
        // first two kinds is recommended NvidiaNvenc.
        var recommended = nvidia ? HardwareAcceleration.NvidiaNvenc : intel ? HardwareAcceleration.IntelQuickSync : amd ? HardwareAcceleration.AmdAmf : HardwareAcceleration.None;
        // Kept in the same priority order, so encoders[0] in the summary always names the
        // recommended encoder.
        var encoders = new[] { (nvidia, "NVENC"), (intel, "Quick Sync"), (amd, "AMF") }.Where(e => e.Item1).Select(e => e.Item2).ToList();
        var summary = encoders.Count == 0
            ? $"No GPU encoder found ({adapters.Count} display adapter(s)); software encoding"
            : $"GPU encoders: {string.Join(", ", encoders)}; recommended {encoders[0]}";
        return new HardwareCapabilities(nvidia, intel, amd, recommended, summary, adapters);
    }, cancellationToken);

    private static GpuAdapterInfo Describe(DisplayAdapter adapter)
    {
        // Vendor and name are searched together, case-insensitively.
        var identity = $"{adapter.Vendor} {adapter.Name}";
        bool Mentions(string word) => identity.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        // The first vendor word found decides, in the order shown; "ATI " keeps its trailing space
        // so that words such as "Corporation", which contain "ati", do not match. Adapters
        // matching none get no encoder and a Windows Update settings link.
        var (encoder, url, label) =
            Mentions("NVIDIA") ? (HardwareAcceleration.NvidiaNvenc, "https://www.nvidia.com/Download/index.aspx", "Download NVIDIA drivers")
            : Mentions("Intel") ? (HardwareAcceleration.IntelQuickSync, "https://www.intel.com/content/www/us/en/download-center/home.html", "Download Intel graphics drivers")
            : Mentions("AMD") || Mentions("ATI ") || Mentions("Advanced Micro Devices") || Mentions("Radeon") ? (HardwareAcceleration.AmdAmf, "https://www.amd.com/en/support", "Download AMD drivers")
            : (HardwareAcceleration.None, "ms-settings:windowsupdate", "Check Windows Update for drivers");
        return new GpuAdapterInfo(adapter.Name, adapter.Vendor, adapter.DriverVersion, adapter.DriverDate, adapter.PnpDeviceId, encoder, url, label);
    }

    private static IEnumerable<DisplayAdapter> QueryWmiAdapters()
    {
        // Selects only the five properties copied into DisplayAdapter.
        using var searcher = new ManagementObjectSearcher("SELECT Name, AdapterCompatibility, DriverVersion, DriverDate, PNPDeviceID FROM Win32_VideoController");
        var adapters = new List<DisplayAdapter>();
        using var results = searcher.Get();
        foreach (ManagementBaseObject item in results)
        {
            // Each result object is disposed once its values are copied.
            using var _ = item;
            // A missing or null property becomes an empty string.
            string Read(string property) => item[property]?.ToString()?.Trim() ?? "";
            var date = Read("DriverDate");
            // WMI gives the driver date as a CIM datetime string; it is converted and kept as
            // yyyy-MM-dd, while an empty value stays empty.
            if (date.Length > 0) date = ManagementDateTimeConverter.ToDateTime(date).ToString("yyyy-MM-dd");
            adapters.Add(new DisplayAdapter(Read("Name"), Read("AdapterCompatibility"), Read("DriverVersion"), date, Read("PNPDeviceID")));
        }
        return adapters;
    }
}
