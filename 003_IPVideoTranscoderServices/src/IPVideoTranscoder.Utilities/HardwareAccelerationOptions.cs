using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.Utilities;

public static class HardwareAccelerationOptions
{
    /// <summary>Keeps the requested acceleration when it is offered, else Auto, else the first offered.</summary>
    public static HardwareAcceleration Coerce(HardwareAcceleration requested, IReadOnlyList<HardwareAcceleration> available) =>
        available.Contains(requested) || available.Count == 0 ? requested
            : available.Contains(HardwareAcceleration.Auto) ? HardwareAcceleration.Auto : available[0];
}
