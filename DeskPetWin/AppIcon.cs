using SkiaSharp;

namespace DeskPet.Win;

/// <summary>The app icon: the default pet on a plain rounded square, drawn by the pet's own renderer.</summary>
public static class AppIcon
{
    public static byte[] png(int size)
    {
        using var ctx = new CGContext(size, size);
        double u = size / 64.0;
        ctx.addPath(CGMutablePath.roundedRect(new CGRect(2 * u, 2 * u, 60 * u, 60 * u), 14 * u, 14 * u));
        ctx.setFillColor(new CGColor(1.0, 0.86, 0.70));
        ctx.fillPath();
        Clips.pet(ctx, new PetProfile(), new CatRenderState(), new CGPoint(32 * u, 56 * u), 0.62 * u);
        using var image = ctx.makeImage()!;
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
