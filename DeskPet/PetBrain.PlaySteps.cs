/*
 * Defines the pet's action and toy-play steps as sealed record cases nested in Step, each giving a
 * text label through describe(). Parameterless cases return just their name; cases carrying a
 * double d append it in parentheses, formatted by BrainSupport.swiftNum, so lie yields "lie(" plus
 * that text plus ")".
 */
namespace DeskPet;


public sealed partial class PetBrain {
    public abstract partial record Step {
        public sealed partial record roll : Step;
        /// <summary>
        /// As a positional record, two lie steps compare equal when their d values are equal.
        /// </summary>
        public sealed record lie(double d) : Step {
            protected override string describe() => "lie(" + BrainSupport.swiftNum(d) + ")";
        }
        public sealed record waitByBowl(double d) : Step {
            protected override string describe() => "waitByBowl(" + BrainSupport.swiftNum(d) + ")";
        }
        /// <summary>
        /// With no parameters, every toySpawn instance equals every other, and its label never
        /// varies.
        /// </summary>
        public sealed record toySpawn : Step {
            protected override string describe() => "toySpawn";
        }
        public sealed record toyChase : Step {
            protected override string describe() => "toyChase";
        }
        public sealed record toyBat : Step {
            protected override string describe() => "toyBat";
        }
        public sealed record toyWatch(double d) : Step {
            protected override string describe() => "toyWatch(" + BrainSupport.swiftNum(d) + ")";
        }
        public sealed record toyPounce : Step {
            protected override string describe() => "toyPounce";
        }
        public sealed record toyKick : Step {
            protected override string describe() => "toyKick";
        }
        public sealed record toyEnd : Step {
            protected override string describe() => "toyEnd";
        }
        public sealed record adoptToy : Step {
            protected override string describe() => "adoptToy";
        }
        public sealed record petted : Step {
            protected override string describe() => "petted";
        }
        public sealed record shake : Step {
            protected override string describe() => "shake";
        }
        public sealed record stretchYawn : Step {
            protected override string describe() => "stretchYawn";
        }
        public sealed partial record teeter(double d) : Step {
            /// <summary>
            /// Like lie, the label embeds d; the partial modifier lets other declarations of teeter
            /// add members.
            /// </summary>
            protected override string describe() => "teeter(" + BrainSupport.swiftNum(d) + ")";
        }
    }

}
