using System.Collections.Generic;

namespace DeskPet;

public sealed partial class PetBrain
{
    private enum Fetch { waiting, chasing, returning }
    public enum Mode { chill, play, sleep }
    public enum Phys { grounded, airborne, jumping, held }

    /// <summary>
    /// Renders read this and nothing else off the brain.
    /// </summary>
    public partial record struct Snapshot
    {
        /// <summary>
        /// Each property only forwards to its backing field, so a with-expression or object
        /// initializer on the snapshot writes straight through to that field.
        /// </summary>
        public string? bubble { readonly get => hf; set => hf = value; }
        public List<HeartSnapshot> hearts { readonly get => hg; set => hg = value; }
        public double time { readonly get => hh; set => hh = value; }
        public double headHeight { readonly get => hj; set => hj = value; }
        public double headX { readonly get => hk; set => hk = value; }
        public GagMark? mark { readonly get => hl; set => hl = value; }

        /// <summary>
        /// The out order matches positional deconstruction, so reordering these parameters silently
        /// swaps same-typed values (time, headHeight, headX) at every call site.
        /// </summary>
        public readonly void Deconstruct(out CatRenderState cat, out ToySnapshot? toy, out double scale,
            out string? bubble, out List<HeartSnapshot> hearts, out double time,
            out double headHeight, out double headX, out GagMark? mark)
        {
            cat = this.cat;
            toy = this.toy;
            scale = this.scale;
            bubble = this.bubble;
            hearts = this.hearts;
            time = this.time;
            headHeight = this.headHeight;
            headX = this.headX;
            mark = this.mark;
        }
    }
}
