/*
 * Nested value types that carry pet state: toys, censor boxes, falling toys and floating hearts,
 * plus a Snapshot record that bundles cat render state, an optional toy, optional bubble text, a
 * heart list, time, head position and an optional mark.
 */
using System.Collections.Generic;

namespace DeskPet;

public sealed partial class PetBrain
{
    // ============================================================ 猫玩具

    /// 猫玩具。
    public partial record struct Toy
    {
        /// <summary>
        /// Only stores the four values, with no checks; the fields themselves live in another part
        /// of this partial record.
        /// </summary>
        public Toy(ToyKind kind, double x, double baseY, double h)
        { this.kind = kind; this.x = x; this.baseY = baseY; this.h = h; }
    }

    // ============================================================ censor box

    public record struct CensorBox(CGRect rect, double alpha, bool did);

    public record struct FallingToy(ToyKind kind, CGPoint bottom, double angle, double alpha, double trail);

    // ============================================================ petting hearts

    /// 一颗飘上去的 ♥。
    public record struct Heart
    {
        public double x, y, vy;
        public double age;
        public double life, size, phase;
        /// <summary>
        /// The constructor never sets age, so each new heart starts at age zero.
        /// </summary>
        public Heart(double x, double y, double vy, double life, double size, double phase)
        { this.x = x; this.y = y; this.vy = vy; this.life = life; this.size = size; this.phase = phase; }
    }

    public partial record struct Snapshot(
        CatRenderState cat,
        ToySnapshot? toy,
        double scale,
        string? bubble,
        List<HeartSnapshot> hearts,
        double time,
        double headHeight,
        double headX,
        GagMark? mark);

    /// <summary>
    /// Snapshot holds a List of these, so copying a Snapshot still shares that one list.
    /// </summary>
    public record struct HeartSnapshot(double dx, double dy, double scale, double alpha);
    public record struct ToySnapshot(
        ToyKind kind,
        double dx,
        double dy,
        double angle,
        double alpha,
        double trail);
}
