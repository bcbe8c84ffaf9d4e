/*
 * Stand-in for System.Drawing.Image of the Windows desktop, used only by the tests on Linux, where
 * GDI+ is absent. It keeps the members that the program calls and decodes with SkiaSharp; bytes
 * that don't decode throw ArgumentException, as GDI+ does.
 */
using SkiaSharp;

namespace System.Drawing;

public sealed class Image : IDisposable
{
    private readonly SKBitmap bitmap;

    private Image(SKBitmap bitmap) => this.bitmap = bitmap;

    public int Width => bitmap.Width;

    public int Height => bitmap.Height;

    public static Image FromStream(Stream stream, bool useEmbeddedColorManagement, bool validateImageData) =>
        new(SKBitmap.Decode(stream) ?? throw new ArgumentException("Parameter is not valid."));

    public void Dispose() => bitmap.Dispose();
}
