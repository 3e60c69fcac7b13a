namespace DeskPet;

/// <summary>
/// Facial proportions. Every field defaults to the ordinary face.
/// </summary>
public record struct FaceShape
{
    public double eyeSize = 1.0;     // diameter multiplier
    /// <summary>
    /// Zero means no extra rounding, tilt or raised eye position; these three add to the base face
    /// rather than multiplying it.
    /// </summary>
    public double eyeRound = 0.0;
    public double eyeTilt = 0.0;
    public double eyeSpread = 1.0;   // horizontal eye separation multiplier
    public double eyeHeight = 0.0;   // vertical eye position
    public double headWide = 1.0;
    public double headTall = 1.0;
    /// <summary>
    /// Zero leaves the forehead untapered.
    /// </summary>
    public double wedge = 0.0;       // forehead taper
    public double noseSize = 1.0;    // nose multiplier (1 = no change)
    public RGB? noseColor;           // null = the profile's nose colour
    public double muzzleTall = 1.0;  // lower-block rows multiplier
    public bool brows = false;
    public bool jowls = false;
    public bool underbite = false;

    /// <summary>
    /// The explicit constructor is needed so that new() runs the field initializers;
    /// default(FaceShape) would leave every multiplier at zero instead of one.
    /// </summary>
    public FaceShape() { }
}

/// <summary>
/// A whole breed: body metrics, features and shapes.
/// </summary>
public record struct BreedShape
{
    /// <summary>
    /// Multipliers here default to 1 and additive features to 0, so a fresh BreedShape describes an
    /// ordinary cat.
    /// </summary>
    public double scale    = 1.00;  // whole-body multiplier
    public double bodyLength  = 1.00;
    public double bodyHeight  = 1.00;
    public double legLength   = 1.00;
    public double headSize    = 1.00;
    public double earSize     = 1.00;
    public double cheeks      = 0.00;
    public double tailThickness = 1.00;
    public double tailLength    = 1.00;
    public bool earsFolded = false;
    public bool earTufts   = false;
    public bool longFur    = false;
    public bool hairless   = false;

    public bool flatFace   = false;

    public Species species = Species.cat;
    /// <summary>
    /// Starts as the ordinary face rather than default(FaceShape), whose zero multipliers would
    /// collapse the eyes and head.
    /// </summary>
    public FaceShape face = new();

    public bool curly = false;
    public double muzzle  = 0.0;      // snout depth 0-1
    public EarStyle ears = EarStyle.cat;    // SHAPE only
    public TailStyle tail = TailStyle.cat;  // SHAPE only

    /// <summary>
    /// Without this, default(BreedShape) zeroes scale and every length, giving a pet with no size.
    /// </summary>
    public BreedShape() { }
}
