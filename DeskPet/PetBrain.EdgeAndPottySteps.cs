/*
 * Declares step records nested in PetBrain.Step, each overriding describe to return its own record
 * name. Steps with an argument add that argument in parentheses. Numeric arguments are formatted
 * by BrainSupport.swiftNum and the boolean by BrainSupport.swiftBool, so argument text comes from
 * those helpers rather than from default ToString.
 */
namespace DeskPet {
    public sealed partial class PetBrain {
        public abstract partial record Step {
            public sealed partial record teeter : Step;

            /// <summary>
            /// Steps without parameters return a bare name that matches the record name exactly,
            /// such as "slip" here.
            /// </summary>
            public sealed record slip : Step {
                protected override string describe() {
                    return "slip";
                }
            }

            /// <summary>
            /// The text is built by concatenating "hang(", the result of BrainSupport.swiftNum(d),
            /// and ")". The exact number format is whatever that helper returns.
            /// </summary>
            public sealed record hang(double d) : Step {
                protected override string describe() {
                    return "hang(" + BrainSupport.swiftNum(d) + ")";
                }
            }

            /// <summary>
            /// The text includes the label "fail: " before the value, so pullUp is the only step
            /// here whose argument appears with its name.
            /// </summary>
            public sealed record pullUp(bool fail) : Step {
                protected override string describe() {
                    return "pullUp(fail: " + BrainSupport.swiftBool(fail) + ")";
                }
            }

            public sealed record scramble : Step {
                protected override string describe() {
                    return "scramble";
                }
            }

            public sealed record sniff(double d) : Step {
                protected override string describe() {
                    return "sniff(" + BrainSupport.swiftNum(d) + ")";
                }
            }

            public sealed record dig(double d) : Step {
                protected override string describe() {
                    return "dig(" + BrainSupport.swiftNum(d) + ")";
                }
            }

            public sealed record squat(double d) : Step {
                protected override string describe() {
                    return "squat(" + BrainSupport.swiftNum(d) + ")";
                }
            }

            public sealed record kickBack(double d) : Step {
                protected override string describe() {
                    return "kickBack(" + BrainSupport.swiftNum(d) + ")";
                }
            }

            public sealed record walkAway : Step {
                protected override string describe() {
                    return "walkAway";
                }
            }

            public sealed record demoDone : Step {
                protected override string describe() {
                    return "demoDone";
                }
            }

            public sealed record knockSpawn : Step {
                protected override string describe() {
                    return "knockSpawn";
                }
            }

            public sealed partial record smug(double d) : Step {
                /// <summary>
                /// smug is declared partial, yet it builds its text in the same shape as sniff,
                /// dig, squat and kickBack.
                /// </summary>
                protected override string describe() {
                    return "smug(" + BrainSupport.swiftNum(d) + ")";
                }
            }
        }
    }
}
