using Avalonia.Threading;
using SkiaSharp;
using Layout = DeskPet.PetController;

namespace DeskPet.Win;

/// <summary>
/// Puts the pet on the desktop: the World over the Win32 desktop, the PetBrain, and the layered
/// windows it is painted into, driven by a FrameClock. It also turns mouse input into the brain's
/// calls and opens the pet's menu.
/// </summary>
public sealed class PetController
{
    readonly ProfileStore store;
    readonly World world;
    public readonly PetBrain brain;
    readonly LayeredWindow petWindow, toyWindow, censorWindow;
    FrameClock? clock;
    IDisposable? hideTimer;
    double lastFrame = Clock.now();

    public Action? onOpenSettings, onQuit;
    public bool isHidden { get; private set; }

    // Mouse state: which window holds the capture, whether the toy is grabbed, and its velocity.
    LayeredWindow? captured;
    bool draggingToy;
    CGPoint lastPoint;
    double lastPointTime;
    CGVector toyVel;

    const double toyViewW = 100, toyViewH = 70, toyFloor = 14, censorMargin = 4;

    public PetController(ProfileStore store)
    {
        this.store = store;
        world = new World(new Win32Desktop());
        brain = new PetBrain(world, store)
        {
            cursorProvider = Win32Desktop.cursor,
            onTap = () => Dispatcher.UIThread.Post(openMenu),
        };
        BrainSupport.userIdleSecondsSource = Win32Desktop.idleSeconds;

        petWindow = new LayeredWindow(px(Layout.viewSize.width), px(Layout.viewSize.height));
        toyWindow = new LayeredWindow(px(toyViewW), px(toyViewH));
        censorWindow = new LayeredWindow(1, 1);
        foreach (var w in new[] { petWindow, toyWindow })
        {
            var win = w;
            win.onLeftDown = (x, y) => leftDown(win, Win32Desktop.toLib(x, y));
            win.onMouseMove = (x, y) => mouseMove(Win32Desktop.toLib(x, y));
            win.onLeftUp = (x, y) => leftUp(Win32Desktop.toLib(x, y));
            win.onRightDown = (_, _) => Dispatcher.UIThread.Post(openMenu);
        }
        setHidden(false);
    }

    static int px(double points) => (int)Math.Ceiling(points * Win32Desktop.scale);

    // ---- Frames ----

    void frame()
    {
        double now = Clock.now();
        // A long stall (a modal menu, a sleeping machine) is not simulated in one step.
        double dt = Math.Clamp(now - lastFrame, 0, 0.1);
        lastFrame = now;
        world.update(now, brain.needsLiveWindows, brain.perchWindowID, brain.isCalm);
        brain.update(dt, now);
        var snap = brain.snapshot();

        var origin = brain.visualPos - new CGVector(Layout.anchor.x, Layout.anchor.y);
        var (left, top) = Win32Desktop.toPixels(new CGPoint(origin.x, origin.y + Layout.viewSize.height));
        petWindow.moveTo(left, top);
        petWindow.draw(canvas => paintPet(canvas, snap));

        paintFallingToy();
        paintCensor(snap);
        updateClickThrough();
        clock?.setFps(brain.isCalm ? 20 : 60);
    }

    /// <summary>A y-up context in points over a window whose height is <paramref name="viewH"/> points.</summary>
    static CGContext context(SKCanvas canvas, double viewH)
    {
        var ctx = new CGContext(canvas);
        ctx.scaleBy(Win32Desktop.scale, Win32Desktop.scale);
        ctx.yUp(viewH);
        return ctx;
    }

    void paintPet(SKCanvas canvas, PetBrain.Snapshot snap)
    {
        var ctx = context(canvas, Layout.viewSize.height);
        ctx.translateBy(Layout.anchor.x, Layout.anchor.y);
        // The renderer applies the breed's scale and the profile's size itself; snap.scale holds
        // those and baseScale together.
        ctx.saveGState();
        ctx.scaleBy(Layout.baseScale, Layout.baseScale);
        CatRenderer.draw(ctx, store.profile, snap.cat);
        ctx.restoreGState();

        if (snap.toy is { } t)
        {
            ctx.saveGState();
            ctx.translateBy(t.dx, t.dy);
            ctx.scaleBy(snap.scale, snap.scale);
            CatRenderer.drawToy(ctx, t.kind, t.angle, t.alpha, t.trail);
            ctx.restoreGState();
        }
        foreach (var h in snap.hearts) CatRenderer.drawHeart(ctx, new CGPoint(h.dx, h.dy), h.scale, h.alpha);

        double side = snap.cat.facingRight ? 1 : -1;
        var head = new CGPoint(side * snap.headX, snap.headHeight);
        if (snap.mark is { } m)
        {
            var at = m switch
            {
                GagMark.alarm => new CGPoint(head.x + side * 2 * snap.scale, head.y + 18 * snap.scale),
                GagMark.stars => new CGPoint(head.x, head.y + 16 * snap.scale),
                _ => new CGPoint(head.x - side * 14 * snap.scale, head.y + 6 * snap.scale),
            };
            CatRenderer.drawMark(ctx, m, at, snap.scale, snap.time);
        }
        if (snap.bubble is { } text) drawBubble(ctx, text, new CGPoint(head.x, head.y + 22 * snap.scale));
    }

    /// <summary>The speech bubble: a rounded card with a small tail pointing down at the head.</summary>
    static void drawBubble(CGContext ctx, string text, CGPoint tip)
    {
        const double font = 13, padX = 10, padY = 6;
        var size = RenderSupport.textSize(text, font);
        double w = size.width + 2 * padX, h = size.height + 2 * padY;
        // The bubble stays inside the pet's window.
        double x = Math.Clamp(tip.x - w / 2, -Layout.anchor.x + 2, Layout.viewSize.width - Layout.anchor.x - w - 2);
        var card = new CGRect(x, tip.y + 6, w, h);
        var path = CGMutablePath.roundedRect(card, 10, 10);
        path.move(new CGPoint(tip.x - 5, card.minY + 0.5));
        path.addLine(new CGPoint(tip.x, tip.y));
        path.addLine(new CGPoint(tip.x + 5, card.minY + 0.5));
        path.closeSubpath();
        ctx.addPath(path); ctx.setFillColor(CGColor.gray(1, 0.96)); ctx.fillPath();
        ctx.addPath(CGMutablePath.roundedRect(card, 10, 10)); ctx.setStrokeColor(CGColor.gray(0, 0.18)); ctx.setLineWidth(1); ctx.strokePath();
        RenderSupport.drawText(ctx, text, new CGPoint(card.minX + padX, card.minY + padY), font, CGColor.gray(0.1));
    }

    /// <summary>A thrown or knocked-off toy can fly far from the pet, so it has its own window.</summary>
    void paintFallingToy()
    {
        if (brain.fallingToy is not { } t) { toyWindow.hide(); return; }
        var (left, top) = Win32Desktop.toPixels(new CGPoint(t.bottom.x - toyViewW / 2, t.bottom.y - toyFloor + toyViewH));
        toyWindow.moveTo(left, top);
        toyWindow.draw(canvas =>
        {
            var ctx = context(canvas, toyViewH);
            ctx.translateBy(toyViewW / 2, toyFloor);
            ctx.scaleBy(brain.scale, brain.scale);
            CatRenderer.drawToy(ctx, t.kind, t.angle, t.alpha, t.trail);
        });
        if (!toyWindow.isVisible) { toyWindow.show(); toyWindow.placeAbove(petWindow); }
    }

    /// <summary>The censor box covers its own rect, with the pet pixelated inside it.</summary>
    void paintCensor(PetBrain.Snapshot snap)
    {
        if (brain.censorBox is not { } box) { censorWindow.hide(); return; }
        var r = box.rect;
        double w = r.width + 2 * censorMargin, h = r.height + 2 * censorMargin;
        censorWindow.resize(px(w), px(h));
        var (left, top) = Win32Desktop.toPixels(new CGPoint(r.minX - censorMargin, r.minY - censorMargin + h));
        censorWindow.moveTo(left, top);
        censorWindow.draw(canvas =>
        {
            var ctx = context(canvas, h);
            ctx.translateBy(censorMargin - r.minX, censorMargin - r.minY);
            CatRenderer.drawCensor(ctx, r, 6 * brain.scale, box.alpha, box.did, 7,
                (store.profile, snap.cat, brain.visualPos, Layout.baseScale));
        });
        if (!censorWindow.isVisible) { censorWindow.show(); censorWindow.placeAbove(petWindow); }
    }

    // ---- Input ----

    bool overToy(CGPoint p) => brain.toyGrabbable && brain.toyCenter is { } c && c.dist(p) < 14 * brain.scale;

    /// <summary>The windows take clicks only where the pet or its toy is; elsewhere clicks fall through.</summary>
    void updateClickThrough()
    {
        if (captured is not null) return;
        // The brain read the cursor at the start of this frame.
        var p = brain.cursor;
        bool toy = overToy(p);
        petWindow.setClickThrough(!(brain.hitRect().contains(p) || (toy && brain.fallingToy is null)));
        toyWindow.setClickThrough(!(toy && brain.fallingToy is not null));
    }

    void leftDown(LayeredWindow win, CGPoint p)
    {
        captured = win;
        win.captureMouse();
        lastPoint = p; lastPointTime = Clock.realNow(); toyVel = CGVector.zero;
        draggingToy = overToy(p);
        if (draggingToy) brain.grabToy(p); else brain.mouseDown(p);
    }

    void mouseMove(CGPoint p)
    {
        if (captured is null) return;
        double t = Clock.realNow(), dt = Math.Max(0.004, t - lastPointTime);
        toyVel = toyVel * 0.5 + new CGVector((p.x - lastPoint.x) / dt, (p.y - lastPoint.y) / dt) * 0.5;
        lastPoint = p; lastPointTime = t;
        if (draggingToy) brain.dragToy(p); else brain.mouseDragged(p);
    }

    void leftUp(CGPoint p)
    {
        if (captured is null) return;
        captured.releaseMouse();
        captured = null;
        // A release well after the last move is a drop, not a throw.
        if (draggingToy) brain.releaseToy(p, Clock.realNow() - lastPointTime > 0.08 ? CGVector.zero : toyVel);
        else brain.mouseUp(p);
        draggingToy = false;
    }

    // ---- The pet's menu ----

    void openMenu()
    {
        if (isHidden) return;
        brain.setMenuOpen(true);
        var rows = BrainSupport.menuLabels(brain.mode, brain.isAsleep, brain.isHungry);
        nint menu = Native.CreatePopupMenu();
        for (int i = 0; i < rows.Count; i++)
            Native.AppendMenuW(menu, Native.MF_STRING, i + 1, rows[i].tag is { } tag ? $"{rows[i].title}\t{tag}" : rows[i].title);
        Native.AppendMenuW(menu, Native.MF_SEPARATOR, 0, null);
        Native.AppendMenuW(menu, Native.MF_STRING, 100, "Settings…");
        Native.AppendMenuW(menu, Native.MF_STRING, 101, "Quit");
        var (x, y) = Win32Desktop.toPixels(brain.menuCenter);
        // The owner must be in front for the menu to close when the user clicks elsewhere.
        Native.SetForegroundWindow(petWindow.handle);
        int cmd = Native.TrackPopupMenu(menu, Native.TPM_RETURNCMD | Native.TPM_RIGHTBUTTON | Native.TPM_CENTERALIGN | Native.TPM_BOTTOMALIGN,
            x, y, 0, petWindow.handle, default);
        Native.PostMessageW(petWindow.handle, Native.WM_NULL, 0, 0);
        Native.DestroyMenu(menu);
        brain.setMenuOpen(false);
        switch (cmd)
        {
            case 100: onOpenSettings?.Invoke(); return;
            case 101: onQuit?.Invoke(); return;
            case > 0 and <= 6: break;
            default: return;
        }
        switch (rows[cmd - 1].title)
        {
            case "Chill": brain.chill(); break;
            case "Play": brain.play(); break;
            case "Pet": brain.startPetting(); break;
            case "Feed": brain.feed(); break;
            case "Hide":
                setHidden(true);
                hideTimer = DispatcherTimer.RunOnce(() => setHidden(false), TimeSpan.FromMinutes(30));
                break;
            default: brain.toggleSleep(); break;   // "Sleep" or "Wake up"
        }
    }

    // ---- Hiding and stopping ----

    public void setHidden(bool hidden)
    {
        hideTimer?.Dispose();
        hideTimer = null;
        isHidden = hidden;
        clock?.Dispose();
        clock = null;
        if (hidden)
        {
            petWindow.hide(); toyWindow.hide(); censorWindow.hide();
            return;
        }
        lastFrame = Clock.now();
        petWindow.show();
        petWindow.bringToTop();
        clock = new FrameClock(60, frame);
    }

    /// <summary>Stops the clock and closes the pet's windows, for quitting.</summary>
    public void stop()
    {
        clock?.Dispose();
        clock = null;
        hideTimer?.Dispose();
        petWindow.Dispose(); toyWindow.Dispose(); censorWindow.Dispose();
    }
}
