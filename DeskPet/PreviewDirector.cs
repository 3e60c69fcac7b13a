/*
 * Runs a timed script of cat poses and thought bubbles for a preview, and draws one frame per
 * render call. render first calls tick. On its first run, tick builds the idle loop, starting it
 * warmup seconds in the past. It then plays every beat whose end time has passed and moves ground
 * scroll and leg phase forward in small steps. renderState and the bubble helpers then read the
 * current beat and the thought timing. react and poke hand tagged reaction beats to start, which
 * either merges them into a reaction of the same kind or replaces the queue. When the queue runs
 * dry, next builds a new idle loop.
 */
using System.Collections.Generic;
using System.Linq;

namespace DeskPet
{
    /// Drives the settings-window preview: a scripted idle loop
    /// (sit→turn→walk→run→walk→turn→sit→lay→yawn→sleep→yawn→jump→yawn)
    /// plus short reactions to profile edits and pokes, in pose/thought/duration
    /// terms the pet itself lacks.
    public sealed class PreviewDirector
    {
        /// <summary>
        /// Seconds of squash-and-stretch after a pose change; render divides the time since the
        /// change by this to get k.
        /// </summary>
        public const double squashTime = 0.32;

        /// <summary>
        /// Seconds subtracted from the first tick's time, so the script starts that far along.
        /// Because tick plays every elapsed beat, any value past the first beat's 3.8 s starts
        /// later in the loop. It is static, so every instance shares it.
        /// </summary>
        public static double warmup;

        public PreviewThought thought { get; private set; }
        /// <summary>
        /// Beats waiting after the current one, front first; next builds a fresh idle loop when
        /// this is empty.
        /// </summary>
        private List<Beat> queue = new List<Beat>();
        private double beatStart;
        private bool started;
        /// <summary>
        /// Time of the last poke. Starting at -10 keeps hearts hidden until a poke, because render
        /// draws them only within 1.8 s of this time.
        /// </summary>
        private double heartsAt = -10.0;

        /// <summary>
        /// Time up to which integrate has already advanced motion.
        /// </summary>
        private double lastTick;

        /// <summary>
        /// Counts idle loops after the first, so each loop gets the next tip.
        /// </summary>
        private int tipIndex;
        private double legPhase;
        /// <summary>
        /// Accumulated scroll distance of the ground dashes; render uses it modulo 24.
        /// </summary>
        private double groundShift;
        /// <summary>
        /// Eases toward the walking or running target, so the dashes speed up and slow down instead
        /// of jumping.
        /// </summary>
        private double groundSpeed;

        /// <summary>
        /// Last bubble rect with its cloud path, reused while the rect is unchanged so the unions
        /// in cloudPath aren't rebuilt every frame.
        /// </summary>
        private (CGRect rect, CGMutablePath path)? cloudCache;
        /// <summary>
        /// Smoothed top of the bubble; null until the first bubble is drawn.
        /// </summary>
        private double? bubbleY;
        /// <summary>
        /// Time of the last drawThought call; 0 counts as never drawn, so the first bubble snaps
        /// into place.
        /// </summary>
        private double lastBubbleTick;

        // MARK: - Reactions

        public enum Reaction
        {
            /// <summary>
            /// react tests profile fields in roughly this order and reacts only to the first one
            /// that differs.
            /// </summary>
            species = 0,
            breed = 1,
            coat = 2,
            preset = 3,
            energy = 4,
            sleepiness = 5,
            appetite = 6,
            name = 7,
            size = 8,
            follow = 9,
            love = 10
        }

        /// <summary>
        /// One scripted step: a pose held for duration seconds, an optional thought shown
        /// thoughtDelay seconds after it begins, an optional fixed expression, and the reaction
        /// that queued it (null for idle beats).
        /// </summary>
        public record struct Beat
        {
            public CatPose pose;
            public double duration;
            public PreviewThought thought;
            public double thoughtDelay;
            public CatExpression? expression;
            public Reaction? reaction;

            /// <summary>
            /// reaction always starts null here; start sets it on tagged copies.
            /// </summary>
            public Beat(CatPose pose, double duration, PreviewThought thought = null, double thoughtDelay = 0.25, CatExpression? expression = null)
            {
                this.pose = pose;
                this.duration = duration;
                this.thought = thought;
                this.thoughtDelay = thoughtDelay;
                this.expression = expression;
                reaction = null;
            }
        }

        /// <summary>
        /// Placeholder until the first tick replaces it with the idle loop's opening beat.
        /// </summary>
        public Beat beat { get; private set; } = new Beat(CatPose.sit, 1.0);

        /// <summary>
        /// Copied from each beat as it begins, so idle beats clear it; start compares against it to
        /// merge repeats.
        /// </summary>
        public Reaction? reacting { get; private set; }

        /// <summary>
        /// Start time of the squash; -10 means none runs when the preview opens.
        /// </summary>
        private double poseChangedAt = -10.0;

        private double thoughtShowAt;
        /// <summary>
        /// Until a thought is set, thought is null, so these times are never read.
        /// </summary>
        private double thoughtHideAt = double.PositiveInfinity;

        public CatPose testPose => beat.pose;

        public PreviewThought testThought => thought;

        /// <summary>
        /// Builds the 13-beat loop. Run time grows with energy, jump time shrinks with it, and
        /// sleep grows with sleepiness. For example, energy 0.5 gives run 3.3 s and jump 2.3 s, and
        /// sleepiness 1 gives sleep 5.7 s. The first loop says hello after 0.2 s; each later loop
        /// shows the next tip after 0.9 s.
        /// </summary>
        private List<Beat> idleLoop(PetProfile p, bool first)
        {
            double e = p.personality.energy, n = p.personality.sleepiness;
            PreviewThought tip = first ? new PreviewThought.hello() : new PreviewThought.tip(tipIndex);
            if (!first) { tipIndex += 1; }
            return new List<Beat>
            {
                new Beat(CatPose.sit, 3.8, tip, first ? 0.2 : 0.9),
                new Beat(CatPose.stand, 0.5, thoughtDelay: 0.25),
                new Beat(CatPose.walk, 3.6, new PreviewThought.walk(), 0.6),
                new Beat(CatPose.run, 2.6 + 1.4 * e, new PreviewThought.run(), 0.4),
                new Beat(CatPose.walk, 1.3, thoughtDelay: 0.25),
                new Beat(CatPose.stand, 0.5, thoughtDelay: 0.25),
                new Beat(CatPose.sit, 2.2, thoughtDelay: 0.25),
                new Beat(CatPose.lie, 3.0, thoughtDelay: 0.25),
                new Beat(CatPose.stretch, 1.4, expression: CatExpression.closed),
                new Beat(CatPose.sleep, 3.2 + 2.5 * n, new PreviewThought.zzz(), 0.8),
                new Beat(CatPose.stretch, 0.8, thoughtDelay: 0.25),
                new Beat(CatPose.jump, 2.7 - 0.8 * e),
                new Beat(CatPose.stretch, 0.6, thoughtDelay: 0.25)
            };
        }

        private void begin(Beat b, double t)
        {
            // Only a real pose change restarts the squash; the opening beat, begun before started
            // is set, gets -10 so no squash plays on open.
            if (b.pose != beat.pose || !started) { poseChangedAt = started ? t : -10; }
            beat = b;
            beatStart = t;
            reacting = b.reaction;
            var thought = b.thought;
            // A beat without a thought leaves the earlier thought and its hide time alone, so it
            // fades out on its own schedule.
            if (thought == null) { return; }
            // Still showing: replacing swaps the text in place rather than fading through.
            bool stillThinking = this.thought != null && t < thoughtHideAt + 0.3;
            this.thought = thought;
            thoughtShowAt = stillThinking ? G.min(t, thoughtShowAt) : t + b.thoughtDelay;
            // Hiding 0.15 s before the beat ends lets the fade start while the pose is still held.
            thoughtHideAt = t + b.duration - 0.15;
        }

        private void next(PetProfile p, double t)
        {
            if (queue.Count == 0) { queue = idleLoop(p, false); }
            var b = queue[0];
            queue.RemoveAt(0);
            // The beat begins at the time next is given rather than the caller's clock, so
            // catch-up in tick keeps the script's spacing.
            begin(b, t);
        }

        /// <summary>
        /// Reacts to at most one change per call, chosen by the order of the checks. Returns with
        /// nothing changed when no listed field differs or before the first tick. drowsy skips the
        /// stretch lead-in when the cat is already sleeping or stretching.
        /// </summary>
        public void react(PetProfile old, PetProfile @new, double? now = null)
        {
            if (!started) { return; }
            bool drowsy = beat.pose == CatPose.sleep || beat.pose == CatPose.stretch;
            Reaction reaction;
            List<Beat> beats;
            if (old.species != @new.species)
            {
                reaction = Reaction.species;
                beats = new List<Beat> { new Beat(CatPose.sit, 3.4, new PreviewThought.hello(), 0.25, CatExpression.happy) };
            }
            else if (old.breed != @new.breed)
            {
                reaction = Reaction.breed;
                beats = new List<Beat> { new Beat(CatPose.stand, 3.2, new PreviewThought.breed(), 0.25, CatExpression.happy) };
            }
            else if (old.coat != @new.coat)
            {
                reaction = Reaction.coat;
                beats = new List<Beat> { new Beat(CatPose.stand, 3.0, new PreviewThought.coat(), 0.25, CatExpression.happy) };
            }
            else if (old.preset != @new.preset && @new.preset != PersonalityPreset.custom)
            {
                reaction = Reaction.preset;
                PreviewThought said = new PreviewThought.preset(@new.preset);
                switch (@new.preset)
                {
                    case PersonalityPreset.lazy:
                        beats = drowsy
                            ? new List<Beat>()
                            : new List<Beat> { new Beat(CatPose.stretch, 0.7, null, 0.25, CatExpression.closed) };
                        beats.Add(new Beat(CatPose.sleep, 3.4, said));
                        break;
                    case PersonalityPreset.playful:
                        beats = new List<Beat> { new Beat(CatPose.run, 3.4, said) };
                        break;
                    case PersonalityPreset.foodie:
                        beats = new List<Beat> { new Beat(CatPose.eat, 3.4, said) };
                        break;
                    default:
                        beats = new List<Beat> { new Beat(CatPose.walk, 3.4, said) };
                        break;
                }
            }
            else if (old.personality.energy != @new.personality.energy)
            {
                reaction = Reaction.energy;
                beats = new List<Beat> { new Beat(CatPose.run, 3.0, new PreviewThought.run()) };
            }
            else if (old.personality.sleepiness != @new.personality.sleepiness)
            {
                reaction = Reaction.sleepiness;
                beats = drowsy
                    ? new List<Beat>()
                    : new List<Beat> { new Beat(CatPose.stretch, 0.6, null, 0.25, CatExpression.closed) };
                beats.Add(new Beat(CatPose.sleep, 3.2, new PreviewThought.nap()));
            }
            else if (old.personality.appetite != @new.personality.appetite)
            {
                reaction = Reaction.appetite;
                beats = new List<Beat> { new Beat(CatPose.eat, 3.2, new PreviewThought.hunger()) };
            }
            else if (old.name != @new.name)
            {
                reaction = Reaction.name;
                beats = new List<Beat> { new Beat(CatPose.sit, 3.0, new PreviewThought.name(), 0.25, CatExpression.happy) };
            }
            else if (old.size != @new.size)
            {
                reaction = Reaction.size;
                beats = new List<Beat> { new Beat(CatPose.sit, 2.6, new PreviewThought.size(@new.size > old.size)) };
            }
            else if (old.followActiveWindow != @new.followActiveWindow)
            {
                reaction = Reaction.follow;
                beats = new List<Beat> { new Beat(CatPose.sit, 3.0, new PreviewThought.follow(@new.followActiveWindow)) };
            }
            else
            {
                return;
            }
            // The clock is read only when the caller passed no time, so tests can supply a fixed
            // now.
            start(reaction, beats, @new, now ?? Clock.now());
        }

        /// <summary>
        /// Records heartsAt for render's hearts. If asleep, a surprised wake beat comes first. Both
        /// beats use thoughtDelay 0, so the bubble appears at once.
        /// </summary>
        public void poke(PetProfile p, double? now = null)
        {
            if (!started) { return; }
            double t = now ?? Clock.now();
            heartsAt = t;
            var beats = new List<Beat>();
            if (beat.pose == CatPose.sleep)
            {
                beats.Add(new Beat(CatPose.sit, 0.9, new PreviewThought.wake(), 0, CatExpression.surprised));
            }
            beats.Add(new Beat(CatPose.sit, 2.8, new PreviewThought.love(), 0, CatExpression.happy));
            start(Reaction.love, beats, p, t);
        }

        /// <summary>
        /// Tags each beat with r. If r is already playing, the new text goes into the last pending
        /// beat of that reaction or into the current beat, instead of restarting. Otherwise the
        /// queue is replaced and the first beat begins now. Every caller shown passes at least one
        /// beat.
        /// </summary>
        private void start(Reaction r, List<Beat> beats, PetProfile p, double now)
        {
            var tagged = beats.Select(b =>
            {
                var copy = b;
                copy.reaction = r;
                return copy;
            }).ToList();
            PreviewThought last = tagged.Count > 0 ? tagged[tagged.Count - 1].thought : null;
            int pending = queue.FindLastIndex(b => b.reaction == r);
            // For presets, merging needs the pending or current thought to equal the new one, so
            // choosing a different preset replays its own pose instead of only relabelling.
            if (reacting == r && (r != Reaction.preset || object.Equals(pending >= 0 ? queue[pending].thought : beat.thought, last)))
            {
                if (pending >= 0)
                {
                    var queued = queue[pending];
                    queued.thought = last;
                    queue[pending] = queued;
                    return;
                }
                var current = beat;
                current.thought = last;
                // With a beat started at 10 s, 3.0 s long, and a repeat at 12 s, the candidate is
                // 12 − 10 + 2.6 = 4.6 s, passed to G.max with the old 3.0 s.
                current.duration = G.max(beat.duration, now - beatStart + 2.6);
                beat = current;
                thought = last;
                // The hide time is recomputed from the new duration so the bubble stays up for the
                // extended beat.
                thoughtHideAt = beatStart + beat.duration - 0.15;
                return;
            }
            queue = tagged.Skip(1).ToList();
            begin(tagged[0], now);
        }

        /// <summary>
        /// Must run before react or poke do anything; render calls it every frame.
        /// </summary>
        public void tick(PetProfile p, double now)
        {
            if (!started)
            {
                double t0 = now - warmup;
                queue = idleLoop(p, true);
                var first = queue[0];
                queue.RemoveAt(0);
                begin(first, t0);
                started = true;
                lastTick = t0;
            }
            // Each following beat starts exactly when the previous one ended, so after a long gap
            // several beats are played in one call; the guard caps this at 64 per tick.
            for (int guard = 0; now >= beatStart + beat.duration && guard < 64; guard++)
            {
                next(p, beatStart + beat.duration);
            }
            // Dropped 0.35 s after the hide time, once the 0.3 s fade has finished.
            if (thought != null && now > thoughtHideAt + 0.35)
            {
                thought = null;
            }
            double dt = now - lastTick;
            lastTick = now;
            while (dt > 0)
            {
                double step = G.min(dt, 1.0 / 30.0);
                integrate(p, step);
                dt -= step;
                // After the first step, the remaining time is capped at 2 s, so a long pause only
                // simulates a short stretch of motion.
                if (dt > 2) { dt = 2; }
            }
        }

        /// <summary>
        /// groundSpeed moves toward the target by a fraction based on dt·5 each step; at 1/30 s
        /// that is 1/6 of the gap. Leg phase grows with speed per stride length, 70·scale when
        /// running or 30·scale when walking.
        /// </summary>
        private void integrate(PetProfile p, double dt)
        {
            bool moving = beat.pose == CatPose.walk || beat.pose == CatPose.run;
            bool running = beat.pose == CatPose.run;
            double speed = CatPreview.speed(p, running);
            double zoom = CatPreview.zoom(p);
            double target = moving ? speed * zoom / 1.25 : 0;
            groundSpeed += (target - groundSpeed) * G.min(1.0, dt * 5);
            groundShift += groundSpeed * dt;
            if (moving)
            {
                double scale = p.breed.shape.scale * 1.25;
                legPhase += speed / ((running ? 70 : 30) * scale) * 2 * System.Math.PI * dt;
                // 200π is exactly 100 full cycles, so the wrap keeps the number bounded without
                // changing the leg pose.
                legPhase %= 200 * System.Math.PI;
            }
        }

        /// <summary>
        /// Walk and run pass legPhase; jump passes its progress through the beat. A blink lasts
        /// 0.13 s of every 4 s. The gaze changes while a bubble is over 0.3 visible, except during
        /// sleep.
        /// </summary>
        public CatRenderState renderState(PetProfile p, double now)
        {
            var state = new CatRenderState();
            state.pose = beat.pose;
            // Wrapping at 1000 s keeps the time value small for long sessions.
            state.time = now % 1000;
            state.phase = beat.pose == CatPose.walk || beat.pose == CatPose.run ? legPhase : 0;
            if (beat.pose == CatPose.jump)
            {
                state.phase = G.min(1.0, G.max(0.0, (now - beatStart) / beat.duration));
            }
            bool blink = now % 4 < 0.13;
            state.expression = beat.expression
                ?? (beat.pose == CatPose.sleep ? CatExpression.closed : blink ? CatExpression.blink : CatExpression.normal);
            state.look = thoughtAlpha(now) > 0.3 && beat.pose != CatPose.sleep ? new CGVector(0.15, 0.6) : new CGVector(0.3, 0.1);
            return state;
        }

        public string visibleThought(PetProfile p, double now)
        {
            // Returns null once the bubble has faded to 0.05 alpha or below, so nearly invisible
            // text isn't laid out.
            if (thought == null || !(thoughtAlpha(now) > 0.05)) { return null; }
            return thought.text(p);
        }

        private double thoughtAlpha(double now)
        {
            if (thought == null) { return 0; }
            // Fades in over 0.45 s and out over 0.3 s; for example, shown at 5.0 and now at 5.225
            // gives fadeIn 0.5.
            double fadeIn = (now - thoughtShowAt) / 0.45;
            double fadeOut = 1 - (now - thoughtHideAt) / 0.3;
            return G.max(0.0, G.min(1.0, fadeIn, fadeOut));
        }

        // MARK: - Drawing

        public void render(CGContext gc, CGSize size, PetProfile p, double now, bool dark)
        {
            // Advancing the script first makes the beat, ground motion and thought timing read
            // below current for this frame.
            tick(p, now);
            double zoom = CatPreview.zoom(p);
            // Drawing uses y growing downward: the pet is drawn with a negative y scale, and
            // bubbles and hearts sit at smaller y than the head.
            double groundY = size.height - 34;
            double centerX = size.width / 2 + 6;
            CGColor ink = dark ? new CGColor(0.92, 0.92, 0.96, 1) : new CGColor(0.24, 0.24, 0.26, 1);
            gc.setLineWidth(1.5);
            if (groundSpeed > 2)
            {
                // Draws 14 px dashes every 24 px, clipped to 24 px margins. For example, a
                // groundShift of 30 gives offset 6, so the first dash starts at x = 18 and is
                // drawn from 24 to 32.
                double offset = groundShift % 24;
                CGColor dash = ink;
                dash.a = 0.24;
                gc.setStrokeColor(dash);
                for (double x = 24 - offset; x < size.width - 24; x += 24)
                {
                    double from = G.max(24.0, x);
                    double to = G.min(size.width - 24, x + 14);
                    if (!(to <= from))
                    {
                        gc.move(new CGPoint(from, groundY));
                        gc.addLine(new CGPoint(to, groundY));
                    }
                }
                gc.strokePath();
            }
            else
            {
                CGColor line = ink;
                line.a = 0.21;
                gc.setStrokeColor(line);
                gc.move(new CGPoint(24, groundY));
                gc.addLine(new CGPoint(size.width - 24, groundY));
                gc.strokePath();
            }

            PetProfile unit = p;
            // unit is drawn with size 1, and the drawn scale comes from zoom on the context.
            unit.size = 1;
            CatRenderState state = renderState(p, now);
            double k = (now - poseChangedAt) / squashTime;
            // Non-zero only within squashTime seconds of a pose change, with a 0.06 envelope that
            // decays by (1 − k).
            double squash = k >= 0 && k < 1 ? 0.06 * G.sin(k * System.Math.PI * 1.5) * (1 - k) : 0;
            gc.saveGState();
            gc.translateBy(centerX, groundY);
            // Width grows by 0.8·squash while height shrinks by squash; the negative y factor
            // flips the pet upright in this space.
            gc.scaleBy(zoom * (1 + squash * 0.8), -zoom * (1 - squash));
            CatRenderer.draw(gc, unit, state);
            gc.restoreGState();

            BreedShape shape = p.breed.shape;
            CatLayout layout = CatRenderer.layout(state, shape);
            // Top of the head in view coordinates: layout units times breed scale and zoom, offset
            // from the ground point.
            var headTop = new CGPoint(
                centerX + layout.head.c.x * shape.scale * zoom,
                groundY - (layout.head.c.y + layout.head.ry) * shape.scale * zoom);

            double sinceHearts = now - heartsAt;
            if (sinceHearts < 1.8)
            {
                // Three hearts start 0.18 s apart, drift up 16 px per second, wobble sideways, and
                // fade over the last 0.5 s of the 1.8 s window.
                for (int j = 0; j < 3; j++)
                {
                    double age = sinceHearts - j * 0.18;
                    if (age > 0)
                    {
                        double hx = headTop.x + 20 + j * 12 + G.sin(age * 6 + j) * 3;
                        double hy = headTop.y + 4 - j % 2 * 6 - age * 16;
                        gc.saveGState();
                        gc.translateBy(hx, hy);
                        gc.scaleBy(1, -1);
                        CatRenderer.drawHeart(gc, CGPoint.zero, 0.95, G.max(0.0, G.min(1.0, (1.8 - sinceHearts) / 0.5)));
                        gc.restoreGState();
                    }
                }
            }

            string text = visibleThought(p, now);
            if (text != null)
            {
                drawThought(gc, text, thoughtAlpha(now), now - thoughtShowAt, headTop, size, now, dark);
            }
        }

        /// <summary>
        /// Sizes the bubble from the text with 30 × 18 padding and keeps it 18 px inside the view,
        /// 40 px above the head. Two dots along the line from tail to head fade in 0.1 s apart,
        /// then the cloud fades in after 0.18 s with a small pop.
        /// </summary>
        private void drawThought(CGContext gc, string text, double alpha, double appear, CGPoint headTop, CGSize size, double now, bool dark)
        {
            TextLayout layout = TextLayout.make(text, 12.5, TextWeight.medium, 188);
            var textSize = new CGSize(layout.width, layout.height);
            double width = G.ceil(textSize.width) + 30;
            double height = G.ceil(textSize.height) + 18;
            double x = G.min(G.max(headTop.x - width * 0.42, 18.0), size.width - width - 18);
            double targetY = G.max(12.0, headTop.y - 40 - height);
            // On the first call the step counts as 1.0, and any frame gap of 0.1 s or more also
            // makes the bubble snap to its target.
            double step = G.max(0.0, G.min(0.1, lastBubbleTick == 0 ? 1.0 : now - lastBubbleTick));
            lastBubbleTick = now;
            if (!bubbleY.HasValue || appear < 0.05 || step >= 0.1)
            {
                bubbleY = targetY;
            }
            else
            {
                // Otherwise the bubble eases toward the target by step·6 of the gap each frame, so
                // head motion doesn't jerk it around.
                bubbleY = bubbleY.Value + (targetY - bubbleY.Value) * G.min(1.0, step * 6);
            }

            var rect = new CGRect(x, bubbleY.Value, width, height);
            CGColor fill = dark ? new CGColor(0.12, 0.12, 0.13, 1) : new CGColor(1, 1, 1, 1);
            CGColor textColor = dark ? new CGColor(1, 1, 1, 1) : new CGColor(0, 0, 0, 1);
            CGColor stroke = textColor;
            stroke.a = 0.14;
            double scale = devScale(gc);
            var tail = new CGPoint(G.min(G.max(headTop.x - 8, rect.minX + 18), rect.maxX - 18), rect.maxY + 2);
            var head = new CGPoint(headTop.x - 4, headTop.y - 4);

            // Positions are fractions of the way from tail to head; the smaller dot, nearer the
            // head, shows first.
            foreach (var (along, radius, delay) in new (double, double, double)[] { (0.78, 3.2, 0.0), (0.42, 5.2, 0.1) })
            {
                // Dots are drawn only when the head is more than 10 px below the tail.
                if (head.y - tail.y > 10)
                {
                    double dotAlpha = alpha * G.max(0.0, G.min(1.0, (appear - delay) / 0.12));
                    if (dotAlpha > 0.01)
                    {
                        var center = new CGPoint(tail.x + (head.x - tail.x) * along, tail.y + (head.y - tail.y) * along);
                        CGMutablePath dot = CGMutablePath.ellipse(new CGRect(center.x - radius, center.y - radius, 2 * radius, 2 * radius));
                        gc.saveGState();
                        gc.setAlpha(dotAlpha);
                        // The transparency layer makes fill and stroke fade together at dotAlpha,
                        // instead of the stroke showing through a part-transparent fill.
                        gc.beginTransparencyLayer();
                        gc.saveGState();
                        gc.setShadow(new CGSize(0, -0.5 * scale), 4 * scale, CGColor.gray(0, 0.14));
                        gc.setFillColor(fill);
                        gc.addPath(dot);
                        gc.fillPath(CGPathFillRule.winding);
                        gc.restoreGState();
                        gc.setStrokeColor(stroke);
                        gc.setLineWidth(0.8);
                        gc.addPath(dot);
                        gc.strokePath();
                        gc.endTransparencyLayer();
                        gc.restoreGState();
                    }
                }
            }

            double cloudAlpha = alpha * G.max(0.0, G.min(1.0, (appear - 0.18) / 0.22));
            if (!(cloudAlpha > 0.01)) { return; }

            CGMutablePath cloud;
            // Reuses the path only when the rect is exactly equal; any movement of bubbleY
            // rebuilds it.
            if (cloudCache is (CGRect cachedRect, CGMutablePath cachedPath) && cachedPath != null && cachedRect == rect)
            {
                cloud = cachedPath;
            }
            else
            {
                cloud = cloudPath(rect);
                cloudCache = (rect, cloud);
            }

            // Scales from 0.88 to 1 over 0.3 s once the cloud starts showing.
            double pop = 0.88 + 0.12 * smooth(G.max(0.0, appear - 0.18) / 0.3);
            gc.saveGState();
            gc.setAlpha(cloudAlpha);
            gc.beginTransparencyLayer();
            // Scaling about the bubble's bottom centre makes it grow out of the dots.
            gc.translateBy(rect.midX, rect.maxY);
            gc.scaleBy(pop, pop);
            gc.translateBy(-rect.midX, -rect.maxY);
            gc.saveGState();
            gc.setShadow(new CGSize(0, -1 * scale), 8 * scale, CGColor.gray(0, 0.16));
            gc.setFillColor(fill);
            gc.addPath(cloud);
            gc.fillPath(CGPathFillRule.winding);
            gc.restoreGState();
            gc.setStrokeColor(stroke);
            gc.setLineWidth(1);
            gc.addPath(cloud);
            gc.strokePath();
            // The 15 and 9 insets match the padding used to size the bubble.
            layout.draw(gc, new CGPoint(rect.minX + 15, rect.minY + 9), G.ceil(textSize.width) + 1, TextAlign.left, textColor, false, 1);
            gc.endTransparencyLayer();
            gc.restoreGState();
        }

        private static double devScale(CGContext gc)
        {
            CGAffineTransform t = gc.userSpaceToDeviceSpaceTransform;
            // Length of the transform's first column (a, b), kept away from zero.
            return G.max(1e-6, G.hypot(t.a, t.b));
        }

        /// <summary>
        /// A rounded rect joined with bumps along the top and bottom and one on each side. At width
        /// 120, count is (100/26) + 1 = 4, spread from minX+16 to maxX−16. Top radii are 9 + (i·7 %
        /// 3) = 9, 10, 11, 9, and bottom radii are 8, 10, 9, 8. count is at least 2, so count − 1
        /// is never zero.
        /// </summary>
        public static CGMutablePath cloudPath(CGRect r)
        {
            double corner = G.min(r.height / 2, 16.0);
            CGMutablePath path = CGMutablePath.roundedRect(r, corner, corner);
            int count = G.max(2, (int)((r.width - 20) / 26) + 1);
            for (int i = 0; i < count; i++)
            {
                double cx = r.minX + 16 + (r.width - 32) * i / (count - 1);
                double top = 9 + i * 7 % 3;
                path = path.union(CGMutablePath.ellipse(new CGRect(cx - top, r.minY - 4, 2 * top, 2 * top)));
                double bottom = 8 + i * 5 % 3;
                path = path.union(CGMutablePath.ellipse(new CGRect(cx - bottom + 4, r.maxY + 3 - 2 * bottom, 2 * bottom, 2 * bottom)));
            }
            foreach (double side in new[] { r.minX, r.maxX })
            {
                path = path.union(CGMutablePath.ellipse(new CGRect(side - 9, r.midY - 9, 18, 18)));
            }
            return path;
        }

        private static double smooth(double x)
        {
            // A clamped ease 3t² − 2t³, for example 0.5 gives 0.5, with flat ends at 0 and 1.
            double t = G.max(0.0, G.min(1.0, x));
            return t * t * (3 - 2 * t);
        }
    }
}
