using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AX.Ui;

/// <summary>The preview engine's frames on a WPF bitmap.</summary>
public static class PreviewBitmap
{
    /// <summary>A BGRA bitmap of the engine's canvas.</summary>
    public static WriteableBitmap Create(PreviewEngine engine) =>
        new(Math.Max(2, engine.Width), Math.Max(2, engine.Height), 96, 96, PixelFormats.Bgra32, null);

    /// <summary>Copies the engine's latest frame in; the frame copied, or the engine's current frame when none of this size is there.</summary>
    public static long Present(PreviewEngine engine, WriteableBitmap bitmap)
    {
        bitmap.Lock();
        try
        {
            var frame = engine.CopyFrame(bitmap.BackBuffer, bitmap.BackBufferStride, bitmap.PixelWidth, bitmap.PixelHeight);
            if (frame < 0) return engine.CurrentFrame;
            bitmap.AddDirtyRect(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
            return frame;
        }
        finally { bitmap.Unlock(); }
    }
}
