/*
 * Attaches Harmony patches to another plugin's music panel and reads that panel's state through
 * reflection. Awake binds two config entries. Mount then finds the panel type and its OnGUI and
 * ComputeLayout methods by name, adds a prefix to the first and a postfix to the second, and
 * passes the same Harmony instance to LyricDepth. Any failure is logged and the panel is left
 * unpatched. R finds the panel type and live instance lazily, caches member lookups by name in
 * static dictionaries, and mostly turns missing members or thrown exceptions into fallback values.
 * OnDestroy removes the patches registered under Guid.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FenreRen.UI
{
    /// <summary>
    /// 旁挂式界面插件 v1.4.7。
    /// 不改 FenreRen.dll 一个字节：Harmony 前缀截 MusicPanel.OnGUI，
    /// 后缀接在 ComputeLayout 之后。挂载失败时继续用经典面板。
    /// </summary>
    [BepInPlugin(Guid, "FenreRen UI", Version)]
    [BepInDependency("com.fenreren.probe", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is also the Harmony id passed to UnpatchAll, so changing it changes which patches
        /// OnDestroy removes. BepInEx names the config file after it, which the rollback log
        /// message in Mount assumes.
        /// </summary>
        public const string Guid = "peak.music.ui";
        public const string Version = "1.4.7";

        /// <summary>
        /// These statics are shared with other classes: R logs through Log, so Awake must have run
        /// before R.Ready or R.F emit a message.
        /// </summary>
        internal static ManualLogSource Log;
        internal static string Dir;
        /// <summary>
        /// NewUi is read only once, in Awake, so editing the entry at runtime does not change
        /// Draw.Enabled.
        /// </summary>
        internal static ConfigEntry<bool> NewUi;
        /// <summary>
        /// ThemeIdx is bound with default 1 and is not clamped here.
        /// </summary>
        internal static ConfigEntry<int> ThemeIdx;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            // Dir stays null if the assembly location cannot be resolved, so anything reading it
            // must handle null.
            try { Dir = Path.GetDirectoryName(Info.Location); } catch { Dir = null; }
            NewUi = Config.Bind("UI", "NewPanel", true,
                "true = 新版深色面板；false = 原来的经典面板。改完重进游戏生效，也可以随时删掉 FenreRen.UI.dll 整体回退。");
            ThemeIdx = Config.Bind("UI", "Theme", 1,
                "面板主题：0=钛银灰 1=冰川蓝 2=翡翠夜 3=霓虹紫 4=琥珀金 5=赤霞橙。也可以直接点面板右上角那个主题按钮循环切换。");
            // Draw.Enabled is set before Mount, so it holds the config value even if mounting
            // fails. Mount applies the patches whatever this flag says.
            Draw.Enabled = NewUi.Value;
            // Exceptions from Mount, such as a failing Patch call, are logged here, so the game
            // keeps running with the unpatched panel.
            try { Mount(); }
            catch (Exception e) { Log.LogError("[UI] 挂载失败，继续用经典界面：" + e); }
        }

        private void Mount()
        {
            // If the type is not found, _harmony stays null and OnDestroy skips unpatching.
            var panel = AccessTools.TypeByName("FenreRen.MusicPanel");
            if (panel == null)
            {
                Log.LogError("[UI] 找不到 FenreRen.MusicPanel —— 原插件没装或版本不匹配，新界面不启用");
                return;
            }
            // The Harmony id is the plugin Guid, so UnpatchAll(Guid) in OnDestroy removes only patches
            // made under this id.
            _harmony = new Harmony(Guid);
            // The Harmony instance already exists at this point, so if either method is missing,
            // OnDestroy still calls UnpatchAll, which finds nothing to remove.
            var onGui = AccessTools.Method(panel, "OnGUI");
            var layout = AccessTools.Method(panel, "ComputeLayout");
            if (onGui == null || layout == null)
            {
                Log.LogError("[UI] MusicPanel 缺少 OnGUI / ComputeLayout，新界面不启用");
                return;
            }
            // Prefix must be a non-public static method on Draw, while Postfix may be public or
            // non-public, as long as it is static.
            var pre = typeof(Draw).GetMethod("Prefix", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var post = typeof(Layout).GetMethod("Postfix", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // If the second Patch throws, this prefix stays applied. Because _harmony is already
            // assigned, UnpatchAll in OnDestroy still removes it.
            _harmony.Patch(onGui, prefix: new HarmonyMethod(pre));
            _harmony.Patch(layout, postfix: new HarmonyMethod(post));
            // LyricDepth gets the same Harmony instance, so any patches it makes through it are
            // removed by the same UnpatchAll(Guid).
            LyricDepth.Mount(_harmony);
            Log.LogInfo("[UI] 新界面已挂载 v" + Version + "（NewPanel=" + NewUi.Value + "）");
            Log.LogInfo("[UI] 想回退：把 BepInEx/config/peak.music.ui.cfg 里 NewPanel 改成 false，或删掉 FenreRen.UI.dll");
        }

        private void OnDestroy()
        {
            // Each cleanup step has its own try, so a failure in unpatching does not stop
            // Skin.Clear from running.
            try { if (_harmony != null) _harmony.UnpatchAll(Guid); } catch { }
            try { Skin.Clear(); } catch { }
        }
    }

    /// <summary>
    /// 反射桥：所有界面都只认原插件运行期面板实例上的字段/属性/方法。
    /// 找不到就返回安全默认值，新界面画不出东西但不会崩游戏。
    /// </summary>
    internal static class R
    {
        /// <summary>
        /// The three caches are keyed only by member name, and null results are cached too, so a
        /// missing member is looked up once and then skipped.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, System.Reflection.FieldInfo> Fields = new System.Collections.Generic.Dictionary<string, System.Reflection.FieldInfo>(64);
        static readonly System.Collections.Generic.Dictionary<string, System.Reflection.PropertyInfo> Props = new System.Collections.Generic.Dictionary<string, System.Reflection.PropertyInfo>(16);
        static readonly System.Collections.Generic.Dictionary<string, System.Reflection.MethodInfo> Methods = new System.Collections.Generic.Dictionary<string, System.Reflection.MethodInfo>(16);
        /// <summary>
        /// PanelType and Panel are filled lazily by Ready, and G, S, Prop and Call do nothing
        /// useful until Panel is set.
        /// </summary>
        internal static System.Type PanelType;
        internal static UnityEngine.Component Panel;
        internal static System.Type PlayerType;
        /// <summary>
        /// Only the first missing field produces a warning; later misses stay silent.
        /// </summary>
        static bool _missingLogged;

        internal static bool Ready
        {
            get
            {
                // Resolution repeats while PanelType is null, so a missing panel type logs the
                // error again on every Ready check.
                if (PanelType == null)
                {
                    PanelType = TypeByName("FenreRen.MusicPanel");
                    PlayerType = TypeByName("FenreRen.MusicPlayer");
                    if (PanelType != null) Plugin.Log.LogInfo("[UI] 已绑定 MusicPanel：" + PanelType.FullName);
                    else Plugin.Log.LogError("[UI] 找不到 FenreRen.MusicPanel，新界面不可用");
                }
                // Panel is typed as a Unity Component, so this comparison uses Unity's null check.
                // A destroyed panel counts as null and starts a new FindObjectOfType search.
                if (Panel == null && PanelType != null)
                    Panel = UnityEngine.Object.FindObjectOfType(PanelType) as UnityEngine.Component;
                return PanelType != null && Panel != null;
            }
        }

        private static System.Type TypeByName(string name)
        {
            try { return AccessTools.TypeByName(name); } catch { return null; }
        }

        static System.Reflection.FieldInfo F(string name)
        {
            System.Reflection.FieldInfo fi;
            // A cache hit returns immediately, even when the cached value is null.
            if (Fields.TryGetValue(name, out fi)) return fi;
            // Nothing is cached while PanelType is unbound, so a later lookup after binding can
            // still succeed.
            if (PanelType == null) return null;
            try
            {
                fi = PanelType.GetField(name, System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            }
            catch { fi = null; }
            Fields[name] = fi;
            if (fi == null && !_missingLogged)
            {
                _missingLogged = true;
                Plugin.Log.LogWarning("[UI] 字段缺失：" + name + "（其余同名字段会静默）");
            }
            return fi;
        }

        /// <summary>
        /// No conversion is done. For example, G&lt;float&gt;("x", 1f) returns 1f when the field
        /// holds a boxed int, because the is-test fails. A null field value also returns the
        /// fallback.
        /// </summary>
        internal static T G<T>(string name, T fallback = default)
        {
            if (Panel == null) return fallback;
            var fi = F(name);
            if (fi == null) return fallback;
            try
            {
                object v = fi.GetValue(Panel);
                return v is T ? (T)v : fallback;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Writes that fail are swallowed, including a value whose type does not match the field.
        /// </summary>
        internal static void S(string name, object v)
        {
            if (Panel == null) return;
            var fi = F(name);
            if (fi == null) return;
            try { fi.SetValue(Panel, v); } catch { }
        }

        /// <summary>
        /// A missing field gives default(Rect), which is all zeros.
        /// </summary>
        internal static UnityEngine.Rect RectOf(string name)
        { return G<UnityEngine.Rect>(name); }

        internal static void SetRect(string name, UnityEngine.Rect r) { S(name, r); }

        internal static UnityEngine.Vector2 VecOf(string name)
        { return G<UnityEngine.Vector2>(name, UnityEngine.Vector2.zero); }

        internal static System.Collections.Generic.List<FenreRen.Core.Netease.SongInfo> ListOf(string name)
        { return G<System.Collections.Generic.List<FenreRen.Core.Netease.SongInfo>>(name); }

        /// <summary>
        /// Like F, Prop caches a null PropertyInfo, so a missing property is searched only once.
        /// </summary>
        internal static object Prop(string name)
        {
            if (Panel == null) return null;
            System.Reflection.PropertyInfo pi;
            if (!Props.TryGetValue(name, out pi))
            {
                try { pi = PanelType.GetProperty(name, System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic); }
                catch { pi = null; }
                Props[name] = pi;
            }
            if (pi == null) return null;
            try { return pi.GetValue(Panel, null); } catch { return null; }
        }

        internal static System.Collections.Generic.List<FenreRen.Core.Netease.SongInfo> ActiveSongs()
        { return Prop("ActiveSongs") as System.Collections.Generic.List<FenreRen.Core.Netease.SongInfo>; }

        /// <summary>
        /// Returns null when the method is missing, throws, or returns something that is not a
        /// string.
        /// </summary>
        internal static string TagLabel(int i)
        {
            System.Reflection.MethodInfo mi;
            if (!Methods.TryGetValue("TagLabel", out mi))
            {
                try { mi = PanelType.GetMethod("TagLabel", System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic); }
                catch { mi = null; }
                Methods["TagLabel"] = mi;
            }
            if (mi == null) return null;
            try { return mi.Invoke(Panel, new object[] { i }) as string; }
            catch { return null; }
        }

        /// <summary>
        /// FeeTag is looked up as a static method, so reflection ignores the Panel target. Failures
        /// return an empty string rather than null, so callers can concatenate the result directly.
        /// </summary>
        internal static string FeeTag(FenreRen.Core.Netease.SongInfo song)
        {
            System.Reflection.MethodInfo mi;
            if (!Methods.TryGetValue("FeeTag", out mi))
            {
                try { mi = PanelType.GetMethod("FeeTag", System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic); }
                catch { mi = null; }
                Methods["FeeTag"] = mi;
            }
            if (mi == null) return "";
            try { return mi.Invoke(Panel, new object[] { song }) as string ?? ""; }
            catch { return ""; }
        }

        internal static void DrawCover(UnityEngine.Rect r, FenreRen.Core.Netease.SongInfo song)
        {
            System.Reflection.MethodInfo mi;
            if (!Methods.TryGetValue("DrawCover", out mi))
            {
                try { mi = PanelType.GetMethod("DrawCover", System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic); }
                catch { mi = null; }
                Methods["DrawCover"] = mi;
            }
            if (mi == null) return;
            try { mi.Invoke(Panel, new object[] { r, song }); }
            catch { }
        }

        /// <summary>
        /// If the panel method is missing or its invoke fails, the QQ value gets green (0.19, 0.76,
        /// 0.49) and every other platform gets red (0.93, 0.23, 0.23).
        /// </summary>
        internal static UnityEngine.Color BrandColor(FenreRen.Core.Sources.Platform p)
        {
            System.Reflection.MethodInfo mi;
            if (!Methods.TryGetValue("BrandColor", out mi))
            {
                try { mi = PanelType.GetMethod("BrandColor", System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic); }
                catch { mi = null; }
                Methods["BrandColor"] = mi;
            }
            if (mi != null)
            {
                try { return (UnityEngine.Color)mi.Invoke(Panel, new object[] { p }); }
                catch { }
            }
            return p != FenreRen.Core.Sources.Platform.QQ
                ? new UnityEngine.Color(0.93f, 0.23f, 0.23f)
                : new UnityEngine.Color(0.19f, 0.76f, 0.49f);
        }

        /// <summary>面板上的底层 MusicPlayer 实例（_player 字段）。</summary>
        internal static object Player() { return G<object>("_player"); }

        /// <summary>
        /// Player property handles are cached per runtime player type and rebound only when that
        /// type changes.
        /// </summary>
        static System.Type _boundPlayerType;
        static System.Reflection.PropertyInfo _propCurrent, _propHasClip;

        static void BindPlayerProps(object pl)
        {
            var t = pl.GetType();
            // If the player object is replaced by one of the same type, the cached handles are
            // kept without a new lookup.
            if (_boundPlayerType == t) return;
            _boundPlayerType = t;
            _propCurrent = t.GetProperty("Current", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            _propHasClip = t.GetProperty("HasClip", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        }

        internal static FenreRen.Core.Netease.SongInfo Current()
        {
            var pl = Player();
            if (pl == null) return null;
            BindPlayerProps(pl);
            if (_propCurrent == null) return null;
            try { return _propCurrent.GetValue(pl, null) as FenreRen.Core.Netease.SongInfo; }
            catch { return null; }
        }

        internal static bool HasClip()
        {
            var pl = Player();
            if (pl == null) return false;
            BindPlayerProps(pl);
            if (_propHasClip == null) return false;
            // A value that is not a bool throws on the cast and returns false.
            try { return (bool)_propHasClip.GetValue(pl, null); }
            catch { return false; }
        }

        /// <summary>
        /// Num tries a property first, then a field, and the field name defaults to the property
        /// name when field is null. Convert.ToSingle accepts any convertible number. Unlike the
        /// cached helpers, Num does a fresh reflection lookup on each call.
        /// </summary>
        internal static float Num(string prop, string field)
        {
            var pl = Player();
            if (pl == null) return 0f;
            var t = pl.GetType();
            var p = t.GetProperty(prop, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (p != null) { try { return Convert.ToSingle(p.GetValue(pl, null)); } catch { } }
            var f = t.GetField(field ?? prop, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (f != null) { try { return Convert.ToSingle(f.GetValue(pl)); } catch { } }
            return 0f;
        }

        internal static float Time() { return Num("Time", "Time"); }
        /// <summary>
        /// If Length reads as 0 or negative, for example because it is missing, Duration is tried
        /// next. If both are missing, the result is 0.
        /// </summary>
        internal static float Duration() { float d = Num("Length", "Length"); if (d <= 0f) d = Num("Duration", "Duration"); return d; }
        internal static float Volume() { return Num("Volume", "_vol"); }

        /// <summary>
        /// Checks an IsPlaying property first, then falls back to reading isPlaying from whatever
        /// object the _src field holds.
        /// </summary>
        internal static bool IsPlaying()
        {
            var pl = Player();
            if (pl == null) return false;
            var t = pl.GetType();
            var p = t.GetProperty("IsPlaying", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (p != null) { try { return (bool)p.GetValue(pl, null); } catch { } }
            var f = t.GetField("_src", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (f != null) { var src = f.GetValue(pl); if (src != null) { var sp = src.GetType().GetProperty("isPlaying", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public); if (sp != null) { try { return (bool)sp.GetValue(src, null); } catch { } } } }
            return false;
        }

        /// <summary>
        /// Call shares the Methods cache with TagLabel, FeeTag, DrawCover and BrandColor, so
        /// passing one of those names here reuses their cached entry. The args must match the
        /// target's parameter list, or the invoke fails silently.
        /// </summary>
        internal static void Call(string method, params object[] args)
        {
            if (Panel == null) return;
            System.Reflection.MethodInfo mi;
            if (!Methods.TryGetValue(method, out mi))
            {
                try { mi = PanelType.GetMethod(method, System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic); }
                catch { mi = null; }
                Methods[method] = mi;
            }
            if (mi == null) return;
            try { mi.Invoke(Panel, args); } catch { }
        }

        internal static bool NeteaseLogin()
        {
            return PlatformLogin("Netease");
        }

        internal static bool QqLogin()
        {
            return PlatformLogin("QQ");
        }

        /// <summary>读取面板 _client 上对应平台的 HasLogin。</summary>
        static bool PlatformLogin(string name)
        {
            // The path goes from _client, to the property named by the platform string, to its
            // HasLogin property. A null or non-bool value at any step gives false.
            object client = G<object>("_client");
            if (client == null) return false;
            try
            {
                var pi = client.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (pi == null) return false;
                object platform = pi.GetValue(client, null);
                if (platform == null) return false;
                var hp = platform.GetType().GetProperty("HasLogin", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (hp == null) return false;
                object v = hp.GetValue(platform, null);
                return v is bool && (bool)v;
            }
            catch { return false; }
        }

        /// <summary>
        /// Lyric reflection state lives outside the panel caches and is resolved only once per
        /// process.
        /// </summary>
        static System.Type _lyrType;
        static object _lyrInst;
        static System.Reflection.FieldInfo _lyrLines;
        static bool _lyrTried;

        internal static System.Collections.Generic.List<FenreRen.Core.LrcLine> Lyrics()
        {
            try
            {
                if (!_lyrTried)
                {
                    // _lyrTried is set before the lookup, so a failed or partial lookup is never
                    // retried. An Instance that was null at that moment stays null for every later
                    // call.
                    _lyrTried = true;
                    _lyrType = TypeByName("FenreRen.LyricOverlay");
                    if (_lyrType != null)
                    {
                        var inst = _lyrType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                        if (inst != null) _lyrInst = inst.GetValue(null, null);
                        _lyrLines = _lyrType.GetField("_lines", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    }
                }
                if (_lyrInst == null || _lyrLines == null) return null;
                // Returns null if the field holds something other than a list of LrcLine.
                return _lyrLines.GetValue(_lyrInst) as System.Collections.Generic.List<FenreRen.Core.LrcLine>;
            }
            catch { return null; }
        }
    }
}
