using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.Utilities;

public static class HardwareAccelerationOptions
{
    /// <summary>The accelerations this PC can use: Auto, None, and the GPU encoders present (D3D11VA decode with any GPU).</summary>
    public static IReadOnlyList<HardwareAcceleration> For(HardwareCapabilities hardware)
    {
        var options = new List<HardwareAcceleration> { HardwareAcceleration.Auto, HardwareAcceleration.None };
        if (hardware.Nvidia) options.Add(HardwareAcceleration.NvidiaNvenc);
        if (hardware.Intel) options.Add(HardwareAcceleration.IntelQuickSync);
        if (hardware.Amd) options.Add(HardwareAcceleration.AmdAmf);
        // D3D11VA decode is offered whenever any one of the three GPU vendors is detected.
        if (hardware.Nvidia || hardware.Intel || hardware.Amd) options.Add(HardwareAcceleration.D3D11Va);
        return options;
    }

    /// <summary>Keeps the requested acceleration when it is offered, else Auto, else the first offered.</summary>
    public static HardwareAcceleration Coerce(HardwareAcceleration requested, IReadOnlyList<HardwareAcceleration> available) =>
        available.Contains(requested) || available.Count == 0 ? requested
            : available.Contains(HardwareAcceleration.Auto) ? HardwareAcceleration.Auto : available[0];
}
