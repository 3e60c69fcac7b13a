using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace DeskPet.Win;

/// <summary>One species to choose: its pet drawn as the profile would look, its name and coat.</summary>
public sealed class SpeciesCard : Border
{
    readonly Species species;
    readonly SkiaView art = new() { Height = 96 };
    readonly TextBlock coat = Ui.caption("");
    PetProfile? shown;

    public SpeciesCard(Species species, Action onSelect)
    {
        this.species = species;
        CornerRadius = new CornerRadius(14);
        BorderThickness = new Thickness(2);
        Padding = new Thickness(10);
        Cursor = new Cursor(StandardCursorType.Hand);
        coat.HorizontalAlignment = HorizontalAlignment.Center;
        var title = Ui.text(species.emoji + " " + species.title, 15, FontWeight.SemiBold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        Child = Ui.vstack(4, art, title, coat);
        // The pet sits on the card's floor, facing right.
        art.painter = (canvas, size) =>
            Clips.pet(new CGContext(canvas), shown ?? new PetProfile(), new CatRenderState(), new CGPoint(size.Width / 2, size.Height - 6), 1.7);
        PointerPressed += (_, e) => { onSelect(); e.Handled = true; };
    }

    /// <summary>Runs on every refresh: it only stores the profile and repaints when it changed.</summary>
    public void show(PetProfile profile, bool selected)
    {
        BorderBrush = selected ? Ui.accentBrush(1) : Ui.ink(0.12);
        Background = selected ? Ui.accentBrush(0.10) : Brushes.Transparent;
        if (shown == profile) return;
        shown = profile;
        coat.Text = profile.breed.title + " · " + profile.coat.summaryFor(species);
        art.InvalidateVisual();
    }
}
