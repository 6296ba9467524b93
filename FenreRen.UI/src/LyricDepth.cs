/*
 * Patches the main mod's lyric renderer with Harmony so lyric text materials draw on top of scene
 * geometry. Mount finds the renderer type by name and adds postfixes to ApplyMaterial and MakeText
 * where each exists. Both postfixes pass the material to Fix, which turns off depth testing and
 * depth writes and moves it to render queue 4000. It also swaps in a TextMeshPro overlay shader
 * when one can be found.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FenreRen.UI
{
    /// <summary>
    /// 歌词置顶：主 mod 的歌词材质在极近贴墙时会被墙的几何挡掉一部分。
    /// 关掉深度测试、换成 Overlay 变体（覆盖式、画在整个场景之上）就逐像素可靠了。
    /// </summary>
    internal static class LyricDepth
    {
        /// <summary>
        /// Shader names and message keys that have already been logged, so each log line appears
        /// once per shader instead of on every call.
        /// </summary>
        private static readonly HashSet<string> _logged = new HashSet<string>();

        internal static void Mount(Harmony harmony)
        {
            var t = AccessTools.TypeByName("FenreRen.WorldLyricRenderer");
            if (t == null) { Plugin.Log.LogWarning("[UI] 找不到 WorldLyricRenderer，歌词置顶补丁跳过"); return; }
            var m1 = AccessTools.Method(t, "ApplyMaterial");
            if (m1 != null)
            {
                // If ApplyMaterial is missing, the MakeText postfix below is still attempted on
                // its own.
                harmony.Patch(m1, postfix: new HarmonyMethod(typeof(LyricDepth).GetMethod("ApplyPostfix", BindingFlags.NonPublic | BindingFlags.Static)));
                Plugin.Log.LogInfo("[UI] 歌词置顶补丁已挂上（ApplyMaterial）");
            }
            else Plugin.Log.LogWarning("[UI] 找不到 ApplyMaterial，只挂 MakeText");
            var m2 = AccessTools.Method(t, "MakeText");
            if (m2 != null)
                harmony.Patch(m2, postfix: new HarmonyMethod(typeof(LyricDepth).GetMethod("MakePostfix", BindingFlags.NonPublic | BindingFlags.Static)));
        }

        private static void Fix(Material m)
        {
            if (m == null) return;
            try
            {
                var sh = m.shader != null ? m.shader.name : "(null)";
                if (_logged.Add(sh)) Plugin.Log.LogInfo("[UI] 歌词材质 shader=" + sh + " HasZTest=" + m.HasProperty("_ZTest"));
                // Always makes the depth test pass, and ZWrite 0 stops the text from writing
                // depth; each is set only if the shader exposes that property.
                if (m.HasProperty("_ZTest")) m.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);
                if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
                m.renderQueue = 4000;
                // Overlay 变体：HUD 类文字渲染的标准做法——无视 Z 覆盖绘制
                var ov = Shader.Find("TextMeshPro/Distance Field Overlay");
                if (ov == null) ov = Shader.Find("TextMeshPro/Mobile/Distance Field Overlay");
                // Skipped when the material already uses the overlay shader, so repeated calls do
                // not reassign it.
                if (ov != null && m.shader != ov)
                {
                    m.shader = ov;
                    // sh still holds the shader name from before the swap, so this message is
                    // keyed and logged once per original shader.
                    if (_logged.Add("ov:" + sh)) Plugin.Log.LogInfo("[UI] 歌词材质已切到 Overlay shader（" + sh + " → " + ov.name + "）");
                }
                else if (ov == null && _logged.Add("noov:" + sh)) Plugin.Log.LogInfo("[UI] 歌词层用的是 TMP Mobile 变体（无 _ZTest/Overlay），极近贴墙时可能被挡住一点，其余正常");
            }
            catch { }
        }

        /// <summary>
        /// Harmony passes the patched method's first argument as __0.
        /// </summary>
        private static void ApplyPostfix(Material __0) { Fix(__0); }

        private static void MakePostfix(object __result)
        {
            var c = __result as Component;
            if (c == null) return;
            try
            {
                var r = c.GetComponent<Renderer>();
                // MakeText already gave this text its own material copy, so that copy is fixed in
                // place; reading r.material would make a second copy that nothing destroys.
                if (r != null) Fix(r.sharedMaterial);
            }
            catch { }
        }
    }
}
