/*
 * Fixed constants for a base scale, view size and anchor point.
 */
namespace DeskPet;

public static class PetController
{
    public const double baseScale = 1.25;
    public static readonly CGSize viewSize = new(340, 280);
    public static readonly CGPoint anchor = new(170, 30);
}
