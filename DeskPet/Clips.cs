/*
 * Draws short scripted animation clips, each a pure function of elapsed seconds, so any frame can
 * be drawn on its own by calling draw with a clip kind and a time. draw sends each kind to its own
 * scene method, and duration gives the length that callers and several scenes use to split time
 * into phases. Every scene repaints the backdrop first, then places pets, toys, a cursor and a
 * caption on top through shared helpers. Pets, marks and toys go through the renderer inside a
 * flipped, scaled transform, so each scene computes positions in screen space, where y grows
 * downward, from a floor line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace DeskPet;

/// <summary>
/// Short scripted demo clips, drawn with the real <see cref="CatRenderer"/>.
/// </summary>
/// <remarks>
/// Deterministic: every frame depends only on the clip and its time. The clips use the
/// flipped drawing context with floor positions so the motion reads clearly at a glance.
/// </remarks>
public static class Clips
{
    /// <summary>
    /// Lengths in seconds. Kinds not listed fall back to 5 s. species and faces split their time
    /// from these values, so changing one also changes their pacing.
    /// </summary>
    public static double duration(ClipKind k) => k switch
    {
        ClipKind.species => 5.0,
        ClipKind.breeds => 6.0,
        ClipKind.faces => 6.0,
        ClipKind.scenes => 7.5,
        ClipKind.toys => 5.0,
        ClipKind.speed => 6.0,
        ClipKind.fetch => 8.5,
        ClipKind.teaser => 7.0,
        ClipKind.solo => 5.5,
        ClipKind.stretch => 5.5,
        _ => 5.0
    };

    /// <summary>
    /// A kind with no case draws nothing and leaves the context untouched. breeds, faces and scenes
    /// ignore the profile and pick their own breeds.
    /// </summary>
    public static void draw(ClipKind kind, CGContext ctx, CGSize size, double t, PetProfile profile)
    {
        switch (kind)
        {
            case ClipKind.species: species(ctx, size, t, profile); break;
            case ClipKind.breeds: breeds(ctx, size, t); break;
            case ClipKind.faces: faces(ctx, size, t); break;
            case ClipKind.scenes: scenes(ctx, size, t); break;
            case ClipKind.toys: toys(ctx, size, t, profile); break;
            case ClipKind.speed: speed(ctx, size, t, profile); break;
            case ClipKind.fetch: fetch(ctx, size, t, profile); break;
            case ClipKind.teaser: teaser(ctx, size, t, profile); break;
            case ClipKind.solo: solo(ctx, size, t, profile); break;
            case ClipKind.stretch: stretch(ctx, size, t, profile); break;
        }
    }

    // — Backdrop —

    public static double ground(CGSize size) => size.height * 0.74;

    /// <summary>Diagonal lavender gradient plus a stylised window panel.</summary>
    public static void backdrop(CGContext gc, CGSize size, CGRect? window = null)
    {
        // Paints the whole canvas with the gradient, running from the top-left corner to the
        // bottom-right corner.
        CGRect r = new(CGPoint.zero, size);
        fillLinearGradient(
            gc, r,
            new[] { new CGColor(0.78, 0.86, 0.98), new CGColor(0.94, 0.88, 0.98) },
            CGPoint.zero, new CGPoint(size.width, size.height));
        // By default the window's top edge sits on the ground line, so pets standing at
        // ground(size) appear to stand on its top border. The panel is 26 px in from each side and
        // runs past the bottom of the canvas.
        CGRect win = window ?? new CGRect(26, ground(size), size.width - 52, size.height);
        CGMutablePath path = CGMutablePath.roundedRect(win, 10, 10);
        fill(gc, path, white);
        // A rounded grey strip 18 px tall forms the title bar. The square-cornered rectangle on
        // the next line covers its lower 9 px, so only the top corners stay rounded.
        fill(gc, CGMutablePath.roundedRect(new CGRect(win.minX, win.minY, win.width, 18), 10, 10), CGColor.gray(0.93));
        fill(gc, CGMutablePath.rect(new CGRect(win.minX, win.minY + 9, win.width, 9)), CGColor.gray(0.93));
        stroke(gc, path, CGColor.gray(0, 0.14), 1);
        // Three 8 px dots, 13 px apart, begin 9 px in from the window's left edge and 5 px below
        // its top.
        CGColor[] dots = { new CGColor(1.0, 0.37, 0.34), new CGColor(1.0, 0.74, 0.18), new CGColor(0.16, 0.79, 0.25) };
        for (int i = 0; i < dots.Length; i++)
        {
            fill(gc, CGMutablePath.ellipse(new CGRect(win.minX + 9 + i * 13, win.minY + 5, 8, 8)), dots[i]);
        }
    }

    /// <summary>
    /// The caption is always pinned to the top-left corner, and the layout wraps at the full canvas
    /// width.
    /// </summary>
    public static void caption(CGContext gc, string text, CGSize size)
    {
        TextLayout l = TextLayout.make(text, 12, TextWeight.semibold, size.width);
        CGSize textSize = new(l.width, l.height);
        // The pill is 16 px wider and 8 px taller than the text. Its corner radius is half its
        // height, which makes the ends fully round.
        CGRect pill = new(12, 10, textSize.width + 16, textSize.height + 8);
        fill(gc, CGMutablePath.roundedRect(pill, pill.height / 2, pill.height / 2), CGColor.gray(1, 0.8));
        drawText(gc, l, new CGPoint(pill.midX, pill.midY), CGColor.gray(0.2), 1);
    }

    // — Pet rendering helpers —

    /// <summary>Pixels per shape unit for a pet drawn at scale k.</summary>
    public static double unit(PetProfile p, double k) => k * p.breed.shape.scale;

    /// <summary>
    /// Draw a pet with its feet at <paramref name="feet"/> (floor = y of the surface the
    /// legs stand on; jumps pass a higher point). <paramref name="squash"/>
    /// widens and flattens the body (y stays the feet line).
    /// </summary>
    public static void pet(CGContext gc, PetProfile p, CatRenderState st, CGPoint feet, double k, double alpha = 1, double squash = 1)
    {
        // The working copy is drawn at size 1, so k alone sets the on-screen scale, whatever size
        // the caller's profile has.
        PetProfile unit = p;
        unit.size = 1;
        gc.saveGState();
        gc.setAlpha(alpha);
        gc.translateBy(feet.x, feet.y);
        // Y is flipped because the renderer draws y-up; squash widens x by the same amount it
        // flattens y (squash 1.1 gives 1.1 × 0.9), keeping the feet on the line.
        gc.scaleBy(k * squash, -k * (2 - squash));
        CatRenderer.draw(gc, unit, st);
        gc.restoreGState();
    }

    /// <summary>Float a gag mark near a pet’s head.</summary>
    public static void mark(CGContext gc, GagMark m, PetProfile p, CatRenderState st, CGPoint feet, double k, double t)
    {
        // f turns renderer shape units into pixels. The head centre comes from the renderer's y-up
        // layout, so its y is subtracted here to move up on screen.
        double f = unit(p, k);
        CGPoint head = CatRenderer.layout(st, p.breed.shape).head.c;
        // s mirrors every horizontal offset when the pet faces left, so the mark stays on the
        // correct side of the head.
        double s = st.facingRight ? 1 : -1;
        CGPoint @base = new(feet.x + s * head.x * f, feet.y - head.y * f);
        // alarm floats just above the head, stars directly over it, and any other mark sits behind
        // and slightly above it, 14 units back. All offsets are in units of f.
        CGPoint at = m switch
        {
            GagMark.alarm => new CGPoint(@base.x + s * 2 * f, @base.y - 18 * f),
            GagMark.stars => new CGPoint(@base.x, @base.y - 16 * f),
            _ => new CGPoint(@base.x - s * 14 * f, @base.y - 6 * f)
        };
        gc.saveGState();
        gc.translateBy(at.x, at.y);
        gc.scaleBy(1, -1); // drawMark is written for a y-up context
        CatRenderer.drawMark(gc, m, CGPoint.zero, f, t);
        gc.restoreGState();
    }

    /// <summary>Draw a toy on the floor; <paramref name="bottom"/> is its sitting point.</summary>
    public static void toy(CGContext gc, ToyKind kind, CGPoint bottom, double k, double angle, double alpha = 1, double trail = -1)
    {
        // The toy's sitting point becomes the origin, so drawToy's y-up coordinates rise from the
        // floor. alpha and trail are handed through unchanged.
        gc.saveGState();
        gc.translateBy(bottom.x, bottom.y);
        gc.scaleBy(k, -k); // drawToy is written for a y-up context
        CatRenderer.drawToy(gc, kind, angle, alpha, trail);
        gc.restoreGState();
    }

    /// <summary>
    /// Draws the same window panel as backdrop, but at any rectangle. scene uses it to put several
    /// shelves on one canvas.
    /// </summary>
    public static void drawWindow(CGContext gc, CGRect w)
    {
        CGMutablePath path = CGMutablePath.roundedRect(w, 10, 10);
        fill(gc, path, white);
        fill(gc, CGMutablePath.roundedRect(new CGRect(w.minX, w.minY, w.width, 18), 10, 10), CGColor.gray(0.93));
        fill(gc, CGMutablePath.rect(new CGRect(w.minX, w.minY + 9, w.width, 9)), CGColor.gray(0.93));
        stroke(gc, path, CGColor.gray(0, 0.14), 1);
        CGColor[] dots = { new CGColor(1.0, 0.37, 0.34), new CGColor(1.0, 0.74, 0.18), new CGColor(0.16, 0.79, 0.25) };
        for (int i = 0; i < dots.Length; i++)
        {
            fill(gc, CGMutablePath.ellipse(new CGRect(w.minX + 9 + i * 13, w.minY + 5, 8, 8)), dots[i]);
        }
    }

    /// <summary>Backdrop with several stylised windows (no ground line).</summary>
    public static void scene(CGContext gc, CGSize size, List<CGRect> windows)
    {
        // The rectangle given to backdrop lies wholly outside the canvas, so only the gradient
        // shows. The real windows are then drawn in list order, and later ones paint over earlier
        // ones.
        backdrop(gc, size, new CGRect(-100, size.height + 100, 10, 10));
        foreach (CGRect w in windows)
        {
            drawWindow(gc, w);
        }
    }

    /// <summary>
    /// at is the arrow's tip. The seven points trace a pointer shape that extends down and to the
    /// right of it, about 12.5 px wide and 20 px tall.
    /// </summary>
    public static void cursor(CGContext gc, CGPoint at, bool pressed)
    {
        CGMutablePath path = new();
        CGPoint[] pts =
        {
            new(0, 0), new(0, 17), new(4.5, 13), new(7.5, 20), new(10, 19), new(7, 12.5), new(12.5, 12.5)
        };
        path.addLines(pts.Select(q => new CGPoint(at.x + q.x, at.y + q.y)).ToList());
        path.closeSubpath();
        // While pressed, a half-transparent accent ring of radius 14, centred on the tip, is
        // stroked first, so the arrow is painted on top of it.
        if (pressed)
        {
            CGColor c = accentColor;
            c.a = 0.55;
            stroke(gc, CGMutablePath.ellipse(new CGRect(at.x - 14, at.y - 14, 28, 28)), c, 2);
        }
        fill(gc, path, white);
        stroke(gc, path, black, 1.2);
    }

    // — Geometry helpers —

    /// <summary>Where a ball sits in a dog’s mouth.</summary>
    public static CGPoint mouth(PetProfile p, CatRenderState st, CGPoint feet, double k)
    {
        // Reads the muzzle ellipse from the same layout the renderer uses. The ball therefore
        // follows pose and breed shape, not a fixed offset.
        BreedShape sh = p.breed.shape;
        Ellipse muzzle = CatRenderer.dogMuzzle(CatRenderer.layout(st, sh), sh);
        double f = unit(p, k);
        double s = st.facingRight ? 1 : -1;
        // The point lies 35% of the muzzle's half-width ahead of its centre and near its lower
        // edge, then 6.5 units lower still. As in mark, s mirrors x when the pet faces left.
        return new CGPoint(
            feet.x + s * (muzzle.c.x + muzzle.rx * 0.35) * f,
            feet.y - (muzzle.c.y - muzzle.ry * 0.95) * f + 6.5 * f);
    }

    /// <summary>A point a <paramref name="u"/> fraction of the way along a small arc (jumps).</summary>
    public static CGPoint arc(CGPoint a, CGPoint b, double u, double height)
    {
        // u is limited to 0…1 before use. The lift 4·height·p·(1−p) is 0 at both ends and equals
        // height at p = 0.5. Example: height 26 at u = 0.5 puts the point 26 px above the midpoint
        // of the straight line, because screen y grows downward.
        double p = G.min(1d, G.max(0d, u));
        return new CGPoint(
            a.x + (b.x - a.x) * p,
            a.y + (b.y - a.y) * p - height * 4 * p * (1 - p));
    }

    /// <summary>The other species, keeping size and coat.</summary>
    public static PetProfile other(PetProfile p)
    {
        p.switchSpecies(p.species == Species.cat ? Species.dog : Species.cat);
        return p;
    }

    /// <summary>A breed with its default coat, sized for a clip.</summary>
    public static PetProfile breed(Breed b) => new()
    {
        breed = b,
        coat = b.defaultCoat
    };

    /// <summary>
    /// Smoothstep curve: 0 and 1 at the ends, with zero slope at both. Example: x = 0.25 gives
    /// 0.0625 × 2.5 = 0.15625, and x = 0.5 gives 0.5. Inputs outside 0…1 are first held at the
    /// nearest end.
    /// </summary>
    public static double ease(double x)
    {
        double c = G.min(1d, G.max(0d, x));
        return c * c * (3 - 2 * c);
    }

    // — 1: Species —

    public static void species(CGContext gc, CGSize size, double t, PetProfile profile)
    {
        backdrop(gc, size);
        // Whichever species the user has, one profile is theirs and the other is derived from it,
        // so both halves show the user's coat and size.
        PetProfile cat = profile.species == Species.cat ? profile : other(profile);
        PetProfile dog = profile.species == Species.dog ? profile : other(profile);
        // The cat fills the first half of the clip and the dog the second. lt restarts from 0 at
        // the 2.5 s switch, so both halves replay the same entrance.
        double gap = duration(ClipKind.species) / 2;
        bool isDog = t >= gap;
        double lt = isDog ? t - gap : t;
        PetProfile p = isDog ? dog : cat;
        // grow reaches 1 after 0.35 s. The squash term has a sine factor times (1 − grow), so it
        // starts and ends at exactly 1 and bulges briefly in between; the pet pops in, then
        // settles.
        double grow = G.min(1, lt / 0.35);
        double squash = 1 + 0.18 * G.sin(grow * Math.PI) * (1 - grow);
        // Breeds whose shape scale exceeds 1 are drawn smaller by that factor, so large breeds
        // don't overflow the frame. Scales of 1 or less leave k at 1.45.
        double k = 1.45 / G.max(1, p.breed.shape.scale);
        // From 0.7 s to 1.9 s into each half the pet looks happy. Otherwise it blinks during the
        // first 0.1 s of every 1.6 s cycle.
        CatRenderState st = new()
        {
            pose = CatPose.sit,
            time = t,
            look = new CGVector(0.3, 0.1),
            expression = lt is > 0.7 and < 1.9 ? CatExpression.happy :
                (lt % 1.6 < 0.1 ? CatExpression.blink : CatExpression.normal)
        };
        CGPoint home = new(size.width / 2, ground(size));
        // Opacity ramps from 0 to 1 over the first 0.15 s of each half, while the squash settles.
        pet(gc, p, st, home, k, G.min(1, lt / 0.15), squash);

        // A soft burst around the pet as it appears.
        if (lt < 0.6)
        {
            double a = 1 - lt / 0.6;
            for (int i = 0; i < 8; i++)
            {
                // Eight dots at 45° steps move outward on a ring, from radius 30 to 66 over 0.6 s.
                // The ring is flattened to 60% height, centred 40 px above the feet, and fades as
                // it grows.
                double ang = i / 8d * 2 * Math.PI;
                double rr = 30 + 60 * lt;
                CGPoint at = new(home.x + G.cos(ang) * rr, home.y - 40 + G.sin(ang) * rr * 0.6);
                fill(gc, CGMutablePath.ellipse(new CGRect(at.x - 3, at.y - 3, 6, 6)), new CGColor(1.0, 0.8, 0.25, a));
            }
        }

        // Header pill + sliding thumb with both emoji labels readable.
        CGRect pill = new(size.width / 2 - 85, 12, 170, 30);
        fill(gc, CGMutablePath.roundedRect(pill, 15, 15), CGColor.gray(1, 0.85));
        const double seg = 82;
        // The thumb is 82 px wide. Its two resting places are minX + 3 and minX + 85, and their
        // centres, minX + 44 and minX + 126, match the label centres below, so the active label
        // always sits on the thumb.
        double slide = ease(lt / 0.3);
        double x = isDog ? pill.minX + 3 + slide * seg : pill.minX + 85 - slide * seg;
        // In the cat half, x would begin on the dog side and slide across during lt < 0.3. Pinning
        // the thumb to the cat side for those first 0.3 s stops it from jumping at the start of
        // the clip.
        CGRect thumb = new(t < 0.3 ? pill.minX + 3 : x, pill.minY + 3, seg, 24);
        fill(gc, CGMutablePath.roundedRect(thumb, 12, 12), accentColor);
        // The active label turns white to contrast with the accent thumb, and the inactive one
        // stays dark grey on the pill.
        drawText(gc, TextLayout.make("🐱 Cat", 13, TextWeight.semibold, double.MaxValue), new CGPoint(pill.minX + 44, pill.midY), isDog ? CGColor.gray(0.3) : white);
        drawText(gc, TextLayout.make("🐶 Dog", 13, TextWeight.semibold, double.MaxValue), new CGPoint(pill.maxX - 44, pill.midY), isDog ? white : CGColor.gray(0.3));
    }

    // — 2: Breeds —

    public static void breeds(CGContext gc, CGSize size, double t)
    {
        backdrop(gc, size);
        // Sixteen breeds, used in turn for the walking parade.
        Breed[] cast = { Breed.maineCoon, Breed.husky, Breed.abyssinian, Breed.pug, Breed.siamese, Breed.labrador, Breed.persian, Breed.beagle, Breed.bengal, Breed.golden, Breed.british, Breed.corgi, Breed.ragdoll, Breed.germanShepherd, Breed.siberian, Breed.dachshund };
        const double spacing = 108, speed = 52;
        // Each slot moves right at 52 px/s and wraps after loop = width + 108 px. The slot count
        // is loop / spacing rounded up, so the spacing stays even across the wrap. Example: a 400
        // px canvas gives loop 508 and 5 slots.
        double loop = size.width + spacing;
        double groundY = ground(size);
        int slots = (int)G.ceil(loop / spacing);
        for (int i = 0; i < slots; i++)
        {
            double travel = t * speed + i * spacing;
            int lap = (int)(travel / loop);
            // The 54 px shift lets a pet enter from just past the left edge instead of popping in
            // at x = 0.
            double x = travel % loop - spacing / 2;
            // Adding lap × slots changes the breed each time a slot wraps. Example: with 5 slots,
            // slot 0 shows cast[0], then cast[5], then cast[10].
            PetProfile p = breed(cast[(i * 3 + lap * slots) % cast.Length]);
            CatRenderState st = new()
            {
                pose = CatPose.walk,
                time = t + i,
                phase = t * 8.5 + i,
                look = new CGVector(0.4, 0)
            };
            // Same size rule as in species: only breeds whose shape scale exceeds 1 are shrunk.
            pet(gc, p, st, new CGPoint(x, groundY), 1 / G.max(1, p.breed.shape.scale));
        }
        caption(gc, "15 cats · 15 dogs", size);
    }

    // — 3: Faces —

    public static void faces(CGContext gc, CGSize size, double t)
    {
        // The backdrop window is placed off-canvas, so the portraits sit on a plain gradient.
        backdrop(gc, size, new CGRect(-100, size.height + 100, 10, 10));
        Breed[] cast = { Breed.siamese, Breed.persian, Breed.pug, Breed.british, Breed.poodle, Breed.golden };
        // Six breeds share the 6 s clip, one second each.
        double per = duration(ClipKind.faces) / cast.Length;
        void portrait(Breed b, double lt, double alpha)
        {
            PetProfile p = breed(b);
            CatRenderState st = new()
            {
                pose = CatPose.sit,
                time = t,
                look = new CGVector(0.2, 0.05),
                expression = lt > per * 0.55 && lt < per * 0.72 ? CatExpression.blink : CatExpression.normal
            };
            double k = 2.6 * (1 + 0.04 * lt / per); // slow zoom per chapter
            double f = unit(p, k);
            CGPoint head = CatRenderer.layout(st, p.breed.shape).head.c;
            // The feet are placed so that the head centre lands at the canvas centre. head is in
            // y-up units, so it is added to y to move the feet down.
            pet(gc, p, st, new CGPoint(size.width / 2 - head.x * f, size.height * 0.5 + head.y * f), k, alpha);
        }
        // The index is capped at the last breed, so a frame at exactly t = 6 shows that breed
        // instead of running past the array.
        int i = G.min(cast.Length - 1, (int)(t / per));
        double chapterTime = t - i * per;
        PetProfile cur = breed(cast[i]);

        // Quick cross-fade into the next chapter so the montage never goes blank.
        const double fade = 0.25;
        // Adding cast.Length before the modulo keeps prev non-negative when i is 0.
        int prev = (i + cast.Length - 1) % cast.Length;
        // In the first 0.25 s of each chapter except the very first, the previous breed stays at
        // full opacity underneath. Its local time per + chapterTime carries on its zoom, so the
        // swap has no visible jump.
        if (chapterTime < fade && t > fade)
        {
            portrait(cast[prev], per + chapterTime, 1);
        }
        double fadeIn = G.min(1, chapterTime / fade);
        portrait(cast[i], chapterTime, fadeIn);
        TextLayout name = TextLayout.make(cur.breed.title, 13, TextWeight.semibold, size.width);
        CGSize ns = new(name.width, name.height);
        CGRect plaque = new(size.width / 2 - ns.width / 2 - 10, size.height - ns.height - 18, ns.width + 20, ns.height + 8);
        fill(gc, CGMutablePath.roundedRect(plaque, plaque.height / 2, plaque.height / 2), CGColor.gray(1, 0.9 * fadeIn));
        drawText(gc, name, new CGPoint(plaque.midX, plaque.midY), CGColor.gray(0.15), fadeIn);
    }

    // — 4: Scenes —

    public static void scenes(CGContext gc, CGSize size, double t)
    {
        // Three chapters of 2.5 s each. The index stops at 2, so times past 7.5 s stay in the
        // ledge chapter.
        int chapter = G.min(2, (int)(t / 2.5));
        double lt = t - chapter * 2.5;
        // The first two chapters stand on the ground line; the last one on a window ledge.
        double floor = ground(size);
        switch (chapter)
        {
            case 0:
                {
                    backdrop(gc, size);
                    PetProfile shiba = breed(Breed.shiba);
                    // The shiba is drawn at 1.4, shrunk by its shape scale when that exceeds 1.
                    double k = 1.4 / G.max(1, shiba.breed.shape.scale);
                    CGPoint feet = new(size.width / 2, floor);
                    CatRenderState st = new() { time = t };
                    if (lt < 1.7)
                    {
                        st.pose = CatPose.chase;
                        st.phase = lt * 20;
                        st.expression = CatExpression.dizzy;
                        // The spin angle speeds up over time (9·lt + 2.5·lt²). Example: at lt = 1
                        // it is 11.5, and at lt = 1.6 it is 20.8.
                        st.spin = 9 * lt + 2.5 * lt * lt;
                        pet(gc, shiba, st, feet, k);
                    }
                    else
                    {
                        st.pose = CatPose.dizzy;
                        st.phase = 1;
                        st.expression = CatExpression.dizzy;
                        pet(gc, shiba, st, feet, k);
                        mark(gc, GagMark.stars, shiba, st, feet, k, t);
                    }
                    caption(gc, "Chases its tail", size);
                    return;
                }

            case 1:
                {
                    backdrop(gc, size);
                    PetProfile cat = breed(Breed.domestic);
                    const double k = 1.4;
                    CGPoint feet = new(size.width * 0.42, floor);
                    CatRenderState st = new() { time = t, look = new CGVector(0.75, 0.65) };
                    // The cat is startled for 0.8 s, with the alarm mark only in the first 0.4 s.
                    // It puffs up and trembles until 2.0 s, then sits happily, looking straight
                    // ahead.
                    if (lt < 0.8)
                    {
                        st.pose = CatPose.sit;
                        st.expression = CatExpression.surprised;
                        pet(gc, cat, st, feet, k);
                        if (lt < 0.4)
                        {
                            mark(gc, GagMark.alarm, cat, st, feet, k, t);
                        }
                    }
                    else if (lt < 2.0)
                    {
                        st.pose = CatPose.puff;
                        st.expression = CatExpression.spooked;
                        st.tremble = 1;
                        pet(gc, cat, st, feet, k);
                    }
                    else
                    {
                        st.pose = CatPose.sit;
                        st.expression = CatExpression.happy;
                        st.look = CGVector.zero;
                        pet(gc, cat, st, feet, k);
                    }
                    caption(gc, "Sees a ghost", size);
                    return;
                }

            default:
                {
                    // Here the floor is the top of a window whose right edge is at 60% of the
                    // width. The dog teeters at that edge, slides off it, then hangs from it.
                    floor = size.height * 0.42;
                    double insetRight = size.width * 0.6;
                    backdrop(gc, size, new CGRect(26, floor, insetRight - 26, size.height));
                    PetProfile dog = breed(Breed.husky);
                    double k = 1.25 / G.max(1, dog.breed.shape.scale);
                    double f = unit(dog, k);
                    CatRenderState st = new() { time = t };
                    if (lt < 1.1)
                    {
                        st.pose = CatPose.teeter;
                        st.phase = lt / 1.1;
                        st.expression = lt > 0.4 ? CatExpression.dizzy : CatExpression.normal;
                        st.look = new CGVector(0.4, -1);
                        // Feet 6 px inside the ledge's end. The alarm mark appears only in the
                        // last 0.35 s of the teeter.
                        CGPoint feet = new(insetRight - 6, floor);
                        pet(gc, dog, st, feet, k);
                        if (lt > 0.75)
                        {
                            mark(gc, GagMark.alarm, dog, st, feet, k, t);
                        }
                    }
                    else if (lt < 1.35)
                    {
                        // Legs lose the ground, body slides off the ledge.
                        double u = (lt - 1.1) / 0.25;
                        st.pose = CatPose.fall;
                        st.tilt = -0.4 - 0.7 * u;
                        st.expression = CatExpression.dizzy;
                        // Over 0.25 s the feet move 12 px past the teeter spot and drop
                        // quadratically, up to 40 px below the ledge at u = 1.
                        pet(gc, dog, st, new CGPoint(insetRight + 6, floor + 40 * u * u), k);
                    }
                    else
                    {
                        st.pose = CatPose.hang;
                        st.facingRight = false;
                        st.expression = CatExpression.surprised;
                        double sw = lt - 1.35;
                        // A damped swing: the tilt amplitude starts at 0.2 and shrinks with time
                        // since the grab.
                        st.tilt = G.sin(sw * 3.6) * 0.2 * G.exp(-sw * 1.1);
                        st.look = new CGVector(-0.5, 0.8);
                        CGPoint g = CatRenderer.hangGrip(dog.breed.shape);
                        CGPoint home = new(insetRight - 3, floor);
                        // The feet are moved so that the renderer's grip point lands on the ledge
                        // corner, 3 px in from the edge. The grip offset is scaled by f into
                        // pixels.
                        CGPoint p = new(home.x + g.x * f, home.y + g.y * f);
                        pet(gc, dog, st, p, k);
                        mark(gc, GagMark.sweat, dog, st, p, k, t);
                    }
                    caption(gc, "Almost falls off", size);
                    return;
                }
        }
    }

    // — 5: Toys —

    public static void toys(CGContext gc, CGSize size, double t, PetProfile profile)
    {
        backdrop(gc, size);
        double groundY = ground(size);
        // Without a user dog, a labrador stands in, because this clip is about a dog and a ball.
        PetProfile dog = profile.species == Species.dog ? profile : breed(Breed.labrador);
        ToyKind kind = ToyKind.tennis;
        double k = 1.3 / G.max(1, dog.breed.shape.scale);
        const double toyK = 1.3;
        double petX = size.width * 0.30;
        double restX = size.width * 0.58;
        CatRenderState st = new() { time = t, look = new CGVector(0.8, -0.3) };
        CGPoint feet = new(petX, groundY);
        CGPoint toyAt = new(restX, groundY);
        double roll = 0;

        // Phases: the ball rolls in over 1 s, the dog crouches until 1.7 s, leaps until 2.3 s,
        // then lands while the ball rolls on.
        if (t < 1.0)
        {
            double u = ease(t);
            // The ball eases in from 20 px past the right edge to restX, turning through −8 rad.
            // The last phase starts from that same −8, so the spin has no jump.
            toyAt.x = size.width + 20 - u * (size.width + 20 - restX);
            roll = -u * 8;
            st.pose = CatPose.sit;
        }
        else if (t < 1.7)
        {
            st.pose = CatPose.crouch;
            st.phase = (t - 1.0) / 0.7;
        }
        else if (t < 2.3)
        {
            // Airborne: up and toward the toy.
            double u = (t - 1.7) / 0.6;
            st.pose = CatPose.jump;
            st.tilt = 0.35 - 0.7 * u;
            // The dog travels to 22 px short of the ball. Its height 176·u·(1−u) peaks at 44 px
            // when u = 0.5.
            feet = new CGPoint(petX + (restX - 22 - petX) * u, groundY - 176 * u * (1 - u));
        }
        else
        {
            double d = t - 2.3;
            feet = new CGPoint(restX - 22, groundY);
            st.pose = d < 0.5 ? CatPose.sit : CatPose.sit;
            st.expression = CatExpression.happy;
            toyAt.x = restX + 150 * (1 - G.exp(-2.2 * d)); // rolling forward
            // The bounce height is 26·|sin(6.5·d)|, damped by the same decay that slows the roll.
            // The ball settles toward restX + 150 on the floor.
            toyAt.y = groundY - 26 * G.abs(G.sin(d * 6.5)) * G.exp(-2.2 * d);
            roll = -8 - 9 * (1 - G.exp(-2.2 * d));
        }
        pet(gc, dog, st, feet, k);
        toy(gc, kind, toyAt, toyK, roll);
        caption(gc, "Pounces on the ball", size);
    }

    // — 6: Speed —

    public static void speed(CGContext gc, CGSize size, double t, PetProfile profile)
    {
        backdrop(gc, size);
        double groundY = ground(size);
        // omega makes the sine and cosine terms complete one full turn over the 6 s clip.
        double omega = 2 * Math.PI / duration(ClipKind.speed);
        // progress follows 0.5 − 0.5·cos(ωt): 0 at the start and end, 1 at the 3 s midpoint. It
        // drives the energy slider.
        double progress = 0.5 - 0.5 * G.cos(omega * t);
        // distance is the running integral of progress: 0.5·t − 0.5·sin(ωt)/ω. The extra gait and
        // track motion therefore grow smoothly with energy, with no jumps.
        double distance = 0.5 * t - 0.5 * G.sin(omega * t) / omega;
        PetProfile p = profile;
        p.size = 1;
        double k = 1.35 / G.max(1, p.breed.shape.scale);
        // Ground covered is 220 px/s plus 220 × distance. One stride cycle per 87.5 shape-scale
        // units gives the gait phase, so legs and dashes stay matched as the pace changes.
        double phase = 2 * Math.PI * ((220 * t + 220 * distance) / (87.5 * p.breed.shape.scale));
        // The dashes scroll by the same ground covered, scaled with the pet's drawing scale, so
        // the track seems to move under the feet.
        double dashPhase = (220 * t + 220 * distance) * k / 1.25 * 0.35;
        strokeDashed(gc, new CGPoint(30, groundY - 1), new CGPoint(size.width - 30, groundY - 1),
            CGColor.gray(0.55), 2, new double[] { 14, 10 }, dashPhase);
        // The phase is wrapped at 200π, which keeps the number small while staying a whole number
        // of 2π cycles.
        CatRenderState st = new() { pose = CatPose.chase, time = t, phase = phase % (200 * Math.PI), look = new CGVector(0.5, 0) };
        pet(gc, p, st, new CGPoint(size.width / 2, groundY), k);

        // Energy slider: turtle -> lightning.
        CGRect track = new(size.width / 2 - 90, 30, 180, 5);
        fill(gc, CGMutablePath.roundedRect(track, 2.5, 2.5), CGColor.gray(1, 0.9));
        // The filled part and the knob both sit at progress × 180 px along the track.
        fill(gc, CGMutablePath.roundedRect(new CGRect(track.minX, track.minY, track.width * progress, track.height), 2.5, 2.5), accentColor);
        double knobX = track.minX + track.width * progress;
        fill(gc, CGMutablePath.ellipse(new CGRect(knobX - 8, track.midY - 8, 16, 16)), white);
        stroke(gc, CGMutablePath.ellipse(new CGRect(knobX - 8, track.midY - 8, 16, 16)), CGColor.gray(0, 0.2), 1);
        drawText(gc, TextLayout.make("🐢", 14, TextWeight.regular, double.MaxValue), new CGPoint(track.minX - 16, track.midY), black);
        drawText(gc, TextLayout.make("⚡", 14, TextWeight.regular, double.MaxValue), new CGPoint(track.maxX + 16, track.midY), black);
        drawText(gc, TextLayout.make("Energy", 11, TextWeight.semibold, double.MaxValue), new CGPoint(track.midX, track.minY - 11), CGColor.gray(0.25));
    }

    // — 7: Retrieve (cursor play) —

    public static void fetch(CGContext gc, CGSize size, double t, PetProfile profile)
    {
        double w = size.width, h = size.height;
        double floorY = h * 0.58;
        double floorY2 = h * 0.84;
        CGRect w1 = new(20, floorY, w * 0.55 - 20, h);
        CGRect w2 = new(w * 0.6, floorY2, w * 0.4 - 20, h);
        // w2 is listed first, so the upper shelf w1 is painted over the lower one wherever they
        // overlap.
        scene(gc, size, new List<CGRect> { w2, w1 });

        PetProfile dog = profile.species == Species.dog ? profile : breed(Breed.labrador);
        double k = 1.1 / G.max(1, dog.breed.shape.scale);
        double scale = unit(dog, k);
        // radius is the ball's size in pixels: 6.5 toy units at the dog's unit scale. Points
        // described as ball centres are turned into the toy's sitting point by adding radius.
        double radius = 6.5 * scale;

        double liftX = w * 0.18;
        double perchX = w * 0.42;
        const double pickup = 1.85;
        CatRenderState st = new() { time = t, look = new CGVector(0.7, 0.2) };
        CGPoint ballStart = new(liftX + 40, floorY);
        CGPoint windup = new(liftX - 10, floorY - 70);
        CGPoint swingMid = new(perchX, floorY - 88);

        // Screen units per second: gravity pulls down at 900 px/s², and the throw leaves at 260
        // px/s to the right and 160 px/s upward. Each step is 1/240 s.
        const double gravity = 900.0;
        const double launchSpeed = 260.0;
        const double launchUp = 160.0;
        const double groundFriction = 0.7;
        const double bounciness = 0.35;
        const double restSpeed = 140.0;
        const double step = 1.0 / 240.0;

        // Where the ball is at time tt after the release (projectile until it rests).
        CGPoint flight(double tt)
        {
            double bx = swingMid.x;
            double by = swingMid.y + radius;
            double sx = launchSpeed;
            double sy = -launchUp;
            double remaining = tt;
            // Fixed-step simulation from the release point, so the same tt always gives the same
            // position. At most tt × 240 steps run, which is 720 for the 3 s rest lookup.
            while (remaining > 0)
            {
                double previousY = by;
                sy += gravity * step;
                bx += sx * step;
                by += sy * step;

                foreach (CGRect loft in new[] { w1, w2 })
                {
                    // A shelf top counts only when the ball is inside its x range and crossed the
                    // top edge downward during this step. This lets the ball fly up past a shelf
                    // from below.
                    if (bx > loft.minX && bx < loft.maxX && previousY <= loft.minY && by >= loft.minY && sy > 0)
                    {
                        by = loft.minY;
                        // Example: landing at 400 px/s bounces back up at 140 px/s and keeps 70%
                        // of the horizontal speed. Landing at 140 px/s or less stops the ball.
                        if (sy > restSpeed)
                        {
                            sy = -sy * bounciness;
                            sx *= groundFriction;
                        }
                        else
                        {
                            sy = 0;
                            sx *= 0;
                        }
                    }
                }

                // Once the ball is at rest, the loop stops early, and later times return the same
                // point.
                if (sy == 0 && sx == 0)
                {
                    break;
                }
                remaining -= step;
            }
            return new CGPoint(bx, by);
        }
        // The ball's position 3 s after release, treated as where it rests. The dog runs to it and
        // picks it up there.
        CGPoint restAt = flight(3.0);

        CGPoint feet = new(liftX, floorY);
        st.pose = CatPose.sit;
        st.facingRight = true;
        bool inMouth = false;
        CGPoint? ball = ballStart;
        // The dog jumps between these two points in both directions, so the jump there and the
        // jump back share the same edges.
        double reachX = w1.maxX - 12;              // end of the upper shelf
        double dropX = w2.minX + 14;               // edge of the lower shelf

        // Dog timeline: watch, then crouch, until 1.85 s; chase along the upper shelf; jump down;
        // run to the ball; carry it back; crouch; jump up; carry it to perchX; sit from 6.1 s.
        if (t < pickup)
        {
            // Watch the cursor, then crouch, ready to go.
            if (t >= 0.6)
            {
                st.pose = CatPose.crouch;
                st.phase = 0.55;
                st.expression = CatExpression.happy;
            }
        }
        else if (t < 2.6)
        {
            // Run after the thrown ball to the end of the upper shelf.
            double u = (t - pickup) / 0.75;
            // Each run eases between fixed points, so the dog starts and stops gently and never
            // overshoots.
            feet.x = liftX + (reachX - liftX) * ease(u);
            st.pose = CatPose.chase;
            st.phase = t * 18;
        }
        else if (t < 3.15)
        {
            // Airborne arc onto the lower shelf.
            feet = arc(new CGPoint(reachX, floorY), new CGPoint(w2.minX + 18, floorY2), (t - 2.6) / 0.55, 26);
            st.pose = CatPose.jump;
            st.tilt = -0.3;
        }
        else if (t < 3.6)
        {
            // Run along the lower shelf to where the ball came to rest…
            feet = new CGPoint(w2.minX + 18 + (restAt.x - 16 - w2.minX - 18) * ease((t - 3.15) / 0.45), floorY2);
            st.pose = CatPose.chase;
            st.phase = t * 18;
        }
        else if (t < 4.2)
        {
            // …and trot back along it with the ball in the mouth.
            inMouth = true;
            // The dog picks up the ball 16 px short of restAt and carries it to dropX, the edge of
            // the lower shelf, facing left.
            feet = new CGPoint(restAt.x - 16 + (dropX - restAt.x + 16) * ease((t - 3.6) / 0.6), floorY2);
            st.pose = CatPose.chase;
            st.phase = t * 18;
            st.facingRight = false;
            st.expression = CatExpression.happy;
        }
        else if (t < 4.9)
        {
            // Crouch at the shelf’s edge before the jump.
            inMouth = true;
            feet = new CGPoint(dropX, floorY2);
            st.pose = CatPose.crouch;
            st.phase = (t - 4.2) / 0.7;
            st.facingRight = false;
        }
        else if (t < 5.45)
        {
            // Arcs up and over the gap onto the upper shelf.
            inMouth = true;
            // The jump back up is higher (40 px) than the 26 px jump down. It lands 20 px short of
            // reachX, which is where the next run starts.
            feet = arc(new CGPoint(dropX, floorY2), new CGPoint(reachX - 20, floorY), (t - 4.9) / 0.55, 40);
            st.pose = CatPose.jump;
            st.tilt = 0.35;
            st.facingRight = false;
        }
        else if (t < 6.1)
        {
            // Carries the ball back along the upper shelf.
            inMouth = true;
            feet = new CGPoint(reachX - 20 + (perchX - reachX + 20) * ease((t - 5.45) / 0.65), floorY);
            st.pose = CatPose.chase;
            st.phase = t * 18;
            st.facingRight = false;
            st.expression = CatExpression.happy;
        }
        else
        {
            // Sitting by the dropped ball.
            feet = new CGPoint(perchX, floorY);
            st.pose = CatPose.sit;
            st.facingRight = false;
            st.expression = CatExpression.happy;
            st.look = new CGVector(0.3, 0.4);
        }

        // The dog is drawn before the ball and cursor, so both stay visible in front of it.
        pet(gc, dog, st, feet, k);

        // The cursor performs the throw: grab, pull back, swing and release.
        CGPoint? hand = null;
        bool pressed = false;
        if (t < 0.6)
        {
            // Cursor wanders in and goes down over the ball.
            double u = ease(t / 0.6);
            CGPoint from = new(w * 0.5, h * 0.98);
            // The cursor eases from near the bottom centre to the ball's centre, one radius above
            // its sitting point.
            hand = new CGPoint(from.x + (ballStart.x - from.x) * u, from.y + (ballStart.y - radius - from.y) * u);
        }
        else if (t < 1.5)
        {
            // Press and pull the ball back for the windup.
            double u = ease((t - 0.6) / 0.9);
            // While the button is held, cursor and ball move together from the ball's start point
            // back to the windup point. The ball's sitting point stays one radius below the
            // cursor.
            CGPoint grab = new(ballStart.x + (windup.x - ballStart.x) * u, ballStart.y - radius + (windup.y - ballStart.y + radius) * u);
            ball = new CGPoint(grab.x, grab.y + radius);
            hand = grab;
            pressed = true;
        }
        else if (t < pickup)
        {
            // Swing forward to the release point.
            double u = (t - 1.5) / (pickup - 1.5);
            CGPoint swing = new(windup.x + (swingMid.x - windup.x) * u, windup.y + (swingMid.y - windup.y) * u);
            ball = new CGPoint(swing.x, swing.y + radius);
            hand = swing;
            pressed = true;
        }
        else if (!inMouth && t < 6.1)
        {
            // In flight, bouncing on the shelves; the cursor lingers just after the release.
            ball = flight(t - pickup);
            // The in-flight branch runs only while the dog isn't carrying the ball. The cursor
            // stays beside the release point for the first 0.5 s of the flight, then disappears.
            if (t < pickup + 0.5)
            {
                hand = new CGPoint(swingMid.x + 30, swingMid.y - 4);
            }
        }
        else if (t >= 6.1)
        {
            // The ball lies dropped beside the dog; the cursor comes back for it.
            ball = new CGPoint(perchX - 22 * scale, floorY);
            if (t > 7.3)
            {
                // From 7.3 s, u falls from 1 to 0 over 0.8 s, so the cursor glides in from 40 px
                // right and 30 px below to the dropped ball's centre.
                double u = 1 - ease((t - 7.3) / 0.8);
                hand = new CGPoint(perchX - 22 * scale + 40 * u, floorY - radius + 30 * u);
            }
        }

        if (inMouth)
        {
            ball = mouth(dog, st, feet, k);
        }
        if (ball.HasValue)
        {
            // While carried, the ball takes the mouth point computed from the dog's pose in this
            // frame, which overrides any earlier value.
            toy(gc, ToyKind.tennis, ball.Value, scale, t * 3);
        }
        if (hand.HasValue)
        {
            cursor(gc, hand.Value, pressed);
        }
        caption(gc,
            t < pickup ? "Grab the ball and throw it" :
            t < 3.6 ? "Your dog runs after it…" :
            "…and brings it right back", size);
    }

    // — 8: Teaser —

    public static void teaser(CGContext gc, CGSize size, double t, PetProfile profile)
    {
        double w = size.width, h = size.height;
        double lowY = h * 0.8;
        double highY = h * 0.42;
        CGRect w1 = new(20, lowY, w * 0.58 - 20, h);
        CGRect w2 = new(w * 0.62, highY, w * 0.33, h);
        // The lower window is listed first, so the higher window is painted over it where they
        // overlap.
        scene(gc, size, new List<CGRect> { w1, w2 });

        PetProfile cat = profile.species == Species.cat ? profile : breed(Breed.domestic);
        double k = 1.15 / G.max(1, cat.breed.shape.scale);
        double scale = unit(cat, k);
        double r = 6.5 * scale;
        CatRenderState st = new() { time = t };

        // The yarn swings over the lower window while the cat chases it, then flies up to the
        // other window’s sill; the cat follows, leaps up at 4.4–5.0 s, swats it and knocks it off.
        CGPoint feet = new(w * 0.3, lowY);
        CGPoint ball = CGPoint.zero;
        double spin = -1;
        // The yarn's resting spot on the upper sill, at the window's centre and 30 px above its
        // top edge.
        CGPoint sillEnd = new(w2.midX, highY - 30);    // on the sill, tempting
        if (t < 2.4)
        {
            // Yarn swings; the cat follows a beat behind and leaps around 1.3–1.8.
            double ballX = w * 0.3 + w * 0.17 * G.sin(t * 2.2);
            // The yarn swings left and right around 30% of the width, 17% of the width either
            // side, with a small vertical bob at twice the rate.
            ball = new CGPoint(ballX, lowY - 30 - 10 * G.sin(t * 4.4));
            // The spin sign follows the swing direction, so the trail points opposite to the way
            // the yarn is moving.
            spin = G.cos(t * 2.2) > 0 ? -1 : 1;
            // The cat follows the same path 0.35 s behind the yarn and faces the way its own
            // motion is going.
            double catX = w * 0.3 + w * 0.17 * G.sin((t - 0.35) * 2.2);
            double facing = G.cos((t - 0.35) * 2.2);
            st.facingRight = facing > 0;
            if (t > 1.3 && t < 1.8)
            {
                st.pose = CatPose.jump;
                st.tilt = 0.3;
                // Start and end are the same point, so this is a hop in place, 22 px high, over
                // 0.5 s.
                feet = arc(new CGPoint(catX, lowY), new CGPoint(catX, lowY), (t - 1.3) / 0.5, 22);
            }
            else
            {
                feet = new CGPoint(catX, lowY);
                // Near the turning points, where the path's direction factor has magnitude 0.25 or
                // less, the cat crouches instead of running.
                st.pose = G.abs(facing) > 0.25 ? CatPose.chase : CatPose.crouch;
                st.phase = t * 16;
            }
            st.look = new CGVector(st.facingRight ? 0.6 : -0.6, 0.5);
        }
        else if (t < 2.9)
        {
            // Yarn flies to the sill; the cat stops and looks up.
            double u = ease((t - 2.4) / 0.5);
            // 5.28 is 2.4 × 2.2 and 4.51 is (2.4 − 0.35) × 2.2. They freeze the yarn and the cat
            // where the swing left them at t = 2.4.
            CGPoint old = new(w * 0.3 + w * 0.17 * G.sin(5.28), lowY - 30);
            ball = new CGPoint(old.x + (sillEnd.x - old.x) * u, old.y + (sillEnd.y - old.y) * u);
            feet = new CGPoint(w * 0.3 + w * 0.17 * G.sin(4.51), lowY);
            st.pose = CatPose.sit;
            st.look = new CGVector(0.7, 0.7);
        }
        else if (t < 3.4)
        {
            ball = sillEnd;
            double startX = w * 0.3 + w * 0.17 * G.sin(4.51);
            double land = ease((t - 2.9) / 0.5);
            // The cat runs from where it stopped to 14 px inside the right edge of the lower
            // window, ready for the leap.
            feet = new CGPoint(startX + (w1.maxX - 14 - startX) * land, lowY);
            st.pose = CatPose.chase;
            st.phase = t * 16;
            st.facingRight = true;
        }
        else if (t < 4.4)
        {
            ball = sillEnd;
            feet = new CGPoint(w1.maxX - 14, lowY);
            st.pose = CatPose.crouch;
            st.phase = (t - 3.4) / 1;
            st.facingRight = true;
            st.look = new CGVector(0.6, 0.8);
        }
        else if (t < 5.0)
        {
            ball = sillEnd;
            // Leap from the lower edge up to 26 px left of the yarn, 34 px high, over 0.6 s.
            feet = arc(new CGPoint(w1.maxX - 14, lowY), new CGPoint(sillEnd.x - 26, highY), (t - 4.4) / 0.6, 34);
            st.pose = CatPose.jump;
            st.tilt = 0.4;
            st.facingRight = true;
        }
        else if (t < 6.0)
        {
            // The yarn jiggles a few pixels as it is swatted. The bat phase repeats every 0.5 s.
            ball = new CGPoint(sillEnd.x + 3 * G.sin(t * 20), sillEnd.y + 2 * G.cos(t * 17));
            feet = new CGPoint(sillEnd.x - 26, highY);
            st.pose = CatPose.bat;
            st.phase = (t - 5.0) / 0.5 % 1;
            st.facingRight = true;
            st.expression = CatExpression.happy;
        }
        else
        {
            // The knocked yarn eases 150 px left and 40 px down over 0.9 s while the cat turns to
            // watch it.
            double u = ease((t - 6.0) / 0.9);
            ball = new CGPoint(sillEnd.x - 150 * u, sillEnd.y + 40 * u);
            spin = 1;
            feet = new CGPoint(sillEnd.x - 26, highY);
            st.pose = CatPose.sit;
            st.facingRight = false;
            st.look = new CGVector(-0.7, 0.3);
        }
        pet(gc, cat, st, feet, k);
        // ball is the yarn's centre, so the sitting point passed to toy is one radius lower. The
        // cursor is drawn on that same centre, as if dragging it.
        toy(gc, ToyKind.yarn, new CGPoint(ball.x, ball.y + r), scale, t * 4, trail: spin);
        cursor(gc, ball, true);
        caption(gc,
            t < 2.4 ? "Drag the yarn — your cat chases it" :
            t < 5.0 ? "…all the way up to another window" :
            "Swat! 🐾", size);
    }

    // — 9: Stretch + yawn —

    public static void stretch(CGContext gc, CGSize size, double t, PetProfile profile)
    {
        backdrop(gc, size);
        double groundY = ground(size);
        PetProfile p = profile;
        p.size = 1;
        double k = 1.35 / G.max(1, p.breed.shape.scale);
        CGPoint feet = new(size.width * 0.44, groundY);
        CatRenderState st = new() { time = t, facingRight = true };
        if (t < 1.0)
        {
            st.pose = CatPose.sit;
            st.expression = t > 0.6 && t < 0.72 ? CatExpression.blink : CatExpression.normal;
        }
        else if (t < 1.35)
        {
            st.pose = CatPose.sit; // settling in
        }
        else if (t < 3.85)
        {
            // Front-paws-forward stretch, peaking mid-clip with a yawn.
            st.pose = CatPose.stretch;
            // The stretch rises from 0 to 1 over 1.35–1.95 s, holds, then falls back over
            // 3.35–3.85 s. Example: at t = 3.6, 1 × (1 − 0.5) = 0.5.
            st.phase = G.min(1, (t - 1.35) / 0.6) * (1 - G.max(0, (t - 3.35) / 0.5));
            st.expression = t is > 2.05 and < 3.15 ? CatExpression.yawn :
                (t > 1.6 ? CatExpression.strain : CatExpression.normal);
        }
        else if (t < 4.55)
        {
            st.pose = CatPose.sit;
            double d = t - 3.85;
            // After the stretch, a quick shake whose amplitude of 0.09 falls linearly to 0 by 0.7
            // s.
            st.tilt = G.sin(d * 45) * 0.09 * G.max(0, 1 - d / 0.7);
        }
        else
        {
            st.pose = CatPose.sit;
            st.expression = CatExpression.happy;
        }
        pet(gc, p, st, feet, k);
        caption(gc,
            t < 2.05 ? "A good stretch…" :
            t < 3.6 ? "…and a big yawn 🥱" :
            "Ready for anything 😌", size);
    }

    // — 10: Solo play —

    public static void solo(CGContext gc, CGSize size, double t, PetProfile profile)
    {
        backdrop(gc, size);
        double groundY = ground(size);
        PetProfile p = profile;
        p.size = 1;
        // Dogs get the tennis ball and cats get the yarn.
        ToyKind kind = p.species == Species.dog ? ToyKind.tennis : ToyKind.yarn;
        double k = 1.35 / G.max(1, p.breed.shape.scale);
        double f = unit(p, k);
        CGPoint feet = new(size.width * 0.45, groundY);
        CatRenderState st = new() { time = t, facingRight = true };
        CGPoint toyAt = new(feet.x + 30 * f, groundY);
        double alpha = 1;
        if (t < 1.4)
        {
            // Batting the toy forward, on repeat.
            double loop = (t / 0.7) % 1;
            // Each bat lasts 0.7 s. After 45% of a cycle the toy is pushed forward, up to 16.5 px
            // by the cycle's end, then snaps back for the next swat.
            st.pose = CatPose.bat;
            st.phase = loop;
            st.expression = CatExpression.happy;
            st.look = new CGVector(0.6, -0.4);
            toyAt.x = toyAt.x + (loop > 0.45 ? (loop - 0.45) * 30 : 0);
        }
        else if (t < 2.8)
        {
            // Rolls over and tosses the toy up into the air.
            double u = (t - 1.4) / 1.4;
            st.pose = CatPose.roll;
            st.phase = u;
            st.expression = CatExpression.happy;
            // The toss height follows a sine over the roll, 4 to 28 units above the floor. A small
            // fast wobble is scaled by the same curve, so it fades at both ends.
            double arc = G.sin(Math.PI * u);
            toyAt = new CGPoint(feet.x + 8 * f, groundY - (4 + 24 * arc) * f - 2 * f * G.sin(t * 9) * arc);
        }
        else if (t < 3.6)
        {
            // Looks up as the toy fades away.
            st.pose = CatPose.sit;
            st.look = new CGVector(0.3, 0.1);
            // Opacity falls from 1 to 0 over 0.6 s, back at the toy's starting spot.
            alpha = G.max(0, 1 - (t - 2.8) / 0.6);
            toyAt.x = feet.x + 30 * f;
        }
        else
        {
            // Settle back down; the toy is gone.
            st.pose = CatPose.stand;
            st.expression = CatExpression.happy;
            alpha = 0;
        }
        pet(gc, p, st, feet, k);
        // Nearly invisible toys are skipped. The toy is drawn at the pet's unit scale f, so it
        // matches the pet's breed size.
        if (alpha > 0.01)
        {
            toy(gc, kind, toyAt, f, t * 3, alpha, trail: -1);
        }
        caption(gc, t < 3.6 ? "No more throws? It plays on its own…" : "…then back to Chill 😌", size);
    }

    // — Drawing helpers —
    private static readonly CGColor white = new(1, 1, 1, 1);
    private static readonly CGColor black = new(0, 0, 0, 1);
    public static CGColor accentColor = new(0.04, 0.52, 1, 1);

    /// <summary>
    /// Saving and restoring the graphics state keeps the fill colour and path from leaking into
    /// later drawing.
    /// </summary>
    private static void fill(CGContext gc, CGMutablePath p, CGColor c)
    {
        gc.saveGState();
        gc.setFillColor(c);
        gc.addPath(p);
        gc.fillPath();
        gc.restoreGState();
    }

    /// <summary>
    /// Cap, join and width are set on every call, so strokes never pick up state left by other
    /// code.
    /// </summary>
    private static void stroke(CGContext gc, CGMutablePath p, CGColor c, double lineWidth)
    {
        gc.saveGState();
        gc.setStrokeColor(c);
        gc.setLineWidth(lineWidth);
        gc.setLineCap(CGLineCap.butt);
        gc.setLineJoin(CGLineJoin.miter);
        gc.addPath(p);
        gc.strokePath();
        gc.restoreGState();
    }

    /// <summary>Dashed line, optionally phase-shifted (marching ants)</summary>
    private static void strokeDashed(CGContext gc, CGPoint from, CGPoint to, CGColor c, double lineWidth, double[] dash, double dashPhase)
    {
        // at(p) maps a distance along the line to a point. It is used only after the check below
        // has confirmed len > 0.
        double len = G.hypot(to.x - from.x, to.y - from.y);
        CGPoint at(double p) => new(from.x + (to.x - from.x) * p / len, from.y + (to.y - from.y) * p / len);
        double total = dash.Sum();
        // Written as a negated comparison, so a NaN length or NaN pattern total also returns
        // without drawing.
        if (!(len > 0 && total > 0))
        {
            return;
        }
        // The phase is reduced into 0…total. Example: dashes {14, 10} with phase 30 give offset 6,
        // so the first dash runs from −6 to 8 and is drawn from 0 to 8.
        double offset = dashPhase % total;
        if (offset < 0)
        {
            offset += total;
        }
        CGMutablePath path = new();
        double pos = -offset;
        int i = 0;
        while (pos < len)
        {
            double dlen = dash[i % dash.Length];
            // Even entries of the pattern are dashes and odd entries are gaps. Each dash is
            // clipped to the line's ends.
            if (i % 2 == 0)
            {
                double s = G.max(0, pos), e = G.min(len, pos + dlen);
                if (e > s)
                {
                    path.move(at(s));
                    path.addLine(at(e));
                }
            }
            pos += dlen;
            i++;
        }
        stroke(gc, path, c, lineWidth);
    }

    /// <summary>
    /// Paints straight onto the Skia canvas behind the context. Clamp mode repeats the end colours
    /// past the two gradient points, and both the shader and the paint are disposed after the one
    /// draw.
    /// </summary>
    private static void fillLinearGradient(CGContext gc, CGRect r, CGColor[] colors, CGPoint startPoint, CGPoint endPoint)
    {
        using SKShader shader = SKShader.CreateLinearGradient(
            new SKPoint((float)startPoint.x, (float)startPoint.y),
            new SKPoint((float)endPoint.x, (float)endPoint.y),
            colors.Select(c => (SKColor)new SKColorF((float)c.r, (float)c.g, (float)c.b, (float)c.a)).ToArray(),
            SKShaderTileMode.Clamp);
        using SKPaint paint = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Shader = shader
        };
        gc.canvas.DrawRect(new SKRect((float)r.minX, (float)r.minY, (float)r.maxX, (float)r.maxY), paint);
    }

    private static void drawText(CGContext gc, TextLayout l, CGPoint at, CGColor color, double alpha = 1)
    {
        // Centres the text on at by moving its origin back by half the layout's width and height.
        l.draw(gc, new CGPoint(at.x - l.width / 2, at.y - l.height / 2), l.width, TextAlign.center, color, false, alpha);
    }
}
