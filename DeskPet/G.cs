namespace DeskPet;

/// Math and random helpers, short enough to read inside drawing and behaviour formulas.
public static class G
{
    public const double pi = Math.PI;
    static readonly Random rng = new();

    public static double sin(double a) => Math.Sin(a);
    public static double cos(double a) => Math.Cos(a);
    public static double atan2(double y, double x) => Math.Atan2(y, x);
    public static double acos(double v) => Math.Acos(v);
    public static double sqrt(double v) => Math.Sqrt(v);
    public static double pow(double x, double y) => Math.Pow(x, y);
    public static double exp(double v) => Math.Exp(v);
    public static double abs(double v) => Math.Abs(v);
    public static double hypot(double x, double y) => Math.Sqrt(x * x + y * y);
    public static double ceil(double v) => Math.Ceiling(v);
    public static double round(double v) => Math.Round(v, MidpointRounding.AwayFromZero);

    public static double min(double a, double b) => Math.Min(a, b);
    public static double min(double a, double b, double c) => Math.Min(a, Math.Min(b, c));
    public static int min(int a, int b) => Math.Min(a, b);
    public static double max(double a, double b) => Math.Max(a, b);
    public static int max(int a, int b) => Math.Max(a, b);
    public static double clamp(double v, double lo, double hi) => Math.Max(lo, Math.Min(hi, v));

    /// A uniform value in [lo, hi).
    public static double rnd(double lo, double hi) => lo + rng.NextDouble() * (hi - lo);
    public static double rnd01() => rng.NextDouble();
    public static T pick<T>(IReadOnlyList<T> xs) => xs[rng.Next(xs.Count)];

    /// The vector of length r at the given angle (radians, counter-clockwise from +x).
    public static CGVector polar(double r, double angle) => new(r * Math.Cos(angle), r * Math.Sin(angle));
}
