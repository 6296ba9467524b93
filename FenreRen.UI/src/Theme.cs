// FenreRen.UI.Theme —— 面板主题：六套配色，对应 [UI] Theme 的 0..5，下标存在 Plugin.ThemeIdx。
using UnityEngine;

namespace FenreRen.UI {
    internal static class Theme {
        internal struct Palette { public string Name; public Color Bg, Nav, Elem, Accent; }

        private static readonly Palette[] All = {
            P("钛银灰", 0x16181C, 0x1D2026, 0x272B33, 0xB4BFCE),
            P("冰川蓝", 0x0E1620, 0x14212E, 0x1C2D3E, 0x5BB6F2),
            P("翡翠夜", 0x0C1713, 0x12211B, 0x1A2E25, 0x3DCB8C),
            P("霓虹紫", 0x140F1E, 0x1C152A, 0x271E39, 0xB57CFF),
            P("琥珀金", 0x18140C, 0x221C11, 0x2F2618, 0xF2B541),
            P("赤霞橙", 0x1A110E, 0x251813, 0x32211A, 0xFF7A47),
        };

        private static Palette P(string name, int bg, int nav, int elem, int accent) {
            return new Palette { Name = name, Bg = Hex(bg), Nav = Hex(nav), Elem = Hex(elem), Accent = Hex(accent) };
        }

        private static Color Hex(int rgb) { return new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255); }

        /// <summary>
        /// A config value outside 0..5 shows theme 0 until the pill is clicked.
        /// </summary>
        internal static int Index {
            get { int i = Plugin.ThemeIdx != null ? Plugin.ThemeIdx.Value : 1; return i >= 0 && i < All.Length ? i : 0; }
        }

        internal static Palette Current { get { return All[Index]; } }
        internal static string Name { get { return Current.Name; } }

        internal static Color Shade(Color c, int alpha255) { c.a = alpha255 / 255f; return c; }

        /// <summary>Skin.ApplyTheme sees the new index on the next frame and rebuilds its styles.</summary>
        internal static void Next() {
            Plugin.ThemeIdx.Value = (Index + 1) % All.Length;
            Plugin.Log.LogInfo("[UI] 主题 → " + Name);
        }
    }
}
