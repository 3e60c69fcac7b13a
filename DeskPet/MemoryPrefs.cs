namespace DeskPet;

/// In-memory Prefs backend for tests: keeps one test from writing to disk or
/// depending on platform prefs.
public sealed class MemoryPrefs : IPrefsStore
{
    private readonly Dictionary<string, string> values = new();

    /// <summary>
    /// Missing keys return null rather than throwing.
    /// </summary>
    public string? get(string key) => values.TryGetValue(key, out var v) ? v : null;

    public void set(string key, string? value)
    {
        // Setting null deletes the key, so it stays absent afterwards.
        if (value == null) values.Remove(key);
        else values[key] = value;
    }
}
