using System.Diagnostics;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Threading;

namespace DeskPet.Win;

/// <summary>
/// At most once a day, reads the update feed (version, notes, installer URL); when it names a newer
/// version and the user agrees, downloads the installer, starts it and quits. Any failure stays
/// quiet.
/// </summary>
public sealed class UpdateService
{
    public static readonly UpdateService shared = new();

    const string lastCheckKey = "deskpet.lastUpdateCheck";
    /// <summary>DESKPET_UPDATE_FEED points the check at another feed, such as the stub on this machine.</summary>
    readonly string feedURL = Environment.GetEnvironmentVariable("DESKPET_UPDATE_FEED") ?? AppLinks.website + "/update.json";
    readonly HttpClient http;
    public Func<DateTime> clock = () => DateTime.UtcNow;

    public UpdateService(HttpMessageHandler? handler = null)
    {
        http = handler is null ? new HttpClient() : new HttpClient(handler);
        http.Timeout = TimeSpan.FromSeconds(30);
    }

    public async Task checkInBackgroundIfDue(Func<string, string, Task<bool>> askToInstall)
    {
        var now = clock();
        if (Prefs.getDouble(lastCheckKey) is { } last && now - DateTime.FromBinary((long)last) < TimeSpan.FromDays(1)) return;
        try
        {
            var feed = JsonNode.Parse(await http.GetStringAsync(feedURL));
            // Only a feed that was read counts as a check; one that can't be reached is tried again
            // at the next launch.
            Prefs.setString(lastCheckKey, now.ToBinary().ToString(System.Globalization.CultureInfo.InvariantCulture));
            string? version = (string?)feed?["version"], url = (string?)feed?["url"];
            if (version is null || url is null || !AppInfo.isNewer(version, AppInfo.version)) return;
            if (!await askToInstall(version, (string?)feed?["notes"] ?? "")) return;

            var name = Path.GetFileName(new Uri(url).LocalPath);
            var path = Path.Combine(Path.GetTempPath(), name.Length > 0 ? name : "DeskfloofSetup.exe");
            await File.WriteAllBytesAsync(path, await http.GetByteArrayAsync(url));
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            Dispatcher.UIThread.Post(() => (Application.Current as App)?.quit());
        }
        catch (Exception e) { Log.error("update check", e); }
    }
}
