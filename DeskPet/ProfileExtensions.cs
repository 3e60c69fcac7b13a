/*
 * Maps the pet profile enums (species, breed, fur colour, coat pattern, white marks, eye colour,
 * personality preset and personality) to display text, RGB colours, body and face proportions and
 * lists of allowed choices, using C# extension members so callers read them as properties such as
 * breed.title or species.colors. Species is derived from a breed's enum position, and species in
 * turn picks the breed list, fur palette and eye list. A breed's full shape is built in two steps:
 * a body shape from a per-breed table, with dog rows built through a shared helper, then the
 * breed's face shape set on top. Lookups are switches or conditionals with no mutable shared
 * state, and arrays and shapes are built fresh on each access. Unlisted enum values fall back to
 * ToString, an empty string, mid-grey or a default-constructed shape.
 */
namespace DeskPet;

/// <summary>
/// Holds only extension blocks and two private members, so there is no instance state; the slate
/// colour is the only static field.
/// </summary>
public static class ProfileExtensions
{
    /// <summary>
    /// Species is treated as two-valued: each property here tests only for cat, so any other
    /// Species value gets the dog answer.
    /// </summary>
    extension(Species s)
    {
        public string title => s == Species.cat ? "Cat" : "Dog";
        public string emoji => s == Species.cat ? "🐱" : "🐶";
        // Domestic and mutt both fall on the matching side of Breed.species, so
        // defaultBreed.species returns the species it was read from.
        public Breed defaultBreed => s == Species.cat ? Breed.domestic : Breed.mutt;
        // Filters every Breed value through the enum-position rule in Breed.species, so the list
        // comes out in enum value order and a new array is built on each call; a breed declared
        // outside the mutt–pug range lands in the cat list.
        public Breed[] breeds => Enum.GetValues<Breed>().Where(b => b.species == s).ToArray();
        // Both palettes hold eight colours and share black, chocolate, red, cream, white and blue;
        // brown and silver are cat-only, golden and fawn dog-only. Every shown defaultCoat colour
        // is in its species' palette.
        public FurColor[] colors => s == Species.cat
            ? [FurColor.black, FurColor.chocolate, FurColor.brown, FurColor.red, FurColor.cream, FurColor.blue, FurColor.silver, FurColor.white]
            : [FurColor.black, FurColor.chocolate, FurColor.golden, FurColor.red, FurColor.fawn, FurColor.cream, FurColor.white, FurColor.blue];
        // Blue and odd are offered to both species, green, yellow and copper only to cats, and
        // brown and amber only to dogs. Every shown defaultCoat eye colour appears in its species'
        // list.
        public EyeColor[] eyeColors => s == Species.cat
            ? [EyeColor.green, EyeColor.yellow, EyeColor.copper, EyeColor.blue, EyeColor.odd]
            : [EyeColor.brown, EyeColor.amber, EyeColor.blue, EyeColor.odd];
    }

    /// <summary>
    /// Builds a dog body shape so the dog rows of baseShape stay short: it sets species to dog and
    /// derives earsFolded from the ear style, which is true only for button ears (rottweiler,
    /// bulldog and pug below). Fields it does not take, such as cheeks, hairless, earTufts and
    /// face, keep BreedShape's own initial values; face is filled in later by shape. Several rows
    /// pass 1.3 and 0.7 explicitly, which equal the tail defaults.
    /// </summary>
    private static BreedShape dogShape(double scale, double legLength, EarStyle ears, TailStyle tail,
        double muzzle, double bodyLength = 1, double bodyHeight = 1, double headSize = 1, double earSize = 1,
        double tailThickness = 1.3, double tailLength = 0.7, bool longFur = false, bool flatFace = false,
        bool curly = false) => new()
    {
        species = Species.dog, scale = scale, bodyLength = bodyLength, bodyHeight = bodyHeight,
        legLength = legLength, headSize = headSize, earSize = earSize, tailThickness = tailThickness,
        tailLength = tailLength, earsFolded = ears == EarStyle.button, muzzle = muzzle,
        ears = ears, tail = tail, longFur = longFur, flatFace = flatFace, curly = curly,
    };

    /// <summary>
    /// Per-breed lookups: display text, face and body proportions, allowed coat patterns and a
    /// starting coat. Each switch builds a new value on every access.
    /// </summary>
    extension(Breed b)
    {
        // This depends on enum order. Every Breed value from mutt through pug counts as a dog,
        // and everything else counts as a cat. A new dog breed declared outside that range would
        // be treated as a cat by breeds, by the allowedPatterns fallback and by anything else that
        // reads species.
        public Species species => b is >= Breed.mutt and <= Breed.pug ? Species.dog : Species.cat;

        // An unlisted value falls back to the enum name, so a new breed shows its identifier until
        // a row is added here.
        public string title => b switch
        {
            Breed.domestic => "Domestic",
            Breed.british => "British Shorthair",
            Breed.maineCoon => "Maine Coon",
            Breed.scottishFold => "Scottish Fold",
            Breed.siamese => "Siamese",
            Breed.persian => "Persian",
            Breed.sphynx => "Sphynx",
            Breed.bengal => "Bengal",
            Breed.ragdoll => "Ragdoll",
            Breed.exotic => "Exotic Shorthair",
            Breed.devonRex => "Devon Rex",
            Breed.abyssinian => "Abyssinian",
            Breed.siberian => "Siberian",
            Breed.americanShorthair => "American Shorthair",
            Breed.russianBlue => "Russian Blue",
            Breed.frenchBulldog => "French Bulldog",
            Breed.golden => "Golden Retriever",
            Breed.germanShepherd => "German Shepherd",
            Breed.poodle => "Poodle",
            Breed.rottweiler => "Rottweiler",
            Breed.pointer => "German Shorthaired Pointer",
            Breed.bulldog => "Bulldog",
            Breed.mutt => "Mixed breed",
            Breed.labrador => "Labrador",
            Breed.corgi => "Corgi",
            Breed.shiba => "Shiba Inu",
            Breed.dachshund => "Dachshund",
            Breed.pug => "Pug",
            Breed.husky => "Husky",
            Breed.beagle => "Beagle",
            _ => b.ToString(),
        };

        // An unlisted breed gets an empty string rather than its name, unlike title.
        public string blurb => b switch
        {
            Breed.domestic => "Classic house cat",
            Breed.british => "Round and plush",
            Breed.maineCoon => "Big, with ear tufts",
            Breed.scottishFold => "Folded ears",
            Breed.siamese => "Slim, with a dark mask",
            Breed.persian => "Fluffy, flat face",
            Breed.sphynx => "Hairless, big ears",
            Breed.bengal => "Athletic and spotted",
            Breed.ragdoll => "Big, fluffy, blue eyes",
            Breed.exotic => "Flat face, plush coat",
            Breed.devonRex => "Huge ears, pixie face",
            Breed.abyssinian => "Ticked coat, big ears",
            Breed.siberian => "Fluffy forest cat",
            Breed.americanShorthair => "Sturdy silver tabby",
            Breed.russianBlue => "Silver-blue, green eyes",
            Breed.frenchBulldog => "Bat ears, flat face",
            Breed.golden => "Fluffy and golden",
            Breed.germanShepherd => "Black saddle, tall ears",
            Breed.poodle => "Curly, with a pom-pom",
            Breed.rottweiler => "Strong, black & tan",
            Breed.pointer => "Liver ticking, long legs",
            Breed.bulldog => "Stocky, wrinkly face",
            Breed.mutt => "One of a kind, friendly",
            Breed.labrador => "Big, kind, floppy ears",
            Breed.corgi => "Short legs, huge ears",
            Breed.shiba => "Fox face, curly tail",
            Breed.dachshund => "Long body, tiny legs",
            Breed.pug => "Flat face, curly tail",
            Breed.husky => "Wolf mask, blue eyes",
            Breed.beagle => "Tricolor, long ears",
            _ => string.Empty,
        };

        // Combines the two tables: it takes body proportions from baseShape and then sets face
        // from the face table. Because every baseShape arm builds a new BreedShape, writing face
        // here cannot change what a later call returns. Callers outside this class get the
        // complete shape only through this property, since baseShape is private.
        public BreedShape shape { get { var s = b.baseShape; s.face = b.face; return s; } }

        public FaceShape face => b switch
        {
            Breed.domestic => new FaceShape(),
            Breed.maineCoon => new FaceShape { eyeRound = 0.2, headTall = 1.05, wedge = 0.2 },
            Breed.ragdoll => new FaceShape { eyeSize = 1.08, eyeRound = 0.6, headWide = 1.05 },
            Breed.persian => new FaceShape { eyeSize = 1.08, eyeRound = 1.0, eyeSpread = 1.08, noseSize = 0.8 },
            Breed.exotic => new FaceShape { eyeSize = 1.1, eyeRound = 1.0, eyeSpread = 1.12, headWide = 1.05, noseSize = 0.8 },
            Breed.devonRex => new FaceShape { eyeSize = 1.22, eyeRound = 0.6, eyeSpread = 1.1, headTall = 0.95, wedge = 0.5 },
            Breed.abyssinian => new FaceShape { eyeSize = 1.05, eyeRound = -0.6, eyeTilt = 0.18, wedge = 0.35, noseColor = new RGB(0.74, 0.36, 0.3) },
            Breed.british => new FaceShape { eyeSize = 1.06, eyeRound = 1.0, eyeSpread = 1.05, headWide = 1.08, noseColor = slate },
            Breed.siberian => new FaceShape { eyeRound = 0.3, headWide = 1.05, wedge = 0.15 },
            Breed.americanShorthair => new FaceShape { eyeRound = 0.45, eyeSpread = 1.05, headWide = 1.05 },
            Breed.russianBlue => new FaceShape { eyeRound = -0.2, eyeTilt = 0.1, eyeSpread = 1.14, wedge = 0.3, noseColor = slate },
            Breed.scottishFold => new FaceShape { eyeSize = 1.12, eyeRound = 1.0, eyeSpread = 1.05 },
            Breed.siamese => new FaceShape { eyeSize = 0.95, eyeRound = -0.8, eyeTilt = 0.26, headTall = 1.08, wedge = 0.6 },
            Breed.sphynx => new FaceShape { eyeRound = -0.3, eyeTilt = 0.16, wedge = 0.35 },
            Breed.bengal => new FaceShape { eyeSize = 0.95, eyeRound = 0.1, eyeTilt = 0.08, wedge = 0.2, noseSize = 1.15 },
            // A mixed breed: brows over the eyes, otherwise an ordinary dog face.
            Breed.mutt => new FaceShape { brows = true },
            Breed.frenchBulldog => new FaceShape { eyeRound = 1.0, eyeSpread = 1.15, eyeHeight = -0.04, headWide = 1.06,
                noseSize = 1.1, muzzleTall = 1.1 },
            Breed.labrador => new FaceShape { eyeSize = 0.95, noseSize = 1.15, muzzleTall = 1.15, brows = true, jowls = true },
            Breed.golden => new FaceShape { eyeSize = 0.95, eyeRound = -0.2, noseSize = 1.1, muzzleTall = 1.05, brows = true },
            Breed.germanShepherd => new FaceShape { eyeSize = 0.92, eyeRound = -0.5, eyeTilt = 0.12, wedge = 0.2,
                noseSize = 1.05, muzzleTall = 0.9, brows = true },
            Breed.dachshund => new FaceShape { eyeSize = 0.95, muzzleTall = 0.8 },
            Breed.poodle => new FaceShape { eyeSize = 0.9, eyeRound = -0.3, headTall = 1.1, noseSize = 0.9, muzzleTall = 0.8 },
            Breed.beagle => new FaceShape { eyeSize = 1.1, eyeRound = 0.5, eyeHeight = -0.02, noseSize = 1.05, jowls = true },
            Breed.rottweiler => new FaceShape { eyeSize = 0.85, eyeRound = -0.4, headWide = 1.08, muzzleTall = 1.08, jowls = true },
            Breed.pointer => new FaceShape { eyeSize = 0.9, eyeRound = -0.2, headTall = 1.05, noseSize = 1.1, jowls = true },
            Breed.bulldog => new FaceShape { eyeRound = 0.6, eyeSpread = 1.2, eyeHeight = 0.05, headWide = 1.15,
                noseSize = 1.2, muzzleTall = 1.2, jowls = true, underbite = true },
            Breed.corgi => new FaceShape { eyeRound = -0.2, wedge = 0.35, noseSize = 0.9, muzzleTall = 0.85 },
            Breed.husky => new FaceShape { eyeRound = -0.5, eyeTilt = 0.12, wedge = 0.2, muzzleTall = 0.9, brows = true },
            Breed.shiba => new FaceShape { eyeSize = 0.85, eyeRound = -0.7, eyeTilt = 0.2, wedge = 0.4, noseSize = 0.9, muzzleTall = 0.8 },
            Breed.pug => new FaceShape { eyeSize = 1.15, eyeRound = 1.0, eyeSpread = 1.12 },
            _ => new FaceShape(),
        };

        // Cat rows set fields directly and do not set species, so they keep BreedShape's initial
        // species; dog rows go through dogShape, which sets species to dog. In the shown rows
        // legLength runs from 0.52 (dachshund) to 1.35 (poodle) and scale from 0.94 (devonRex) to
        // 1.32 (germanShepherd). Domestic and the fallback arm both use BreedShape's initial
        // values.
        private BreedShape baseShape => b switch
        {
            Breed.domestic => new BreedShape(),
            Breed.british => new BreedShape { scale = 1.05, bodyHeight = 1.18, legLength = 0.85, headSize = 1.16, earSize = 0.7, cheeks = 1.0, tailThickness = 1.25, tailLength = 0.85 },
            Breed.maineCoon => new BreedShape { scale = 1.22, bodyLength = 1.12, bodyHeight = 1.05, legLength = 1.05, headSize = 1.03, earSize = 1.15, cheeks = 0.4, tailThickness = 1.7, tailLength = 1.12, earTufts = true, longFur = true },
            Breed.scottishFold => new BreedShape { scale = 1.0, bodyHeight = 1.10, legLength = 0.9, headSize = 1.12, earSize = 0.8, cheeks = 0.8, tailThickness = 1.1, earsFolded = true },
            Breed.siamese => new BreedShape { scale = 0.96, bodyLength = 1.1, bodyHeight = 0.85, legLength = 1.25, headSize = 0.92, earSize = 1.35, tailThickness = 0.75, tailLength = 1.2 },
            Breed.persian => new BreedShape { scale = 1.05, bodyHeight = 1.15, legLength = 0.72, headSize = 1.15, earSize = 0.6, cheeks = 1.0, tailThickness = 1.65, tailLength = 0.9, longFur = true, flatFace = true },
            Breed.sphynx => new BreedShape { scale = 0.98, bodyHeight = 0.9, legLength = 1.12, headSize = 0.95, earSize = 1.55, tailThickness = 0.6, tailLength = 1.1, hairless = true },
            Breed.bengal => new BreedShape { scale = 1.05, bodyLength = 1.12, legLength = 1.1, earSize = 0.95, tailThickness = 1.0 },
            Breed.ragdoll => new BreedShape { scale = 1.2, bodyLength = 1.1, bodyHeight = 1.1, headSize = 1.05, earSize = 0.85, cheeks = 0.5, tailThickness = 1.65, tailLength = 1.05, longFur = true },
            Breed.exotic => new BreedShape { scale = 1.03, bodyHeight = 1.15, legLength = 0.75, headSize = 1.15, earSize = 0.6, cheeks = 1.0, tailThickness = 1.25, tailLength = 0.85, flatFace = true },
            Breed.devonRex => new BreedShape { scale = 0.94, bodyLength = 1.05, bodyHeight = 0.85, legLength = 1.18, headSize = 0.95, earSize = 1.75, tailThickness = 0.7, tailLength = 1.12 },
            Breed.abyssinian => new BreedShape { scale = 1.0, bodyLength = 1.08, bodyHeight = 0.9, legLength = 1.22, headSize = 0.95, earSize = 1.4, tailThickness = 0.85, tailLength = 1.15 },
            Breed.siberian => new BreedShape { scale = 1.18, bodyLength = 1.05, bodyHeight = 1.12, headSize = 1.06, earSize = 0.9, cheeks = 0.6, tailThickness = 1.8, longFur = true },
            Breed.americanShorthair => new BreedShape { scale = 1.05, bodyHeight = 1.1, legLength = 0.95, headSize = 1.08, earSize = 0.85, cheeks = 0.6, tailThickness = 1.1 },
            Breed.russianBlue => new BreedShape { scale = 1.0, bodyLength = 1.05, bodyHeight = 0.92, legLength = 1.15, headSize = 0.95, earSize = 1.2, tailThickness = 0.9, tailLength = 1.1 },

            Breed.frenchBulldog => dogShape(1.0, 0.72, EarStyle.bat, TailStyle.stub, muzzle: 0.30, bodyLength: 0.95, bodyHeight: 1.15, headSize: 1.22, earSize: 1.15, tailThickness: 1.3, tailLength: 0.7, flatFace: true),
            Breed.golden => dogShape(1.30, 1.22, EarStyle.floppy, TailStyle.plume, muzzle: 1.05, bodyLength: 1.12, bodyHeight: 1.10, headSize: 1.05, earSize: 0.95, tailThickness: 1.8, tailLength: 0.9, longFur: true),
            Breed.germanShepherd => dogShape(1.32, 1.25, EarStyle.upright, TailStyle.plume, muzzle: 1.20, bodyLength: 1.15, bodyHeight: 1.05, headSize: 1.02, earSize: 1.25, tailThickness: 1.6, tailLength: 0.95),
            Breed.poodle => dogShape(1.15, 1.35, EarStyle.floppy, TailStyle.pompom, muzzle: 1.15, bodyLength: 1.0, bodyHeight: 1.0, headSize: 0.95, earSize: 1.10, tailThickness: 1.1, tailLength: 0.6, curly: true),
            Breed.rottweiler => dogShape(1.30, 1.12, EarStyle.button, TailStyle.stub, muzzle: 0.95, bodyLength: 1.0, bodyHeight: 1.15, headSize: 1.12, earSize: 0.90, tailThickness: 1.3, tailLength: 0.7),
            Breed.pointer => dogShape(1.25, 1.30, EarStyle.floppy, TailStyle.straight, muzzle: 1.20, bodyLength: 1.10, bodyHeight: 0.95, headSize: 0.98, earSize: 1.0, tailThickness: 1.1, tailLength: 0.5),
            Breed.bulldog => dogShape(1.15, 0.62, EarStyle.button, TailStyle.stub, muzzle: 0.30, bodyLength: 1.0, bodyHeight: 1.28, headSize: 1.28, earSize: 0.75, tailThickness: 1.3, tailLength: 0.7, flatFace: true),
            Breed.mutt => dogShape(1.10, 1.20, EarStyle.floppy, TailStyle.straight, muzzle: 0.95, bodyLength: 1.05, bodyHeight: 1.0, headSize: 1.0, earSize: 0.95, tailThickness: 1.3, tailLength: 0.7),
            Breed.labrador => dogShape(1.28, 1.25, EarStyle.floppy, TailStyle.straight, muzzle: 1.05, bodyLength: 1.12, bodyHeight: 1.12, headSize: 1.04, earSize: 0.9, tailThickness: 1.6, tailLength: 0.8),
            Breed.corgi => dogShape(1.05, 0.58, EarStyle.upright, TailStyle.stub, muzzle: 0.9, bodyLength: 1.25, bodyHeight: 1.0, headSize: 1.05, earSize: 1.5, tailThickness: 1.3, tailLength: 0.7),
            Breed.shiba => dogShape(1.05, 1.10, EarStyle.upright, TailStyle.curl, muzzle: 0.85, bodyLength: 1.0, bodyHeight: 1.0, headSize: 1.0, earSize: 0.95, tailThickness: 1.7, tailLength: 0.7),
            Breed.dachshund => dogShape(1.00, 0.52, EarStyle.floppy, TailStyle.straight, muzzle: 1.25, bodyLength: 1.42, bodyHeight: 0.95, headSize: 0.95, earSize: 1.3, tailThickness: 1.0, tailLength: 0.85),
            Breed.pug => dogShape(0.95, 0.82, EarStyle.button, TailStyle.curl, muzzle: 0.35, bodyLength: 0.95, bodyHeight: 1.15, headSize: 1.20, earSize: 0.9, tailThickness: 1.5, tailLength: 0.6, flatFace: true),
            Breed.husky => dogShape(1.25, 1.20, EarStyle.upright, TailStyle.bushy, muzzle: 1.0, bodyLength: 1.08, bodyHeight: 1.0, headSize: 1.0, earSize: 1.05, tailThickness: 2.0, tailLength: 0.9, longFur: true),
            Breed.beagle => dogShape(1.08, 1.05, EarStyle.floppy, TailStyle.straight, muzzle: 0.95, bodyLength: 1.0, bodyHeight: 1.0, headSize: 1.02, earSize: 1.20, tailThickness: 1.2, tailLength: 0.85),
            _ => new BreedShape(),
        };

        // Breeds without their own row, which among the shown breeds are all cat breeds, take
        // every cat pattern through catPatterns, so a dog breed missing a row would be offered
        // cat-only patterns such as tortie. The shared mutt, labrador, corgi and shiba row lists
        // six dog patterns and leaves out husky. Each shown defaultCoat pattern appears in its
        // breed's list here.
        public CoatPattern[] allowedPatterns => b switch
        {
            Breed.siamese => [CoatPattern.colorpoint],
            Breed.bengal => [CoatPattern.spotted, CoatPattern.tabby],
            Breed.sphynx => [CoatPattern.solid, CoatPattern.tortie, CoatPattern.calico, CoatPattern.colorpoint],
            Breed.ragdoll => [CoatPattern.colorpoint],
            Breed.abyssinian => [CoatPattern.ticked],
            Breed.russianBlue => [CoatPattern.solid],
            Breed.americanShorthair => [CoatPattern.tabby, CoatPattern.solid, CoatPattern.tortie, CoatPattern.calico],
            Breed.frenchBulldog => [CoatPattern.solid, CoatPattern.mask, CoatPattern.patches],
            Breed.golden => [CoatPattern.solid],
            Breed.germanShepherd => [CoatPattern.saddle, CoatPattern.solid],
            Breed.poodle => [CoatPattern.solid, CoatPattern.patches],
            Breed.rottweiler => [CoatPattern.blackTan],
            Breed.pointer => [CoatPattern.roan, CoatPattern.patches, CoatPattern.solid],
            Breed.bulldog => [CoatPattern.patches, CoatPattern.solid, CoatPattern.mask],
            Breed.husky => [CoatPattern.husky, CoatPattern.saddle, CoatPattern.solid],
            Breed.beagle => [CoatPattern.saddle, CoatPattern.patches, CoatPattern.solid],
            Breed.dachshund => [CoatPattern.blackTan, CoatPattern.solid],
            Breed.pug => [CoatPattern.mask, CoatPattern.solid],
            Breed.mutt or Breed.labrador or Breed.corgi or Breed.shiba =>
                [CoatPattern.solid, CoatPattern.patches, CoatPattern.saddle, CoatPattern.blackTan, CoatPattern.mask, CoatPattern.roan],
            _ => CoatPattern.catPatterns,
        };

        // A starting coat is colour, pattern, white marks and eye colour, and the fallback equals
        // domestic. In every shown row the colour is in the species palette, the pattern is in
        // allowedPatterns and the eye colour is in the species eye list, so no default starts
        // outside those lists.
        public Coat defaultCoat => b switch
        {
            Breed.domestic => new Coat(FurColor.red, CoatPattern.tabby, WhiteMarks.chest, EyeColor.green),
            Breed.british => new Coat(FurColor.blue, CoatPattern.solid, WhiteMarks.none, EyeColor.copper),
            Breed.maineCoon => new Coat(FurColor.brown, CoatPattern.tabby, WhiteMarks.chest, EyeColor.yellow),
            Breed.scottishFold => new Coat(FurColor.silver, CoatPattern.tabby, WhiteMarks.none, EyeColor.copper),
            Breed.siamese => new Coat(FurColor.black, CoatPattern.colorpoint, WhiteMarks.none, EyeColor.blue),
            Breed.persian => new Coat(FurColor.cream, CoatPattern.solid, WhiteMarks.none, EyeColor.copper),
            Breed.sphynx => new Coat(FurColor.cream, CoatPattern.solid, WhiteMarks.none, EyeColor.green),
            Breed.bengal => new Coat(FurColor.brown, CoatPattern.spotted, WhiteMarks.none, EyeColor.green),
            Breed.ragdoll => new Coat(FurColor.black, CoatPattern.colorpoint, WhiteMarks.socks, EyeColor.blue),
            Breed.exotic => new Coat(FurColor.red, CoatPattern.tabby, WhiteMarks.none, EyeColor.copper),
            Breed.devonRex => new Coat(FurColor.cream, CoatPattern.tabby, WhiteMarks.none, EyeColor.green),
            Breed.abyssinian => new Coat(FurColor.brown, CoatPattern.ticked, WhiteMarks.none, EyeColor.green),
            Breed.siberian => new Coat(FurColor.brown, CoatPattern.tabby, WhiteMarks.lots, EyeColor.green),
            Breed.americanShorthair => new Coat(FurColor.silver, CoatPattern.tabby, WhiteMarks.none, EyeColor.green),
            Breed.russianBlue => new Coat(FurColor.blue, CoatPattern.solid, WhiteMarks.none, EyeColor.green),
            Breed.frenchBulldog => new Coat(FurColor.cream, CoatPattern.solid, WhiteMarks.chest, EyeColor.brown),
            Breed.golden => new Coat(FurColor.golden, CoatPattern.solid, WhiteMarks.none, EyeColor.brown),
            Breed.germanShepherd => new Coat(FurColor.black, CoatPattern.saddle, WhiteMarks.none, EyeColor.brown),
            Breed.poodle => new Coat(FurColor.cream, CoatPattern.solid, WhiteMarks.none, EyeColor.brown),
            Breed.rottweiler => new Coat(FurColor.black, CoatPattern.blackTan, WhiteMarks.none, EyeColor.brown),
            Breed.pointer => new Coat(FurColor.chocolate, CoatPattern.roan, WhiteMarks.none, EyeColor.brown),
            Breed.bulldog => new Coat(FurColor.fawn, CoatPattern.patches, WhiteMarks.none, EyeColor.brown),
            Breed.mutt => new Coat(FurColor.fawn, CoatPattern.patches, WhiteMarks.chest, EyeColor.brown),
            Breed.labrador => new Coat(FurColor.golden, CoatPattern.solid, WhiteMarks.none, EyeColor.brown),
            Breed.corgi => new Coat(FurColor.red, CoatPattern.solid, WhiteMarks.lots, EyeColor.brown),
            Breed.shiba => new Coat(FurColor.red, CoatPattern.solid, WhiteMarks.tuxedo, EyeColor.brown),
            Breed.dachshund => new Coat(FurColor.black, CoatPattern.blackTan, WhiteMarks.none, EyeColor.brown),
            Breed.pug => new Coat(FurColor.fawn, CoatPattern.mask, WhiteMarks.none, EyeColor.brown),
            Breed.husky => new Coat(FurColor.blue, CoatPattern.husky, WhiteMarks.none, EyeColor.blue),
            Breed.beagle => new Coat(FurColor.black, CoatPattern.saddle, WhiteMarks.tuxedo, EyeColor.brown),
            _ => new Coat(FurColor.red, CoatPattern.tabby, WhiteMarks.chest, EyeColor.green),
        };
    }

    /// <summary>Dogs name red "Red" and blue "Grey"; everything else uses the plain colour title.</summary>
    public static string titleFor(this FurColor c, Species sp) =>
        sp == Species.dog && c == FurColor.red ? "Red" : c == FurColor.blue && sp == Species.dog ? "Grey" : c.title;

    /// <summary>
    /// Fur names and paint colours. Text here does not depend on species; titleFor above supplies
    /// the dog wording.
    /// </summary>
    extension(FurColor c)
    {
        // Red shows as Ginger and blue as Blue (gray); titleFor replaces both for dogs.
        public string title => c switch
        {
            FurColor.black => "Black",
            FurColor.chocolate => "Chocolate",
            FurColor.brown => "Brown",
            FurColor.red => "Ginger",
            FurColor.cream => "Cream",
            FurColor.blue => "Blue (gray)",
            FurColor.silver => "Silver",
            FurColor.white => "White",
            FurColor.golden => "Golden",
            FurColor.fawn => "Fawn",
            _ => c.ToString(),
        };

        // Lower-case word for use inside sentences. Unlike titleFor it takes no species, so a
        // dog's red still reads ginger and its blue reads blue.
        public string adjective => c switch
        {
            FurColor.black => "black",
            FurColor.chocolate => "chocolate",
            FurColor.brown => "brown",
            FurColor.red => "ginger",
            FurColor.cream => "cream",
            FurColor.blue => "blue",
            FurColor.silver => "silver",
            FurColor.white => "white",
            FurColor.golden => "golden",
            FurColor.fawn => "fawn",
            _ => c.ToString(),
        };

        // Main coat colour as RGB channels, with every shown value between 0 and 1. The @ is
        // needed because base is a C# keyword. An unlisted colour gets mid-grey 0.5.
        public RGB @base => c switch
        {
            FurColor.black => new RGB(0.17, 0.16, 0.18),
            FurColor.chocolate => new RGB(0.42, 0.27, 0.17),
            FurColor.brown => new RGB(0.64, 0.49, 0.32),
            FurColor.red => new RGB(0.94, 0.58, 0.25),
            FurColor.cream => new RGB(0.97, 0.86, 0.68),
            FurColor.blue => new RGB(0.57, 0.61, 0.67),
            FurColor.silver => new RGB(0.82, 0.83, 0.85),
            FurColor.white => new RGB(0.96, 0.945, 0.92),
            FurColor.golden => new RGB(0.95, 0.79, 0.50),
            FurColor.fawn => new RGB(0.86, 0.68, 0.47),
            _ => new RGB(0.5, 0.5, 0.5),
        };

        // A second, darker shade of the same colour: for every listed colour and the fallback,
        // each channel is below the matching @base channel, e.g. red 0.76/0.37/0.12 against
        // 0.94/0.58/0.25. Silver drops the most, from about 0.83 to about 0.25.
        public RGB stripe => c switch
        {
            FurColor.black => new RGB(0.07, 0.07, 0.08),
            FurColor.chocolate => new RGB(0.25, 0.15, 0.09),
            FurColor.brown => new RGB(0.26, 0.18, 0.11),
            FurColor.red => new RGB(0.76, 0.37, 0.12),
            FurColor.cream => new RGB(0.86, 0.68, 0.44),
            FurColor.blue => new RGB(0.38, 0.41, 0.47),
            FurColor.silver => new RGB(0.24, 0.25, 0.28),
            FurColor.white => new RGB(0.87, 0.85, 0.81),
            FurColor.golden => new RGB(0.82, 0.62, 0.32),
            FurColor.fawn => new RGB(0.70, 0.50, 0.31),
            _ => new RGB(0.3, 0.3, 0.3),
        };
    }

    /// <summary>
    /// Coat patterns: the cat pattern list and the display names.
    /// </summary>
    extension(CoatPattern p)
    {
        // A static extension property, read as CoatPattern.catPatterns. Each read returns a new
        // seven-item array, so a caller that changes it does not alter later results. The six
        // patterns used only in dog rows of allowedPatterns (saddle, husky, blackTan, mask,
        // patches, roan) are left out; allowedPatterns falls back to this list for every breed
        // without its own row.
        public static CoatPattern[] catPatterns =>
            [CoatPattern.solid, CoatPattern.tabby, CoatPattern.spotted, CoatPattern.tortie,
                CoatPattern.calico, CoatPattern.colorpoint, CoatPattern.ticked];

        // Titles do not mirror enum names: roan shows as Ticked & patches and ticked as Ticked
        // (Abyssinian).
        public string title => p switch
        {
            CoatPattern.solid => "Solid",
            CoatPattern.tabby => "Tabby (striped)",
            CoatPattern.spotted => "Spotted",
            CoatPattern.tortie => "Tortoiseshell",
            CoatPattern.calico => "Calico",
            CoatPattern.colorpoint => "Colorpoint (dark mask)",
            CoatPattern.saddle => "Saddle (tricolor)",
            CoatPattern.husky => "Husky mask",
            CoatPattern.blackTan => "Black & tan",
            CoatPattern.mask => "Dark mask",
            CoatPattern.patches => "Patches",
            CoatPattern.ticked => "Ticked (Abyssinian)",
            CoatPattern.roan => "Ticked & patches",
            _ => p.ToString(),
        };
    }

    extension(WhiteMarks w)
    {
        // Ordered from no white to mostly white; an unlisted value shows its enum name.
        public string title => w switch
        {
            WhiteMarks.none => "No white",
            WhiteMarks.chest => "White chest",
            WhiteMarks.socks => "White socks",
            WhiteMarks.tuxedo => "Tuxedo",
            WhiteMarks.lots => "Mostly white",
            _ => w.ToString(),
        };
    }

    /// <summary>
    /// Eye colour names and iris colours; which colours each species may pick comes from
    /// Species.eyeColors.
    /// </summary>
    extension(EyeColor e)
    {
        public string title => e switch
        {
            EyeColor.green => "Green",
            EyeColor.yellow => "Yellow",
            EyeColor.copper => "Copper",
            EyeColor.blue => "Blue",
            EyeColor.odd => "Odd-eyed",
            EyeColor.brown => "Brown",
            EyeColor.amber => "Amber",
            _ => e.ToString(),
        };

        // Odd returns the same value as blue, so this property gives a single colour for an
        // odd-eyed pet and the two cannot be told apart by colour here. An unlisted value gets
        // mid-grey 0.5.
        public RGB rgb => e switch
        {
            EyeColor.green => new RGB(0.49, 0.76, 0.30),
            EyeColor.yellow => new RGB(0.96, 0.80, 0.22),
            EyeColor.copper => new RGB(0.88, 0.53, 0.18),
            EyeColor.blue => new RGB(0.38, 0.66, 0.93),
            EyeColor.odd => new RGB(0.38, 0.66, 0.93),
            EyeColor.brown => new RGB(0.47, 0.29, 0.15),
            EyeColor.amber => new RGB(0.80, 0.52, 0.18),
            _ => new RGB(0.5, 0.5, 0.5),
        };
    }

    /// <summary>
    /// Slate nose colour shared by the british and russianBlue faces. It is declared after its use
    /// in face, which works because face reads it only when evaluated, after static initialisation
    /// has run.
    /// </summary>
    private static readonly RGB slate = new(0.42, 0.44, 0.50);

    /// <summary>
    /// Presets for a personality: label, icon, tagline and trait values. Any value other than the
    /// four listed is handled as custom in every property.
    /// </summary>
    extension(PersonalityPreset p)
    {
        // Playful is labelled Active, not Playful.
        public string title => p switch
        {
            PersonalityPreset.lazy => "Lazy",
            PersonalityPreset.balanced => "Balanced",
            PersonalityPreset.playful => "Active",
            PersonalityPreset.foodie => "Foodie",
            _ => "Custom",
        };

        public string emoji => p switch
        {
            PersonalityPreset.lazy => "😴",
            PersonalityPreset.balanced => "🐾",
            PersonalityPreset.playful => "⚡",
            PersonalityPreset.foodie => "🍗",
            _ => "✨",
        };

        // The taglines track the numbers in traits: lazy has the highest sleepiness (0.90),
        // playful the highest energy (0.95) and foodie the highest appetite (0.95).
        public string blurb => p switch
        {
            PersonalityPreset.lazy => "Moves slowly, rests a lot, naps soon after you leave",
            PersonalityPreset.balanced => "A bit of everything",
            PersonalityPreset.playful => "Fast, walks and tumbles often, rarely naps",
            PersonalityPreset.foodie => "Gets hungry often and loves to eat",
            _ => "Tuned by hand",
        };

        /// <summary>Null for <c>custom</c> (leave the sliders alone).</summary>
        public Personality? traits => p switch
        {
            PersonalityPreset.lazy => new Personality(energy: 0.15, sleepiness: 0.90, appetite: 0.55),
            PersonalityPreset.balanced => new Personality(energy: 0.5, sleepiness: 0.5, appetite: 0.5),
            PersonalityPreset.playful => new Personality(energy: 0.95, sleepiness: 0.15, appetite: 0.45),
            PersonalityPreset.foodie => new Personality(energy: 0.4, sleepiness: 0.55, appetite: 0.95),
            _ => null,
        };
    }

    /// <summary>
    /// Derived numbers for a personality; the stated ranges hold for trait values from 0 to 1, as
    /// every preset's are. For napMinutes, sleepiness 0.5 gives (300 + 300) / 60 = 10, and
    /// sleepiness 0.15 gives (300 + 510) / 60 = 13.5, which the int cast truncates to 13.
    /// </summary>
    extension(Personality p)
    {
        /// <summary>Minutes away before a nap, from 5 to 15 — sooner when drowsier.</summary>
        public int napMinutes =>
            (int) ((300.0 + (1.0 - p.sleepiness) * 600.0) / 60.0);

        /// <summary>How long without food turns into hunger, as text in hours.</summary>
        public string hungerText
        {
            // The int cast truncates, so fractional minutes are dropped rather than rounded.
            // Appetite above 1 would go under 60 minutes, and above 4/3 the count turns negative.
            get
            {
                // Minutes: 4 h minus up to 3 h for appetite. Appetite 0 gives 240, 0.5 gives 150,
                // and 1 gives 60.
                var minutes = (int) ((4.0 - 3.0 * p.appetite) * 60);
                // Whole hours print without decimals, e.g. 240 minutes gives 4 h and 60 gives 1 h;
                // anything else prints one decimal with the invariant culture, so the separator is
                // a point in every locale, e.g. 150 gives 2.5 h and 100 gives 1.7 h after
                // rounding.
                return minutes % 60 == 0 ? $"{minutes / 60} h" : (minutes / 60.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " h";
            }
        }
    }
}
