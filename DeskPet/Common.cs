/*
 * Enumerations shared by the pet: species and looks (fur, coat, eyes, tail, ears, breed, white
 * marks), cat poses and expressions, gag marks, toys, personality presets, body part kinds, and
 * drawing options for blending, interpolation quality, line caps, joins and path fill rules.
 */
namespace DeskPet;

public enum Species { cat, dog }
public enum FurColor
{
    black, chocolate, brown, red, cream, blue, silver, white, golden, fawn,
}
public enum CoatPattern
{
    solid, tabby, spotted, tortie, calico, colorpoint, ticked, saddle, husky, blackTan,
    mask, patches, roan,
}
public enum EyeColor { green, yellow, copper, blue, odd, brown, amber }
/// <summary>
/// TailStyle and EarStyle both start with cat, so a default-initialised value of either type is
/// cat.
/// </summary>
public enum TailStyle { cat, straight, curl, bushy, stub, plume, pompom }
public enum EarStyle { cat, upright, floppy, button, bat }

/// <summary>
/// Cat breeds come first, then dogs; mutt opens the dog group.
/// </summary>
public enum Breed
{
    // cats
    domestic, maineCoon, ragdoll, persian, exotic, devonRex, abyssinian,
    british, siberian, americanShorthair, russianBlue, scottishFold, siamese, sphynx, bengal,
    // dogs
    mutt, frenchBulldog, labrador, golden, germanShepherd, dachshund, poodle, beagle,
    /// <summary>
    /// husky and golden are also member names in CoatPattern and FurColor; each enum scopes its own
    /// names, so they do not clash.
    /// </summary>
    rottweiler, pointer, bulldog, corgi, husky, shiba, pug,
}
public enum WhiteMarks { none, chest, socks, tuxedo, lots }

public enum CatPose
{
    sit, stand, walk, run, sleep, jump, fall, held, eat, crouch,
    lie, roll, groom, bat, teeter, hang, sniff, dig, squat, kick, chase, dizzy, puff, stretch,
}
public enum CatExpression
    { normal, happy, closed, surprised, annoyed, meow, blink, drowsy, strain, stare, dizzy, spooked, hiss, yawn }
public enum GagMark { sweat, alarm, stars }
public enum ToyKind { yarn, tennis }

public enum PersonalityPreset { lazy, balanced, playful, foodie, custom }

public enum PartKind { body, head, ears, legs, farLegs, tail, muzzle }

public enum CGBlendMode { normal, destinationOut, sourceAtop, multiply, clear, copy }
/// <summary>
/// The @ prefix lets the C# keyword default serve as a member name.
/// </summary>
public enum CGInterpolationQuality { @default, none, low, medium, high }
public enum CGLineCap { butt, round, square }
public enum CGLineJoin { miter, round, bevel }
public enum CGPathFillRule { winding, evenOdd }
