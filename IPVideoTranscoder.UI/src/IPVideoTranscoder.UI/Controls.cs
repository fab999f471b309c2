/*
 * Small Windows Forms helpers. They provide themed editor tab pages, a clipboard write that
 * reports failure instead of throwing, a basic e-mail check, and a TextBox placeholder setter
 * built on a Win32 message.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace IPVideoTranscoder.UI;

/// <summary>The channel editor's tab strip.</summary>
internal sealed class StreamEditorTabs : TabControl
{
    public TabPage AddPage(string title)
    {
        var page = new TabPage(title) { BackColor = Theme.Panel, ForeColor = Theme.Text, Padding = new Padding(12), AutoScroll = true };
        TabPages.Add(page);
        return page;
    }
}

internal static class UiClipboard
{
    public static bool TrySetText(string text)
    {
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (Exception ex) when (ex is ExternalException or ThreadStateException or InvalidOperationException or NotSupportedException)
        {
            return false;
        }
    }
}

internal static class Validation
{
    private static readonly Regex Email = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.CultureInvariant);

    public static bool IsEmail(string? text) => text is not null && Email.IsMatch(text.Trim());
}

/// <summary>.NET 8 Windows Forms members that .NET Framework 4.8 and Mono lack.</summary>
internal static class Compat
{
    private const int EmSetCueBanner = 0x1501;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, string lParam);

    extension(TextBox textBox)
    {
        /// <summary>The Windows cue banner shown while the box is empty.</summary>
        public string PlaceholderText
        {
            set
            {
                if (!OperatingSystem.IsWindows()) return;
                // EM_SETCUEBANNER with wParam 1 keeps the banner visible even while the box has
                // focus.
                void Show() => SendMessage(textBox.Handle, EmSetCueBanner, (IntPtr)1, value);
                // The banner belongs to the native handle, so it is resent each time a handle is
                // created and sent at once if one already exists.
                textBox.HandleCreated += (_, _) => Show();
                if (textBox.IsHandleCreated) Show();
            }
        }
    }
}
