/*
 * Holds the live state of a desktop pet, cat or dog, and turns it into drawable values. The state
 * covers position and physics phase, a queue of behaviour steps, the play toy, petting hearts, the
 * speech bubble, the censor box and per-gag cooldown times. The public commands (menu, sleep,
 * wake, chill, play, feed, petting) clear the plan and queue fresh steps, mostly only while the
 * pet is grounded. Pointer handlers move the toy. `snapshot()` packs everything relative to
 * `visualPos`. All timing reads the shared `now` field, while hunger uses `wallClock` against the
 * stored feeding time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeskPet {

    public sealed partial class PetBrain {
        /// <summary>
        /// The constructor reads the main screen's visible frame from here to choose the starting
        /// spot.
        /// </summary>
        public readonly World world;

        /// <summary>
        /// Owns the profile (species, breed, size, traits) and `lastFed`, which `hunger` and `feed`
        /// read and write.
        /// </summary>
        public readonly ProfileStore store;
        public PetProfile profile => store.profile;
        public Personality traits => store.profile.personality;

        /// <summary>
        /// Species decides the toy (tennis ball or yarn) and which of the paired speech lines
        /// `line` picks.
        /// </summary>
        bool isDog => profile.species == Species.dog;
        ToyKind toyKind => isDog ? ToyKind.tennis : ToyKind.yarn;
        /// <summary>The animal's voice: the dog's line for dogs, the cat's otherwise.</summary>
        string line(string[] cat, string[] dog) => G.pick(isDog ? dog : cat);

        /// <summary>Body size from the breed preset and profile.size.</summary>
        public double scale => profile.breed.shape.scale * profile.size * PetController.baseScale;

        public Action onTap;

        /// <summary>
        /// Replaceable source for the pointer position; the default returns the origin.
        /// </summary>
        public Func<CGPoint> cursorProvider = () => CGPoint.zero;

        /// <summary>
        /// Bottom-centre of the body: `hitRect` starts its box 2 points below the visual position
        /// and grows upward.
        /// </summary>
        public CGPoint pos;
        Surface? surface;
        CGVector vel = CGVector.zero;
        public bool facingRight = true;
        public Phys phys = Phys.airborne;
        double fallStartY = double.MinValue;

        JumpArc? jumpArc;

        double lastBowlHint = -10_000;
        double lastYarn = -10_000;

        /// <summary>
        /// `snapshot` divides the time since `stepStart` by these to get a 0–1 animation phase for
        /// the crouch, roll and bat poses.
        /// </summary>
        double crouchDuration = 0.35, rollDuration = 2.6;
        readonly double batDuration = 0.42;

        /// <summary>Test seam.</summary>
        public SurfaceKind? testSurfaceKind => surface?.kind;
        public Phys testPhys => phys;
        public double testVelY => vel.dy;
        public string testBubble => bubbleText;
        public bool testNapping => napping;
        public string testFetch => $"{fetch}";
        public string testStep => step == null ? "-" : BrainSupport.swiftPrefix($"{step}", 48);
        double toyRadius => 6.5 * scale;

        /// <summary>
        /// Replaceable so seconds of user inactivity can be faked.
        /// </summary>
        public Func<double> idleProvider = () => BrainSupport.userIdleSeconds();

        /// <summary>
        /// Hunger is measured on this clock, not on `now`, so swapping it shifts hunger directly.
        /// </summary>
        public Func<DateTime> wallClock = () => DateTime.Now;

        /// <summary>
        /// `plan` is the queue of upcoming steps, `step` the running one, and `stepStart` the `now`
        /// value when it began.
        /// </summary>
        List<Step> plan = new();
        Step? step;
        double stepStart;
        public CatPose pose = CatPose.fall;

        public List<Heart> hearts = new();

        /// <summary>
        /// Added to `pos` for drawing, hit testing and the menu anchor, so a gag can shift the body
        /// without moving its physics position.
        /// </summary>
        public CGVector drawOffset = CGVector.zero;
        double edgeSide = 1;

        CGRect? perchFrame;
        double perchSpeed;
        bool groundOnlyFall;
        uint? ignoredWindow;
        double ignoreUntil;

        //  The home windows.
        uint? homeID, pendingHomeID;
        double pendingSince;
        double lastHomeTrip;

        public CGPoint visualPos => pos + drawOffset;

        /// <summary>
        /// Infinity keeps the fade factor at 1 until a finite end time is set.
        /// </summary>
        double censorUntil = double.PositiveInfinity;

        /// <summary>The censor box's life: it grows in over 0.2s.</summary>
        public CensorBox? censorBox {
            // Returns null with no rectangle. The alpha is grow × fade: 0.1 s after birth grow is
            // 0.5. Once `now` passes `censorUntil`, fade falls linearly to 0 over 0.5 s, so 0.25 s
            // past the end gives 0.5.
            get {
                if (censorRect is not { } rect) return null;
                double grow = G.min(1, (now - censorBorn) / 0.2);
                double fade = now > censorUntil
                    ? G.max(0, 1 - (now - censorUntil) / 0.5)
                    : 1;
                return new(rect, grow * fade, censorDid);
            }
        }

        // ---- gag state ----
        CGPoint ghostPoint = CGPoint.zero;
        double lastGag = -10_000;
        /// <summary>
        /// All times here are in seconds, on the same scale as `now`.
        /// </summary>
        readonly double gagGap = 300;
        double gagPhase;

        // Each kind of gag has its own quiet time.
        readonly double knockCooldown = 600;
        /// <summary>
        /// Each start time sits a few minutes before construction. Measured against its cooldown,
        /// this staggers first eligibility: knock 600 − 240 = 360 s, tail chase 300 s, ghost 540 s,
        /// edge gag 180 s, potty 3600 − 2400 = 1200 s.
        /// </summary>
        double lastKnock = Clock.now() - 4 * 60;
        readonly double tailCooldown = 600;
        double lastTailChase = Clock.now() - 5 * 60;
        readonly double ghostCooldown = 720;
        double lastGhost = Clock.now() - 3 * 60;
        readonly double edgeGagCooldown = 540;
        readonly double pottyCooldown = 3600;
        double lastEdgeGag = Clock.now() - 6 * 60;
        double lastPotty = Clock.now() - 40 * 60;

        double lastStretch = Clock.now() - 60;
        double lastSleepEnd = Clock.now();

        /// <summary>
        /// Current time in seconds; `snapshot` passes it on modulo 10 000 as the render time.
        /// </summary>
        public double now = Clock.now();

        double tremble = 0;
        GagMark? mark;
        CGVector? lookOverride;
        CatExpression expr;
        CatExpression? exprOverride;
        double exprOverrideUntil;
        double walkPhase;
        double tilt;
        string? bubbleText;
        double bubbleUntil;

        /// <summary>
        /// Null means no spin; passed straight into the render state.
        /// </summary>
        double? spinAngle;

        // ---- censor state ----
        CGRect? censorRect;
        double censorBorn;
        bool censorDid;
        uint? censorWindow;
        double staggerX;
        int demoIndex;

        // ---- fetch state ----
        Fetch fetch;
        double lastToyAction;
        CGVector dragVel = CGVector.zero;
        CGPoint lastDragPoint = CGPoint.zero;
        CGPoint? throwFrom;
        (double x, SurfaceKind kind)? returnTo;
        double lastSwipe;
        int demoTries;

        // ---- petting state ----
        public bool petting;
        double petStarted;
        double lastStroke;
        double strokeDist;
        int strokes;
        double cursorStep;

        public bool placedByUser;
        double nextBlink;
        double nextLook;

        public bool sleepMode;
        double playUntil;
        double pausedPlay;
        public bool menuOpen;

        /// <summary>
        /// Sleep mode wins over play. Leftover `pausedPlay` keeps the mode at play while the menu
        /// has play suspended.
        /// </summary>
        public Mode mode => sleepMode ? Mode.sleep : (playing || pausedPlay > 0) ? Mode.play : Mode.chill;
        bool playing => now < playUntil;

        double lastPounce;
        double lastDebug;

        bool spawned;
        public CGPoint cursor = CGPoint.zero;
        CGVector cursorVel = CGVector.zero;
        double lastCursorMove = Clock.now();
        public bool isHeld => phys == Phys.held;
        public bool isGrounded => phys == Phys.grounded;
        public bool isAsleep => sleepMode || napping || (phys == Phys.grounded && pose == CatPose.sleep);

        // ---- drag state ----
        CGPoint? mouseDownPoint;
        bool dragging;
        double lastDragTime;

        /// <summary>
        /// Starts at the horizontal middle of the visible frame, 40 points below its top, with
        /// `phys` airborne.
        /// </summary>
        public PetBrain(World world, ProfileStore store) {
            this.world = world;
            this.store = store;
            CGRect vf = world.mainScreen.visibleFrame;
            pos = new CGPoint(vf.midX, vf.maxY - 40);
        }

        // ---- hunger / appetite ----
        double hungerPeriod => (4 - 3 * traits.appetite) * 3600;
        /// <summary>
        /// Elapsed seconds since the last feeding over the period, floored at 0 if `lastFed` lies
        /// ahead. 9000 s at appetite 0.5 gives 1.0, which makes `isHungry` true.
        /// </summary>
        public double hunger => G.max(0, (wallClock() - store.lastFed).TotalSeconds) / hungerPeriod;
        public bool isHungry => hunger >= 1.0;

        // ---- sleepiness / napping ----
        bool napping;
        double lastNapCheck;
        /// <summary>
        /// Sleepiness 1 gives 300 s, sleepiness 0 gives 900 s.
        /// </summary>
        double napAfter => 300 + (1 - traits.sleepiness) * 600;
        /// <summary>
        /// True only when nothing is going on: no toy, hearts, petting, bubble or gag mark,
        /// grounded, and sitting, lying or asleep.
        /// </summary>
        public bool isCalm =>
            toy == null && hearts.Count == 0 && !petting
            && (pose == CatPose.sit || pose == CatPose.sleep || pose == CatPose.lie)
            && phys == Phys.grounded && bubbleText == null && mark == null;

        // ---- toys ----
        public Toy? toy;

        public Toy? testToy => toy;
        bool toyHitDone;

        public FallingToy? toyInWorld {
            get {
                if (toy is not { } t) return null;
                // An attached toy's bottom is `baseY + h`; a detached one uses its own `y`.
                double bottom = t.detached ? t.y : t.baseY + t.h;
                return new(t.kind, new CGPoint(t.x, bottom), t.angle, t.alpha, t.trail);
            }
        }

        public bool toyGrabbable { get {
            // Only the live play toy in play mode can be picked up, and not while it is in the
            // mouth or fading.
            return mode == Mode.play && toy is { } t && t.playBall && !t.inMouth && !t.fading;
        } }
        public bool toyIsGrabbed => toy?.grabbed == true;
        public CGPoint? toyCenter {
            get {
                if (toyInWorld is not { } w) return null;
                // The centre sits one toy radius above the bottom point.
                return new CGPoint(w.bottom.x, w.bottom.y + toyRadius);
            }
        }
        public bool toyIsInMouth => toy?.inMouth == true;
        /// <summary>
        /// Resting means still attached, or detached but settled on something.
        /// </summary>
        public bool toyIsResting => toy is { } t && (!t.detached || t.resting != null);
        /// <summary>
        /// Detaches the toy, clears its rest surface and velocity, and hangs its centre on the
        /// pointer. Play is extended to at least 90 s from now, and a dog starts waiting to fetch.
        /// </summary>
        public void grabToy(CGPoint at) {
            if (!toyGrabbable || toy is not { } t) return;
            t.grabbed = true;
            t.detached = true;
            t.resting = null; t.restKind = null;
            t.vx = t.vy = 0;
            t.x = at.x; t.y = at.y - toyRadius;
            toy = t;
            lastToyAction = now;
            playUntil = G.max(playUntil, now + 90);
            if (isDog) fetch = Fetch.waiting;
        }
        public void dragToy(CGPoint to) {
            if (toy is not { grabbed: true } t) return;
            // The trail points opposite the motion, and it only flips for moves over half a point.
            if (G.abs(to.x - t.x) > 0.5) t.trail = to.x > t.x ? -1 : 1;
            // Rolling without slipping: the angle changes by distance over radius. At scale 1
            // (radius 6.5), a 13-point move right turns it −2 rad.
            t.angle -= (to.x - t.x) / G.max(1, toyRadius);
            t.x = to.x; t.y = to.y - toyRadius;
            toy = t;
            lastToyAction = now;
        }
        public void releaseToy(CGPoint at, CGVector velocity) {
            if (toy is not { grabbed: true } t) return;
            // Caps the throw speed: the factor min(1, 2200/|v|) times 0.9 keeps the result at or
            // under 1980. A 4400 pt/s flick gives a factor of 0.5, so 0.9 × 0.5 × 4400 = 1980.
            double speed = G.min(1, 2200 / G.max(1, velocity.length));
            t.grabbed = false;
            t.x = at.x; t.y = at.y - toyRadius;
            t.vx = velocity.dx * 0.9 * speed;
            t.vy = velocity.dy * 0.9 * speed;
            t.resting = null; t.restKind = null;
            toy = t;
            throwFrom = at;
            lastToyAction = now;
            playUntil = G.max(playUntil, now + 90);
            // A dog chases the thrown toy and forgets any earlier return spot.
            if (isDog) { fetch = Fetch.chasing; returnTo = null; }
        }

        /// <summary>
        /// Only a detached toy is reported here; an attached one goes into `snapshot`'s toy value
        /// instead.
        /// </summary>
        public FallingToy? fallingToy {
            get {
                if (toy is not { detached: true } td) return null;
                return new(td.kind, new CGPoint(td.x, td.y), td.angle, td.alpha, td.trail);
            }
        }

        /// <summary>Does a live world snapshot currently feed this brain? True while he's
        /// off the ground, in play, or jumping.</summary>
        public bool needsLiveWindows =>
            phys != Phys.grounded || playing ||
            (step is Step.jump or Step.crouch);

        /// <summary>
        /// Anchors the menu near the head. When hanging, it sits 6 points toward the facing side
        /// and 44 up; otherwise 14 points up for low poses and 26 for upright ones, all times
        /// scale.
        /// </summary>
        public CGPoint menuCenter {
            get {
                var sp = visualPos;
                if (pose == CatPose.hang) {
                    return new CGPoint(
                        sp.x + (facingRight ? 6 : -6) * scale,
                        sp.y + 44 * scale);
                }
                return new CGPoint(sp.x - 2 * scale, sp.y + (isLow ? 14 : 26) * scale);
            }
        }

        bool isLow => pose == CatPose.sleep || pose == CatPose.lie || pose == CatPose.roll;

        /// <summary>The active pose's true footprint.</summary>
        public CGRect hitRect() {
            var sp = visualPos;
            if (pose == CatPose.hang) {
                double hang = (74 + 26 * gagPhase) * scale;
                return new CGRect(sp.x - 22 * scale + (facingRight ? 6 : -6) * scale,
                                  sp.y - 2, 44 * scale, hang);
            }
            double w = 62 * scale;
            double h = (isLow ? 28 : 52) * scale;
            return new CGRect(sp.x - w / 2, sp.y - 2, w, h);
        }

        public uint? perchWindowID => surface?.kind.windowID;

        /// <summary>
        /// Opening ends petting without a thank-you and clears the bubble. It stores the remaining
        /// play time and stops play, and holds a grounded, awake pet in sit or sleep for 600 s.
        /// Closing restores play (at least 8 s), or drops a held sit/sleep when nothing else is
        /// queued.
        /// </summary>
        public void setMenuOpen(bool open) {
            if (open == menuOpen) return;
            menuOpen = open;
            if (open) {
                endPetting(false);
                bubbleText = null;
                // While `pausedPlay` is above 0, `mode` still reports play.
                pausedPlay = playing ? playUntil - now : 0;
                playUntil = 0;
                if (phys == Phys.grounded && !sleepMode) {
                    bool wasAsleep = pose == CatPose.sleep;
                    resetPlan();
                    plan = new() { wasAsleep ? new Step.sleep(600) : new Step.sit(600) };
                    if (!wasAsleep) faceCursor();
                }
            } else {
                double resume = pausedPlay;
                pausedPlay = 0;
                if (phys != Phys.grounded || sleepMode) return;
                if (resume > 0) {
                    // A pause with 3 s left resumes with 8 s.
                    playUntil = now + G.max(8, resume);
                    lastCursorMove = now;
                    lastToyAction = now;
                    resetPlan();
                    plan = new() { new Step.play() };
                } else if (step is Step.sit or Step.sleep) {
                    // Clearing the step only when the plan is empty lets queued steps run
                    // unchanged.
                    if (plan.Count == 0) step = null;
                }
            }
        }

        /// <summary>
        /// A sleeping pet keeps its sleep face while the bubble shows.
        /// </summary>
        public void say(string text, double d) {
            bubbleText = text; bubbleUntil = now + d;
            if (pose != CatPose.sleep) overrideExpr(CatExpression.meow, 0.5);
        }

        /// <summary>
        /// Ignored unless grounded. Otherwise it ends sleep and play, then queues the approach
        /// steps, a greeting and a 4–7 s sit.
        /// </summary>
        public void comeToCursor() {
            if (phys != Phys.grounded) return;
            sleepMode = false;
            playUntil = 0;
            resetPlan();
            plan = new List<Step>(approachCursor(run: true)) {
                new Step.say(line(new[] { "Meow? You called?" }, new[] { "Woof? You called?" }), 2.5),
                new Step.sit(G.rnd(4, 7))
            };
        }

        public void toggleSleep() {
            if (isAsleep) wakeUp(); else goToSleep();
        }

        /// <summary>
        /// Sleep mode is set even in the air; the endless sleep step is only queued once grounded.
        /// </summary>
        public void goToSleep() {
            sleepMode = true;
            playUntil = 0;
            if (phys != Phys.grounded) return;
            resetPlan();
            plan = new() { new Step.sleep(double.PositiveInfinity) };
        }

        public void wakeUp() {
            sleepMode = false;
            napping = false;
            if (phys != Phys.grounded) return;
            resetPlan();
            plan = new() {
                new Step.say(line(new[] { "Mrrp? I'm up!" }, new[] { "Arf? I'm up!" }), 2.0),
                new Step.sit(G.rnd(2, 4))
            };
        }

        /// <summary>
        /// Unlike most commands, this also acts while jumping.
        /// </summary>
        public void chill() {
            sleepMode = false;
            napping = false;
            playUntil = 0;
            pausedPlay = 0;
            if (phys != Phys.grounded && phys != Phys.jumping) return;
            resetPlan();
            plan = new() { new Step.sit(G.rnd(1.5, 3)) };
        }

        /// <summary>
        /// Play state is reset and 90 s of play granted even when airborne. The toy, hint bubble
        /// and play step come only when grounded or jumping.
        /// </summary>
        public void play() {
            sleepMode = false;
            napping = false;
            petting = false;
            placedByUser = false;
            playUntil = now + 90;
            lastCursorMove = now;
            lastPlayMove = 0;
            lastToyAction = now;
            fetch = Fetch.waiting;
            throwFrom = null;
            returnTo = null;
            if (phys != Phys.grounded && phys != Phys.jumping) return;
            resetPlan();
            spawnPlayToy();
            say(isDog ? "Drag the ball and let go! 🎾" : "Grab the yarn and run! 🧶", 2.6);
            plan = new() { new Step.play() };
        }

        double lastPlayMove;

        /// <summary>
        /// Keeps an existing live play toy and needs a surface. The toy goes 34 × scale ahead, or
        /// behind when that crosses an edge, then is clamped. With a surface from 0 to 100, scale 1
        /// and the pet at 90 facing right: 124 exceeds 93.5, so it goes to 56.
        /// </summary>
        void spawnPlayToy() {
            if (toy is { playBall: true, fading: false }) return;
            if (surface is not { } s) return;
            double dir = facingRight ? 1 : -1;
            double tx = pos.x + dir * 34 * scale;
            if (tx > s.maxX - toyRadius || tx < s.minX + toyRadius) tx = pos.x - dir * 34 * scale;
            var t = new Toy(toyKind, G.clamp(tx, s.minX + toyRadius, s.maxX - toyRadius), s.y, 40 * scale);
            t.playBall = true;
            toy = t;
        }

        /// <summary>
        /// Hunger is read before `lastFed` is reset, since `isHungry` depends on it. A hungry meal
        /// lasts 5–7 s times 0.7–1.3 by appetite; a snack lasts 2.5–3.5 s.
        /// </summary>
        public void feed() {
            sleepMode = false;
            napping = false;
            playUntil = 0;
            if (phys != Phys.grounded && phys != Phys.jumping) return;
            bool wasHungry = isHungry;
            store.lastFed = wallClock();
            resetPlan();
            double eatT = wasHungry
                ? G.rnd(5, 7) * (0.7 + 0.6 * traits.appetite)
                : G.rnd(2.5, 3.5);
            plan = new() {
                new Step.eat(eatT),
                new Step.say(wasHungry
                    ? line(new[]{"Yum! Thank you 💛","Delicious!","Mrr, one happy full kitty 😻"},
                           new[]{"Yum! Thank you 💛","Delicious!","One happy full pup 🐶"})
                    : line(new[] { "Just a snack 😺" }, new[] { "Just a snack 🐶" }), 3.0),
                new Step.groom(G.rnd(3, 5))
            };
        }

        /// <summary>
        /// A sleeping or napping pet is marked as petted but keeps its plan, so it stays asleep.
        /// </summary>
        public void startPetting() {
            if (phys != Phys.grounded) return;
            playUntil = 0;
            pausedPlay = 0;
            petting = true;
            petStarted = now;
            lastStroke = now;
            strokeDist = 0;
            strokes = 0;
            if (!sleepMode && !napping) {
                resetPlan();
                plan = new() { new Step.petted() };
                say("Pet me! 🖐", 2.2);
            }
        }

        /// <summary>
        /// Removes every queued petted step. A thank-you only follows more than 3 strokes while
        /// awake.
        /// </summary>
        void endPetting(bool thank) {
            if (!petting) return;
            petting = false;
            if (step is Step.petted) step = null;
            plan.RemoveAll(s => s is Step.petted);
            if (thank && strokes > 3 && !sleepMode && !napping)
                say(line(new[]{"Purr… 💛","More later? 😻","Mrrr…"},
                         new[]{"*happy wiggle* 💛","More later? 🐶","Best day ever!"}), 2.2);
        }

        /// <summary>
        /// Movement over 0.5 inside the body box, widened by 10 × scale sideways and 8 × scale
        /// vertically, builds up stroke distance. Each 34 points counts one stroke and spawns a
        /// heart: 80 points from 0 gives 2 hearts and leaves 12. Petting ends after 6 s without
        /// strokes once 4 s have passed, or after 90 s in all.
        /// </summary>
        void updatePetting() {
            if (!petting) return;
            if (phys != Phys.grounded) { endPetting(false); return; }
            var box = hitRect().insetBy(-10 * scale, -8 * scale);
            if (box.contains(cursor)) {
                if (cursorStep > 0.5) {
                    strokeDist += cursorStep;
                    lastStroke = now;
                    while (strokeDist > 34) {
                        strokeDist -= 34; strokes++;
                        spawnHeart(new CGPoint(cursor.x + G.rnd(-8, 8), cursor.y + G.rnd(-2, 10)));
                    }
                    if (pose != CatPose.sleep) overrideExpr(CatExpression.happy, 0.6);
                }
            }
            if ((now - lastStroke > 6 && now - petStarted > 4) || now - petStarted > 90)
                endPetting(true);
        }

        /// <summary>
        /// Dropping the oldest when over 14 keeps at most 15 hearts.
        /// </summary>
        void spawnHeart(CGPoint at) {
            if (hearts.Count > 14) hearts.RemoveAt(0);
            hearts.Add(new Heart(at.x, at.y, G.rnd(38, 58), G.rnd(1.2, 1.8),
                                   G.rnd(0.8, 1.2), G.rnd(0, 6.28)));
        }

        /// <summary>
        /// Hearts rise at their own speed (38–58 pt/s), sway sideways on a sine, and are removed
        /// once their age reaches their life.
        /// </summary>
        void updateHearts(double dt) {
            if (hearts.Count == 0) { return; }
            for (int i = 0; i < hearts.Count; i++) {
                var h = hearts[i];
                h.age += dt;
                h.y += h.vy * dt;
                h.x += G.sin(h.age * 5 + h.phase) * 12 * dt;
                hearts[i] = h;
            }
            hearts.RemoveAll(h => h.age >= h.life);
        }

        /// <summary>
        /// Builds one frame. Timed poses get a 0–1 phase, and gag poses take `gagPhase`. The eyes
        /// follow the cursor, or a live toy, and are scaled so the look vector reaches length 1 at
        /// 120 points: a target 60 points away gives 0.5. A manual look override replaces this. The
        /// head anchor comes from a per-pose table times scale.
        /// </summary>
        public Snapshot snapshot() {
            var render = new CatRenderState {
                pose = pose, expression = expr, facingRight = facingRight,
                phase = walkPhase,
                tremble = tremble, spin = spinAngle,
                time = now % 10_000, tilt = tilt
            };
            if (pose == CatPose.crouch) render.phase = G.min(1, (now - stepStart) / crouchDuration);
            if (pose == CatPose.roll) render.phase = G.min(1, (now - stepStart) / rollDuration);
            if (pose == CatPose.bat) render.phase = G.min(1, (now - stepStart) / batDuration);
            if (pose == CatPose.teeter || pose == CatPose.hang
                || pose == CatPose.squat || pose == CatPose.stretch)
                render.phase = gagPhase;

            var scr = visualPos;
            var eyeStartWorld = new CGPoint(scr.x + (facingRight ? 1 : -1) * 18 * scale, scr.y + 35 * scale);
            var lookTarget = cursor;
            if (toy is { fading: false } t) {
                lookTarget = new CGPoint(t.x, (t.detached ? t.y : t.baseY + t.h) + toyRadius);
            }
            var lookVec = lookTarget - eyeStartWorld;
            double look = lookVec.length;
            render.look = look > 1 ? lookVec * (G.min(1, look / 120) / look) : CGVector.zero;
            if (lookOverride is { } o) render.look = o;

            double headHeight, headX;
            switch (pose) {
                case CatPose.sit: headHeight = 55; headX = 7; break;
                case CatPose.sleep: case CatPose.eat: case CatPose.lie: case CatPose.roll:
                    headHeight = 24; headX = 13; break;
                case CatPose.groom: headHeight = 55; headX = 7; break;
                case CatPose.crouch: headHeight = 40; headX = 20; break;
                case CatPose.held: headHeight = 70; headX = 1; break;
                case CatPose.teeter: headHeight = 44; headX = 21; break;
                case CatPose.hang: headHeight = 51 + 26 * gagPhase; headX = 9 + 3 * gagPhase; break;
                case CatPose.squat: headHeight = 36; headX = 17; break;
                case CatPose.sniff: headHeight = 12; headX = 24; break;
                case CatPose.dig: headHeight = 40; headX = 21; break;
                case CatPose.puff: headHeight = 52; headX = 21; break;
                default: headHeight = 50; headX = 19; break;
            }

            if (step is Step.waitByBowl) render.emptyBowl = true;

            // Hearts are placed relative to the visual position. Each pops in over 0.18 s with a
            // small size overshoot, then fades out over the last 45% of its life. With a life of
            // 1.5, alpha is 0.5 at age 1.1625.
            var hearts = this.hearts.Select(h => {
                double spawn = G.min(1, h.age / 0.18);
                double fadeStart = h.life * 0.55;
                double fade = G.max(0, (h.age - fadeStart) / (h.life - fadeStart));
                double size = h.size * (0.5 + 0.5 * spawn + 0.12 * Math.Sin(Math.PI * spawn));
                return new HeartSnapshot(h.x - scr.x, h.y - scr.y, size, G.max(0, 1 - fade) * G.min(1, spawn * 1.5));
            }).ToList();

            ToySnapshot? ts = null;
            // Only an attached toy is drawn with the pet; a detached one comes through
            // `fallingToy`.
            if (toy is { detached: false } td) {
                ts = new ToySnapshot(td.kind, td.x - scr.x, (td.baseY + td.h) - scr.y, td.angle, td.alpha, td.trail);
            }

            return new Snapshot(render, ts, scale, bubbleText, hearts, now,
                                headHeight * scale, headX * scale, mark);
        }
    }
}
