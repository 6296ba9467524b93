/*
 * Checks how LyricAnimation splits a line of text into graphemes and what Sample returns for each
 * one at a given time in milliseconds. Each test builds an animation from the text, a start time
 * and a duration, then calls Sample with a grapheme index. The other Sample arguments stay fixed,
 * so only the time, the index or the last amount changes between calls.
 */
using System.Linq;
using FenreRen.Core.Lyrics;
using Xunit;

namespace FenreRen.Tests
{
    public class LyricAnimationTests
    {
        [Fact]
        public void Sweep_lights_the_graphemes_in_order_over_the_line()
        {
            // The line starts at 1000 ms and runs for 2000 ms, so it ends at 3000 ms. At 999 ms
            // every grapheme must be dark, and at 3000 ms every grapheme must be fully lit.
            var a = new LyricAnimation("你好 世界\n…", 1000, 2000, false, true);
            for (int g = 0; g < a.Graphemes.Length; g++)
            {
                Assert.Equal(0, a.Sample(g, 999, 0f, true, false, 8, 0f).Alpha);
                Assert.Equal(1, a.Sample(g, 3000, 0f, true, false, 8, 0f).Alpha);
            }
            // At every 50 ms step, a grapheme's alpha must never be lower than the alpha of the
            // grapheme after it, so the lit part only grows from the front of the line.
            for (double ms = 1000; ms <= 3000; ms += 50)
                for (int g = 0; g + 1 < a.Graphemes.Length; g++)
                    Assert.True(a.Sample(g, ms, 0f, true, false, 8, 0f).Alpha >= a.Sample(g + 1, ms, 0f, true, false, 8, 0f).Alpha);
            // Halfway through, the sung part is lit and the rest is not; the one being sung pops.
            Assert.Equal(1, a.Sample(1, 2000, 0f, true, false, 8, 0f).Alpha);
            Assert.True(a.Sample(3, 2000, 0f, true, false, 8, 0f).Alpha < 1);
            // A grapheme that is not yet fully lit at the midpoint, 2000 ms, is scaled above 1 a
            // moment later, at 2100 ms.
            Assert.True(a.Sample(3, 2100, 0f, true, false, 8, 0f).Scale > 1);
        }

        [Fact]
        public void Graphemes_keep_combining_marks_and_surrogate_pairs_whole()
        {
            // "e" with a combining acute accent is one grapheme at offsets 0-1, "a" sits at 2, the
            // surrogate pair takes 3-4 and "b" sits at 5. That gives the starts 0, 2, 3, 5.
            var a = new LyricAnimation("e\u0301a\U0001F3B5b", 0, 1000, false, true);
            Assert.Equal(new[] { 0, 2, 3, 5 }, a.Graphemes.Select(g => g.SourceStart).ToArray());
        }

        [Fact]
        public void Wiggle_amount_zero_gives_no_offset()
        {
            var a = new LyricAnimation("ab", 0, 1000, false, true);
            var still = a.Sample(0, 5000, 1.3f, true, true, 8, 0f);
            Assert.Equal(0, still.XOffset);
            Assert.Equal(0, still.YOffset);
            // With amount 0.8 the offset is not zero, stays within ±0.8, and is the same when the
            // third argument moves from 1.3 to 1.31.
            var moved = a.Sample(0, 5000, 1.3f, true, true, 8, 0.8f);
            Assert.NotEqual(0, moved.XOffset);
            Assert.InRange(moved.XOffset, -0.8, 0.8);
            Assert.Equal(moved.XOffset, a.Sample(0, 5000, 1.31f, true, true, 8, 0.8f).XOffset);
        }
    }
}
