/*
 * Supplies the logo image and window icon from files or embedded resources and returns null when
 * none is present. LoadLogo copies the embedded PNG into a standalone bitmap. Its overload redraws
 * that copy with near-white pixels keyed out to transparency. LoadIcon walks the file paths that
 * IconFileCandidates yields lazily, skips any that are missing or fail to load, and only then
 * tries the embedded icon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
namespace IPVideoTranscoder.UI;
internal static class Branding
{
    public static Image? LoadLogo()
    {
        using var stream = typeof(Branding).Assembly.GetManifestResourceStream("IPVideoTranscoder.Branding.Logo.png"); if (stream is null) return null;
        // Image.FromStream needs its stream to stay open for the image's lifetime, so the pixels
        // are copied into a new Bitmap before the image and stream are disposed.
        using var image = Image.FromStream(stream); return new Bitmap(image);
    }
    /// <summary>Loads the logo with its light grey background keyed out to transparency.</summary>
    public static Image? LoadLogo(Color background)
    {
        using var source = LoadLogo(); if (source is null) return null;
        var image = new Bitmap(source.Width, source.Height); using var graphics = Graphics.FromImage(image);
        graphics.Clear(Color.Transparent);
        using var attributes=new ImageAttributes();
        // Any pixel whose red, green and blue each lie between 238 and 255 is skipped and so stays
        // transparent on the cleared canvas.
        attributes.SetColorKey(Color.FromArgb(238,238,238),Color.White);
        graphics.DrawImage(source,new Rectangle(0,0,image.Width,image.Height),0,0,source.Width,source.Height,GraphicsUnit.Pixel,attributes);
        return image;
    }
    /// <summary>Loads the window icon from disk, falling back to the embedded icon resource.</summary>
    public static Icon? LoadIcon()
    {
        foreach (var path in IconFileCandidates())
        {
            try
            {
                // File.Exists skips absent paths, and an unreadable or invalid icon file throws,
                // which moves the loop on to the next candidate.
                if (File.Exists(path)) return new Icon(path);
            }
            catch { /* try the next candidate */ }
        }

        try
        {
            using var stream = typeof(Branding).Assembly.GetManifestResourceStream("IPVideoTranscoder.Branding.AppIcon.ico");
            if (stream is null) return null;
            using var icon = new Icon(stream);
            // The clone outlives the stream-backed icon, which is disposed when the using scope
            // ends.
            return (Icon)icon.Clone();
        }
        catch { return null; }
    }

    private static IEnumerable<string> IconFileCandidates()
    {
        // Icon files are looked up beside the application base directory first,
        // then beside the running executable.
        var baseDirectory = AppContext.BaseDirectory;
        // In each directory the _v2 file name is tried before the plain one.
        yield return Path.Combine(baseDirectory, "IPTranscoderPro_v2.ico");
        yield return Path.Combine(baseDirectory, "IPTranscoderPro.ico");
        var processPath = Environment.ProcessPath;
        // The executable's directory is offered only when both the process path and its directory
        // are known.
        if (!string.IsNullOrWhiteSpace(processPath))
        {
            var executableDirectory = Path.GetDirectoryName(processPath);
            if (!string.IsNullOrWhiteSpace(executableDirectory))
            {
                yield return Path.Combine(executableDirectory, "IPTranscoderPro_v2.ico");
                yield return Path.Combine(executableDirectory, "IPTranscoderPro.ico");
            }
        }
    }
}
