using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace DeskPet.Win;

/// <summary>The tray icon: the app icon at 64 px, the same for every species.</summary>
public static class TrayArt
{
    /// <summary>
    /// The species argument is ignored; every species gets the same icon.
    /// </summary>
    public static WindowIcon icon(Species species)
    {
        // The stream can be disposed on return because the Bitmap decodes the PNG as it is
        // constructed.
        using var ms = new MemoryStream(AppIcon.png(64));
        return new WindowIcon(new Bitmap(ms));
    }
}
