/*
 * Drives the cat's behaviour one frame at a time and builds the scripted gag sequences it plays
 * out. runStep reads the current Step, sets pose, expression, tilt, marks and toy motion from the
 * seconds elapsed since stepStart, and clears step once the step is finished. On the next frame
 * nextStep supplies a replacement. The knock-off, tail-chase and ghost builders fill plan with
 * ordered Step lists and stamp their cooldown times. The matching start methods first call
 * resetPlan so the new list replaces whatever was queued. hangOffset and ghostLook supply the
 * geometry for the edge-hang and ghost steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeskPet;

public sealed partial class PetBrain
{
    // ---- Per-frame sequencer -------------------------------------------

    void runStep(double dt)
    {
        // An empty step is refilled before anything else, so a step cleared on one frame is
        // replaced at the start of the next.
        if (this.step == null) nextStep();
        // Only a grounded cat with a step runs any of this; every other physics state leaves the
        // step untouched.
        switch (phys)
        {
            case Phys.grounded when step != null:
                // Hang-family steps are skipped here because they set drawOffset themselves and
                // must not be pulled back toward zero.
                if (drawOffset != CGVector.zero && !isHangStep(step!))
                {   // Settle back onto the surface.
                    // Exponential decay independent of frame rate: at 60 fps each frame keeps
                    // about exp(-14/60) ≈ 0.79 of the offset.
                    drawOffset *= G.exp(-dt * 14);
                    // While still visibly displaced, the step is frozen in a jump pose; its timer
                    // keeps running, so short steps may already be over when the cat lands.
                    if (drawOffset.length > 1.5) { pose = CatPose.jump; tilt = 0.25; return; }
                    drawOffset = CGVector.zero; tilt = 0;
                }
                // b is the time spent in the current step, which every case below compares with
                // its duration.
                double b = now - stepStart; var s = this.step;
                switch (s)
                {
                    case Step.sit(var d):
                        pose = CatPose.sit; if (!menuOpen) idleLook();
                        if (b > d) this.step = null;
                        break;
                    case Step.groom(var d):
                        pose = CatPose.groom;
                        if (b > d) this.step = null;
                        break;
                    case Step.lie(var d):
                        pose = CatPose.lie;
                        if (b > d) this.step = null;
                        break;
                    case Step.waitByBowl(var d):
                        pose = CatPose.sit; if (!menuOpen) idleLook();
                        if (b > d) this.step = null;
                        break;
                    case Step.roll:
                        pose = CatPose.roll;
                        // The roll ends lying down rather than standing, so the next step starts
                        // from that pose.
                        if (b >= rollDuration) { pose = CatPose.lie; this.step = null; }
                        break;
                    case Step.sleep(var d):
                        pose = CatPose.sleep;
                        // lastSleepEnd is stamped only when a sleep runs its full length.
                        if (b > d) { lastSleepEnd = now; this.step = null; }
                        break;
                    case Step.eat(var d):
                        pose = CatPose.eat;
                        if (b > d)
                        {   // A little burst of hearts over the cat.
                            // The hearts start 20 scaled units ahead of the face; the loop adds
                            // offsets of -10, 0 and +10 in x and heights of 24, 28 and 32 scaled
                            // units.
                            var hx = pos.x + (facingRight ? 1 : -1) * 20 * scale;
                            for (int k = 0; k < 3; k++) spawnHeart(new CGPoint(hx + (k - 1) * 10, pos.y + (24 + k * 4) * scale));
                            this.step = null;
                        }
                        break;
                    case Step.walk(var px, var run):
                        // moveToward reports arrival; until then it keeps driving the walk and the
                        // step stays active.
                        if (moveToward(px, run, dt)) { pose = CatPose.stand; this.step = null; }
                        break;
                    case Step.crouch(var d):
                        pose = CatPose.crouch;
                        if (b > d) this.step = null;
                        break;
                    case Step.say(_, var d):
                        pose = CatPose.sit; faceCursor();
                        if (b > d) this.step = null;
                        break;
                    case Step.play:
                        playStep(dt, s);
                        break;
                    case Step.adoptToy:
                        this.step = null;
                        break;
                    case Step.toySpawn:
                        pose = CatPose.sit;
                        // Fresh from above: wait until it has actually dropped in.
                        if (toy is not Toy tk || tk.h == 0 && tk.vh == 0 || b > 1.5)
                            this.step = null;
                        break;
                    case Step.toyChase:
                    {
                        if (this.toy is not Toy tf || tf.fading || tf.detached) { this.step = null; break; }
                        // Approach the toy from whichever side the cat is on. With the toy at
                        // x=500, the cat at 300 and scale 1, target is 480.
                        double side = tf.x >= pos.x ? 1 : -1;
                        double target = tf.x - side * 20 * scale;
                        // Within 4 units of the target the cat stands facing the toy. It stays
                        // until the toy slows below 40 or the 8-second limit passes.
                        if (G.abs(target - pos.x) < 4) { facingRight = side > 0; pose = CatPose.stand;
                            if (G.abs(tf.vx) < 40 || b > 8) this.step = null;
                        }
                        else if (b > 8) this.step = null;
                        else moveToward(target, G.abs(target - pos.x) > 200 || traits.energy > 0.45 && G.abs(target - pos.x) > 40, dt);
                        break;
                    }
                    case Step.toyBat:
                        pose = CatPose.bat;
                        // The hit lands once, 45% into the swing; toyHitDone keeps later frames of
                        // the same swing from hitting again.
                        if (!toyHitDone && b > batDuration * 0.45)
                        {
                            toyHitDone = true;
                            if (this.toy is Toy tbat && G.abs(tbat.x - pos.x) < 36 * scale)
                            {
                                var dir = facingRight ? 1 : -1;
                                // Energy scales the launch by 0.6 to 1.4: with energy 0.5 the
                                // speed is 110–230, then adjusted by scale relative to
                                // PetController.baseScale.
                                tbat.vx = dir * G.rnd(110, 230) * (0.6 + 0.8 * traits.energy) * scale / PetController.baseScale;
                                tbat.vh = 120;
                                this.toy = tbat;
                            }
                        }
                        if (b > batDuration) this.step = null;
                        break;
                    case Step.toyWatch(var d):
                        pose = CatPose.sit;
                        // The 6-unit dead zone stops the cat flipping back and forth while the toy
                        // sits almost under it.
                        if (this.toy is Toy tw && G.abs(tw.x - pos.x) > 6) facingRight = tw.x > pos.x;
                        // Ends when the toy is gone, or when it has stopped and landed after at
                        // least 0.4 s, or at d+1 seconds whatever it is doing.
                        if (this.toy is not Toy tw2 || tw2.vx == 0 && tw2.h == 0 && b > 0.4 || b > d + 1) this.step = null;
                        break;
                    case Step.toyKick:
                    {
                        pose = CatPose.roll;
                        if (this.toy is Toy tko)
                        {
                            // f runs 0→1 over the roll; lift = sin(πf) is 0 at both ends and peaks
                            // at 1 halfway through.
                            double f = G.min(1, b / rollDuration), lift = G.sin(Math.PI * f);
                            double kidir = facingRight ? 1 : -1;
                            // While held, the toy is carried by the paws instead of moving on its
                            // own.
                            tko.held = true;
                            // Eases the toy toward 8 scaled units ahead of the cat, closing min(1,
                            // 12·dt) of the gap each frame.
                            tko.x += (pos.x + kidir * 8 * scale - tko.x) * G.min(1, 12 * dt);
                            // Height runs from 4 to 28 scaled units with lift, plus a small fast
                            // wobble that also vanishes as lift returns to 0.
                            tko.h = (4 + 24 * lift) * scale + G.sin(now * 9) * 2 * scale * lift;
                            tko.angle += 0.08;
                            this.toy = tko;
                        }
                        if (b < rollDuration) break;
                        // After the roll the toy is released with a gentle push forward and up.
                        if (this.toy is Toy tkl) { tkl.held = false; tkl.vx = (facingRight ? 1 : -1) * 70 * scale / PetController.baseScale; tkl.vh = 140; this.toy = tkl; }
                        pose = CatPose.lie; this.step = null;
                        break;
                    }
                    case Step.toyPounce: case Step.toyEnd:
                        this.step = null;
                        break;
                    case Step.petted:
                        pose = CatPose.sit;
                        CGRect pr = hitRect();
                        // The petted step has no timeout; it lasts until something else replaces
                        // step. The cat turns to the cursor only once the cursor has left its hit
                        // rectangle.
                        if (pr.contains(cursor)) break;
                        faceCursor();
                        break;
                    case Step.stretchYawn:
                        // Timeline: stand until 0.35 s, stretch until 2.85 s, then stand and
                        // finish.
                        if (b < 0.35) { pose = CatPose.stand; gagPhase = 0; }
                        else if (b < 2.85)
                        {
                            pose = CatPose.stretch;
                            // gagPhase ramps 0→1 between 0.35 and 0.95 s, holds, then falls back
                            // to 0 between 2.35 and 2.85 s.
                            gagPhase = G.min(1, (b - 0.35) / 0.6) * (1 - G.max(0, (b - 2.35) / 0.5));
                            // The yawn fills 1.05–2.15 s. Eyes are closed from 0.6 s outside that
                            // window, and the short override has to be renewed every frame.
                            if (b > 1.05 && b < 2.15) overrideExpr(CatExpression.yawn, d: .05);
                            else if (b > 0.6) overrideExpr(CatExpression.closed, d: .05);
                        }
                        else { pose = CatPose.stand; gagPhase = 0; this.step = null; }
                        break;
                    case Step.shake:
                        pose = CatPose.stand;
                        double fade = G.max(0, 1 - b / 0.7);
                        // About seven fast oscillations in 0.7 s, with amplitude shrinking
                        // linearly from 0.09 to 0.
                        tilt = G.sin(b * 45) * 0.09 * fade;
                        if (b > 0.7) { tilt = 0; this.step = null; }
                        break;
                    // These movement steps do nothing while grounded and are simply discarded.
                    case Step.go or Step.jump or Step.leap or Step.scramble or Step.walkAway:
                        this.step = null;
                        break;
                    case Step.teeter(var d):
                        pose = CatPose.teeter;
                        double f1 = G.min(1, b / d);
                        gagPhase = f1;
                        // The cat slides 7 units toward the edge during the first quarter of the
                        // teeter, then holds there.
                        drawOffset = new CGVector(edgeSide * 7 * G.min(1, f1 * 4), 0);
                        lookOverride = new CGVector(edgeSide * 0.4, -1);
                        if (f1 > 0.3) overrideExpr(CatExpression.surprised, d: .12);
                        if (f1 > 0.75) mark = GagMark.alarm;
                        if (b > d) this.step = null;
                        break;
                    case Step.slip:
                        pose = CatPose.fall;
                        double f2 = G.min(1, b / 0.3);
                        var from = new CGVector(edgeSide * 7, 0);
                        // Moves from the teeter's final offset toward the hang grip along f2², so
                        // the drop speeds up; with no window frame the offset is left as it was.
                        if (hangOffset() is CGVector to) drawOffset = from + (to - from) * (f2 * f2);
                        // Tilt swings from -0.4 to -1.1 over the 0.3-second slip and is zeroed
                        // when the slip finishes.
                        tilt = -.4 - .7 * f2;
                        mark = GagMark.alarm; overrideExpr(CatExpression.surprised, d: .12);
                        if (f2 >= 1) { tilt = 0; this.step = null; }
                        break;
                    case Step.hang(var d):
                        pose = CatPose.hang;
                        gagPhase = 0;
                        if (hangOffset() is CGVector grip) drawOffset = grip;
                        // A swing that dies away at exp(-1.1·b), plus a slow constant sway of
                        // 0.03.
                        tilt = G.sin(b * 3.6) * .2 * G.exp(-b * 1.1) + G.sin(now * 1.9) * .03;
                        // For the first 0.7 s the cat is alarmed; after that it sweats and looks
                        // up and away from the edge.
                        if (b < 0.7) { mark = GagMark.alarm; overrideExpr(CatExpression.surprised, d: .12); lookOverride = CGVector.zero; }
                        else { mark = GagMark.sweat; overrideExpr(CatExpression.annoyed, d: .12); lookOverride = new CGVector(-edgeSide * .5, .8); }
                        if (b > d) this.step = null;
                        break;
                    case Step.pullUp(var tired):
                    {
                        pose = CatPose.hang;
                        // A tired pull-up lasts 1.3 s, a normal one 0.8 s.
                        double u = G.min(1, b / (tired ? 1.3 : 0.8));
                        // Tired: gagPhase rises to 0.62 and sinks back to 0, so the climb is
                        // abandoned. Otherwise a smoothstep carries it from 0 to 1.
                        gagPhase = tired ? .62 * G.sin(Math.PI * u) : u * u * (3 - 2 * u);
                        if (hangOffset() is CGVector grip2) drawOffset = grip2;
                        tilt = G.sin(now * 9) * .025;
                        mark = GagMark.sweat;
                        overrideExpr(tired && u > .55 ? CatExpression.strain : CatExpression.stare, d: .12);
                        lookOverride = new CGVector(-edgeSide * .5, .8);
                        if (b >= (tired ? 1.3 : 0.8)) this.step = null;
                        break;
                    }
                    case Step.sniff(var d):
                        pose = CatPose.sniff;
                        lookOverride = new CGVector((facingRight ? 1 : -1) * 0.3, -1);
                        if (b > d) this.step = null;
                        break;
                    case Step.dig(var d):
                        pose = CatPose.dig;
                        lookOverride = new CGVector((facingRight ? 1 : -1) * 0.3, -1);
                        if (b > d) this.step = null;
                        break;
                    case Step.squat(var d):
                    {
                        pose = CatPose.squat;
                        gagPhase = G.min(1, b / 0.5);
                        double sf = b / d;
                        // The censor is started once, at 22% of the squat; the null check keeps it
                        // from restarting on later frames.
                        if (sf > 0.22 && censorRect == null) startCensor();
                        if (sf > 0.42) censorDid = true;
                        if (sf < 0.5)
                        {   // Gathering it up: steady, full shake.
                            tremble = sf > 0.1 ? 1 : 0.3;
                            if (sf > 0.08) overrideExpr(CatExpression.strain, d: .12);
                        }
                        else
                        {   // Done: held out and still, the eye selling the looks.
                            tremble = 0.25;
                            overrideExpr(CatExpression.stare, d: .12);
                            lookOverride = CGVector.zero;
                            if (sf > 0.62) mark = GagMark.sweat;
                        }
                        if (b > d) this.step = null;
                        break;
                    }
                    case Step.kickBack(var d):
                        pose = CatPose.kick;
                        if (b > d) this.step = null;
                        break;
                    case Step.demoDone:
                    {
                        // Moves the demo on to its next entry and resets the attempt count for it.
                        demoIndex++; demoTries = 0;
                        this.step = null;
                        break;
                    }
                    // ---- Toy knock ----
                    case Step.knockSpawn:
                        pose = CatPose.sit;
                        // Same landing wait as toySpawn: ends once the toy is gone or resting with
                        // no vertical speed, or after 1.5 s.
                        if (toy is not Toy kb || kb.h == 0 && kb.vh == 0 || b > 1.5) this.step = null;
                        break;
                    case Step.smug(var d):
                        pose = CatPose.sit; overrideExpr(CatExpression.drowsy, d: .12); lookOverride = CGVector.zero;
                        if (b > d) this.step = null;
                        break;
                    case Step.nudge(var over):
                        pose = CatPose.bat;
                        if (!toyHitDone && b > batDuration * 0.45)
                        {
                            toyHitDone = true;
                            if (toy is Toy kbat && !kbat.detached && G.abs(kbat.x - pos.x) < 40 * scale)
                            {
                                double dir = facingRight ? 1 : -1;
                                // The final bat needs the toy's fallWindow frame to find the outer
                                // edge; without it the toy only gets the slow push.
                                if (over && kbat.fallWindow is uint wid && world.frame(wid) is { } wf)
                                {
                                    double outer = kbat.fallSide > 0 ? wf.maxX : wf.minX;
                                    // Speed grows with distance to the edge, with a floor of 140:
                                    // 50 units from the edge gives 2.4 × 80 = 192.
                                    kbat.vx = dir * G.max(140, 2.4 * (G.abs(outer - kbat.x) + 30));
                                    kbat.vh = 60;
                                }
                                else kbat.vx = dir * 30;   // onto the surface: flop slowly within reach
                                toy = kbat;
                            }
                        }
                        if (b > batDuration) this.step = null;
                        break;
                    case Step.watchFall(var d):
                        pose = CatPose.sit;
                        if (toy is Toy kf && kf.resting != null) overrideExpr(CatExpression.happy, d: .12);
                        // When time runs out or the toy vanishes, a toy still attached is set to
                        // fade before the step ends.
                        if (b > d || toy == null) { if (toy is Toy kg && !kg.detached) { kg.fading = true; toy = kg; } this.step = null; }
                        break;
                    case Step.noticeTail(var d):
                        pose = CatPose.sit;
                        lookOverride = new CGVector(facingRight ? -1 : 1, -0.25);
                        if (b > d * .5) overrideExpr(CatExpression.surprised, d: .12);
                        if (b > d) this.step = null;
                        break;
                    case Step.chaseTail(var d):
                        pose = CatPose.chase;
                        // The spin speeds up over time: after 2 s the angle is 18 + 10 = 28
                        // radians.
                        spinAngle = 9 * b + 2.5 * b * b;
                        walkPhase += dt * 20;
                        overrideExpr(CatExpression.surprised, d: .12);
                        // A random facing afterwards stops the cat always coming out of the spin
                        // the same way.
                        if (b > d) { facingRight = G.rnd01() < .5; this.step = null; }
                        break;
                    case Step.dizzy(var d):
                        pose = CatPose.dizzy; mark = GagMark.stars;
                        overrideExpr(CatExpression.dizzy, d: .12);
                        if (b > d) this.step = null;
                        break;
                    case Step.stagger:
                        mark = GagMark.stars;
                        overrideExpr(CatExpression.dizzy, d: .12);
                        // Passing 0.45·dt slows the dizzy walk to under half speed; the step ends
                        // on arrival at staggerX or after 6 s.
                        bool done = moveToward(staggerX, false, dt * 0.45);
                        pose = CatPose.dizzy;
                        if (done || b > 6) this.step = null;
                        break;
                    case Step.ghostStare(var d, var front):
                        pose = CatPose.sit;
                        if (G.abs(ghostPoint.x - pos.x) > 10) facingRight = ghostPoint.x > pos.x;
                        lookOverride = ghostLook();
                        overrideExpr(CatExpression.spooked, d: .12);
                        // The alarm mark shows only during the first 0.6 s of a startled stare.
                        if (front && b < .6) mark = GagMark.alarm;
                        if (b > d) this.step = null;
                        break;
                    case Step.puff(var d):
                        pose = CatPose.puff;
                        if (G.abs(ghostPoint.x - pos.x) > 10) facingRight = ghostPoint.x > pos.x;
                        lookOverride = ghostLook();
                        tremble = 1;
                        overrideExpr(CatExpression.hiss, d: .12);
                        if (b > d) this.step = null;
                        break;
                }
                break;
            default: break;
        }
    }

    /// <summary>
    /// Builds the push-the-toy-off-the-edge routine. Without a window-backed surface it returns a
    /// plain 2-second sit and stamps no cooldowns.
    /// </summary>
    List<Step> knockPlan(double side)
    {
        if (surface is not Surface se || se.kind.windowID is not uint wid || world.frame(wid) is not CGRect wf)
            return [new Step.sit(2)];
        // All three cooldowns are stamped here, so this gag also counts as the latest general gag
        // and yarn event.
        lastKnock = now; lastGag = now; lastYarn = now;
        edgeSide = side;
        double edge = side > 0 ? wf.maxX : wf.minX;
        // The cat stops short of the edge by toyRadius+28 plus 22 scaled units, clamped 6 units
        // inside the surface. With maxX 1000, radius 10 and scale 1 that gives 940.
        double offX = G.clamp(edge - side * (toyRadius + 28) - side * 22 * scale, se.minX + 6, se.maxX - 6);
        return
        [
            new Step.walk(offX, false),        // the destination is just near the edge
            new Step.knockSpawn(),
            new Step.smug(G.rnd(1.2, 1.8)),
            new Step.nudge(false),             // bat 1: onto the surface
            new Step.smug(G.rnd(0.9, 1.4)),
            new Step.toyChase(),               // catches up...
            new Step.nudge(false),             // bat 2
            new Step.smug(G.rnd(1.2, 1.8)),
            new Step.toyChase(),               // ...again
            new Step.nudge(true),              // bat 3: over the edge
            new Step.watchFall(2.4),
            new Step.smug(G.rnd(1.5, 2.2)),
            new Step.groom(G.rnd(2, 3.5)),
            new Step.sit(G.rnd(2, 4)),
        ];
    }

    public bool startKnockOff()
    {
        // Returns false when the cat is not grounded, is in sleep mode, or has no edge side to
        // play toward.
        if (phys != Phys.grounded || sleepMode || edgeGagSide() is not double side) return false;
        // The queued plan is reset before the knock plan replaces it.
        resetPlan();
        plan = knockPlan(side);
        return true;
    }

    List<Step> tailChasePlan()
    {
        lastTailChase = now; lastGag = now;
        // Energy stretches the chase duration by 0.8 (energy 0) up to 1.3 (energy 1).
        double le = traits.energy;
        return
        [
            new Step.noticeTail(G.rnd(.9, 1.4)),
            new Step.crouch(.6),
            new Step.chaseTail(G.rnd(2.2, 3) * (.8 + .5 * le)),
            new Step.dizzy(G.rnd(1.6, 2.4)),
            new Step.stagger(),
            new Step.shake(),
            new Step.sit(G.rnd(2, 4)),
        ];
    }

    public void startTailChase()
    {
        // Does nothing unless the cat is grounded and awake.
        if (phys != Phys.grounded || sleepMode) return;
        resetPlan();
        plan = tailChasePlan();
    }

    List<Step> ghostPlan()
    {
        lastGhost = now; lastGag = now;
        // Uses the screen under the cat, then the main screen if any screens exist, then the union
        // of all screens.
        var sc = world.screens.FirstOrDefault(s => s.frame.contains(pos))
                 ?? (world.screens.Count > 0 ? world.mainScreen : null);
        var f = sc?.visibleFrame ?? world.screensUnion;
        // The top corner farthest from the cursor.
        CGPoint[] corners = [new(f.minX + 40, f.maxY - 40), new(f.maxX - 40, f.maxY - 40)];
        // Of the two top corners, each inset 40 units, the ghost goes to the one farther from the
        // cursor.
        ghostPoint = corners.MaxBy(c => c.dist(cursor));
        return
        [
            new Step.ghostStare(G.rnd(1.6, 2.4), startle: true),
            new Step.puff(G.rnd(1.6, 2.2)),
            new Step.ghostStare(G.rnd(0.8, 1.2), startle: false),
            new Step.smug(G.rnd(1.4, 2)),
            new Step.groom(G.rnd(2.5, 4)),
            new Step.sit(G.rnd(2, 4)),
        ];
    }

    /// <summary>Look direction from the cat's eyes toward the ghost.</summary>
    CGVector ghostLook()
    {
        // The eyes are taken to be 35 scaled units above the cat's position; the result is a unit
        // vector from there to the ghost.
        var eye = new CGPoint(pos.x, pos.y + 35 * scale);
        return (ghostPoint - eye).normalized;
    }

    public void startGhost()
    {
        // Does nothing unless the cat is grounded and awake.
        if (phys != Phys.grounded || sleepMode) return;
        resetPlan();
        plan = ghostPlan();
    }

    /// <summary>
    /// These steps control drawOffset themselves, so runStep skips the settle-back for them.
    /// </summary>
    static bool isHangStep(Step st) => st is Step.teeter or Step.slip or Step.hang or Step.pullUp;

    /// <summary>Additional draw offset that puts the nearer paw at the hang grip point.</summary>
    CGVector? hangOffset()
    {
        // Null when the surface has no window or the window has no frame; callers then leave
        // drawOffset as it is.
        if (surface?.kind.windowID is not uint wid || world.frame(wid) is not CGRect wf) return null;
        double edge = edgeSide > 0 ? wf.maxX : wf.minX;
        // The grip point sits 3 units in from the edge along the top of the window frame.
        var want = new CGPoint(edge - edgeSide * 3, wf.maxY);
        var paw = CatRenderer.hangGrip(profile.breed.shape);
        // The paw offset is mirrored against the edge side.
        double side = -edgeSide;
        // Returns how far the drawing must shift so that the scaled grip point of the paw lands on
        // the grip point, measured from the cat's position.
        return new CGPoint(want.x - side * paw.x * scale, want.y - paw.y * scale) - pos;
    }
}
