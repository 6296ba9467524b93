// FenreRen.UI.Icons —— 播放控制图标：用 3x3 超采样生成抗锯齿的透明纹理。
using UnityEngine;

namespace FenreRen.UI {
    /// <summary>
    /// Makes white playback icons whose alpha channel carries the shape, and draws them tinted. Get
    /// builds each texture on first request through Build and keeps it in its own static field
    /// after that. Build samples Inside at 3x3 points inside every pixel of a 64x64 grid, so edge
    /// pixels get partial alpha. Draw centers the texture in a rect, sets GUI.color for the tint
    /// and then restores the earlier color.
    /// </summary>
    internal static class Icons {
        internal enum Kind { Play, Pause, Next, Prev, Stop }

        private const int Size = 64;
        private static Texture2D _play, _pause, _next, _prev, _stop;

        private static Texture2D Get(Kind k) {
            switch (k) {
                case Kind.Pause: return _pause != null ? _pause : (_pause = Build(Kind.Pause));
                case Kind.Next: return _next != null ? _next : (_next = Build(Kind.Next));
                case Kind.Prev: return _prev != null ? _prev : (_prev = Build(Kind.Prev));
                case Kind.Stop: return _stop != null ? _stop : (_stop = Build(Kind.Stop));
                // Play, and any value not matched above, uses the play cache.
                default: return _play != null ? _play : (_play = Build(Kind.Play));
            }
        }

        /// <summary>在 <paramref name="rect"/> 的中心画一个 <paramref name="size"/> 像素的图标，用 <paramref name="color"/> 着色。</summary>
        internal static void Draw(Rect rect, Kind kind, float size, Color color) {
            Texture2D t = Get(kind);
            if (t == null) return;
            Rect d = new Rect(rect.center.x - size * 0.5f, rect.center.y - size * 0.5f, size, size);
            Color prev = GUI.color;
            GUI.color = color;
            // ScaleToFit keeps the square aspect, and alpha blending lets the alpha-only shape
            // show through the tint.
            GUI.DrawTexture(d, t, ScaleMode.ScaleToFit, true);
            // Restoring the earlier color keeps later GUI calls from picking up the tint.
            GUI.color = prev;
        }

        private static Texture2D Build(Kind k) {
            // Clamp wrap mode stops bilinear filtering from blending in pixels from the opposite
            // edge.
            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "pm-icon-" + k, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[Size * Size];
            const float step = 1f / 192f;   // 每像素中心 = (i + 0.5) / 64；3x3 采样亚样例即相对坐标的 ±1/192
            for (int j = 0; j < Size; j++)
                for (int i = 0; i < Size; i++) {
                    int hit = 0;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++) {
                            // For pixel i = 0 the three samples fall at 0.5/192, 1.5/192 and
                            // 2.5/192; the middle one equals the pixel center (0 + 0.5)/64.
                            float u = (i * 3 + sx + 0.5f) * step;
                            float v = (j * 3 + sy + 0.5f) * step;
                            if (Inside(k, u, v)) hit++;
                        }
                    // Coverage becomes alpha, e.g. 5 of 9 hits gives 255*5/9 = 141.7, rounded to
                    // 142; a pixel fully inside gets 255 and one fully outside gets 0.
                    byte a = (byte)Mathf.RoundToInt(255f * hit / 9f);
                    px[j * Size + i] = new Color32(255, 255, 255, a);
                }
            tex.SetPixels32(px);
            // Passing true as the second argument drops the CPU copy after upload, so these pixels
            // cannot be read back from the texture later.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>图标形状：<paramref name="u"/>、<paramref name="v"/> 为 0..1 的纹理坐标；坐标以图标最大外框为边界。</summary>
        private static bool Inside(Kind k, float u, float v) {
            // Texture row 0 is the bottom row in Unity, so v grows upward; w measures down from
            // the top.
            float w = 1f - v;
            switch (k) {
                case Kind.Play:
                    // A triangle pointing right: at u = 0.30 the half-height is 0.5*0.68 = 0.34,
                    // so w runs from 0.16 to 0.84, narrowing to a point at u = 0.80.
                    return u >= 0.30f && u <= 0.80f && Mathf.Abs(w - 0.5f) <= (0.80f - u) * 0.68f;
                case Kind.Pause:
                    return w >= 0.18f && w <= 0.82f && ((u >= 0.28f && u <= 0.43f) || (u >= 0.57f && u <= 0.72f));
                case Kind.Next:
                    // Next is a right-pointing triangle over u 0.16–0.62 plus a bar at u
                    // 0.66–0.77.
                    if (u >= 0.16f && u <= 0.62f && Mathf.Abs(w - 0.5f) <= (0.62f - u) * 0.652f) return true;
                    return u >= 0.66f && u <= 0.77f && w >= 0.20f && w <= 0.80f;
                case Kind.Prev:
                    // Prev mirrors Next: a bar at u 0.23–0.34, then a left-pointing triangle over
                    // u 0.38–0.84.
                    if (u >= 0.23f && u <= 0.34f && w >= 0.20f && w <= 0.80f) return true;
                    return u >= 0.38f && u <= 0.84f && Mathf.Abs(w - 0.5f) <= (u - 0.38f) * 0.652f;
                case Kind.Stop:
                    return u >= 0.28f && u <= 0.72f && w >= 0.28f && w <= 0.72f;
            }
            // A Kind not listed in the switch produces a fully transparent texture.
            return false;
        }
    }
}
