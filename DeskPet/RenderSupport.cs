/*
 * Provides drawing helpers on SkiaSharp. stride yields evenly spaced values, and cgGray converts a
 * gamma 1.8 gray level to sRGB. The text helpers resolve a typeface once per weight from a list of
 * candidate families, then measure or draw strings with a font built from it.
 */
using SkiaSharp;

namespace DeskPet;

/// Geometry + text helpers.
public static class RenderSupport
{
    public static IEnumerable<double> stride(double from, double through, double by)
    {
        for (var i = 0; ; i++)
        {
            // Each value is computed as from + i × by rather than by repeated addition, so
            // rounding error does not build up; stride(0, 1, 0.25) yields 0, 0.25, 0.5, 0.75 and
            // 1.
            var v = Math.FusedMultiplyAdd(i, by, from);
            if (by > 0 ? v > through : v < through) yield break;
            yield return v;
        }
    }

    /// CG device gray: gamma 1.8 gray re-encoded as sRGB.
    public static CGColor cgGray(double gray, double alpha)
    {
        // For example, gray 0.5 becomes about 0.287 in linear light and about 0.572 after sRGB
        // encoding.
        var lin = Math.Pow(Math.Clamp(gray, 0, 1), 1.8);
        var srgb = lin <= 0.0031308 ? 12.92 * lin : 1.055 * Math.Pow(lin, 1.0 / 2.4) - 0.055;
        return new CGColor(srgb, srgb, srgb, alpha);
    }

    // MARK: - Text

    private static readonly Dictionary<bool, SKTypeface> typefaces = new();

    private static SKTypeface typeface(bool semibold)
    {
        // The bool key stands for the weight, so each weight is resolved once and then reused.
        if (typefaces.TryGetValue(semibold, out var cached)) return cached;
        var weight = semibold ? SKFontStyleWeight.SemiBold : SKFontStyleWeight.Normal;
        SKTypeface? tf = null;
        foreach (var family in new[] { ".AppleSystemUIFont", "Segoe UI", "Helvetica Neue", "Arial" })
        {
            var t = SKTypeface.FromFamilyName(family, weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
            // A candidate is accepted only when the returned family name matches the request,
            // ignoring case; otherwise the next family is tried.
            if (t != null && string.Equals(t.FamilyName, family, StringComparison.OrdinalIgnoreCase))
            {
                tf = t;
                break;
            }
        }

        // If no listed family matches, the platform default for the weight is used, then
        // SKTypeface.Default.
        tf ??= SKTypeface.FromFamilyName(null, weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright) ?? SKTypeface.Default;
        typefaces[semibold] = tf;
        return tf;
    }

    private static SKFont font(double size, bool semibold) => new(typeface(semibold), (float)size, 1, 0)
    {
        Subpixel = true,
        Edging = SKFontEdging.Antialias,
    };

    public static CGSize textSize(string s, double fontSize, bool semibold = false)
    {
        using var f = font(fontSize, semibold);
        var m = f.Metrics;
        // Skia's ascent is negative, so descent minus ascent plus leading is the full line height,
        // rounded up.
        return new CGSize(f.MeasureText(s), Math.Ceiling(m.Descent - m.Ascent + m.Leading));
    }

    /// Draws with a flipped y axis at `at`, the baseline lifted by the font's descent.
    public static void drawText(CGContext ctx, string s, CGPoint at, double fontSize, CGColor color, bool semibold = false)
    {
        using var f = font(fontSize, semibold);
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, ColorF = CGContext.toSKF(color, 1) };
        var c = ctx.canvas;
        // Save and Restore keep the translate and flip local to this call.
        c.Save();
        c.Translate((float)at.x, (float)at.y);
        // Flipping y back makes the glyphs upright; drawing at -descent puts the bottom of the
        // descenders at `at`.
        c.Scale(1f, -1f);
        c.DrawText(s, 0f, -f.Metrics.Descent, SKTextAlign.Left, f, paint);
        c.Restore();
    }
}
