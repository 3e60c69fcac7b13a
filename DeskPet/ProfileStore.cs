using System.Globalization;

namespace DeskPet;

/// The profile survives relaunch (Prefs "deskpet.profile.v1") and
/// "first launch" is knowable for onboarding. `isFirstLaunch` is fixed at
/// construction so first-run never collides with a later in-session save.
public sealed class ProfileStore
{
    private const string key = "deskpet.profile.v1";
    private const string fedKey = "deskpet.lastFed";
    public readonly bool isFirstLaunch;
    private readonly bool persist = true;
    private PetProfile _profile;

    public event Action? changed;

    public PetProfile profile
    {
        get => _profile;
        set
        {
            // Equal assignments neither write Prefs nor raise changed.
            if (_profile == value) return;
            _profile = value;
            if (persist) save();
            changed?.Invoke();
        }
    }

    private DateTime memLastFed = DateTime.Now;

    public DateTime lastFed
    {
        get
        {
            if (!persist) return memLastFed;
            // The stored value is a DateTime binary as a long read back through a double; without
            // a stored value the in-memory time is returned.
            return Prefs.getDouble(fedKey) is { } x ? DateTime.FromBinary((long)x) : memLastFed;
        }
        set
        {
            memLastFed = value;
            if (persist) Prefs.setString(fedKey, value.ToBinary().ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Test store: never reads or writes Prefs and never counts as first launch.
    /// </summary>
    public ProfileStore(PetProfile testProfile)
    {
        _profile = testProfile;
        isFirstLaunch = false;
        persist = false;
    }

    public ProfileStore()
    {
        // Unparsable stored JSON is treated like no profile, so onboarding runs again.
        if (Prefs.getString(key) is { } raw && PetProfile.fromJSON(raw) is { } p)
        {
            _profile = p;
            isFirstLaunch = false;
        }
        else
        {
            _profile = new PetProfile();
            isFirstLaunch = true;
        }

        // Unset means never fed at all: seed last-fed as now on first-ever launch.
        if (!Prefs.has(fedKey)) lastFed = DateTime.Now;
    }

    private void save() => Prefs.setString(key, _profile.toJSON());
}
