/*
 * Defines text alignment options and weights whose explicit values follow the common 400–800
 * numeric font-weight scale.
 */
namespace DeskPet;

public enum TextAlign { left, center, right }

/// <summary>
/// 字重。
/// </summary>
public enum TextWeight
{
    regular  = 400,
    medium   = 500,
    semibold = 600,
    bold     = 700,
    heavy    = 800,
}
