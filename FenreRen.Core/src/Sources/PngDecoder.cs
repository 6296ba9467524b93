/*
 * Decodes a non-interlaced PNG byte array into a 4-byte-per-pixel BGRA buffer, returning null
 * rather than throwing for any header, size or stream shape it rejects. Decode walks the chunks,
 * gathering IHDR fields, all IDAT data, the palette and transparency table. It then inflates the
 * IDAT data, reverses each row's filter into a packed sample buffer, and finally expands every
 * pixel to BGRA. The helpers do bit-level sample extraction, the Paeth predictor, big-endian
 * reads, buffer growth and bounded stream reading.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace FenreRen.Core.Sources
{
    /// <summary>自行拆 PNG（非隔行的灰度/灰度+透明/RGB/RGBA/索引色），输出 BGRA 像素。</summary>
    public static class PngDecoder
    {
        /// <summary>
        /// Pixels are row-major, Width * Height * 4 bytes, in B, G, R, A order.
        /// </summary>
        public sealed class Image { public int Width, Height; public byte[] Pixels; }   // 每像素 4 字节 BGRA

        public static Image Decode(byte[] png)
        {
            if (png == null || png.Length < 8) return null;
            // Only the first four signature bytes are checked; the chunk walk starts after all
            // eight.
            if (png[0] != 137 || png[1] != 80 || png[2] != 78 || png[3] != 71) return null;
            int pos = 8, w = 0, h = 0, depth = 0, type = 0;
            byte[] idat = null, palette = null, alpha = null;
            // The walk ends at IEND or when fewer than 8 bytes remain for a chunk header.
            while (pos + 8 <= png.Length)
            {
                int len = ReadInt32(png, pos);
                string tag = new string(new char[] { (char)png[pos + 4], (char)png[pos + 5], (char)png[pos + 6], (char)png[pos + 7] });
                int body = pos + 8;
                if (tag == "IEND") break;
                // Lengths with the top bit set read back negative, so both oversized and negative
                // lengths reject the file here.
                if (len < 0 || len > png.Length - body) return null;
                if (tag == "IHDR")
                {
                    // IHDR must be at least 13 bytes; byte 12 is the interlace method.
                    if (len < 13 || png[body + 12] != 0) return null;   // interlaced (Adam7) is not supported
                    w = ReadInt32(png, body); h = ReadInt32(png, body + 4); depth = png[body + 8]; type = png[body + 9];
                }
                else if (tag == "IDAT") idat = Append(idat, png, body, len);
                else if (tag == "PLTE") { palette = new byte[len]; Array.Copy(png, body, palette, 0, len); }
                else if (tag == "tRNS") { alpha = new byte[len]; Array.Copy(png, body, alpha, 0, len); }
                // Skips the chunk body plus its 4-byte CRC, which is not checked.
                pos = body + len + 4;
            }
            if (w <= 0 || h <= 0 || idat == null) return null;
            int channels;
            switch (type) { case 0: channels = 1; break; case 2: channels = 3; break; case 3: channels = 1; break; case 4: channels = 2; break; case 6: channels = 4; break; default: return null; }
            if (depth != 8 && depth != 1 && depth != 2 && depth != 4 && depth != 16) return null;
            // For depths below 8 the filter unit is one byte; otherwise it is one whole pixel,
            // e.g. RGBA at 16 bits gives 4 * 16 / 8 = 8 bytes.
            int bpp = depth < 8 ? 1 : channels * depth / 8;
            // Sub-byte rows round up to whole bytes: 10 pixels of 1-bit grayscale give (10 + 7) /
            // 8 = 2 bytes.
            long stride64 = depth >= 8 ? (long)w * bpp : ((long)w * channels * depth + 7) / 8;
            // Each stored row has one extra leading filter-type byte, hence stride + 1; both
            // buffer sizes must fit in an int.
            if ((stride64 + 1) * h > int.MaxValue || (long)w * h * 4 > int.MaxValue) return null;
            int stride = (int)stride64;
            // IDAT 是 zlib 流（前 2 字节+末 4 字节）；.NET 的 DeflateStream 要求无封装。自己剥头。
            int skip = 0;
            // Strips the 2-byte zlib header only when it looks valid: compression method 8 in the
            // low nibble and the 16-bit header divisible by 31.
            if (idat.Length >= 2 && ((idat[0] & 0x0F) == 8) && (((idat[0] << 8) + idat[1]) % 31 == 0)) skip = 2;
            byte[] raw;
            using (var src = new MemoryStream(idat, skip, idat.Length - skip))
            using (var z = new DeflateStream(src, CompressionMode.Decompress))
                raw = ReadAll(z, (stride + 1) * h);
            if (raw == null || raw.Length < (stride + 1) * h) return null;

            var data = new byte[stride * h];
            int o = 0;
            for (int y = 0; y < h; y++)
            {
                // Filter types 1 to 4 are reversed below; type 0 and any other value leave the
                // bytes as stored.
                int f = raw[o++];
                int rowStart = y * stride;
                for (int x = 0; x < stride; x++)
                {
                    // a is the byte bpp positions to the left, b the byte directly above, c the
                    // byte above-left; each is 0 outside the image.
                    int a = x < bpp ? 0 : data[rowStart + x - bpp];
                    int b = y > 0 ? data[rowStart - stride + x] : 0;
                    int c = (x < bpp || y <= 0) ? 0 : data[rowStart - stride + x - bpp];
                    int v = raw[o++];
                    switch (f)
                    {
                        case 1: v = (v + a) & 0xFF; break;
                        case 2: v = (v + b) & 0xFF; break;
                        case 3: v = (v + ((a + b) >> 1)) & 0xFF; break;
                        case 4: v = (v + Paeth(a, b, c)) & 0xFF; break;
                    }
                    data[rowStart + x] = (byte)v;
                }
            }
            // 归一化成 BGRA
            var px = new byte[w * h * 4];
            int p = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    byte r, g, b, aa = 255;
                    if (depth < 8)
                    {
                        // The mask keeps the value within depth bits before it is used as a
                        // palette index or gray level.
                        int s = Sample(data, y * stride, x * channels, depth) & ((1 << depth) - 1);
                        if (type == 3)
                        {
                            if (palette != null && s * 3 + 2 < palette.Length) { r = palette[s * 3]; g = palette[s * 3 + 1]; b = palette[s * 3 + 2]; }
                            else { r = 0; g = 0; b = 0; }
                            if (alpha != null && s < alpha.Length) aa = alpha[s];
                        }
                        else
                        {
                            int maxV = (1 << depth) - 1;
                            // Gray levels are stretched to 0..255, e.g. depth 4 maps 15 to 255 and
                            // 5 to 85.
                            r = maxV > 0 ? (byte)(s * 255 / maxV) : (byte)0;
                            g = r; b = r;
                        }
                    }
                    else
                    {
                        // At depth 16 only the first, most significant, byte of each sample is
                        // taken.
                        int src = i * channels * (depth / 8);
                        if (type == 3)
                        {
                            int idx = data[i * channels];
                            if (palette != null && idx * 3 + 2 < palette.Length) { r = palette[idx * 3]; g = palette[idx * 3 + 1]; b = palette[idx * 3 + 2]; }
                            else { r = 0; g = 0; b = 0; }
                            if (alpha != null && idx < alpha.Length) aa = alpha[idx];
                        }
                        else if (channels >= 3)
                        {
                            r = data[src]; g = data[src + depth / 8]; b = data[src + 2 * (depth / 8)];
                            if (channels == 4) aa = data[src + 3 * (depth / 8)];
                        }
                        else
                        {
                            int k = y * stride + x * channels * (depth / 8);
                            r = data[k]; g = r; b = r;
                            if (channels == 2) aa = data[k + depth / 8];
                        }
                    }
                    // Written in B, G, R, A order.
                    px[p++] = b; px[p++] = g; px[p++] = r; px[p++] = aa;
                }
            }
            return new Image { Width = w, Height = h, Pixels = px };
        }

        private static int Sample(byte[] data, int rowStart, int col, int bitDepth)
        {
            // For depth 2 at column 3, bit is rowStart * 8 + 6, so shift is 8 - 2 - 6 = 0 and the
            // lowest two bits of that byte are returned.
            int bit = rowStart * 8 + col * bitDepth;
            int byteIndex = bit >> 3;
            int shift = 8 - bitDepth - (bit & 7);
            return (data[byteIndex] >> shift) & ((1 << bitDepth) - 1);
        }
        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            // Ties are resolved in the order a, then b, then c.
            if (pa <= pb && pa <= pc) return a; if (pb <= pc) return b; return c;
        }
        /// <summary>
        /// Reads a big-endian 32-bit value, as used for PNG lengths and dimensions.
        /// </summary>
        private static int ReadInt32(byte[] buf, int off) { return (buf[off] << 24) | (buf[off + 1] << 16) | (buf[off + 2] << 8) | buf[off + 3]; }
        private static byte[] Append(byte[] dst, byte[] src, int off, int len)
        {
            if (dst == null) dst = new byte[0];
            // Each IDAT chunk is appended in file order, forming one continuous compressed stream.
            var r = new byte[dst.Length + len]; Array.Copy(dst, 0, r, 0, dst.Length); Array.Copy(src, off, r, dst.Length, len); return r;
        }
        private static byte[] ReadAll(Stream s, int expected)
        {
            using (var ms = new MemoryStream())
            {
                var buf = new byte[8192]; int n;
                // Reading stops early once more than twice the expected size has been collected,
                // capping the decompressed output.
                while ((n = s.Read(buf, 0, buf.Length)) > 0) { ms.Write(buf, 0, n); if (ms.Length > 2L * expected) break; }
                return ms.ToArray();
            }
        }
    }
}
