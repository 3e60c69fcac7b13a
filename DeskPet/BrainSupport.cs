/*
 * Provides stateless helpers, apart from one replaceable delegate that supplies idle seconds. The
 * helpers build the right-click menu rows from the pet's mode and its asleep and hungry flags.
 * They also render doubles, booleans, strings, points, surface kinds and rects as text in Swift's
 * notation, so results can be compared as plain strings. Callers may reassign
 * userIdleSecondsSource before calling userIdleSeconds.
 */
using System.Globalization;
using System.Text;

namespace DeskPet;

/// <summary>PetBrain の生成的テストに必要なプラットフォーム由来のカーネル。</summary>
public static class BrainSupport
{
    /// <summary>ユーザー入力アイドル秒（既定 0）。X11 で実測する場合は呼出側が差し替え得る。</summary>
    public static Func<double> userIdleSecondsSource = () => 0;

    /// <summary>
    /// The delegate is read at every call, so a replacement takes effect right away; with the
    /// default delegate the result is 0.
    /// </summary>
    public static double userIdleSeconds() => userIdleSecondsSource();

    /// <summary>右クリックメニュー行（各 OS の PetMenu.build の純粋部分）。</summary>
    public static List<(string title, string? tag)> menuLabels(PetBrain.Mode mode, bool asleep, bool hungry)
    {
        // In sleep mode the row always reads Sleep and is tagged on below; outside sleep mode the
        // asleep flag switches the label to Wake up.
        var sleepTitle = mode == PetBrain.Mode.sleep ? "Sleep" : (asleep ? "Wake up" : "Sleep");
        // Always six rows in this fixed order; only the Play, Feed and Sleep tags vary, and Hide
        // always carries its fixed tag.
        var tr = new (string title, string? tag)[]
        {
            ("Chill", null),
            ("Play", mode == PetBrain.Mode.play ? "on" : null),
            ("Pet", null),
            ("Feed", hungry ? "hungry" : null),
            (sleepTitle, mode == PetBrain.Mode.sleep ? "on" : null),
            ("Hide", "30 min"),
        };
        return new List<(string title, string? tag)>(tr);
    }

    // MARK: Swift 表記互換

    /// <summary>Double → Swift 表記（最短往復表現、NaN/inf は Swift 固有の表記）。</summary>
    public static string swiftNum(double v)
    {
        if (double.IsNaN(v)) return "nan";
        if (double.IsPositiveInfinity(v)) return "inf";
        if (double.IsNegativeInfinity(v)) return "-inf";
        // R gives a round-trip string and the invariant culture keeps '.' as the separator.
        // Exponent forms are lowercased, so 1E+20 becomes 1e+20 and gets no .0, while whole
        // numbers gain .0, so 3 becomes 3.0.
        var s = v.ToString("R", CultureInfo.InvariantCulture);
        if (s.Contains('E')) return s.Replace("E+", "e+").Replace("E-", "e-");
        if (!s.Contains('.')) return s + ".0";
        return s;
    }

    public static string swiftBool(bool b) => b ? "true" : "false";

    /// <summary>Swift の String(reflecting:)（ASCII 中心の簡易実装）。</summary>
    public static string swiftDebugString(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in s)
        {
            // Only these seven characters are escaped; every other char, including other control
            // characters and non-ASCII text, is copied unchanged.
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '"': sb.Append("\\\""); break;
                case '\'': sb.Append("\\'"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\0': sb.Append("\\0"); break;
                default: sb.Append(c); break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    public static string swiftPoint(CGPoint p) => $"({swiftNum(p.x)}, {swiftNum(p.y)})";
    public static string swiftKind(SurfaceKind k) => "DeskPet.Surface.Kind." + k.ToString();
    /// <summary>
    /// A null kind prints nil, and a present kind is wrapped as Optional(...) around the
    /// non-optional form.
    /// </summary>
    public static string swiftKind(SurfaceKind? k) => k is { } kk ? "Optional(" + swiftKind(kk) + ")" : "nil";

    public static string swiftPrefix(string s, int n)
    {
        // Counts text elements rather than chars, so a multi-char character such as an accented
        // letter with a combining mark counts as one and is never split; an n at or above the
        // length returns s unchanged.
        var enumerator = new StringInfo(s);
        if (enumerator.LengthInTextElements <= n) return s;
        return enumerator.SubstringByTextElements(0, n);
    }

    /// <summary>Swift の String(format:) 互換。</summary>
    public static string f0(double v) => Math.Round(v, MidpointRounding.ToEven).ToString("0", CultureInfo.InvariantCulture);
    /// <summary>
    /// f1 and f2 rely on the format string's own rounding, with no half-to-even step.
    /// </summary>
    public static string f1(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);
    public static string f2(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Foundation の NSStringFromRect 互換（"{{x, y}, {w, h}}"）。</summary>
    public static string stringFromRect(CGRect r)
    {
        // Uses R without adding a .0 suffix, so whole values print as {{0, 0}, {10, 20}}; the
        // doubled braces in the interpolation emit literal braces.
        string g(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        return $"{{{{{g(r.x)}, {g(r.y)}}}, {{{g(r.width)}, {g(r.height)}}}}}";
    }
}
