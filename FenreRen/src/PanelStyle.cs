/*
 * Defines the panel's color themes as palettes built from 0xRRGGBB integers. A lookup falls back
 * to the first theme when the index is out of range.
 */
using UnityEngine;

namespace FenreRen
{
    // 调色板：表面、文字、强调、输入框、标签栏、描边。
    internal struct Palette
    {
        public string Name;
        // 表面：3 级（Bg=画布，Elem=卡片，ElemHover=提升）
        public Color Bg, Elem, ElemHover;
        // 文字：2 级（强 / 弱）
        public Color Text, Text2;
        // 强调（就绪态、活跃态、主操作）
        public Color Accent, AccentHover;
        // 输入框
        public Color Input;
        // 标签栏
        public Color Nav;
        // 描边
        public Color Border;

        /// <summary>
        /// Each argument is read as a 0xRRGGBB integer, so every color in the palette is fully
        /// opaque.
        /// </summary>
        public static Palette FromHex(string name, int bg, int elem, int elemHover, int text, int text2,
            int accent, int accentHover, int input, int nav, int border)
        {
            return new Palette
            {
                Name = name, Bg = Hex(bg), Elem = Hex(elem), ElemHover = Hex(elemHover),
                Text = Hex(text), Text2 = Hex(text2),
                Accent = Hex(accent), AccentHover = Hex(accentHover),
                Input = Hex(input), Nav = Hex(nav), Border = Hex(border)
            };
        }

        public static Color Hex(int rgb)
        {
            // For example, 0x112233 gives R = 17/255 ≈ 0.067, G = 34/255 ≈ 0.133 and B = 51/255 =
            // 0.2. Bits above the low 24 are masked off.
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
        }

        /// <summary>
        /// Color is a struct, so only the local copy changes and the caller's value stays the same.
        /// </summary>
        public static Color A(Color c, float a) { c.a = a; return c; }

        /// <summary>
        /// Clamping t keeps the result between a and b even for out-of-range factors.
        /// </summary>
        public static Color Lerp(Color a, Color b, float t) { return Color.Lerp(a, b, Mathf.Clamp01(t)); }
    }

    internal static class Palettes
    {
        // 四款主题：索引 0..3
        public static readonly Palette[] All = new Palette[]
        {
            // 0 丝绒玫瑰
            Palette.FromHex("丝绒玫瑰", 0x211821, 0x30212C, 0x493342, 0xFFF7FB, 0xC2AAB7,
                            0xE48AAB, 0xF4A9C4, 0x2A1D27, 0x1A1219, 0x604252),
            // 1 午夜石墨
            Palette.FromHex("午夜石墨", 0x111419, 0x1B2028, 0x323B49, 0xF5F7FA, 0xA3ACBA,
                            0x8FA8C7, 0xB4C8E5, 0x202731, 0x0C0F14, 0x4C5869),
            // 2 极光海
            Palette.FromHex("极光海", 0x0D1720, 0x142631, 0x203D4A, 0xEFFBFF, 0x91AAB5,
                            0x54D6C1, 0x7DE8D6, 0x10212B, 0x091118, 0x2B5160),
            // 3 曜石红
            Palette.FromHex("曜石红", 0x1E1E1E, 0x252525, 0x383838, 0xFFFFFF, 0x9B9B9B,
                            0xD60017, 0xF04455, 0x292727, 0x191919, 0x454545)
        };

        public static Palette Get(int index)
        {
            // An out-of-range index, such as a stored 7, returns theme 0 instead of throwing.
            if (index < 0 || index >= All.Length) return All[0];
            return All[index];
        }

        public static int Count { get { return All.Length; } }
    }
}
