/*
 * Holds the web addresses of the site and its privacy, terms and refund pages as compile-time
 * constants.
 */
namespace DeskPet.Win;

public static class AppLinks
{
    public const string website = "https://petcompanion.example";
    public const string privacy = "https://petcompanion.example/privacy.html";
    public const string terms = "https://petcompanion.example/terms.html";
    public const string refunds = "https://petcompanion.example/refunds.html";
}
