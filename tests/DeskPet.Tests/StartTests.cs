/*
 * Tests profile persistence through a file-backed Prefs.store, the assembly version, and the daily
 * update check run against a fake HTTP handler. Prefs.store is static and shared, so each test
 * installs its own store before using ProfileStore or UpdateService. The update tests go through
 * check, which runs one background check and counts how often the user would be asked.
 */
using System.Net;
using DeskPet.Win;
using Xunit;

namespace DeskPet.Tests;

public class StartTests
{
    [Fact]
    public void theFilePrefsStoreKeepsTheProfileAcrossLaunches()
    {
        // A GUID per run keeps runs from sharing a prefs file, and the finally block deletes it.
        var path = Path.Combine(Path.GetTempPath(), $"deskfloof-prefs-{Guid.NewGuid()}.json");
        try
        {
            Prefs.store = new FilePrefs(path);
            var first = new ProfileStore();
            first.profile = first.profile with { name = "Mochi", breed = Breed.husky };

            // A second FilePrefs on the same path models a relaunch, so the profile can only come
            // from what the first store wrote.
            Prefs.store = new FilePrefs(path);
            var again = new ProfileStore();
            Assert.False(again.isFirstLaunch);
            Assert.Equal(("Mochi", Breed.husky), (again.profile.name, again.profile.breed));

            Prefs.remove("deskpet.profile.v1");
            // Reading through a new FilePrefs checks that the removal reached the file.
            Assert.False(new FilePrefs(path).get("deskpet.profile.v1") is not null);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void versionAndBuildComeFromTheAssembly()
    {
        Assert.Equal("1.1.8", AppInfo.version);
        Assert.Equal("0", AppInfo.build);
    }

    /// Serves the feed; the installer answers 404 so that nothing is started.
    sealed class Feed(string? json) : HttpMessageHandler
    {
        public readonly List<string> asked = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            asked.Add(req.RequestUri!.AbsolutePath);
            // A null feed models an unreachable server, so the request throws instead of returning
            // a status.
            if (json is null) throw new HttpRequestException("unreachable");
            return Task.FromResult(req.RequestUri.AbsolutePath == "/update.json"
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    static string feed(string version) =>
        $$"""{"version":"{{version}}","notes":"New tricks","url":"http://127.0.0.1:9/Deskfloof-{{version}}.exe"}""";

    static async Task<(List<string> asked, int asks)> check(string? json, Func<DateTime>? clock = null)
    {
        var handler = new Feed(json);
        Environment.SetEnvironmentVariable("DESKPET_UPDATE_FEED", "http://127.0.0.1:9/update.json");
        var service = new UpdateService(handler);
        if (clock != null) service.clock = clock;
        int asks = 0;
        // The prompt callback counts each ask and accepts, so an accepted offer goes on to request
        // the installer URL.
        await service.checkInBackgroundIfDue((_, _) => { asks++; return Task.FromResult(true); });
        return (handler.asked, asks);
    }

    [Fact]
    public async Task aNewerVersionAsksAndFetchesTheInstaller()
    {
        Prefs.store = new MemoryPrefs();
        var (asked, asks) = await check(feed("9.0.0"));
        Assert.Equal(1, asks);
        Assert.Equal(["/update.json", "/Deskfloof-9.0.0.exe"], asked);
    }

    [Fact]
    public async Task anEqualOrOlderVersionDoesNotAsk()
    {
        // 1.1.8 is the assembly version asserted above and covers the equal case; 1.0.0 covers the
        // older case.
        foreach (var version in new[] { "1.1.8", "1.0.0" })
        {
            Prefs.store = new MemoryPrefs();
            var (asked, asks) = await check(feed(version));
            Assert.Equal(0, asks);
            Assert.Equal(["/update.json"], asked);
        }
    }

    [Fact]
    public async Task aCheckIsDueOnceADayAndAnUnreachableFeedStaysQuiet()
    {
        Prefs.store = new MemoryPrefs();
        var (asked, asks) = await check(null);
        Assert.Equal((1, 0), (asked.Count, asks));
        (asked, asks) = await check(feed("1.0.0"));
        Assert.Equal((1, 0), (asked.Count, asks));
        (asked, _) = await check(feed("9.0.0"), () => DateTime.UtcNow.AddHours(20));
        Assert.Empty(asked);
        (asked, asks) = await check(feed("9.0.0"), () => DateTime.UtcNow.AddHours(25));
        Assert.Equal(1, asks);
    }
}
