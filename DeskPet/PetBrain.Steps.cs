/*
 * Models the actions a pet can perform as nested records derived from Step. Most records override
 * describe to render themselves as a call-like string, such as walk(x: …, run: …), using
 * BrainSupport helpers to format numbers, booleans, points, surface kinds and text.
 */
using System;

namespace DeskPet;

public sealed partial class PetBrain
{
    public abstract partial record Step : System.IEquatable<Step>
    {
        public sealed partial record sleep : Step;

        public sealed record groom(double d) : Step
        {
            protected override string describe() => "groom(" + BrainSupport.swiftNum(d) + ")";
        }

        public sealed record eat(double d) : Step
        {
            protected override string describe() => "eat(" + BrainSupport.swiftNum(d) + ")";
        }

        public sealed record walk(double x, bool run) : Step
        {
            /// <summary>
            /// The argument labels x and run are written into the output, while groom, eat and
            /// crouch print their single duration unlabeled.
            /// </summary>
            protected override string describe() =>
                $"walk(x: {BrainSupport.swiftNum(x)}, run: {BrainSupport.swiftBool(run)})";
        }

        /// <summary>
        /// Kind is nullable here, so swiftKind must also render a missing surface kind; jump below
        /// always carries one.
        /// </summary>
        public sealed record go(CGPoint to, SurfaceKind? kind, bool run) : Step
        {
            protected override string describe() =>
                $"go(to: {BrainSupport.swiftPoint(to)}, kind: {BrainSupport.swiftKind(kind)}, run: {BrainSupport.swiftBool(run)})";
        }

        public sealed record jump(CGPoint to, SurfaceKind kind, double arc) : Step
        {
            protected override string describe() =>
                $"jump(to: {BrainSupport.swiftPoint(to)}, kind: {BrainSupport.swiftKind(kind)}, arc: {BrainSupport.swiftNum(arc)})";
        }

        public sealed record crouch(double d) : Step
        {
            protected override string describe() => "crouch(" + BrainSupport.swiftNum(d) + ")";
        }

        public sealed record leap(double height) : Step
        {
            protected override string describe() => "leap(height: " + BrainSupport.swiftNum(height) + ")";
        }

        public sealed record say(string text, double d) : Step
        {
            /// <summary>
            /// Text goes through swiftDebugString rather than being inserted raw, while the
            /// duration follows unlabeled.
            /// </summary>
            protected override string describe() =>
                $"say({BrainSupport.swiftDebugString(text)}, {BrainSupport.swiftNum(d)})";
        }

        /// <summary>
        /// Play has no fields, so any two play instances compare equal and always describe as the
        /// bare name.
        /// </summary>
        public sealed record play : Step
        {
            protected override string describe() => "play";
        }

        public sealed partial record roll : Step
        {
            protected override string describe() => "roll";
        }
    }
}
