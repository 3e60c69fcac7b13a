/*
 * Builds the cat's shape geometry. Ellipse maps unit coordinates onto a rotated ellipse and
 * samples them into plain, wobbly-smoothed or spiky closed outlines. CatGeometry joins sampled
 * points into smooth closed curves and strokes straight limbs. Tail evaluates a cubic Bezier and
 * its normal, then produces a stroked path or a bumpy band outline. Ear only groups the paths, tip
 * and direction of one ear.
 */
namespace DeskPet;

/// <summary>楕円ボディ（角度付き）。輪郭パスも返す。</summary>
public record struct Ellipse(CGPoint c, double rx, double ry, double angle = 0)
{
    /// <summary>
    /// Declaring c as a field initialised from the parameter makes it a mutable field instead of
    /// the generated property.
    /// </summary>
    public CGPoint c = c;

    /// <summary>
    /// u scales along the rx axis and v along the ry axis; the offset is then rotated by the cosine
    /// and sine of angle and added to c.
    /// </summary>
    public CGPoint point(double u, double v)
    {
        var lx = u * rx;
        var ly = v * ry;
        var cos = G.cos(angle);
        var sin = G.sin(angle);
        return new CGPoint(c.x + lx * cos - ly * sin, c.y + lx * sin + ly * cos);
    }

    public CGMutablePath path(bool fluffy = false, double spiky = 0, bool curly = false)
    {
        // Styles are tested in the order curly, spiky, fluffy, so curly wins when several are set;
        // with none of them set, a true ellipse is returned.
        if (curly)
        {
            // The sample count grows with size and is forced even by integer /2*2, so 27 becomes
            // 26; even counts keep the alternating wobble regular around the seam.
            var n = G.max(26, (int)((rx + ry) * 1.1)) / 2 * 2;
            var pts = new List<CGPoint>();
            for (var i = 0; i < n; i++)
            {
                var a = (double)i / n * G.pi * 2;
                // Even samples push outward and odd samples pull inward, giving alternating bumps
                // that smoothClosed then rounds off.
                var wobble = i % 2 == 0 ? 1.1 : 0.96;
                pts.Add(point(G.cos(a) * wobble, G.sin(a) * wobble));
            }
            return CatGeometry.smoothClosed(pts);
        }
        if (spiky > 0)
        {
            // The wobble scales with spiky, so spiky 1 alternates radii of 1.13 and 0.96; straight
            // lines keep the tips sharp.
            var n = G.max(28, (int)((rx + ry) / 1.6)) / 2 * 2;
            var pts = new List<CGPoint>();
            for (var i = 0; i < n; i++)
            {
                var a = (double)i / n * G.pi * 2;
                var wobble = i % 2 == 0 ? 1 + 0.13 * spiky : 1 - 0.04 * spiky;
                pts.Add(point(G.cos(a) * wobble, G.sin(a) * wobble));
            }
            var p = new CGMutablePath();
            p.addLines(pts);
            p.closeSubpath();
            return p;
        }
        if (!fluffy)
        {
            // The rect is centred on the origin and placed by the transform, so c and angle
            // position the outline.
            var t = CGAffineTransform.translation(c.x, c.y).rotated(angle);
            return CGMutablePath.ellipse(new CGRect(-rx, -ry, rx * 2, ry * 2), t);
        }
        // The fluffy outline uses the same alternate-and-smooth scheme as curly, but with fewer
        // samples and a smaller outward push.
        var n2 = G.max(20, (int)((rx + ry) / 2.4)) / 2 * 2;
        var pts2 = new List<CGPoint>();
        for (var i = 0; i < n2; i++)
        {
            var a = (double)i / n2 * G.pi * 2;
            var wobble = i % 2 == 0 ? 1.07 : 0.96;
            pts2.Add(point(G.cos(a) * wobble, G.sin(a) * wobble));
        }
        return CatGeometry.smoothClosed(pts2);
    }
}

/// <summary>猫の形状生成（Swift extension Cat のうち純粋な幾何）。</summary>
public static class CatGeometry
{
    /// <summary>頂点を中点つきで結ぶ滑らかなクローズドパス。</summary>
    public static CGMutablePath smoothClosed(List<CGPoint> pts)
    {
        // The path starts at the midpoint of the last and first vertices. Each quadratic curve
        // then ends at the next midpoint with the vertex as its control point, so the curve passes
        // through the midpoints and not the vertices. The list must be non-empty.
        static CGPoint mid(CGPoint a, CGPoint b) => new CGPoint((a.x + b.x) / 2, (a.y + b.y) / 2);
        var path = new CGMutablePath();
        var n = pts.Count;
        path.move(mid(pts[n - 1], pts[0]));
        for (var i = 0; i < n; i++)
        {
            path.addQuadCurve(mid(pts[i], pts[(i + 1) % n]), pts[i]);
        }
        path.closeSubpath();
        return path;
    }

    public static CGMutablePath limb(CGPoint a, CGPoint b, double w)
    {
        var path = new CGMutablePath();
        path.move(a);
        // A segment shorter than 0.01 is nudged 0.01 in y so that it has nonzero length before
        // being stroked.
        path.addLine(a.dist(b) < 0.01 ? new CGPoint(b.x, b.y - 0.01) : b);
        return path.copy(w, CGLineCap.round, CGLineJoin.round, 2);
    }
}

/// <summary>しっぽ（ベジェ）。</summary>
public record struct Tail(CGPoint start, CGPoint c1, CGPoint c2, CGPoint end, double width)
{
    /// <summary>
    /// Cubic Bernstein weights; t=0.5 gives weights of 0.125, 0.375, 0.375 and 0.125.
    /// </summary>
    public CGPoint point(double t)
    {
        var mt = 1 - t;
        var a = mt * mt * mt;
        var b = 3 * mt * mt * t;
        var c = 3 * mt * t * t;
        var d = t * t * t;
        return new CGPoint(
            a * start.x + b * c1.x + c * c2.x + d * end.x,
            a * start.y + b * c1.y + c * c2.y + d * end.y);
    }

    public CGVector normal(double t)
    {
        // Takes a difference over t±0.02 clamped to [0,1], then turns the unit tangent (dx, dy)
        // into (-dy, dx).
        var p1 = point(G.max(0, t - 0.02));
        var p2 = point(G.min(1, t + 0.02));
        var v = (p2 - p1).normalized;
        return new CGVector(-v.dy, v.dx);
    }

    public CGMutablePath path
    {
        get
        {
            var p = new CGMutablePath();
            p.move(start);
            // End comes first here, followed by the two control points.
            p.addCurve(end, c1, c2);
            return p.copy(width, CGLineCap.round, CGLineJoin.round, 2);
        }
    }

    public CGMutablePath fuzzyPath(double spike = 1)
    {
        // Takes 23 samples from t=0 to 1 inclusive; taper narrows the first sample to 0.8 and the
        // last to 0.5 of full width.
        var n = 22;
        var outer = new List<CGPoint>();
        var inner = new List<CGPoint>();
        double[] bumps = {1.22, 0.86, 1.12, 0.9, 1.26, 0.84, 1.08};
        for (var i = 0; i <= n; i++)
        {
            var t = (double)i / n;
            var taper = i == n ? 0.5 : (i == 0 ? 0.8 : 1.0);
            var p = point(t);
            var nv = normal(t);
            // The inner side reads the bump table shifted by 3, so bumps on the two sides don't
            // line up. Spike 0 gives an even band of width/2 on each side.
            outer.Add(p + nv * (width / 2 * (1 + (bumps[i % bumps.Length] - 1) * spike) * taper));
            inner.Add(p - nv * (width / 2 * (1 + (bumps[(i + 3) % bumps.Length] - 1) * spike) * taper));
        }
        var p2 = new CGMutablePath();
        // Reversing inner and appending it makes the polygon run out along one side and back along
        // the other.
        inner.Reverse();
        outer.AddRange(inner);
        p2.addLines(outer);
        p2.closeSubpath();
        return p2;
    }
}

/// <summary>耳のパーツ（外形・内耳・先端・方向）。</summary>
public readonly record struct Ear(CGMutablePath path, CGMutablePath inner, CGPoint tip, CGVector dir);
