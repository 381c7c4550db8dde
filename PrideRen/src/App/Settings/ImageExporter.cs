/*
 * Renders a window's content into a bitmap at the window's DPI and writes it as a single-frame
 * PNG, creating the folder and replacing any existing file.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Settings;

/// <summary>The capture runs' window images: a window rendered at its DPI and saved as PNG.</summary>
internal static class ImageExporter
{
    public static void Save(Window window, string path)
    {
        // Layout runs first so that ActualWidth and ActualHeight are current before they are
        // measured.
        window.UpdateLayout();
        var dpi = VisualTreeHelper.GetDpi(window);
        var content = window.Content as Visual ?? window;
        var size = window.Content is FrameworkElement element ? new Size(element.ActualWidth, element.ActualHeight) : new Size(window.ActualWidth, window.ActualHeight);
        // The pixel size is the layout size times the DPI scale, rounded up and at least 1. For
        // example, 800.4 x 600 at scale 1.5 gives 1201 x 900.
        var bitmap = new RenderTargetBitmap(
            Math.Max(1, (int)Math.Ceiling(size.Width * dpi.DpiScaleX)),
            Math.Max(1, (int)Math.Ceiling(size.Height * dpi.DpiScaleY)),
            dpi.PixelsPerInchX,
            dpi.PixelsPerInchY,
            PixelFormats.Pbgra32);
        bitmap.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
