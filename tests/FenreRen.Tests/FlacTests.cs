/*
 * Checks FlacDecoder against WAV files of the same audio: the WAV samples are read little-endian,
 * sign-extended and compared with the decoder's float output scaled back to integers.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace FenreRen.Tests
{
    public class FlacTests
    {
        /// <summary>
        /// CallerFilePath fills in this source file's path at compile time, so the data is read
        /// from beside the source, not from the build output.
        /// </summary>
        static string Data(string name, [CallerFilePath] string here = "")
            => Path.Combine(Path.GetDirectoryName(here), "Data", "flac", name);

        // a16: stereo 16 bit, `flac -8 -b 256` (LPC, verbatim, constant, mid/side and right/side frames);
        // a24: mono 24 bit, `flac -0 -b 192` (fixed, verbatim, constant with wasted bits).
        [Fact]
        public void Flac_decodes_sample_for_sample_like_the_source_wav_of_the_reference_encoder()
        {
            foreach (string n in new[] { "a16", "a24" })
            {
                var dec = new FlacDecoder(File.ReadAllBytes(Data(n + ".flac")));
                float[] pcm = dec.Decode();
                byte[] wav = File.ReadAllBytes(Data(n + ".wav"));
                // The WAV header is taken as a fixed 44 bytes; count is the number of interleaved
                // samples over all channels.
                int bytes = dec.Bits / 8, at = 44, count = (wav.Length - at) / bytes;
                Assert.Equal(8000, dec.SampleRate);
                Assert.Equal(count, pcm.Length);
                Assert.Equal(count / dec.Channels, dec.TotalSamples);
                for (int i = 0; i < count; i++)
                {
                    int v = 0;
                    for (int b = bytes - 1; b >= 0; b--) v = v << 8 | wav[at + i * bytes + b];
                    // Shifting left and then arithmetically right sign-extends the value; for
                    // example, 24-bit 0xFFFFFF becomes -1.
                    v = v << (32 - dec.Bits) >> (32 - dec.Bits);
                    // Floats are scaled by 2^(bits-1), which is 32768 for 16 bit, and must round
                    // back exactly.
                    Assert.Equal(v, (int)Math.Round(pcm[i] * (1 << (dec.Bits - 1))));
                }
            }
        }
    }
}
