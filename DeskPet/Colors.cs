/*
 * Defines the color values used for drawing: RGB converts to a CGColor with chosen alpha, blends
 * toward another color and gives a weighted luminance.
 */
namespace DeskPet;

public readonly record struct RGB(double r, double g, double b)
{
    public CGColor cg => new(r, g, b, 1);
    public CGColor cgAlpha(double alpha) => new(r, g, b, alpha);
    /// <summary>
    /// The blend is linear: t = 0 returns this color and t = 1 returns o.
    /// </summary>
    public RGB mix(RGB o, double t) => new(r + (o.r - r) * t, g + (o.g - g) * t, b + (o.b - b) * t);
    public double luminance => 0.299 * r + 0.587 * g + 0.114 * b;
}

public record struct CGColor(double r, double g, double b, double a = 1)
{
    public static CGColor gray(double gray, double alpha = 1) => new(gray, gray, gray, alpha);
}
