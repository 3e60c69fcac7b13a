/*
 * Builds a settings window whose controls write straight into the stored pet profile, with a live
 * animated preview that reacts to each edit. Every control change goes through edit, which applies
 * a change function to store.profile and notifies the preview director with the old and new
 * profiles. Going the other way, refresh copies the profile back onto every control whenever the
 * store raises changed. The syncing flag stops those programmatic updates from writing back. The
 * whole settings layout is built once and shown only while the licence is unlocked; otherwise an
 * activation screen replaces it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace DeskPet.Win;

/// <summary>
/// Settings: a live pet on the left, everything else on the right.
/// Every control is bound to the profile and the pet reacts immediately, so
/// there's never a "Save" button to wonder about.
/// </summary>
public sealed class SettingsWindow : Window
{
    private readonly ProfileStore store;
    private readonly bool isOnboarding;
    /// <summary>
    /// True only while refresh runs. Change handlers check it so that control updates made by
    /// refresh are not treated as user edits.
    /// </summary>
    private bool syncing;

    // Preview pane
    private readonly TextBlock previewTitle = new() { FontSize = 15, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// The animated preview drawn by director. It is clickable, and its painter reads store.profile
    /// on every frame, so edits show without any extra wiring.
    /// </summary>
    public readonly SkiaView preview = new() { Width = 270, Height = 220 };
    private readonly AboutPanel about = new();

    // Pet section
    private readonly Dictionary<Species, SpeciesCard> speciesCards = new();
    private readonly TextBox nameBox = new();
    private readonly TextBlock nameFooter = Ui.caption("");
    private readonly ContentControl breedHost = new();
    private readonly Dictionary<Breed, Ui.Chip> breedChips = new();
    private readonly StackPanel colorRow = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
    private readonly Dictionary<FurColor, Ui.Swatch> colorSwatches = new();
    private readonly ComboBox patternBox = new() { MinWidth = 220 };
    private List<CoatPattern> patternItems = new();
    private readonly ComboBox whiteBox = new() { MinWidth = 220 };
    private readonly StackPanel eyesRow = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
    private readonly Dictionary<EyeColor, Ui.Swatch> eyeSwatches = new();

    // Personality section
    private readonly Dictionary<PersonalityPreset, Ui.Chip> presetChips = new();
    private readonly TextBlock customMark = Ui.text("✨ custom", 12);
    private readonly Ui.TraitSlider energy;
    private readonly Ui.TraitSlider sleepiness;
    private readonly Ui.TraitSlider appetite;

    // Behavior section
    private readonly ToggleSwitch followToggle = new() { OnContent = "", OffContent = "" };
    private readonly TextBlock followCaption = Ui.caption("");
    private readonly Slider sizeSlider = new() { Minimum = 0.7, Maximum = 1.5, Width = 260 };
    private readonly ToggleSwitch loginToggle = new() { OnContent = "", OffContent = "" };

    // Footer
    private readonly TextBlock footerText = new() { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// The species and breed the list controls were last built for. refresh compares against these
    /// so it rebuilds breed, colour and pattern lists only when they actually change, not on every
    /// edit.
    /// </summary>
    private Species? shownSpecies;
    private Breed? shownBreed;

    /// <summary>Fired when the user edits the profile, with (before, after), so the
    /// pet can react to the change itself.</summary>
    public Action<PetProfile, PetProfile>? onProfileEdited;

    private readonly PreviewDirector director = new();
    private Control? settingsRoot;

    public SettingsWindow(ProfileStore store, bool isOnboarding)
    {
        this.store = store;
        this.isOnboarding = isOnboarding;
        Title = isOnboarding ? "Meet Your Pet" : "Pet Settings";
        Width = 1000;
        Height = 820;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Each slider callback writes one trait through setTrait, which also switches the preset
        // to custom.
        energy = new Ui.TraitSlider("Energy", "🐢", "⚡", v => setTrait(p => { var q = p; q.energy = v; return q; }));
        sleepiness = new Ui.TraitSlider("Sleepiness", "☀️", "😴", v => setTrait(p => { var q = p; q.sleepiness = v; return q; }));
        appetite = new Ui.TraitSlider("Appetite", "🥗", "🍗", v => setTrait(p => { var q = p; q.appetite = v; return q; }));

        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("320,Auto,*") };
        root.Children.Add(buildPreviewPane());
        var divider = new Border { Width = 1, Background = Ui.ink(0.10) };
        Grid.SetColumn(divider, 1);
        root.Children.Add(divider);
        var paneRight = buildRightPane();
        Grid.SetColumn(paneRight, 2);
        root.Children.Add(paneRight);
        // Kept so showLicenseGate can swap between this tree and the activation screen without
        // rebuilding it.
        settingsRoot = root;
        showLicenseGate();
        Licensing.shared.onChange += onLicenseChanged;
        // The shared Licensing and the store outlive this window, so both subscriptions are
        // removed on Closed to stop them calling into a closed window.
        Closed += (_, _) => Licensing.shared.onChange -= onLicenseChanged;

        preview.painter = (canvas, size) =>
            director.render(new CGContext(canvas), new CGSize(size.Width, size.Height), store.profile, Clock.now(), Ui.isDark);
        preview.animated = true;
        preview.Cursor = new Cursor(StandardCursorType.Hand);
        preview.PointerPressed += (_, e) => { director.poke(store.profile); e.Handled = true; };
        // Set here, so assigning onProfileEdited from outside replaces the preview's reaction to
        // edits rather than adding to it.
        onProfileEdited = (old, updated) => director.react(old, updated);

        ToolTip.SetTip(preview, "Click for a cuddle");

        store.changed += refresh;
        Closed += (_, _) => store.changed -= refresh;
        Opened += (_, _) => fitToScreen();
        // Fills every control from the current profile before the window is first shown.
        refresh();
    }

    /// <summary>
    /// Shrinks the fixed 820 height to fit the screen's working area, measured in
    /// device-independent units. Example: a 1080-pixel working height at 1.5 scaling gives 720 − 50
    /// = 670, so Height becomes 670. At 600 pixels and scaling 1.0 it would give 550, but the floor
    /// of 600 applies.
    /// </summary>
    private void fitToScreen()
    {
        var screen = Screens.ScreenFromWindow(this);
        if (screen is null) return;
        var workingHeight = screen.WorkingArea.Height / screen.Scaling - 50;
        if (Height > workingHeight) Height = Math.Max(600, workingHeight);
    }

    private void onLicenseChanged()
    {
        // The event may come from any thread, so the Content swap is posted to the UI thread.
        Dispatcher.UIThread.Post(showLicenseGate);
    }

    private void showLicenseGate()
    {
        Content = Licensing.shared.isUnlocked ? settingsRoot : new ActivationScreen();
    }

    // ------------------------------------------------------------------ helpers

    private Species species => store.profile.species;
    private string petWord => species == Species.dog ? "dog" : "cat";

    /// <summary>Applies an edit to the stored profile (a no-op when nothing
    /// changed).</summary>
    private void edit(Func<PetProfile, PetProfile> change)
    {
        // Ignores change events raised while refresh is pushing profile values into the controls.
        // This stops each refresh from turning into a round of edits.
        if (syncing) return;
        var before = store.profile;
        var updated = change(before);
        // An equality check of the result against the previous profile. Edits that leave it
        // unchanged, such as re-selecting the current breed, neither store nor notify the preview.
        if (updated == before) return;
        store.profile = updated;
        onProfileEdited?.Invoke(before, updated);
    }

    /// <summary>
    /// Any trait tweak marks the preset as custom. The preset chip then deselects and the custom
    /// mark appears on the next refresh.
    /// </summary>
    private void setTrait(Func<Personality, Personality> change) =>
        edit(p => { p.personality = change(p.personality); p.preset = PersonalityPreset.custom; return p; });

    // ================================================================ panes

    private Control buildPreviewPane()
    {
        var card = new Border
        {
            Width = 270, Height = 220,
            CornerRadius = new CornerRadius(18),
            Background = Ui.accentBrush(0.08),
            Child = preview,
            ClipToBounds = true,
        };

        var pane = new DockPanel { Margin = new Thickness(24, 20, 24, 16), LastChildFill = true };
        DockPanel.SetDock(previewTitle, Dock.Top);
        pane.Children.Add(previewTitle);

        card.Margin = new Thickness(0, 14, 0, 0);
        DockPanel.SetDock(card, Dock.Top);
        pane.Children.Add(card);

        DockPanel.SetDock(about, Dock.Bottom);
        pane.Children.Add(about);

        // An empty filler added last takes the DockPanel's leftover space, pinning the about panel
        // to the bottom below the title and preview card.
        pane.Children.Add(new Border());
        return pane;
    }

    private Control buildRightPane()
    {
        var content = new StackPanel { Spacing = 18, Margin = new Thickness(20, 18) };
        content.Children.Add(speciesSection());
        content.Children.Add(nameSection());
        content.Children.Add(Ui.section("Breed", breedHost));
        content.Children.Add(coatSection());
        content.Children.Add(personalitySection());
        content.Children.Add(behaviorSection());

        var scroll = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

        var done = new Button
        {
            Content = isOnboarding ? "Let's go! 🐾" : "Done",
            Classes = { "accent" },
            IsDefault = true,
            Padding = new Thickness(18, 7),
            MinWidth = 80,
        };
        done.Click += (_, _) => Close();

        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(20, 12) };
        footerText.Foreground = Ui.secondaryText;
        footer.Children.Add(footerText);
        Grid.SetColumn(done, 1);
        done.Margin = new Thickness(12, 0, 0, 0);
        footer.Children.Add(done);

        var sep = new Border { Height = 1, Background = Ui.ink(0.10) };
        var right = new DockPanel();
        // Added bottom-first: DockPanel gives space in the order children are added.
        DockPanel.SetDock(footer, Dock.Bottom);
        right.Children.Add(footer);
        DockPanel.SetDock(sep, Dock.Bottom);
        right.Children.Add(sep);
        right.Children.Add(scroll); // Fill claims whatever remains
        return right;
    }

    // ================================================================ pet

    private Control speciesSection()
    {
        // The middle 12-pixel column is a gap, which is why cards are placed at columns 0, 2 and
        // so on.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        var x = 0;
        foreach (var sp in SpeciesCases.allCases)
        {
            // Clicking a card switches the profile's species via switchSpecies inside edit. The
            // species-specific lists are then rebuilt by refresh, because shownSpecies no longer
            // matches.
            var card = new SpeciesCard(sp, () => edit(p => { p.switchSpecies(sp); return p; }));
            speciesCards[sp] = card;
            Grid.SetColumn(card, x);
            row.Children.Add(card);
            x += 2;
        }
        return Ui.section(Ui.bigHeader("Choose your pet"), row);
    }

    /// <summary>The profile as if the species were already chosen, so a card can
    /// show what it would look like — this is a copy the card never changes.</summary>
    private PetProfile profileFor(Species sp)
    {
        // The lambda edits the value it is given and returns it, the same pattern edit relies on.
        // The card receives that result, previewing how the pet would look as the other species.
        var profile = store.profile;
        if (sp != profile.species) profile.switchSpecies(sp);
        return profile;
    }

    private Control nameSection()
    {
        nameBox.FontSize = 20;
        nameBox.FontWeight = FontWeight.SemiBold;
        nameBox.PlaceholderText = "e.g. Milo";
        nameBox.BorderThickness = new Thickness(0);
        nameBox.Background = Brushes.Transparent;
        nameBox.Padding = new Thickness(0);
        nameBox.VerticalContentAlignment = VerticalAlignment.Center;
        // Writes each keystroke into the profile. An empty box is stored as an empty string, never
        // null.
        nameBox.TextChanged += (_, _) => edit(p => { p.name = nameBox.Text ?? ""; return p; });

        var pencil = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M2,16 L2,12.5 L11.5,3 L15,6.5 L5.5,16 Z M10,4.5 L13.5,8"),
            Stroke = Ui.accentBrush(1), StrokeThickness = 1.6, StrokeJoin = PenLineJoin.Round,
            Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center,
        };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        row.Children.Add(pencil);
        nameBox.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(nameBox, 1);
        row.Children.Add(nameBox);

        var frame = new Border
        {
            Background = Ui.isDark ? new SolidColorBrush(Color.FromRgb(30, 30, 32)) : Brushes.White,
            BorderBrush = Ui.accentBrush(0.55),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8),
            Child = row,
        };
        return Ui.vstack(6, Ui.section(Ui.bigHeader("Name"), frame), nameFooter);
    }

    private Control coatSection()
    {
        patternBox.SelectionChanged += (_, _) =>
        {
            var i = patternBox.SelectedIndex;
            // Bounds check because SelectedIndex is −1 when refresh clears the selection, for
            // example when the current pattern is not in the breed's allowed list.
            if (i >= 0 && i < patternItems.Count)
                edit(p => { var c = p.coat; c.pattern = patternItems[i]; p.coat = c; return p; });
        };
        // Items are listed in WhiteMarksCases.allCases order, so a selected index maps straight
        // back to the enum value below and in refresh.
        whiteBox.ItemsSource = WhiteMarksCases.allCases.Select(w => w.title).ToList();
        whiteBox.SelectionChanged += (_, _) =>
        {
            var i = whiteBox.SelectedIndex;
            var all = WhiteMarksCases.allCases;
            if (i >= 0 && i < all.Length)
                edit(p => { var c = p.coat; c.white = all[i]; p.coat = c; return p; });
        };
        return Ui.section("Coat",
            Ui.labeled("Color", colorRow),
            Ui.labeled("Pattern", patternBox),
            Ui.labeled("White markings", whiteBox),
            Ui.labeled("Eyes", eyesRow));
    }

    private Control personalitySection()
    {
        var chips = new List<Control>();
        foreach (var preset in PresetCases.allCases)
        {
            // Custom is not offered as a chip. It is only reached by moving a trait slider and is
            // shown by customMark instead.
            if (preset == PersonalityPreset.custom) continue;
            var chip = new Ui.Chip(preset.emoji + " " + preset.title, preset.blurb, () => applyPreset(preset));
            presetChips[preset] = chip;
            chips.Add(chip);
        }
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(Ui.text("Personality", 13, FontWeight.SemiBold));
        customMark.Foreground = Ui.secondaryText;
        Grid.SetColumn(customMark, 1);
        header.Children.Add(customMark);

        return Ui.section(header, Ui.grid(2, chips), energy, sleepiness, appetite);
    }

    private Control behaviorSection()
    {
        followToggle.IsCheckedChanged += (_, _) =>
            edit(p => { p.followActiveWindow = followToggle.IsChecked ?? false; return p; });
        sizeSlider.ValueChanged += (_, e) => edit(p => { p.size = e.NewValue; return p; });
        loginToggle.IsChecked = WinSystem.launchAtLogin;
        loginToggle.IsCheckedChanged += (_, _) =>
        {
            // Launch-at-login is a system setting, not part of the profile, so it bypasses edit
            // and checks syncing itself. It also records in prefs that the user has configured it.
            if (syncing) return;
            WinSystem.launchAtLogin = loginToggle.IsChecked ?? false;
            Prefs.setBool("deskpet.loginItemConfigured", true);
        };
        return Ui.section("Behavior",
            Ui.labeled("Live on the window you're working in", followToggle),
            followCaption,
            Ui.labeled("Size on screen", sizeSlider),
            Ui.labeled("Open Deskfloof when you sign in to Windows", loginToggle));
    }

    /// <summary>
    /// Choosing a breed resets the coat to that breed's default, replacing any colour, pattern or
    /// markings picked before.
    /// </summary>
    private void selectBreed(Breed b) =>
        edit(p => { p.breed = b; p.coat = b.defaultCoat; return p; });

    private void applyPreset(PersonalityPreset preset)
    {
        // A preset without a traits value changes nothing.
        if (preset.traits is not Personality t) return;
        edit(p => { p.preset = preset; p.personality = t; return p; });
    }

    // ================================================================ sync

    private void refresh()
    {
        syncing = true;
        try
        {
            var profile = store.profile;
            previewTitle.Text = isOnboarding ? $"Meet your new {petWord}!" : $"Your {petWord}";
            footerText.Text = isOnboarding
                ? $"You can change all of this later from the {petWord} icon in the system tray."
                : "Changes apply instantly.";

            // Each card is shown with the profile as it would be for that card's species, and is
            // flagged as selected when it matches the current species.
            foreach (var (sp, card) in speciesCards) card.show(profileFor(sp), sp == species);

            // Only writes the box when the text actually differs. This avoids resetting text the
            // user is typing.
            if ((nameBox.Text ?? "") != profile.name) nameBox.Text = profile.name;
            nameFooter.Text = $"Your {petWord} introduces itself by this name.";

            if (shownSpecies != species)
            {
                shownSpecies = species;
                rebuildSpeciesLists();
            }

            foreach (var (b, chip) in breedChips) chip.selected = b == profile.breed;
            foreach (var (c, swatch) in colorSwatches) swatch.selected = c == profile.coat.color;
            foreach (var (e, swatch) in eyeSwatches) swatch.selected = e == profile.coat.eyes;

            if (shownBreed != profile.breed)
            {
                shownBreed = profile.breed;
                // Pattern choices depend on the breed. The list is rebuilt only when the breed
                // changes, and patternItems stays index-aligned with the combo box items.
                patternItems = profile.breed.allowedPatterns.ToList();
                patternBox.ItemsSource = patternItems.Select(x => x.title).ToList();
            }
            // IndexOf gives −1 when the coat's pattern is not among the breed's allowed patterns,
            // which clears the combo selection instead of showing a wrong entry.
            var pi = patternItems.IndexOf(profile.coat.pattern);
            if (patternBox.SelectedIndex != pi) patternBox.SelectedIndex = pi;
            var wi = Array.IndexOf(WhiteMarksCases.allCases, profile.coat.white);
            if (whiteBox.SelectedIndex != wi) whiteBox.SelectedIndex = wi;

            foreach (var (id, chip) in presetChips) chip.selected = profile.preset == id;
            customMark.IsVisible = profile.preset == PersonalityPreset.custom;
            energy.set(profile.personality.energy, "How fast it moves, how often and how far it walks and tumbles.");
            sleepiness.set(profile.personality.sleepiness,
                $"Naps after you've been away {profile.personality.napMinutes} min; sleepier pets also lie down to rest more often.");
            appetite.set(profile.personality.appetite,
                $"Gets hungry about every {profile.personality.hungerText}. A hungry {petWord} quietly waits by an empty bowl — use Feed.");

            // Setting the toggle raises IsCheckedChanged; the syncing flag makes that a no-op in
            // edit.
            if (followToggle.IsChecked != profile.followActiveWindow)
                followToggle.IsChecked = profile.followActiveWindow;

            followCaption.Text = $"Your {petWord} moves to the top edge of the active window whenever you switch windows. " +
                                 $"Turn this off and it stays wherever it is. Click the {petWord} to open its menu: " +
                                 $"Chill, Play, Pet, Feed, Sleep, Hide. If you drag it somewhere, it stays there " +
                                 $"until you switch windows.";

            // The tolerance skips re-assigning a slider value that matches the stored size up to
            // floating-point noise.
            if (Math.Abs(sizeSlider.Value - profile.size) > 1e-9) sizeSlider.Value = profile.size;
        }
        finally
        {
            // Reset in finally so an exception during refresh cannot leave every later edit
            // silently ignored.
            syncing = false;
        }
    }

    /// <summary>
    /// Replaces the breed chips, colour swatches and eye swatches with those of the current
    /// species. The dictionaries are cleared so refresh only marks controls that are on screen.
    /// </summary>
    private void rebuildSpeciesLists()
    {
        // Breeds ---------------------------------------------------------
        breedChips.Clear();
        var chips = new List<Control>();
        foreach (var b in species.breeds)
        {
            var chip = new Ui.Chip(b.title, b.blurb, () => selectBreed(b));
            breedChips[b] = chip;
            chips.Add(chip);
        }
        breedHost.Content = Ui.grid(3, chips);

        // Coat colors ----------------------------------------------------
        colorSwatches.Clear();
        colorRow.Children.Clear();
        foreach (var c in species.colors)
        {
            // The tooltip title depends on species, since c.titleFor takes it.
            var swatch = new Ui.Swatch(new[] { Ui.toColor(c.@base) }, c.titleFor(species),
                () => edit(p => { var k = p.coat; k.color = c; p.coat = k; return p; }));
            colorSwatches[c] = swatch;
            colorRow.Children.Add(swatch);
        }

        // Eyes -----------------------------------------------------------
        eyeSwatches.Clear();
        eyesRow.Children.Clear();
        foreach (var e in species.eyeColors)
        {
            // The odd-eye option is drawn as two halves: blue plus amber for dogs, blue plus green
            // for cats. Every other eye colour gets a single swatch of its own rgb.
            var halves = e == EyeColor.odd
                ? new[] { Ui.toColor(EyeColor.blue.rgb), Ui.toColor((species == Species.dog ? EyeColor.amber : EyeColor.green).rgb) }
                : new[] { Ui.toColor(e.rgb) };
            var swatch = new Ui.Swatch(halves, e.title, () => edit(p => { var k = p.coat; k.eyes = e; p.coat = k; return p; }));
            eyeSwatches[e] = swatch;
            eyesRow.Children.Add(swatch);
        }
    }
}
