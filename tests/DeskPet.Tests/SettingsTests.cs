using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DeskPet.Win;
using Xunit;

namespace DeskPet.Tests;

public class SettingsTests : IDisposable
{
    /// <summary>
    /// A fresh store per test, so each settings window opens as a first launch.
    /// </summary>
    public SettingsTests() => Prefs.store = new MemoryPrefs();
    /// <summary>
    /// previewUnlocked lives on the shared instance, so it is cleared after each test.
    /// </summary>
    public void Dispose() => Licensing.shared.previewUnlocked = null;

    /// <summary>
    /// Jobs are pumped after Show so layout and bindings are done before the tree is read.
    /// </summary>
    static (SettingsWindow w, ProfileStore store) open()
    {
        var store = new ProfileStore();
        var w = new SettingsWindow(store, store.isFirstLaunch);
        w.Show();
        Dispatcher.UIThread.RunJobs();
        return (w, store);
    }

    /// <summary>
    /// This searches the logical tree, so controls are found whether or not they are on screen.
    /// </summary>
    static IEnumerable<T> all<T>(Control root) => root.GetLogicalDescendants().OfType<T>();

    static void click(Window w, Control c)
    {
        // A control inside a scroller is first scrolled to and laid out, so its point is where it
        // is drawn.
        c.BringIntoView();
        Dispatcher.UIThread.RunJobs();
        // A point 6 in from the top-left corner still falls inside small chips.
        var at = c.TranslatePoint(new Point(6, 6), w)!.Value;
        // A real press and release go through hit testing, as a user's click would.
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// A chip is matched by the text of its first TextBlock; First throws if none matches.
    /// </summary>
    static Control chip(Window w, string title) =>
        all<Ui.Chip>(w).First(c => all<TextBlock>(c).First().Text == title);

    [AvaloniaFact]
    public void lockedShowsTheActivationScreenAndUnlockedShowsTheSettings()
    {
        var (w, _) = open();
        var screen = Assert.IsType<ActivationScreen>(w.Content);
        // The Click event is raised directly; with no key entered, the screen only asks for one.
        all<Button>(screen).First(b => (string?)b.Content == "Activate").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(all<TextBlock>(screen), t => t.Text == "Paste your license key.");
        w.Close();

        // With the preview unlock the settings open without a licence.
        Licensing.shared.previewUnlocked = true;
        (w, _) = open();
        Assert.IsNotType<ActivationScreen>(w.Content);
        Assert.Equal("Meet Your Pet", w.Title);
    }

    [AvaloniaFact]
    public void everyKindOfEditReachesTheStoredProfile()
    {
        Licensing.shared.previewUnlocked = true;
        var (w, store) = open();

        // The last species card is the dog; switching also applies that breed's default coat.
        click(w, all<SpeciesCard>(w).Last());
        Assert.Equal(Species.dog, store.profile.species);
        Assert.Equal(Species.dog.defaultBreed.defaultCoat, store.profile.coat);

        click(w, chip(w, Breed.corgi.title));
        Assert.Equal((Breed.corgi, Breed.corgi.defaultCoat), (store.profile.breed, store.profile.coat));

        var lazy = PersonalityPreset.lazy;
        // A preset chip's text is its emoji, a space, then its title.
        click(w, chip(w, lazy.emoji + " " + lazy.title));
        Assert.Equal((lazy, lazy.traits!.Value), (store.profile.preset, store.profile.personality));

        // Moving any trait slider turns the preset into custom.
        all<Ui.TraitSlider>(w).First().GetLogicalDescendants().OfType<Slider>().Single().Value = 0.9;
        Assert.Equal(PersonalityPreset.custom, store.profile.preset);
        Assert.Equal(0.9, store.profile.personality.energy);

        all<TextBox>(w).Single().Text = "Biscuit";
        // The name reaches the profile only after dispatcher jobs run, unlike the slider and
        // toggle edits.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Biscuit", store.profile.name);

        all<ToggleSwitch>(w).First().IsChecked = false;
        Assert.False(store.profile.followActiveWindow);
        // The size slider is the only one with a minimum of 0.7.
        all<Slider>(w).Single(s => s.Minimum == 0.7).Value = 1.4;
        Assert.Equal(1.4, store.profile.size);
    }

    [AvaloniaFact]
    public void thePreviewReactsToEditsAndPokesAndRenders()
    {
        var d = new PreviewDirector();
        var p = new PetProfile();
        using var gc = new CGContext(270, 220);
        // The first frame sets the director's state before it reacts.
        d.render(gc, new CGSize(270, 220), p, 1000, false);
        var dog = p;
        dog.switchSpecies(Species.dog);
        // React compares the old and new profiles; here the species changed.
        d.react(p, dog, 1000.5);
        Assert.Equal(PreviewDirector.Reaction.species, d.reacting);
        // A poke replaces the species reaction with love.
        d.poke(dog, 1001);
        Assert.Equal(PreviewDirector.Reaction.love, d.reacting);
        d.render(gc, new CGSize(270, 220), dog, 1001.2, false);
        using var img = gc.makeImage()!;
        // More than 500 visible pixels means the pet was drawn.
        Assert.True(Pixels.visible(img) > 500);
    }
}

public class LicenseServiceTests
{
    /// Answers each call with the given status and body, and records the endpoints asked.
    sealed class FakeServer(Func<string, (HttpStatusCode, string)> answer) : HttpMessageHandler
    {
        public readonly List<string> calls = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            // The last path segment names the endpoint, such as "activate".
            var endpoint = req.RequestUri!.Segments.Last();
            calls.Add(endpoint);
            var (code, body) = answer(endpoint);
            return Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent(body) });
        }
    }

    sealed class Storage : ILicenseStorage
    {
        public LicenseRecord? saved;
        public LicenseRecord? load() => saved;
        public void save(LicenseRecord? r) => saved = r;
    }

    /// <summary>
    /// A granted activation: benefit b-1, limit 3.
    /// </summary>
    const string granted = """{"id":"act-1","label":"PC","license_key":{"benefit_id":"b-1","limit_activations":3}}""";

    static (LicenseService, Storage, FakeServer) service(Func<string, (HttpStatusCode, string)> answer, LicenseRecord? record = null)
    {
        var storage = new Storage { saved = record };
        var server = new FakeServer(answer);
        return (new LicenseService(storage, "PC", server), storage, server);
    }

    /// <summary>
    /// The last check was 30 days ago, so revalidation is due and calls the server.
    /// </summary>
    static readonly LicenseRecord active = new()
    {
        key = "K", instanceID = "act-1", instanceName = "PC", activatedAt = DateTime.UtcNow.AddDays(-30), lastCheck = DateTime.UtcNow.AddDays(-30),
    };

    [Fact]
    public async Task activationStoresTheRecordOnlyWhenTheServerGrantsIt()
    {
        var (s, storage, _) = service(_ => (HttpStatusCode.OK, granted));
        // The key is trimmed before use and storage.
        Assert.True(await s.activate(" K "));
        Assert.True(s.isUnlocked);
        Assert.Equal(("K", "act-1", 3), (storage.saved!.key, storage.saved.instanceID, storage.saved.activationLimit));

        (s, storage, _) = service(_ => (HttpStatusCode.Forbidden, """{"detail":"Activation limit reached"}"""));
        Assert.False(await s.activate("K"));
        Assert.StartsWith("This key is already used on as many computers", s.message);
        Assert.Null(storage.saved);

        (s, storage, var server) = service(_ => (HttpStatusCode.OK, granted));
        // A grant for another benefit is deactivated again, and nothing is stored.
        s.benefitIDs = ["b-other"];
        Assert.False(await s.activate("K"));
        Assert.Equal(["activate", "deactivate"], server.calls);
        Assert.Null(storage.saved);

        (s, _, server) = service(_ => (HttpStatusCode.OK, granted));
        // This key never reaches the server.
        Assert.False(await s.activate("1111-2222-3333-4444"));
        Assert.Equal(LicenseService.notFoundMessage, s.message);
        Assert.Empty(server.calls);
    }

    [Fact]
    public async Task deactivatingWithNoNetworkKeepsTheRecord()
    {
        // The call throws, as if offline; the record must stay.
        var (s, storage, _) = service(_ => throw new HttpRequestException("offline"), active);
        Assert.False(await s.deactivate());
        Assert.Equal(active, storage.saved);
        Assert.StartsWith("Couldn't reach the license server", s.message);
    }

    [Fact]
    public async Task revalidationDropsTheLicenceOnlyOnATypedNotFound()
    {
        // A 404 without the typed error body leaves the licence alone.
        var (s, storage, _) = service(_ => (HttpStatusCode.NotFound, "<html>not found</html>"), active);
        await s.revalidateIfDue();
        Assert.Equal(active, storage.saved);

        (s, storage, _) = service(_ => (HttpStatusCode.NotFound, """{"error":"ResourceNotFound"}"""), active);
        await s.revalidateIfDue();
        Assert.Null(storage.saved);
        Assert.False(s.isUnlocked);
        Assert.NotNull(s.revokedNote);
    }
}

static class Pixels
{
    /// The number of pixels that are not fully transparent.
    public static int visible(SkiaSharp.SKImage img)
    {
        using var bmp = SkiaSharp.SKBitmap.FromImage(img);
        // Counts pixels with any alpha at all.
        return bmp.Pixels.Count(c => c.Alpha > 0);
    }
}
