/*
 * Turns launch at Windows sign-in on or off for the current user by writing or removing one string
 * value under the Run registry key. IsEnabled reads that value and SetEnabled writes or deletes
 * it. On other platforms IsEnabled reports false and SetEnabled throws.
 */
using IPVideoTranscoder.Core;
using Microsoft.Win32;

namespace IPVideoTranscoder.Services;

/// <summary>Registers the application to start with the current user's Windows session.</summary>
public sealed class WindowsStartupService : IWindowsStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "IPVideoTranscoderPro";
    private readonly string _executablePath;

    public WindowsStartupService(string executablePath)
    {
        _executablePath = executablePath;
    }

    public bool IsEnabled
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
            // A missing key, a missing value or a blank value all count as disabled.
            return !String.IsNullOrWhiteSpace(key?.GetValue(ValueName)?.ToString());
        }
    }

    public void SetEnabled(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows startup registration is available only on Windows.");
        }

        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true)
            ?? throw new InvalidOperationException("Windows startup settings could not be opened.");
        if (enabled)
        {
            // The path is made absolute and checked to exist before it is stored. It is quoted so
            // that spaces survive, and a --windows-startup argument is appended.
            var fullPath = Path.GetFullPath(_executablePath);
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("The application executable could not be registered.", fullPath);
            }
            key.SetValue(ValueName, $"\"{fullPath}\" --windows-startup", RegistryValueKind.String);
        }
        else
        {
            // Passing false makes removing an absent value a no-op, so disabling twice is
            // harmless.
            key.DeleteValue(ValueName, false);
        }
    }
}
