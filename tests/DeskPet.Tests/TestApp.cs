using Avalonia;
using Avalonia.Headless;
using DeskPet.Win;

[assembly: AvaloniaTestApplication(typeof(DeskPet.Tests.TestApp))]

namespace DeskPet.Tests;

/// The program's App on the headless platform, drawn with Skia so frames can be read back.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        App.headless = true;
        return AppBuilder.Configure<App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
