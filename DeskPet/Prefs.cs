using System.Globalization;

namespace DeskPet;

/// A key-value store for UI preferences. The closures that used to read
/// NSUserDefaults now go through `Prefs.store`, which lets Core code run on
/// any platform (default implementation here is in-memory).
public interface IPrefsStore
{
    string? get(string key);
    void set(string key, string? value);
}

public static class Prefs
{
    /// <summary>
    /// Swapping this replaces every preference at once; values already written to the previous
    /// store are not carried over.
    /// </summary>
    public static IPrefsStore store = new MemoryPrefs();

    public static bool has(string key) => store.get(key) != null;

    public static string? getString(string key) => store.get(key);

    public static void setString(string key, string value) => store.set(key, value);

    public static bool getBool(string key)
    {
        var v = store.get(key);
        // Match "1" and UserDefaults' native boolean representation.
        return v == "1" || v == "true";
    }

    public static void setBool(string key, bool value) => store.set(key, value ? "1" : "0");

    /// <summary>
    /// A missing or unparsable value yields null rather than 0. Invariant culture keeps "1.5"
    /// readable regardless of the user's locale.
    /// </summary>
    public static double? getDouble(string key) =>
        double.TryParse(store.get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (double?)null;

    /// <summary>
    /// "R" round-trips, so getDouble returns exactly the stored value.
    /// </summary>
    public static void setDouble(string key, double value) =>
        store.set(key, value.ToString("R", CultureInfo.InvariantCulture));

    public static void remove(string key) => store.set(key, null);
}
