using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Desktop;

/// <summary>
/// Icons of applications by executable path, read once per path and kept frozen so any thread can
/// show them. A path that is empty, missing or has no icon resolves to null, which is cached too.
/// </summary>
internal sealed class ApplicationIconCache
{
    private static readonly ApplicationIconCache Shared = new();
    private readonly ConcurrentDictionary<string, ImageSource?> icons = new(StringComparer.OrdinalIgnoreCase);

    public static ApplicationIconCache Instance() => Shared;

    /// <summary>
    /// A packaged application with no executable path on record gets no icon: its id is accepted
    /// but only the path is read.
    /// </summary>
    public ImageSource? Resolve(string? executablePath, string? applicationUserModelId)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return null;
        }

        return icons.GetOrAdd(executablePath, Load);
    }

    private static ImageSource? Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon is null)
            {
                return null;
            }

            var image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }
}
