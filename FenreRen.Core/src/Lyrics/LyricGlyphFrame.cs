namespace FenreRen.Core.Lyrics
{
    /// <summary>
    /// How one grapheme of a lyric line looks at one moment. Offsets are in the renderer's
    /// abstract units (it scales them by distance); Rotation is in radians.
    /// </summary>
    public struct LyricGlyphFrame
    {
        /// <summary>Lit fraction: 0 not yet sung, 1 sung.</summary>
        public double Alpha;
        /// <summary>1 at rest; above 1 while the grapheme is being sung.</summary>
        public double Scale;
        public double Rotation;
        public double XOffset;
        public double YOffset;
    }
}
