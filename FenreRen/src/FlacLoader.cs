/*
 * Plays lossless audio by fetching a whole FLAC file, decoding it to floats and wrapping the
 * result in an AudioClip, reporting progress and the outcome through callbacks. Load is a
 * coroutine: it polls the download each frame, builds a FlacDecoder whose constructor parses only
 * the metadata, and rejects tracks over the configured length. It then runs Decode on the thread
 * pool and polls that task, because the clip must be created back on the main thread. FlacDecoder
 * keeps one bit cursor into the byte array, and Frame, Subframe and Residual all advance it, so a
 * decoder can decode only once.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace FenreRen
{
    /// <summary>
    /// 无损播放：整曲下载 .flac → 本地解码（<see cref="FlacDecoder"/>）→ AudioClip。
    /// <br/>超过 [音质] MaxLosslessSeconds 的曲子直接报失败，让 MusicPlayer 回退 320k。
    /// </summary>
    internal static class FlacLoader
    {
        public sealed class Result
        {
            public bool Ok;
            public AudioClip Clip;
            public string Error;
        }

        /// <summary>
        /// Run with StartCoroutine; both callbacks may be null, and every failure fills Error,
        /// calls onDone and stops.
        /// </summary>
        public static IEnumerator Load(string url, Action<string> onStatus, Action<Result> onDone)
        {
            var res = new Result();
            byte[] data = null;
            using (var req = UnityWebRequest.Get(url))
            {
                int t = Plugin.TimeoutSeconds.Value;
                // A zero or negative setting becomes 0, which UnityWebRequest treats as no
                // timeout.
                req.timeout = t > 0 ? t : 0;
                var op = req.SendWebRequest();
                while (!op.isDone)
                {
                    onStatus?.Invoke("无损下载 " + (req.downloadedBytes / 1024) + " KB");
                    yield return null;
                }
                if (req.result == UnityWebRequest.Result.Success) data = req.downloadHandler.data;
                else res.Error = "下载失败：" + req.error + " (code=" + req.responseCode + ")";
            }
            if (data == null) { onDone?.Invoke(res); yield break; }

            FlacDecoder dec;
            // The constructor reads only the header and metadata; a missing marker, a missing
            // STREAMINFO or data too short to read all throw here.
            try { dec = new FlacDecoder(data); }
            catch (Exception e) { res.Error = "不是 FLAC：" + e.Message; onDone?.Invoke(res); yield break; }
            int cap = Plugin.MaxLosslessSeconds.Value;
            // A cap of 0 or less turns the limit off, and Seconds is 0 when the length is unknown,
            // so such files always pass.
            if (cap > 0 && dec.Seconds > cap)
            {
                res.Error = $"时长 {dec.Seconds:F0}s 超过无损上限 {cap}s";
                onDone?.Invoke(res);
                yield break;
            }

            // 解码放到线程池，免得长曲卡住一帧；AudioClip 只能在主线程建。
            onStatus?.Invoke("无损解码…");
            // Nothing on the main thread touches dec while the task runs; its fields are read
            // again only after IsCompleted.
            var task = Task.Run(() => dec.Decode());
            while (!task.IsCompleted) yield return null;
            // Exceptions in Decode, such as an unknown subframe type or a read past the end of the
            // data, surface here.
            if (task.IsFaulted)
            {
                res.Error = "解码失败：" + task.Exception.GetBaseException().Message;
                onDone?.Invoke(res);
                yield break;
            }
            float[] pcm = task.Result;
            // Decode returns interleaved samples, so 88200 floats in stereo give 44100 frames,
            // which is one second at 44100 Hz.
            int frames = pcm.Length / dec.Channels;
            var clip = AudioClip.Create("flac", frames, dec.Channels, dec.SampleRate, false);
            clip.SetData(pcm, 0);
            Plugin.Log.LogInfo($"[无损] 解码完成 {dec.SampleRate}Hz {dec.Bits}bit ch={dec.Channels} {frames / (float)dec.SampleRate:F1}s");
            res.Ok = true;
            res.Clip = clip;
            onDone?.Invoke(res);
        }
    }

    /// <summary>
    /// FLAC 解码（不依赖 Unity）：STREAMINFO、帧头、CONSTANT/VERBATIM/FIXED/LPC 子帧、
    /// Rice 残差、立体声去相关；输出交错的 -1..1 浮点采样。
    /// </summary>
    internal sealed class FlacDecoder
    {
        /// <summary>
        /// Taken from STREAMINFO; a frame may state its own bit depth, and Frame then uses that
        /// instead.
        /// </summary>
        public readonly int SampleRate, Channels, Bits;
        public readonly long TotalSamples;   // 每声道采样数，0 = 头里没写
        public float Seconds => SampleRate > 0 ? TotalSamples / (float)SampleRate : 0f;

        readonly byte[] _data;
        /// <summary>
        /// Bits are read most significant first: the byte is _bit &gt;&gt; 3 and the offset within
        /// it is _bit &amp; 7.
        /// </summary>
        long _bit;        // 读位置（比特）

        public FlacDecoder(byte[] data)
        {
            _data = data;
            // 有的文件前面带 ID3v2 标签
            if (data.Length > 10 && data[0] == 'I' && data[1] == 'D' && data[2] == '3')
                _bit = 8L * (10 + (data[6] << 21 | data[7] << 14 | data[8] << 7 | data[9]));
            // The ID3v2 size in bytes 6 to 9 keeps 7 bits per byte, so 00 00 02 01 gives 257 and
            // the cursor skips the 10-byte header plus 257 bytes.
            if (Read(32) != 0x664C6143) throw new InvalidDataException("缺少 fLaC 标记");
            bool last;
            do
            {
                last = Read(1) == 1;
                uint type = Read(7), len = Read(24);
                // The next block's start is fixed before the body is read, so a block that is
                // parsed partly or not at all is still skipped exactly.
                long next = _bit + 8L * len;
                if (type == 0)
                {
                    // Skips the min/max block and frame sizes, then reads a 20-bit rate, channel
                    // count and depth stored minus one, and a 36-bit total split into 4 high and
                    // 32 low bits.
                    Read(16); Read(16); Read(24); Read(24);
                    SampleRate = (int)Read(20);
                    Channels = (int)Read(3) + 1;
                    Bits = (int)Read(5) + 1;
                    TotalSamples = (long)Read(4) << 32 | Read(32);
                }
                _bit = next;
            } while (!last);
            if (SampleRate == 0) throw new InvalidDataException("缺少 STREAMINFO");
        }

        public float[] Decode()
        {
            // Starts at the declared length, or at 4096 frames when that is smaller or unknown,
            // and grows below.
            var outp = new float[Math.Max(TotalSamples, 4096) * Channels];
            long n = 0;
            var ch = new int[Channels][];
            // Continues while the next two bytes are 0xFF followed by 0xF8 or 0xF9; the end of the
            // data or any trailing bytes stop decoding.
            while ((_bit >> 3) + 2 <= _data.Length && _data[_bit >> 3] == 0xFF && (_data[(_bit >> 3) + 1] & 0xFE) == 0xF8)
            {
                int bs = Frame(ref ch, out int bits);
                // With 4096 stereo frames stored (8192 floats) and a 4096-sample frame next, the
                // array grows to max(16384, 8192 × 2) = 16384.
                if (n + bs > outp.Length / Channels) Array.Resize(ref outp, (int)Math.Max(outp.Length * 2L, (n + bs) * Channels));
                // For 16 bits the scale is 1/32768, so -32768 becomes -1.0 and 32767 becomes about
                // 0.99997.
                float scale = 1f / (1L << (bits - 1));
                for (int i = 0; i < bs; i++)
                    for (int c = 0; c < Channels; c++)
                        outp[(n + i) * Channels + c] = ch[c][i] * scale;
                n += bs;
            }
            // Trims spare capacity: 1000 stereo frames in the 8192-float start buffer leave 2000
            // floats.
            if (n * Channels != outp.Length) Array.Resize(ref outp, (int)(n * Channels));
            return outp;
        }

        // 一帧：帧头 → 各声道子帧 → 去相关；返回本帧每声道采样数
        int Frame(ref int[][] ch, out int bits)
        {
            Read(16);                                   // 同步码 + 保留位 + 分块方式
            int bsCode = (int)Read(4), srCode = (int)Read(4);
            int assign = (int)Read(4), szCode = (int)Read(3);
            Read(1);
            uint b0 = Read(8);                          // UTF-8 样式的帧/采样号，只跳过
            // Each leading 1 after the first adds one byte to skip, so 0xE2 means two more bytes,
            // and a first byte below 0x80 stands alone.
            for (uint m = 0x80; (b0 & m) != 0 && m > 1; m >>= 1) if (m != 0x80) Read(8);
            // Codes 1 to 5 give 192, 576, 1152, 2304 or 4608; codes 6 and 7 read 8 or 16 bits plus
            // one; codes 8 to 15 give 256 up to 32768.
            int bs = bsCode == 1 ? 192 : bsCode <= 5 ? 576 << (bsCode - 2)
                : bsCode == 6 ? (int)Read(8) + 1 : bsCode == 7 ? (int)Read(16) + 1 : 256 << (bsCode - 8);
            if (srCode == 12) Read(8); else if (srCode == 13 || srCode == 14) Read(16);
            Read(8);                                    // CRC-8
            bits = szCode == 0 ? Bits : new[] { 0, 8, 12, 0, 16, 20, 24, 32 }[szCode];
            // Codes 0 to 7 mean code+1 independent channels; codes 8, 9 and 10 are stereo stored
            // as left/side, side/right and mid/side.
            int nch = assign < 8 ? assign + 1 : 2;
            for (int c = 0; c < nch; c++)
            {
                if (ch.Length <= c) Array.Resize(ref ch, c + 1);
                if (ch[c] == null || ch[c].Length < bs) ch[c] = new int[bs];
                // A difference of two samples needs one bit more than the samples themselves, so
                // 16-bit audio has a 17-bit side channel.
                bool side = assign == 8 && c == 1 || assign == 9 && c == 0 || assign == 10 && c == 1;
                Subframe(ch[c], bs, bits + (side ? 1 : 0));
            }
            // Subframes can end at any bit, but the footer starts on a byte boundary.
            _bit = (_bit + 7) & ~7L;
            Read(16);                                   // CRC-16
            int[] a = ch[0], b = nch > 1 ? ch[1] : null;
            // Decorrelation is undone in place: right = left − side, or left = side + right. For
            // mid/side, halving dropped mid's low bit, which equals the parity of side. With left
            // 5 and right 2, side is 3 and the stored mid is 3, so mid becomes 7, left (7+3)>>1 =
            // 5 and right (7−3)>>1 = 2.
            for (int i = 0; i < bs && assign >= 8; i++)
            {
                if (assign == 8) b[i] = a[i] - b[i];
                else if (assign == 9) a[i] += b[i];
                else { int mid = a[i] << 1 | (b[i] & 1), s = b[i]; a[i] = (mid + s) >> 1; b[i] = (mid - s) >> 1; }
            }
            return bs;
        }

        /// <summary>
        /// Coefficients of the fixed predictors of order 0 to 4, newest sample first; order 2
        /// predicts 2·s[i−1] − s[i−2].
        /// </summary>
        static readonly int[][] FixedCoef = { new int[0], new[] { 1 }, new[] { 2, -1 }, new[] { 3, -3, 1 }, new[] { 4, -6, 4, -1 } };

        void Subframe(int[] s, int bs, int bits)
        {
            Read(1);
            int type = (int)Read(6);
            int wasted = 0;
            // Stored in unary as one plus the zeros before the next 1, so "1" means one wasted bit
            // and "001" means three.
            if (Read(1) == 1) { wasted = 1; while (Read(1) == 0) wasted++; }
            // Samples are read this many bits narrower and shifted back at the end; 16-bit audio
            // with 2 wasted bits is read as 14-bit values.
            bits -= wasted;
            if (type == 0)
            {
                int v = Signed(bits);
                for (int i = 0; i < bs; i++) s[i] = v;
            }
            else if (type == 1)
            {
                for (int i = 0; i < bs; i++) s[i] = Signed(bits);
            }
            else if (type >= 8 && type <= 12)
            {
                // Types 8 to 12 are fixed predictors of order 0 to 4.
                int order = type - 8;
                for (int i = 0; i < order; i++) s[i] = Signed(bits);
                Residual(s, bs, order);
                Predict(s, bs, FixedCoef[order], 0);
            }
            else if (type >= 32)
            {
                // Types 32 to 63 are LPC of order 1 to 32, with precision stored minus one and a
                // signed 5-bit shift.
                int order = type - 31;
                for (int i = 0; i < order; i++) s[i] = Signed(bits);
                int prec = (int)Read(4) + 1, shift = Signed(5);
                var coef = new int[order];
                for (int i = 0; i < order; i++) coef[i] = Signed(prec);
                Residual(s, bs, order);
                Predict(s, bs, coef, shift);
            }
            else throw new InvalidDataException("未知子帧类型 " + type);
            if (wasted > 0) for (int i = 0; i < bs; i++) s[i] <<= wasted;
        }

        // s[order..] 里先放残差，这里就地加上预测值
        static void Predict(int[] s, int bs, int[] coef, int shift)
        {
            // Works left to right so each prediction uses samples already rebuilt; the warm-up
            // entries stay as they are.
            for (int i = coef.Length; i < bs; i++)
            {
                long sum = 0;
                for (int j = 0; j < coef.Length; j++) sum += (long)coef[j] * s[i - 1 - j];
                s[i] += (int)(sum >> shift);
            }
        }

        void Residual(int[] s, int bs, int order)
        {
            // Method 0 uses 4-bit Rice parameters with escape 15; any other value uses 5-bit
            // parameters with escape 31.
            int pbits = Read(2) == 0 ? 4 : 5, escape = (1 << pbits) - 1;
            int porder = (int)Read(4), parts = 1 << porder, i = order;
            for (int p = 0; p < parts; p++)
            {
                // The first of the 2^porder partitions is short by the warm-up samples: bs 4096,
                // porder 4 and order 2 give 16 partitions of 256, with 254 residuals in the first.
                int count = (bs >> porder) - (p == 0 ? order : 0);
                int k = (int)Read(pbits);
                if (k == escape)
                {
                    int raw = (int)Read(5);
                    for (int j = 0; j < count; j++) s[i++] = Signed(raw);
                    continue;
                }
                for (int j = 0; j < count; j++)
                {
                    uint q = 0;
                    while (Read(1) == 0) q++;
                    uint u = q << k | Read(k);
                    // Zigzag decoding turns 0, 1, 2, 3 into 0, −1, 1, −2; with k 2 and bits 001
                    // 10, u = 2<<2|2 = 10 and the residual is 5.
                    s[i++] = (int)(u >> 1) ^ -(int)(u & 1);
                }
            }
        }

        /// <summary>
        /// Sign-extends by moving the top read bit to bit 31 and shifting back, so 5 bits 11110
        /// give −2; n 0 gives 0.
        /// </summary>
        int Signed(int n) => n == 0 ? 0 : (int)(Read(n) << (32 - n)) >> (32 - n);

        /// <summary>
        /// Takes from each byte only the bits left in it: at _bit 5, a 6-bit read takes the low 3
        /// bits of that byte and the top 3 of the next. Reading past the array throws
        /// IndexOutOfRangeException.
        /// </summary>
        uint Read(int n)
        {
            uint v = 0;
            while (n > 0)
            {
                int left = 8 - (int)(_bit & 7), take = Math.Min(left, n);
                v = v << take | (uint)(_data[_bit >> 3] >> (left - take)) & (uint)((1 << take) - 1);
                n -= take;
                _bit += take;
            }
            return v;
        }
    }
}
