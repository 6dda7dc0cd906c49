/*
 * Unpacks a 32-bit ARGB value into a frozen brush, alpha in the top byte, blue in the lowest.
 */
using System.Windows.Media;

namespace AX.Ui;

/// <summary>Frozen brushes from 0xAARRGGBB, shared across threads.</summary>
public static class Paint
{
    public static SolidColorBrush Solid(uint argb)
    {
        // For example, 0x66FFFFFF gives alpha 0x66 over white.
        var brush = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        brush.Freeze();
        return brush;
    }
}
