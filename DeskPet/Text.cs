using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace DeskPet;

/// <summary>
/// Text primitives.
///
/// Sizing and drawing both use the advances of the resolved face, so measurement and
/// drawing agree.
///
/// Codepoint fallback chain:
///   1. Preferred typeface (UI family for the requested weight)
///   2. If the glyph is missing or emoji is wanted: a face matched by the font manager for the codepoint
///   3. Emoji: the emoji family (Segoe UI Emoji / Apple Color Emoji / Noto Color Emoji)
/// </summary>
public static class Fonts
{
    public static string uiFamily   = OperatingSystem.IsWindows() ? "Segoe UI"     : OperatingSystem.IsMacOS() ? "Helvetica Neue" : "DejaVu Sans";
    public static string emojiFamily = OperatingSystem.IsWindows() ? "Segoe UI Emoji" : OperatingSystem.IsMacOS() ? "Apple Color Emoji" : "Noto Color Emoji";

    private static readonly Dictionary<(string family, int weight), SKTypeface> faces = new();
    private static readonly Dictionary<int, SKTypeface> fallbacks = new();
    private static SKTypeface? emojiFace;
    public static SKTypeface face(TextWeight weight)
    {
        var key = (uiFamily, (int)weight);
        if (!faces.TryGetValue(key, out var f))
        {
            // A missing family falls back to the default face, and that face is cached under the
            // key.
            f = SKTypeface.FromFamilyName(uiFamily, (SKFontStyleWeight)weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                ?? SKTypeface.Default;
            faces[key] = f;
        }
        return f;
    }

    public static SKTypeface emoji => emojiFace ??= SKTypeface.FromFamilyName(emojiFamily) ?? SKTypeface.Default;

    /// Find a typeface that carries `cp`. Used for per-run fallback so a line
    /// mixing ASCII, 🐱, and ☕ still sizes & wraps as a whole.
    ///
    /// preferEmoji: when the text contains variation selector 16 (U+FE0F),
    /// force emoji font even if the base char also exists in the UI font
    /// (e.g. U+2764 ❤️ — the UI font has ❤ but the user wants the colour glyph).
    ///
    /// Fallback chain:
    ///   1. preferEmoji and the emoji face has the glyph → emoji face
    ///   2. a face matched by the font manager for the codepoint (cached)
    ///   3. no match → emoji face if it has the glyph, otherwise the default face
    public static SKTypeface fallback(int codepoint, bool preferEmoji)
    {
        if (preferEmoji && emoji.GetGlyph(codepoint) != 0)
            return emoji;

        if (!fallbacks.TryGetValue(codepoint, out var f))
        {
            // Find an installed face that has this glyph.
            f = SKFontManager.Default.MatchCharacter(codepoint);
            // Null results are cached too, so a codepoint no installed face supports is only
            // matched once.
            fallbacks[codepoint] = f;
        }

        if (f is not null)
            return f;

        // No face supports this codepoint — use the emoji font as last resort so
        // we don't try to render .notdef on something like a planet sign.
        if (emoji.GetGlyph(codepoint) == 0)
            return SKTypeface.Default;   // nothing to render but prevent tofu

        return emoji;
    }

    public static bool isEmoji(int cp)
    {
        // Quick check against common emoji ranges
        return (cp >= 0x1F000)
            || (cp >= 0x2600  && cp <= 0x26FF)  // misc symbols
            || (cp >= 0x2700  && cp <= 0x27BF)  // dingbats
            || (cp >= 0x2B00  && cp <= 0x2BFF)  // misc symbols and arrows
            || (cp >= 0x2300  && cp <= 0x23FF)  // misc technical
            || (cp == 0x2764);                  // ❤️
    }
}

/// One run of same-font glyphs within a line.
public readonly record struct TextRun(string text, SKTypeface face, double width);

public sealed class TextLine
{
    public double width;
    public readonly List<TextRun> runs = [];
}

/// A laid-out, wrapped block of text. Immutable after init so it can be measured then drawn
/// without re-shaping.
public sealed class TextLayout
{
    public readonly double fontSize;
    public readonly TextWeight weight;
    public readonly double lineHeight;   // top-of-ink to top-of-ink, Skia vertical metrics
    public readonly double ascent;
    public double width { get; private set; }
    public double height => lines.Count * lineHeight;
    public readonly List<TextLine> lines = [];

    /// Variation selector 16 (U+FE0F), which requests emoji presentation of the preceding character.
    private const int variationSelector16 = 0xFE0F;
 
    private TextLayout(double fontSize, TextWeight weight)
    {
        this.fontSize = fontSize;
        this.weight = weight;
        // Line metrics come from the primary face only; taller fallback glyphs such as emoji do
        // not enlarge lineHeight.
        using var font = new SKFont(Fonts.face(weight), (float)fontSize);
        var metrics = font.Metrics;
        // Skia descent and leading are positive; measure ink-to-ink in one direction.
        ascent = -metrics.Ascent;
        // Ascent is negative in Skia, so negating it gives a positive height. E.g. ascent -15.2,
        // descent 3.9, leading 0 gives ceil(19.1) = 20.
        lineHeight = Math.Ceiling(-metrics.Ascent + metrics.Descent + Math.Max(0f, metrics.Leading));
    }

    /// Greedy wrap by words (split "\n", then wrap).
    public static TextLayout make(string text, double fontSize,
                                  TextWeight weight = TextWeight.regular,
                                  double maxWidth = double.MaxValue)
    {
        var layout = new TextLayout(fontSize, weight);
        foreach (var para in text.Split('\n'))
        {
            // Consecutive spaces give empty words, which are kept, so repeated spaces survive into
            // the measured line.
            var words   = para.Split(' ');
            var current = "";

            foreach (var w in words)
            {
                var candidate = current.Length == 0 ? w : current + " " + w;

                // The first word of a line is always accepted, even if it alone exceeds maxWidth;
                // words are never broken.
                if (current.Length > 0 && layout.measure(candidate) > maxWidth)
                {
                    layout.addLine(current);
                    current = w;
                }
                else current = candidate;
            }
            // Always adds a line, so an empty paragraph or trailing "\n" still produces a blank
            // line of full lineHeight.
            layout.addLine(current);
        }
        return layout;
    }

    private void addLine(string s)
    {
        var line = new TextLine();
        foreach (var run in split(s))
        {
            line.runs.Add(run);
            line.width += run.width;
        }
        lines.Add(line);
        width = Math.Max(width, line.width);
    }

    /// Sum of run widths — must agree exactly with what `draw` produces, since
    /// `make` is used both to size the window and to word-wrap.
    private double measure(string s) => split(s).Sum(r => r.width);

    /// Partition a line into runs of a single typeface.
    private List<TextRun> split(string s)
    {
        var result = new List<TextRun>();
        var primary = Fonts.face(weight);
        SKTypeface? face = null;
        var sb = new System.Text.StringBuilder();

        void flush()
        {
            // The face is null only before the first codepoint, so an empty line yields no runs
            // and zero width.
            if (sb.Length == 0 || face is null) return;
            var run = sb.ToString();
            using var font = new SKFont(face, (float)fontSize);
            result.Add(new TextRun(run, face, font.MeasureText(run)));
            sb.Clear();
        }

        var i = 0;
        while (i < s.Length)
        {
            var cp = char.ConvertToUtf32(s, i);
            // Astral codepoints take two UTF-16 units; stepping by one would land on a low
            // surrogate. A lone surrogate throws in ConvertToUtf32.
            var step = char.IsSurrogatePair(s, i) ? 2 : 1;
            i += step;

            // FE0F is dropped from the text entirely, so it never reaches a run and adds no width.
            if (cp == variationSelector16) continue;          // FE0F: emoji/text presentation, not a glyph
            // Looks one codepoint ahead: a following FE0F asks for the emoji face even when the
            // primary face has the glyph.
            var wantEmoji = (i < s.Length && s[i] == variationSelector16) || Fonts.isEmoji(cp);
            var f = (!wantEmoji && primary.GetGlyph(cp) != 0)
                ? primary
                : (cp == ' ' && face is not null) ? face : Fonts.fallback(cp, wantEmoji);

            // Faces are compared by reference; this holds because every face comes from a cache,
            // so one font yields one instance.
            if (f != face) { flush(); face = f; }
            sb.Append(char.ConvertFromUtf32(cp));
        }
        flush();
        return result;
    }

    /// Draw at the aligned x offset from origin. When `yUp` is set the canvas is flipped
    /// vertically around the origin before drawing.
    public void draw(CGContext ctx, CGPoint origin,
                     double boxWidth, TextAlign align,
                     CGColor color, bool yUp, double alpha = 1.0)
    {
        var canvas = ctx.canvas;
        using var paint = new SKPaint { IsAntialias = true };
        // Opacity multiplies the colour's own alpha and is clamped to 0..1.
        paint.ColorF = new SKColorF((float)color.r, (float)color.g,
                                    (float)color.b, (float)Math.Clamp(color.a * alpha, 0, 1));

        canvas.Save();
        canvas.Translate((float)origin.x, (float)origin.y);
        if (yUp)
            canvas.Scale(1f, -1f);

        // Baseline at `ascent` in draw-Y coordinates.
        var baseline = ascent;
        foreach (var line in lines)
        {
            // x is negative when a line is wider than the box, so centred and right-aligned text
            // overflows on the left.
            double x = align switch
            {
                TextAlign.center => (boxWidth - line.width) / 2,
                TextAlign.right  => boxWidth - line.width,
                _                => 0.0,
            };

            foreach (var run in line.runs)
            {
                using var font = new SKFont(run.face, (float)fontSize);
                font.Subpixel   = true;
                font.Edging     = SKFontEdging.Antialias;
                canvas.DrawText(run.text, (float)x, (float)baseline, SKTextAlign.Left, font, paint);
                // Advances by the width measured at layout, so drawing matches the width used to
                // size and wrap.
                x += run.width;
            }
            baseline += lineHeight;
        }
        canvas.Restore();
    }

    /// Shrink-to-fit, like `.minimumScaleFactor` in SwiftUI.
    public static TextLayout fitted(string text, double fontSize, TextWeight weight,
                                    double maxWidth, double minScale = 0.5)
    {
        var l = make(text, fontSize, weight);
        // A zero width would divide by zero below, so an empty layout is returned unchanged.
        if (l.width <= maxWidth || l.width <= 0) return l;
        // Scale never drops below minScale, so the result can still be wider than maxWidth. E.g.
        // width 300, maxWidth 100: 0.33 is raised to 0.5, giving roughly 150.
        var scale = Math.Max(minScale, maxWidth / l.width);
        // Built without maxWidth, so the shrunk text is never wrapped; only "\n" breaks lines.
        return make(text, fontSize * scale, weight);
    }
}
