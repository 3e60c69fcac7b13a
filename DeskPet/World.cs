/*
 * Keeps a cached model of screens and windows and turns it into horizontal surfaces (floor pieces,
 * dock, window tops) that the pet can stand on, then answers placement queries against them.
 * update is the driver: static surfaces are rebuilt every 3 seconds, and all windows are re-polled
 * every 0.2 s (0.5 s when calm) or on demand. Between polls, only one tracked window's frame is
 * refreshed. Queries read whatever lists the last update built. When testWindows is set, it
 * replaces the desktop's window list and front process.
 */
namespace DeskPet;

// MARK: - World: the desktop model behind the pet's walk surface.

public sealed class World
{
    public readonly IDesktop desktop;
    public List<TrackedWindow> windows { get; private set; } = [];
    public List<Surface> windowSurfaces { get; private set; } = [];
    public List<Surface> staticSurfaces { get; private set; } = [];
    public Surface? dockSurface { get; private set; }
    /// <summary>
    /// Placeholder until refreshStatic sees at least one screen.
    /// </summary>
    public CGRect screensUnion { get; private set; } = new CGRect(0, 0, 1440, 900);
    public List<ScreenInfo> screens { get; private set; } = [];
    /// <summary>
    /// Set to the time a tracked window's frame last changed; -1000 keeps it far in the past until
    /// then.
    /// </summary>
    public double lastPerchMove { get; private set; } = -1000;
    public uint? activeWindowID { get; private set; }
    public bool frontIsSelf { get; private set; }

    double lastWindowPoll;
    bool pollSoon;
    /// <summary>
    /// Last known frame per window id, compared in refreshWindow so unchanged frames cost nothing.
    /// </summary>
    Dictionary<uint, CGRect> framesByID = new();
    /// <summary>
    /// -1000 makes the first update rebuild static surfaces.
    /// </summary>
    double lastStaticRefresh = -1000;

    // Test harness (.NET-only): let a rendered scene fake the window layout and "frontmost app" instead of
    // reading the desktop. Set before Update; Update then reads these instead of polling. Null = normal polling.
    public List<TrackedWindow>? testWindows;
    public int? testFrontPID;

    public World(IDesktop? desktop = null)
    {
        this.desktop = desktop ?? new EmptyDesktop();
        // Read once here so mainScreen works before the first update.
        screens = [.. this.desktop.screens()];
    }

    public ScreenInfo mainScreen =>
        screens.Count > 0 ? screens[0] : new ScreenInfo(new CGRect(0, 0, 1440, 900), new CGRect(0, 0, 1440, 900));

    public void update(double now, bool needWindows, uint? track = null, bool calm = false)
    {
        if (now - lastStaticRefresh > 3) { refreshStatic(); lastStaticRefresh = now; }
        // needWindows or a pending windowsChanged forces a poll; otherwise the interval decides,
        // e.g. last poll at 10.0 and now 10.3 polls when not calm but waits when calm.
        if (needWindows || pollSoon || now - lastWindowPoll > (calm ? 0.5 : 0.2))
        {
            pollSoon = false;
            pollWindows();
            lastWindowPoll = now;
        }
        else if (track is { } id)
        {
            // Fast path: just the tracked window's own frame (cheap — other windows move rarely).
            refreshWindow(id, now);
        }
    }

    /// <summary>
    /// Only flags; the poll itself happens on the next update.
    /// </summary>
    public void windowsChanged() { pollSoon = true; }

    void refreshWindow(uint id, double now)
    {
        if (testWindows != null) return; // harness: the stage owns the layout
        int idx = windows.FindIndex(w => w.id == id);
        if (idx < 0) return;
        // A frame the desktop cannot report schedules a full poll on the next update instead.
        if (desktop.windowFrame(id) is not { } f) { pollSoon = true; return; }
        // An unchanged frame returns before surfaces are rebuilt or lastPerchMove is bumped.
        if (framesByID.TryGetValue(id, out var old) && old == f) return;
        var w = windows[idx]; w.frame = f; windows[idx] = w;
        // All window surfaces are rebuilt because a moved window can uncover or cover the tops of
        // windows listed after it.
        framesByID[id] = f; windowSurfaces = computeWindowSurfaces(); lastPerchMove = now;
    }

    /// <summary>
    /// Forces refreshStatic on the next update.
    /// </summary>
    public void invalidateScreens() { lastStaticRefresh = -1000; }

    /// <summary>
    /// Window surfaces come first, so they win equal-distance ties in surface().
    /// </summary>
    public List<Surface> allSurfaces => [.. windowSurfaces, .. staticSurfaces];

    public CGRect? frame(uint id) => framesByID.TryGetValue(id, out var f) ? f : null;

    /// <summary>Nearest surface of `kind` within `margin` of `near.x` horizontally. Stable tie-break: first
    /// surface encountered wins, so earlier entries in allSurfaces are preferred at equal distance.</summary>
    public Surface? surface(SurfaceKind kind, double near, double margin)
    {
        Surface? best = null;
        double bestDist = double.MaxValue;
        foreach (var s in allSurfaces)
        {
            if (s.kind != kind) continue;
            // Inside the span counts as 0, else the distance to the nearer end: span 100..300 with
            // near 350 gives 50, rejected by a margin of 40.
            double d = s.contains(near, 0) ? 0 : G.min(G.abs(near - s.minX), G.abs(near - s.maxX));
            if (d <= margin && d < bestDist) { best = s; bestDist = d; }
        }
        return best;
    }

    public Surface? surfaceBelow(CGPoint p)
    {
        Surface? best = null;
        foreach (var s in allSurfaces)
        {
            // Tops up to 2 points above p still count as below; larger y is higher, and the
            // highest qualifying top wins.
            if (!s.contains(p.x, 0) || s.y > p.y + 2) continue;
            if (best == null || best.Value.y < s.y) best = s;
        }
        return best;
    }

    /// <summary>First surface (other than `excluding`) under x with a top in [toY, fromY] — tops included at
    /// their exact height (the desktop floor is y=0, so a half-open interval would miss it at a ledge edge).</summary>
    public Surface? landing(double x, double fromY, double toY, uint? excluding, bool groundOnly = false)
    {
        Surface? best = null;
        foreach (var s in (groundOnly ? staticSurfaces : allSurfaces))
        {
            // Skips every surface belonging to the excluded window.
            if (excluding is uint ex && s.kind == SurfaceKind.window(ex)) continue;
            if (!s.contains(x, 0)) continue;
            // The top must lie in [toY, fromY + 0.5]; falling from 200 to 0 still accepts the
            // floor at y = 0.
            if (s.y > fromY + 0.5 || s.y < toY) continue;
            if (best == null || best.Value.y < s.y) best = s;
        }
        return best;
    }

    public TrackedWindow? windowContaining(CGPoint p)
    {
        // The first window in list order that contains p wins.
        foreach (var w in windows) if (w.frame.contains(p)) return w;
        return null;
    }

    public Surface? surfaceNear(CGPoint p)
    {
        if (surfaceBelow(p) is Surface below) return below;
        Surface? best = null;
        foreach (var s in allSurfaces)
        {
            // Only tops strictly above p and less than 90 points above it qualify; the lowest of
            // these wins.
            if (!s.contains(p.x, 0) || s.y <= p.y || s.y - p.y >= 90) continue;
            if (best == null || s.y < best.Value.y) best = s;
        }
        return best;
    }

    void refreshStatic()
    {
        screens = [.. desktop.screens()];
        var list = new List<Surface>();
        var union = CGRect.@null;
        dockSurface = null;
        for (int i = 0; i < screens.Count; i++)
        {
            var sc = screens[i];
            var f = sc.frame; var v = sc.visibleFrame;
            union = union.union(f);
            // dockH is the gap between the screen bottom and its visible bottom; above 8 points it
            // is treated as a dock band.
            double dockH = v.minY - f.minY;
            if (dockH > 8)
            {
                // With a known dock range, the floor is split around it, e.g. frame 0..1440 and
                // dock 400..1040 give floors 10..400 and 1040..1430, plus a dock top 4 points
                // below the visible bottom.
                if (sc.dockRange is { } d)
                {
                    list.Add(new Surface(SurfaceKind.dock, f.minY + dockH - 4, d.minX, d.maxX));
                    dockSurface = list[^1];
                    list.Add(new Surface(SurfaceKind.floor(i, 0), f.minY, f.minX + 10, d.minX));
                    list.Add(new Surface(SurfaceKind.floor(i, 1), f.minY, d.maxX, f.maxX - 10));
                }
                else
                {
                    list.Add(new Surface(SurfaceKind.dock, f.minY + dockH, f.minX + 10, f.maxX - 10));
                    // ??= keeps the first such dock when several screens have one.
                    dockSurface ??= list[^1];
                }
            }
            else
            {
                // Without a dock band, the floor spans the overlap of frame and visible frame,
                // inset 10 at each end.
                double lo = G.max(f.minX, v.minX), hi = G.min(f.maxX, v.maxX);
                list.Add(new Surface(SurfaceKind.floor(i, 0), f.minY, lo + 10, hi - 10));
            }
        }
        // Floors need a positive width; other surfaces must be wider than 20.
        staticSurfaces = list.Where(s => s.kind.isFloor ? s.width > 0 : s.width > 20).ToList();
        // With no screens the union stays null and the previous screensUnion is kept.
        if (!union.isNull) screensUnion = union;
    }

    void pollWindows()
    {
        if (testWindows is { } tw)
        {
            windows = [.. tw];
            framesByID = tw.ToDictionary(w => w.id, w => w.frame);
            windowSurfaces = computeWindowSurfaces();
            frontIsSelf = false; activeWindowID = null;
            // Only the first window of the front process is considered; if it has no surface, no
            // window becomes active.
            foreach (var w in tw) if (w.pid == testFrontPID) { if (!windowSurfaces.Any(s => s.kind == SurfaceKind.window(w.id))) break; activeWindowID = w.id; break; }
            return;
        }
        var list = new List<TrackedWindow>();
        var byID = new Dictionary<uint, CGRect>();
        foreach (var w in desktop.windows())
        {
            // Windows smaller than 160 by 90 are ignored; for a repeated id, only the first entry
            // is kept.
            if (w.frame.width < 160 || w.frame.height < 90) continue;
            if (byID.ContainsKey(w.id)) continue;
            list.Add(w); byID[w.id] = w.frame;
        }
        // The desktop's order is kept, and computeWindowSurfaces treats earlier entries as
        // covering later ones.
        windows = list; framesByID = byID; windowSurfaces = computeWindowSurfaces();
        int? front = desktop.frontPID();
        activeWindowID = null;
        if (front is int fp) foreach (var w in list) if (w.pid == fp) { if (!windowSurfaces.Any(s => s.kind == SurfaceKind.window(w.id))) break; activeWindowID = w.id; break; }
        // True only when the front process is this one and none of its windows was chosen as
        // active.
        frontIsSelf = front == desktop.myPID && activeWindowID == null;
    }

    public Surface? widestSurface(uint id)
    {
        Surface? best = null;
        foreach (var s in windowSurfaces)
        {
            if (s.kind != SurfaceKind.window(id)) continue;
            if (best == null || best.Value.width < s.width) best = s;
        }
        return best;
    }

    /// <summary>Calm places on this surface: the screen's top edge runs the whole width; other tops keep to
    /// the middle of their screen, away from the ends.</summary>
    public List<(double lo, double hi)> preferredRanges(Surface s)
    {
        double lo = s.minX + 30, hi = s.maxX - 30;
        double mid = s.minX + s.width / 2;
        // The screen is chosen by the surface's midpoint; within 6 points of that screen's visible
        // top, the whole span is used.
        var sc = screens.FirstOrDefault(sc => sc.frame.minX <= mid && mid <= sc.frame.maxX);
        if (sc != null && s.y >= sc.visibleFrame.maxY - 6)
            return [(s.minX, s.maxX)]; // top edge
        if (sc != null)
        {
            var f = sc.frame;
            // Otherwise the band is cut to between 28% from the left and 30% from the right:
            // surface and screen 0..1440 give 403.2..1008.
            lo = G.max(lo, f.minX + f.width * 0.28);
            hi = G.min(hi, f.maxX - f.width * 0.30);
        }
        // If that band is empty, the whole surface is returned instead.
        if (lo >= hi) return [(s.minX, s.maxX)];
        return [(lo, hi)];
    }

    public double pickX(Surface s, double near)
    {
        var pref = preferredRanges(s);
        // Half the time it takes the point in the ranges closest to near; otherwise a uniform
        // random point across them.
        if (G.rnd01() < 0.5 && pref.Count > 0)
        {
            var best = pref.MinBy(r => G.abs(G.clamp(near, r.lo, r.hi) - near));
            return G.clamp(near, best.lo, best.hi);
        }
        double total = pref.Sum(r => r.hi - r.lo);
        // max(total, 1) keeps the random range non-empty; a roll beyond every range falls through
        // to the clamp below.
        double roll = G.rnd(0, G.max(total, 1));
        foreach (var r in pref)
        {
            if (roll <= r.hi - r.lo) return r.lo + roll;
            roll -= r.hi - r.lo;
        }
        return G.clamp(near, s.minX, s.maxX);
    }

    List<Surface> computeWindowSurfaces()
    {
        var result = new List<Surface>();
        var screenFrames = screens.Select(sc => sc.frame).ToList();
        for (int i = 0; i < windows.Count; i++)
        {
            var w = windows[i];
            double top = w.frame.maxY;
            // A window is kept only if it overlaps a screen by more than 30 points on both sides
            // and its top lies between 60 above the screen bottom and 4 below its top.
            bool overScreen = screenFrames.Any(s =>
                w.frame.maxX > s.minX + 30 && w.frame.minX < s.maxX - 30 && top <= s.maxY - 4 && top >= s.minY + 60);
            if (!overScreen) continue;
            List<(double, double)> segments = [(w.frame.minX + 8, w.frame.maxX - 8)];
            for (int j = 0; j < i; j++)
            {
                var o = windows[j].frame;
                // An earlier window cuts the top only if it reaches from within 24 points above
                // the top to at least 2 below it; the cut is padded by 4 on each side.
                if (o.minY > top + 24 || o.maxY < top - 2) continue;
                segments = subtract(segments, o.minX - 4, o.maxX + 4);
            }
            foreach (var (lo, hi) in segments)
                if (hi - lo >= 50) result.Add(new Surface(SurfaceKind.window(w.id), top, lo, hi));
        }
        return result;
    }

    static List<(double, double)> subtract(List<(double, double)> segs, double a, double b)
    {
        var r = new List<(double, double)>();
        foreach (var (lo, hi) in segs)
        {
            // Removes (a, b) from each segment, e.g. (100, 500) minus (200, 300) leaves (100, 200)
            // and (300, 500).
            if (b <= lo || a >= hi) { r.Add((lo, hi)); continue; }
            if (a > lo) r.Add((lo, a));
            if (b < hi) r.Add((b, hi));
        }
        return r;
    }
}
