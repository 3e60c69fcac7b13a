// CatRenderer.cs — body layout for side and frontal views, and vector drawing.
//
// The cat is drawn like an old cartoon: a heavy dark outline, flat fills, large pupils
// that follow the cursor.  All geometry is parametric so any coat pattern (tabby stripes,
// calico patches, ticking, colourpoint mask...) can be clipped onto the same body.

using System;
using System.Collections.Generic;
using System.Linq;

namespace DeskPet;

public static class CatRenderer
{
    // A soft halo of the outline colour behind the cat, so it stays readable over busy
    // backgrounds.  1 = the user's haloStrength of 100.
    public static double haloStrength = 1;

    /// <summary>
    /// Draws the pet, with a halo when haloStrength is positive. The halo case draws drawCat once
    /// inside a shadowed transparency layer, so the shadow follows the finished silhouette. Dig and
    /// kick dust is drawn afterwards, outside that layer, so it gets no halo.
    /// </summary>
    public static void draw(CGContext ctx, PetProfile profile, CatRenderState state)
    {
        // The negated comparison also sends NaN down the plain path. That path returns at once, so
        // with the halo off the dig and kick dust is never drawn.
        if (!(haloStrength > 0)) { drawCat(ctx, profile, state); return; }
        var dev = ctx.userSpaceToDeviceSpaceTransform;
        // hypot(a, b) is the length of the pet-space x unit in device space, floored at 0.5. A 2×
        // backing scale with no rotation gives a = 2, b = 0, so 2.
        double worldPerPt = G.max(0.5, G.hypot(dev.a, dev.b));
        double overallScale = profile.breed.shape.scale * profile.size;
        // Blur grows with device scale and pet size. For example, 2.6 × 2 × 1.2 = 6.24 for a 2×
        // display and an overallScale of 1.2.
        double haloWorld = 2.6 * worldPerPt * overallScale;
        var haloColor = palette(profile).outline;

        ctx.saveGState();
        // Zero offset turns the shadow into an even glow on all sides. Opacity is 0.75 ×
        // haloStrength capped at 1, so any strength above about 1.33 looks the same.
        ctx.setShadow(CGSize.zero, haloWorld, haloColor.cgAlpha(G.min(1, 0.75 * haloStrength)));
        // The shadow is cast once by the composited cat, not by each overlapping part. Without the
        // layer, inner part edges would also cast halo.
        ctx.beginTransparencyLayer();
        drawCat(ctx, profile, state);
        ctx.endTransparencyLayer();
        ctx.restoreGState();

        // digging kicks sand and kicking throws it back up — ground-level puffs
        if (state.pose == CatPose.dig || state.pose == CatPose.kick)
        {
            ctx.saveGState();
            // drawCat's flip-and-scale was undone by restoreGState, so the dust sets it again. It
            // skips the pose's lift, rotation and spin, which keeps the puffs on the ground even
            // when the body tilts.
            ctx.scaleBy(state.facingRight ? overallScale : -overallScale, overallScale);
            drawDust(ctx, state.pose == CatPose.dig, state.time, profile.breed.shape);
            ctx.restoreGState();
        }
    }

    /// Stylised ground dust — small puffs that fly back along an arc, spread out and
    /// fade.  Sits at the feet (front feet for dig, hind feet for kick).
    private static void drawDust(CGContext ctx, bool front, double time, BreedShape sh)
    {
        // Anchor sits 13 body-length units ahead for digging front paws and 12 behind for kicking
        // hind paws, 1.5 above the ground.
        var at = new CGPoint((front ? 13 : -12) * sh.bodyLength, 1.5);
        // Nine puffs share one motion, each one ninth of a cycle later than the last, so some
        // puffs are always in the air.
        for (int i = 0; i < 9; i++)
        {
            // Age loops from 0 to 1; dig cycles 2.6 times per time unit and kick 2.0. A negative
            // time gives a negative age, which moves the puff ahead of the anchor.
            double age = (time * (front ? 2.6 : 2.0) + i / 9.0) % 1.0;
            // Horizontal travel is 16, 23 or 30 units backwards (×1.3 for kicks), chosen by i % 3.
            double bx = -(16 + i % 3 * 7.0) * (front ? 1.0 : 1.3);
            // i * 5 % 4 evaluates as (i * 5) % 4, cycling 0, 1, 2, 3 and then 0 again, so the
            // launch heights are base + 0, 4, 8 or 12.
            double by = (front ? 14 : 26) + i * 5 % 4 * 4.0;
            // Ballistic arc: y = 1.5 + by·age − g·age², with g = 24 for dig and 34 for kick. For
            // dig, i = 4 and age 0.5 give y = 1.5 + 7 − 6 = 2.5.
            var p = new CGPoint(at.x + bx * age, at.y + by * age - (front ? 24 : 34) * age * age);
            // Puffs under 0.5 count as landed and are skipped. A dig puff launched at 14 lands at
            // age ≈ 0.65 (solving 24a² − 14a − 1 = 0), so it is hidden for the rest of its cycle.
            if (p.y <= 0.5) continue;
            // Radius is 1.2, 1.65 or 2.1 by i % 3. Opacity falls linearly from 0.75 at birth to 0
            // at age 1.
            double sz = 1.2 + i % 3 * 0.45;
            ctx.setFillColor(new RGB(0.58, 0.52, 0.47).cgAlpha((1 - age) * 0.75));
            ctx.fillEllipse(new CGRect(p.x - sz, p.y - sz, sz * 2, sz * 2));
        }
    }

    /// <summary>A pixelated censor block: a coarse grid of noisy grey tiles (with a brownish
    /// blob in the middle when did is set), optionally with the cat itself drawn into the grid
    /// so it shows through pixelated.  The grid is drawn nearest-neighbour into rect.</summary>
    public static void drawCensor(CGContext ctx, CGRect rect, double block, double alpha, bool did, int seed,
                                  (PetProfile, CatRenderState, CGPoint, double)? cat)
    {
        // Integer hash giving a repeatable value in [0, 0.999] for each cell and seed, so the
        // block does not flicker between frames with the same seed.
        static double noise(int i, int j, int k)
        {
            // Products wrap in unchecked int arithmetic; each input is spread by its own
            // multiplier before the XOR.
            int v = i * 73856093 ^ j * 19349663 ^ k * 83492791;
            int h = (v ^ (v >>> 13)) * 1540483477;
            // The uint cast keeps the modulo non-negative. The result lands on one of 1000 steps
            // from 0 to 0.999.
            return (uint)(h ^ (h >>> 15)) % 1000u / 1000.0;
        }

        var r = rect;
        // Nothing is drawn for near-invisible alpha (≤ 0.01), NaN, or a rect 2 units or less on
        // either side.
        if (!(alpha > 0.01) || !(r.width > 2) || !(r.height > 2)) return;
        // Cell counts are never below 3. A 120×80 rect with block 10 gives 12×8 cells; block 50
        // rounds to 2×2, which the floor raises to 3×3.
        int cols = G.max(3, (int)G.round(r.width / block)), rows = G.max(3, (int)G.round(r.height / block));
        // Actual cell size after rounding: 120 / 12 = 10 in the example. It can differ from block
        // when the rect is not a whole multiple of it.
        double cw = r.width / cols, ch = r.height / rows;
        // Offscreen bitmap with one pixel per cell. Drawing into it and stretching it back gives
        // the coarse censor blocks.
        using var grid = new CGContext(cols, rows);
        grid.yUp(rows);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                // Swapping row and col and offsetting the seed by 7 makes n2 independent of n1 for
                // the same cell.
                double n1 = noise(col, row, seed);
                double n2 = noise(row, col, seed + 7);
                // n1 sets brightness: each channel rises from about 0.5 to about 0.84. n2 adds at
                // most 0.03 of green; blue starts slightly higher.
                var tone = new RGB(0.5 + 0.34 * n1, 0.5 + 0.34 * n1 + 0.03 * n2, 0.53 + 0.33 * n1);
                if (did)
                {
                    // Normalised offsets for an ellipse centred horizontally and at 16% of the
                    // rows, with half-axes 0.3·cols and 0.2·rows. Cells inside it get the brown
                    // tint.
                    double gx = (col + 0.5 - cols / 2.0) / (cols * 0.3), gy = (row + 0.5 - rows * 0.16) / (rows * 0.2);
                    // For a 12×8 grid the blob covers cells whose centres lie within 3.6 columns
                    // and 1.6 rows of (6, 1.28).
                    if (gx * gx + gy * gy < 1.0)
                        tone = tone.mix(new RGB(0.5, 0.38, 0.27), 0.2 + 0.12 * n2);
                }
                grid.setFillColor(tone.cg);
                grid.fill(new CGRect(col, row, 1, 1));
            }
        }
        // Optional cat to draw pixelated: its profile, its state, its origin in ctx coordinates
        // and a scale t. When null, only the noise tiles and blob are drawn.
        if (cat is (var catProfile, var catState, var origin, var t))
        {
            // cat space drawn into the grid: one grid pixel per block
            grid.saveGState();
            // The transforms apply to points in reverse order. A cat point p becomes ((origin.x −
            // minX + t·p.x) / cw, (origin.y − minY + t·p.y) / ch) grid pixels. With origin (60,
            // 20), a rect at (0, 0), t = 1 and cells of 10, p = (5, 10) lands at (6.5, 3).
            grid.scaleBy(1 / cw, 1 / ch);
            grid.translateBy(origin.x - r.minX, origin.y - r.minY);
            grid.scaleBy(t, t);
            // The full draw runs here, halo included, so the halo is pixelated along with the cat.
            draw(grid, catProfile, catState);
            grid.restoreGState();
        }
        using var img = grid.makeImage();
        // If no image can be made, nothing is drawn and ctx is left untouched.
        if (img is null) return;
        ctx.saveGState();
        // The alpha applies to the whole stretched image, cat included.
        ctx.setAlpha(alpha);
        ctx.interpolationQuality = CGInterpolationQuality.none;   // nearest-neighbour keeps the pixel look
        ctx.draw(img, r);
        ctx.restoreGState();
    }

    /// A gag sign near the head: at = anchor point, scale = size factor.
    public static void drawMark(CGContext ctx, GagMark m, CGPoint at, double scale, double time)
    {
        // All marks are drawn around the anchor with round joins; the matching restore is at the
        // end, after the switch.
        ctx.saveGState(); ctx.translateBy(at.x, at.y);
        ctx.setLineJoin(CGLineJoin.round);
        switch (m)
        {
            case GagMark.sweat:
            {
                // z is the drop's body radius; the tip stands 2.4·z above the round bottom centre.
                double z = 3.4 * scale;
                // Bobs down by up to 2·scale; |sin| makes it bounce twice per sine period rather
                // than swing.
                ctx.translateBy(0, -G.abs(G.sin(time * 2.2)) * 2 * scale);
                var d = new CGMutablePath();
                d.move(new CGPoint(0, 2.4 * z));
                // The two quadratic curves meet the circle near its widest points, forming a
                // teardrop whose point is straight up.
                d.addQuadCurve(new CGPoint(z, 0), new CGPoint(0.95 * z, 1.0 * z));
                d.addArc(CGPoint.zero, z, 0, Math.PI, true);
                d.addQuadCurve(new CGPoint(0, 2.4 * z), new CGPoint(-0.95 * z, 1.0 * z));
                d.closeSubpath();
                ctx.addPath(d); ctx.setFillColor(new RGB(0.62, 0.84, 1.0).cg); ctx.fillPath(CGPathFillRule.winding);
                // Fill comes before stroke here, so the whole 1.2-wide outline shows. drawGroup
                // does the opposite, which leaves only the outer half visible.
                ctx.addPath(d); ctx.setStrokeColor(new RGB(0.14, 0.32, 0.58).cg); ctx.setLineWidth(1.2); ctx.strokePath();
                ctx.setFillColor(CGColor.gray(1, 0.85));
                // A small white oval on the left side of the bulb serves as the shine.
                ctx.fillEllipse(new CGRect(-0.55 * z, -0.1 * z, 0.32 * z, 0.5 * z));
                break;
            }
            case GagMark.stars:
                // Three stars, 120° apart, orbit on a flat ring 13·scale wide and 3.5·scale tall
                // at 5 radians per time unit.
                for (int i = 0; i < 3; i++)
                {
                    double a = time * 5 + i * 2 * Math.PI / 3;
                    var c = new CGPoint(G.cos(a) * 13 * scale, G.sin(a) * 3.5 * scale);
                    var star = new CGMutablePath();
                    for (int j = 0; j < 10; j++)
                    {
                        // Ten vertices alternate between outer radius 3.4 and inner radius 1.5,
                        // times scale. The factor 0.85 + 0.15·sin(a) pulses each star between 0.7
                        // and 1.0 of full size.
                        double rr = (j % 2 == 0 ? 3.4 : 1.5) * scale * (0.85 + 0.15 * G.sin(a));
                        // Vertex j starts at the top (π/2), with steps of π/5. The + time·3 term
                        // spins each star on its own axis.
                        double an = j * Math.PI / 5 + Math.PI / 2 + time * 3;
                        var pt = new CGPoint(c.x + G.cos(an) * rr, c.y + G.sin(an) * rr);
                        if (j == 0) star.move(pt);
                        else star.addLine(pt);
                    }

                    star.closeSubpath();
                    // Stroked before filling, so the fill covers the inner half of the 1.6-wide
                    // outline.
                    ctx.addPath(star); ctx.setStrokeColor(new RGB(0.42, 0.28, 0.02).cg); ctx.setLineWidth(1.6); ctx.strokePath();
                    ctx.addPath(star); ctx.setFillColor(new RGB(1.0, 0.84, 0.2).cg); ctx.fillPath(CGPathFillRule.winding);
                }

                break;
            case GagMark.alarm:
            {
                // A fast ±0.12 radian shake (18 rad per time unit) about the anchor.
                ctx.rotate(G.sin(time * 18) * 0.12);
                var b = new CGMutablePath();
                // Tapered bar from y 3.6 up to 12 (4·scale wide at the top, 2·scale at the
                // bottom), plus a round dot below it: an exclamation mark.
                b.move(new CGPoint(-2.0 * scale, 12.0 * scale));
                b.addLine(new CGPoint(2.0 * scale, 12.0 * scale));
                b.addLine(new CGPoint(1.0 * scale, 3.6 * scale));
                b.addLine(new CGPoint(-1.0 * scale, 3.6 * scale));
                b.closeSubpath();
                // The dot is added to the same path, so one stroke and one fill cover both bar and
                // dot.
                b.addEllipse(new CGRect(-1.5 * scale, -0.4 * scale, 3 * scale, 3 * scale));
                ctx.addPath(b); ctx.setStrokeColor(new RGB(0.35, 0.07, 0.05).cg); ctx.setLineWidth(2.4); ctx.strokePath();
                ctx.addPath(b); ctx.setFillColor(new RGB(0.98, 0.34, 0.24).cg); ctx.fillPath(CGPathFillRule.winding);
                break;
            }
        }

        ctx.restoreGState();
    }

    /// <summary>
    /// Paints one frame back to front. Far legs, rear tail, body with near legs, belly, front tail,
    /// ears and head, face, hanging ear, paws over the face, then any bowl. Each later part's fill
    /// covers earlier outlines.
    /// </summary>
    private static void drawCat(CGContext ctx, PetProfile profile, CatRenderState state)
    {
        var sh = profile.breed.shape;
        double overallScale = sh.scale * profile.size;
        // The layout comes first because the pattern elements and ears are positioned from its
        // head, face, tail and body ellipses.
        var L = layout(state, sh);
        var pal = palette(profile);
        var els = patternElements(L, profile.coat, pal, sh);
        var ears = makeEars(L, sh);
        // Outline width in pet units. It is scaled by overallScale like everything else, so bigger
        // pets get thicker lines.
        double ow = 3.4;

        ctx.saveGState();
        // Negative x scale mirrors the pet to face left. All layout coordinates assume facing
        // right, with the head towards +x.
        ctx.scaleBy(state.facingRight ? overallScale : -overallScale, overallScale);
        // Somersault: horizontal squash by cos(spin) plus a sideways sway of 7·sin(spin).
        if (state.spin is double spin)     // forward somersault: sweep the whole thing round
        {
            double cv = G.cos(spin);
            ctx.translateBy(G.sin(spin) * 7, 0);
            // Width never shrinks below 0.3 of normal. cos 0.1 is drawn as 0.3 and cos −0.05 as
            // −0.3, and the negative sign mirrors the pet while it is "turned over".
            ctx.scaleBy(cv >= 0 ? G.max(0.3, cv) : G.min(-0.3, cv), 1);
        }
        if (L.lift != 0) ctx.translateBy(0, L.lift);
        // Rotates about the layout's pivot (for example, the grip when hanging or the back feet
        // when teetering), so that point stays put.
        if (L.rotation != 0)
        {
            ctx.translateBy(L.pivot.x, L.pivot.y);
            ctx.rotate(L.rotation);
            ctx.translateBy(-L.pivot.x, -L.pivot.y);
        }
        ctx.setLineJoin(CGLineJoin.round);
        ctx.setLineCap(CGLineCap.round);

        // far-side legs first, then darkened
        drawGroup(ctx, L.farLegs.Select(p => (p, PartKind.farLegs)).ToList(), pal, els, ow);
        // The 13% black overlay is drawn after the whole far-leg group, so pattern and shading on
        // those legs are darkened too.
        foreach (var p in L.farLegs) { ctx.addPath(p); ctx.setFillColor(CGColor.gray(0, 0.13)); ctx.fillPath(CGPathFillRule.winding); }

        // Tails behind the body are drawn before it. A tail with tailInFront set waits until after
        // the body.
        if (L.tail is { } tail0 && !L.tailInFront)
        {
            // Bristling (puffed) or bushy tails get full fuzz, plume tails a lighter 0.45 fuzz,
            // and any other style the smooth path.
            CGMutablePath tailPath = L.bristle > 0 || sh.tail == TailStyle.bushy ? tail0.fuzzyPath(1.0) : sh.tail == TailStyle.plume ? tail0.fuzzyPath(0.45) : tail0.path;
            var tailParts = new List<(CGMutablePath, PartKind)> { (tailPath, PartKind.tail) };
            // Pompom tails get a ball of radius 1.6 × the tail width centred on the tail end, in
            // the same group so it shares the tail's outline.
            if (sh.tail == TailStyle.pompom) tailParts.Add((new Ellipse(tail0.end, tail0.width * 1.6, tail0.width * 1.6, 0).path(false, 0, true), PartKind.tail));
            drawGroup(ctx, tailParts, pal, els, ow);
        }

        // Body ellipses are drawn fluffy only when the breed has long fur and the ellipse's x
        // radius exceeds 8, so small parts like the sit haunch stay smooth. Curly edging is
        // dropped while bristling.
        var bodyParts = L.bodyParts.Select(e => (e.path(sh.longFur && e.rx > 8, L.bristle, sh.curly && L.bristle == 0), PartKind.body)).ToList();
        // Near legs join the body group, so the group is outlined first and filled second. The
        // body fill hides leg outlines where legs tuck under the torso.
        bodyParts.AddRange(L.nearLegs.Select(p => (p, PartKind.legs)));
        drawGroup(ctx, bodyParts, pal, els, ow);

        // Only a layout that sets belly and a bellyAlpha above 0.01 gets here; rollLayout is the
        // one that does.
        if (L.belly is { } belly && L.bellyAlpha > 0.01 && L.bodyParts.Count > 0)
        {
            var el = L.bodyParts[0];
            ctx.saveGState();
            // Clipped to the first body part, so the pale belly never spills past the torso's
            // edge.
            ctx.addPath(el.path(false, 0, false)); ctx.clip(CGPathFillRule.winding);
            ctx.addPath(belly.path(sh.longFur, 0, false));
            // Base coat moved 70% of the way towards off-white.
            var fill = pal.@base.mix(new RGB(1, 0.98, 0.95), 0.7);
            ctx.setFillColor(fill.cgAlpha(L.bellyAlpha));
            ctx.fillPath(CGPathFillRule.winding);
            ctx.restoreGState();
        }

        // Tails drawn in front use the smooth path whatever the tail style.
        if (L.tail is { } tail && L.tailInFront) drawGroup(ctx, [(tail.path, PartKind.tail)], pal, els, ow);

        // ---- frontal head ----
        ctx.saveGState();
        // Head tilt turns the head about its own centre, nested inside the body transform.
        if (L.headTilt != 0)
        {
            ctx.translateBy(L.head.c.x, L.head.c.y);
            ctx.rotate(L.headTilt);
            ctx.translateBy(-L.head.c.x, -L.head.c.y);
        }

        bool dog = sh.species == Species.dog;
        // Cats always get pointed ears. Dogs get them only for upright, button or bat styles;
        // floppy and other dog styles draw no triangles or inner ears.
        bool pointedEars = !dog || sh.ears == EarStyle.upright || sh.ears == EarStyle.button || sh.ears == EarStyle.bat;
        // earSet collects every head-group piece in draw order. It starts with the ears, so the
        // skull's fill later covers the ears' lower bases.
        var earSet = pointedEars ? ears.Select(e => (e.path, PartKind.ears)).ToList() : new List<(CGMutablePath, PartKind)>();
        double r = L.headR;
        (CGMutablePath over, CGMutablePath under)? floppy = dog && sh.ears == EarStyle.floppy ? floppyEars(L, sh, state) : null;
        if (floppy is { } behind)
            drawGroup(ctx, [(behind.under, PartKind.ears)], pal, els, ow);   // one ear behind the head
        if (sh.longFur)   // fur framing the skull so it isn't a perfect dome
        {
            // The ruff's centre is 0.45·r below the head centre, with radii 1.02·r by 0.62·r. It
            // is added before the skull, so only its lower fringe stays visible below the chin.
            var ruff = new Ellipse(L.head.c + new CGVector(-0.05 * r, -0.45 * r), r * 1.02, r * 0.62, 0);
            earSet.Add((ruff.path(true, 0, false), PartKind.head));
        }

        // A fluffy edge is used for long fur or while bristling; the wedge shape applies only when
        // neither fluffy nor curly.
        var head = headShapePath(L, sh.longFur || L.bristle > 0, sh.curly);
        earSet.Add((head, PartKind.head));
        if (sh.curly)   // a topknot poking up
        {
            // The topknot is centred 0.88·r above the head centre. It comes after the skull in the
            // list, so its fill covers the crown.
            var top = new Ellipse(L.head.c + new CGVector(-r * 0.08, r * 0.88), r * 0.7, r * 0.52, 0);
            earSet.Add((top.path(false, 0, true), PartKind.head));
        }
        // A dog's muzzle is its own part kind, so pattern elements can target it apart from the
        // head.
        CGMutablePath? muzPath = dog ? dogMuzzle(L, sh).path(false, 0, false) : null;
        if (muzPath is { } muzzle)
            earSet.Add((muzzle, PartKind.muzzle));
        // The jowl ellipse sits 0.62 of the muzzle's y radius below the muzzle centre, at 0.62 ×
        // 0.5 of its size.
        if (dog && sh.face.jowls)   // jowls sagging below the muzzle
        {
            var muzJow = dogMuzzle(L, sh);
            earSet.Add((new Ellipse(new CGPoint(muzJow.c.x - muzJow.rx * 0.05, muzJow.c.y - muzJow.ry * 0.62), muzJow.rx * 0.62, muzJow.ry * 0.5, 0).path(false, 0, false), PartKind.muzzle));
        }
        // Ears, ruff, skull, topknot, muzzle and jowls share one pass: all outlines, then all
        // fills. Only their combined silhouette keeps an outline.
        drawGroup(ctx, earSet, pal, els, ow);
        if (muzPath is { } basePath)   // darker muzzle edge where it meets the face
        {
            ctx.saveGState();
            // Clipped to the skull, so the faint 1.2-wide edge line shows only where the muzzle
            // lies over the face, not on its outer rim.
            ctx.addPath(head); ctx.clip(CGPathFillRule.winding);
            ctx.addPath(basePath);
            ctx.setStrokeColor(pal.outline.cgAlpha(0.22));
            ctx.setLineWidth(1.2);
            ctx.strokePath();
            ctx.restoreGState();
        }

        // inner ears — clipped (evenOdd) to outside the head shape so they never cover the forehead
        ctx.saveGState();
        // The 1000-unit square must enclose every inner ear. With even-odd, the square plus the
        // skull path leaves only the area outside the skull paintable.
        ctx.addPath(CGMutablePath.rect(new CGRect(-500, -500, 1000, 1000)));
        ctx.addPath(head);
        ctx.clip(CGPathFillRule.evenOdd);
        foreach (var e in ears)
        {
            // Folded ears have no inner path, and non-pointed dog ears are skipped entirely.
            if (pointedEars && e.inner is { } inner)
            {
                ctx.addPath(inner);
                ctx.setFillColor(pal.innerEar.cg);
                ctx.fillPath(CGPathFillRule.winding);
            }
        }

        ctx.restoreGState();
        // Each tuft is a stroke out from the ear tip along the ear's direction, 0.38·r long.
        if (sh.earTufts)
        {
            ctx.setStrokeColor(pal.outline.cg);
            ctx.setLineWidth(1.5);
            foreach (var e in ears)
            {
                ctx.move(e.tip);
                ctx.addLine(e.tip + e.dir * (r * 0.38));
                ctx.strokePath();
            }
        }

        // The face is drawn inside the head-tilt transform so eyes and mouth tilt with the skull.
        drawFace(ctx, L, state, sh, pal);
        if (floppy is { } hood)
            drawGroup(ctx, [(hood.over, PartKind.ears)], pal, els, ow);   // over the head, like a hood
        // This ends the head tilt; paws over the face are placed in body space only.
        ctx.restoreGState();
        // Paws covering the face (the grooming forearm or the hanging knuckle) come after the face
        // so they hide it.
        if (L.overFace.Count > 0)
            drawGroup(ctx, L.overFace.Select(p => (p, PartKind.legs)).ToList(), pal, els, ow);
        // Pops the body transform opened before the spin, lift and rotation.
        ctx.restoreGState();

        // The empty bowl is set 32 units in front, still flipped with the facing but unaffected by
        // lift, spin or rotation.
        if (state.emptyBowl && (state.pose == CatPose.sit || state.pose == CatPose.groom))
        {
            ctx.saveGState();
            ctx.scaleBy(state.facingRight ? overallScale : -overallScale, overallScale);
            drawBowl(ctx, new CGPoint(32, 0), pal.outline, food: false);   // in front of the cat, on the ground
            ctx.restoreGState();
        }

        if (state.pose == CatPose.eat)
        {
            // the food bowl on the ground in front of the head
            ctx.saveGState();
            ctx.scaleBy(state.facingRight ? overallScale : -overallScale, overallScale);
            // When eating, the bowl's x follows the lowered head, 3 units in front of its centre.
            drawBowl(ctx, new CGPoint(L.head.c.x + 3, 0), pal.outline, food: true);
            ctx.restoreGState();
        }
    }

    /// A pink heart, parametric so it scales with the cat
    public static void drawHeart(CGContext ctx, CGPoint at, double scale, double alpha)
    {
        // Nothing is drawn for alpha at or below 0.01, or NaN.
        if (!(alpha > 0.01)) return;
        // Heart height is set by s = 13·scale; the point is at the bottom (−0.42·s) and the dip
        // between the lobes at +0.26·s.
        double s = 13 * scale;
        var path = new CGMutablePath();
        path.move(new CGPoint(0, -0.42 * s));
        path.addCurve(new CGPoint(-0.5 * s, 0.12 * s), new CGPoint(-0.2 * s, -0.18 * s), new CGPoint(-0.5 * s, -0.12 * s));
        path.addCurve(new CGPoint(0, 0.26 * s), new CGPoint(-0.5 * s, 0.42 * s), new CGPoint(-0.12 * s, 0.46 * s));
        path.addCurve(new CGPoint(0.5 * s, 0.12 * s), new CGPoint(0.12 * s, 0.46 * s), new CGPoint(0.5 * s, 0.42 * s));
        path.addCurve(new CGPoint(0, -0.42 * s), new CGPoint(0.5 * s, -0.12 * s), new CGPoint(0.2 * s, -0.18 * s));
        path.closeSubpath();
        // setAlpha fades the fill, outline and highlight together.
        ctx.saveGState(); ctx.translateBy(at.x, at.y); ctx.setAlpha(alpha);
        ctx.addPath(path); ctx.setFillColor(new CGColor(0.98, 0.36, 0.52, 1.0)); ctx.fillPath(CGPathFillRule.winding);
        ctx.addPath(path); ctx.setStrokeColor(new CGColor(0.62, 0.1, 0.24, 1.0)); ctx.setLineWidth(1.2); ctx.strokePath();
        // Small white oval on the left lobe as a shine.
        ctx.addEllipse(new CGRect(-0.33 * s, 0.05 * s, 0.16 * s, 0.12 * s));
        ctx.setFillColor(CGColor.gray(1, 0.7));
        ctx.fillPath(CGPathFillRule.winding);
        ctx.restoreGState();
    }

    public static void drawToy(CGContext ctx, ToyKind kind, double angle, double alpha, double trail)
    {
        // Toy kinds without a case draw nothing.
        switch (kind)
        {
            case ToyKind.yarn: drawYarn(ctx, angle, alpha, trail); break;
            case ToyKind.tennis: drawTennisBall(ctx, angle, alpha); break;
        }
    }

    /// <summary>A tennis ball (radius 6.5) resting on y = 0, its seam turned by angle.</summary>
    public static void drawTennisBall(CGContext ctx, double angle, double alpha)
    {
        // Ball radius in toy units; the bottom of the circle touches y = 0.
        double r = 6.5;
        var c = new CGPoint(0, r);   // ball centre in its own coordinates
        ctx.saveGState();
        ctx.setAlpha(alpha);
        var ball = CGMutablePath.ellipse(new CGRect(-r, 0, 2 * r, 2 * r));
        // Stroked before filling, so only the outer half of the 2.4-wide rim remains visible.
        ctx.addPath(ball); ctx.setStrokeColor(new RGB(0.28, 0.32, 0.06).cg); ctx.setLineWidth(2.4); ctx.strokePath();
        ctx.addPath(ball); ctx.setFillColor(new RGB(0.83, 0.92, 0.24).cg); ctx.fillPath(CGPathFillRule.winding);
        ctx.saveGState();
        // The seam is clipped to the ball so its overlong curves never poke out.
        ctx.addPath(ball); ctx.clip(CGPathFillRule.winding);
        // The seam turns about the ball's centre, so rolling only spins the seam; the outline does
        // not move.
        ctx.translateBy(c.x, c.y); ctx.rotate(angle);
        var seam = new CGMutablePath();
        seam.move(new CGPoint(-r * 1.05, -r * 0.45));
        // Two opposing arcs, one bowing up and one bowing down, approximate the classic
        // tennis-ball seam.
        seam.addQuadCurve(new CGPoint(r * 1.05, -r * 0.45), new CGPoint(0, r * 0.5));
        seam.move(new CGPoint(-r * 1.05, r * 0.45));
        seam.addQuadCurve(new CGPoint(r * 1.05, r * 0.45), new CGPoint(0, -r * 0.5));
        ctx.addPath(seam); ctx.setStrokeColor(CGColor.gray(1, 0.95)); ctx.setLineWidth(1.3); ctx.strokePath();
        ctx.restoreGState();
        ctx.setFillColor(CGColor.gray(1, 0.35));
        // The highlight is drawn after the clip is popped, at y 1.15·r to 1.5·r on the upper left,
        // always inside the ball.
        ctx.fillEllipse(new CGRect(-r * 0.55, r * 1.15, r * 0.5, r * 0.35));
        ctx.restoreGState();
    }

    // Yarn ball resting on y = 0 with a loose thread trailing behind it.
    public static void drawYarn(CGContext ctx, double angle, double alpha, double trail)
    {
        double r = 6.5;
        var c = new CGPoint(0, r);
        var yarn = new RGB(0.86, 0.16, 0.22);
        var dark = new RGB(0.58, 0.06, 0.12);
        var edge = new RGB(0.22, 0.07, 0.09);
        ctx.saveGState();
        ctx.setAlpha(alpha);
        ctx.setLineCap(CGLineCap.round);
        ctx.setLineJoin(CGLineJoin.round);
        var tail = new CGMutablePath();
        // trail multiplies every x of the thread. At 0 the thread collapses onto x = 0, and a
        // negative value mirrors it to the other side.
        tail.move(new CGPoint(trail * r * 0.45, 0.9));
        tail.addCurve(new CGPoint(trail * (r + 17), 1.1), new CGPoint(trail * (r + 4), 3.6), new CGPoint(trail * (r + 10), -1.4));
        // The thread goes first, so the ball drawn next hides its start at the ball's base.
        ctx.addPath(tail); ctx.setStrokeColor(dark.cg); ctx.setLineWidth(1.3); ctx.strokePath();

        var ball = CGMutablePath.ellipse(new CGRect(-r, 0, 2 * r, 2 * r));
        // Rim stroked before fill; only the outer half of the 2.4 line stays visible.
        ctx.addPath(ball); ctx.setStrokeColor(edge.cg); ctx.setLineWidth(2.4); ctx.strokePath();
        ctx.addPath(ball); ctx.setFillColor(yarn.cg); ctx.fillPath(CGPathFillRule.winding);
        ctx.saveGState();
        // Wraps are clipped to the ball so their flattened ellipses never reach past it.
        ctx.addPath(ball); ctx.clip(CGPathFillRule.winding);
        // wraps: ellipses at a rotating angle, drawn in the dark red
        ctx.setStrokeColor(dark.cg);
        ctx.setLineWidth(1.1);
        // Three flat ellipses 60° apart, all turning with angle, read as windings rotating as the
        // ball rolls.
        for (int ring = 0; ring < 3; ring++) { ctx.addPath(new Ellipse(c, r * 0.95, r * 0.36, angle + ring * Math.PI / 3).path(false, 0, false)); ctx.strokePath(); }

        // One taller ellipse set 0.4 rad off crosses the other windings.
        ctx.addPath(new Ellipse(c, r * 0.45, r * 0.8, angle + 0.4).path(false, 0, false)); ctx.strokePath();
        // soft highlight arc
        ctx.setStrokeColor(CGColor.gray(1, 0.5));
        ctx.setLineWidth(1.5);
        // Highlight arc from 1.95 to 2.85 rad around the centre, on the upper left, at 0.62·r.
        ctx.addArc(c, r * 0.62, 1.95, 2.85, false); ctx.strokePath();
        ctx.restoreGState();
        ctx.restoreGState();
    }

    /// <summary>
    /// Changes fill, stroke and line width without saving state; both callers in drawCat wrap it in
    /// saveGState/restoreGState.
    /// </summary>
    private static void drawBowl(CGContext ctx, CGPoint at, RGB outline, bool food)
    {
        ctx.setFillColor(new RGB(0.55, 0.36, 0.2).cg);
        // Food crumbs sit around y 10–12 on the rim (radius 2) and are drawn first, so the bowl
        // hides their lower parts.
        var crumbs = food
            ? new List<(double, double)> { (-11.0, 10.4), (-6.5, 11.4), (7.0, 11.2), (11.5, 10.2), (-1.5, 11.8) }
            : new List<(double, double)>();
        foreach (var (cx, cy) in crumbs)
        {
            ctx.addPath(CGMutablePath.ellipse(new CGRect(at.x + cx - 2, cy - 2, 4, 4)));
            ctx.fillPath(CGPathFillRule.winding);
        }
        var bowl = new CGMutablePath();
        // Trapezoid bowl: rim 34 wide at y = 10.5, base 24 wide on the ground, with curved sides.
        bowl.move(new CGPoint(at.x - 17, 10.5));
        bowl.addLine(new CGPoint(at.x + 17, 10.5));
        bowl.addQuadCurve(new CGPoint(at.x + 12, 0), new CGPoint(at.x + 16, 1));
        bowl.addLine(new CGPoint(at.x - 12, 0));
        bowl.addQuadCurve(new CGPoint(at.x - 17, 10.5), new CGPoint(at.x - 16, 1));
        bowl.closeSubpath();
        ctx.addPath(bowl); ctx.setFillColor(new RGB(0.36, 0.62, 0.92).cg); ctx.fillPath(CGPathFillRule.winding);
        ctx.addPath(bowl); ctx.setStrokeColor(outline.cg); ctx.setLineWidth(1.6); ctx.strokePath();
        ctx.setStrokeColor(CGColor.gray(1, 0.55)); ctx.setLineWidth(1.4);
        // White line near the top left serves as a glint on the bowl.
        ctx.move(new CGPoint(at.x - 13, 7.5)); ctx.addLine(new CGPoint(at.x - 5, 7.5)); ctx.strokePath();
    }

    // MARK: passes

    /// Opaque pieces drawn with outline and pattern.  Pattern elements are clipped to each
    /// piece on their own, since (e.g.) a tail stroke would otherwise spill over the body.
    private static void drawGroup(CGContext ctx, List<(CGMutablePath path, PartKind kind)> parts, CatPalette pal, List<PatternEl> els, double ow)
    {
        // Stroking every part before filling any means each fill covers the inner half of its own
        // outline and whole outlines of other parts it overlaps. The group therefore shows a
        // single outer outline.
        ctx.setStrokeColor(pal.outline.cg);
        ctx.setLineWidth(ow);
        foreach (var (p, _) in parts) { ctx.addPath(p); ctx.strokePath(); }     // all outlines first...

        // Every part gets the same base fill; any other colour comes from the pattern elements
        // below.
        ctx.setFillColor(pal.@base.cg);
        foreach (var (p, _) in parts) { ctx.addPath(p); ctx.fillPath(CGPathFillRule.winding); }   // ...then flat fills

        foreach (var (path, kind) in parts)   // ...then patterns
        {
            // An element applies only to parts whose kind is in its target set. Parts with no
            // matching element skip the clipping work.
            var mine = els.Where(el => el.targets.Contains(kind)).ToList();
            if (mine.Count == 0) continue;

            ctx.saveGState();
            ctx.addPath(path);
            // The clip confines each element to this one part. A stripe meant for the body, for
            // example, cannot spill over an overlapping tail.
            ctx.clip(CGPathFillRule.winding);
            foreach (var element in mine)
            {
                // outside removes a region from the element's reach. patternElements uses it so
                // marks on later body ellipses leave the first ellipse alone.
                if (element.outside is { } outside)
                {
                    ctx.saveGState();
                    ctx.addPath(CGMutablePath.rect(new CGRect(-500, -500, 1000, 1000)));
                    ctx.addPath(outside);
                    // Even-odd over the big square and the excluded path leaves the area outside
                    // that path, intersected with the current part clip.
                    ctx.clip(CGPathFillRule.evenOdd);
                }

                ctx.addPath(element.path);
                // A positive stroke width draws the element as a line; 0 fills it as a shape.
                if (element.stroke > 0)
                {
                    ctx.setStrokeColor(element.color.cg);
                    ctx.setLineWidth(element.stroke);
                    ctx.strokePath();
                }
                else
                {
                    ctx.setFillColor(element.color.cg);
                    ctx.fillPath(CGPathFillRule.winding);
                }

                // Restores only the extra exclusion clip; the part clip stays for the next
                // element.
                if (element.outside != null) ctx.restoreGState();
            }

            ctx.restoreGState();
        }

        // Shading comes last, over fills and patterns, and uses every path in the group.
        shade(ctx, parts.Select(x => x.path).ToList(), pal);
    }

    /// Fill the parts translucent in the outline colour, then erase a copy shifted by (1, 2.8),
    /// leaving only a thin crescent along one edge that reads as soft cel-shading.
    private static void shade(CGContext ctx, List<CGMutablePath> paths, CatPalette pal)
    {
        // An empty group has no bounds; returning avoids an empty transparency layer.
        if (paths.Count == 0) return;
        var union = CGRect.@null;
        // Union of all bounding boxes, starting from the null rect so the first box becomes the
        // union.
        foreach (var p in paths) union = union.union(p.boundingBoxOfPath);

        // Erasing a copy shifted right by 1 and up by 2.8 leaves a sliver along the bottom edges
        // and −x sides of each part.
        var shift = CGAffineTransform.translation(1, 2.8);
        ctx.saveGState();
        ctx.setAlpha(0.16);
        // The layer is bounded by the union grown by 2 units; the whole layer is composited at
        // 0.16 opacity.
        ctx.beginTransparencyLayer(union.insetBy(-2, -2));
        ctx.setFillColor(pal.outline.cg);
        foreach (var p in paths) { ctx.addPath(p); ctx.fillPath(CGPathFillRule.winding); }

        // destinationOut clears the layer wherever the shifted copies are filled, removing all
        // shading except the crescents.
        ctx.setBlendMode(CGBlendMode.destinationOut);
        foreach (var p in paths)
        {
            var moved = p.copy(shift);
            ctx.addPath(moved);
            ctx.fillPath(CGPathFillRule.winding);
        }

        ctx.endTransparencyLayer();
        ctx.restoreGState();
    }

    // MARK: layout

    public static double legWidth(BreedShape sh) => 6.2 * (0.8 + 0.2 * sh.bodyHeight) * (sh.longFur ? 1.15 : 1);

    public static Tail makeTail(CGPoint s, CGVector c1, CGVector c2, CGVector e, BreedShape sh)
    {
        // Control offsets scale with tailLength; the root does not. Width is 4.4 × tailThickness.
        double t = sh.tailLength;
        // tailLength 1.2 with c1 = (−12, 6) puts the first control point at root + (−14.4, 7.2).
        return new Tail(s, s + c1 * t, s + c2 * t, s + e * t, 4.4 * sh.tailThickness);
    }

    /// <summary>
    /// Chooses the pose layout, then fills in the parts shared by every pose: head radii, wedge
    /// and, for dogs, the tail.
    /// </summary>
    public static CatLayout layout(CatRenderState st, BreedShape sh)
    {
        CatLayout L;
        // Sit and groom share sitLayout, and sleep and lie share sleepLayout. Any other pose,
        // including stand, walk, run and stretch, uses the quadruped layout.
        switch (st.pose)
        {
            case CatPose.sit or CatPose.groom: L = sitLayout(st, sh); break;
            case CatPose.sleep or CatPose.lie: L = sleepLayout(st, sh); break;
            case CatPose.roll: L = rollLayout(st, sh); break;
            case CatPose.held: L = heldLayout(st, sh); break;
            case CatPose.hang: L = hangLayout(st, sh); break;
            case CatPose.squat: L = squatLayout(st, sh); break;
            default: L = quadLayout(st, sh); break;
        }

        // round out the visual extent of the skull: cheek puffiness and head-shape
        // proportions (round / flat / tall) live in the face profile
        L.head = new Ellipse(L.head.c,
                             L.headR * (1.04 + 0.1 * sh.cheeks) * sh.face.headWide,
                             L.headR * 0.94 * sh.face.headTall, 0);
        // The head ellipse just rebuilt replaces the radii from the pose layouts, keeping only
        // their centre. With headR 11.5, cheeks 0.5 and neutral width and height it is 12.535 ×
        // 10.81.
        L.headWedge = sh.face.wedge;
        // Dog tail shapes are applied after the pose has placed the tail root and its default
        // curve.
        if (sh.species == Species.dog) dogTail(ref L, st, sh);
        return L;
    }

    /// The head outline: a plain ellipse, or for wedge-faced breeds a ring of points pinched
    /// toward the chin and smoothed.
    public static CGMutablePath headShapePath(CatLayout L, bool fluffy, bool curly)
    {
        // Wedge shaping is skipped for fluffy or curly heads and when headWedge is 0, negative or
        // NaN.
        if (fluffy || curly || !(L.headWedge > 0)) return L.head.path(fluffy, 0, curly);
        var head = L.head;
        double wedge = L.headWedge;
        var pts = new List<CGPoint>();
        const int n = 40;
        // Forty points go round the unit circle; only the lower half (y < 0) is reshaped.
        for (int i = 0; i < n; i++)
        {
            double a = (double)i / n * Math.PI * 2;
            double x = G.cos(a), y = G.sin(a);
            // The narrowing grows towards the chin. With wedge 1, the bottom point gets pinch 0.7,
            // and the point at 225° gets 1 − 0.3·0.707 ≈ 0.79.
            double pinch = 1 - 0.3 * wedge * G.max(0, -y);
            // The lower half is also stretched down by 6% × wedge, so with wedge 1 the chin
            // reaches −1.06 of the radius.
            pts.Add(head.point(x * pinch, y < 0 ? y * (1 + 0.06 * wedge) : y));
        }
        // Smoothing through the ring of points gives a rounded wedge instead of a polygon.
        return CatGeometry.smoothClosed(pts);
    }

    public static Ellipse dogMuzzle(CatLayout L, BreedShape sh)
    {
        // The muzzle's placement and size both grow with sh.muzzle.
        double r = L.headR;
        double len = sh.muzzle;
        var fc = L.faceCenter;
        // With r = 11.5 and muzzle 1, the centre is 5.98 forward and 4.6 below the face centre,
        // and the x radius is 8.28. A flat face raises the y radius factor from 0.4 to 0.46.
        return new Ellipse(new CGPoint(fc.x + r * (0.16 + 0.36 * len), fc.y - r * 0.4),
                           r * (0.36 + 0.36 * len), r * (sh.flatFace ? 0.46 : 0.4) * sh.face.muzzleTall, 0);
    }

    /// Two hanging dog ears, hinged at the top of the head; they lift and swing with the pose.
    public static (CGMutablePath, CGMutablePath) floppyEars(CatLayout L, BreedShape sh, CatRenderState st)
    {
        var c = L.head.c;
        double r = L.headR;
        double E = sh.earSize;
        double lift = 0;
        // The default gentle sway is 0.04 rad. The switch below can raise lift and replace swing
        // for active poses.
        double swing = G.sin(st.time * 1.3) * 0.04;

        CGMutablePath ear(double side)
        {
            // Hinge point 0.66·r to each side of the head centre and 0.6·r above it.
            var root = new CGPoint(c.x + side * r * 0.66, c.y + r * 0.6);
            // With earSize 1 and r = 11.5, each ear is 17.25 long and 5.75 wide.
            double h = r * (0.95 + 0.55 * E);
            double w = r * (0.42 + 0.08 * E);
            // flip mirrors the ear shape, so both ears bulge outward from the head.
            double flip = side < 0 ? 1 : -1;
            var p = new CGMutablePath();
            p.move(new CGPoint(-flip * w * 0.5, 0));
            // The ear is drawn hanging down from a hinge at the origin, then placed by the
            // transform below.
            p.addCurve(new CGPoint(-flip * w * 0.05, -h), new CGPoint(-flip * w * 0.95, -h * 0.45), new CGPoint(-flip * w * 0.8, -h * 0.98));
            p.addCurve(new CGPoint(flip * w * 0.4, 0), new CGPoint(flip * w * 0.45, -h * 1.02), new CGPoint(flip * w * 0.42, -h * 0.35));
            p.closeSubpath();
            // Rest angle is side × 0.32 rad. lift adds up to 2.5 rad, so a falling dog (lift ≈
            // 0.85) swings its ears about 2.4 rad up. swing has the same sign for both ears, so
            // they sway together.
            var place = CGAffineTransform.translation(root.x, root.y).rotated(side * (0.32 + 2.5 * lift) + swing);
            return p.copy(place);
        }

        // Must run before ear() is called: the local function reads lift and swing when it runs,
        // so these values shape both ears.
        switch (st.pose)
        {
            case CatPose.fall: lift = 0.85 + G.sin(st.time * 20) * 0.1; break;
            case CatPose.jump: lift = 0.4; break;
            case CatPose.run or CatPose.chase: lift = 0.22; swing = G.sin(st.phase) * 0.22; break;
            case CatPose.walk or CatPose.dizzy: swing = G.sin(st.phase) * 0.1; break;
            case CatPose.roll: lift = 0.9; break;
            case CatPose.puff: lift = 0.12; break;
        }

        // The left ear, at the back of the skull, comes first and is drawn over the head after the
        // face. The right ear, on the muzzle's side, is drawn behind the head.
        return (ear(-1), ear(1));
    }

    /// Dog tails: curl, bushy, stub and pompom take their own fixed shapes; straight and plume
    /// tails wag about the root while the pose allows it.
    private static void dogTail(ref CatLayout L, CatRenderState st, BreedShape sh)
    {
        // A layout with no tail leaves L unchanged.
        if (L.tail is not { } t) return;

        // In these poses the dog tail styles replace the pose's tail curve. In any other pose the
        // cat curve from the layout stays, except for stub tails.
        var wags = new HashSet<CatPose> { CatPose.sit, CatPose.groom, CatPose.stand, CatPose.walk,
                                          CatPose.run, CatPose.jump, CatPose.fall, CatPose.crouch, CatPose.eat,
                                          CatPose.bat, CatPose.teeter, CatPose.sniff, CatPose.dig, CatPose.kick,
                                          CatPose.chase, CatPose.dizzy, CatPose.puff, CatPose.stretch };
        // The control offsets below scale with tailLength, the same as in makeTail.
        double dLen = sh.tailLength;
        var s = t.start;
        // Each case rebuilds the control points from the root s. Tail styles with no matching case
        // keep the layout's curve.
        switch (sh.tail)
        {
            // A curl tail loops up and back over the rump, ending 9 forward and 7 up (times
            // tailLength).
            case TailStyle.curl when wags.Contains(st.pose):
                t.c1 = s + new CGVector(-3, 10) * dLen;
                t.c2 = s + new CGVector(10, 17) * dLen;
                t.end = s + new CGVector(9, 7) * dLen;
                break;
            case TailStyle.bushy when wags.Contains(st.pose):
            {
                // The bushy tail's tip sways ±1.5 at 3 rad per time unit.
                double w = G.sin(st.time * 3) * 1.5;
                t.c1 = s + new CGVector(-7, 9) * dLen;
                t.c2 = s + new CGVector(-2 + w, 22) * dLen;
                t.end = s + new CGVector(8 + w, 19) * dLen;
                break;
            }
            // A stub has the same fixed short shape in every pose; its offsets do not scale with
            // tailLength.
            case TailStyle.stub:    // short clipped stub
                t.c1 = s + new CGVector(-2, 1.2);
                t.c2 = s + new CGVector(-3, 2.2);
                t.end = s + new CGVector(-3.6, 3.4);
                break;
            case TailStyle.pompom when wags.Contains(st.pose):   // held high, swaying pom
            {
                // The pompom tail stands almost straight up, 17 × tailLength high, with a ±1.2
                // sway.
                double sw = G.sin(st.time * 5) * 1.2;
                t.c1 = s + new CGVector(-2, 6) * dLen;
                t.c2 = s + new CGVector(-3 + sw, 12) * dLen;
                t.end = s + new CGVector(-2 + sw, 17) * dLen;
                break;
            }
            // The when guard covers both styles; outside the listed poses, straight and plume
            // tails keep the pose curve unchanged.
            case TailStyle.straight or TailStyle.plume when wags.Contains(st.pose):
            {
                // fast and wide when happy, slow and small otherwise; rotated about the tail root
                bool waggy = st.expression == CatExpression.happy;
                // Happy wagging swings ±0.38 rad at 16 rad per time unit; otherwise ±0.14 at 5.
                double a = G.sin(st.time * (waggy ? 16 : 5)) * (waggy ? 0.38 : 0.14);
                CGPoint rot(CGPoint p)
                {
                    var v = p - s;
                    // Standard 2-D rotation of each control point about the root; the root itself
                    // stays fixed.
                    return new CGPoint(s.x + v.dx * G.cos(a) - v.dy * G.sin(a), s.y + v.dx * G.sin(a) + v.dy * G.cos(a));
                }
                t.c1 = rot(t.c1);
                t.c2 = rot(t.c2);
                t.end = rot(t.end);
                break;
            }
        }

        // Tail is a value type (it sits in a nullable), so the edited copy t must be written back.
        L.tail = t;
    }

    /// <summary>
    /// Four-legged side view for standing and moving poses. Each pose case sets per-leg swings and
    /// knee lifts, body lift and stretch, tail curve, head lean and rotation; the shared code after
    /// the switch turns these into ellipses and limbs.
    /// </summary>
    private static CatLayout quadLayout(CatRenderState st, BreedShape sh)
    {
        var L = new CatLayout();
        double time = st.time, phase = st.phase;
        // Base sizes: body half-length 21, body half-height 11.5 and leg length 13, each times the
        // breed factor.
        double bodyLen = 21 * sh.bodyLength, bodyH = 11.5 * sh.bodyHeight;
        double legLen = 13 * sh.legLength;
        double lw = legWidth(sh);
        // Leg order here and in kink: 0 near front, 1 far front, 2 near back, 3 far back, as used
        // by the leg() calls below.
        List<double> sw = [0, 0, 0, 0];                      // fore/aft swing per leg, radians
        // kink raises a foot by that many units without moving the leg's top.
        List<double> kink = [0, 0, 0, 0];                    // knee bend per leg
        double lift = 0, scaleX = 1, scaleY = 1;             // scaleX stretches the body, scaleY the legs
        var tailC1 = new CGVector(-12, 6);
        var tailC2 = new CGVector(-20, 22);
        var tailEnd = new CGVector(-12, 32);
        var leanVec = CGVector.zero;                         // head offset
        // When pivot stays null, the rotation pivot falls back to the body centre.
        CGPoint? pivot = null;

        switch (st.pose)
        {
            case CatPose.stand:
                tailEnd.dx += G.sin(time * 1.6) * 4;
                // tilt from the render state turns the standing body about its centre.
                L.rotation = st.tilt;
                break;

            case CatPose.crouch:
            {
                // w eases the crouch from 0 to 1 as phase rises; values outside [0, 1] are
                // clamped.
                double w = G.min(1, G.max(0, phase));
                // Negative lift lowers the body by 30% to 52% of the leg length. The legs shorten
                // with it, because leg length is measured from the lifted leg top.
                lift = -legLen * (0.3 + 0.22 * w);
                sw = [0.3 + 0.1 * w, 0.25 + 0.1 * w, -0.3 - 0.1 * w, -0.25 - 0.1 * w];
                tailC1 = new CGVector(-10, 2);
                tailC2 = new CGVector(-20, 3);
                tailEnd = new CGVector(-30 + G.sin(time * (6 + 12 * w)) * (3 + 3 * w), 5 + 2 * w);
                leanVec = new CGVector(1, -3 - 1.5 * w);
                // The tremble frequency rises from 14 to 30 rad per time unit and its amplitude
                // from 0.012 to 0.057 as w grows.
                L.rotation = -0.04 - 0.03 * w + G.sin(time * (14 + 16 * w)) * (0.012 + 0.045 * w);   // trembles wilder as it mounts
                break;
            }

            case CatPose.walk:
            {
                double swing = G.sin(phase) * 0.38;
                // Diagonal pairs move together: near front with far back, and far front with near
                // back.
                sw = [swing, -swing, -swing, swing];
                // d raises the near-front and far-back feet while cos(phase) > 0, and u raises the
                // other pair during the other half. At phase 0, one pair is up 2.4 and the other
                // is flat.
                double d = G.max(0, G.cos(phase)) * 2.4;
                double u = G.max(0, -G.cos(phase)) * 2.4;
                kink = [d, u, u, d];
                // The body bobs up to 0.9, twice per stride.
                lift = G.abs(G.sin(phase)) * 0.9;
                tailC1 = new CGVector(-12, 4);
                tailC2 = new CGVector(-22, 14);
                tailEnd = new CGVector(-24 + G.sin(phase * 0.5) * 3, 24);
                break;
            }

            case CatPose.run:
            {
                double s = G.sin(phase) * 0.85;
                // The far legs trail their near partners by 0.25 rad, giving a gallop instead of
                // the walk's diagonal pairs.
                sw = [s, s - 0.25, -s, -s + 0.25];
                scaleX = 1 + 0.1 * G.sin(phase);
                // The run bounces between lift 0 and 3, and the body stretches ±10% in length.
                lift = 1.5 + 1.5 * G.cos(phase);
                tailC1 = new CGVector(-12, 2);
                tailC2 = new CGVector(-22, 5);
                tailEnd = new CGVector(-32, 9 + G.sin(phase) * 4);
                leanVec = new CGVector(2, -2);
                L.rotation = -0.05 * G.sin(phase);
                break;
            }

            case CatPose.jump:
                // Front legs reach forward about 1 rad and hind legs kick back about 1 rad; the
                // body is stretched by 12%.
                sw = [1, 0.8, -1.1, -0.9];
                scaleX = 1.12;
                tailC1 = new CGVector(-12, 2);
                tailC2 = new CGVector(-22, 2);
                tailEnd = new CGVector(-32, 5);
                L.rotation = st.tilt;
                break;

            case CatPose.bat:
            {
                // cock rises from 0 to 1 and back as phase goes 0 → 0.5 → 1, so one swat happens
                // per phase sweep.
                double cock = G.sin(G.min(1, G.max(0, phase)) * Math.PI);
                lift = -legLen * 0.25;
                // Only the near front paw swats: it swings up to 1.45 rad and raises its foot 6
                // units at the peak.
                sw = [0.3 + 1.15 * cock, 0.15, -0.25, -0.2];
                kink[0] = 6 * cock;
                leanVec = new CGVector(2 * cock, -2);
                tailEnd = new CGVector(-24 + G.sin(time * 9) * 4, 20);
                L.rotation = -0.05 * cock;
                break;
            }

            case CatPose.eat:
                sw = [-0.28, -0.3, 0.1, 0.05];
                tailEnd.dx += G.sin(time * 2.4) * 5;
                break;

            case CatPose.teeter:
            {
                // outv is clamped to [0, 1]. win stays 0 until outv passes 0.3, then reaches 1 at
                // outv = 1; outv 0.65 gives win 0.5.
                double outv = G.min(1, G.max(0, phase));
                double win = G.max(0, (outv - 0.3) / 0.7);
                double tt = time * (9 + 7 * win);
                // As win grows, the front paws flail by up to ±1.2 rad, faster over time since
                // tt's rate rises from 9 to 16.
                sw = [0.35 + G.sin(tt * 1.7) * 1.2 * win, 0.3 + G.sin(tt * 1.7 + 2) * 1.2 * win, -0.18, -0.12];
                kink = [1.5 + 3 * win, 1.5 + 2 * win, 0, 0];
                leanVec = new CGVector(3, -3 - 2 * (1 - win));
                tailC1 = new CGVector(-10, 8);
                tailC2 = new CGVector(-10, 26);
                tailEnd = new CGVector(-6 + G.sin(tt) * 10 * win, 34);
                // Tips forward by 0.07 rad at rest and wobbles ±0.17 at full flail.
                L.rotation = -0.07 * (1 - win) - 0.04 * win + G.sin(tt) * 0.17 * win;
                // Pivot at the back feet, so the front of the body tips over the edge while the
                // hind end stays planted.
                pivot = new CGPoint(-bodyLen * 0.52, 0);
                break;
            }

            case CatPose.sniff:
                sw = [-0.22, -0.25, 0.08, 0.04];
                tailEnd.dx += G.sin(time * 1.4) * 6;
                break;

            case CatPose.dig:
            {
                // Front paws alternate half a cycle apart at 15 rad per time unit. kink raises
                // whichever paw is swinging forward by up to 3.5.
                double dg = time * 15;
                sw = [0.15 + G.sin(dg) * 0.8, 0.15 + G.sin(dg + Math.PI) * 0.8, -0.1, -0.08];
                kink = [G.max(0, G.cos(dg)) * 3.5, G.max(0, -G.cos(dg)) * 3.5, 0, 0];
                lift = -legLen * 0.12;
                leanVec = new CGVector(2, -6);
                tailC1 = new CGVector(-12, 6);
                tailC2 = new CGVector(-18, 20);
                tailEnd = new CGVector(-14 + G.sin(time * 3) * 3, 30);
                L.rotation = -0.05;
                // Rotating about the back feet dips the chest towards the hole.
                pivot = new CGPoint(-bodyLen * 0.52, 0);
                break;
            }

            case CatPose.kick:
            {
                double ph = time * 11;                              // hind legs kicking back
                // The hind legs kick back alternately by up to 1.2 rad beyond their −0.3 base;
                // only the positive half of each sine kicks.
                sw = [0.08, 0.05, -0.3 - G.max(0, G.sin(ph)) * 1.2, -0.3 - G.max(0, G.sin(ph + Math.PI)) * 1.2];
                kink = [0, 0, G.max(0, G.sin(ph)) * 4, G.max(0, G.sin(ph + Math.PI)) * 4];
                tailC1 = new CGVector(-10, 8);
                tailC2 = new CGVector(-10, 26);
                tailEnd = new CGVector(-4 + G.sin(time * 2) * 2, 36);
                L.rotation = -0.04;
                // Pivot at the front feet, so the tilt lifts the rear.
                pivot = new CGPoint(bodyLen * 0.52, 0);
                break;
            }

            case CatPose.chase:                              // tail after it
            {
                double cr = G.sin(phase) * 0.85;
                sw = [cr, cr - 0.25, -cr, -cr + 0.25];
                lift = 1.2 + 1.2 * G.cos(phase);
                // The tail curls forward over the back (to +x), towards the head.
                tailC1 = new CGVector(-8, 12);
                tailC2 = new CGVector(6, 30);
                tailEnd = new CGVector(20 + G.sin(time * 9) * 3, 22);
                leanVec = new CGVector(-1, -3);
                L.rotation = -0.04 * G.sin(phase);
                break;
            }

            case CatPose.dizzy:
            {
                double dz = G.sin(phase) * 0.3;                     // staggering, head spinning
                sw = [dz, -dz, -dz, dz];
                lift = G.abs(G.sin(phase)) * 0.6;
                // The head circles ±1.8 by ±1.2 around an offset of (0, −1).
                leanVec = new CGVector(G.sin(time * 4.5) * 1.8, G.cos(time * 4.5) * 1.2 - 1);
                tailC1 = new CGVector(-10, 2);
                tailC2 = new CGVector(-18, 4);
                tailEnd = new CGVector(-26 + G.sin(time * 2) * 4, 8);
                L.rotation = G.sin(time * 3.1) * 0.12;
                // The rocking turns about the origin, which lies on the ground under the body's
                // middle.
                pivot = new CGPoint(0, 0);
                break;
            }

            case CatPose.puff:                               // startled, fluffed up on tiptoe
                lift = 3.5;
                sw = [0.12, 0.05, -0.12, -0.05];
                leanVec = new CGVector(2, -5);
                tailC1 = new CGVector(-6, 12);
                tailC2 = new CGVector(-4, 26);
                // With tremble 0, the tail tip and the body's shiver stay still.
                tailEnd = new CGVector(-2 + G.sin(time * 35) * 0.8 * st.tremble, 38);
                L.rotation = G.sin(time * 40) * 0.012 * st.tremble;
                // Bristle makes the body and tail fuzzy in drawCat and the head fluffy.
                L.bristle = 1;
                break;

            case CatPose.stretch:                            // slow rise into the bow, hold, relax back down
            {
                double u = G.min(1, G.max(0, phase));
                // Smoothstep: u = 0.25 gives 0.156 and u = 0.5 gives 0.5, with zero slope at both
                // ends.
                double ab = u * u * (3 - 2 * u); // easeInOut: glides to a rest at top and bottom
                scaleX = 1 + 0.1 * ab;
                double D = 0.42 * ab;                            // back-down rotation
                // hipH is the leg-top height before lift. reach is the leg length to the foot-cap
                // centre and equals len here, because lift is 0 and scaleY is 1.
                double hipH = legLen + bodyH * 0.75 - bodyH * 0.25;
                double reach = hipH - lw / 2;
                double xFront = bodyLen * scaleX * 0.52;
                // After turning the body by −D about x = −xFront, a leg top 2·xFront further along
                // sits at height −2·xFront·sin D + hipH·cos D. The leg top at the pivot drops only
                // to hipH·cos D.
                double zBack = -2 * xFront * G.sin(D) + hipH * G.cos(D), zFront = hipH * G.cos(D);
                // acos of (height − lw/2) / reach is the swing at which a leg of length reach just
                // touches the ground. The clamp keeps acos defined when the target is out of
                // reach.
                double back = G.acos(G.min(1, G.max(-1, (zBack - lw / 2) / reach)));
                double front = -G.acos(G.min(1, G.max(-1, (zFront - lw / 2) / reach)));
                // Adding D undoes the body rotation on each leg. At ab = 0, D = 0 and both acos
                // terms are 0, so the legs hang straight.
                sw = [back + D, back + D - 0.08 * ab, front + D, front + D + 0.06 * ab];
                L.rotation = -D;
                pivot = new CGPoint(-xFront, 0);
                L.headTilt = D * 0.8 + (st.expression == CatExpression.yawn ? 0.2 * ab : 0);
                leanVec = new CGVector(2.5 * ab, 1.5 * ab);
                var sC1 = new CGVector(-8, 10); var sC2 = new CGVector(-6, 26); var sEnd = new CGVector(-2 + G.sin(time * 1.8) * 2, 36);
                // The tail blends towards a raised curve by ab, so it rises and falls with the
                // stretch.
                tailC1 += (sC1 - tailC1) * ab; tailC2 += (sC2 - tailC2) * ab; tailEnd += (sEnd - tailEnd) * ab;
                break;
            }

            case CatPose.fall:                               // dropped: feet flailing
            {
                double wg = G.sin(time * 22) * 0.18;
                // Legs splay past horizontal (about ±2.1 and ±1.6 rad) and jitter at 22 rad per
                // time unit.
                sw = [2.1 + wg, 1.6 - wg, -2.1 - wg, -1.6 + wg];
                // The legs are shortened to 70%, tucking the flailing feet closer to the body.
                scaleY = 0.7;
                tailC1 = new CGVector(-6, 10);
                tailC2 = new CGVector(-4, 22);
                tailEnd = new CGVector(-2 + G.sin(time * 18) * 5, 34);
                L.rotation = st.tilt;
                break;
            }
        }

        // The body centre sits so straight legs just reach the ground. With breed factors of 1,
        // centre.y = 13 + 8.625 = 21.625.
        var center = new CGPoint(0, legLen + bodyH * 0.75 + lift);
        var bodyEll = new Ellipse(center, bodyLen * scaleX, bodyH, 0);
        // Front and back leg tops sit at ±52% of the stretched body length.
        double cx = bodyLen * scaleX * 0.52, sx = -bodyLen * scaleX * 0.52;

        // legs hang from inside the torso and swing about their top:
        // angle 0 = straight down, positive = forward.
        double topY = center.y - bodyH * 0.25;
        // Leg length runs from the top down to a foot-cap centre lw/2 above the ground. With
        // factors of 1: topY 18.75, len 15.65, and the foot ends at 3.1 = lw/2. Lift changes topY
        // and len together, so straight feet stay on the ground; scaleY shortens them.
        double len = (topY - lw / 2) * scaleY;
        CGMutablePath leg(double on, double ang, double off, double width)
        {
            var a = new CGPoint(on, topY);
            // Angle 0 hangs straight down and positive swings toward +x; off raises the foot.
            var b = new CGPoint(on + G.sin(ang) * len, topY - G.cos(ang) * len + off);
            return CatGeometry.limb(a, b, width);
        }

        // Far legs sit 3.5 further forward and are 5% thinner, giving a little depth.
        L.farLegs = [leg(cx + 3.5, sw[1], kink[1], lw * 0.95), leg(sx + 3.5, sw[3], kink[3], lw * 0.95)];
        L.nearLegs = [leg(cx - 1, sw[0], kink[0], lw), leg(sx - 1, sw[2], kink[2], lw)];
        // A rounder hip ellipse near the back legs rounds out the rump.
        var haunch = new Ellipse(new CGPoint(sx + 1, center.y - bodyH * 0.1), 9 * sh.bodyHeight, 9.5 * sh.bodyHeight, 0);
        L.bodyParts = [bodyEll, haunch];
        if (st.pose == CatPose.puff)       // arched, fluffed-up back
            L.bodyParts.Add(new Ellipse(new CGPoint(center.x - 2, center.y + bodyH * 0.75), bodyLen * 0.6, bodyH * 0.75, 0));
        // Only the main ellipse carries stripe-type patterns, not the haunch or puff hump.
        L.stripeParts = [bodyEll];

        L.headR = 11.5 * sh.headSize;
        // With factors of 1 and no lean, the head centre is (18.9, 32.55), above the front of the
        // body.
        L.head.c = new CGPoint(bodyLen * scaleX * 0.9 + leanVec.dx, center.y + bodyH * 0.95 + leanVec.dy);
        L.faceShift = new CGVector(L.headR * 0.2, -L.headR * 0.06);
        // head lowered in front of the body: to the bowl, or nose to the ground
        if (st.pose is CatPose.eat or CatPose.sniff)
        {
            double r = L.headR;
            // 0.94·r matches the head's y radius before face factors, so the head sits just off
            // the ground.
            double height = r * 0.94 * (sh.longFur ? 1.07 : 1);
            // Long fur keeps the ruff (centre 0.45·r below, y radius 0.62·r, times 1.07) clear of
            // the ground.
            if (sh.longFur) height = G.max(height, r * 0.45 + r * 0.62 * 1.07);
            L.rotation = -0.06;   // dips towards the food
            // Compensates for the −0.06 rad dip about the body centre, which lowers a point
            // bodyLen·1.08 ahead by about that much: 22.68·sin 0.06 ≈ 1.36 for bodyLen 21.
            double tilt = bodyLen * 1.08 * G.sin(0.06);
            // The head nods ±0.6 at 9 rad per time unit while eating.
            L.head.c = new CGPoint(bodyLen * 1.08, height + 3.5 + tilt + 1.4 + 0.6 + G.sin(time * 9) * 0.6);
            if (st.pose == CatPose.sniff)
                L.head.c = new CGPoint(bodyLen * 1.1, height + 1.2 + tilt + G.abs(G.sin(time * 7)) * 1.2);
        }
        var tailRoot = new CGPoint(-bodyLen * scaleX * 0.92, center.y + bodyH * 0.3);
        L.tail = makeTail(tailRoot, tailC1, tailC2, tailEnd, sh);
        // The puff pose doubles the tail's thickness (× 2.1); the struct is copied, edited and
        // stored back.
        if (st.pose == CatPose.puff) { var tl = L.tail.Value; tl.width *= 2.1; L.tail = tl; }

        L.chest = new CGPoint(center.x + bodyLen * scaleX * 0.62, center.y - bodyH * 0.1);
        L.chestR = bodyH * 0.68;
        L.bellyY = center.y - bodyH * 0.15;
        // Tabby and spotted coats use these heights as leg bands: 3.9 and 8.06 for a leg length of
        // 13.
        L.legBands = [legLen * 0.3, legLen * 0.62];
        L.pivot = pivot ?? center;
        return L;
    }

    /// <summary>
    /// Shared with hangLayout: the paw grip point depends only on head size and body length, so it
    /// stays fixed however the hanging pose changes.
    /// </summary>
    public static CGPoint hangGrip(BreedShape sh)
    {
        double r = 11.5 * sh.headSize;
        // With factors of 1, r = 11.5, topY = 31 + 16 + 4.025 = 51.025, and the grip is (22.8,
        // 64.25).
        double topY = 31 + 16 * sh.bodyLength + r * 0.35;
        return new CGPoint(9 + r * 1.2, topY + r * 1.15);
    }

    private static CatLayout hangLayout(CatRenderState st, BreedShape sh)
    {
        var L = new CatLayout();
        double u = G.min(1, G.max(0, st.phase));   // 0 dangling, 1 settled
        double time = st.time;
        // Unlike quadLayout, these are raw breed factors, multiplied into each size below.
        double bodyLen = sh.bodyLength, bodyH = sh.bodyHeight;
        double legLen = sh.legLength, lw = legWidth(sh), r = 11.5 * sh.headSize;
        var grip = hangGrip(sh);

        double dz = 26 * u;                                     // sags as it settles
        // Vertical body ellipse (x radius from bodyHeight, y radius from bodyLength). Its angle
        // turns from −0.12 to −0.62 rad as u goes 0 → 1.
        var body = new Ellipse(new CGPoint(7 + 2 * u, 31 + dz), 9.5 * bodyH, 16 * bodyLen, -0.12 - 0.5 * u);
        L.bodyParts = [body];
        L.stripeParts = [body];
        L.headR = r;
        // The head shifts by 26·u in y and 3·u in x together with the body.
        L.head.c = new CGPoint(9 + 3 * u, 31 + 16 * bodyLen + r * 0.35 + dz);
        L.faceShift = new CGVector(r * 0.2, r * 0.04);
        var shoulder = body.point(0.55, 0.6);
        var hip = body.point(0.2, 0.68);
        var smear = new CGPoint(grip.x + 5, grip.y + 0.3);
        L.farLegs = [CatGeometry.limb(hip, smear, lw * 0.95)];
        // The gripping near paw runs from the shoulder straight to the fixed grip; the far front
        // paw reaches 5 units past it.
        L.nearLegs = [CatGeometry.limb(shoulder, grip, lw)];      // the gripping paw, straight up
        // Drawn after the face so the knuckle covers whatever is under the rail.
        L.overFace = [new Ellipse(new CGPoint(grip.x + 1.2, grip.y + lw * 0.22), lw * 0.78, lw * 0.46, 0).path(false, 0, false)];    // knuckle over the rail
        var belly = body.point(0.1, -0.78);
        // Hind legs dangle 14 × legLength. They paddle faster as the cat settles (11 + 8·u rad per
        // time unit), swinging 0.35 ± 0.6 rad and 2.3 rad out of phase.
        double dangle = 14 * legLen, t = time * (11 + 8 * u);
        double a1 = 0.35 + G.sin(t) * 0.6, a2 = 0.35 + G.sin(t + 2.3) * 0.6;
        var hip2 = new CGPoint(belly.x - 2.5, belly.y + 1);
        L.farLegs.Add(CatGeometry.limb(hip2, hip2 + new CGVector(G.sin(a2) * dangle, -G.cos(a2) * dangle), lw * 0.95));
        L.nearLegs.Add(CatGeometry.limb(belly, belly + new CGVector(G.sin(a1) * dangle, -G.cos(a1) * dangle), lw));

        double ang = G.sin(time * 2.4) * 6;
        L.tail = makeTail(body.point(-0.35, -0.85), new CGVector(-6, -6), new CGVector(-5, -14), new CGVector(-8 + ang, -22), sh);
        L.chest = body.point(0.55, 0.35);
        L.chestR = 6.5 * bodyH;
        L.bellyY = body.c.y - 4;
        // Leg bands sit halfway and 80% down the dangling legs, measured from the belly point.
        L.legBands = [belly.y - dangle * 0.5, belly.y - dangle * 0.8];
        L.pivot = grip;
        // Rotating about the grip swings the whole hanging cat from the paw.
        L.rotation = st.tilt; // vertical cat, rotates about the grip
        return L;
    }

    private static CatLayout squatLayout(CatRenderState st, BreedShape sh)
    {
        var L = new CatLayout();
        // p is clamped to [0, 1]. As it rises, the body and rump sink by 2 and 3 and the body
        // tilts from 0.2 to 0.32 rad.
        double p = G.min(1, G.max(0, st.phase));
        double shake = st.tremble;                           // shaking with the effort
        double time = st.time;
        double bodyLen = sh.bodyLength, bodyH = sh.bodyHeight, lw = legWidth(sh);
        // A tremor of ±0.35·tremble at 38 rad per time unit shakes the body, rump and head
        // together.
        double tremor = G.sin(time * 38) * 0.35 * shake;

        var body = new Ellipse(new CGPoint(0, 19 + (1 - p) * 2 + tremor), 16.5 * bodyLen, 10.5 * bodyH, 0.2 + 0.12 * p);
        var back = new Ellipse(body.point(-0.22, 0.5), 9.5 * bodyLen, 7.5 * bodyH, body.angle);
        var rump = new Ellipse(new CGPoint(-11 * bodyLen, 14.5 * bodyH + (1 - p) * 3 + tremor), 8.5 * bodyH, 8.5 * bodyH, 0);
        L.bodyParts = [body, back, rump];
        L.stripeParts = [body];
        var shoulder = body.point(0.6, -0.35);
        var chest = body.point(0.76, -0.3);
        var hip0 = new CGPoint(rump.c.x + 3, rump.c.y - 4);
        var hip1 = new CGPoint(rump.c.x + 5.5, rump.c.y - 3);
        // Every foot ends at y = lw/2, so the round caps sit on the ground whatever the squat
        // depth.
        L.farLegs = [CatGeometry.limb(chest, new CGPoint(chest.x + 1.5, lw / 2), lw * 0.95),
                     CatGeometry.limb(hip1, new CGPoint(hip1.x + 8, lw / 2), lw * 0.95)];
        L.nearLegs = [CatGeometry.limb(shoulder, new CGPoint(shoulder.x + 0.5, lw / 2), lw),
                      CatGeometry.limb(hip0, new CGPoint(hip0.x + 8, lw / 2), lw)];
        L.headR = 11.5 * sh.headSize;
        var headPt = body.point(1, 0.45);
        L.head.c = new CGPoint(headPt.x + 1.5, headPt.y + L.headR * 0.45 + tremor);
        L.faceShift = new CGVector(L.headR * 0.14, -L.headR * 0.05);
        double ang = G.sin(time * 30) * 1.6 * shake;
        L.tail = makeTail(body.point(-0.97, 0.3), new CGVector(-8, 7), new CGVector(-14, 16), new CGVector(-18 + ang, 25 + ang * 0.5), sh);
        L.chest = body.point(0.65, 0.1);
        L.chestR = 6.5 * bodyH;
        L.bellyY = body.c.y - 5;
        L.legBands = [4, 8];
        L.pivot = CGPoint.zero;
        return L;
    }

    private static CatLayout sitLayout(CatRenderState st, BreedShape sh)
    {
        var L = new CatLayout();
        double bodyLen = sh.bodyLength, bodyH = sh.bodyHeight;
        double legLen = sh.legLength;
        double lw = legWidth(sh);

        // The lying part of the body is centred at its own y radius, so its bottom touches y = 0.
        var body = new Ellipse(new CGPoint(-7 * bodyLen, 9.5 * bodyH), 12.5 * bodyLen, 9.5 * bodyH, 0);
        double upper = 13 + 2.5 * legLen;                  // upright torso
        // Upright torso of half-height 13 + 2.5·legLength. With legLength 1 that is 15.5, centred
        // at y ≈ 18.6 and leaning −0.3 rad.
        var upright = new Ellipse(new CGPoint(1.5, 9 + upper * 0.62), 9.5 * bodyH, upper, -0.3);   // leans back onto its haunches
        var haunch = new Ellipse(new CGPoint(-1 * bodyLen, 2.8), 7, 2.9, 0);
        L.bodyParts = [body, upright, haunch];
        L.stripeParts = [body, upright];
        var torso = upright.c;
        // Both front legs run from the torso down to the ground at x 11.5 and 7.5.
        L.farLegs = [CatGeometry.limb(new CGPoint(torso.x + 8, torso.y), new CGPoint(11.5, lw / 2), lw * 0.95)];
        L.nearLegs = [CatGeometry.limb(new CGPoint(torso.x + 4.5, torso.y + 1), new CGPoint(7.5, lw / 2), lw)];

        L.headR = 11.5 * sh.headSize;
        var headPt = upright.point(0, 0.75);
        // The head sits 2 forward of the torso's upper point and 0.55·r above it.
        L.head.c = new CGPoint(headPt.x + 2, headPt.y + L.headR * 0.55);
        L.faceShift = new CGVector(L.headR * 0.16, -L.headR * 0.06);
        double ang = G.sin(st.time * 1.3) * 4;
        L.tail = makeTail(new CGPoint(-17 * bodyLen, 8), new CGVector(-13, -2), new CGVector(-16, 14), new CGVector(-8 + ang, 22), sh);
        L.chest = new CGPoint(torso.x + 5.5, torso.y + 2);
        L.chestR = 6.5 * bodyH;
        L.bellyY = 12;
        L.legBands = [4.5, 9];
        // The sitting body rests on the ground, so white socks also paint the bottom of the body
        // parts.
        L.socksOnBody = true;
        L.pivot = new CGPoint(0, 15);
        if (st.pose == CatPose.groom)
        {
            // front paw raised over the face, washing
            double hr = L.headR;
            // The washing paw moves ±1.6 up and down at 7 rad per time unit.
            double sw = G.sin(st.time * 7) * 1.6;
            var pawBase = new CGPoint(torso.x + 4.5, torso.y + 1);
            var elbow = new CGPoint(L.head.c.x + hr * 0.5, L.head.c.y - hr * 1.15);
            var paw = new CGPoint(L.head.c.x + hr * 0.62, L.head.c.y - hr * 0.5 + sw);
            // The near leg becomes an upper arm up to an elbow below the head. The forearm goes to
            // overFace so it is drawn over the face.
            L.nearLegs = [CatGeometry.limb(pawBase, elbow, lw)];
            L.overFace = [CatGeometry.limb(elbow, paw, lw * 1.05)];
            L.head.c.y += G.sin(st.time * 7) * 0.5;   // head bobs with the washing
        }

        return L;
    }

    private static CatLayout rollLayout(CatRenderState st, BreedShape sh)
    {
        var L = new CatLayout();
        double u = G.min(1, G.max(0, st.phase));
        // s rises from 0 at either end to 1 mid-roll; u = 1/6 gives s = 0.5.
        double s = G.sin(Math.PI * u);                    // 0 at ends, 1 in the middle
        double time = st.time;
        // The body lengthens by up to 7% and flattens by 10% mid-roll.
        double bodyLen = 21 * sh.bodyLength * (1 + 0.07 * s);
        double bodyH = 11 * sh.bodyHeight * (1 - 0.1 * s);
        var ball = new CGPoint(0, bodyH * 0.95);
        double spin = G.sin(u * Math.PI * 2) * 0.07 + G.sin(time * 3) * 0.02 * s;
        var body = new Ellipse(ball, bodyLen, bodyH, spin);
        L.bodyParts = [body];
        L.stripeParts = [body];
        double lw = legWidth(sh);
        double legLen = 13 * sh.legLength * (0.6 + 0.3 * s);
        // The leg tops move from half a body-height below centre to 0.55 above it as s goes 0 → 1.
        double attachY = ball.y + bodyH * (-0.5 + 1.05 * s);
        // Leg angle runs from 0 (down) to π (straight up) as s goes to 1.
        double theta = Math.PI * s;
        CGMutablePath leg(double x, int k, double side, double width)
        {
            double ang = theta + G.sin(time * 9 + k * 1.7) * 0.4 * s;   // paddling the whole way round
            var a = new CGPoint(x, attachY);
            // The vertical extent is multiplied by max(0.25, |cos|), so legs near horizontal look
            // foreshortened instead of reaching sideways at full length.
            var b = new CGPoint(x + side * (0.25 + 0.35 * s) * G.sin(ang) * legLen, attachY - G.cos(ang) * legLen * G.max(0.25, G.abs(G.cos(ang))));
            return CatGeometry.limb(a, b, width);
        }
        L.farLegs = [leg(bodyLen * 0.35 + 3, 1, 1, lw * 0.95), leg(-bodyLen * 0.35 + 3, 3, -1, lw * 0.95)];
        L.nearLegs = [leg(bodyLen * 0.5, 0, 1, lw), leg(-bodyLen * 0.5, 2, -1, lw)];

        L.belly = new Ellipse(new CGPoint(ball.x + 2, ball.y + bodyH * 0.5), bodyLen * 0.68, bodyH * 0.5, spin);
        // Belly opacity is 0 up to s = 0.25 and 1 from s = 0.75; s = 0.5 gives 0.5.
        L.bellyAlpha = G.max(0, G.min(1, (s - 0.25) / 0.5));

        L.headR = 11.5 * sh.headSize;
        L.head.c = new CGPoint(bodyLen * 0.95 + 3 * s, L.headR * 0.95 + 5.5 * s);
        // At s = 1 the head is turned −2 rad, nearly upside down, with a ±0.06 wiggle.
        L.headTilt = -2 * s + G.sin(time * 2.2) * 0.06 * s;
        L.faceShift = new CGVector(L.headR * 0.15, -L.headR * 0.06);
        double wag = G.sin(time * 4) * (5 + 5 * s);
        L.tail = makeTail(new CGPoint(-bodyLen * 0.92, ball.y), new CGVector(-10, -3), new CGVector(-20, 3 + 6 * s), new CGVector(-30 + wag, 3 + 8 * s), sh);
        L.chest = new CGPoint(bodyLen * 0.55, ball.y);
        L.chestR = bodyH * 0.6;
        L.bellyY = ball.y;
        L.legBands = [3, 7];
        L.pivot = ball;
        return L;
    }

    private static CatLayout sleepLayout(CatRenderState st, BreedShape sh)
    {
        var L = new CatLayout();
        double bodyLen = sh.bodyLength, bodyH = sh.bodyHeight;
        // Breathing swells the body by ±3% at 2.2 rad per time unit.
        double breath = 1 + 0.03 * G.sin(st.time * 2.2);
        double cy = 10.5 * bodyH * breath, pitch = 22 * bodyLen;
        // The y radius equals the centre height cy, so the curled body always rests on the ground
        // while it breathes.
        var body = new Ellipse(new CGPoint(-1, cy), pitch, cy, 0);
        L.bodyParts = [body];
        L.stripeParts = [body];
        double lw = legWidth(sh);
        // A single paw tucked along the ground in front; no far legs are set here.
        L.nearLegs = [CatGeometry.limb(new CGPoint(pitch * 0.3, lw * 0.55), new CGPoint(pitch * 0.78, lw * 0.5), lw * 0.95)];
        L.headR = 11.5 * sh.headSize * 0.95;
        L.head.c = new CGPoint(pitch * 0.6, L.headR * 0.9);
        L.faceShift = new CGVector(L.headR * 0.12, -L.headR * 0.08);
        double tw = G.sin(st.time * 0.8) * 2;
        // The tail starts behind and curls forward along the ground. Its end, pitch·1.25 past the
        // root times tailLength, wraps under the body.
        L.tail = makeTail(new CGPoint(-pitch * 0.88, 5.5), new CGVector(6, -5), new CGVector(26, -5), new CGVector(pitch * 1.25 + tw, -2), sh);
        // Drawn after the body, so the wrapped tail lies over it.
        L.tailInFront = true;
        L.chest = new CGPoint(pitch * 0.5, 5);
        L.chestR = 5.5;
        L.bellyY = 5;
        L.pivot = body.c;
        return L;
    }

    private static CatLayout heldLayout(CatRenderState st, BreedShape sh)
    {
        var L = new CatLayout();
        double bodyLen = sh.bodyLength, bodyH = sh.bodyHeight, lw = legWidth(sh);
        // Vertical body held up, centred at (0, 30).
        var body = new Ellipse(new CGPoint(0, 30), 9.5 * bodyH, 17 * bodyLen, 0);
        L.bodyParts = [body];
        L.stripeParts = [body];
        // All four legs hang 14 × legLength straight down from their tops.
        double hg = 14 * sh.legLength;
        L.farLegs = [CatGeometry.limb(new CGPoint(7.5, 37), new CGPoint(10, 37 - hg), lw * 0.95),
                     CatGeometry.limb(new CGPoint(3, 18), new CGPoint(4, 18 - hg), lw * 0.95)];
        L.nearLegs = [CatGeometry.limb(new CGPoint(4, 38), new CGPoint(6, 38 - hg), lw),
                      CatGeometry.limb(new CGPoint(-3, 17), new CGPoint(-3.5, 17 - hg), lw)];
        L.headR = 11.5 * sh.headSize;
        L.head.c = new CGPoint(1, 30 + 17 * bodyLen + L.headR * 0.45);
        L.faceShift = new CGVector(L.headR * 0.12, -L.headR * 0.08);
        double ck = G.sin(st.time * 4) * 4;
        L.tail = makeTail(new CGPoint(-3, 16), new CGVector(-6, -8), new CGVector(1, -14), new CGVector(-4 + ck, -20), sh);
        L.chest = new CGPoint(3, 38);
        L.chestR = 6;
        L.bellyY = 30;
        L.legBands = [8, 13];
        // The pivot sits 6 above the head centre, so the body swings ±0.12 rad like something
        // dangling from the scruff.
        L.pivot = new CGPoint(0, L.head.c.y + 6);
        L.rotation = G.sin(st.time * 3) * 0.12;
        return L;
    }

    /// Ears: parametric triangles (or soft ovals for bat ears) on the skull, plus an inner ear.
    public static List<Ear> makeEars(CatLayout L, BreedShape sh)
    {
        // Both ears sit on a circle around the head centre, at 122° (the −x side) and 60° (the +x
        // side).
        var center = L.head.c;
        double r = L.headR;
        var ears = new List<Ear>();
        foreach (double deg in new[] { 122.0, 60.0 })
        {
            double tilt = deg * Math.PI / 180;
            // sign is +1 for the 122° ear and −1 for the 60° ear, so each tip turns away from the
            // top of the head.
            double sign = tilt > Math.PI / 2 ? 1 : -1;

            double halfAngle, baseRadius, tipRadius, angle;
            if (sh.earsFolded)
            {
                // Folded ears are short (tip at 1.14·r), and their tips turn 0.5 rad to about 149°
                // and 31°.
                halfAngle = 0.32; baseRadius = r * 0.88; tipRadius = r * 1.14;
                angle = tilt + sign * 0.5;                      // folded forward over the skull
            }
            else
            {
                halfAngle = 0.34 + 0.05 * sh.earSize;
                // With earSize 1 and r = 11.5, the half-angle is 0.39 rad, the base radius 9.89
                // and the tip radius 18.4.
                baseRadius = r * 0.86; tipRadius = r * (1 + 0.6 * sh.earSize);
                angle = tilt + sign * 0.1;                      // outward canted
            }

            bool bat = sh.ears == EarStyle.bat;
            // Bat ears get a base 0.08 rad wider on each side.
            double spread = bat ? halfAngle + 0.08 : halfAngle;
            var a1 = center + G.polar(baseRadius, tilt - spread);
            var a2 = center + G.polar(baseRadius, tilt + spread);
            var tip = center + G.polar(tipRadius, angle);
            var o = new CGMutablePath();
            var mid = a1.lerp(a2, 0.5);
            var v = tip - mid;
            // atan2(−dx, dy) is the rotation that turns the +y axis onto v, so the oval's y radius
            // runs along the ear.
            double ang = G.atan2(-v.dx, v.dy);
            // The bat oval is centred 62% of the way to the tip, half as wide as the base and 0.8
            // of the base-to-tip length.
            if (bat) o.addPath(new Ellipse(mid + v * 0.62, a1.dist(a2) * 0.5, v.length * 0.8, ang).path(false, 0, false));
            else { o.move(a1); o.addLine(tip); o.addLine(a2); o.closeSubpath(); }

            CGMutablePath? inner = null;
            if (!sh.earsFolded)
            {
                // Inner corners are pulled 30% toward the base midpoint and 12% toward the tip,
                // which leaves a rim of outer ear.
                var inA = a1 + ((mid - a1) * 0.3 + (tip - a1) * 0.12);
                var inB = a2 + ((mid - a2) * 0.3 + (tip - a2) * 0.12);
                // The inner apex stops 22% short of the tip.
                var dip = tip.lerp(mid, 0.22);
                var inner2 = new CGMutablePath();
                if (bat) inner2.addPath(new Ellipse(mid + v * 0.7, a1.dist(a2) * 0.28, v.length * 0.55, ang).path(false, 0, false));
                else { inner2.move(inA); inner2.addLine(dip); inner2.addLine(inB); inner2.closeSubpath(); }
                inner = inner2;
            }

            // The direction from base midpoint to tip is stored unit length; drawCat uses it to
            // aim the ear tufts.
            ears.Add(new Ear(o, inner, tip, (tip - mid).normalized));
        }

        return ears;
    }

    // MARK: colours

    public static CatPalette palette(PetProfile p)
    {
        // Dogs get their own palette; everything below is for cats.
        if (p.breed.species == Species.dog) return dogPalette(p);
        var color = p.coat.color;
        RGB fur = color.@base;
        RGB stripe = color.stripe;
        var white = new RGB(0.96, 0.945, 0.92);
        // A black coat's point colour is a dark brown; any other coat uses its own base colour.
        RGB point = color == FurColor.black ? new RGB(0.28, 0.2, 0.16) : color.@base;
        // The tortie and calico second colour contrasts with the coat: black for red or cream
        // coats, red for the rest.
        RGB patchB = color == FurColor.red || color == FurColor.cream ? FurColor.black.@base : FurColor.red.@base;
        // A white coat's first patch is black, so calico patches stay visible on it.
        RGB patchA = color == FurColor.white ? FurColor.black.@base : color.@base;
        var innerEar = new RGB(0.97, 0.72, 0.74);
        var pattern = p.coat.pattern;
        if (pattern == CoatPattern.calico)
        {
            // Calico cats are white underneath; patchA and patchB add the colour.
            fur = white;
        }
        else if (pattern == CoatPattern.colorpoint)
        {
            // The colorpoint body is a cream moved 10% towards the point colour, and the point
            // colour also becomes the stripe colour.
            fur = new RGB(0.97, 0.93, 0.86).mix(point, 0.1);
            stripe = point;
            innerEar = point.mix(new RGB(0.9, 0.6, 0.62), 0.45);
        }
        if (p.breed.shape.hairless)   // bare skin shows through
        {
            var skin = new RGB(0.94, 0.78, 0.74);
            // Hairless breeds blend every coat colour toward skin pink (55% for the base, about a
            // third for the rest).
            fur = fur.mix(skin, 0.55);
            stripe = stripe.mix(skin, 0.35);
            point = point.mix(skin, 0.3);
            patchA = patchA.mix(skin, 0.35);
            patchB = patchB.mix(skin, 0.35);
            innerEar = new RGB(0.93, 0.6, 0.6);
        }
        // The luminance threshold 0.3 decides whether the outline is near-black and the inner ear
        // muted.
        bool dark = fur.luminance < 0.3;
        if (dark && p.coat.pattern != CoatPattern.colorpoint) innerEar = new RGB(0.55, 0.38, 0.42);
        var outline = dark ? new RGB(0.04, 0.04, 0.05) : new RGB(0.2, 0.16, 0.15);
        // Dark or chocolate coats get a dark nose and all others pink. A calico always gets the
        // pink nose, chocolate or not.
        var nose = (dark || color == FurColor.chocolate) && p.coat.pattern != CoatPattern.calico ? new RGB(0.32, 0.23, 0.25) : new RGB(0.93, 0.56, 0.6);
        // Odd eyes are blue on the left and yellow on the right; any other setting gives both eyes
        // the same colour.
        var eyeL = p.coat.eyes == EyeColor.odd ? EyeColor.blue.rgb : p.coat.eyes.rgb;
        var eyeR = p.coat.eyes == EyeColor.odd ? EyeColor.yellow.rgb : p.coat.eyes.rgb;
        return new CatPalette(fur, stripe, point, patchA, patchB, white, outline, innerEar, nose, eyeL, eyeR);
    }

    public static CatPalette dogPalette(PetProfile p)
    {
        var color = p.coat.color;
        RGB coat = color.@base;
        var white = new RGB(0.96, 0.945, 0.92);
        var tan = new RGB(0.83, 0.58, 0.32);
        var mask = new RGB(0.34, 0.26, 0.22);
        RGB fur = coat;
        switch (p.coat.pattern)
        {
            // Saddle dogs have a tan base and carry the coat colour as patchA (the saddle itself).
            case CoatPattern.saddle: fur = tan; break;
            // These patterns start white; their markings come from patchA, which is the coat
            // colour.
            case CoatPattern.husky or CoatPattern.patches or CoatPattern.roan: fur = white; break;
        }
        var outline = fur.luminance < 0.3 ? new RGB(0.04, 0.04, 0.05) : new RGB(0.2, 0.16, 0.15);
        var eyeL = p.coat.eyes == EyeColor.odd ? EyeColor.blue.rgb : p.coat.eyes.rgb;
        var eyeR = p.coat.eyes == EyeColor.odd ? EyeColor.brown.rgb : p.coat.eyes.rgb;
        // Argument order matches the cat palette: point is the mask colour for mask dogs and tan
        // otherwise, patchA the coat colour and patchB the mask colour.
        return new CatPalette(fur, color.stripe, p.coat.pattern == CoatPattern.mask ? mask : tan, coat, mask, white, outline,
                              fur.mix(new RGB(0.95, 0.65, 0.66), 0.55), new RGB(0.13, 0.1, 0.1), eyeL, eyeR);
    }

    // MARK: patterns

    private static CGMutablePath line(CGPoint a, CGPoint b)
    {
        var p = new CGMutablePath();
        p.move(a);
        p.addLine(b);
        return p;
    }

    private static CGMutablePath circle(CGPoint c, double r) => CGMutablePath.ellipse(new CGRect(c.x - r, c.y - r, r * 2, r * 2));

    /// Five curved stripes across a body ellipse, running across its longer axis.
    private static List<PatternEl> stripes(Ellipse on, RGB color, CGMutablePath? outside)
    {
        var els = new List<PatternEl>();
        // Five stripes spaced evenly across the ellipse at u = −0.7, −0.35, 0, 0.35 and 0.7.
        const int n = 5;
        for (int i = 0; i < n; i++)
        {
            double u = -0.7 + 1.4 * i / (n - 1);
            var p = new CGMutablePath();
            // On a wide ellipse the stripes drop from above the top edge (v = 1.15) to v = −0.15,
            // crossing the back. On a tall one they run in from beyond the left edge.
            if (on.rx >= on.ry)
            {
                p.move(on.point(u + 0.06, 1.15));
                p.addQuadCurve(on.point(u - 0.08, -0.15), on.point(u + 0.12, 0.5));
            }
            else
            {
                p.move(on.point(-1.15, u + 0.05));
                p.addQuadCurve(on.point(0.2, u - 0.1), on.point(-0.45, u + 0.1));
            }
            // Stroke width is 24% of the smaller radius: 2.76 for a 21 × 11.5 body.
            els.Add(new PatternEl(p, G.min(on.rx, on.ry) * 0.24, color, new HashSet<PartKind> { PartKind.body }, outside));
        }
        return els;
    }

    public static List<PatternEl> patternElements(CatLayout L, Coat coat, CatPalette pal, BreedShape sh)
    {
        // Dogs get their own element set; the rest of this method builds cat markings.
        if (sh.species == Species.dog) return dogPatternElements(L, coat, pal, sh);
        var els = new List<PatternEl>();
        double r = L.headR;
        var fc = L.faceCenter;
        // A 600-unit square fills whatever part it is clipped to; it colours whole parts.
        var big = CGMutablePath.rect(new CGRect(-300, -300, 600, 600));
        // With no stripe parts, firstPart stays null and no exclusion is applied.
        CGMutablePath? firstPart = L.stripeParts.Count > 0 ? L.stripeParts[0].path(false, 0, false) : null;

        // later body parts must not paint over the first one
        CGMutablePath? outsideFirst(int i) => i != 0 ? firstPart : null;

        void tailRings(RGB color, List<double> ts)
        {
            if (L.tail is not { } tail) return;
            foreach (double t in ts)
            {
                var p = tail.point(t);
                var n = tail.normal(t);
                // Each ring is a line across the tail at parameter t, 2.8 tail-widths long and
                // 0.42 wide, clipped to the tail.
                els.Add(new PatternEl(line(p - n * (tail.width * 1.4), p + n * (tail.width * 1.4)), tail.width * 0.42, color, new HashSet<PartKind> { PartKind.tail }, null));
            }
        }

        void patch(Ellipse e, double u, double v, double k, RGB color) =>
            els.Add(new PatternEl(circle(e.point(u, v), G.max(e.rx, e.ry) * k), 0, color, new HashSet<PartKind> { PartKind.body }, null));

        void socks(double h)
        {
            var targets = L.socksOnBody
                ? new HashSet<PartKind> { PartKind.legs, PartKind.farLegs, PartKind.body }
                : new HashSet<PartKind> { PartKind.legs, PartKind.farLegs };
            // The sock is everything below height h. When socksOnBody is set it also whitens the
            // low body parts that touch the ground.
            els.Add(new PatternEl(CGMutablePath.rect(new CGRect(-300, -300, 600, 300 + h)), 0, pal.white, targets, null));
        }

        void chestBib(double k)
        {
            // The bib is a circle at the layout's chest point, plus a chin oval under the face
            // centre.
            els.Add(new PatternEl(circle(L.chest, L.chestR * k), 0, pal.white, new HashSet<PartKind> { PartKind.body }, null));
            els.Add(new PatternEl(new Ellipse(fc + new CGVector(0, -r * 0.5), r * 0.33, r * 0.22, 0).path(false, 0, false), 0, pal.white, new HashSet<PartKind> { PartKind.head }, null));
        }

        void blaze() =>
            els.Add(new PatternEl(new Ellipse(fc + new CGVector(0, -r * 0.36), r * 0.52, r * 0.36, 0).path(false, 0, false), 0, pal.white, new HashSet<PartKind> { PartKind.head }, null));

        switch (coat.pattern)
        {
            case CoatPattern.tabby:
                for (int i = 0; i < L.stripeParts.Count; i++)
                    els.AddRange(stripes(L.stripeParts[i], pal.stripe, outsideFirst(i)));
                for (int k = -1; k <= 1; k++)   // forehead "M"
                {
                    // The forehead "M" is three short strokes above the face centre; the outer two
                    // flare outward by 0.06·r.
                    double x = fc.x + k * r * 0.22;
                    els.Add(new PatternEl(line(new CGPoint(x, fc.y + r * 0.45), new CGPoint(x + k * r * 0.06, fc.y + r * 0.85)), r * 0.12, pal.stripe, new HashSet<PartKind> { PartKind.head }, null));
                }
                foreach (double side in new[] { -1.0, 1.0 })   // cheek stripes
                {
                    for (int n = 0; n < 2; n++)
                    {
                        // Two stripes per cheek, 0.16·r apart, each rising slightly outward.
                        double o = n * r * 0.16;
                        els.Add(new PatternEl(line(new CGPoint(fc.x + side * r * 0.74, fc.y - o), new CGPoint(fc.x + side * r * 1.15, fc.y + r * 0.05 - o)), r * 0.09, pal.stripe, new HashSet<PartKind> { PartKind.head }, null));
                    }
                }
                // Leg bands are full-width horizontal lines at fixed heights, clipped to the legs.
                foreach (double y in L.legBands)
                    els.Add(new PatternEl(line(new CGPoint(-300, y), new CGPoint(300, y)), 2.4, pal.stripe, new HashSet<PartKind> { PartKind.legs, PartKind.farLegs }, null));
                tailRings(pal.stripe, [0.3, 0.5, 0.7, 0.88]);
                break;

            case CoatPattern.spotted:
            {
                // Ten fixed spot positions in each ellipse's unit frame, identical on every frame
                // and every cat.
                var spots = new List<(double, double)> { (-0.55, 0.35), (-0.15, 0.5), (0.3, 0.42), (0.6, 0.12), (-0.72, -0.1),
                                                         (-0.3, 0.02), (0.1, 0.08), (0.45, -0.28), (-0.45, -0.45), (0, -0.38) };
                // Each spot gets a smaller, lighter centre (45% of the way from base to stripe
                // colour), which gives a rosette.
                var centre = pal.@base.mix(pal.stripe, 0.45);
                for (int i = 0; i < L.stripeParts.Count; i++)
                {
                    var part = L.stripeParts[i];
                    double size = G.max(part.rx, part.ry);
                    foreach (var (u, v) in spots)
                    {
                        var at = part.point(u, v);
                        els.Add(new PatternEl(new Ellipse(at, size * 0.12, size * 0.095, 0).path(false, 0, false), 0, pal.stripe, new HashSet<PartKind> { PartKind.body }, outsideFirst(i)));
                        els.Add(new PatternEl(new Ellipse(at, size * 0.06, size * 0.045, 0).path(false, 0, false), 0, centre, new HashSet<PartKind> { PartKind.body }, outsideFirst(i)));
                    }
                }
                var headDots = new List<(double, double)> { (-0.25, 0.6), (0, 0.72), (0.25, 0.6), (-0.12, 0.45), (0.12, 0.45) };
                foreach (var (dx, dy) in headDots)
                    els.Add(new PatternEl(circle(new CGPoint(fc.x + dx * r, fc.y + dy * r), r * 0.07), 0, pal.stripe, new HashSet<PartKind> { PartKind.head }, null));
                foreach (double y in L.legBands)
                    els.Add(new PatternEl(line(new CGPoint(-300, y), new CGPoint(300, y)), 1.6, pal.stripe, new HashSet<PartKind> { PartKind.legs, PartKind.farLegs }, null));
                tailRings(pal.stripe, [0.4, 0.62, 0.85]);
                break;
            }

            case CoatPattern.tortie:
                foreach (var part in L.stripeParts)
                {
                    patch(part, -0.4, 0.35, 0.38, pal.patchB);
                    // Patch sizes are k × the larger radius: 0.38, 0.3, 0.22 and 0.14.
                    patch(part, 0.35, -0.2, 0.3, pal.patchB);
                    patch(part, 0.8, 0.55, 0.22, pal.patchB);
                    patch(part, -0.1, -0.6, 0.14, pal.patchB);
                }
                els.Add(new PatternEl(circle(fc + new CGVector(r * 0.5, r * 0.5), r * 0.55), 0, pal.patchB, new HashSet<PartKind> { PartKind.head, PartKind.ears }, null));
                if (L.tail is { } tortieTail)
                    els.Add(new PatternEl(circle(tortieTail.point(0.6), tortieTail.width * 2.2), 0, pal.patchB, new HashSet<PartKind> { PartKind.tail }, null));
                // Only leg parts lying at x ≥ 0 and below y = 8 get the second colour, which in
                // most layouts is the front near paw.
                els.Add(new PatternEl(CGMutablePath.rect(new CGRect(0, -300, 300, 308)), 0, pal.patchB, new HashSet<PartKind> { PartKind.legs }, null));
                break;

            case CoatPattern.calico:
                foreach (var part in L.stripeParts)
                {
                    patch(part, -0.35, 0.45, 0.6, pal.patchA);
                    patch(part, 0.45, 0.55, 0.42, pal.patchB);
                }
                els.Add(new PatternEl(circle(fc + new CGVector(-r * 0.55, r * 0.6), r * 0.62), 0, pal.patchA, new HashSet<PartKind> { PartKind.head, PartKind.ears }, null));
                els.Add(new PatternEl(circle(fc + new CGVector(r * 0.62, r * 0.65), r * 0.5), 0, pal.patchB, new HashSet<PartKind> { PartKind.head, PartKind.ears }, null));
                // The calico tail is wholly patchA, then ringed in patchB.
                els.Add(new PatternEl(big, 0, pal.patchA, new HashSet<PartKind> { PartKind.tail }, null));
                tailRings(pal.patchB, [0.55, 0.7]);
                break;

            case CoatPattern.ticked:
            {
                var tick = pal.@base.mix(pal.stripe, 0.38);
                for (int i = 0; i < L.stripeParts.Count; i++)
                {
                    var part = L.stripeParts[i];
                    int count = 0;
                    // The ticking grid steps 0.19 across and 0.21 up; only points with u² + v² <
                    // 0.9 lie well inside the ellipse.
                    foreach (double u in RenderSupport.stride(-0.85, 0.85, 0.19))
                    {
                        foreach (double v in RenderSupport.stride(-0.75, 0.85, 0.21))
                        {
                            count++;
                            if (u * u + v * v < 0.9)
                            {
                                // count·37 % 7 cycles through 0–6, giving a repeatable offset of
                                // up to 0.077 that breaks up the grid.
                                double jitter = count * 37 % 7 / 7.0 * 0.09;
                                els.Add(new PatternEl(circle(part.point(u + jitter, v - jitter), 0.7), 0, tick, new HashSet<PartKind> { PartKind.body }, outsideFirst(i)));
                            }
                        }
                    }
                }
                if (L.stripeParts.Count > 0)   // darker line along the spine
                {
                    var main = L.stripeParts[0];
                    var spine = new CGMutablePath();
                    spine.move(main.point(-0.85, 0.82));
                    // The spine curve runs along the top of the main ellipse and bulges above v =
                    // 1, so only its lower edge shows through the clip.
                    spine.addQuadCurve(main.point(0.75, 0.86), main.point(0, 1.15));
                    els.Add(new PatternEl(spine, 2.2, pal.stripe, new HashSet<PartKind> { PartKind.body }, null));
                }
                if (L.tail is { } tickedTail)
                    els.Add(new PatternEl(circle(tickedTail.end, tickedTail.width * 1.6), 0, pal.stripe, new HashSet<PartKind> { PartKind.tail }, null));
                foreach (double side in new[] { -1.0, 1.0 })
                    els.Add(new PatternEl(line(new CGPoint(fc.x + side * r * 0.7, fc.y + r * 0.02), new CGPoint(fc.x + side * r * 1.05, fc.y + r * 0.1)), r * 0.07, pal.stripe, new HashSet<PartKind> { PartKind.head }, null));
                break;
            }

            case CoatPattern.colorpoint:
                // Legs, far legs, tail and ears are painted wholly in the point colour.
                els.Add(new PatternEl(big, 0, pal.point, new HashSet<PartKind> { PartKind.legs, PartKind.farLegs, PartKind.tail, PartKind.ears }, null));
                // The face mask is an oval centred 0.15·r below the face centre.
                els.Add(new PatternEl(new Ellipse(fc + new CGVector(0, -r * 0.15), r * 0.6, r * 0.5, 0).path(false, 0, false), 0, pal.point, new HashSet<PartKind> { PartKind.head }, null));
                break;
        }

        // White marks are added after the coat pattern and so are drawn over it; leg-based heights
        // scale with legLength.
        double legLen = sh.legLength;
        switch (coat.white)
        {
            case WhiteMarks.chest:
                chestBib(1);
                break;
            case WhiteMarks.socks:
                socks(4.5 * legLen);
                break;
            case WhiteMarks.tuxedo:
                chestBib(1.35);
                blaze();
                socks(7 * legLen);
                break;
            case WhiteMarks.lots:
                chestBib(1.7);
                blaze();
                // Lots of white whitens the body below the belly line and all legs.
                els.Add(new PatternEl(CGMutablePath.rect(new CGRect(-300, -300, 600, 300 + L.bellyY)), 0, pal.white, new HashSet<PartKind> { PartKind.body }, null));
                els.Add(new PatternEl(big, 0, pal.white, new HashSet<PartKind> { PartKind.legs, PartKind.farLegs }, null));
                break;
        }

        return els;
    }

    public static List<PatternEl> dogPatternElements(CatLayout L, Coat coat, CatPalette pal, BreedShape sh)
    {
        var els = new List<PatternEl>();
        double r = L.headR;
        var fc = L.faceCenter;
        var big = CGMutablePath.rect(new CGRect(-300, -300, 600, 600));
        Ellipse? main = L.stripeParts.Count > 0 ? L.stripeParts[0] : null;
        // Every dog muzzle starts 22% lighter than the base; elements added later can paint over
        // it.
        els.Add(new PatternEl(big, 0, pal.@base.mix(new RGB(1, 0.97, 0.92), 0.22), new HashSet<PartKind> { PartKind.muzzle }, null));

        void saddle(RGB color)
        {
            if (main is not { } b) return;
            // The saddle covers the upper back of the main body, at 92% × 62% of its radii, and
            // turns with it.
            els.Add(new PatternEl(new Ellipse(b.point(-0.1, 0.62), b.rx * 0.92, b.ry * 0.62, b.angle).path(false, 0, false), 0, color, new HashSet<PartKind> { PartKind.body }, null));
        }

        void socks(double h)
        {
            var targets = L.socksOnBody
                ? new HashSet<PartKind> { PartKind.legs, PartKind.farLegs, PartKind.body }
                : new HashSet<PartKind> { PartKind.legs, PartKind.farLegs };
            els.Add(new PatternEl(CGMutablePath.rect(new CGRect(-300, -300, 600, 300 + h)), 0, pal.white, targets, null));
        }

        void chestPatch(double k) =>
            els.Add(new PatternEl(circle(L.chest, L.chestR * k), 0, pal.white, new HashSet<PartKind> { PartKind.body }, null));

        void muzzleBlaze()
        {
            els.Add(new PatternEl(big, 0, pal.white, new HashSet<PartKind> { PartKind.muzzle }, null));
            // The tuxedo blaze is a narrow white stripe up the forehead, 0.12·r wide and 0.55·r
            // tall.
            els.Add(new PatternEl(new Ellipse(new CGPoint(fc.x + r * 0.05, fc.y + r * 0.4), r * 0.12, r * 0.55, 0).path(false, 0, false), 0, pal.white, new HashSet<PartKind> { PartKind.head }, null));
        }

        void tailTip()
        {
            // Only straight tails get a white tip.
            if (L.tail is not { } t || sh.tail != TailStyle.straight) return;
            els.Add(new PatternEl(circle(t.end, t.width * 1.3), 0, pal.white, new HashSet<PartKind> { PartKind.tail }, null));
        }

        switch (coat.pattern)
        {
            case CoatPattern.saddle:
                saddle(pal.patchA);
                els.Add(new PatternEl(big, 0, pal.patchA, new HashSet<PartKind> { PartKind.tail }, null));
                // A saddle dog with no white marks also gets a muzzle tinted toward the saddle
                // colour.
                if (coat.white == WhiteMarks.none)
                    els.Add(new PatternEl(big, 0, pal.patchA.mix(pal.@base, 0.35), new HashSet<PartKind> { PartKind.muzzle }, null));
                break;

            case CoatPattern.roan:
                // A roan dog's head, ears, muzzle and tail are wholly coat-coloured.
                els.Add(new PatternEl(big, 0, pal.patchA, new HashSet<PartKind> { PartKind.head, PartKind.ears, PartKind.muzzle, PartKind.tail }, null));
                if (main is { } body)
                {
                    els.Add(new PatternEl(new Ellipse(body.point(-0.2, 0.45), body.rx * 0.5, body.ry * 0.6, body.angle).path(false, 0, false), 0, pal.patchA, new HashSet<PartKind> { PartKind.body }, null));
                    var fleck = pal.patchA.mix(pal.white, 0.2);
                    int count = 0;
                    foreach (double u in RenderSupport.stride(-0.9, 0.9, 0.22))
                    {
                        foreach (double v in RenderSupport.stride(-0.8, 0.8, 0.26))
                        {
                            count++;
                            if (u * u + v * v < 0.85)
                            {
                                // count·29 % 5 gives a repeatable shift of 0 to 0.08 across the
                                // grid.
                                double jitter = count * 29 % 5 / 5.0 * 0.1;
                                els.Add(new PatternEl(circle(body.point(u + jitter, v), 0.9), 0, fleck, new HashSet<PartKind> { PartKind.body }, null));
                            }
                        }
                    }
                }
                // The legs below 9 × legLength get a roan mix of the coat colour, 55% toward
                // white.
                els.Add(new PatternEl(CGMutablePath.rect(new CGRect(-300, -300, 600, 300 + 9 * sh.legLength)), 0, pal.patchA.mix(pal.white, 0.55), new HashSet<PartKind> { PartKind.legs, PartKind.farLegs }, null));
                break;

            case CoatPattern.husky:
                saddle(pal.patchA);
                els.Add(new PatternEl(new Ellipse(new CGPoint(fc.x - r * 0.15, fc.y + r * 0.8), r * 1.2, r * 0.52, 0).path(false, 0, false), 0, pal.patchA, new HashSet<PartKind> { PartKind.head }, null));
                els.Add(new PatternEl(new Ellipse(new CGPoint(fc.x - r * 0.95, fc.y + r * 0.15), r * 0.45, r * 0.8, 0).path(false, 0, false), 0, pal.patchA, new HashSet<PartKind> { PartKind.head }, null));
                els.Add(new PatternEl(big, 0, pal.patchA, new HashSet<PartKind> { PartKind.ears, PartKind.tail }, null));
                break;

            case CoatPattern.blackTan:
                foreach (double side in new[] { -1.0, 1.0 })   // tan brow dots
                    els.Add(new PatternEl(circle(new CGPoint(fc.x + side * r * 0.36, fc.y + r * 0.5), r * 0.1), 0, pal.point, new HashSet<PartKind> { PartKind.head }, null));
                els.Add(new PatternEl(big, 0, pal.point, new HashSet<PartKind> { PartKind.muzzle }, null));
                els.Add(new PatternEl(circle(L.chest, L.chestR * 0.8), 0, pal.point, new HashSet<PartKind> { PartKind.body }, null));
                els.Add(new PatternEl(CGMutablePath.rect(new CGRect(-300, -300, 600, 300 + 5.5 * sh.legLength)), 0, pal.point, new HashSet<PartKind> { PartKind.legs, PartKind.farLegs }, null));
                break;

            case CoatPattern.mask:
                // Mask dogs colour only the muzzle and ears.
                els.Add(new PatternEl(big, 0, pal.point, new HashSet<PartKind> { PartKind.muzzle, PartKind.ears }, null));
                break;

            case CoatPattern.patches:
                if (main is { } patched)
                {
                    double size = G.max(patched.rx, patched.ry);
                    els.Add(new PatternEl(circle(patched.point(-0.45, 0.35), size * 0.5), 0, pal.patchA, new HashSet<PartKind> { PartKind.body }, null));
                    els.Add(new PatternEl(circle(patched.point(0.45, 0.6), size * 0.3), 0, pal.patchA, new HashSet<PartKind> { PartKind.body }, null));
                }
                els.Add(new PatternEl(circle(new CGPoint(fc.x - r * 0.55, fc.y + r * 0.45), r * 0.62), 0, pal.patchA, new HashSet<PartKind> { PartKind.head }, null));
                els.Add(new PatternEl(big, 0, pal.patchA, new HashSet<PartKind> { PartKind.ears }, null));
                if (L.tail is { } patchTail)
                    els.Add(new PatternEl(circle(patchTail.point(0.25), patchTail.width * 2), 0, pal.patchA, new HashSet<PartKind> { PartKind.tail }, null));
                break;
        }

        // Curly coats also get curls on any dog coat pattern; they are added before white marks,
        // which can cover them.
        if (sh.curly)   // little curls all over the coat and the crown
        {
            var curl = pal.@base.mix(pal.stripe, 0.3);
            for (int i = 0; i < L.stripeParts.Count; i++)
            {
                var part = L.stripeParts[i];
                int count = 0;
                foreach (double u in RenderSupport.stride(-0.8, 0.8, 0.27))
                {
                    foreach (double v in RenderSupport.stride(-0.7, 0.8, 0.3))
                    {
                        count++;
                        if (u * u + v * v < 0.8)
                        {
                            // Mixing in the part index makes curls on each ellipse fall
                            // differently; the jitter reaches 0.096.
                            double jitter = (count * 31 + i * 7) % 5 / 5.0 * 0.12;
                            // Positive stroke width makes each curl a little ring rather than a
                            // dot.
                            els.Add(new PatternEl(circle(part.point(u + jitter, v - jitter), 1.3), 0.7, curl, new HashSet<PartKind> { PartKind.body }, null));
                        }
                    }
                }
            }
            for (int k = 0; k < 5; k++)
            {
                // Five crown curls on an arc from 0.5 to 2.7 rad above the head centre.
                double a = k * 0.55 + 0.5;
                els.Add(new PatternEl(circle(L.head.c + new CGVector(G.cos(a) * r * 0.75 - r * 0.1, G.sin(a) * r * 0.55 + r * 0.55), 1.3), 0.7, curl, new HashSet<PartKind> { PartKind.head }, null));
            }
        }

        double legLen = sh.legLength;
        switch (coat.white)
        {
            case WhiteMarks.chest:
                chestPatch(1);
                break;
            case WhiteMarks.socks:
                socks(4.5 * legLen);
                break;
            case WhiteMarks.tuxedo:
                chestPatch(1.35);
                muzzleBlaze();
                socks(6 * legLen);
                tailTip();
                break;
            case WhiteMarks.lots:
                chestPatch(1.7);
                muzzleBlaze();
                tailTip();
                els.Add(new PatternEl(CGMutablePath.rect(new CGRect(-300, -300, 600, 300 + L.bellyY)), 0, pal.white, new HashSet<PartKind> { PartKind.body }, null));
                els.Add(new PatternEl(big, 0, pal.white, new HashSet<PartKind> { PartKind.legs, PartKind.farLegs }, null));
                break;
        }

        return els;
    }

    // MARK: face

    public static (CGPoint left, CGPoint right, double rx, double ry, double tilt) eyeGeometry(CatLayout L, BreedShape sh)
    {
        // Returns eye centres, radii and tilt. drawFace and any other caller share one source for
        // where the eyes are.
        double r = L.headR;
        var fc = L.faceCenter;
        var face = sh.face;
        bool dog = sh.species == Species.dog;
        // Flat faces get eyes 20% larger and hairless breeds 10% larger, then eyeSize scales both.
        double size = (sh.flatFace ? 1.2 : sh.hairless ? 1.1 : 1) * face.eyeSize;
        double rx = r * (dog ? 0.16 : 0.18) * size;
        double ry = r * (dog ? 0.19 : 0.24) * size;
        // For a plain cat with r = 11.5 the eyes start at 2.07 × 2.76. eyeRound 1 widens them to
        // 2.48 × 2.65; −1 gives 2.32 × 1.71, a narrower slit.
        if (face.eyeRound >= 0)
        {
            rx *= 1 + 0.2 * face.eyeRound;
            ry *= 1 - 0.04 * face.eyeRound;
        }
        else
        {
            rx *= 1 - 0.12 * face.eyeRound;
            ry *= 1 + 0.38 * face.eyeRound;
        }
        // Eye centres sit 0.42·r (0.38·r for dogs) from the face centre on each side, scaled by
        // eyeSpread.
        double spread = r * (dog ? 0.38 : 0.42) * face.eyeSpread;
        double y = fc.y + r * ((dog ? 0.2 : sh.flatFace ? 0.14 : 0.1) + face.eyeHeight);
        return (new CGPoint(fc.x - spread, y), new CGPoint(fc.x + spread, y), rx, ry, face.eyeTilt);
    }

    private static void drawFace(CGContext ctx, CatLayout L, CatRenderState st, BreedShape sh, CatPalette pal)
    {
        double r = L.headR;
        var fc = L.faceCenter;
        // Face line width is a tenth of the head radius, never under 1.
        double lw = G.max(1, r * 0.1);
        bool dog = sh.species == Species.dog;
        var geo = eyeGeometry(L, sh);
        double ex = geo.rx, ey = geo.ry;
        // The spread is recovered from the right eye, so the eyes sit exactly where eyeGeometry
        // placed them.
        double spread = geo.right.x - fc.x;
        double eyeY = geo.left.y;
        var eyes = new List<(CGPoint at, RGB iris)> { (new CGPoint(fc.x - spread, eyeY), pal.eyeL), (new CGPoint(fc.x + spread, eyeY), pal.eyeR) };
        var look = st.look;
        // The pet is mirrored by a negative x scale when facing left. Negating look.dx moves the
        // pupils toward the same screen side in both facings.
        if (!st.facingRight) look.dx = -look.dx;
        var pupil = new RGB(0.08, 0.07, 0.08);
        ctx.setStrokeColor(pal.outline.cg);
        ctx.setLineWidth(lw);
        // These expressions ignore the breed's eye slant.
        var untilted = new HashSet<CatExpression> { CatExpression.dizzy, CatExpression.spooked, CatExpression.hiss, CatExpression.stare, CatExpression.surprised };

        for (int i = 0; i < eyes.Count; i++)
        {
            var (at, iris) = eyes[i];
            // The left eye turns by −tilt and the right by +tilt, so the slant is
            // mirror-symmetric.
            double tilt = untilted.Contains(st.expression) ? 0 : i == 0 ? -geo.tilt : geo.tilt;
            ctx.saveGState();
            if (tilt != 0)
            {
                ctx.translateBy(at.x, at.y);
                ctx.rotate(tilt);
                ctx.translateBy(-at.x, -at.y);
            }
            switch (st.expression)
            {
                case CatExpression.strain:   // squeezed ">" "<"
                {
                    // The left eye gets ">" and the right "<", both pointing toward the nose.
                    double side = i == 0 ? 1 : -1;
                    var v = new CGMutablePath();
                    v.move(new CGPoint(at.x - side * ex, at.y + ey * 0.55));
                    v.addLine(new CGPoint(at.x + side * ex * 0.8, at.y));
                    v.addLine(new CGPoint(at.x - side * ex, at.y - ey * 0.55));
                    ctx.addPath(v);
                    ctx.strokePath();
                    break;
                }
                case CatExpression.dizzy:   // spirals
                {
                    // A white disc 1.45 × the eye's x radius with a two-turn spiral (4π over 31
                    // points) growing to 80% of it.
                    double w = ex * 1.45;
                    ctx.addPath(circle(at, w)); ctx.setFillColor(CGColor.gray(1, 1)); ctx.fillPath(CGPathFillRule.winding);
                    ctx.addPath(circle(at, w)); ctx.strokePath();
                    var spiral = new CGMutablePath();
                    // The spiral spins at 7 rad per time unit, in opposite directions for the two
                    // eyes.
                    double turn = st.time * 7 * (i == 0 ? 1 : -1);
                    for (int k = 0; k <= 30; k++)
                    {
                        double t = k / 30.0;
                        double a = t * Math.PI * 4 + turn;
                        var pt = new CGPoint(at.x + G.cos(a) * w * 0.8 * t, at.y + G.sin(a) * w * 0.8 * t);
                        if (k == 0) spiral.move(pt);
                        else spiral.addLine(pt);
                    }
                    ctx.saveGState();
                    ctx.setLineWidth(lw * 0.55);
                    ctx.addPath(spiral);
                    ctx.strokePath();
                    ctx.restoreGState();
                    break;
                }
                case CatExpression.spooked or CatExpression.hiss:
                {
                    // Wide round eyes with big pupils (0.52 of the eye's radius) shifted by the
                    // look.
                    double w = ex * 1.35;
                    ctx.addPath(circle(at, w)); ctx.setFillColor(iris.cg); ctx.fillPath(CGPathFillRule.winding);
                    ctx.addPath(circle(at, w)); ctx.strokePath();
                    ctx.addPath(circle(at + look * (w * 0.32), w * 0.52)); ctx.setFillColor(pupil.cg); ctx.fillPath(CGPathFillRule.winding);
                    ctx.addPath(circle(new CGPoint(at.x - w * 0.3, at.y + w * 0.38), w * 0.2)); ctx.setFillColor(CGColor.gray(1, 1)); ctx.fillPath(CGPathFillRule.winding);
                    break;
                }
                case CatExpression.stare:
                {
                    double w = ex * 1.3;
                    ctx.addPath(circle(at, w)); ctx.setFillColor(iris.cg); ctx.fillPath(CGPathFillRule.winding);
                    ctx.addPath(circle(at, w)); ctx.strokePath();
                    // A staring eye has a small pupil (0.3 of the eye) that barely follows the
                    // look (0.12).
                    ctx.addPath(circle(at + look * (w * 0.12), w * 0.3)); ctx.setFillColor(pupil.cg); ctx.fillPath(CGPathFillRule.winding);
                    ctx.addPath(circle(new CGPoint(at.x - w * 0.32, at.y + w * 0.38), w * 0.2)); ctx.setFillColor(CGColor.gray(1, 1)); ctx.fillPath(CGPathFillRule.winding);
                    break;
                }
                case CatExpression.closed or CatExpression.blink or CatExpression.yawn:
                {
                    var lid = new CGMutablePath();
                    lid.move(new CGPoint(at.x - ex, at.y));
                    // The control point is below, so the closed lid bows downward.
                    lid.addQuadCurve(new CGPoint(at.x + ex, at.y), new CGPoint(at.x, at.y - ey * 0.9));
                    ctx.addPath(lid);
                    ctx.strokePath();
                    break;
                }
                case CatExpression.happy:
                {
                    var arc = new CGMutablePath();
                    arc.move(new CGPoint(at.x - ex, at.y - ey * 0.25));
                    // The control point is above, so the happy eye is an upturned arch.
                    arc.addQuadCurve(new CGPoint(at.x + ex, at.y - ey * 0.25), new CGPoint(at.x, at.y + ey));
                    ctx.addPath(arc);
                    ctx.strokePath();
                    break;
                }
                case CatExpression.surprised:
                {
                    double w = ex * 1.25;
                    ctx.addPath(circle(at, w)); ctx.setFillColor(iris.cg); ctx.fillPath(CGPathFillRule.winding);
                    ctx.addPath(circle(at, w)); ctx.strokePath();
                    ctx.addPath(circle(at + look * (w * 0.3), w * 0.36)); ctx.setFillColor(pupil.cg); ctx.fillPath(CGPathFillRule.winding);
                    ctx.addPath(circle(new CGPoint(at.x - w * 0.3, at.y + w * 0.35), w * 0.22)); ctx.setFillColor(CGColor.gray(1, 1)); ctx.fillPath(CGPathFillRule.winding);
                    break;
                }
                case CatExpression.annoyed or CatExpression.drowsy:   // half-closed lid
                {
                    var lid = new CGMutablePath();
                    // The half-closed eye is a flat lid line just above centre with a curved lower
                    // half, filled in iris colour.
                    double top = at.y + ey * 0.1;
                    lid.move(new CGPoint(at.x - ex, top));
                    lid.addLine(new CGPoint(at.x + ex, top));
                    lid.addQuadCurve(new CGPoint(at.x, at.y - ey), new CGPoint(at.x + ex, at.y - ey));
                    lid.addQuadCurve(new CGPoint(at.x - ex, top), new CGPoint(at.x - ex, at.y - ey));
                    lid.closeSubpath();
                    ctx.addPath(lid); ctx.setFillColor(iris.cg); ctx.fillPath(CGPathFillRule.winding);
                    ctx.saveGState();
                    ctx.addPath(lid); ctx.clip(CGPathFillRule.winding);
                    // The pupil follows only the horizontal look and is clipped to the visible
                    // lower half.
                    ctx.addPath(new Ellipse(at + new CGVector(look.dx * ex * 0.35, 0), ex * 0.32, ey * 0.8, 0).path(false, 0, false));
                    ctx.setFillColor(pupil.cg);
                    ctx.fillPath(CGPathFillRule.winding);
                    ctx.restoreGState();
                    ctx.addPath(lid);
                    ctx.strokePath();
                    break;
                }
                default:
                {
                    var eye = new Ellipse(at, ex, ey, 0).path(false, 0, false);
                    ctx.addPath(eye); ctx.setFillColor(iris.cg); ctx.fillPath(CGPathFillRule.winding);
                    ctx.addPath(eye); ctx.strokePath();
                    // Pupils shift 38% of the eye's width horizontally and 25% of its height
                    // vertically with look.
                    var pc = new CGPoint(at.x + look.dx * ex * 0.38, at.y + look.dy * ey * 0.25);
                    ctx.addPath(dog ? circle(pc, ex * 0.62) : new Ellipse(pc, ex * 0.34, ey * 0.8, 0).path(false, 0, false));   // round pupils for dogs, slits for cats
                    ctx.setFillColor(pupil.cg);
                    ctx.fillPath(CGPathFillRule.winding);
                    // The highlight drifts a fifth as far as the look.
                    ctx.addPath(circle(new CGPoint(at.x - ex * 0.3 + look.dx * ex * 0.2, at.y + ey * 0.42), ex * 0.3));
                    ctx.setFillColor(CGColor.gray(1, 1));
                    ctx.fillPath(CGPathFillRule.winding);
                    break;
                }
            }
            ctx.restoreGState();
        }

        if (dog && sh.face.brows)
        {
            double raise = 0, frown = 0;
            switch (st.expression)
            {
                // Alarm expressions raise the brows by 0.35 of the eye height; angry ones drop the
                // inner end by 0.4.
                case CatExpression.surprised or CatExpression.stare or CatExpression.spooked: raise = 0.35; break;
                case CatExpression.annoyed or CatExpression.strain or CatExpression.hiss: frown = 0.4; break;
            }
            ctx.setStrokeColor(pal.outline.cgAlpha(0.6));
            ctx.setLineWidth(lw * 0.6);
            for (int i = 0; i < eyes.Count; i++)
            {
                var at = eyes[i].at;
                double side = i == 0 ? -1 : 1;
                double y = at.y + ey * (1.45 + raise);
                // The start point is each brow's inner end (toward the nose), which the frown
                // lowers.
                ctx.move(new CGPoint(at.x - side * ex * 0.75, y - ey * frown));
                ctx.addQuadCurve(new CGPoint(at.x + side * ex * 0.85, y + ey * 0.1), new CGPoint(at.x, y + ey * 0.35));
            }
            // Both brows build one path and are stroked together; the stroke colour is then reset
            // to the outline.
            ctx.strokePath();
            ctx.setStrokeColor(pal.outline.cg);
        }

        if (dog) drawDogMouth(ctx, L, st, sh, pal, lw);
        else drawCatMouth(ctx, L, st, sh, pal, lw);

        if (st.expression == CatExpression.happy || st.expression == CatExpression.stare)   // blush
        {
            // The blush is stronger for stare (0.6) than for happy (0.45).
            ctx.setFillColor(new RGB(0.98, 0.5, 0.55).cgAlpha(st.expression == CatExpression.stare ? 0.6 : 0.45));
            foreach (double side in new[] { -1.0, 1.0 })
            {
                // Cheek ovals sit 0.55·r out from the face centre and 0.32·r below the eyes.
                ctx.addPath(new Ellipse(new CGPoint(fc.x + side * r * 0.55, eyeY - r * 0.32), r * 0.15, r * 0.08, 0).path(false, 0, false));
                ctx.fillPath(CGPathFillRule.winding);
            }
        }
    }

    private static void drawDogMouth(CGContext ctx, CatLayout L, CatRenderState st, BreedShape sh, CatPalette pal, double lw)
    {
        double r = L.headR;
        var muz = dogMuzzle(L, sh);
        // The nose sits at the front top of the muzzle. With r = 11.5 and muzzle 1 that is 5.46
        // forward and 1.93 up from the muzzle centre.
        var nose = new CGPoint(muz.c.x + muz.rx * 0.66, muz.c.y + muz.ry * 0.42);
        // The nose is 0.17·r half-wide (10% wider on flat faces) and 0.12·r tall, scaled by
        // noseSize.
        double nw = r * 0.17 * (sh.flatFace ? 1.1 : 1) * sh.face.noseSize;
        double nh = r * 0.12 * sh.face.noseSize;
        double mouthY = muz.c.y - muz.ry * 0.28;
        // Meow, surprised and hiss use the open-mouth shape.
        bool open = st.expression == CatExpression.meow || st.expression == CatExpression.surprised || st.expression == CatExpression.hiss;
        ctx.setStrokeColor(pal.outline.cg);

        if (st.expression == CatExpression.yawn)
        {
            var at = new CGPoint(nose.x - muz.rx * 0.38, mouthY - r * 0.2);
            // Dog yawns are drawn without fangs.
            drawYawn(ctx, new Ellipse(at, r * 0.3, r * 0.27, 0), pal.outline, lw, false);
        }
        else if (open)
        {
            bool hiss = st.expression == CatExpression.hiss;
            // The hissing mouth is wider (0.24·r) than the meow or surprised one (0.17·r).
            var mouth = new Ellipse(new CGPoint(nose.x - muz.rx * 0.3, mouthY - r * 0.1), r * (hiss ? 0.24 : 0.17), r * (hiss ? 0.17 : 0.13), 0).path(false, 0, false);
            ctx.addPath(mouth); ctx.setFillColor(new RGB(0.6, 0.18, 0.22).cg); ctx.fillPath(CGPathFillRule.winding);
            ctx.setLineWidth(lw * 0.7);
            ctx.addPath(mouth); ctx.strokePath();
        }
        else
        {
            if (st.expression == CatExpression.happy)   // tongue out
            {
                // The tongue hangs below the mouth line, 0.24·r wide and reaching 0.42·r down.
                double tx = nose.x - muz.rx * 0.32;
                double ty = mouthY + r * 0.02;
                var tongue = new CGMutablePath();
                tongue.move(new CGPoint(tx - r * 0.12, ty));
                tongue.addLine(new CGPoint(tx - r * 0.12, ty - r * 0.2));
                tongue.addQuadCurve(new CGPoint(tx + r * 0.12, ty - r * 0.2), new CGPoint(tx, ty - r * 0.42));
                tongue.addLine(new CGPoint(tx + r * 0.12, ty));
                tongue.closeSubpath();
                ctx.addPath(tongue); ctx.setFillColor(new RGB(0.96, 0.5, 0.56).cg); ctx.fillPath(CGPathFillRule.winding);
                ctx.setLineWidth(lw * 0.6);
                ctx.addPath(tongue); ctx.strokePath();
                // The crease runs down the tongue's middle in a darker pink.
                ctx.move(new CGPoint(tx, ty - r * 0.02));
                ctx.addLine(new CGPoint(tx, ty - r * 0.17));
                ctx.setStrokeColor(new RGB(0.75, 0.3, 0.36).cg);
                ctx.setLineWidth(lw * 0.4);
                ctx.strokePath();
                ctx.setStrokeColor(pal.outline.cg);
            }
            var m = new CGMutablePath();
            // The line from the nose down to the mouth, then one curve for the jaw.
            m.move(new CGPoint(nose.x, nose.y - nh * 0.8));
            m.addLine(new CGPoint(nose.x, mouthY));
            m.move(new CGPoint(nose.x + muz.rx * 0.16, mouthY + r * 0.03));
            m.addQuadCurve(new CGPoint(muz.c.x - muz.rx * 0.38, mouthY + r * 0.04), new CGPoint(nose.x - muz.rx * 0.2, mouthY - r * 0.17));
            ctx.setLineWidth(lw * 0.75);
            ctx.addPath(m);
            ctx.strokePath();
            if (sh.face.underbite)   // two lower teeth poking up
            {
                // Two small upward triangles 0.16·r apart, just behind the nose.
                double x0 = nose.x - muz.rx * 0.22;
                foreach (double off in new[] { -r * 0.08, r * 0.08 })
                {
                    var tooth = new CGMutablePath();
                    tooth.move(new CGPoint(x0 + off - r * 0.045, mouthY - r * 0.02));
                    tooth.addLine(new CGPoint(x0 + off, mouthY + r * 0.09));
                    tooth.addLine(new CGPoint(x0 + off + r * 0.045, mouthY - r * 0.02));
                    tooth.closeSubpath();
                    ctx.addPath(tooth); ctx.setFillColor(CGColor.gray(1, 1)); ctx.fillPath(CGPathFillRule.winding);
                    ctx.setLineWidth(lw * 0.4);
                    ctx.addPath(tooth); ctx.strokePath();
                }
            }
        }

        if (sh.flatFace)   // wrinkles over the nose
        {
            var fc = L.faceCenter;
            ctx.setStrokeColor(pal.outline.cgAlpha(0.4));
            ctx.setLineWidth(lw * 0.55);
            for (int i = 0; i < 2; i++)
            {
                // Two wrinkles 0.14·r apart, 0.52·r and 0.66·r above the face centre.
                double y = fc.y + r * (0.52 + i * 0.14);
                ctx.move(new CGPoint(fc.x - r * 0.2, y));
                ctx.addQuadCurve(new CGPoint(fc.x + r * 0.24, y), new CGPoint(fc.x + r * 0.02, y + r * 0.09));
            }
            ctx.strokePath();
            ctx.setStrokeColor(pal.outline.cg);
        }

        // The nose is drawn last so it covers the top of the nose-to-mouth line.
        var n = new CGMutablePath();
        n.move(new CGPoint(nose.x - nw, nose.y + nh * 0.45));
        // The upper curve bulges to 1.1·nh above the nose point and the lower one dips to −1.6·nh.
        n.addQuadCurve(new CGPoint(nose.x + nw, nose.y + nh * 0.45), new CGPoint(nose.x, nose.y + nh * 1.1));
        n.addQuadCurve(new CGPoint(nose.x - nw, nose.y + nh * 0.45), new CGPoint(nose.x, nose.y - nh * 1.6));
        n.closeSubpath();
        ctx.addPath(n); ctx.setFillColor(pal.nose.cg); ctx.fillPath(CGPathFillRule.winding);
        ctx.setLineWidth(lw * 0.5);
        ctx.addPath(n); ctx.strokePath();
        ctx.setFillColor(CGColor.gray(1, 0.6));
        ctx.fillEllipse(new CGRect(nose.x - nw * 0.5, nose.y + nh * 0.05, nw * 0.45, nh * 0.4));
    }

    private static void drawYawn(CGContext ctx, Ellipse m, RGB outline, double lw, bool fangs = false)
    {
        var mouth = m.path(false, 0, false);
        // The dark throat fill is drawn first; the tongue and fangs are clipped inside it.
        ctx.addPath(mouth); ctx.setFillColor(new RGB(0.5, 0.14, 0.2).cg); ctx.fillPath(CGPathFillRule.winding);
        ctx.saveGState();
        ctx.addPath(mouth); ctx.clip(CGPathFillRule.winding);
        // The tongue is an oval centred low in the mouth, so only its upper part shows through the
        // clip.
        ctx.addPath(new Ellipse(new CGPoint(m.c.x, m.c.y - m.ry * 0.78), m.rx * 0.8, m.ry * 0.55, 0).path(false, 0, false));   // tongue
        ctx.setFillColor(new RGB(0.95, 0.5, 0.56).cg);
        ctx.fillPath(CGPathFillRule.winding);
        if (fangs)
        {
            ctx.setFillColor(CGColor.gray(1, 1));
            foreach (double side in new[] { -1.0, 1.0 })
            {
                // Fangs hang from the top of the mouth at ±55% of its width, pointing down.
                double x = m.c.x + side * m.rx * 0.55;
                double y = m.c.y + m.ry * 0.98;
                var fang = new CGMutablePath();
                fang.move(new CGPoint(x - m.rx * 0.16, y));
                fang.addLine(new CGPoint(x, y - m.ry * 0.32));
                fang.addLine(new CGPoint(x + m.rx * 0.16, y));
                fang.closeSubpath();
                ctx.addPath(fang);
                ctx.fillPath(CGPathFillRule.winding);
            }
        }
        // The outline is stroked after the clip is popped, so it is not cut in half.
        ctx.restoreGState();
        ctx.setStrokeColor(outline.cg);
        ctx.setLineWidth(lw * 0.7);
        ctx.addPath(mouth);
        ctx.strokePath();
    }

    private static void drawCatMouth(CGContext ctx, CatLayout L, CatRenderState st, BreedShape sh, CatPalette pal, double lw)
    {
        double r = L.headR;
        var fc = L.faceCenter;
        // The nose sits 0.18·r below the face centre, or 0.1·r on flat faces.
        double noseY = fc.y - r * (sh.flatFace ? 0.1 : 0.18);
        double ns = r * 0.12 * sh.face.noseSize;
        var nose = new CGMutablePath();
        nose.move(new CGPoint(fc.x - ns, noseY + ns * 0.5));
        nose.addLine(new CGPoint(fc.x + ns, noseY + ns * 0.5));
        // The nose is a downward triangle whose lower point is mouthY.
        nose.addLine(new CGPoint(fc.x, noseY - ns * 0.6));
        nose.closeSubpath();
        ctx.addPath(nose);
        // A breed-specific nose colour overrides the palette's when set.
        ctx.setFillColor((sh.face.noseColor ?? pal.nose).cg);
        ctx.fillPath(CGPathFillRule.winding);
        ctx.setLineWidth(lw * 0.6);
        ctx.addPath(nose);
        ctx.strokePath();

        double mouthY = noseY - ns * 0.6;
        if (st.expression == CatExpression.yawn)
        {
            // Cat yawns are a tall open oval with fangs.
            drawYawn(ctx, new Ellipse(new CGPoint(fc.x, mouthY - r * 0.3), r * 0.21, r * 0.3, 0), pal.outline, lw, true);
        }
        else if (st.expression == CatExpression.meow || st.expression == CatExpression.surprised || st.expression == CatExpression.hiss)
        {
            bool hiss = st.expression == CatExpression.hiss;
            // The hissing mouth is wider and flatter (0.2·r × 0.15·r) than the round meow or
            // surprised one (0.12·r × 0.13·r).
            var mouth = new Ellipse(new CGPoint(fc.x, mouthY - r * (hiss ? 0.17 : 0.15)), r * (hiss ? 0.2 : 0.12), r * (hiss ? 0.15 : 0.13), 0).path(false, 0, false);
            ctx.addPath(mouth); ctx.setFillColor(new RGB(0.72, 0.28, 0.33).cg); ctx.fillPath(CGPathFillRule.winding);
            ctx.setLineWidth(lw * 0.7);
            ctx.addPath(mouth); ctx.strokePath();
        }
        else   // the little "w" mouth
        {
            var m = new CGMutablePath();
            // The "w" mouth is a short line down from the nose, then two curves meeting under it.
            m.move(new CGPoint(fc.x, mouthY));
            m.addLine(new CGPoint(fc.x, mouthY - r * 0.07));
            m.move(new CGPoint(fc.x - r * 0.17, mouthY - r * 0.04));
            m.addQuadCurve(new CGPoint(fc.x, mouthY - r * 0.07), new CGPoint(fc.x - r * 0.08, mouthY - r * 0.16));
            m.addQuadCurve(new CGPoint(fc.x + r * 0.17, mouthY - r * 0.04), new CGPoint(fc.x + r * 0.08, mouthY - r * 0.16));
            ctx.setLineWidth(lw * 0.75);
            ctx.addPath(m);
            ctx.strokePath();
        }

        if (!sh.hairless)   // whiskers
        {
            ctx.setStrokeColor(pal.outline.cgAlpha(0.55));
            ctx.setLineWidth(lw * 0.5);
            foreach (double side in new[] { -1.0, 1.0 })
            {
                for (int i = 0; i < 2; i++)
                {
                    // Two whiskers per side from 0.32·r to 1.28·r out: the upper rises 0.11·r, and
                    // the lower ends level with its start.
                    ctx.move(new CGPoint(fc.x + side * r * 0.32, noseY - r * 0.05 - i * r * 0.09));
                    ctx.addLine(new CGPoint(fc.x + side * r * 1.28, noseY + r * 0.06 - i * r * 0.2));
                }
            }
            ctx.strokePath();
            // Returns here so whiskered cats skip the hairless wrinkles.
            return;
        }

        // hairless: forehead wrinkles instead of whiskers
        ctx.setStrokeColor(pal.outline.cgAlpha(0.35));
        ctx.setLineWidth(lw * 0.6);
        for (int i = 0; i < 2; i++)
        {
            // Two forehead wrinkles 0.15·r apart, 0.55·r and 0.7·r above the face centre.
            double y = fc.y + r * (0.55 + i * 0.15);
            ctx.move(new CGPoint(fc.x - r * 0.22, y));
            ctx.addQuadCurve(new CGPoint(fc.x + r * 0.22, y), new CGPoint(fc.x, y + r * 0.08));
        }
        ctx.strokePath();
    }
}
