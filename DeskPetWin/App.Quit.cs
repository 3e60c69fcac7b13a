using Avalonia.Controls.ApplicationLifetimes;

namespace DeskPet.Win;

public sealed partial class App
{
    /// <summary>Stops the pet, removes the tray icon and ends the program.</summary>
    public void quit()
    {
        controller?.stop();
        controller = null;
        if (tray is not null) { tray.IsVisible = false; tray.Dispose(); tray = null; }
        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}
