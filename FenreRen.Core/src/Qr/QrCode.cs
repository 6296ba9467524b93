/*
 * Wraps a finished square module grid with the version and mask that produced it. Storage is row
 * first, and Dark swaps its column and row arguments to match.
 */
using System;

namespace FenreRen.Core.Qr
{
    /// <summary>
    /// 已编码好的二维码矩阵。调用侧通过 <see cref="Dark"/> 逐模块判断黑白，
    /// 这样渲染侧可以自由决定模块边长、颜色、背景，不依赖任何图形 API。
    /// </summary>
    public sealed class QrCode
    {
        public readonly int Version;
        public readonly int Size;
        public readonly int Mask;
        private readonly bool[,] _modules;

        internal QrCode(bool[,] m, int version, int mask)
        {
            _modules = m;
            Version = version;
            // Size comes from the first dimension only, so the grid is taken to be square.
            Size = m.GetLength(0);
            Mask = mask;
        }

        /// <summary>坐标单位是模块，左上角为 (0,0)</summary>
        public bool Dark(int x, int y) { return _modules[y, x]; }
    }
}
