/*
 * Locates the FFmpeg executable and reports where it was found. Resolve tries the configured path,
 * then the application's base directory, then each PATH directory in order, and returns null when
 * none of them holds the file. Describe calls Resolve and turns the result into a status sentence.
 */
namespace IPVideoTranscoder.Utilities;

/// <summary>Finds FFmpeg: the configured file, else beside the application, else on PATH.</summary>
public static class FfmpegLocator
{
    private static string ExecutableName => OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    public static string? Resolve(string? configuredPath)
    {
        // Whitespace and surrounding double quotes are removed, so a pasted path wrapped in quotes
        // is still found; null becomes empty, which skips the configured step.
        var configured = configuredPath?.Trim().Trim('"') ?? "";
        if (configured.Length > 0 && File.Exists(configured)) return Path.GetFullPath(configured);
        var beside = Path.Combine(AppContext.BaseDirectory, ExecutableName);
        if (File.Exists(beside)) return beside;
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split([Path.PathSeparator], StringSplitOptions.RemoveEmptyEntries)
            .Select(directory => Path.Combine(directory.Trim().Trim('"'), ExecutableName))
            .FirstOrDefault(File.Exists);
    }

    public static string Describe(string? configuredPath)
    {
        var resolved = Resolve(configuredPath);
        var configured = configuredPath?.Trim().Trim('"') ?? "";
        if (resolved is null)
            return configured.Length > 0
                ? $"FFmpeg was not found at {configured}, beside the application or on PATH."
                : "FFmpeg was not found beside the application or on PATH. Install FFmpeg or browse to ffmpeg.exe.";
        // Resolution succeeded but the configured file is missing, so the result came from a
        // fallback location.
        if (configured.Length > 0 && !File.Exists(configured))
            return $"Configured FFmpeg not found at {configured}; using {resolved}.";
        return configured.Length > 0 ? $"Using configured FFmpeg: {resolved}" : $"Automatic: using {resolved}";
    }
}
