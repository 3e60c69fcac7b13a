/*
 * Groups the eleven colours a cat is drawn with into one value: base coat, stripe, point, two
 * patch colours, white, outline, inner ear, nose and a separate colour for each eye.
 */
namespace DeskPet;

public record struct CatPalette
{
    public RGB @base;
    public RGB stripe;
    public RGB point;
    public RGB patchA;
    public RGB patchB;
    public RGB white;
    public RGB outline;
    public RGB innerEar;
    public RGB nose;
    public RGB eyeL;
    public RGB eyeR;

    /// <summary>
    /// Copies each argument into its same-named field.
    /// </summary>
    public CatPalette(RGB @base, RGB stripe, RGB point, RGB patchA, RGB patchB, RGB white,
        RGB outline, RGB innerEar, RGB nose, RGB eyeL, RGB eyeR)
    {
        this.@base = @base;
        this.stripe = stripe;
        this.point = point;
        this.patchA = patchA;
        this.patchB = patchB;
        this.white = white;
        this.outline = outline;
        this.innerEar = innerEar;
        this.nose = nose;
        this.eyeL = eyeL;
        this.eyeR = eyeR;
    }
}
