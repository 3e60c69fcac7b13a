/*
 * A drawing layer over SkiaSharp: a render-state value struct, a path builder wrapping SKPath, and
 * a drawing context wrapping SKCanvas with a stack of graphics states. Paths built with
 * CGMutablePath can be added to the context's pending path, which each fillPath, strokePath or
 * path clip consumes and then resets to empty. Graphics state is a value struct copied onto one
 * stack by both saveGState and beginTransparencyLayer, so restores and layer ends must unwind in
 * reverse order of their pushes. Every draw call builds a fresh SKPaint from the current state and
 * disposes it afterwards.
 */
namespace DeskPet;

using System;
using System.Collections.Generic;
using SkiaSharp;

/// <summary>
/// allCases returns the enum values from Enum.GetValues, sorted by underlying value. rawValue is
/// the member name from ToString.
/// </summary>
public static class CatPoseCases
{
    extension(CatPose p)
    {
        // Enum.GetValues allocates a new array on every access, so a caller can modify the result
        // without affecting later calls.
        public static CatPose[] allCases { get { return Enum.GetValues<CatPose>(); } }

        public string rawValue { get { return p.ToString(); } }
    }
}

// Pure state: which pose/expression/how much time has passed.
public record struct CatRenderState
{
    public CatPose pose;
    public CatExpression expression;
    public bool facingRight;
    public double phase;
    public double time;
    public CGVector look;
    public double tilt;
    public bool emptyBowl;
    public double tremble;
    /// <summary>
    /// Null means no spin value is set. It is the only optional field.
    /// </summary>
    public double? spin;

    /// <summary>
    /// Only new CatRenderState() gets these values; default(CatRenderState) and array elements skip
    /// this constructor and leave every field zeroed, with facingRight false.
    /// </summary>
    public CatRenderState()
    {
        pose = CatPose.sit;
        expression = CatExpression.normal;
        facingRight = true;
        phase = 0;
        time = 0;
        look = CGVector.zero;
        tilt = 0;
        emptyBowl = false;
        tremble = 0;
        spin = null;
    }
}

// CGPath/CGMutablePath — the mutable path-construction API, over a SkiaSharp SKPath.
public sealed class CGMutablePath
{
    /// <summary>
    /// The internal constructor stores the given SKPath without copying it, so the wrapper and the
    /// original share one object and edits through either show in both.
    /// </summary>
    internal readonly SKPath sk;
    public CGMutablePath() { sk = new SKPath(); }
    internal CGMutablePath(SKPath path) { sk = path; }

    public static CGMutablePath ellipse(CGRect r) { var p = new CGMutablePath(); p.addEllipse(r); return p; }
    /// <summary>
    /// The oval is added in the rectangle's own coordinates and then the whole path is transformed,
    /// so a rotation or skew in the transform tilts or shears the ellipse.
    /// </summary>
    public static CGMutablePath ellipse(CGRect r, CGAffineTransform transform)
    {
        var s = new SKPath();
        s.AddOval(toSK(r));
        var m = CGContext.toSK(transform);
        s.Transform(ref m);
        return new CGMutablePath(s);
    }
    public static CGMutablePath rect(CGRect r) { var p = new CGMutablePath(); p.addRect(r); return p; }
    public static CGMutablePath roundedRect(CGRect r, double cornerWidth, double cornerHeight)
    {
        var p = new CGMutablePath(); p.addRoundedRect(r, cornerWidth, cornerHeight); return p;
    }

    public bool isEmpty { get { return sk.IsEmpty; } }
    public CGPoint currentPoint { get { var p = sk.LastPoint; return new CGPoint(p.X, p.Y); } }
    /// <summary>
    /// TightBounds fits the curve extremes rather than the control points. An empty path reports
    /// CGRect.@null instead of a zero rectangle.
    /// </summary>
    public CGRect boundingBox
    {
        get
        {
            if (sk.IsEmpty) return CGRect.@null;
            var r = sk.TightBounds;
            return new CGRect(r.Left, r.Top, r.Width, r.Height);
        }
    }
    public CGRect boundingBoxOfPath { get { return boundingBox; } }

    /// <summary>
    /// Coordinates are narrowed from double to float here and in every path-building call.
    /// </summary>
    public void move(CGPoint to) { sk.MoveTo((float)to.x, (float)to.y); }
    public void addLine(CGPoint to) { sk.LineTo((float)to.x, (float)to.y); }
    public void addQuadCurve(CGPoint to, CGPoint control) { sk.QuadTo((float)control.x, (float)control.y, (float)to.x, (float)to.y); }
    public void addCurve(CGPoint to, CGPoint control1, CGPoint control2)
    { sk.CubicTo((float)control1.x, (float)control1.y, (float)control2.x, (float)control2.y, (float)to.x, (float)to.y); }
    public void closeSubpath() { sk.Close(); }
    /// <summary>
    /// The first point starts a new subpath and each later point adds a straight segment. The
    /// subpath is left open, and an empty list adds nothing.
    /// </summary>
    public void addLines(IReadOnlyList<CGPoint> between)
    {
        for (var i = 0; i < between.Count; i++)
        {
            if (i == 0) move(between[i]);
            else addLine(between[i]);
        }
    }
    public void addEllipse(CGRect r) { sk.AddOval(toSK(r)); }
    public void addRect(CGRect r) { sk.AddRect(toSK(r)); }
    public void addRoundedRect(CGRect r, double cornerWidth, double cornerHeight)
    { sk.AddRoundRect(toSK(r), (float)cornerWidth, (float)cornerHeight); }
    public void addArc(CGPoint center, double radius, double startAngle, double endAngle, bool clockwise)
    {
        // Skia can't sweep a full turn in one arc; normalise the sweep, emitting a full turn as
        // two half-turn arcs (joined at the start angle).
        var sweep = endAngle - startAngle;
        // With clockwise, the sweep is forced into −2π…0: start 0 and end π/2 gives −3π/2, the
        // long way round. Otherwise it is forced into 0…2π. Equal angles give a zero sweep, not a
        // full circle.
        if (clockwise) { while (sweep > 0) sweep -= 2 * Math.PI; if (sweep < -2 * Math.PI) sweep = -2 * Math.PI; }
        else { while (sweep < 0) sweep += 2 * Math.PI; if (sweep > 2 * Math.PI) sweep = 2 * Math.PI; }
        var oval = new SKRect((float)(center.x - radius), (float)(center.y - radius),
                              (float)(center.x + radius), (float)(center.y + radius));
        // A full turn is taken only when the angles differ by at least 2π, e.g. start 0 and end 2π
        // counter-clockwise; 1e-9 absorbs rounding.
        if (Math.Abs(sweep) >= 2 * Math.PI - 1e-9)
        {
            var start = (float)(startAngle * 180 / Math.PI);
            var dir = clockwise ? -180f : 180f;
            // With forceMoveTo false, ArcTo joins the current point to the arc's start with a
            // straight line.
            sk.ArcTo(oval, start, dir, false);
            sk.ArcTo(oval, start + dir, dir, false);
            return;
        }
        sk.ArcTo(oval, (float)(startAngle * 180 / Math.PI), (float)(sweep * 180 / Math.PI), false);
    }
    public void addPath(CGMutablePath other) { sk.AddPath(other.sk); }
    public void addPath(CGMutablePath other, CGAffineTransform transform)
    {
        var m = CGContext.toSK(transform);
        sk.AddPath(other.sk, ref m);
    }
    /// <summary>
    /// The new SKPath duplicates the geometry, so later edits to the copy leave this path
    /// untouched.
    /// </summary>
    public CGMutablePath copy() { return new CGMutablePath(new SKPath(sk)); }
    public CGMutablePath copy(CGAffineTransform t)
    {
        var s = new SKPath(sk);
        var m = CGContext.toSK(t);
        s.Transform(ref m);
        return new CGMutablePath(s);
    }
    public CGMutablePath copy(double strokingWithWidth, CGLineCap lineCap, CGLineJoin lineJoin, double miterLimit)
    {
        using var paint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = (float)strokingWithWidth,
                                        StrokeMiter = (float)miterLimit,
                                        StrokeCap = CGContext.toSK(lineCap), StrokeJoin = CGContext.toSK(lineJoin) };
        var outline = new SKPath();
        // The outline of the stroke is returned as a fillable path. A resolution scale of 8 makes
        // the curve approximation finer than the default.
        paint.GetFillPath(sk, outline, 8f);
        return new CGMutablePath(outline);
    }
    public bool contains(CGPoint p) { return sk.Contains((float)p.x, (float)p.y); }
    /// <summary>
    /// SKPath.Op returns null when the operation fails; union and subtraction then fall back to a
    /// copy of this path.
    /// </summary>
    public CGMutablePath union(CGMutablePath other) { return new CGMutablePath(sk.Op(other.sk, SKPathOp.Union) ?? new SKPath(sk)); }
    public CGMutablePath subtracting(CGMutablePath other) { return new CGMutablePath(sk.Op(other.sk, SKPathOp.Difference) ?? new SKPath(sk)); }
    /// <summary>
    /// On failure the intersection falls back to an empty path.
    /// </summary>
    public CGMutablePath intersection(CGMutablePath other) { return new CGMutablePath(sk.Op(other.sk, SKPathOp.Intersect) ?? new SKPath()); }

    internal static SKRect toSK(CGRect r) { return new SKRect((float)r.minX, (float)r.minY, (float)r.maxX, (float)r.maxY); }
}

// CGContext — the Core Graphics drawing context, as an immediate wrapper over SKCanvas. State
// (fill/stroke colour, line width, alpha, blend mode, shadow, interpolation quality) mirrors the
// CG graphics state. Backed by an owned offscreen surface, or draws directly into a given canvas.
public sealed class CGContext : IDisposable
{
    public readonly SKCanvas canvas;
    /// <summary>
    /// The surface is null when a canvas is wrapped; makeImage then returns null and Dispose does
    /// nothing. In that case width and height stay 0.
    /// </summary>
    private readonly SKSurface? surface;
    public readonly int width;
    public readonly int height;

    /// <summary>
    /// A struct, so pushing it onto the stack stores an independent copy that later setters cannot
    /// change.
    /// </summary>
    private struct State
    {
        public CGColor fill, stroke;
        public double lineWidth;
        public CGLineCap cap;
        public CGLineJoin join;
        public double alpha;
        public CGBlendMode blend;
        public bool hasShadow;
        public CGSize shadowOffset;
        public double shadowBlur;
        public CGColor shadowColor;
        public CGInterpolationQuality interpolation;
    }
    /// <summary>
    /// Starts with opaque black fill and stroke, line width 1, butt caps, miter joins, alpha 1,
    /// normal blend and no shadow. Interpolation keeps its enum default.
    /// </summary>
    private State st = new()
    {
        fill = new CGColor(0, 0, 0, 1), stroke = new CGColor(0, 0, 0, 1), lineWidth = 1,
        cap = CGLineCap.butt, join = CGLineJoin.miter, alpha = 1, blend = CGBlendMode.normal,
    };
    /// <summary>
    /// Shared by saveGState and beginTransparencyLayer. Their matching calls pop it in last-in,
    /// first-out order.
    /// </summary>
    private readonly Stack<State> stack = new();
    /// <summary>
    /// Counts only open transparency layers, so an unmatched endTransparencyLayer returns without
    /// popping.
    /// </summary>
    private readonly Stack<bool> layers = new();

    public CGInterpolationQuality interpolationQuality { get { return st.interpolation; } set { st.interpolation = value; } }
    /// <summary>
    /// The pending path for the next fill, stroke or clip. It is not part of the saved state, so
    /// saveGState and restoreGState leave it as it is.
    /// </summary>
    private SKPath path = new SKPath();

    // Wrap an existing canvas. Ownership stays with the caller.
    public CGContext(SKCanvas canvas) { this.canvas = canvas; }
    // An owned offscreen RGBA8 surface.
    public CGContext(int width, int height)
    {
        this.width = width;
        this.height = height;
        // Premultiplied RGBA8, cleared to transparent before any drawing.
        surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        canvas = surface!.Canvas;
        canvas.Clear(SKColors.Transparent);
    }
    public SKImage? makeImage() { return surface?.Snapshot(); }
    public void Dispose() { surface?.Dispose(); }

    // Quartz y-is-up convention: flip the y axis about the given height.
    public void yUp(double height) { translateBy(0, height); scaleBy(1, -1); }

    /// <summary>
    /// Saves both the CG state and the canvas state (matrix and clip), so restoreGState rewinds
    /// transforms and clips along with colours.
    /// </summary>
    public void saveGState()
    {
        stack.Push(st);
        canvas.Save();
    }
    public void restoreGState()
    {
        // Extra restores beyond the saves are ignored.
        if (stack.Count == 0) return;
        st = stack.Pop();
        canvas.Restore();
    }
    public void translateBy(double x, double y) { canvas.Translate((float)x, (float)y); }
    public void scaleBy(double x, double y) { canvas.Scale((float)x, (float)y); }
    public void rotate(double by) { canvas.RotateRadians((float)by); }
    public void concatenate(CGAffineTransform t)
    {
        var m = toSK(t);
        canvas.Concat(ref m);
    }
    /// <summary>
    /// Reads the SKMatrix back into CG order (a = ScaleX, b = SkewY, c = SkewX, d = ScaleY), the
    /// inverse of the toSK mapping below.
    /// </summary>
    public CGAffineTransform userSpaceToDeviceSpaceTransform
    {
        get
        {
            var m = canvas.TotalMatrix;
            return new CGAffineTransform(m.ScaleX, m.SkewY, m.SkewX, m.ScaleY, m.TransX, m.TransY);
        }
    }

    // CG graphics state that drawing picks up. Values are stored as CGColor; per-draw opacity
    // rides in alpha, multiplied at draw time.
    public void setFillColor(CGColor c) { st.fill = c; }
    public void setStrokeColor(CGColor c) { st.stroke = c; }
    public void setLineWidth(double w) { st.lineWidth = w; }
    public void setLineCap(CGLineCap c) { st.cap = c; }
    public void setLineJoin(CGLineJoin j) { st.join = j; }
    public void setAlpha(double a) { st.alpha = a; }
    public void setBlendMode(CGBlendMode m) { st.blend = m; }
    /// <summary>
    /// A null colour only turns the shadow off; the stored offset and blur keep their old values.
    /// </summary>
    public void setShadow(CGSize offset, double blur, CGColor? color)
    {
        if (color == null) { st.hasShadow = false; return; }
        st.hasShadow = true;
        st.shadowOffset = offset;
        st.shadowBlur = blur;
        st.shadowColor = color.Value;
    }

    // CG path construction, accumulating into the context's own path for the next
    // fill/stroke/clip.
    public void beginPath() { path = new SKPath(); }
    public void addPath(CGMutablePath p) { path.AddPath(p.sk); }
    public void move(CGPoint to) { path.MoveTo((float)to.x, (float)to.y); }
    public void addLine(CGPoint to) { path.LineTo((float)to.x, (float)to.y); }
    public void addQuadCurve(CGPoint to, CGPoint control) { path.QuadTo((float)control.x, (float)control.y, (float)to.x, (float)to.y); }
    public void addCurve(CGPoint to, CGPoint control1, CGPoint control2)
    { path.CubicTo((float)control1.x, (float)control1.y, (float)control2.x, (float)control2.y, (float)to.x, (float)to.y); }
    public void closePath() { path.Close(); }
    public void addEllipse(CGRect r) { path.AddOval(CGMutablePath.toSK(r)); }
    public void addRect(CGRect r) { path.AddRect(CGMutablePath.toSK(r)); }
    /// <summary>
    /// Wraps the pending path without copying it, so the arc is appended directly to the path the
    /// next fill or stroke uses.
    /// </summary>
    public void addArc(CGPoint center, double radius, double startAngle, double endAngle, bool clockwise)
    {
        var p = new CGMutablePath(path);
        p.addArc(center, radius, startAngle, endAngle, clockwise);
    }

    public void fillPath(CGPathFillRule rule = CGPathFillRule.winding)
    {
        path.FillType = rule == CGPathFillRule.evenOdd ? SKPathFillType.EvenOdd : SKPathFillType.Winding;
        using (var paint = fillPaint()) canvas.DrawPath(path, paint);
        path = new SKPath();
    }
    public void strokePath()
    {
        using (var paint = strokePaint()) drawStroke(path, paint);
        path = new SKPath();
    }
    // Strokes thinner than one device pixel are turned into their fill outline, computed at
    // device resolution, and drawn as a fill.
    private void drawStroke(SKPath p, SKPaint paint)
    {
        // area is √|det| of the canvas matrix, the mean linear scale. At a uniform scale of 0.25,
        // a width-2 stroke covers 0.5 device pixels and takes the outline path.
        var m = canvas.TotalMatrix;
        var area = Math.Sqrt(Math.Abs(m.ScaleX * m.ScaleY - m.SkewX * m.SkewY));
        if (paint.StrokeWidth * area >= 1) { canvas.DrawPath(p, paint); return; }
        using var outline = new SKPath();
        // The resolution scale is at least 1, so small-scale outlines are never approximated more
        // coarsely than at unit scale.
        paint.GetFillPath(p, outline, (float)Math.Max(1, area));
        paint.Style = SKPaintStyle.Fill;
        canvas.DrawPath(outline, paint);
    }
    public void clip(CGPathFillRule rule = CGPathFillRule.winding)
    {
        path.FillType = rule == CGPathFillRule.evenOdd ? SKPathFillType.EvenOdd : SKPathFillType.Winding;
        // Antialiased and intersected with any earlier clip. It stays in force until a
        // restoreGState that undoes an earlier save.
        canvas.ClipPath(path, SKClipOperation.Intersect, true);
        path = new SKPath();
    }
    public void clip(CGRect r) { canvas.ClipRect(CGMutablePath.toSK(r), SKClipOperation.Intersect, true); }

    public void fill(CGRect r) { using (var paint = fillPaint()) canvas.DrawRect(CGMutablePath.toSK(r), paint); }
    /// <summary>
    /// The Clear blend mode zeroes every pixel in the rectangle, whatever the fill colour, alpha or
    /// shadow.
    /// </summary>
    public void clear(CGRect r)
    {
        using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, BlendMode = SKBlendMode.Clear })
            canvas.DrawRect(CGMutablePath.toSK(r), paint);
    }
    public void fillEllipse(CGRect r) { using (var paint = fillPaint()) canvas.DrawOval(CGMutablePath.toSK(r), paint); }
    public void strokeEllipse(CGRect r)
    {
        using var paint = strokePaint();
        using var p = new SKPath();
        p.AddOval(CGMutablePath.toSK(r));
        drawStroke(p, paint);
    }
    public void stroke(CGRect r)
    {
        using var paint = strokePaint();
        using var p = new SKPath();
        p.AddRect(CGMutablePath.toSK(r));
        drawStroke(p, paint);
    }

    // Image draw: CGContext image origin is bottom-left — place the image's top-left at r's
    // bottom-left corner, y-flipped. Interpolation and blend mode come from graphics state.
    public void draw(SKImage image, CGRect r)
    {
        using var paint = new SKPaint { IsAntialias = true, BlendMode = toSK(st.blend) };
        // A white paint colour carries the state alpha, so only the image's opacity is scaled and
        // its colours are unchanged.
        paint.Color = new SKColor(255, 255, 255, (byte)Math.Round(255 * Math.Clamp(st.alpha, 0, 1)));
        // Only none picks nearest-neighbour sampling. Every other quality uses linear filtering
        // with mipmaps.
        var sampling = interpolationQuality == CGInterpolationQuality.none
            ? new SKSamplingOptions(SKFilterMode.Nearest)
            : new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);
        canvas.Save();
        // Image row 0 lands at maxY and the last row at minY. For r = (10, 20, 30, 40) the top row
        // is at y 60 and the bottom at y 20, which looks upright under a y-up CTM.
        canvas.Translate((float)r.minX, (float)r.maxY);
        canvas.Scale(1, -1);
        canvas.DrawImage(image, new SKRect(0, 0, (float)r.width, (float)r.height), sampling, paint);
        canvas.Restore();
    }

    // Transparency layer: everything drawn between begin/end composites as one unit at the
    // current alpha on end, with the current shadow applied to that composite once.
    public void beginTransparencyLayer() { beginTransparencyLayer(CGRect.@null); }
    /// <summary>
    /// The composite paint is built from the state before it is pushed and reset, so the outer
    /// alpha, blend and shadow apply once when the layer is merged.
    /// </summary>
    public void beginTransparencyLayer(CGRect r)
    {
        using var paint = new SKPaint { IsAntialias = true, BlendMode = toSK(st.blend) };
        paint.Color = new SKColor(255, 255, 255, (byte)Math.Round(255 * Math.Clamp(st.alpha, 0, 1)));
        using var shadow = shadowFilter();
        if (shadow != null) paint.ImageFilter = shadow;
        stack.Push(st);
        // A null rectangle, or one with an infinite side, gives an unbounded layer; otherwise
        // drawing in the layer is bounded by r.
        if (r.isNull || double.IsInfinity(r.width) || double.IsInfinity(r.height)) canvas.SaveLayer(paint);
        else canvas.SaveLayer(CGMutablePath.toSK(r), paint);
        layers.Push(true);
        // Inside the layer: the composite paint carries alpha/shadow/blend, children draw plain.
        st.alpha = 1;
        st.hasShadow = false;
        st.blend = CGBlendMode.normal;
    }
    /// <summary>
    /// The state stack is shared with saveGState, so every saveGState made inside the layer should
    /// be restored before this call, or it would pop the wrong entry.
    /// </summary>
    public void endTransparencyLayer()
    {
        if (layers.Count == 0) return;
        layers.Pop();
        st = stack.Pop();
        canvas.Restore();
    }

    // Shadow as a drop-shadow filter: σ = blur × 0.5, blur and offset divided by the CTM's
    // scale, and the offset's y flipped unless the CTM is y-up (negative ScaleY).
    private SKImageFilter? shadowFilter()
    {
        if (!st.hasShadow) return null;
        var m = canvas.TotalMatrix;
        // The scale is the length of the matrix's x basis vector, floored at 1e-6 to avoid
        // dividing by zero. At a y-up scale of 2 (ScaleY −2), blur 4 gives σ 1, and offset (3, −3)
        // gives dx 1.5 and dy −1.5; without the flip, dy would be +1.5.
        var scale = Math.Max(1e-6, Math.Sqrt(m.ScaleX * m.ScaleX + m.SkewY * m.SkewY));
        var sigma = (float)(st.shadowBlur * 0.5 / scale);
        var dx = (float)(st.shadowOffset.width / scale);
        var dy = (float)(st.shadowOffset.height / scale) * (m.ScaleY < 0 ? 1f : -1f);
        // Only the shadow colour's own alpha is used; the state alpha reaches the shadow through
        // the paint that carries this filter.
        return SKImageFilter.CreateDropShadow(dx, dy, sigma, sigma, toSK(st.shadowColor, 1));
    }

    /// <summary>
    /// The caller owns the returned paint and must dispose it.
    /// </summary>
    private SKPaint fillPaint()
    {
        var paint = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Fill, BlendMode = toSK(st.blend),
            ColorF = toSKF(st.fill, st.alpha),
        };
        if (st.hasShadow) { using var shadow = shadowFilter(); paint.ImageFilter = shadow; }
        return paint;
    }
    private SKPaint strokePaint()
    {
        var paint = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke, BlendMode = toSK(st.blend),
            StrokeWidth = (float)st.lineWidth, StrokeMiter = 10f,
            StrokeCap = toSK(st.cap), StrokeJoin = toSK(st.join),
            ColorF = toSKF(st.stroke, st.alpha),
        };
        if (st.hasShadow) { using var shadow = shadowFilter(); paint.ImageFilter = shadow; }
        return paint;
    }

    /// <summary>
    /// Any unlisted cap maps to Butt, and any unlisted join to Miter.
    /// </summary>
    internal static SKStrokeCap toSK(CGLineCap c) { return c == CGLineCap.round ? SKStrokeCap.Round : (c == CGLineCap.square ? SKStrokeCap.Square : SKStrokeCap.Butt); }
    internal static SKStrokeJoin toSK(CGLineJoin j) { return j == CGLineJoin.round ? SKStrokeJoin.Round : (j == CGLineJoin.bevel ? SKStrokeJoin.Bevel : SKStrokeJoin.Miter); }
    /// <summary>
    /// Row-major [a c tx; b d ty; 0 0 1] gives the same mapping as CGPoint.applying.
    /// </summary>
    internal static SKMatrix toSK(CGAffineTransform t) { return new SKMatrix((float)t.a, (float)t.c, (float)t.tx, (float)t.b, (float)t.d, (float)t.ty, 0, 0, 1); }
    /// <summary>
    /// The colour's alpha is multiplied by the given alpha and clamped to 0–1: a = 0.8 with state
    /// alpha 0.5 gives 0.4.
    /// </summary>
    internal static SKColorF toSKF(CGColor c, double alpha) { return new SKColorF((float)c.r, (float)c.g, (float)c.b, (float)Math.Clamp(c.a * alpha, 0, 1)); }
    internal static SKColor toSK(CGColor c, double alpha) { return (SKColor)toSKF(c, alpha); }
    /// <summary>
    /// normal, and any mode not listed, falls back to source-over.
    /// </summary>
    private static SKBlendMode toSK(CGBlendMode m)
    {
        switch (m)
        {
            case CGBlendMode.destinationOut: return SKBlendMode.DstOut;
            case CGBlendMode.sourceAtop: return SKBlendMode.SrcATop;
            case CGBlendMode.multiply: return SKBlendMode.Multiply;
            case CGBlendMode.clear: return SKBlendMode.Clear;
            case CGBlendMode.copy: return SKBlendMode.Src;
            default: return SKBlendMode.SrcOver;
        }
    }
}
