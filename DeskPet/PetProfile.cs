/*
 * Holds the pet's saved identity and round-trips it through JSON text built with
 * System.Text.Json.Nodes. toJSON writes enums by name and each coat as an object of four names.
 * fromJSON starts from a default profile and overwrites a field only when its node decodes.
 * switchSpecies keeps one breed and coat of the other species in otherBreed and otherCoat, so
 * switching back restores them.
 */
using System.Text.Json.Nodes;

namespace DeskPet;

/// The whole persisted identity of the pet. Each field is decoded independently;
/// a missing or bad one falls back to its default.
public record struct PetProfile
{
    public string name;
    public Breed breed;
    public Coat coat;
    public PersonalityPreset preset;
    public Personality personality;
    public double size;
    public bool followActiveWindow;
    public Breed? otherBreed;
    public Coat? otherCoat;

    public PetProfile()
    {
        // These defaults also serve as fromJSON's fallback for any field that fails to decode.
        name = "Milo";
        breed = Breed.domestic;
        coat = breed.defaultCoat;
        preset = PersonalityPreset.balanced;
        personality = PersonalityPreset.balanced.traits!.Value;
        size = 1.0;
        followActiveWindow = true;
    }

    public Species species => breed.species;

    public string displayName
    {
        get
        {
            var trimmed = name.Trim();
            // A name of only spaces counts as empty and falls back to "Buddy" for dogs and "Kitty"
            // for every other species.
            return trimmed.Length > 0 ? trimmed : species == Species.dog ? "Buddy" : "Kitty";
        }
    }

    /// Cross-species switch with same-species memory: stash off, restore on when returning.
    public void switchSpecies(Species sp)
    {
        // A same-species request returns early, so the stash is not overwritten with the current
        // breed.
        if (sp == species) return;
        // The current breed and coat are captured first because both branches overwrite them
        // before they are stashed.
        var (b, c) = (breed, coat);
        // The stash is restored only if it belongs to the target species. For example, going dog
        // to cat stashes the dog breed and picks the cat default; going back restores the dog
        // breed and stashes the cat.
        if (otherBreed is { } ob && ob.species == sp)
        {
            breed = ob;
            coat = otherCoat ?? ob.defaultCoat;
        }
        else
        {
            breed = sp.defaultBreed;
            coat = sp.defaultBreed.defaultCoat;
        }
        otherBreed = b;
        otherCoat = c;
    }

    // MARK: - JSON

    public string toJSON()
    {
        var root = new JsonObject
        {
            ["name"] = name,
            ["breed"] = breed.ToString(),
            ["coat"] = coatJSON(coat),
            ["preset"] = preset.ToString(),
            ["personality"] = new JsonObject
            {
                ["energy"] = personality.energy,
                ["sleepiness"] = personality.sleepiness,
                ["appetite"] = personality.appetite,
            },
            ["size"] = size,
            ["followActiveWindow"] = followActiveWindow,
        };
        // Null optional fields are left out of the JSON, and fromJSON reads an absent key back as
        // null.
        if (otherBreed is { } ob) root["otherBreed"] = ob.ToString();
        if (otherCoat is { } oc) root["otherCoat"] = coatJSON(oc);
        return root.ToJsonString();
    }

    private static JsonObject coatJSON(Coat c) => new()
    {
        ["color"] = c.color.ToString(),
        ["pattern"] = c.pattern.ToString(),
        ["white"] = c.white.ToString(),
        ["eyes"] = c.eyes.ToString(),
    };

    public static PetProfile? fromJSON(string json)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json);
        }
        catch
        {
            return null;
        }
        // Null is returned only for unparsable text or a root that is not an object; every other
        // problem is handled per field.
        if (root is not JsonObject o) return null;
        var d = new PetProfile();
        // p starts as a default profile, so a field not assigned below, such as personality when
        // that key is absent, keeps its default.
        var p = new PetProfile();
        p.name = str(o["name"]) ?? d.name;
        p.breed = parse<Breed>(o["breed"]) ?? d.breed;
        p.coat = readCoat(o["coat"]) ?? d.coat;
        // An absent or JSON-null preset gives the default, balanced, while a present but
        // unrecognized or non-string value gives custom.
        p.preset = o["preset"] != null ? parse<PersonalityPreset>(o["preset"]) ?? PersonalityPreset.custom : d.preset;
        if (o["personality"] is JsonObject pers)
        {
            // Each trait falls back to 0.5 on its own; for example {"energy":0.9} gives energy
            // 0.9, sleepiness 0.5, appetite 0.5.
            var e = num(pers["energy"]) ?? 0.5;
            var s = num(pers["sleepiness"]) ?? 0.5;
            var a = num(pers["appetite"]) ?? 0.5;
            p.personality = new Personality(e, s, a);
        }
        p.size = num(o["size"]) ?? d.size;
        p.followActiveWindow = boolean(o["followActiveWindow"]) ?? d.followActiveWindow;
        p.otherBreed = parse<Breed>(o["otherBreed"]);
        p.otherCoat = readCoat(o["otherCoat"]);
        return p;
    }

    /// <summary>
    /// GetValue throws when the node holds another JSON type, such as a number where a string is
    /// wanted; the catch turns that into null, as does a null node.
    /// </summary>
    private static string? str(JsonNode? n)
    {
        try
        {
            return n?.GetValue<string>();
        }
        catch
        {
            return null;
        }
    }

    private static double? num(JsonNode? n)
    {
        try
        {
            return n?.GetValue<double>();
        }
        catch
        {
            return null;
        }
    }

    private static bool? boolean(JsonNode? n)
    {
        try
        {
            return n?.GetValue<bool>();
        }
        catch
        {
            return null;
        }
    }

    /// Every enum decoded per value: a bad one falls back at that field, not the whole profile.
    private static T? parse<T>(JsonNode? n) where T : struct, Enum =>
        str(n) is { } s && Enum.TryParse<T>(s, false, out var v) && Enum.IsDefined<T>(v) && v.ToString() == s ? v : null;

    private static Coat? readCoat(JsonNode? n)
    {
        // A coat is all or nothing: if any of the four names fails to parse, the result is null
        // and the caller uses its fallback.
        if (n is not JsonObject o) return null;
        var color = parse<FurColor>(o["color"]);
        var pattern = parse<CoatPattern>(o["pattern"]);
        var white = parse<WhiteMarks>(o["white"]);
        var eyes = parse<EyeColor>(o["eyes"]);
        return color != null && pattern != null && white != null && eyes != null
            ? new Coat(color.Value, pattern.Value, white.Value, eyes.Value)
            : null;
    }
}
