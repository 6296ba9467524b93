/*
 * Maps the two platforms to display names, brand colours and stable integer codes; the codes are
 * what the favourites file stores.
 */
using FenreRen.Core.Netease;

namespace FenreRen.Core.Sources
{
    public static class Platforms
    {
        /// <summary>
        /// Array positions are the stored codes, so reordering this array changes what saved
        /// favourites load as.
        /// </summary>
        public static readonly Platform[] All = { Platform.Netease, Platform.QQ };

        public static string DisplayName(Platform p)
        {
            return p == Platform.QQ ? "QQ音乐" : "网易云";
        }

        public static int BrandRgb(Platform p)
        {
            return p == Platform.QQ ? 0x31C27C : 0xE94747; // QQ绿 / 网易云红
        }

        public static string BrandHex(Platform p)
        {
            // X6 pads to six hex digits, so a colour with a zero red part still gives a full
            // #RRGGBB.
            return "#" + BrandRgb(p).ToString("X6");
        }

        public static void BrandColor(Platform p, out float r, out float g, out float b)
        {
            int c = BrandRgb(p);
            // For 0x31C27C, red is 0x31 (49), which becomes 49 / 255.
            r = ((c >> 16) & 0xFF) / 255f;
            g = ((c >> 8) & 0xFF) / 255f;
            b = (c & 0xFF) / 255f;
        }

        public static Platform FromInt(int i)
        {
            // Unknown or out-of-range codes load as Netease.
            return (i < 0 || i >= All.Length) ? Platform.Netease : All[i];
        }

        public static int ToInt(Platform p)
        {
            for (int i = 0; i < All.Length; i++) if (All[i] == p) return i;
            return 0;
        }
    }
}
