/*
 * Turns the pet's queued steps into action. nextStep takes the head of the shared plan list,
 * asking decide for a new list when it is empty, records it as step with stepStart, and hands it
 * to begin. begin sets up per-step state, can replace step with a concrete jump or null it, and
 * for some steps clears the rest of the plan when their preconditions fail. The edge and potty gag
 * builders fill plan after resetPlan, and edgeGagPlan stores edgeSide, which teeter, hang,
 * scramble and knockSpawn read later. navigate and travel turn a goal into walk, crouch and jump
 * steps placed at the plan front, and the play helpers move toward a toy and wind play down into a
 * closing plan.
 */
namespace DeskPet;

public sealed partial class PetBrain
{
    // Edge gag: the pet hangs from the window's edge and scrambles back up.
    bool edgeGagValid(double side)
    {
        // Only a grounded pet on a surface wider than 140 qualifies, and that surface must belong
        // to a window whose frame the world can still report.
        if (phys != Phys.grounded || surface is not { width: > 140 } s)
            return false;
        if (s.kind.windowID is not { } wid || world.frame(wid) is not { } f)
            return false;
        double edge = side > 0 ? s.maxX : s.minX;
        double corner = side > 0 ? f.maxX : f.minX;
        // The surface end must lie 8 inside the frame corner, give or take 2: with side +1 and
        // frame maxX 900, s.maxX must be strictly between 890 and 894.
        if (Math.Abs(edge - (corner - side * 8)) >= 2)
            return false;
        // The screen is found from a point one unit inside the frame's maxY at that corner; a
        // corner on no screen rules the gag out.
        var scr = world.screens.FirstOrDefault(sc => sc.frame.contains(new CGPoint(corner, f.maxY - 1)));
        if (scr is null) return false;
        var v = scr.visibleFrame;
        double hang = CatRenderer.hangGrip(profile.breed.shape).y * scale;
        double farX = corner + side * 70;
        // The window's maxY must be at least 6 below the visible maxY, a point 70 beyond the
        // corner must fall inside the visible width, and the hanging body (grip y times scale,
        // plus 10) must stay above visible minY.
        return f.maxY < v.maxY - 6 && farX > v.minX && farX < v.maxX && f.maxY - hang - 10 > v.minY;
    }

    // The nearer edge that is valid and within reach, if any.
    double? edgeGagSide()
    {
        if (surface is not { } s)
            return null;
        // demoGags removes the 700-point reach limit.
        double reach = demoGags ? double.PositiveInfinity : 700;
        // Both sides are tested and MinBy keeps the nearer edge: with pos.x 300 on a surface from
        // 100 to 800, side -1 wins (200 against 500). If neither side passes, the result is null.
        return new double?[] { -1, 1 }
            .Where(side => edgeGagValid(side!.Value) && Math.Abs(pos.x - (side > 0 ? s.maxX : s.minX)) <= reach)
            .MinBy(side => Math.Abs(pos.x - (side > 0 ? s.maxX : s.minX)));
    }

    public bool startEdgeGag()
    {
        // A false return leaves plan untouched.
        if (phys != Phys.grounded || sleepMode || edgeGagSide() is not { } side)
            return false;
        resetPlan();
        plan = edgeGagPlan(side);
        return true;
    }

    List<Step> edgeGagPlan(double side)
    {
        if (surface is not { } s)
            return [new Step.sit(2)];
        // These stamps are set only when a real plan is built, and edgeSide is what the later
        // teeter, hang and scramble steps read.
        lastEdgeGag = lastGag = now;
        edgeSide = side;
        double energy = traits.energy;
        // The first hang lasts longer for calm pets: its factor 1.4 - 0.6 * energy is 1.4 at
        // energy 0 and 1.1 at energy 0.5.
        List<Step> plan = [
            new Step.walk(side > 0 ? s.maxX : s.minX, false), // right to the edge
            new Step.teeter(G.rnd(2.2, 3)),
            new Step.slip(),
            new Step.hang(G.rnd(1.6, 2.4) * (1.4 - 0.6 * energy)),
        ];
        // The threshold for the extra pullUp(true) and short hang before the final pullUp(false)
        // falls with energy, e.g. 0.55 at energy 0.5.
        if (G.rnd01() < 0.75 - 0.4 * energy)
            plan.AddRange([new Step.pullUp(true), new Step.hang(G.rnd(0.7, 1.2))]);
        plan.AddRange([new Step.pullUp(false), new Step.scramble(), new Step.shake(),
                       new Step.groom(G.rnd(2.5, 4)), new Step.sit(G.rnd(2, 4))]);
        return plan;
    }

    List<Step> pottyPlan()
    {
        // Unlike edgeGagPlan, the timestamps are stamped even when there is no surface.
        lastPotty = lastGag = now;
        if (surface is not { } s)
            return [new Step.sit(2)];
        double side = G.rnd01() < 0.5 ? -1 : 1;
        double x = pos.x + side * G.rnd(30, 70);
        // An offset that lands within 50 of either surface end is mirrored to the other side of
        // the pet. The walk target below is then bounded 40 inside the ends.
        if (x < s.minX + 50 || x > s.maxX - 50)
            x = pos.x - side * G.rnd(30, 70);
        return [
            new Step.walk(G.clamp(x, s.minX + 40, s.maxX - 40), false),
            new Step.sniff(G.rnd(1.6, 2.4)),
            new Step.dig(G.rnd(1.4, 2)),
            new Step.squat(G.rnd(5.5, 7)),
            new Step.kickBack(G.rnd(1.1, 1.5)),
            new Step.walkAway(),
            new Step.sit(G.rnd(2, 4)),
        ];
    }

    // Place the dog's bubble beside her and remember the window she stands on.
    void startCensor()
    {
        double side = facingRight ? 1 : -1;
        double width = 26 * scale, height = 26 * scale;
        // The bubble is a 26 * scale square centred 14 * scale behind the way she faces: at scale
        // 1, facing right at (500, 200), the rect starts at x 473, y 197.
        censorRect = new CGRect(pos.x - side * 14 * scale - width / 2, pos.y - 3 * scale, width, height);
        censorBorn = now;
        // The bubble has no expiry until kickBack sets censorUntil, and censorWindow is null when
        // she is not standing on a window.
        censorUntil = Double.PositiveInfinity;
        censorDid = false;
        censorWindow = surface?.kind.windowID is { } wid ? wid : null;
    }

    public void startPottyGag()
    {
        // The request is ignored while airborne or asleep.
        if (phys != Phys.grounded || sleepMode) return;
        resetPlan();
        plan = pottyPlan();
    }

    void nextStep()
    {
        if (plan.Count == 0) plan = decide();
        // If decide also yields nothing, step and stepStart keep their old values.
        if (plan.Count == 0) return;
        Step st = plan[0];
        // The step leaves the plan before begin runs, so begin can insert at the front or clear
        // the plan without losing st.
        plan.RemoveAt(0);
        step = st;
        stepStart = now;
        begin(st);
    }

    void begin(Step st)
    {
        switch (st)
        {
            // navigate's steps go in front of the existing plan and the first one starts at once
            // through a recursive nextStep. If navigate returns none (for example with no current
            // surface), step stays null.
            case Step.go(CGPoint to, var kind, bool run):
                var steps = navigate(to, kind, run);
                plan.InsertRange(0, steps);
                step = null;
                if (steps.Count > 0) nextStep();
                break;

            case Step.jump(CGPoint to, SurfaceKind kind, double arc):
                // When no landing surface of that kind is found near to.x, the step is dropped.
                // Otherwise the landing x is held 6 inside the landing surface ends.
                if (world.surface(kind, to.x, 30) is { } landing)
                {
                    startJump(new CGPoint(G.clamp(to.x, landing.minX + 6, landing.maxX - 6), landing.y), kind, arc);
                }
                else step = null;
                break;

            case Step.leap(double height):
            {
                commitOffset();
                // Launch speed follows v = sqrt(2gh) with 2g = 5200; a height below 40 is raised to
                // 40, e.g. height 100 gives about 721.
                double speed = Math.Sqrt(5200 * Math.Max(40, height));
                phys = Phys.airborne;
                // Horizontal speed is twice the cursor's x distance, bounded to ±250: a cursor 80
                // to the right gives 160.
                vel = new CGVector(G.clamp((cursor.x - pos.x) * 2, -250, 250), speed);
                // Leaving the ground clears surface and perchFrame, and fallStartY records the
                // launch height.
                surface = null;
                perchFrame = null;
                fallStartY = pos.y;
                groundOnlyFall = false;
                step = null;
                break;
            }

            case Step.crouch(double s):
                // The crouch lasts at least 0.05. She faces a live toy more than 3 away, or the
                // cursor when there is no live toy.
                crouchDuration = Math.Max(0.05, s);
                if (toy is { fading: false } tc)
                {
                    if (Math.Abs(tc.x - pos.x) > 3)
                        facingRight = tc.x > pos.x;
                }
                else
                    faceCursor();
                break;

            case Step.say(string text, double dur):
                say(text, dur);
                break;

            case Step.roll:
                // Calmer pets roll longer: energy 0.5 gives 2.7 before the random term is added.
                rollDuration = 3.2 - 1.0 * traits.energy + G.rnd(-0.2, 0.3);
                break;

            case Step.toySpawn:
            {
                if (surface is not { } sp)
                {
                    step = null;
                    break;
                }
                // The toy goes 34 * scale ahead. If that is within toyRadius of an end, it goes
                // behind instead and she turns around.
                double side = facingRight ? 1 : -1;
                double tx = pos.x + side * 34 * scale;
                if (tx > sp.maxX - toyRadius || tx < sp.minX + toyRadius)
                {
                    tx = pos.x - side * 34 * scale;
                    facingRight = !facingRight;
                }
                toy = new Toy(toyKind, G.clamp(tx, sp.minX + toyRadius, sp.maxX - toyRadius), sp.y, 46 * scale);
                break;
            }

            case Step.toyBat:
                toyHitDone = false;
                if (toy is { } tb && Math.Abs(tb.x - pos.x) > 3) facingRight = tb.x > pos.x;
                break;

            case Step.toyKick:
                // toyKick reuses rollDuration, with 2.6 - 0.6 * energy giving 2.3 at energy 0.5.
                rollDuration = 2.6 - 0.6 * traits.energy;
                break;

            // A pounce needs a live toy and a surface. step becomes the concrete jump with arc 22,
            // and without both the next case drops the step.
            case Step.toyPounce when toy is { fading: false } tt && surface is { } tps:
            {
                var tgt = new CGPoint(G.clamp(tt.x, tps.minX + 6, tps.maxX - 6), tps.y);
                step = new Step.jump(tgt, tps.kind, 22);
                startJump(tgt, tps.kind, 22);
                break;
            }

            case Step.toyPounce:
                step = null;
                break;

            case Step.toyEnd when toy is { } te:
                te.fading = true;
                te.held = false;
                toy = te;
                break;

            // With no surface no case matches and nothing happens. A live toy that is not
            // detached, held or in the mouth only has playBall cleared, and with no live toy a new
            // one is made 34 * scale ahead.
            case Step.adoptToy when surface is { } cur:
                // A detached, free toy fades and the plan becomes a single sit if it has no rest
                // spot, rests more than 3 off this surface's height, or lies more than toyRadius
                // past either end.
                if (toy is { fading: false, detached: true, grabbed: false, inMouth: false } ta &&
                    (ta.resting is null || !(Math.Abs(ta.y - cur.y) < 3) ||
                     !(ta.x > cur.minX - toyRadius) || !(ta.x < cur.maxX + toyRadius)))
                {
                    ta.fading = true;                 // one that came to rest elsewhere just fades away
                    ta.playBall = false;
                    toy = ta;
                    plan = [new Step.sit(G.rnd(2, 4))];
                }
                else if (toy is { fading: false, detached: true, grabbed: false, inMouth: false } tr)
                {
                    // A detached toy resting on this surface is reattached: rest data cleared,
                    // height and vertical speed zeroed, horizontal speed cut to 30%, and x kept
                    // toyRadius inside the ends.
                    tr.detached = false;
                    tr.resting = null;
                    tr.restKind = null;
                    tr.baseY = cur.y;
                    tr.h = 0;
                    tr.vx *= 0.3;
                    tr.vh = 0;
                    tr.x = G.clamp(tr.x, cur.minX + toyRadius, cur.maxX - toyRadius);
                    tr.playBall = false;
                    toy = tr;
                }
                else if (toy is not { fading: false })
                    toy = new Toy(toyKind, G.clamp(pos.x + (facingRight ? 34 : -34) * scale,
                        cur.minX + toyRadius, cur.maxX - toyRadius), cur.y, 40 * scale);
                else if (toy is { } tk)
                {
                    tk.playBall = false;
                    toy = tk;
                }
                break;

            case Step.sleep:
                bubbleText = null;
                break;

            case Step.teeter:
                // If the edge no longer qualifies or she is 8 or more from it, the whole rest of
                // the gag is abandoned.
                if (!edgeGagValid(edgeSide) || surface is not { } se || Math.Abs(pos.x - (edgeSide > 0 ? se.maxX : se.minX)) >= 8)
                {
                    plan.Clear();
                    step = null;
                    break;
                }
                facingRight = edgeSide > 0;
                break;

            case Step.hang:
                // While hanging she faces back toward the surface, opposite the edge side.
                facingRight = edgeSide < 0;
                break;

            case Step.scramble when surface is { kind.windowID: { } wid, kind: var wkind } es && world.frame(wid) is { } ef:
            {
                double edge = edgeSide > 0 ? ef.maxX : ef.minX;
                // She is placed 8 * scale inward and 28 * scale up from where she is drawn, with
                // the draw offset cleared, then jumps to 26 inside the frame corner. With edgeSide
                // +1 and frame maxX 900 that target is x 874, held 4 inside the surface ends.
                pos = visualPos + new CGVector(-edgeSide * 8 * scale, 28 * scale);
                drawOffset = CGVector.zero;
                var tgt = new CGPoint(G.clamp(edge - edgeSide * 26, es.minX + 4, es.maxX - 4), es.y);
                step = new Step.jump(tgt, wkind, 12);
                startJump(tgt, wkind, 12);
                break;
            }

            case Step.scramble:
                step = null;
                break;

            case Step.squat:
                facingRight = !facingRight;
                break;

            case Step.kickBack(double hold):
                // The bubble's expiry is set 3.2 past the hold time, and only when a bubble
                // exists.
                if (censorRect is { }) censorUntil = now + hold + 3.2;
                break;

            case Step.knockSpawn when surface is { kind.windowID: { } wid } es && world.frame(wid) is { } ef:
                facingRight = edgeSide > 0;
                double edge2 = edgeSide > 0 ? ef.maxX : ef.minX;
                // The knocked toy starts toyRadius + 28 inside the window corner and carries the
                // window and side. If the window or frame is gone, the next case clears the plan.
                toy = new Toy(toyKind, edge2 - edgeSide * (toyRadius + 28), es.y, 40 * scale)
                    { fallWindow = wid, fallSide = edgeSide, trail = -edgeSide };
                break;

            case Step.knockSpawn:
                plan.Clear();
                step = null;
                break;

            case Step.nudge:
                toyHitDone = false;
                if (toy is { } tn && Math.Abs(tn.x - pos.x) > 3) facingRight = tn.x > pos.x;
                break;

            case Step.stagger when surface is { } ss:
                // The stagger target is 40 to 80 to a random side, mirrored when within 10 of an
                // end and kept 10 inside.
                double dir = G.rnd01() < 0.5 ? -1 : 1;
                double sx = pos.x + dir * G.rnd(40, 80);
                if (sx < ss.minX + 10 || sx > ss.maxX - 10) sx = pos.x - dir * G.rnd(40, 80);
                staggerX = G.clamp(sx, ss.minX + 10, ss.maxX - 10);
                break;

            case Step.stagger:
                step = null;
                break;

            case Step.walkAway when surface is { } sw:
                double ahead = facingRight ? 1 : -1;
                double ax = pos.x + ahead * G.rnd(90, 160);
                if (ax > sw.maxX - 10 || ax < sw.minX + 10) ax = pos.x - ahead * G.rnd(90, 160);
                // walkAway becomes a plain walk 90 to 160 ahead, or behind when ahead would land
                // within 10 of an end.
                step = new Step.walk(G.clamp(ax, sw.minX + 10, sw.maxX - 10), false);
                break;

            case Step.walkAway:
                step = null;
                break;
        }
    }

    /// <summary>
    /// Two surfaces are the same when their kinds match and their x ranges overlap strictly, so
    /// ends that only touch count as different.
    /// </summary>
    bool sameSurface(Surface a, Surface b) => a.kind == b.kind && a.minX < b.maxX && b.minX < a.maxX;

    List<Step> navigate(CGPoint to, SurfaceKind? kind, bool run)
    {
        if (surface is not { } cur)
            return [];
        // If no target surface is found, the result is a plain walk on the current surface.
        Surface? target = kind is { } k ? world.surface(k, to.x, 3000) : world.surfaceBelow(to);
        if (target is not { } tgt)
            return [new Step.walk(to.x, run)];
        double targetX = G.clamp(to.x, tgt.minX + 14, tgt.maxX - 14);
        if (sameSurface(tgt, cur))
            return [new Step.walk(targetX, run)];

        // Take-off and landing points: with the current surface from 0 to 500, the target from 600
        // to 900 and to.x 700, release is 490 and land is 614, so she walks to 490, jumps to 614
        // and then walks on to 700.
        double release = G.clamp(targetX, cur.minX + 10, cur.maxX - 10);
        double land = G.clamp(release, tgt.minX + 14, tgt.maxX - 14);

        var steps = new List<Step>();
        if (Math.Abs(release - pos.x) > 3)
            steps.Add(new Step.walk(release, run));
        // A crouch is added only for rises of more than 150.
        if (tgt.y - cur.y > 150)
            steps.Add(new Step.crouch(crouchTime(tgt.y - cur.y)));
        steps.Add(new Step.jump(new CGPoint(land, tgt.y), tgt.kind, 0));
        if (Math.Abs(targetX - land) > 3)
            steps.Add(new Step.walk(targetX, run));
        return steps;
    }

    bool moveToward(double x, bool run, double dt)
    {
        // Having no surface counts as arrival, and the target is bounded to the surface, so a goal
        // past an end stops at that end.
        if (surface is not { } s) return true;
        double target = G.clamp(x, s.minX, s.maxX);
        double dx = target - pos.x;
        if (Math.Abs(dx) < 1.5) return true;
        facingRight = dx > 0;
        // Speed grows with size up to 1.3 times. Running at energy 0.5, with mul 1 and dt 1/60,
        // covers 330/60 = 5.5 per frame.
        double mul = Math.Min(1.3, scale / PetController.baseScale);
        double srcSpeed = run ? 220 + 220 * traits.energy : 35 + 85 * traits.energy;
        double maxMove = Math.Min(Math.Abs(dx), srcSpeed * mul * dt);
        pos.x += dx > 0 ? maxMove : -maxMove;
        // One stride cycle (2π) is 30 * scale of walking or 70 * scale of running. The phase is
        // wrapped by 200π, which is a whole number of cycles.
        walkPhase += maxMove / ((run ? 70 : 30) * scale) * 2 * Math.PI;
        if (walkPhase > 200 * Math.PI) walkPhase -= 200 * Math.PI;
        pose = run ? CatPose.run : CatPose.walk;
        // Returns true once this move leaves less than 1.5 to go.
        return Math.Abs(dx) - maxMove < 1.5;
    }

    void idleLook()
    {
        if (now <= nextLook) return;
        // Looks happen at most once every 2.5 to 5. Within 600 of the cursor there is a 60% chance
        // to face it, and otherwise a 30% chance to turn around.
        nextLook = now + G.rnd(2.5, 5);
        if (cursor.dist(pos) < 600 && G.rnd01() < 0.6)
            faceCursor();
        else if (G.rnd01() < 0.3)
            facingRight = !facingRight;
    }

    void faceCursor()
    {
        // A 10-point deadband keeps her from flipping while the cursor is nearly overhead.
        if (Math.Abs(cursor.x - pos.x) > 10)
            facingRight = cursor.x > pos.x;
    }

    // The thing they want to reach: a window surface where it is, otherwise the nearest surface.
    Surface? playTarget(CGPoint goal)
    {
        // The goal counts as a window target only if a window contains it and that window has a
        // surface near goal.x.
        if (world.windowContaining(goal) is { } w &&
            world.surface(SurfaceKind.window(w.id), goal.x, 80) is { } win)
            return win;
        return world.surfaceNear(goal);
    }

    // ---- toy play: cat = yarn teaser, dog = ball fetch ----

    void playStep(double dt, Step current)
    {
        if (toy is not { fading: false })
            spawnPlayToy();
        // A toy counts as caught when it is grabbed, in the mouth, or detached and still moving
        // with no rest spot.
        bool caught = toy is { } tc && (tc.grabbed || tc.inMouth || (tc.detached && tc.resting is null));
        if (!playing || (now - lastToyAction > 10 && !caught))   // ~10 s without a touch — give up
        {
            windDown();
            return;
        }
        if (isDog) fetchTick(dt, current);
        else teaserTick(dt, current);
    }

    void windDown()
    {
        // Play timers and the current step are cleared, and the closing plan replaces whatever
        // plan remains.
        playUntil = pausedPlay = 0;
        step = null;
        lastYarn = now;
        var rest = new List<Step>();
        if (toy is { } rested && rested.detached && !rested.grabbed && !rested.inMouth &&
            rested.restKind is { } restKind && world.surface(restKind, rested.x, 6) is { } restSurface && surface is { } cur && !sameSurface(restSurface, cur))
            rest.Add(new Step.go(new CGPoint(rested.x, restSurface.y), restSurface.kind, true)); // walk over to where the disc came to rest
        if (toy is { } carried && carried.inMouth && surface is { } standing)
        {
            // The toy leaves the mouth now, before the adoptToy step it is handed to begins.
            dropFromMouth(ref carried, standing);
            toy = carried;
        }
        rest.Add(new Step.adoptToy());
        rest.AddRange(yarnRounds());
        rest.AddRange([new Step.toyEnd(), new Step.sit(G.rnd(2, 4))]);
        plan = rest;
    }

    void travel(Surface to, double x, Step? current, double dt)
    {
        // Toy (or destination) sits on another surface: walk to a take-off spot and jump.
        if (surface is not { } cur)
            return;
        // tx is the destination x held 12 inside the destination surface, and land is the take-off
        // x held 8 inside the current surface.
        double tx = G.clamp(x, to.minX + 12, to.maxX - 12);
        double land = G.clamp(tx, cur.minX + 8, cur.maxX - 8);
        // A smaller y means the destination is lower. A drop onto a window is a direct jump with
        // arc 20 once she is within 30 of the take-off spot.
        if (to.y < cur.y - 8)
        {
            if (to.kind.isWindow)
            {
                if (Math.Abs(land - pos.x) > 30) { moveToward(land, true, dt); return; }
                if (now - lastPlayMove <= 0.6) { pose = CatPose.stand; return; } // waiting out the hop cooldown
                lastPlayMove = now;
                var drop = new List<Step> { new Step.jump(new CGPoint(tx, to.y), to.kind, 20) };
                interject(drop, current);
                return;
            }
            // Leaving a non-window surface toward an x beyond its ends, she first runs to a spot 4
            // inside the nearer end before hopDown.
            if (!cur.kind.isWindow && (x > cur.maxX || x < cur.minX))
            {
                double dock = x > cur.maxX ? cur.maxX - 4 : cur.minX + 4;
                if (Math.Abs(dock - pos.x) > 10) { moveToward(dock, true, dt); return; }
            }
            if (now - lastPlayMove <= 0.6) { pose = CatPose.stand; return; }
            lastPlayMove = now;
            hopDown(x);
            return;
        }
        // Upward or level moves need her within 40 of take-off and the 0.6 s cooldown, then a
        // crouch and a jump with arc 40 for rises over 150, or 20 otherwise.
        if (Math.Abs(land - pos.x) > 40) { moveToward(land, true, dt); return; }
        if (now - lastPlayMove <= 0.6) { pose = CatPose.stand; return; } // waiting out the hop cooldown
        lastPlayMove = now;
        double tgt = G.clamp(land, to.minX + 12, to.maxX - 12);
        if (Math.Abs(tgt - pos.x) > 3) facingRight = tgt > pos.x;
        bool big = to.y - cur.y > 150;
        var hop = new List<Step>
        {
            new Step.crouch(crouchTime(to.y - cur.y)),
            new Step.jump(new CGPoint(tgt, to.y), to.kind, big ? 40 : 20),
        };
        interject(hop, current);
    }
}
