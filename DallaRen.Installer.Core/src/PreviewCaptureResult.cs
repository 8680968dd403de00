namespace DallaRen.Installer;

/// <summary>One written preview capture: the PNG, its size in device pixels, the scale and DPI, and how it was rendered.</summary>
public sealed record PreviewCaptureResult(string Path, int Width, int Height, double Scale, uint Dpi, string Method);
