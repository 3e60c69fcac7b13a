/*
 * Exposes the declared values of four enums as arrays for code that needs to enumerate species,
 * breeds, white marks or personality presets.
 */
namespace DeskPet;

public static class SpeciesCases
{
    public static Species[] allCases => Enum.GetValues<Species>();
}

public static class BreedCases
{
    public static Breed[] allCases => Enum.GetValues<Breed>();
}

public static class WhiteMarksCases
{
    public static WhiteMarks[] allCases => Enum.GetValues<WhiteMarks>();
}

public static class PresetCases
{
    public static PersonalityPreset[] allCases => Enum.GetValues<PersonalityPreset>();
}
