/*
 * Turns a pet profile into short speech-bubble lines and preview motion values. Each nested record
 * of PreviewThought names one kind of moment, and text matches on that record's type to build the
 * line from the profile's name, species, breed and personality. CatPreview works out walking or
 * running speed and the preview zoom from the same profile's energy, breed scale and size.
 */
using System;
using System.Linq;

namespace DeskPet
{
    public abstract record PreviewThought : IEquatable<PreviewThought>
    {
        public const int tipCount = 6;

        public sealed record hello() : PreviewThought;      // 👋
        /// <summary>
        /// i may be any integer; text does the wrapping, so callers can keep counting up.
        /// </summary>
        public sealed record tip(int i) : PreviewThought;   // one of the hint lines
        public sealed record walk() : PreviewThought;       // pacing around
        public sealed record run() : PreviewThought;        // zooming off
        public sealed record zzz() : PreviewThought;        // sleeping
        public sealed record breed() : PreviewThought;      // flipped to another breed
        public sealed record coat() : PreviewThought;       // flipped to another coat
        public sealed record name() : PreviewThought;       // renamed
        public sealed record nap() : PreviewThought;        // nap time changed
        public sealed record hunger() : PreviewThought;     // hunger time changed
        public sealed record size(bool bigger) : PreviewThought;       // resized
        public sealed record follow(bool on) : PreviewThought;         // followWindow flipped
        public sealed record preset(PersonalityPreset pr) : PreviewThought; // personality preset chosen
        public sealed record love() : PreviewThought;       // cuddled
        public sealed record wake() : PreviewThought;       // rudely woken

        /// <summary>
        /// Builds the line by matching this record's type. A subtype with no arm gets an empty
        /// string. The name arm trims first, so a name of only spaces asks "What's my name?".
        /// </summary>
        public string text(PetProfile p)
        {
            // Only the love line and tip 1 change with species; every other line reads the same
            // for cats and dogs.
            bool dog = p.species == Species.dog;
            // Energy bands split at .25, .5 and .8, so energy 0.6 gives "A brisk walk!" for walk
            // and "Running fast!" for run.
            double en = p.personality.energy;
            return this switch
            {
                hello            => $"Hi! I'm {p.displayName} 👋",
                walk             => en < .25 ? "A slow stroll… 🐢" : en < .5 ? "A relaxed stroll 🐾" : en < .8 ? "A brisk walk! 🐾" : "A very brisk walk! 💨",
                run              => en < .25 ? "An easy jog… 🐢" : en < .5 ? "A steady run 🐾" : en < .8 ? "Running fast! 💨" : "Zoom! Top speed ⚡",
                zzz              => "Zzz… 💤",
                breed            => $"{p.breed.title}? Love it! ✨",
                coat             => "Ooh, a new coat! ✨",
                name             => p.name.Trim() is var nm && nm.Length > 0 ? $"Call me {nm}! 💛" : "What's my name? 🤔",
                nap              => $"I nap if you're away {p.personality.napMinutes} min 😴",
                hunger           => $"I get hungry every {p.personality.hungerText} 🍗",
                size { bigger: var b } => b ? "Bigger on your screen! 🔍" : "Smaller on your screen 🤏",
                follow { on: var o }   => o ? "I'll hop to the window you use 🪟" : "I'll stay right where I am 📍",
                preset { pr: var pr }  => pr switch { PersonalityPreset.lazy => "Lazy days… so comfy 😴", PersonalityPreset.balanced => "A bit of everything 🐾", PersonalityPreset.playful => "So much energy! ⚡", PersonalityPreset.foodie => "Food is life 🍗", _ => "Just right ✨" },
                love             => dog ? "Woof! Love you ❤️" : "Purr… love you ❤️",
                wake             => "Huh? I'm up! 😳",
                tip { i: int i } => (i % tipCount) switch
                {
                    0 => "Click me on screen to open my menu 🐾",
                    1 => dog ? "Pick Play, then throw my ball! 🎾" : "Pick Play, then grab my yarn! 🧶",
                    2 => "Drag me anywhere — I'll stay there",
                    3 => "Click me here for a cuddle ❤️",
                    4 => "Feed me when my bowl is empty 🍗",
                    _ => "Change my look on the right 👉"
                },
                _ => ""
            };
        }
    }

    /// <summary>
    /// Movement speed and zoom of the preview pet, derived from its settings.
    /// </summary>
    public static class CatPreview
    {
        /// <summary>Movement speed for walking or running, from energy, breed scale and size.</summary>
        public static double speed(PetProfile p, bool run)
        {
            // Speed grows linearly with energy, with separate base and slope for walking and
            // running.
            double en = p.personality.energy;
            // The combined scale is capped at 1.3, so breed scale 1.2 at size 1.5 gives 1.8 but is
            // used as 1.3.
            double scale = G.min(1.3, p.breed.shape.scale * p.size);  // a bigger pet covers ground a touch faster
            // With energy 0.5 and scale 1, walking is 35 + 42.5 = 77.5 and running is 220 + 110 =
            // 330.
            return (run ? 220 + 220 * en : 35 + 85 * en) * scale;
        }

        /// <summary>Preview zoom, at most 1.75x, smaller for larger breeds.</summary>
        public static double zoom(PetProfile p) =>
            1.75 / G.max(1, p.breed.shape.scale);

    }
}
