/*
 * Checks release-note lookup, when the What's New window is shown, numeric-aware version ordering,
 * and that the window builds for every note with each clip painting visible pixels.
 */
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using DeskPet.Win;
using SkiaSharp;
using Xunit;

namespace DeskPet.Tests;

public class WhatsNewTests
{
    [Fact]
    public void noteMatchesExactlyOrFallsBackToTheNewestNotNewer()
    {
        // An exact match wins. 1.0.5 falls back to 1.0.0, 2.0 falls back to the newest note, and a
        // version older than every note gets null.
        Assert.Equal("1.0.0", WhatsNew.note("1.0.0")!.version);
        Assert.Equal("1.0.0", WhatsNew.note("1.0.5")!.version);
        Assert.Equal("1.1.8", WhatsNew.note("2.0")!.version);
        Assert.Null(WhatsNew.note("0.1.0"));
    }

    [Fact]
    public void shownAfterAnUpgradeOnly()
    {
        // Only an upgrade shows the window: it is not shown on first launch, for a dev build, or
        // after a downgrade.
        Assert.False(WhatsNew.shouldShow(null, "1.1.8", firstLaunch: true));
        Assert.False(WhatsNew.shouldShow("1.0.0", "dev", firstLaunch: false));
        Assert.True(WhatsNew.shouldShow("1.0.0", "1.1.8", firstLaunch: false));
        Assert.False(WhatsNew.shouldShow("1.1.8", "1.0.0", firstLaunch: false));
    }

    [Fact]
    public void versionsCompareNumericAware()
    {
        // Components compare as numbers, so 1.10 beats 1.9, and 1.2 and 1.2.0 are expected to rank
        // equal.
        Assert.True(AppInfo.isNewer("1.10", "1.9"));
        Assert.False(AppInfo.isNewer("1.2", "1.2.0"));
        Assert.True(AppInfo.isNewer("2-beta", "1.9"));
        Assert.False(AppInfo.isNewer("1.1.8", "1.1.8"));
    }

    [AvaloniaFact]
    public void theWindowBuildsForEveryNoteAndEachClipDraws()
    {
        var drawn = new HashSet<ClipKind>();
        foreach (var note in WhatsNew.notes)
        {
            var w = new WhatsNewWindow(note, new PetProfile());
            // Shown but not pumped: six clips animating keep the headless dispatcher busy for good.
            w.Show();
            var clips = w.GetLogicalDescendants().OfType<SkiaView>().ToList();
            // There is one SkiaView per item with a clip, and the zip below pairs them by order,
            // so views must appear in the same order as their items.
            Assert.Equal(note.items.Count(i => i.clip != null), clips.Count);
            foreach (var (view, item) in clips.Zip(note.items.Where(i => i.clip != null)))
            {
                using var surface = SKSurface.Create(new SKImageInfo(500, 180));
                surface.Canvas.Clear(SKColors.Transparent);
                // The painter is called directly on an offscreen 500x180 surface, and more than
                // 1000 visible pixels counts as drawn.
                view.painter!(surface.Canvas, new Avalonia.Size(500, 180));
                using var img = surface.Snapshot();
                Assert.True(Pixels.visible(img) > 1000, $"{item.clip} drew nothing");
                drawn.Add(item.clip!.Value);
            }
            w.Close();
        }
        // Across all notes, every ClipKind value must have been drawn at least once.
        Assert.Equal(Enum.GetValues<ClipKind>().Length, drawn.Count);
    }
}
