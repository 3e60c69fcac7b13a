/*
 * Nested enums for the brain's fetch stage, activity mode and physics state.
 */
using System.Collections.Generic;

namespace DeskPet;

public sealed partial class PetBrain
{
    private enum Fetch { waiting, chasing, returning }
    public enum Mode { chill, play, sleep }
    public enum Phys { grounded, airborne, jumping, held }
}
