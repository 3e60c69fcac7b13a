/*
 * Describes one coat-pattern mark: a path with a stroke width and colour, the set of part kinds it
 * applies to, and an optional outside path.
 */
using System.Collections.Generic;

namespace DeskPet;

public record struct PatternEl
{
    public CGMutablePath path;
    public double stroke;
    public RGB color;
    public HashSet<PartKind> targets;
    /// <summary>
    /// Stays null when the constructor gets no outside path.
    /// </summary>
    public CGMutablePath? outside = null;

    public PatternEl(
        CGMutablePath path,
        double stroke,
        RGB color,
        HashSet<PartKind> targets,
        CGMutablePath? outside = null)
    {
        this.path = path;
        this.stroke = stroke;
        this.color = color;
        this.targets = targets;
        this.outside = outside;
    }
}
