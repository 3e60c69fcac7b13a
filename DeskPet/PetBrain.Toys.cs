/*
 * Drives the pet's toy play: fetch with a ball, a teaser toy held under the cursor, and a scripted
 * yarn routine built as a list of plan steps. fetchTick and teaserTick choose movement, pose and
 * interjected steps from the toy's flags (grabbed, inMouth, detached), while updateToy advances
 * the toy's motion each tick. Each branch changes a local t and writes it back to the toy field,
 * or sets toy to null to remove it. The toy moves in one of two models: rolling at height h above
 * baseY on the pet's surface, or falling freely in screen coordinates once detached.
 */
using System.Collections.Generic;
using System.Linq;

namespace DeskPet;

public sealed partial class PetBrain
{
    /// <summary>
    /// Chases a point by crossing to the goal's surface through travel, walking while more than 12
    /// units away, then sitting and jumping for it based on its height h above the pet. The leap
    /// and the short hop share lastPounce as a cooldown, 2 s and 1.3 s. sc rescales the thresholds
    /// to the pet's size relative to baseScale.
    /// </summary>
    private void chaseGoal(CGPoint goal, Step current, double dt)
    {
        if (surface is not Surface cur) return;
        var sc = scale / PetController.baseScale;
        if (playTarget(goal) is Surface g && !sameSurface(g, cur))
        {
            travel(g, goal.x, current, dt);
            return;
        }
        var dx = goal.x - pos.x;
        if (G.abs(dx) > 12) { moveToward(goal.x, true, dt); return; }
        pose = CatPose.sit;
        if (G.abs(dx) > 3) facingRight = dx > 0;
        var h = goal.y - pos.y;
        // With sc = 1, a goal 200 above triggers crouch then leap, one 60 above gets the short
        // jump, and one between 90 and 150 above gets neither.
        if (h > 150 * sc && now - lastPounce > 2.0)
        {
            lastPounce = now;
            interject([new Step.crouch(0.7), new Step.leap(G.min(h - 30 * sc, 420))], current);
        }
        else if (h > -5 && h < 90 * sc && now - lastPounce > 1.3)
        {
            lastPounce = now;
            if (G.rnd01() < 0.3) say(line(["Gotcha!", "Pounce!", "Mine!"], ["Gotcha!", "Woof!", "Mine!"]), 1.5);
            var gap = G.max(16, G.min(90, h * 0.8));
            // The jump lands 6 units past the goal on the facing side at the current surface's y,
            // so the pet stays on its own surface.
            interject([new Step.jump(new CGPoint(goal.x + (facingRight ? 6 : -6), cur.y), cur.kind, gap)], current);
        }
    }

    /// <summary>
    /// Fetch states by flag priority: grabbed means crouch and wait, inMouth means carry the ball
    /// to returnTo, detached means run to the ball and pick it up, and otherwise sit and wait.
    /// fetch only records which branch ran.
    /// </summary>
    private void fetchTick(double dt, Step current)
    {
        if (surface is not Surface cur || toy is not Toy t) return;

        if (t.grabbed)
        {
            fetch = Fetch.waiting;
            if (G.abs(t.x - pos.x) > 6) facingRight = t.x > pos.x;
            pose = CatPose.crouch;
            // Crouch length grows with time in the step, e.g. 1.1 s in gives 2.0.
            crouchDuration = G.max(0.05, (now - stepStart) / 0.55);
            overrideExpr(CatExpression.happy, 0.2);
            return;
        }
        if (t.inMouth)
        {
            fetch = Fetch.returning;
            // With no return target the ball is simply let go and the return is skipped.
            if (returnTo is not (double tx, SurfaceKind tk))
            {
                t.inMouth = false;
                toy = t;
                return;
            }
            if (world.surface(tk, tx, 3000) is Surface ts && !sameSurface(ts, cur))
            {
                travel(ts, tx, current, dt);
                return;
            }
            // Drop point stays 40*scale inside the surface ends; on a narrow surface the margin
            // shrinks to just under half the width so the clamp range stays valid.
            var halfW = G.min(40 * scale, (cur.maxX - cur.minX) / 2 - 1);
            var gx = G.clamp(tx, cur.minX + halfW, cur.maxX - halfW);
            if (G.abs(gx - pos.x) > 6) { moveToward(gx, true, dt); return; }
            // returnTo is cleared afterwards, so later ticks fall through to the waiting branch.
            dropFromMouth(ref t, cur);
            toy = t;
            fetch = Fetch.waiting;
            returnTo = null;
            lastToyAction = now;
            pose = CatPose.sit;
            faceCursor();
            overrideExpr(CatExpression.happy, 1.2);
            if (G.rnd01() < 0.5) say(G.pick(["Again! 🎾", "Throw it! 🐶", "Woof! 🎾"]), 1.6);
            return;
        }
        if (t.detached)
        {
            fetch = Fetch.chasing;
            // The ball is picked up only once it rests on a surface found again by kind at its x;
            // while it is still moving the pet shadows its x along its own surface below.
            if (t.resting is double && t.restKind is SurfaceKind rk &&
                world.surface(rk, t.x, 6) is Surface rs)
            {
                if (!sameSurface(rs, cur)) { travel(rs, t.x, current, dt); return; }
                if (G.abs(t.x - pos.x) > 18 * scale)
                {
                    // Stops 12*scale short on the approach side, inside the 18*scale pick-up
                    // range.
                    moveToward(t.x - (t.x > pos.x ? 12 : -12) * scale, true, dt);
                    return;
                }
                if (G.abs(t.x - pos.x) > 3) facingRight = t.x > pos.x;
                t.inMouth = true;
                t.vx = t.vy = 0;
                toy = t;
                // Return spot is the throw origin if known, else the pet's spot, snapped to the
                // surface below or near it and kept 10 units inside its ends.
                var origin = throwFrom ?? pos;
                var surf = world.surfaceBelow(origin) ?? world.surfaceNear(origin) ?? cur;
                returnTo = (G.clamp(origin.x, surf.minX + 10, surf.maxX - 10), surf.kind);
                overrideExpr(CatExpression.happy, 1.0);
                return;
            }
            var chaseX = G.clamp(t.x, cur.minX + 6, cur.maxX - 6);
            if (G.abs(chaseX - pos.x) > 8) { moveToward(chaseX, true, dt); return; }
            pose = CatPose.stand;
            if (G.abs(t.x - pos.x) > 4) facingRight = t.x > pos.x;
            return;
        }
        fetch = Fetch.waiting;
        pose = CatPose.sit;
        if (!hitRect().contains(cursor)) faceCursor();
    }

    /// <summary>
    /// Teaser play: while grabbed the pet chases the toy and bats it when it is near the mouth;
    /// once dropped it walks to the toy and turns it back into a rolling toy, or crouches under it
    /// until it lands; otherwise it approaches and bats. Bats share lastSwipe, 1.2 s apart while
    /// grabbed and 1.5 s otherwise.
    /// </summary>
    private void teaserTick(double dt, Step current)
    {
        if (surface is not Surface cur || toy is not Toy t) return;
        var dir = facingRight ? 1.0 : -1.0;

        if (t.grabbed)
        {
            var tc = toyCenter ?? cursor;
            chaseGoal(tc, current, dt);
            var mouth = new CGPoint(pos.x + dir * 18 * scale, pos.y + 14 * scale);
            // mouth sits 18*scale ahead of and 14*scale above pos; bats are only added while
            // grounded.
            if (tc.dist(mouth) < 24 * scale && now - lastSwipe > 1.2 && phys == Phys.grounded)
            {
                lastSwipe = now;
                interject([new Step.toyBat()], current);
            }
            return;
        }
        if (t.detached)
        {
            if (t.resting is double && t.restKind is SurfaceKind rk &&
                world.surface(rk, t.x, 6) is Surface rs)
            {
                if (!sameSurface(rs, cur)) { travel(rs, t.x, current, dt); return; }
                // A landed toy returns to the rolling model with baseY at the surface and h and vh
                // at zero, then control falls through to the approach below.
                t.detached = false;
                t.resting = null;
                t.restKind = null;
                t.baseY = rs.y;
                t.h = 0;
                t.vh = 0;
                toy = t;
            }
            else
            {
                var nx = G.clamp(t.x, cur.minX + 6, cur.maxX - 6);
                if (G.abs(nx - pos.x) > 8) { moveToward(nx, true, dt); return; }
                pose = CatPose.crouch;
                crouchDuration = 1.0;
                return;
            }
        }
        var dx = t.x - pos.x;
        if (G.abs(dx) > 24 * scale) { moveToward(t.x - (dx > 0 ? 18 : -18) * scale, G.abs(dx) > 90, dt); return; }
        if (G.abs(dx) > 3) facingRight = dx > 0;
        pose = CatPose.sit;
        if (now - lastSwipe > 1.5)
        {
            lastSwipe = now;
            interject([new Step.toyBat()], current);
        }
    }

    private bool hasRoomToPlay => surface is Surface cur && cur.width > 120 * scale;

    public void startYarnPlay()
    {
        // Only starts from the ground; the current plan is reset before the yarn plan replaces it.
        if (phys != Phys.grounded) return;
        resetPlan();
        plan = yarnPlan();
    }

    private List<Step> yarnPlan()
    {
        lastYarn = now;
        List<Step> steps = [];
        steps.Add(new Step.toySpawn());
        steps.AddRange(yarnRounds());
        steps.Add(new Step.toyEnd());
        steps.Add(new Step.sit(G.rnd(2, 4)));
        return steps;
    }

    private List<Step> yarnRounds()
    {
        var energy = traits.energy;
        // Energy 0.5 gives 2 + 2 = 4 rounds; energy 1.0 gives 6.
        var rounds = 2 + (int)G.round(4 * energy);
        List<Step> steps = [];
        for (var i = 0; i < rounds; i++)
        {
            steps.Add(new Step.toyChase());
            var r = G.rnd01();
            // One draw r picks the round: below 0.18 + 0.15 * energy a crouch and pounce, else a
            // bat, preceded by a short crouch when r is under 0.45. With energy 1 the cutoff is
            // 0.33, so r = 0.4 gives crouch then bat.
            if (r < 0.18 + 0.15 * energy)
            {
                steps.AddRange([new Step.crouch(0.5), new Step.toyPounce(), new Step.toyWatch(G.rnd(0.6, 1.2))]);
            }
            else
            {
                if (r < 0.45) steps.Add(new Step.crouch(0.35));
                steps.AddRange([new Step.toyBat(), new Step.toyWatch(G.rnd(0.8, 1.6))]);
            }
            // Only the middle round (integer rounds / 2, e.g. index 2 of 4) may add a chase and
            // kick, with 0.6 odds.
            if (i == rounds / 2 && G.rnd01() < 0.6)
            {
                steps.AddRange([new Step.toyChase(), new Step.toyKick(), new Step.toyWatch(G.rnd(0.6, 1.2))]);
            }
        }
        return steps;
    }

    private void updateToy(double dt)
    {
        if (toy is not Toy t) return;
        // Fading lowers alpha over 0.8 s and removes the toy at zero; until then the toy still
        // moves through the branches below.
        if (t.fading)
        {
            t.alpha -= dt / 0.8;
            if (t.alpha <= 0) { toy = null; return; }
        }
        if (t.grabbed) { toy = t; return; }
        // A carried toy is pinned to the mouth and marked detached so that, once released, it
        // continues in the falling model.
        if (t.inMouth) { var m = mouthPoint(); t.x = m.x; t.y = m.y; t.detached = true; t.resting = null; t.vx = 0; t.vy = 0; toy = t; return; }
        if (t.detached)
        {
            updateFallingToy(ref t, dt);
            // Falling more than 60 below screensUnion.minY removes the toy, except a play ball,
            // which is set resting on the static surface whose span is horizontally nearest its x.
            if (t.y < world.screensUnion.minY - 60)
            {
                var tx = t.x;
                var surf = t.playBall
                    ? world.staticSurfaces.Select(q => (Surface?)q).MinBy(q => G.abs(G.clamp(tx, q.Value.minX, q.Value.maxX) - tx))
                    : null;
                if (surf is not Surface s) { toy = null; return; }
                t.x = G.clamp(t.x, s.minX + 1, s.maxX - 1); t.y = s.y; t.vx = 0; t.vy = 0;
                t.resting = s.y; t.restKind = s.kind;
            }
            toy = t;
            return;
        }
        if (!t.held)
        {
            // Rolling model: gravity of 2000 pulls h toward zero; touching down faster than 80
            // bounces at 35% of the speed, slower stops. A vh of -200 at touchdown becomes 70.
            t.vh -= 2000 * dt;
            t.h += t.vh * dt;
            if (t.h <= 0) { t.h = 0; t.vh = t.vh < -80 ? -t.vh * 0.35 : 0; }
            t.x += t.vx * dt;
            t.angle -= t.vx * dt / G.max(1, toyRadius);
            if (G.abs(t.vx) > 1) t.trail = t.vx > 0 ? -1 : 1;
            if (t.h == 0)
            {
                t.vx *= G.exp(-2.4 * dt);
                if (G.abs(t.vx) < 5) t.vx = 0;
            }
            // Surface ends bounce the toy at 40% only when it rolls on the pet's surface (baseY
            // within 2), and not on the side fallSide points to, so it can roll off there.
            if (surface is Surface cur && G.abs(cur.y - t.baseY) < 2)
            {
                if (t.fallSide >= 0 && t.x < cur.minX + toyRadius) { t.x = cur.minX + toyRadius; t.vx = G.abs(t.vx) * 0.4; }
                if (t.fallSide <= 0 && t.x > cur.maxX - toyRadius) { t.x = cur.maxX - toyRadius; t.vx = -G.abs(t.vx) * 0.4; }
            }
            // Keeps the toy within 150 of the pet by turning it back.
            if (t.x < pos.x - 150 && t.vx < 0) t.vx = G.abs(t.vx) * 0.4;
            if (t.x > pos.x + 150 && t.vx > 0) t.vx = -G.abs(t.vx) * 0.4;
            // Rolling past the fallWindow frame edge on the fallSide side switches to the falling
            // model at the toy's current height.
            if (t.fallSide != 0 && t.fallWindow is uint wid && world.frame(wid) is CGRect wf
                && (t.fallSide > 0 ? t.x > wf.maxX : t.x < wf.minX))
            {
                t.detached = true;
                t.y = t.baseY + t.h;
                t.vy = G.min(0, t.vh);
            }
        }
        toy = t;
    }

    /// <summary>
    /// Falling model in screen coordinates. A resting toy slides with friction, follows its surface
    /// looked up by kind at each x, and goes back to falling when that surface ends; a non-ball toy
    /// begins fading after 1.4 s at rest. Otherwise gravity of 2000 applies, the sides reflect at
    /// 60% and the top at 50%.
    /// </summary>
    private void updateFallingToy(ref Toy t, double dt)
    {
        t.angle -= t.vx * dt / G.max(1, toyRadius);
        var sr = world.screensUnion;
        var r = toyRadius;
        if (t.resting is double ry)
        {
            t.x += t.vx * dt;
            t.vx *= G.exp(-3.0 * dt);
            if (G.abs(t.vx) < 3) t.vx = 0;
            if (t.restKind is SurfaceKind rk)
            {
                if (world.surface(rk, t.x, 1) is Surface rs) t.y = rs.y;
                else { t.resting = null; t.restKind = null; t.vy = 0; return; }
            }
            else t.y = ry;
            if (t.x < sr.minX + r) { t.x = sr.minX + r; t.vx = G.abs(t.vx) * 0.5; }
            if (t.x > sr.maxX - r) { t.x = sr.maxX - r; t.vx = -G.abs(t.vx) * 0.5; }
            if (!t.playBall) { t.restTime += dt; if (t.restTime > 1.4) t.fading = true; }
            return;
        }
        var prevY = t.y;
        t.vy -= 2000 * dt;
        t.x += t.vx * dt;
        t.y += t.vy * dt;
        if (t.x < sr.minX + r) { t.x = sr.minX + r; t.vx = G.abs(t.vx) * 0.6; }
        if (t.x > sr.maxX - r) { t.x = sr.maxX - r; t.vx = -G.abs(t.vx) * 0.6; }
        if (t.y + 2 * r > sr.maxY && t.vy > 0) { t.y = sr.maxY - 2 * r; t.vy = -t.vy * 0.5; }
        // Landing is tested only while moving down, over the span from prevY to the new y. Faster
        // than 170 bounces at 40% with vx cut to 75%, so a vy of -300 becomes 120; slower settles
        // as resting.
        if (t.vy < 0 && world.landing(t.x, prevY, t.y, null) is Surface land)
        {
            t.y = land.y;
            if (t.vy < -170) { t.vy = -t.vy * 0.4; t.vx *= 0.75; }
            else { t.vy = 0; t.resting = land.y; t.restKind = land.kind; }
        }
    }

    /// <summary>
    /// Puts a carried toy back in the rolling model on cur: x is kept a radius inside the ends,
    /// baseY is set to the surface, and any height above it becomes h, so the toy drops from the
    /// mouth.
    /// </summary>
    private void dropFromMouth(ref Toy t, Surface cur)
    {
        t.inMouth = false;
        t.detached = false;
        t.resting = null;
        t.restKind = null;
        t.x = G.clamp(t.x, cur.minX + toyRadius, cur.maxX - toyRadius);
        t.baseY = cur.y;
        t.h = G.max(0, t.y - cur.y);
        t.vx = 0; t.vh = 0;
    }

    /// <summary>
    /// Derives the carry point from the muzzle in the current render layout, offset by its radii,
    /// mirrored by facing, scaled about visualPos and lowered by toyRadius.
    /// </summary>
    private CGPoint mouthPoint()
    {
        var state = new CatRenderState { pose = pose, phase = walkPhase, time = now % 10000, tilt = tilt };
        var shape = profile.breed.shape;
        var muzzle = CatRenderer.dogMuzzle(CatRenderer.layout(state, shape), shape);
        var local = new CGPoint(muzzle.c.x + muzzle.rx * 0.35, muzzle.c.y - muzzle.ry * 0.95);
        var dir = facingRight ? 1.0 : -1;
        var v = visualPos;
        return new CGPoint(v.x + dir * local.x * scale, v.y + local.y * scale - toyRadius);
    }
}
