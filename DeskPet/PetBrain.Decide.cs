/*
 * Chooses the cat's next list of steps, turns its physics and pose into a facial expression, and
 * runs mouse pick-up and throw. decide() checks overriding states in priority order, then makes a
 * weighted random draw among behaviours whose weights grow or shrink with energy and sleepiness;
 * gags join the draw only after their cooldowns. The mouse handlers expect the order mouseDown,
 * mouseDragged, mouseUp: the press stores the grab point, a drag past 5 units lifts the cat and
 * tracks a smoothed velocity, and the release either fires a tap or throws the cat. Step is a
 * closed record hierarchy whose ToString is its describe text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeskPet;

/// <summary>
/// THE CAT — its body and its mind.
/// </summary>
public sealed partial class PetBrain
{
    public static bool demoGags = false;
    public static bool demoStretch = false;
    private static readonly bool debug = Environment.GetEnvironmentVariable("DESKPET_DEBUG") != null;

    // ---- the autonomy layer ----
    private List<Step> decide()
    {
        // Earlier checks win, so an open menu during petting still gives sit; sleep has an
        // unbounded duration.
        if (sleepMode || napping) return [new Step.sleep(double.PositiveInfinity)];
        if (menuOpen) return [new Step.sit(600)];      // a cat on demand sits up
        if (petting) return [new Step.petted()];
        if (playing) return [new Step.play()];
        // The home trip runs only if a home surface exists, the cat is off it, and the user hasn't
        // placed it elsewhere.
        if (homeSurface is Surface home && !onHome && !placedByUser)
        {
            lastHomeTrip = now;
            return homeTrip(home, true);
        }
        if (demoStretch) return [new Step.sit(2.5), new Step.stretchYawn(), new Step.shake(), new Step.sit(2.5)];
        if (demoGags) return demoPlan();

        double e = traits.energy;
        double sl = traits.sleepiness;
        // While hungry, the bowl hint fires at most once per 180 units of now.
        if (isHungry && now - lastBowlHint > 180)
        {
            lastBowlHint = now;
            return [new Step.waitByBowl(G.rnd(12, 18))];
        }

        // A weight of 0 disables an entry. With energy 0.5, sit weighs 1 + 1.2 * 0.5 = 1.6 and
        // stroll weighs 0.4 + 0.9 = 1.3.
        List<(double weight, Func<List<Step>> plan)> options =
        [
            (1 + 1.2 * (1 - e), () => [new Step.sit(G.rnd(4, 9) * (1.7 - e))]),
            (0.4 + 1.8 * e, () => [strollStep()]),
            (0.6, () => [new Step.groom(G.rnd(3, 6))]),
            (0.15 + 0.7 * e, () => [new Step.roll()]),
            (0.2 + 1.4 * sl, () => [new Step.lie(G.rnd(10, 30) * (0.5 + sl)), .. maybeStretch(0.5)]),
            (now - lastStretch > 150 ? 0.25 + 0.35 * (1 - e) : 0, () => maybeStretch(1)),
            (now - lastYarn > 90 && hasRoomToPlay ? 0.35 + 0.9 * e : 0, () => yarnPlan()),
        ];

        // the physical comedy: rate limited so it stays earned
        if (now - lastGag > gagGap)
        {
            // A null side means no edge is usable, which rules out both the edge gag and the
            // knock.
            var edge = edgeGagSide();
            if (now - lastEdgeGag > edgeGagCooldown && edge is double side)
                options.Add((0.3 + 0.4 * e, () => edgeGagPlan(side)));
            if (now - lastKnock > knockCooldown && edge is double knockSide)
                options.Add((0.3 + 0.3 * e, () => knockPlan(knockSide)));
            if (now - lastTailChase > tailCooldown && (surface?.width ?? 0) > 120)
                options.Add((0.2 + 0.5 * e, () => tailChasePlan()));
            if (now - lastGhost > ghostCooldown)
                options.Add((0.3, () => ghostPlan()));
            if (now - lastPotty > pottyCooldown && (surface?.width ?? 0) > 160)
                options.Add((0.15, () => pottyPlan()));
        }

        // This is a roulette draw. With weights 1.6, 1.3, … and pick 2.0, sit leaves 0.4 and
        // stroll leaves -0.9, so stroll is chosen.
        double total = options.Sum(o => o.weight);
        double pick = G.rnd(0, total);
        foreach (var (weight, plan) in options)
        {
            pick -= weight;
            if (pick <= 0) return plan();
        }
        // This fallback covers the loop ending with pick still slightly above zero.
        return [new Step.sit(3)];
    }

    private List<Step> demoPlan()
    {
        // Each entry returns null when its precondition (edge, width, room) isn't met.
        List<Func<List<Step>?>> tape =
        [
            () => edgeGagSide() is double side ? edgeGagPlan(side) : null,
            () => edgeGagSide() is double side ? knockPlan(side) : null,
            () => tailChasePlan(),
            () => ghostPlan(),
            () => (surface?.width ?? 0) > 160 ? pottyPlan() : null,
            () => [new Step.roll(), new Step.lie(1.5)],
            () => hasRoomToPlay ? yarnPlan() : null,
        ];
        // demoIndex holds the current gag, which plays up to 3 times before the index moves on.
        // The loop runs at most tape.Count times, so if every entry is null the cat sits. For
        // example, index 1 with 3 tries moves to 2, and tail chase plays with tries 1.
        for (int i = 0; i < tape.Count; i++)
        {
            int k = demoIndex % tape.Count;
            if (demoTries < 3 && tape[k]() is List<Step> plan)
            {
                demoTries++;
                return [new Step.sit(1.5), .. plan, new Step.demoDone()];
            }
            demoIndex++;
            demoTries = 0;
        }
        return [new Step.sit(2)];
    }

    private List<Step> maybeStretch(double chance)
    {
        // The stretch happens at most once per 150 units and with the given probability. An empty
        // result leaves the lie plan with nothing after it.
        if (now - lastStretch <= 150 || G.rnd01() >= chance) return [];
        lastStretch = now;
        return [new Step.stretchYawn(), new Step.shake(), new Step.sit(G.rnd(2, 4))];
    }

    private Step strollStep()
    {
        if (surface is not Surface s) return new Step.sit(2);
        // With energy 1 the reach spans 40 to 310, to either side of the cat.
        double reach = G.rnd(40, 90 + 220 * traits.energy);
        double x = pos.x + (G.rnd01() < 0.5 ? -reach : reach);
        var ranges = world.preferredRanges(s);
        // A target outside every preferred range is clamped into the nearest one. With ranges
        // [100,300] and [600,800], x = 500 is 200 from the first and 100 from the second, so it
        // becomes 600.
        if (!ranges.Any(r => x >= r.lo && x <= r.hi) && ranges.Count > 0)
        {
            var nearest = ranges.MinBy(r => G.abs(G.clamp(x, r.lo, r.hi) - x));
            x = G.clamp(x, nearest.lo, nearest.hi);
        }
        return new Step.walk(G.clamp(x, s.minX + 10, s.maxX - 10), false);
    }

    // ---- what he looks like doing it ----
    private void updateExpression()
    {
        var e = CatExpression.normal;
        switch (phys)
        {
            case Phys.airborne:
                e = vel.dy > 0 ? CatExpression.normal : CatExpression.surprised;
                break;
            case Phys.held:
                e = CatExpression.normal;
                break;
            case Phys.jumping:
                e = CatExpression.normal;
                break;
            case Phys.grounded:
                if (pose == CatPose.sleep) e = CatExpression.closed;
                else if (pose == CatPose.lie) e = CatExpression.drowsy;
                else if (pose == CatPose.roll || pose == CatPose.groom) e = CatExpression.happy;
                else if (step is Step.eat) e = CatExpression.happy;
                break;
        }
        // An override wins until it expires, then it clears itself.
        if (exprOverride is CatExpression o)
        {
            if (now < exprOverrideUntil) e = o;
            else exprOverride = null;
        }
        // Sleep forces closed eyes over any override except happy.
        if (pose == CatPose.sleep && e != CatExpression.closed && e != CatExpression.happy) e = CatExpression.closed;
        if (pose == CatPose.lie && e == CatExpression.normal) e = CatExpression.drowsy;
        // Blinks apply only to the normal face. With nextBlink 10, the cat blinks at 10.1, and at
        // 10.2 the next blink is scheduled 2.5 to 6 ahead.
        if (e == CatExpression.normal)
        {
            if (now > nextBlink + 0.15) nextBlink = now + G.rnd(2.5, 6);
            else if (now > nextBlink) e = CatExpression.blink;
        }
        expr = e;
    }

    private void overrideExpr(CatExpression e, double d)
    {
        exprOverride = e;
        exprOverrideUntil = now + d;
    }

    private double grabHeight => 58 * scale;

    public void mouseDown(CGPoint at)
    {
        // Dragging starts only in mouseDragged, so a press alone stays a potential tap.
        mouseDownPoint = at;
        dragging = false;
        lastDragPoint = at;
        lastDragTime = Clock.realNow();
        dragVel = CGVector.zero;
    }

    public void mouseDragged(CGPoint at)
    {
        // A drag without a preceding mouseDown is ignored.
        if (mouseDownPoint is not CGPoint grab) return;
        var t = Clock.realNow();
        // The 5-unit threshold separates a click from a lift. Lifting ends petting and play, drops
        // the plan, and clears every ground reference.
        if (!dragging && at.dist(grab) > 5)
        {
            dragging = true;
            drawOffset = CGVector.zero;
            endPetting(false);
            resetPlan();
            playUntil = 0;
            // picked up mid-game: the ball fades out
            if (toy?.playBall == true) { var tb = toy.Value; tb.fading = true; tb.grabbed = false; tb.inMouth = false; toy = tb; }
            phys = Phys.held;
            surface = null; perchFrame = null; jumpArc = null;   // the old ground is gone
            pose = CatPose.held;
            tilt = 0;
            if (G.rnd01() < 0.5) say(line(new[] { "Mrrp? Where are we going?", "Hey! Put me down!" }, new[] { "Arf? Where are we going?", "Hey! Put me down!" }), 2.0);
        }
        if (dragging)
        {
            // dt is floored at 0.004 so that near-simultaneous events don't divide by zero or
            // spike.
            double dt = G.max(0.004, t - lastDragTime);
            var inst = new CGVector((at.x - lastDragPoint.x) / dt, (at.y - lastDragPoint.y) / dt);
            // For example, a previous velocity of 100 and an instant one of 300 give 200.
            dragVel = dragVel * 0.5 + inst * 0.5;   // low-pass the mouse velocity
            lastDragPoint = at;
            lastDragTime = t;
            pos = new CGPoint(at.x, at.y - grabHeight);   // hung from the scruff: paws hang below the cursor
        }
    }

    public void mouseUp(CGPoint at)
    {
        // The finally block also resets state on the tap path.
        try
        {
            if (!dragging) { onTap?.Invoke(); return; }   // a click without a drag is a tap
            var v = dragVel;
            // If the last movement is older than 0.08 seconds, the throw is a drop.
            if (Clock.realNow() - lastDragTime > 0.08) v = CGVector.zero;   // had stopped before release
            // cap the throw speed
            double k = G.min(1.0, 1400.0 / G.max(1.0, v.length));
            phys = Phys.airborne;
            vel = v * (0.6 * k);
            fallStartY = pos.y;
            groundOnlyFall = false;
            placedByUser = true;
            pose = CatPose.fall;
        }
        finally
        {
            mouseDownPoint = null;
            dragging = false;
        }
    }

    public abstract partial record Step
    {
        /// <summary>
        /// The private constructor limits subclasses to the nested records.
        /// </summary>
        private Step() { }

        protected abstract string describe();

        /// <summary>
        /// Sealing it stops derived records from generating their own ToString.
        /// </summary>
        public sealed override string ToString() => describe();

        public sealed record sit(double d) : Step
        {
            protected override string describe() => "sit(" + BrainSupport.swiftNum(d) + ")";
        }

        public sealed partial record sleep(double d) : Step
        {
            protected override string describe() => "sleep(" + BrainSupport.swiftNum(d) + ")";
        }
    }
}
