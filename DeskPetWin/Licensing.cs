using System.Text.Json;

namespace DeskPet.Win;

/// <summary>The program's one licence service, its record kept as JSON under one preference key.</summary>
public static class Licensing
{
    public static readonly LicenseService shared = new(new PrefsLicenseStorage(), Environment.MachineName);

    sealed class PrefsLicenseStorage : ILicenseStorage
    {
        const string key = "deskpet.license";

        public LicenseRecord? load()
        {
            try { return Prefs.getString(key) is { } json ? JsonSerializer.Deserialize<LicenseRecord>(json) : null; }
            catch (JsonException) { return null; }
        }

        // Saving null deletes the record.
        public void save(LicenseRecord? r) => Prefs.store.set(key, r is null ? null : JsonSerializer.Serialize(r));
    }
}
