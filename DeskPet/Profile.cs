/*
 * Coat bundles a pet's colour, pattern, white marks and eye colour, and turns colour plus pattern
 * into a short description. summary gives the cat wording from the colour's adjective, and
 * summaryFor hands that back for any non-dog. Personality carries three plain numeric modifiers.
 */
namespace DeskPet;

/// <summary>Genotype: what a pet looks like.</summary>
public record struct Coat(FurColor color, CoatPattern pattern, WhiteMarks white, EyeColor eyes)
{
    /// <summary>Kind-neutral description: cat's <c>summary</c> on a cat, the
    /// dog vocabulary on a dog.</summary>
    public readonly string summaryFor(Species sp)
    {
        // Any species other than dog, cats included, gets the cat wording unchanged.
        if (sp != Species.dog) return summary;
        // A dog's red is called red and its blue is called grey.
        string a = color == FurColor.red  ? "red"
                 : color == FurColor.blue ? "grey" : color.adjective;
        // A blue husky dog reads "grey & white". Saddle ignores colour, and tabby, spotted,
        // ticked, solid and the other unlisted patterns fall back to the bare colour word.
        return pattern switch
        {
            CoatPattern.husky     => $"{a} & white",
            CoatPattern.blackTan  => $"{a} & tan",
            CoatPattern.mask      => $"{a}, dark mask",
            CoatPattern.patches   => $"white with {a} patches",
            CoatPattern.roan      => $"{a} roan",
            CoatPattern.saddle    => "tricolor",
            _                     => a,
        };
    }

    /// <summary>Adjective wording.</summary>
    public readonly string summary => pattern switch
    {
        CoatPattern.solid      => color.adjective,
        CoatPattern.tabby      => $"{color.adjective} tabby",
        CoatPattern.spotted    => $"{color.adjective} spotted",
        CoatPattern.tortie     => "tortoiseshell",
        CoatPattern.calico     => "calico",
        CoatPattern.colorpoint => "colorpoint",
        CoatPattern.saddle     => "tricolor",
        CoatPattern.husky      => $"{color.adjective} & white",
        CoatPattern.blackTan   => $"{color.adjective} & tan",
        CoatPattern.mask       => $"{color.adjective}, dark mask",
        CoatPattern.patches    => $"white with {color.adjective} patches",
        CoatPattern.ticked     => $"{color.adjective} ticked",
        CoatPattern.roan       => $"{color.adjective} roan",
        _                      => color.adjective,
    };
}

/// <summary>Personality modifiers.</summary>
public record struct Personality(double energy, double sleepiness, double appetite);
