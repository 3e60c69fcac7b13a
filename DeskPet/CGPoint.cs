/*
 * Point value type with vector arithmetic, interpolation, distance and affine mapping; every
 * operation returns a new point or vector and leaves the receiver unchanged.
 */
namespace DeskPet;

using System;

// CGGeometry — plain value types mirroring the CoreGraphics structs the drawing code uses.
public record struct CGPoint(double x, double y)
{
    public static CGPoint operator +(CGPoint a, CGVector b) { return new CGPoint(a.x + b.dx, a.y + b.dy); }
    public static CGPoint operator -(CGPoint a, CGVector b) { return new CGPoint(a.x - b.dx, a.y - b.dy); }
    public static CGVector operator -(CGPoint a, CGPoint b) { return new CGVector(a.x - b.x, a.y - b.y); }
    /// <summary>
    /// Linear blend from this point to b: t = 0.5 from (0, 0) to (10, 4) gives (5, 2), and t
    /// outside 0–1 extrapolates along the line.
    /// </summary>
    public readonly CGPoint lerp(CGPoint b, double t) { return new CGPoint(x + (b.x - x) * t, y + (b.y - y) * t); }
    public readonly double dist(CGPoint b) { return Math.Sqrt((x - b.x) * (x - b.x) + (y - b.y) * (y - b.y)); }
    public readonly CGPoint applying(CGAffineTransform t) { return new CGPoint(t.a * x + t.c * y + t.tx, t.b * x + t.d * y + t.ty); }
    public static readonly CGPoint zero = new(0, 0);
}
