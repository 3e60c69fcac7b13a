using System.Diagnostics;
using Avalonia.Threading;

namespace DeskPet.Win;

/// <summary>
/// A high-resolution frame clock. DispatcherTimer would only be accurate to a 15.6 ms tick, so a
/// dedicated thread owns the timing and does nothing but wake the UI thread to paint. The drift
/// that pulled the dispatcher's own 16 ms timer down to a measured 28 ms cannot reach this one:
/// nothing else on this thread is competing for the time slice.
/// </summary>
public sealed class FrameClock : IDisposable
{
    readonly Action onFrame;
    readonly Thread thread;
    readonly AutoResetEvent kick = new(false);
    // The 1 ms timer resolution and the final spin are only worth it at a fast fps; a slow cadence
    // hands its whole wait straight back to Windows.
    const double fastFrameLimit = 0.025; // 40 fps and faster
    volatile bool running = true;
    int pending;

    public FrameClock(double fps, Action onFrame)
    {
        this.onFrame = onFrame;
        // 30 fps gives 33333 µs; fps must be positive, since zero or negative produces a
        // meaningless interval.
        intervalMicros = (long)(1e6 / fps);
        thread = new Thread(loop)
        {
            IsBackground = true,
            Name = "Deskfloof.FrameClock",
            // Above normal so the wake-ups stay on time; the frame itself runs on the UI thread.
            Priority = ThreadPriority.AboveNormal,
        };
        thread.Start();
    }

    // Written with Interlocked and read with Volatile, so a 64-bit value never tears.
    long intervalMicros;

    /// <summary>Seconds per frame. The hot path and anything that reports fps read the double.</summary>
    public double interval
    {
        get => Volatile.Read(ref intervalMicros) / 1e6;
    }

    /// <summary>A raised fps must land on the window immediately. The waiting thread would otherwise
    /// run out its old, longer period first; a ping back into the wait gets the new period to it at
    /// once, and the next wait is bounded by whatever the pacing then says.</summary>
    public void setFps(double fps)
    {
        var next = (long)(1e6 / fps);
        // Only a shorter interval kicks the wait; a longer one is picked up at the next frame.
        if (Interlocked.Exchange(ref intervalMicros, next) > next) kick.Set();
    }

    static bool isFast(double iv) => iv < fastFrameLimit;

    void loop()
    {
        var sw = Stopwatch.StartNew();
        // The first frame fires one interval after start, not immediately.
        double nextTime = interval;
        bool timer = false;
        try
        {
            while (running)
            {
                double iv = interval;
                bool fast = isFast(iv);
                if (fast != timer && OperatingSystem.IsWindows())
                {
                    // The 1 ms timer resolution is requested only while fast and released as soon
                    // as the rate slows, so the calls stay paired.
                    if (fast) Native.timeBeginPeriod(1); else Native.timeEndPeriod(1);
                    timer = fast;
                }
                // Sleep to just short of the tick, touch nothing while waiting, then spin out the
                // last millisecond. This is what keeps CPU at ~0% between frames instead of
                // burning one core polling.
                double waitMs = (nextTime - sw.Elapsed.TotalSeconds) * 1000;
                // Waits under 2 ms are not slept at all; the fast path leaves 1 ms to spin. A
                // signalled kick returns true.
                if (waitMs > 2 && kick.WaitOne(TimeSpan.FromMilliseconds(fast ? waitMs - 1 : waitMs)))
                {
                    // The cadence just changed under us: recompute instead of fast-forwarding out
                    // the rest of the old gap (or pacing a triple-speed game at the old fps).
                    iv = interval;
                    fast = isFast(iv);
                    // Dispose also kicks, and running is checked at the bottom before any frame is
                    // posted.
                    nextTime = sw.Elapsed.TotalSeconds; // due now: honour the change within one frame
                }
                if (fast)
                {
                    while (sw.Elapsed.TotalSeconds < nextTime) Thread.SpinWait(50);
                }

                // Advancing from the scheduled time, not from now, keeps the average rate exact
                // despite wake-up jitter.
                nextTime += iv;
                // Falling far behind (the machine stalled): recover one frame late rather than firing the
                // whole backlog at once.
                if (sw.Elapsed.TotalSeconds - nextTime > 0.1) nextTime = sw.Elapsed.TotalSeconds + iv;

                if (!running) return;
                // Only one update queued at a time: if the UI thread is still busy laying out the last
                // frame, a second queued copy would run back to back with the first and count for double.
                if (Interlocked.Exchange(ref pending, 1) == 0)
                    Dispatcher.UIThread.Post(() => { Volatile.Write(ref pending, 0); if (running) onFrame(); }, DispatcherPriority.Render);
            }
        }
        finally
        {
            // Releases the 1 ms resolution if it was still held when the loop ended.
            if (timer && OperatingSystem.IsWindows()) Native.timeEndPeriod(1);
        }
    }

    public void Dispose()
    {
        // The thread is not joined; it exits after its current wait, and a frame already posted
        // checks running and skips.
        running = false;
        kick.Set();
    }
}
