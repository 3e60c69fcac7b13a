using System;

namespace DeskPet;

public sealed partial class PetBrain
{
    public abstract partial record Step
    {
        public sealed partial record smug : Step
        {
        }

        public sealed record nudge(bool strong) : Step
        {
            /// <summary>
            /// The text mirrors the record's name and field, so log or test output reads like the
            /// step that produced it.
            /// </summary>
            protected override string describe()
            {
                return "nudge(strong: " + BrainSupport.swiftBool(strong) + ")";
            }
        }

        /// <summary>
        /// The double is passed to describe through BrainSupport.swiftNum rather than default
        /// formatting, so every step prints numbers the same way.
        /// </summary>
        public sealed record watchFall(double d) : Step
        {
            protected override string describe()
            {
                return "watchFall(" + BrainSupport.swiftNum(d) + ")";
            }
        }

        /// The cat stops and stares at its own tail, winding up.
        public sealed record noticeTail(double d) : Step
        {
            protected override string describe()
            {
                return "noticeTail(" + BrainSupport.swiftNum(d) + ")";
            }
        }

        /// The cat chases its own tail for a while.
        public sealed record chaseTail(double d) : Step
        {
            protected override string describe()
            {
                return "chaseTail(" + BrainSupport.swiftNum(d) + ")";
            }
        }

        public sealed record dizzy(double d) : Step
        {
            protected override string describe()
            {
                return "dizzy(" + BrainSupport.swiftNum(d) + ")";
            }
        }

        /// <summary>
        /// The only step here with no parameter, so describe returns the bare name with no
        /// parentheses.
        /// </summary>
        public sealed record stagger : Step
        {
            protected override string describe()
            {
                return "stagger";
            }
        }

        /// <summary>
        /// The number and the flag are labelled differently: the first prints positionally, the
        /// second as "startle:".
        /// </summary>
        public sealed record ghostStare(double d, bool startle) : Step
        {
            protected override string describe()
            {
                return $"ghostStare({BrainSupport.swiftNum(d)}, startle: {BrainSupport.swiftBool(startle)})";
            }
        }

        public sealed record puff(double d) : Step
        {
            protected override string describe()
            {
                return "puff(" + BrainSupport.swiftNum(d) + ")";
            }
        }
    }

    /// <summary>
    /// A jump goes from p0 to p1, starting at t0 and lasting dur, with arc shaping the path between
    /// them.
    /// </summary>
    public record struct JumpArc(CGPoint p0, CGPoint p1, double t0, double dur, double arc, SurfaceKind kind);

    public partial record struct Toy : IEquatable<Toy>
    {
        public ToyKind kind;


        /// screen x
        public double x;


        /// resting feet height
        public double baseY;


        /// height above baseY (yarn/fish)
        public double h;

        public double vx;

        public double vh;

        public double angle;

        public double alpha = 1;

        public bool fading;

        public bool held;

        public double trail;

        /// <summary>
        /// Null means no window is linked; it pairs with fallSide and detached for followScreen
        /// toys.
        /// </summary>
        public uint? fallWindow;


        /// followScreen only: the hit side while parked
        public double fallSide;


        /// followScreen only: true once dropped to the plain-physics terminal state
        public bool detached;

        /// <summary>
        /// y and vy sit beside baseY and h, so a toy carries both a height-based and a plain
        /// vertical position.
        /// </summary>
        public double y;

        public double vy;


        /// ball only: parked surface height
        public double? resting;

        /// <summary>
        /// It is kept next to resting, the ball's parked surface height.
        /// </summary>
        public double restTime;

        public bool playBall;

        public bool grabbed;

        public bool inMouth;


        /// surface the yarn/fish rests on: window top / dock top / desktop floor
        public SurfaceKind? restKind;
    }
}
