/*
 * Unit tests that call the core pieces directly and assert on what they return: lyric parsing and
 * lookup, QR encoding, PNG decoding, the cookie and library stores, the throttle and song keys.
 * The QR result is checked by decoding it with ZXing. The PNG decoder is checked against an image
 * written by StbImageWriteSharp. The store tests write real files, and the cookie test asserts
 * that its file lies under TestEnv.Home and clears it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenreRen.Core;
using FenreRen.Core.Netease;
using FenreRen.Core.Qr;
using FenreRen.Core.Sources;
using StbImageWriteSharp;
using Xunit;
using ZXing.Common;

namespace FenreRen.Tests
{
    public class CoreTests
    {
        [Fact]
        public void Lrc_parses_multi_tags_offset_and_metadata_then_finds_the_line()
        {
            // The input mixes a metadata tag, an offset, two time tags on one line, a tag with no
            // text and a JSON line; only the three timed text lines survive, sorted by time.
            var doc = LrcDocument.Parse("[ti:歌]\r\n[offset:500]\n[00:10.5][01:20]副歌\n[00:05.12]第一句\n[00:30]\n{\"t\":1}");
            Assert.Equal(500, doc.OffsetMs);
            Assert.Equal(new[] { "第一句", "副歌", "副歌" }, doc.Lines.Select(l => l.Text));
            // 00:05.12 reads as 5 s plus 12 hundredths, so 5120 ms.
            Assert.Equal(5120, doc.Lines[0].Time.TotalMilliseconds);
            // With the 500 ms offset, 4.5 s looks up 5.0 s, which is still before the first line
            // at 5.12 s, so no line is current.
            Assert.Equal(-1, doc.IndexAt(4.5f));
            Assert.Equal(1, doc.IndexAt(10.0f));      // 10.0 s + 500 ms offset reaches the 10.5 s line
            // Past the last line at 01:20, the lookup stays on that line.
            Assert.Equal("副歌", doc.TextAt(100f));
            // A null text gives an empty document rather than throwing.
            Assert.Equal(-1, LrcDocument.Parse(null).IndexAt(1f));
        }

        [Fact]
        public void Qr_matrix_decodes_back_to_the_text()
        {
            const string url = "https://music.163.com/login?codekey=5f0c3a1e-42b7-4d5e-9a0b-7c6d8e9f0a1b";
            QrCode qr = QrEncoder.Encode(url);
            // A version v symbol is 17 + 4v modules wide; for example, version 3 gives 29.
            Assert.Equal(17 + 4 * qr.Version, qr.Size);
            var bits = new BitMatrix(qr.Size);
            for (int y = 0; y < qr.Size; y++)
                for (int x = 0; x < qr.Size; x++)
                    if (qr.Dark(x, y)) bits[x, y] = true;
            // Decoding the bare module grid with ZXing's decoder only succeeds if format info,
            // masking and error correction are all right.
            var result = new ZXing.QrCode.Internal.Decoder().decode(bits, null);
            Assert.Equal(url, result.Text);
        }

        [Fact]
        public void Png_decodes_to_bgra()
        {
            // 3x2 RGBA written by a reference encoder.
            byte[] rgba = { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 10, 20, 30, 40, 255, 255, 255, 0, 1, 2, 3, 4 };
            var ms = new MemoryStream();
            new ImageWriter().WritePng(rgba, 3, 2, ColorComponents.RedGreenBlueAlpha, ms);
            // The decoder returns BGRA: the loop swaps R and B against the source and keeps alpha,
            // and the fully transparent pixel keeps colour 255, 255, 255, so the output is not
            // premultiplied.
            var img = PngDecoder.Decode(ms.ToArray());
            Assert.Equal(3, img.Width);
            Assert.Equal(2, img.Height);
            for (int i = 0; i < 6; i++)
            {
                Assert.Equal(rgba[i * 4 + 2], img.Pixels[i * 4]);     // B
                Assert.Equal(rgba[i * 4 + 1], img.Pixels[i * 4 + 1]); // G
                Assert.Equal(rgba[i * 4], img.Pixels[i * 4 + 2]);     // R
                Assert.Equal(rgba[i * 4 + 3], img.Pixels[i * 4 + 3]); // A
            }
            // Nine bytes without a PNG signature give null, not an exception.
            Assert.Null(PngDecoder.Decode(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }));
        }

        [Fact]
        public void Cookie_stores_parse_normalize_mask_and_round_trip_on_disk()
        {
            var ne = CookieStore.Parse("Path=/; zz=1; music_u=abcdefghij; __csrf=tok; broken; =x");
            // Names are matched case-insensitively and MUSIC_U is written upper case first, then
            // __csrf, then the other pairs; a pair with no '=' and one with an empty name are
            // dropped.
            Assert.Equal("MUSIC_U=abcdefghij; __csrf=tok; Path=/; zz=1", CookieStore.Normalize(ne));
            // Mask keeps the first four and the last two characters of the value, so abcdefghij
            // becomes abcd***ij.
            Assert.Equal("MUSIC_U=abcd***ij", CookieStore.Mask("MUSIC_U=abcdefghij"));
            CookieStore.Save("MUSIC_U=x");
            // The file path lies under the test home, so the test writes only inside TestEnv.Home.
            Assert.StartsWith(TestEnv.Home, CookieStore.FilePath);
            Assert.Equal("MUSIC_U=x", CookieStore.Load());
            CookieStore.Clear();
            // After Clear, Load gives an empty string, not null.
            Assert.Equal("", CookieStore.Load());

            var qq = QqCookieStore.Parse("qqmusic_key=Q_H_L_abc; other=1; UIN=o123");
            // The QQ store keeps only uin (name lower-cased, value unchanged) and qqmusic_key,
            // with uin first, and drops other pairs, unlike the Netease store, which keeps zz=1.
            Assert.Equal("uin=o123; qqmusic_key=Q_H_L_abc", QqCookieStore.Normalize(qq));
            QqCookieStore.Save("uin=1");
            Assert.Equal("uin=1", QqCookieStore.Load());
            Assert.Equal("", CookieStore.Load());   // the two logins never share a file
            QqCookieStore.Clear();
        }

        [Fact]
        public void Library_keeps_newest_history_and_favourites_by_key()
        {
            for (int i = 0; i < 25; i++) LibraryStore.AddHistory("k" + i);
            LibraryStore.AddHistory(" K3 ");
            var h = LibraryStore.LoadHistory();
            // 26 entries went in, so only the 20 newest remain: K3, then k24 down to k6.
            Assert.Equal(20, h.Count);
            // The entry is trimmed before it is stored, and the newest goes first.
            Assert.Equal("K3", h[0]);
            Assert.DoesNotContain("k3", h);
            Assert.Equal("k24", h[1]);

            var qq = new SongInfo { Platform = Platform.QQ, SourceId = "003mid", Id = 97, Name = "名\n字", Artists = "甲", Album = "专", DurationMs = 1000 };
            var ne = new SongInfo { Platform = Platform.Netease, Id = 186016, Name = "n" };
            LibraryStore.AddFavorite(qq);
            LibraryStore.AddFavorite(ne);
            LibraryStore.AddFavorite(qq);
            var favs = LibraryStore.LoadFavorites();
            // Adding the same song twice leaves one entry; the QQ key uses SourceId and the
            // Netease key uses the numeric Id.
            Assert.Equal(new[] { "QQ:003mid", "Netease:186016" }, favs.Select(s => s.Key));
            // A newline in a name is stored as a space.
            Assert.Equal("名 字", favs[0].Name);
            Assert.True(LibraryStore.IsFavorite("Netease:186016"));
            LibraryStore.RemoveFavorite("QQ:003mid");
            Assert.False(LibraryStore.IsFavorite("QQ:003mid"));
            // Removing the last favourite leaves the store empty for later runs.
            LibraryStore.RemoveFavorite("Netease:186016");
        }

        [Fact]
        public async Task Throttle_runs_one_at_a_time_spaced_apart()
        {
            var t = new Throttle(40, 40);
            int running = 0, maxRunning = 0;
            var starts = new List<DateTime>();
            Func<Task<int>> work = async () =>
            {
                // The lock guards the counters because the continuation after the delay may run on
                // another thread; maxRunning records the peak number of overlapping calls.
                lock (starts) { starts.Add(DateTime.UtcNow); maxRunning = Math.Max(maxRunning, ++running); }
                await Task.Delay(10);
                lock (starts) running--;
                return 1;
            };
            await Task.WhenAll(t.RunAsync(work), t.RunAsync(work), t.RunAsync(work));
            Assert.Equal(1, maxRunning);
            Assert.Equal(3, t.Completed);
            // Each start must come at least 35 ms after the one before it.
            for (int i = 1; i < 3; i++) Assert.True((starts[i] - starts[i - 1]).TotalMilliseconds >= 35);
            // The lambda throws when it is invoked, not inside a task; RunAsync still has to
            // surface this as the awaited exception.
            await Assert.ThrowsAsync<InvalidOperationException>(() => t.RunAsync<int>(() => throw new InvalidOperationException()));
            Assert.Equal(1, await t.RunAsync(work));   // a failure does not block later callers
        }

        [Fact]
        public void Song_key_prefers_source_id()
        {
            Assert.Equal("QQ:001abc", new SongInfo { Platform = Platform.QQ, Id = 5, SourceId = "001abc" }.Key);
            Assert.Equal("Netease:5", new SongInfo { Platform = Platform.Netease, Id = 5 }.Key);
            // 215000 ms is 215 s, which is 3 min 35 s.
            Assert.Equal("3:35", new SongInfo { DurationMs = 215000 }.DurationText);
        }
    }
}
