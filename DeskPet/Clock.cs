using System.Diagnostics;

namespace DeskPet;

/// Monotonic clock with a fixed offset; tests can pin it through testBase.
public static class Clock
{
    private static readonly Stopwatch sw = Stopwatch.StartNew();
    /// <summary>
    /// The offset keeps now() far from zero, so values such as 0 never look like a live reading.
    /// </summary>
    private const double offset = 100_000;

    public static double? testBase;

    /// Animation clock: testBase when set, else the live clock.
    public static double now()
    {
        // A pinned testBase stays constant; only realNow keeps advancing.
        return testBase ?? (offset + sw.Elapsed.TotalSeconds);
    }

    /// The live clock, ignoring testBase.
    public static double realNow() => offset + sw.Elapsed.TotalSeconds;
}
