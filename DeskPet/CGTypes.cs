/*
 * Provides small 2D geometry value types: vectors, sizes, rectangles and affine transforms.
 * Rectangles derive their edges from origin plus size, and a sentinel null rectangle with infinite
 * origin is handled specially by union and intersects. Transforms are combined through
 * concatenating, which the translatedBy, scaledBy and rotated helpers build on.
 */
using System;

namespace DeskPet
{
    /// <summary>
    /// Lightweight CoreGraphics-style value types so we can port AppKit code
    /// almost mechanically without dragging in SkiaSharp's SKPoint/SKRect.
    /// These map 1:1 to CGPoint/CGSize/CGRect in Foundation/CoreGraphics.
    /// </summary>
    public record struct CGVector(double dx, double dy)
    {
        public static readonly CGVector zero = new(0, 0);

        public static CGVector operator *(CGVector a, double k) => new(a.dx * k, a.dy * k);

        public static CGVector operator +(CGVector a, CGVector b) => new(a.dx + b.dx, a.dy + b.dy);

        public static CGVector operator -(CGVector a, CGVector b) => new(a.dx - b.dx, a.dy - b.dy);

        public double length => Math.Sqrt(dx * dx + dy * dy);

        public CGVector normalized
        {
            get
            {
                var l = length;
                // Vectors of length 1e-4 or less return zero rather than dividing by a tiny
                // length; (3,4) has length 5 and becomes (0.6,0.8).
                return l > 1e-4 ? new CGVector(dx / l, dy / l) : zero;
            }
        }
    }

    public record struct CGSize(double width, double height)
    {
        public static readonly CGSize zero = new(0, 0);
    }

    public record struct CGRect(double x, double y, double width, double height)
    {
        public static readonly CGRect zero = new(0, 0, 0, 0);

        /// <summary>
        /// The infinite origin marks the null rectangle, and isNull tests only x and y, so its
        /// width and height are ignored.
        /// </summary>
        public static readonly CGRect @null = new(double.PositiveInfinity, double.PositiveInfinity, 0, 0);

        public CGRect(CGPoint origin, CGSize size) : this(origin.x, origin.y, size.width, size.height) { }

        public bool isNull => double.IsPositiveInfinity(x) || double.IsPositiveInfinity(y);

        public CGPoint origin => new(x, y);
        public CGSize size => new(width, height);

        public double minX => x;
        public double maxX => x + width;
        public double midX => x + width / 2d;
        public double minY => y;
        public double maxY => y + height;
        public double midY => y + height / 2d;

        /// <summary>
        /// Min edges are inclusive and max edges exclusive, so (0,0,10,10) contains (0,0) but not
        /// (10,5).
        /// </summary>
        public bool contains(CGPoint p) => p.x >= minX && p.x < maxX && p.y >= minY && p.y < maxY;

        /// <summary>
        /// Strict comparisons mean rectangles that only share an edge do not intersect, and a null
        /// rectangle never intersects anything.
        /// </summary>
        public bool intersects(CGRect r) => !isNull && !r.isNull &&
            r.minX < maxX && r.maxX > minX && r.minY < maxY && r.maxY > minY;

        /// <summary>
        /// Positive amounts shrink both opposite sides: (0,0,10,10).insetBy(2,2) gives (2,2,6,6),
        /// while negative amounts grow it.
        /// </summary>
        public CGRect insetBy(double dx, double dy) => new(x + dx, y + dy, width - 2d * dx, height - 2d * dy);

        public CGRect offsetBy(double dx, double dy) => new(x + dx, y + dy, width, height);

        public CGRect union(CGRect r)
        {
            // Null acts as the empty element, so unions can start from @null; (0,0,2,2) with
            // (5,1,1,4) gives (0,0,6,5).
            if (isNull) return r;
            if (r.isNull) return this;
            var mnx = Math.Min(minX, r.minX);
            var mny = Math.Min(minY, r.minY);
            var mxx = Math.Max(maxX, r.maxX);
            var mxy = Math.Max(maxY, r.maxY);
            return new CGRect(mnx, mny, mxx - mnx, mxy - mny);
        }
    }

    /// <summary>
    /// 2D affine transform, mirrors CGAffineTransform for the subset of methods we use:
    /// translation(x:y:), scale(x:y:), concatenating, translated(by:), scaled(by:), rotated(by:).
    /// </summary>
    public record struct CGAffineTransform(double a, double b, double c, double d, double tx, double ty)
    {
        public static readonly CGAffineTransform identity = new(1, 0, 0, 1, 0, 0);

        public static CGAffineTransform translation(double x, double y) => new(1, 0, 0, 1, x, y);

        public static CGAffineTransform scale(double x, double y) => new(x, 0, 0, y, 0, 0);

        /// <summary>
        /// The angle is in radians, as Math.Cos and Math.Sin expect.
        /// </summary>
        public static CGAffineTransform rotation(double angle) =>
            new(Math.Cos(angle), Math.Sin(angle), -Math.Sin(angle), Math.Cos(angle), 0, 0);

        /// <summary>Returns self · t2 — i.e. apply self first, then t2 (Apple's convention).</summary>
        public CGAffineTransform concatenating(CGAffineTransform t2) => new(
            a * t2.a + b * t2.c,
            a * t2.b + b * t2.d,
            c * t2.a + d * t2.c,
            c * t2.b + d * t2.d,
            tx * t2.a + ty * t2.c + t2.tx,
            tx * t2.b + ty * t2.d + t2.ty);

        /// <summary>
        /// The new step runs before the existing transform: translation(3,0).scaledBy(2,2) maps
        /// (1,0) to (2,0), then to (5,0).
        /// </summary>
        public CGAffineTransform translatedBy(double x, double y) => translation(x, y).concatenating(this);

        public CGAffineTransform scaledBy(double x, double y) => scale(x, y).concatenating(this);

        public CGAffineTransform rotated(double by) => rotation(by).concatenating(this);
    }
}
