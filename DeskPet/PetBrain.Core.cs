/*
 * Per-frame driver for the pet. update refreshes the cursor, home window and nap state, clears
 * one-frame visual overrides, then dispatches on the physics state: held, jumping along an arc,
 * airborne under gravity, or grounded on a surface that may be a moving window. Grounded frames
 * ride along with their window, re-find the surface, may queue a trip home, and then run the
 * current step of the plan. Falls, jumps and landings share surface, perchFrame, fallStartY and
 * jumpArc, and each transition resets them. resetPlan drops the plan and fades a toy, and
 * interject pushes steps ahead of a resumed one.
 */
namespace DeskPet;

using System;
using System.Collections.Generic;
using System.Linq;

/// A desktop pet: AI, physics, emotions, toy play, and (optionally) cross-desktop
/// awareness. It reaches the desktop only through `World`.
public sealed partial class PetBrain
{
    // per-frame

    public void update(double dt, double now)
    {
        // Stored first, since every helper called below reads this.now rather than the argument.
        this.now = now;
        updateCursor(dt);
        updateHome();
        updateNap();
        // One-frame overrides, reset here so a value only holds if something later in this update
        // sets it again.
        mark = null; lookOverride = null; tremble = 0; spinAngle = null;
        if (toy is Toy t && t.kind != toyKind)
        {
            t.kind = toyKind;
            // Only a dog carries the toy in its mouth, so after a kind change a non-dog lets go of
            // it.
            if (t.inMouth && !isDog) { t.inMouth = false; t.resting = null; }
            toy = t;
        }
        // The censor rectangle lingers 0.5 s past censorUntil before it is removed.
        if (censorRect != null && this.now > censorUntil + 0.5) { censorRect = null; }
        switch (phys)
        {
            case Phys.held:     pose = CatPose.held; break;
            case Phys.jumping:  updateJump(); break;
            case Phys.airborne: updateAirborne(dt); break;
            case Phys.grounded: updateGrounded(dt); break;
        }
        // Toy, petting and hearts run after physics, so they see this frame's position.
        updateToy(dt);
        updatePetting();
        updateHearts(dt);
        if (bubbleText != null && this.now > bubbleUntil) { bubbleText = null; }
        updateExpression();
        debugLog();
    }

    private void debugLog()
    {
        // Throttled to once every 0.5 s, and only when debug is on.
        if (!debug || !(now - lastDebug > 0.5)) { return; }
        lastDebug = now;

        var stepDesc = step != null ? BrainSupport.swiftPrefix($"{step}", 40) : "-";
        Console.WriteLine($"[pet] pos=({BrainSupport.f0(pos.x)},{BrainSupport.f0(pos.y)}) phys={phys} pose={pose.rawValue}" +
            $" surf={(surface is Surface s ? $"{s.kind}" : "-")} " +
            $"home={(homeID is uint h ? $"{h}" : "-")} sleepMode={(sleepMode ? "Y" : "N")} playing={(playing ? "Y" : "N")} " +
            $"step={stepDesc} bubble={bubbleText ?? "-"}");
        Console.Out.Flush();
    }

    private void updateCursor(double dt)
    {
        var c = cursorProvider();
        // dt is floored at 1/240 s so a zero frame time cannot blow up the velocity; a 3 px move
        // with dt 0 reads as 720 px/s.
        var dtt = G.max(dt, 1.0 / 240);
        var v = new CGVector(
            (c.x - cursor.x) / dtt,
            (c.y - cursor.y) / dtt
        );
        // Exponential smoothing, 70% old and 30% new: from 0 a 1000 px/s sample gives 300.
        cursorVel = cursorVel * 0.7 + v * 0.3;
        // Jitter of 2 px or less doesn't count as the cursor moving.
        if (c.dist(cursor) > 2) { lastCursorMove = now; }
        cursorStep = c.dist(cursor);
        cursor = c;
    }

    private void updateNap()
    {
        if (!(now - lastNapCheck > 0.5)) { return; }
        lastNapCheck = now;
        // Naps only start or end while grounded and not busy with sleep mode, play, the menu or
        // petting.
        if (phys != Phys.grounded || sleepMode || playing || menuOpen || petting) { return; }
        var idle = idleProvider();
        // Hysteresis: the nap starts once idle reaches napAfter and ends only when idle drops
        // under 2 s, waking through a crouch and then a 2–4 s sit.
        if (!napping && idle >= napAfter)
        {
            napping = true; resetPlan(); plan = [new Step.sleep(double.PositiveInfinity)];
        }
        else if (napping && idle < 2)
        {
            napping = false; resetPlan(); plan = [new Step.crouch(0.8), new Step.sit(G.rnd(2, 4))];
        }
    }

    private void updateHome()
    {
        if (!profile.followActiveWindow) { homeID = null; return; }
        // the cat's own click only means it's over on your desktop, not that that's where it lives
        if (world.frontIsSelf) { return; }
        var front = world.activeWindowID;
        // pendingSince restarts whenever the front window changes, so the delay below measures how
        // long one window has stayed front.
        if (front != pendingHomeID) { pendingHomeID = front; pendingSince = now; }
        // settling windows is pickier than napping: the window has to STAY front for a while,
        // so a quick alt-tab through something doesn't drag it across the desktop. A frisky
        // cat moves sooner.
        var need = 0.5 + (1 - traits.energy) * 1.2;
        if (front != homeID && now - pendingSince > need)
        {
            homeID = front;
            // Zeroing lastHomeTrip lets maybeGoHome's 2.5 s cooldown pass at once, and clearing
            // placedByUser lets the pet leave where it was dropped.
            lastHomeTrip = 0;
            placedByUser = false;
        }
    }
    /// <summary>
    /// True only while the pet stands on a surface belonging to the home window.
    /// </summary>
    private bool onHome { get { if (homeID is uint h && surface?.kind.windowID is uint sw) { return sw == h; } return false; } }
    private Surface? homeSurface { get { if (homeID is not uint id) { return null; } return world.widestSurface(id); } }

    private List<Step> homeTrip(Surface home, bool settleAfter)
    {
        var tx = world.pickX(home, pos.x);
        // Runs when the target is over 400 px away, or always when energy is above 0.6.
        var run = G.abs(tx - pos.x) > 400 || traits.energy > 0.6;
        List<Step> steps = [new Step.go(new CGPoint(tx, home.y), home.kind, run)];
        if (settleAfter) { steps.Add(new Step.sit(G.rnd(3, 7))); }
        return steps;
    }

    private void maybeGoHome()
    {
        // At most one trip every 2.5 s, and never while the pet is busy, placed by the user, or
        // already home.
        if (homeID == null || onHome || menuOpen || sleepMode || playing || napping || petting || placedByUser
            || !(now - lastHomeTrip > 2.5) || homeSurface is not Surface home) { return; }
        // wandering off would abandon a step that's under way, so let it finish first
        if (step is Step.eat or Step.shake or Step.jump or Step.go or Step.crouch or Step.leap or Step.say or Step.play
            or Step.roll or Step.teeter or Step.slip or Step.hang or Step.pullUp or Step.scramble) { return; }
        // A pending eat at the head of the plan counts as busy too.
        if (step == null && plan.Count > 0 && plan[0] is Step.eat) { return; }
        // A jump onto the home window already queued means the trip is under way.
        if (plan.Any(st => st is Step.jump j && j.kind.windowID is uint w && w == homeID)) { return; }
        lastHomeTrip = now;
        resetPlan();
        plan = homeTrip(home, true);
    }

    private List<Step> approachCursor(bool run)
    {
        // Walks on its own surface only when it has no home or is already home.
        if (surface is Surface s && (homeID == null || onHome))
        {
            // cursor near its own window: walk over on it instead of jumping off
            if (cursor.x > s.minX - 40 && cursor.x < s.maxX + 40 && cursor.y < s.y + 400)
            {
                // Stops 28 px short on the side it approaches from, kept 10 px inside the edges:
                // pet at 100 and cursor at 300 walk to 272.
                double c = cursor.x > pos.x ? -28 : 28;
                return [new Step.walk(G.clamp(cursor.x + c, s.minX + 10, s.maxX - 10), run)];
            }
        }
        return [new Step.go(cursor, null, run)];
    }

    private void updateGrounded(double dt)
    {
        if (surface is not Surface s) { startFall(); return; }
        if (s.kind.windowID is uint w)
        {
            // A window without a frame drops the pet, surprised only if it was asleep.
            if (world.frame(w) is not CGRect f) { startFall(surprised: sleepMode); return; }
            if (perchFrame is CGRect prev)
            {
                // the window's travel this frame carries the cat along; a wild jump
                // throws it off, until it lands once more
                var d = new CGVector(f.minX - prev.minX, f.maxY - prev.maxY);
                var dtt = G.max(dt, 1.0 / 240);
                // Smoothed window speed, 35% old and 65% new: a 10 px move in 1/60 s is 600 px/s,
                // which from 0 gives 390.
                perchSpeed = perchSpeed * 0.35 + d.length / dtt * 0.65;
                if (perchSpeed > 1500)
                {
                    // The window is skipped for landings for 0.4 s so the pet isn't caught again
                    // at once; it leaves with 20% of the window's velocity and at least 180 px/s
                    // upward.
                    ignoredWindow = w; ignoreUntil = now + 0.4;
                    var windowVel = d * (1 / dtt);
                    startFall(new CGVector(windowVel.dx * 0.2, G.max(0, windowVel.dy * 0.2) + 180), true);
                    return;
                }
                pos.x += d.dx; pos.y += d.dy;
                // A detached toy stays where it is; the toy and the censor rectangle on this
                // window move with the pet.
                if (toy is Toy t && !t.detached) { t.x += d.dx; t.baseY += d.dy; toy = t; }
                if (censorRect is CGRect r && censorWindow == w) { censorRect = r.offsetBy(d.dx, d.dy); }
            }
            // Kept so the next frame can measure the window's travel.
            perchFrame = f;
        }
        // re-find the same surface (its height may have moved); if it's gone, fall.
        // While asleep, its window still holds it as long as the window has a frame.
        var same = world.surface(s.kind, pos.x, 5);
        // Without a match within 5 px, a sleeping pet falls back to the window's top edge.
        if ((same ?? sleepingPerch(s)) is not Surface found) { startFall(surprised: sleepMode); return; }
        surface = found;
        pos.y = found.y;
        pos.x = G.clamp(pos.x, found.minX, found.maxX);
        // Home trips are queued before runStep, so runStep sees the new plan.
        maybeGoHome();
        runStep(dt);
    }

    private Surface? sleepingPerch(Surface s)
    {
        if (!sleepMode || s.kind.windowID is not uint id || world.frame(id) is not CGRect f
            || pos.x < f.minX + 4 || pos.x > f.maxX - 4) { return null; }
        return new Surface(s.kind, f.maxY, f.minX + 8, f.maxX - 8);
    }

    private void commitOffset()
    {
        if (drawOffset == CGVector.zero) { return; }
        // Folds the drawn offset into pos so the next move starts where the pet is seen.
        pos = visualPos;
        drawOffset = CGVector.zero;
    }

    private void startFall(CGVector vel = default, bool surprised = false)
    {
        commitOffset();
        phys = Phys.airborne;
        this.vel = vel;
        surface = null; perchFrame = null; perchSpeed = 0; jumpArc = null;
        this.fallStartY = pos.y;
        // Sleeping pets fall in ground-only mode, which is passed to world.landing each airborne
        // frame; land clears it.
        groundOnlyFall = sleepMode;
        placedByUser = false;
        resetPlan();
        if (surprised)
        {
            overrideExpr(CatExpression.surprised, 1);
            // Speaks 60% of the time, and always when woken from sleep.
            if (G.rnd01() < 0.6 || sleepMode)
            {
                say(line(["Meow?!", "Whoa!", "Aaaah!"], ["Yip?!", "Whoa!", "Woof?!"]), 1.5);
            }
        }
    }

    private void updateAirborne(double dt)
    {
        // Gravity is 2600 px/s²; horizontal speed is scaled by 0.55 per second, so about 0.74 of
        // it is left after 0.5 s.
        vel.dy -= 2600 * dt;
        vel.dx *= G.pow(0.55, dt);
        var prev = pos;
        pos.x += vel.dx * dt;
        pos.y += vel.dy * dt;
        if (vel.dy > 0) { pose = CatPose.jump; tilt = 0.45; } else { pose = CatPose.fall; tilt = G.sin(now * 7) * 0.22; }
        var scr = world.screensUnion;
        // Screen edges bounce it back with 40% of its horizontal speed.
        if (pos.x < scr.minX + 10) { pos.x = scr.minX + 10; vel.dx = G.abs(vel.dx) * 0.4; }
        if (pos.x > scr.maxX - 10) { pos.x = scr.maxX - 10; vel.dx = -G.abs(vel.dx) * 0.4; }
        // Near the top of the screens the rise is stopped.
        if (pos.y > scr.maxY - 30 && vel.dy > 0) { vel.dy = 0; }
        if (vel.dy <= 0)
        {
            // The window it was thrown or hopped off is ignored only until ignoreUntil.
            uint? ignored = now < ignoreUntil ? ignoredWindow : null;
            // Landings are tested only while descending, from last frame's height to this frame's.
            if (world.landing(pos.x, prev.y, pos.y, ignored, groundOnlyFall) is Surface s) { pos.y = s.y; land(s, false); return; }
        }
        // Falling 400 px below all screens sends the pet back to the top.
        if (pos.y < scr.minY - 400) { respawn(); }
    }

    private void land(Surface on, bool softly)
    {
        drawOffset = CGVector.zero;
        phys = Phys.grounded; surface = on;
        pos.y = on.y; vel = CGVector.zero; tilt = 0; jumpArc = null;
        groundOnlyFall = false;
        if (on.kind.windowID is uint w)
        {
            perchFrame = world.frame(w);
        }
        else { perchFrame = null; }
        perchSpeed = 0;
        // fallStartY of double.MinValue gives a hugely negative drop, so a landing without a
        // recorded fall never shakes or reacts.
        var drop = fallStartY - pos.y;
        fallStartY = double.MinValue;                     // cleared until the next fall records a height
        if (softly)
        {
            if (step is Step.jump) { step = null; }       // the hop it was in is already done
            // Landing within 16·scale of a free toy kicks it forward and up.
            if (toy is Toy t && !t.fading && !t.held && G.abs(t.x - pos.x) < 16 * scale) { t.vx = (facingRight ? 1 : -1) * 95 * scale / PetController.baseScale; t.vh = 160; toy = t; }
            return;
        }
        resetPlan();
        // The very first landing greets the user, or goes straight to sleep in sleep mode.
        if (!spawned)
        {
            spawned = true;
            plan = sleepMode ? [new Step.sleep(double.PositiveInfinity)] : [new Step.say($"Hi! I'm {profile.displayName} 🐾", 3.5), new Step.sit(3)];
            return;
        }
        if (sleepMode) { plan = sleepAgainPlan(drop); return; }
        // Drops over 120 px earn a shake before sleep or play; plain landings need over 150 px for
        // the fall reaction.
        if (playing) { plan = drop > 120 ? [new Step.shake(), new Step.play()] : [new Step.play()]; return; }
        plan = drop > 150 ? fallReaction() : [new Step.sit(G.rnd(1.5, 3))];
    }

    private List<Step> sleepAgainPlan(double drop)
    {
        List<Step> st = [];
        if (drop > 120) { st.Add(new Step.shake()); }     // knock the dust off first
        if (surface is Surface s)
        {
            double dir = G.rnd01() < 0.5 ? -1 : 1;
            var nx = pos.x + dir * G.rnd(70, 150);
            // Tries 70–150 px one way, flips if that leaves the surface, then clamps 10 px inside
            // the edges.
            if (nx < s.minX + 10 || nx > s.maxX - 10) { nx = pos.x - dir * G.rnd(70, 150); }
            st.Add(new Step.walk(G.clamp(nx, s.minX + 10, s.maxX - 10), false));
        }
        st.Add(new Step.say("*yawn*… 💤", 1.6));
        st.Add(new Step.sleep(double.PositiveInfinity));
        return st;
    }

    private List<Step> fallReaction()
    {
        if (traits.energy > 0.7) { return [new Step.shake(), new Step.say(line(["Again! 😸", "Wheee! That was fun!"], ["Again! 🐶", "Wheee! That was fun!"]), 2.5)]; }
        return [new Step.shake(), new Step.sit(G.rnd(2, 4))];
    }

    private void respawn()
    {
        var main = world.mainScreen.visibleFrame;
        // Top middle of the main screen; fallStartY is set so the drop counts on landing.
        pos = new CGPoint(main.midX, main.maxY - 40);
        drawOffset = CGVector.zero;
        vel = CGVector.zero;
        phys = Phys.airborne;
        fallStartY = pos.y;
    }

    private void startJump(CGPoint to, SurfaceKind kind, double arc)
    {
        commitOffset();
        var p0 = pos;
        double dx = to.x - p0.x, dy = to.y - p0.y;
        // Duration is 0.30 s plus 0.02 per root pixel of distance: 100 px gives 0.50 s.
        var dur = 0.30 + G.sqrt(G.hypot(dx, dy)) * 0.02;
        // Upward jumps gain 0.12 per pixel of climb, downward ones start at 22: climbing 100 px
        // across 50 gives 30+12+4 = 46 plus arc.
        var a = (dy > 0 ? 30 + dy * 0.12 : 22) + G.abs(dx) * 0.08 + arc;
        jumpArc = new JumpArc(p0, to, now, dur, a, kind);
        // Near-vertical jumps keep the current facing.
        if (G.abs(dx) > 2) { facingRight = dx > 0; }
        phys = Phys.jumping; surface = null; perchFrame = null;
        pose = CatPose.jump;
    }

    /// <summary>
    /// x is linear; y eases out when rising and in when falling, plus a bump of 4u(1-u)·arc that
    /// peaks at arc when u is 0.5.
    /// </summary>
    private CGPoint arcPoint(JumpArc j, double u) { var dy = j.p1.y - j.p0.y; var w = dy > 0 ? 1 - (1-u)*(1-u) : u*u;
        return new CGPoint(j.p0.x + (j.p1.x-j.p0.x)*u,
                           j.p0.y + dy*w + j.arc*4*u*(1-u)); }

    private void updateJump()
    {
        if (jumpArc is not JumpArc j) { startFall(); return; }
        var to = j.p1;
        // The target height follows the window's top as it moves.
        if (j.kind.windowID is uint wid && world.frame(wid) is CGRect f) { to.y = f.maxY; }
        j.p1 = to;
        var u = G.min(1, (now - j.t0) / j.dur);
        pos = arcPoint(j, u);
        var ahead = arcPoint(j, G.min(1, u + 0.03));
        // Tilt follows the slope 3% further along the arc; the +2 damps it when there is little
        // horizontal motion, and it is capped at ±0.6.
        tilt = G.clamp(G.atan2(ahead.y - pos.y, G.abs(ahead.x - pos.x) + 2) * 0.55, -0.6, 0.6);
        pose = CatPose.jump;
        if (u >= 1)
        {
            // Lands softly only if a surface within 12 px horizontally is within 60 px vertically
            // of the end point.
            if (world.surface(j.kind, to.x, 12) is Surface s && G.abs(s.y - pos.y) < 60)
            {
                pos.x = G.clamp(pos.x, s.minX, s.maxX);
                land(s, true);
            }
            else
            {
                fallStartY = pos.y;                        // onto a lower window: a real drop down to it gets landing gear
                phys = Phys.airborne;
                // Otherwise it falls with 30% of the jump's horizontal speed, moving down at 150
                // px/s.
                vel = new CGVector((j.p1.x - j.p0.x) / j.dur * 0.3, -150);
                jumpArc = null;
                resetPlan();
            }
        }
    }

    private void hopDown(double? toward = null)
    {
        commitOffset();
        var tx = toward ?? cursor.x;
        double dir = tx >= pos.x ? 1 : -1;
        facingRight = dir > 0;
        if (surface?.kind.windowID is uint wid)
        {
            // The window it leaves is ignored for 0.5 s so it doesn't land straight back on it.
            ignoredWindow = wid;
            ignoreUntil = now + 0.5;
        }
        phys = Phys.airborne;
        // Horizontal speed is 1.5 per pixel of distance plus 60, capped at 260: 100 px away gives
        // 210.
        vel = new CGVector(dir * G.min(260, G.abs(tx - pos.x) * 1.5 + 60), 260);
        surface = null; perchFrame = null;
        fallStartY = pos.y;
        groundOnlyFall = false;
        resetPlan();
    }

    private void resetPlan()
    {
        plan.Clear();
        step = null;
        // An active censor ends no later than now, so update removes it 0.5 s later.
        if (censorRect != null) { censorUntil = G.min(censorUntil, now); }
        if (toy is Toy t)
        {
            // A ball survives only while play is on or paused; every other toy fades and is
            // released.
            if (!t.playBall || (!playing && !(pausedPlay > 0)))
            {
                // Detaching keeps the toy from riding along with a moving window.
                if (t.inMouth) { t.detached = true; t.resting = null; }
                t.fading = true; t.held = false; t.grabbed = false; t.inMouth = false;
                toy = t;
            }
        }
    }

    /// <summary>
    /// Below 150 px the crouch is a fixed 0.35 s. Above that it rises by 1 s per 650 px, so 475
    /// gives 1.4 s, and it is capped at 1.6 s from about 605.
    /// </summary>
    private double crouchTime(double height) { if (height < 150) { return 0.35; } return G.min(1.6, 0.9 + (height - 150) / 650); }

    private void interject(List<Step> steps, Step resume)
    {
        // Steps go first, then resume; clearing step means nextStep starts from the head instead
        // of finishing the current one.
        plan.InsertRange(0, [.. steps, resume]);
        step = null;
        nextStep();
    }
}
