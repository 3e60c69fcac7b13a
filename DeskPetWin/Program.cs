using Avalonia;

namespace DeskPet.Win;

public static class Program
{
    /// <summary>Held for the life of the first instance, so a second launch knows one is running.</summary>
    const string runningMutexName = "Deskfloof.Running";

    [STAThread]
    public static int Main(string[] args)
    {
        using var running = new Mutex(true, runningMutexName, out bool first);
        if (!first)
        {
            // The first instance brings the pet back or raises settings.
            if (OperatingSystem.IsWindows()) SingleInstance.signalFirst();
            return 0;
        }
        Prefs.store = new FilePrefs(FilePrefs.defaultPath);
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            // Under Wine the default ANGLE renderer draws black windows.
            .With(new Win32PlatformOptions { RenderingMode = [Win32RenderingMode.Software] })
            // A tray program: closing settings must not end it; quit does.
            .StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnExplicitShutdown);
        return 0;
    }
}
