using Microsoft.Win32;

namespace DeskPet.Win;

/// <summary>Launch at login: a value under the current user's Run key that points at this exe.</summary>
public static class WinSystem
{
    const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string valueName = AppInfo.name;
    /// <summary>The program's earlier name, which its namespaces still carry.</summary>
    const string legacyValueName = "DeskPet";

    public static bool launchAtLogin
    {
        // Off Windows there is no Run key: it reads false and writes nothing.
        get => OperatingSystem.IsWindows() && Registry.CurrentUser.OpenSubKey(runKey)?.GetValue(valueName) is string;
        set
        {
            if (!OperatingSystem.IsWindows()) return;
            using var key = Registry.CurrentUser.CreateSubKey(runKey);
            if (value) key.SetValue(valueName, $"\"{Environment.ProcessPath}\"");
            else key.DeleteValue(valueName, false);
        }
    }

    /// <summary>A Run value left under the earlier name is replaced by this program's own.</summary>
    public static void migrateLegacyLaunchAtLogin()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.OpenSubKey(runKey, true);
        if (key?.GetValue(legacyValueName) is null) return;
        key.DeleteValue(legacyValueName, false);
        launchAtLogin = true;
    }
}
