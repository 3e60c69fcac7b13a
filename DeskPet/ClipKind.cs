/*
 * Lists ten clip categories; their implicit values run from zero to nine in declaration order.
 */
namespace DeskPet;

public enum ClipKind
{
    species,
    breeds,
    faces,
    scenes,
    toys,
    speed,
    fetch,
    teaser,
    solo,
    stretch,
}
