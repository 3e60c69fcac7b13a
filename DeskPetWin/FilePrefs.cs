using System.Text.Json;

namespace DeskPet.Win;

/// <summary>The program's preferences: a JSON file of string values, written on each set. Setting
/// null deletes a key.</summary>
public sealed class FilePrefs : IPrefsStore
{
    readonly string path;
    readonly Dictionary<string, string> values = new();

    public FilePrefs(string path)
    {
        this.path = path;
        try { values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? values; }
        catch (Exception e) when (e is IOException or JsonException) { }
    }

    public static string defaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppInfo.name, "prefs.json");

    public string? get(string key) => values.TryGetValue(key, out var v) ? v : null;

    public void set(string key, string? value)
    {
        if (value is null) values.Remove(key);
        else values[key] = value;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(values));
        }
        catch (IOException e) { Log.error("saving preferences", e); }
    }
}
