/*
 * Starts the desktop pet, its tray icon and their background checks. Unless headless, it sets up
 * launch at login, shows the pet only while the license is unlocked, and schedules license
 * revalidation, a quiet update check and a What's New note. It also listens for a second launch.
 * License and store changes are posted to the UI thread, which then starts or hides the pet, opens
 * settings and rebuilds the tray. Settings and What's New each keep at most one open window, and
 * the field is cleared when that window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace DeskPet.Win;

public sealed partial class App : Avalonia.Application
{
    /// <summary>
    /// Set this before App is constructed, because the store initializer reads it. In headless mode
    /// the store gets a fresh PetProfile, and startup returns before any tray, window, timer or
    /// listener exists.
    /// </summary>
    public static bool headless;

    readonly ProfileStore store = headless ? new ProfileStore(new PetProfile()) : new ProfileStore();
    PetController? controller;
    TrayIcon? tray;
    SettingsWindow? settingsWindow;
    Window? whatsNewWindow;
    /// <summary>
    /// Holds the species whose icon the tray shows now. It starts null, so the first updateTray
    /// always sets an icon; after that the icon is rebuilt only when the species changes.
    /// </summary>
    Species? traySpecies;

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Name = AppInfo.name;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        if (headless) return;

        WinSystem.migrateLegacyLaunchAtLogin();
        // Default ON for new installs; once configured, the user owns the switch.
        if (!Prefs.has("deskpet.loginItemConfigured"))
        {
            WinSystem.launchAtLogin = true;
            Prefs.setBool("deskpet.loginItemConfigured", true);
        }
        // Re-assert the Run-key path on every launch so a future exe move/update can't strand
        // autostart on a dead path.
        else if (WinSystem.launchAtLogin) WinSystem.launchAtLogin = true;

        // ---- Licensing -------------------------------------------------------
        var license = Licensing.shared;
        license.dropStaleDemo();
        // Posting keeps licenseChanged, which opens windows and edits the tray, on the UI thread,
        // whichever thread raises onChange.
        license.onChange += () => Dispatcher.UIThread.Post(licenseChanged);

        // While locked, controller stays null; a later unlock creates the pet through
        // licenseChanged.
        if (license.isUnlocked) startPet();

        // After the pet is showing, reconcile the cached tier/expiry with the server.
        DispatcherTimer.RunOnce(() => _ = license.revalidateIfDue(), TimeSpan.FromSeconds(15));

        // A session left running for days is still checked again every six hours.
        new DispatcherTimer(TimeSpan.FromHours(6), DispatcherPriority.Background, (_, _) => _ = license.revalidateIfDue()).Start();

        setupTray();
        store.changed += () => Dispatcher.UIThread.Post(updateTray);

        // A first launch opens settings in onboarding mode. A locked license on a later launch
        // opens plain settings so a key can be entered.
        if (store.isFirstLaunch || !license.isUnlocked) openSettings(store.isFirstLaunch);

        AboutPanel.showWhatsNew = showWhatsNew;
        var current = AppInfo.version;
        if (WhatsNew.shouldShow(Prefs.getString(WhatsNew.lastSeenKey), current, store.isFirstLaunch))
            DispatcherTimer.RunOnce(showWhatsNew, TimeSpan.FromSeconds(1.2));
        // The version is recorded after the shouldShow check, so the check compares against the
        // previous launch's value. A "dev" build never overwrites the last released version.
        if (current != "dev") Prefs.setString(WhatsNew.lastSeenKey, current);

        // Once per launch, quietly, when a check is due.
        DispatcherTimer.RunOnce(() => UpdateService.shared
            .checkInBackgroundIfDue(askToInstall), TimeSpan.FromSeconds(8));

        // A second launch signals the first.
        SingleInstance.listen(() => Dispatcher.UIThread.Post(() =>
        {
            // This follows the same rule as a tray click. A hidden pet is raised only when the
            // license is unlocked; otherwise, including when there is no controller yet, settings
            // open.
            if (Licensing.shared.isUnlocked && controller?.isHidden == true) controller.setHidden(false);
            else openSettings();
        }));
    }

    void startPet()
    {
        // Calling this again after a re-unlock unhides the existing controller instead of creating
        // a second pet.
        if (controller is not null) { controller.setHidden(false); return; }
        controller = new PetController(store) { onOpenSettings = () => openSettings(), onQuit = quit };
    }

    void licenseChanged()
    {
        // Signing out while running has to take the pet off the screen and put the settings window
        // up, otherwise the app is fully visible and fully inert with no way back.
        if (Licensing.shared.isUnlocked) startPet();
        else { controller?.setHidden(true); openSettings(false); }
        // The menu's first action switches between "Enter License Key…" and "Show Dog/Cat", so it
        // has to follow the license state.
        updateTray();
    }

    // ---- Tray ----------------------------------------------------------------

    void setupTray()
    {
        tray = new TrayIcon { IsVisible = true };
        tray.Clicked += (_, _) =>
        {
            if (Licensing.shared.isUnlocked && controller?.isHidden == true) controller.setHidden(false);
            else openSettings();
        };
        updateTray();
        TrayIcon.SetIcons(this, new TrayIcons { tray });
    }

    void updateTray()
    {
        if (tray is null) return;
        var p = store.profile;
        tray.ToolTipText = $"{AppInfo.name} — {p.displayName}";
        if (traySpecies != p.species) { traySpecies = p.species; tray.Icon = TrayArt.icon(p.species); }
        // The menu is rebuilt on every store change, so the Show item's label follows the current
        // species.
        tray.Menu = buildMenu();
    }

    NativeMenu buildMenu()
    {
        var menu = new NativeMenu();
        menu.Add(new NativeMenuItem(AppInfo.name) { IsEnabled = false });
        menu.Add(new NativeMenuItemSeparator());
        if (!Licensing.shared.isUnlocked)
        {
            var enterKey = new NativeMenuItem("Enter License Key…");
            enterKey.Click += (_, _) => openSettings();
            menu.Add(enterKey);
        }
        else
        {
            // Any species other than dog gets the "Show Cat" label.
            var bringBack = new NativeMenuItem(store.profile.species == Species.dog ? "Show Dog" : "Show Cat");
            bringBack.Click += (_, _) => controller?.setHidden(false);
            menu.Add(bringBack);
        }
        var settings = new NativeMenuItem("Pet Settings…");
        settings.Click += (_, _) => openSettings();
        menu.Add(settings);
        menu.Add(new NativeMenuItemSeparator());
        var quit = new NativeMenuItem("Quit");
        // The local named quit shadows the method, hence this.quit().
        quit.Click += (_, _) => this.quit();
        menu.Add(quit);
        return menu;
    }

    // ---- Settings / What's New -----------------------------------------------

    void openSettings(bool onboarding = false)
    {
        // While a settings window is open, it is only brought forward and the onboarding flag is
        // ignored. Closed clears the field, so the next call builds a new window.
        if (settingsWindow is not null) { settingsWindow.Activate(); return; }
        settingsWindow = new SettingsWindow(store, onboarding);
        settingsWindow.Closed += (_, _) => settingsWindow = null;
        settingsWindow.Show(); settingsWindow.Activate();
    }

    public void showWhatsNew()
    {
        // If the running version has no note of its own, as in a dev build, the first note is
        // shown instead. With no notes at all, nothing opens.
        var note = WhatsNew.note(AppInfo.version) ?? WhatsNew.notes.FirstOrDefault();
        if (note is null) return;
        if (whatsNewWindow is not null) { whatsNewWindow.Activate(); return; }
        whatsNewWindow = new WhatsNewWindow(note, store.profile);
        whatsNewWindow.Closed += (_, _) => whatsNewWindow = null;
        whatsNewWindow.Show(); whatsNewWindow.Activate();
    }

    // ---- Updates -------------------------------------------------------------

    /// <summary>Asks whether to install a new version; closing the window counts as "Later".</summary>
    static Task<bool> askToInstall(string version, string notes)
    {
        // TrySetResult lets the first outcome win. Install sets true and then Close raises Closed,
        // whose TrySetResult(false) is ignored. Closing from the title bar yields false.
        var tcs = new TaskCompletionSource<bool>();
        var w = new Window
        {
            Title = AppInfo.name, Width = 380, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        var install = Ui.accentButton("Install", () => { tcs.TrySetResult(true); w.Close(); });
        var later = new Button { Content = "Later", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        later.Click += (_, _) => { tcs.TrySetResult(false); w.Close(); };
        // The columns "*,8,*" put Later on the left and Install on the right as equal halves, with
        // an 8 px gap between them.
        var buttons = new Grid { ColumnDefinitions = new("*,8,*"), Children = { later } };
        Grid.SetColumn(install, 2);
        buttons.Children.Add(install);
        w.Content = Ui.vstack(10,
            Ui.text($"{AppInfo.name} {version} is available", 15, FontWeight.SemiBold, null, false),
            Ui.text(notes.Length == 0 ? "A new version of Deskfloof is ready. It installs in a moment, and Deskfloof restarts." : notes, 13, FontWeight.Normal, null, true),
            buttons);
        ((Control)w.Content).Margin = new Thickness(20);
        w.Closed += (_, _) => tcs.TrySetResult(false);
        w.Show(); w.Activate();
        return tcs.Task;
    }
}
