using System.Windows;

namespace EVRARO;

/// <summary>The arithmetic of the viewer's transform box and its number fields.</summary>
public static class TransformGeometry
{
    /// <summary>A point turned about a centre by degrees, clockwise on screen.</summary>
    public static Point Turn(Point point, Point center, double degrees)
    {
        var (sin, cos) = Math.SinCos(degrees * Math.PI / 180);
        var (x, y) = (point.X - center.X, point.Y - center.Y);
        return new Point(center.X + x * cos - y * sin, center.Y + x * sin + y * cos);
    }

    public static double Round(double value, int decimals) => Math.Round(value, Math.Clamp(decimals, 0, 15), MidpointRounding.AwayFromZero);

    /// <summary>A property's value at the precision it is kept in: whole pixels, 0.1°, 0.001 of zoom and opacity.</summary>
    public static double Clean(TransformProperty property, double value) => Round(value, property switch
    {
        TransformProperty.PositionX or TransformProperty.PositionY => 0,
        TransformProperty.Rotation => 1,
        _ => 3,
    });
}
