namespace DeskPet.Win;

/// <summary>Appends errors to a log file under the user's local application-data folder; never throws.</summary>
public static class Log
{
    static readonly string path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.name, "deskfloof.log");

    public static void error(string what, Exception e)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"{DateTime.Now:O} {what}: {e}{Environment.NewLine}");
        }
        catch { }
    }
}
