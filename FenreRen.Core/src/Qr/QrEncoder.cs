/*
 * Turns text into a QR module grid. The UTF-8 byte count picks the smallest fitting version, and
 * BuildCodewords makes padded data plus Reed-Solomon codewords interleaved across blocks. A Canvas
 * gets the function patterns before PlaceData fills the remaining cells. The Canvas Fn flags are
 * the shared state: they tell PlaceData which cells to skip and ApplyMask which cells to leave
 * alone, so patterns must be drawn first. ChooseMask scores all eight masks with format and
 * version bits in place, and Encode then applies the chosen mask to a fresh grid and writes those
 * bits into it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace FenreRen.Core.Qr
{
    /// <summary>
    /// 极简 QR 码编码器（Byte 模式 + 纠错级别 M + 版本 1~MaxVersion）。
    /// 只管把一段文本变成 0/1 矩阵，不依赖任何图形库。
    ///
    /// 设计取舍：
    /// - 只支持 Byte 模式（原文 UTF-8）。
    /// - 纠错级别固定 M（15%）。
    /// - 版本上限 MaxVersion。
    /// - 掩码用枚举所有 8 种选罚分最低的一个。
    /// </summary>
    public static class QrEncoder
    {
        public const int MaxVersion = 10;
        /// <summary>
        /// Indexed by version, entry 0 unused. Each total is data codewords plus blocks ×
        /// EcPerBlock; for version 8 that is 2×38 + 2×39 = 154 data plus 4×22 = 88 error codewords,
        /// giving 242, which BuildCodewords checks after interleaving.
        /// </summary>
        private static readonly int[] TotalCodewords = { 0, 26, 44, 70, 100, 134, 172, 196, 242, 292, 346 };
        // 纠错级别 M 每块纠错码字数
        private static readonly int[] EcPerBlock = { 0, 10, 16, 26, 18, 24, 16, 18, 22, 22, 26 };
        // 纠错级别 M 分块方案：{块数_G1, 块码字数_G1, 块数_G2, 块码字数_G2}
        private static readonly int[][] Blocks = {
            null,
            new[]{1,16,0,0}, new[]{1,28,0,0}, new[]{1,44,0,0}, new[]{2,32,0,0}, new[]{2,43,0,0},
            new[]{4,27,0,0}, new[]{4,31,0,0}, new[]{2,38,2,39}, new[]{3,36,2,37}, new[]{4,43,1,44},
        };
        // 版本 2~MaxVersion 的对齐图形中心坐标
        private static readonly int[][] AlignPos = {
            null,
            new int[]{},
            new[]{6,18}, new[]{6,22}, new[]{6,26}, new[]{6,30}, new[]{6,34},
            new[]{6,22,38}, new[]{6,24,42}, new[]{6,26,46}, new[]{6,28,50},
        };

        // GF(256)，域多项式 0x11D
        private static readonly byte[] Exp = new byte[512];
        private static readonly byte[] Log = new byte[256];

        /// <summary>
        /// Doubling x from 1 and reducing whenever it reaches 256 makes Exp[i] equal 2 to the power
        /// i, with Log as its inverse for nonzero bytes. The second loop repeats the 255-entry
        /// cycle, so Mul can add two logarithms (at most 254 + 254) without taking the remainder
        /// modulo 255.
        /// </summary>
        static QrEncoder()
        {
            int x = 1;
            for (int i = 0; i < 255; i++)
            {
                Exp[i] = (byte)x;
                Log[x] = (byte)i;
                x <<= 1;
                if (x >= 256) { x ^= 0x11D; }
            }
            for (int i = 255; i < 512; i++) { Exp[i] = Exp[i - 255]; }
        }

        private static byte Mul(byte a, byte b)
        {
            // Zero has no logarithm, so it is handled before the table lookup.
            if (a == 0 || b == 0) { return 0; }
            return Exp[Log[a] + Log[b]];
        }

        public static int DataCodewords(int version)
        {
            // Sums both block groups; version 10 gives 4×43 + 1×44 = 216. Valid versions are 1 to
            // MaxVersion, since Blocks[0] is null.
            int[] b = Blocks[version];
            return b[0] * b[1] + b[2] * b[3];
        }

        /// <summary>把字符串编码成 QR 矩阵</summary>
        /// <param name="maskOverride">
        /// 强制指定掩码（0~7）。-1 = 枚举全部掩码选罚分最低的那个（正常路径
        /// 用这个）。
        /// </param>
        public static QrCode Encode(string text, int maskOverride = -1)
        {
            // A null text encodes like an empty one, which fits version 1.
            byte[] payload = Encoding.UTF8.GetBytes(text ?? "");
            int version = PickVersion(payload.Length);
            // Each version adds 4 modules per side: version 1 is 21×21 and version 10 is 57×57.
            int size = 17 + 4 * version;
            byte[] codewords = BuildCodewords(payload, version);
            var canvas = new Canvas(size);
            DrawFunctionPatterns(canvas, version);
            PlaceData(canvas, codewords);
            // An override above 7 wraps with & 7, so 9 selects mask 1; any negative value picks
            // the lowest-penalty mask.
            int mask = maskOverride >= 0 ? maskOverride & 7 : ChooseMask(canvas);
            bool[,] final = ApplyMask(canvas, mask); // 函数图形位置掩码 XOR 后仍是原值
            // The format and version cells were only reserved and stay false through masking, so
            // their bits are written after the mask.
            DrawFormatBits(final, size, mask);
            if (version >= 7) { DrawVersionBits(final, size, version); }
            return new QrCode(final, version, mask);
        }

        private static int PickVersion(int byteLen)
        {
            for (int v = 1; v <= MaxVersion; v++)
            {
                int countBits = v >= MaxVersion ? 16 : 8;
                // The header is 4 mode bits plus a length field of 8 bits, or 16 at MaxVersion.
                // For example, 17 bytes need 4 + 8 + 136 = 148 bits: too many for version 1's 16×8
                // = 128, but within version 2's 224. A payload that fits no version throws.
                if (4 + countBits + byteLen * 8 <= DataCodewords(v) * 8) { return v; }
            }
            throw new ArgumentException("内容太长：" + byteLen + " 字节，QR 版本 10（纠错 M）最多 216 字节");
        }

        private static byte[] BuildCodewords(byte[] payload, int version)
        {
            // Capacity in bits, always a multiple of 8.
            int capacity = DataCodewords(version) * 8;
            // 1) 位流
            var bits = new BitStream();
            bits.Put(4, 4); // Byte 模式
            bits.Put(payload.Length, version >= MaxVersion ? 16 : 8);
            for (int i = 0; i < payload.Length; i++) { bits.Put(payload[i], 8); }
            // The terminator is up to four zero bits, shortened when fewer bits remain before
            // capacity.
            bits.Put(0, Math.Min(4, capacity - bits.Length)); // 终止符
            // Zero bits then round up to a whole byte; because capacity is a multiple of 8, this
            // never passes it.
            while (bits.Length % 8 != 0) { bits.Put(0, 1); }
            byte pad = 0xEC;
            // Any remaining whole bytes alternate 0xEC and 0x11, starting with 0xEC, until
            // capacity is reached.
            while (bits.Length < capacity) { bits.Put(pad, 8); pad = pad == 0xEC ? (byte)0x11 : (byte)0xEC; }
            byte[] data = bits.ToBytes();
            // 2) 分块 + Reed-Solomon
            int ec = EcPerBlock[version];
            // One generator serves every block, because all blocks of a version have the same
            // error-codeword count.
            byte[] gen = GenPoly(ec);
            int[] b = Blocks[version];
            var chunks = new List<byte[]>();
            var ecs = new List<byte[]>();
            int p = 0;
            // Group 1 blocks take the first data bytes in order, then group 2 blocks, which are
            // one codeword longer where present; p ends at DataCodewords(version).
            for (int g = 0; g < 2; g++)
            {
                int count = b[g * 2];
                int len = b[g * 2 + 1];
                for (int i = 0; i < count; i++)
                {
                    var chunk = new byte[len];
                    Array.Copy(data, p, chunk, 0, len);
                    p += len;
                    chunks.Add(chunk);
                    ecs.Add(RsRemainder(chunk, gen));
                }
            }
            // 3) 交错排布
            var result = new byte[TotalCodewords[version]];
            int k = 0;
            int maxLen = 0;
            for (int i = 0; i < chunks.Count; i++)
            {
                if (chunks[i].Length > maxLen) { maxLen = chunks[i].Length; }
            }
            // Round i takes byte i of each block in turn and skips blocks too short for it, so in
            // version 8 the last data round holds only the two 39-byte blocks.
            for (int i = 0; i < maxLen; i++)
            {
                for (int j = 0; j < chunks.Count; j++)
                {
                    if (i < chunks[j].Length) { result[k++] = chunks[j][i]; }
                }
            }
            // Error codewords follow, interleaved the same way; every block has exactly ec of
            // them.
            for (int i = 0; i < ec; i++)
            {
                for (int j = 0; j < ecs.Count; j++)
                {
                    result[k++] = ecs[j][i];
                }
            }
            // k must land exactly on TotalCodewords; otherwise the tables disagree for this
            // version.
            if (k != result.Length)
            {
                throw new InvalidOperationException("码字交错长度不对：" + k + " != " + result.Length);
            }
            return result;
        }

        /// <summary>RS 生成多项式 ∏(x - αⁱ)，i = 0..degree-1，按高次到低次存，最高位 1</summary>
        private static byte[] GenPoly(int degree)
        {
            var poly = new byte[degree + 1];
            poly[0] = 1;
            int cur = 1; // 当前已乘入的因子个数
            for (int i = 0; i < degree; i++)
            {
                byte root = Exp[i];
                // Each pass multiplies by (x + αⁱ), since subtraction is XOR in this field.
                // Walking j downward keeps poly[j − 1] at its old value while poly[j] is updated.
                // Degree 10 gives 11 coefficients with poly[0] = 1.
                for (int j = cur; j > 0; j--)
                {
                    poly[j] = (byte)(poly[j] ^ Mul(poly[j - 1], root));
                }
                cur++;
            }
            return poly;
        }

        /// <summary>数据码字对生成多项式取模，余数即为纠错码字</summary>
        private static byte[] RsRemainder(byte[] data, byte[] gen)
        {
            int degree = gen.Length - 1;
            var rem = new byte[degree];
            // Shift-register division: the data byte XOR the top remainder byte is the factor for
            // the leading term. The remainder shifts up one place, and gen times that factor is
            // added. gen[0] = 1 is skipped because its term cancels the leading byte, so the
            // result has EcPerBlock[version] bytes.
            for (int i = 0; i < data.Length; i++)
            {
                byte lead = (byte)(data[i] ^ rem[0]);
                Array.Copy(rem, 1, rem, 0, degree - 1);
                rem[degree - 1] = 0;
                for (int j = 0; j < degree; j++)
                {
                    rem[j] = (byte)(rem[j] ^ Mul(gen[j + 1], lead));
                }
            }
            return rem;
        }

        private static void DrawFunctionPatterns(Canvas c, int version)
        {
            int size = c.Size;
            // Timing lines on row 6 and column 6 alternate, dark at even indices; the finder
            // patterns drawn next overwrite their ends.
            for (int i = 0; i < size; i++)
            {
                c.Set(6, i, i % 2 == 0);
                c.Set(i, 6, i % 2 == 0);
            }
            Finder(c, 0, 0);
            Finder(c, size - 7, 0);
            Finder(c, 0, size - 7);
            // Centres are every pairing of the listed coordinates except the three corners that
            // would overlap finders. Version 1 has none, version 2 has one at (18, 18), and
            // version 7 has six.
            int[] ap = AlignPos[version];
            for (int ai = 0; ai < ap.Length; ai++)
            {
                for (int aj = 0; aj < ap.Length; aj++)
                {
                    if (ai == 0 && aj == 0) { continue; }
                    if (ai == 0 && aj == ap.Length - 1) { continue; }
                    if (ai == ap.Length - 1 && aj == 0) { continue; }
                    Alignment(c, ap[ai], ap[aj]);
                }
            }
            // Set rather than Reserve, so this cell is dark in M and is also kept out of data and
            // masking.
            c.Set(8, size - 8, true); // 常暗模块
            // 格式信息预留区（覆盖左上、右上、左下三块）
            for (int i = 0; i <= 8; i++)
            {
                // Reserve marks cells without changing M, so they stay light until DrawFormatBits
                // writes the format bits. Timing cells revisited at i = 6 keep their value.
                c.Reserve(8, i);
                c.Reserve(i, 8);
            }
            for (int i = 0; i < 8; i++)
            {
                // Second format copy: 8 cells up column 8 from the bottom, including the dark
                // module at row size − 8, which keeps its value, and 8 cells along row 8 from the
                // right edge.
                c.Reserve(8, size - 1 - i);
                c.Reserve(size - 1 - i, 8);
            }
            if (version >= 7)
            {
                // A 3-wide, 6-tall block left of the top-right finder and its transpose above the
                // bottom-left finder, both at offsets size − 11 to size − 9.
                for (int i = 0; i < 18; i++)
                {
                    int a = size - 11 + (i % 3);
                    int b = i / 3;
                    c.Reserve(a, b);
                    c.Reserve(b, a);
                }
            }
        }

        /// <summary>7×7 定位图形 + 1 格分隔。预留区覆盖到图形外 1 格</summary>
        private static void Finder(Canvas c, int cx, int cy)
        {
            // Offsets −1 to 7 include the one-module light separator, so it is marked as function
            // too. Off-grid cells, such as column size for the top-right finder, are skipped. Dark
            // cells are the ring at offsets 0 and 6 plus the 3×3 centre.
            for (int dy = -1; dy <= 7; dy++)
            {
                for (int dx = -1; dx <= 7; dx++)
                {
                    int x = cx + dx;
                    int y = cy + dy;
                    if (!c.Inside(x, y)) { continue; }
                    bool border = dx >= 0 && dx <= 6 && (dy == 0 || dy == 6);
                    bool border2 = dy >= 0 && dy <= 6 && (dx == 0 || dx == 6);
                    bool center = dx >= 2 && dx <= 4 && dy >= 2 && dy <= 4;
                    bool dark = border || border2 || center;
                    c.Set(x, y, dark);
                }
            }
        }

        /// <summary>5×5 校正图形</summary>
        private static void Alignment(Canvas c, int cx, int cy)
        {
            for (int dy = -2; dy <= 2; dy++)
            {
                for (int dx = -2; dx <= 2; dx++)
                {
                    // Chebyshev distance from the centre: the centre (0) and the outer ring (2)
                    // are dark, and the ring at distance 1 is light.
                    int d = Math.Max(Math.Abs(dx), Math.Abs(dy));
                    c.Set(cx + dx, cy + dy, d != 1);
                }
            }
        }

        /// <summary>数据区按两列一组自右下往左上之字形穿列填充</summary>
        private static void PlaceData(Canvas c, byte[] codewords)
        {
            int size = c.Size;
            int totalBits = codewords.Length * 8;
            int bitPos = 0;
            for (int right = size - 1; right >= 1; right -= 2)
            {
                // When a pair would start at column 6, it shifts to 5 so the timing column is
                // never used. Every later pair stays shifted by one.
                if (right == 6) { right = 5; } // 跳过第 6 列定位线
                for (int vert = 0; vert < size; vert++)
                {
                    // Direction alternates per pair: in a 21-module code, right = 20 runs upward,
                    // right = 18 downward, and so on.
                    bool upward = ((right + 1) & 2) == 0;
                    for (int j = 0; j < 2; j++)
                    {
                        int col = right - j;
                        int row = upward ? size - 1 - vert : vert;
                        // Function cells consume no bit. Cells past the last codeword bit stay
                        // light but still advance bitPos.
                        if (c.Fn[row, col]) { continue; }
                        bool dark = false;
                        if (bitPos < totalBits)
                        {
                            // Bits are taken most significant first within each codeword.
                            dark = ((codewords[bitPos >> 3] >> (7 - (bitPos & 7))) & 1) != 0;
                        }
                        c.M[row, col] = dark;
                        bitPos++;
                    }
                }
            }
        }

        private static bool MaskBit(int mask, int x, int y)
        {
            // x is the column and y the row; true means the data cell gets flipped.
            switch (mask)
            {
                case 0: return (y + x) % 2 == 0;
                case 1: return y % 2 == 0;
                case 2: return x % 3 == 0;
                case 3: return (y + x) % 3 == 0;
                case 4: return (y / 2 + x / 3) % 2 == 0;
                case 5: return (y * x) % 2 + (y * x) % 3 == 0;
                case 6: return ((y * x) % 2 + (y * x) % 3) % 2 == 0;
                default: return ((y + x) % 2 + (y * x) % 3) % 2 == 0;
            }
        }

        private static bool[,] ApplyMask(Canvas c, int mask)
        {
            int size = c.Size;
            var m = new bool[size, size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool v = c.M[y, x];
                    // Only data cells flip, so function patterns and the still-light format and
                    // version areas are copied unchanged.
                    if (!c.Fn[y, x] && MaskBit(mask, x, y)) { v = !v; }
                    m[y, x] = v;
                }
            }
            return m;
        }

        private static int ChooseMask(Canvas c)
        {
            int best = 0;
            int bestPenalty = int.MaxValue;
            for (int mask = 0; mask < 8; mask++)
            {
                // Each candidate gets its own format bits, and version bits from size 45 (version
                // 7) up, so the score covers the whole symbol. On a tie the lower mask wins, since
                // only a strictly smaller penalty replaces best.
                bool[,] m = ApplyMask(c, mask);
                DrawFormatBits(m, c.Size, mask);
                if (IsVersion7Plus(c.Size)) { DrawVersionBits(m, c.Size, (c.Size - 17) / 4); }
                int pen = Penalty(m);
                if (pen < bestPenalty) { bestPenalty = pen; best = mask; }
            }
            return best;
        }

        private static bool IsVersion7Plus(int size) { return size >= 45; }

        private static int Penalty(bool[,] m)
        {
            int size = m.GetLength(0);
            int score = 0;
            // Runs of five or more equal modules, horizontal then vertical, score 3 plus 1 per
            // module beyond five; a run of 7 scores 5.
            for (int y = 0; y < size; y++)
            {
                int run = 1;
                for (int x = 1; x < size; x++)
                {
                    if (m[y, x] == m[y, x - 1]) { run++; }
                    else { if (run >= 5) { score += 3 + (run - 5); } run = 1; }
                }
                if (run >= 5) { score += 3 + (run - 5); }
            }
            for (int x = 0; x < size; x++)
            {
                int run = 1;
                for (int y = 1; y < size; y++)
                {
                    if (m[y, x] == m[y - 1, x]) { run++; }
                    else { if (run >= 5) { score += 3 + (run - 5); } run = 1; }
                }
                if (run >= 5) { score += 3 + (run - 5); }
            }
            // Every single-colour 2×2 square scores 3, and overlapping squares each count, so a
            // 3×3 single-colour area scores 12.
            for (int y = 0; y < size - 1; y++)
            {
                for (int x = 0; x < size - 1; x++)
                {
                    bool d = m[y, x];
                    if (d == m[y, x + 1] && d == m[y + 1, x] && d == m[y + 1, x + 1]) { score += 3; }
                }
            }
            // The 1:1:3:1:1 dark-light pattern with four light modules after it (pat1) or before
            // it (pat2) scores 40 per match, in rows and then columns.
            var pat1 = new[] { true, false, true, true, true, false, true, false, false, false, false };
            var pat2 = new[] { false, false, false, false, true, false, true, true, true, false, true };
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x + 11 <= size; x++)
                {
                    bool m1 = true, m2 = true;
                    for (int k = 0; k < 11; k++)
                    {
                        bool v = m[y, x + k];
                        if (v != pat1[k]) { m1 = false; }
                        if (v != pat2[k]) { m2 = false; }
                        if (!m1 && !m2) { break; }
                    }
                    if (m1) { score += 40; }
                    if (m2) { score += 40; }
                }
            }
            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y + 11 <= size; y++)
                {
                    bool m1 = true, m2 = true;
                    for (int k = 0; k < 11; k++)
                    {
                        bool v = m[y + k, x];
                        if (v != pat1[k]) { m1 = false; }
                        if (v != pat2[k]) { m2 = false; }
                        if (!m1 && !m2) { break; }
                    }
                    if (m1) { score += 40; }
                    if (m2) { score += 40; }
                }
            }
            int dark = 0;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    if (m[y, x]) { dark++; }
                }
            }
            int total = size * size;
            // k2 is the dark share's distance from 50% in 5% steps, rounded up, minus one. For 441
            // cells with 250 dark, dev = |5000 − 4410| = 590 and k2 = 1030 / 441 − 1 = 1, adding
            // 10. With 200 dark, dev = 410 and k2 = 0.
            int dev = Math.Abs(dark * 20 - total * 10);
            int k2 = (dev + total - 1) / total - 1;
            if (k2 > 0) { score += k2 * 10; }
            return score;
        }

        private static int FormatBits(int mask)
        {
            // The two level bits and three mask bits form 5 bits. The loop divides them, shifted
            // up 10 places, by the 11-bit constant to get a 10-bit remainder, and the 15-bit
            // result is XORed with a fixed pattern.
            int data = (0b00 << 3) | mask; // 纠错级别 M 的格式位是 00
            int rem = data;
            for (int i = 0; i < 10; i++) { rem = (rem << 1) ^ ((rem >> 9) * 0b10100110111); }
            return ((data << 10) | rem) ^ 0b101010000010010;
        }

        private static void DrawFormatBits(bool[,] m, int size, int mask)
        {
            int bits = FormatBits(mask);
            // First copy: bits 0–5 down column 8, skipping timing row 6. Bit 6 goes at row 7, bit
            // 7 at (8, 8), then bits 8–14 along row 8 leftward from column 7, skipping column 6.
            for (int i = 0; i <= 5; i++) { m[i, 8] = Bit(bits, i); }
            m[7, 8] = Bit(bits, 6);
            m[8, 8] = Bit(bits, 7);
            m[8, 7] = Bit(bits, 8);
            for (int i = 9; i < 15; i++) { m[8, 14 - i] = Bit(bits, i); }
            // Second copy: bits 0–7 along row 8 from the right edge inward, and bits 8–14 in
            // column 8 from row size − 7 to the last row.
            for (int i = 0; i < 8; i++) { m[8, size - 1 - i] = Bit(bits, i); }
            for (int i = 8; i < 15; i++) { m[size - 15 + i, 8] = Bit(bits, i); }
            m[size - 8, 8] = true;
        }

        private static void DrawVersionBits(bool[,] m, int size, int version)
        {
            int rem = version;
            // The 6-bit version gets a 12-bit remainder by the same shift-and-XOR division, here
            // with a 13-bit constant, giving 18 bits with no final XOR.
            for (int i = 0; i < 12; i++) { rem = (rem << 1) ^ ((rem >> 11) * 0b1111100100101); }
            int bits = (version << 12) | rem;
            for (int i = 0; i < 18; i++)
            {
                bool b = Bit(bits, i);
                // Bit i fills the same two reserved blocks, once in each orientation.
                int a = size - 11 + (i % 3);
                int c = i / 3;
                m[c, a] = b;
                m[a, c] = b;
            }
        }

        private static bool Bit(int value, int index) { return ((value >> index) & 1) != 0; }

        /// <summary>工作画布：M = 模块取值，Fn = 是否为函数图形/格式预留区（不参与数据/掩码）</summary>
        private sealed class Canvas
        {
            public readonly int Size;
            public readonly bool[,] M;
            public readonly bool[,] Fn;

            public Canvas(int size) { Size = size; M = new bool[size, size]; Fn = new bool[size, size]; }

            public bool Inside(int x, int y) { return x >= 0 && y >= 0 && x < Size && y < Size; }

            /// <summary>
            /// Writes the value and marks the cell as function; calls that fall off the grid are
            /// ignored.
            /// </summary>
            public void Set(int x, int y, bool dark)
            {
                if (!Inside(x, y)) { return; }
                M[y, x] = dark;
                Fn[y, x] = true;
            }

            /// <summary>
            /// Marks the cell only, leaving M unchanged, so reserved cells read false until the
            /// format and version bits are drawn.
            /// </summary>
            public void Reserve(int x, int y)
            {
                if (Inside(x, y)) { Fn[y, x] = true; }
            }
        }

        private sealed class BitStream
        {
            private readonly List<bool> _bits = new List<bool>();
            public int Length { get { return _bits.Count; } }

            public void Put(int value, int count)
            {
                // Appends the low count bits of value, most significant first; Put(4, 4) appends
                // 0100.
                for (int i = count - 1; i >= 0; i--) { _bits.Add(((value >> i) & 1) != 0); }
            }

            public byte[] ToBytes()
            {
                // Packs eight bits per byte, with the first bit in the top position; a trailing
                // partial byte is zero-filled.
                var arr = new byte[(_bits.Count + 7) / 8];
                for (int i = 0; i < _bits.Count; i++)
                {
                    if (_bits[i]) { arr[i >> 3] |= (byte)(0x80 >> (i & 7)); }
                }
                return arr;
            }
        }
    }
}
