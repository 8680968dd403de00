/*
 * Renders a loaded WinUI window, or one element inside it, to a PNG at the preview's capture path
 * and writes a JSON file describing that capture. Capture keeps one lazily started task per
 * PreviewContext, so repeated calls share the same result. CaptureCore waits for the element to
 * load, lays it out twice around a pause, renders it to pixels, encodes them, and records size,
 * scale and window DPI before reporting success to the preview.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace DallaRen.Installer;

public static class PreviewCapture
{
    /// <summary>
    /// Entries are keyed weakly, so each one goes away with its context, and the Lazy wrapper lets
    /// the capture factory run only once per context.
    /// </summary>
    private static readonly ConditionalWeakTable<PreviewContext, Lazy<Task<PreviewCaptureResult>>> captures = new();
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
    /// <summary>
    /// Every call for the same preview returns the same cached task, even a faulted one, so a
    /// failed capture is not run again.
    /// </summary>
    public static Task<PreviewCaptureResult> Capture(Window window, PreviewContext preview, FrameworkElement? surface = null) => captures.GetValue(preview, value => new Lazy<Task<PreviewCaptureResult>>(() => CaptureCore(window, value, surface)!)).Value;
    private static async Task<PreviewCaptureResult?> CaptureCore(Window window, PreviewContext preview, FrameworkElement? surface)
    {
        if (preview.CapturePath is null) return null;
        if (window.Content is not FrameworkElement root || !root.IsLoaded || root.XamlRoot is null) throw new InvalidOperationException("PREVIEW_CAPTURE_REQUIRES_MOUNTED_ROOT");
        // Polls up to 50 times at 20 ms, roughly one second, before the check below gives up.
        if (surface is not null) for (var i = 0; i < 50 && (!surface.IsLoaded || surface.XamlRoot is null); i++) await Task.Delay(20);
        if (surface is not null && (!surface.IsLoaded || surface.XamlRoot is null)) throw new InvalidOperationException("PREVIEW_CAPTURE_REQUIRES_MOUNTED_SURFACE");
        else if (surface is not null) root = surface;
        root.UpdateLayout();
        // Layout runs again after the pause so the size read below includes any changes made
        // during it.
        await Task.Delay(300);
        root.UpdateLayout();
        var scale = root.XamlRoot.RasterizationScale;
        // For example, 1001 wide at scale 1.25 gives 1251.25, rounded up to 1252; checked throws
        // on overflow instead of wrapping.
        var width = checked((int)Math.Ceiling(root.ActualWidth * scale));
        var height = checked((int)Math.Ceiling(root.ActualHeight * scale));
        if (width <= 0 || height <= 0 || width > 8192 || height > 8192) throw new InvalidOperationException("PREVIEW_CAPTURE_BOUNDS_INVALID");
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(root);
        if (bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0) throw new InvalidOperationException("PREVIEW_CAPTURE_EMPTY");
        var pixels = await bitmap.GetPixelsAsync();
        var bytes = new byte[(int)pixels.Length];
        using (var reader = DataReader.FromBuffer(pixels)) reader.ReadBytes(bytes);
        var path = Path.GetFullPath(preview.CapturePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(path)!);
        var file = await folder.CreateFileAsync(Path.GetFileName(path), CreationCollisionOption.ReplaceExisting);
        // Dimensions come from the rendered bitmap, not the sizes computed above, and DPI is 96
        // times the scale, such as 120 at 1.25.
        using (var stream = await file.OpenAsync(FileAccessMode.ReadWrite)) { var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream); encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96 * scale, 96 * scale, bytes); await encoder.FlushAsync(); }
        var dpi = GetDpiForWindow(WindowNative.GetWindowHandle(window));
        var result = new PreviewCaptureResult(path, bitmap.PixelWidth, bitmap.PixelHeight, scale, dpi, surface is null ? "mounted-winui-render-target-bitmap" : "mounted-winui-element-render-target-bitmap");
        // ChangeExtension replaces only the last extension, so shot.png pairs with
        // shot.capture.json.
        var metadataPath = Path.ChangeExtension(path, ".capture.json");
        var metadata = JsonSerializer.Serialize(new { schema = 1, passed = true, preview.Scenario, preview.Page, capturedAt = DateTimeOffset.UtcNow, result, theme = root.ActualTheme.ToString(), root.ActualWidth, root.ActualHeight, activationStarted = false, actionEnabled = false }, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(metadataPath, metadata);
        // Reached only after both files are written, so any earlier exception leaves this
        // uncalled.
        preview.CaptureSucceeded();
        return result;
    }
}
