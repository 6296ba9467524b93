using System;
using System.Globalization;

namespace FenreRen.Core.Lyrics
{
    /// <summary>One grapheme cluster of a lyric line and its share of the line's time.</summary>
    public struct LyricGrapheme
    {
        /// <summary>Index of the cluster's first char in the line text.</summary>
        public int SourceStart;
        internal double StartMs, EndMs;
    }

    /// <summary>
    /// Karaoke timing of one lyric line: the line's time is shared out over its grapheme clusters
    /// in order, and Sample tells how far each one is lit, plus its pop and wiggle.
    /// </summary>
    public sealed class LyricAnimation
    {
        // A grapheme being sung swells to 1.22, lifts by 3 units and tilts by up to 0.05 rad.
        private const double PopScale = 0.22, PopLift = 3.0, PopTilt = 0.05;

        public readonly LyricGrapheme[] Graphemes;

        /// <param name="byWord">A run of non-blank graphemes lights as one block.</param>
        /// <param name="skipBlanks">Spaces and line breaks take no share of the time.</param>
        public LyricAnimation(string text, double startMs, double durationMs, bool byWord, bool skipBlanks)
        {
            text = text ?? "";
            int[] bases = StringInfo.ParseCombiningCharacters(text);
            Graphemes = new LyricGrapheme[bases.Length];
            // slot[i] is the time unit that grapheme i belongs to; -1 takes no time.
            int[] slot = new int[bases.Length];
            int slots = 0;
            bool prevWord = false;
            for (int i = 0; i < bases.Length; i++)
            {
                Graphemes[i].SourceStart = bases[i];
                bool blank = char.IsWhiteSpace(text[bases[i]]);
                if (blank && skipBlanks) slot[i] = -1;
                else slot[i] = byWord && !blank && prevWord ? slots - 1 : slots++;
                prevWord = !blank;
            }
            double step = slots > 0 ? Math.Max(0, durationMs) / slots : 0;
            // A grapheme that takes no time starts and ends where the next unit starts.
            int next = slots;
            for (int i = bases.Length - 1; i >= 0; i--)
            {
                int s = slot[i] >= 0 ? slot[i] : next;
                if (slot[i] >= 0) next = slot[i];
                Graphemes[i].StartMs = startMs + s * step;
                Graphemes[i].EndMs = startMs + (slot[i] >= 0 ? s + 1 : s) * step;
            }
        }

        /// <param name="pop">The grapheme swells, lifts and tilts while it is being sung.</param>
        /// <param name="wiggle">Adds a jitter of up to wiggleAmount units, a new one wiggleFps
        /// times a second, the same for the same grapheme and moment.</param>
        public LyricGlyphFrame Sample(int grapheme, double positionMs, float nowSec, bool pop,
            bool wiggle, int wiggleFps, float wiggleAmount)
        {
            LyricGrapheme g = Graphemes[grapheme];
            double len = g.EndMs - g.StartMs;
            double lit = len > 0 ? (positionMs - g.StartMs) / len : (positionMs >= g.StartMs ? 1 : 0);
            lit = Math.Max(0, Math.Min(1, lit));
            LyricGlyphFrame f = new LyricGlyphFrame { Alpha = lit, Scale = 1 };
            if (pop && lit > 0 && lit < 1)
            {
                double bump = Math.Sin(Math.PI * lit);
                f.Scale = 1 + PopScale * bump;
                f.YOffset = PopLift * bump;
                // Neighbours tilt opposite ways.
                f.Rotation = (grapheme % 2 == 0 ? PopTilt : -PopTilt) * bump;
            }
            if (wiggle && wiggleAmount > 0)
            {
                long tick = (long)Math.Floor(nowSec * Math.Max(1, wiggleFps));
                f.XOffset += wiggleAmount * Jitter(grapheme, tick, 0);
                f.YOffset += wiggleAmount * Jitter(grapheme, tick, 1);
            }
            return f;
        }

        /// <summary>A value in [-1, 1] fixed by its three inputs.</summary>
        private static double Jitter(int grapheme, long tick, int axis)
        {
            unchecked
            {
                ulong x = (ulong)grapheme * 0x9E3779B97F4A7C15UL ^ (ulong)tick * 0xC2B2AE3D27D4EB4FUL ^ (ulong)(axis + 1) * 0x165667B19E3779F9UL;
                x = (x ^ (x >> 31)) * 0xBF58476D1CE4E5B9UL;
                x ^= x >> 29;
                return (x >> 11) / (double)(1UL << 53) * 2 - 1;
            }
        }
    }
}
