namespace DeskPet;

/// One activation of a licence key on this computer, as ILicenseStorage keeps it.
public sealed record LicenseRecord
{
    public string key { get; init; } = "";
    public string instanceID { get; init; } = "";
    public string instanceName { get; init; } = "";
    public DateTime activatedAt { get; init; }
    public DateTime lastCheck { get; init; }
    public string? variantName { get; init; }
    public int? activationLimit { get; init; }

    /// The demo key's activation never reached the licence server.
    public bool isDemo => instanceID == "demo";
}

public static class LicenseConfig
{
    /// The products whose keys unlock Deskfloof; an empty list turns the product check off.
    public static readonly string[] benefitIDs = [];
    public static readonly TimeSpan revalidateEvery = TimeSpan.FromDays(7);
}
