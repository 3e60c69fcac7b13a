using System.Reflection;

namespace DeskPet.Win;

public static class AppInfo
{
    public const string name = "Deskfloof";

    /// <summary>The informational version without its build metadata, not the four-part assembly version.</summary>
    public static string version
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (string.IsNullOrEmpty(v)) return "dev";
            // Drops build metadata after '+': "1.4.2+abc" becomes "1.4.2"; a leading '+' (index 0)
            // leaves the string unchanged.
            var plus = v.IndexOf('+');
            return plus <= 0 ? v : v.Substring(0, plus);
        }
    }

    /// <summary>The fourth number of the four-part file version: distinguishes two releases of one
    /// semver. <c>0</c> for a build whose version has no fourth component.</summary>
    public static string build
    {
        get
        {
            var f = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            if (string.IsNullOrEmpty(f)) return "0";
            var parts = f.Split('.');
            return parts.Length == 4 ? parts[3] : "0";
        }
    }

    /// <summary>True when <paramref name="a"/> is a newer semver than <paramref name="than"/>, compared numeric-aware.
    /// Each piece counts by its leading digits; a piece without any counts as 0.</summary>
    public static bool isNewer(string a, string than)
    {
        // "2-beta" counts as 2 and "rc" as 0, so prerelease tags are ignored in the comparison.
        int[] parse(string s) => s.Split('.').Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
        var x = parse(a); var y = parse(than);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            // Missing pieces count as 0: "1.2" vs "1.2.0" is not newer either way; "1.10" beats
            // "1.9".
            int xi = i < x.Length ? x[i] : 0, yi = i < y.Length ? y[i] : 0;
            if (xi != yi) return xi > yi;
        }
        return false;
    }
}
