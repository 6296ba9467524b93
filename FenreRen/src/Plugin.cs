/*
 * Registers the plugin with BepInEx, binds every user setting to the config file as static
 * entries, applies a few one-time value overrides, and then builds a persistent runtime object
 * that hosts the music, panel, lyric and local-bridge components. All static entries are assigned
 * inside Awake, and the components are attached only after every entry is bound and corrected.
 * Each one-time override follows the same pattern: check whether an internal marker key exists,
 * change values if it does not, then bind the marker so the change is never repeated. On
 * application quit it can end three helper processes by name, with each failure caught separately
 * so one bad process does not stop the others.
 */
using System;
using System.Net.Http;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace FenreRen
{
    /// <summary>
    /// BepInEx loads the class through this identifier, display name and version; the constants
    /// below carry the same identifier and version strings.
    /// </summary>
    [BepInPlugin("com.fenreren.probe", "FenreRen", "1.4.7")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.fenreren.probe";
        public const string Version = "1.4.7";

        /// <summary>
        /// Both are set at the very start of Awake; any static use before then sees null.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        /// <summary>
        /// Like every static config entry in this class, these stay null until Awake binds them, so
        /// nothing may read them before the plugin has awoken.
        /// </summary>
        internal static ConfigEntry<string> UrlA, UrlB, UrlSlow;
        internal static ConfigEntry<float> SeekSeconds;
        internal static ConfigEntry<float> Volume;             // 探针音量
        internal static ConfigEntry<int> TimeoutSeconds;
        internal static ConfigEntry<int> QualityLevel;
        internal static ConfigEntry<int> MaxLosslessSeconds;   // 无损单曲时长上限，防止长曲吃光内存
        internal static ConfigEntry<bool> RepeatOne;           // 单曲循环
        internal static ConfigEntry<bool> SyncLocalFollow;     // 本地模式房主放歌时通知队友（默认开）
        internal static ConfigEntry<bool> LyricWrap;
        internal static ConfigEntry<bool> LyricStripPunct;
        internal static ConfigEntry<bool> LyricThroughWall;    // 把歌词材质换成深度测试为 Always 的 TMP 变体
        internal static ConfigEntry<string> LyricFont;         // 歌词字体名（系统字体名 / 自定义字体名；空=自动择优）
        internal static ConfigEntry<int> LyricDepth;           // 立体感：0=平面 1=轻 2=强
        internal static ConfigEntry<bool> KillHelpersOnExit;   // 退出游戏时结束后台残留进程，不依赖手动 bat
        internal static ConfigEntry<bool> LocalAutoStart;      // 启动时自动拉起本地模式采集器
        internal static ConfigEntry<bool> LyricColorFromStyle;
        internal static ConfigEntry<int> LyricWarp;
        internal static ConfigEntry<bool> LyricOcclusion;       // 贴墙自动拉近（歌词投到相机~地形之间，爬墙/面壁不会被山体挡住）
        /// <summary>
        /// The valid range is computed from Palettes.Count when Awake runs; for example, a count of
        /// 4 would allow themes 0–3.
        /// </summary>
        internal static ConfigEntry<int> Theme;                // 面板配色（运行时也能在面板里切）
        /// <summary>
        /// Bound with a 0–1 range and clamped again into 0–1 later in Awake.
        /// </summary>
        internal static ConfigEntry<int> SourcePlatform;       // 0 = 网易云, 1 = QQ 音乐
        internal static ConfigEntry<bool> LyricEnabled;
        internal static ConfigEntry<int> LyricSize;
        internal static ConfigEntry<float> LyricY;
        internal static ConfigEntry<bool> LyricTranslation;
        /// <summary>
        /// Clamped to 0–2 in Awake; SideName turns the value into a display label.
        /// </summary>
        internal static ConfigEntry<int> LyricSide;
        /// <summary>
        /// Forced to an odd number at the end of Awake, so the effective values are 3, 5 or 7.
        /// </summary>
        internal static ConfigEntry<int> LyricLines;           // 屏幕上最多几句（含正在消失的上一句）
        internal static ConfigEntry<float> LyricDistance;
        internal static ConfigEntry<float> LyricEdge;          // 句子中心离屏幕边缘的远近
        internal static ConfigEntry<string> LyricKey;
        internal static ConfigEntry<string> LyricColorLit;
        internal static ConfigEntry<string> LyricColorRest;
        internal static ConfigEntry<string> LyricColorSub;
        internal static ConfigEntry<float> LyricRestDim;
        internal static ConfigEntry<int> LyricColorPreset;     // 上次选中的配色预设，-1 = 自定义
        internal static ConfigEntry<int> LyricStyle;           // 0 = 逐词弹出，1 = 整行同进同出
        internal static ConfigEntry<bool> LyricSplit;          // 按词切块，各块飘到不同位置
        internal static ConfigEntry<bool> LyricGlow;           // 字发光（两层放大副本模拟 bloom）
        internal static ConfigEntry<float> LyricGlowStrength;
        internal static ConfigEntry<float> LyricBrightness;
        internal static ConfigEntry<bool> LyricWiggle;         // 逐字轻微抖动
        internal static ConfigEntry<int> LyricWiggleFps;
        internal static ConfigEntry<float> LyricWiggleAmount;
        internal static ConfigEntry<int> LyricEnterAnim;
        internal static ConfigEntry<int> LyricExitAnim;
        internal static ConfigEntry<float> LyricRestAlpha;
        internal static ConfigEntry<int> LyricWeight;          // 0=常规 1=加粗
        internal static ConfigEntry<float> LyricCharSpacing;   // 字距（疏朗/气声感）
        internal static ConfigEntry<float> LyricSizeScale;     // 字号倍率（相对全局 Size，每套样式不同）
        internal static ConfigEntry<float> LyricBreath;        // 呼吸（序列呼吸感）
        internal static ConfigEntry<float> LyricDrift;         // 漂移（飘浮感）
        internal static ConfigEntry<string> LyricStyleName;    // 当前样式名（面板按钮显示用）
        internal static ConfigEntry<int> LyricMotion;         // 整句运动方式
        internal static ConfigEntry<float> LyricGlowPulse;    // 光晕脉冲幅度（逐词）
        internal static ConfigEntry<bool> SendToFolia;        // 歌词/进度推给 Folia 的 Stage API（默认关，开后 Folia 那边跟着走）
        internal static ConfigEntry<int> LyricLayout;         // 歌词排版：0=两侧悬浮（默认，世界空间）/ 1=居中滚动
        internal static ConfigEntry<int> LyricFxMode;         // 歌词特效层：0=关 / 1~10
        internal static ConfigEntry<bool> LyricFilterMeta;    // 是否跳过【本音乐作品已获得授权】/词曲编这类制作行
        internal static ConfigEntry<bool> EnableProbe;         // 默认关：探针（F5–F11）有独立 AudioSource，开着叠音会有两路在响
        internal static ConfigEntry<string> PanelKey;
        internal static ConfigEntry<float> PanelX, PanelY;     // 面板左上角；-1 = 居中
        internal static ConfigEntry<float> PanelScale;
        internal static ConfigEntry<bool> IslandEnabled;       // 顶部灵动岛（歌名/歌词/FPS 那条），默认开，可在面板里关掉
        internal static ConfigEntry<bool> PanelCollapsed;

        // 构建标记：每次有意义的改动都要改这一行，便于从 BepInEx 日志里确认玩到的是不是最新 DLL。
        internal const string BuildStamp = "2026-11-15 / v1.4.7（本地一起听 · 系统字体 · 立体感）";

        /// <summary>
        /// The order of steps matters: log hooks first, then every Bind, then the marker-guarded
        /// overrides, then clamps, and only then the components that read these entries.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            // Logger is this plugin's own BepInEx log source; it is kept statically so other
            // classes can log through Plugin.Log.
            Log = Logger;
            // 核心引擎（FenreRen.Core）没有 BepInEx 依赖，日志转发在这里接上。
            FenreRen.Core.PluginHooks.LogInfo = m => { try { Logger.LogInfo("[取流] " + m); } catch { } };
            FenreRen.Core.PluginHooks.LogWarn = m => { try { Logger.LogWarning("[取流] " + m); } catch { } };

            // Config.Bind returns the value already stored in the file when the key exists and
            // only uses the default given here for a new key. Because of this, a changed default
            // never reaches existing files, which is why the marker-guarded overrides further down
            // are needed.
            UrlA = Config.Bind("探针", "UrlA",
                "http://127.0.0.1:8765/test-song.mp3",
                "主测试音频直链。默认指向本机 HTTP 服务（见 README / notes.md 的起服务命令）");
            UrlB = Config.Bind("探针", "UrlB",
                "http://127.0.0.1:8765/test-song.mp3?v=2",
                "第二首，用于切歌压测。本机到国外站约 27KB/s，别指公网慢站，压测会跑成几百秒");
            UrlSlow = Config.Bind("探针", "UrlSlow",
                "http://127.0.0.1:8766/test-song.mp3",
                "限速链路（serve.py 8766 512 → 512KB/s）。F5 专用：本机 125MB/s 时'秒开'和'整曲下完再播'表现一样，测不出 streamAudio 有没有真生效");
            // Float range 0–3600 seconds, with a default of 60.
            SeekSeconds = Config.Bind("探针", "SeekSeconds", 60f,
                new ConfigDescription("seek 目标秒数", new AcceptableValueRange<float>(0f, 3600f)));
            Volume = Config.Bind("探针", "Volume", 0.8f,
                new ConfigDescription("探针音量（0–1），用来验证和游戏原声不打架", new AcceptableValueRange<float>(0f, 1f)));
            // Plain default of 0 with no range attached; the description treats 0 as no limit.
            TimeoutSeconds = Config.Bind("探针", "TimeoutSeconds", 0,
                "UnityWebRequest 超时（秒）。0 = 不限。之前设 25 秒，在 27KB/s 的链路上必然失败，这个坑记着");
            // Integer range 0–5, with 0 as the default.
            QualityLevel = Config.Bind("音质", "QualityLevel", 0,
                new ConfigDescription(
                    "音质档位：0=自动（推荐）1=标准128k 2=较高192k 3=极高320k 4=无损FLAC 5=Hi-Res。4/5 需要对应平台会员，没有会员会自动退回 320k，不会出现「点了没声」。无损要先整曲下载再本地解码，起播会慢几秒。",
                    new AcceptableValueRange<int>(0, 5)));
            // Range 0–3600 seconds, default 900; the description treats 0 as no limit.
            MaxLosslessSeconds = Config.Bind("音质", "MaxLosslessSeconds", 900,
                new ConfigDescription(
                    "无损单曲时长上限（秒）。超过就跳过无损改播 320k —— 一首 15 分钟的无损在内存里是几百 MB，低配机会直接卡死。0=不限。",
                    new AcceptableValueRange<int>(0, 3600)));
            RepeatOne = Config.Bind("播放", "RepeatOne", false,
                "单曲循环：开着时一首播完从头再放，不会切下一首。面板底栏的「↻ 单曲」按钮改的就是这一项，改完立刻生效并自动存盘。");
            KillHelpersOnExit = Config.Bind("界面", "KillHelpersOnExit", true,
                "退出游戏时自动结束残留的后台进程（MusicListsGUI / MusicProgressReader / QmLyricsServer）。这些进程由本地模式的采集器拉起，退出时不收干净会让 Steam 一直显示「正在停止」。用管理器安装的用户也能自动生效，不需要手动点 bat。");
            LocalAutoStart = Config.Bind("本地", "AutoStart", true,
                "启动游戏时自动准备并拉起本地模式的 MusicListsGUI（随包的运行时压缩包会在第一次启动时解压到 BepInEx\\FenreRen\\Local）。关掉后本地模式需要自己手动开 MusicListsGUI.exe。");
            LyricWrap = Config.Bind("歌词", "Wrap", true,
                "长句自动拆两行：超过 14 个字时，在中点附近找逗号/顿号/空格断开，避免整句横向拉出屏幕。找不到合适断点时保持原样（不会硬切词）。");
            LyricStripPunct = Config.Bind("歌词", "StripPunct", false,
                "去掉歌词里的逗号、句号、引号、括号等标点。默认关，保持歌词原样。");
            LyricThroughWall = Config.Bind("歌词", "ThroughWall", false,
                "穿透地形：把歌词材质换成带深度测试的 TMP 变体并设为 Always，永远不会被山体/墙挡住。比「贴墙自动拉近」更彻底，但会失去远近遮挡感；改了要重启游戏。");
            LyricFont = Config.Bind("歌词", "Font", "",
                "歌词字体：填系统里已安装的字体名（如 Microsoft YaHei / SimHei / 楷体 KaiTi），留空 = 自动（按 雅黑 → 正黑 → 黑体 → 宋体 → 等线 的顺序找系统里有的那一款）。面板侧栏「字体」按钮会在这个列表里循环切；自己装的字体也能填名字。");
            LyricDepth = Config.Bind("歌词", "Depth", 1,
                new ConfigDescription(
                    "立体感：0=关（纯平面）1=轻（字形倒角 + 轻微斜置 + 投影） 2=强（厚倒角 + 明显倾斜）。面板侧栏「立体」按钮可切换。",
                    new AcceptableValueRange<int>(0, 2)));
            SyncLocalFollow = Config.Bind("一起听", "LocalFollow", true,
                "本地模式也参与一起听：房主开着本地模式放歌时，把「歌名 + 直链 + 进度」发给房间，队友各自取流播放（同一个文件、时间轴对齐）；取不到直链就只发歌名，队友自己搜。关掉后本地模式只在房主自己机器上显示歌词，不广播。");
            Theme = Config.Bind("界面", "Theme", 0,
                new ConfigDescription("面板配色：0=丝绒玫瑰 1=午夜石墨 2=极光海 3=曜石红（面板右上角按钮也能切）",
                    new AcceptableValueRange<int>(0, Palettes.Count - 1)));
            // Clamps after binding, so a hand-edited value outside the range is pulled back into
            // 0–1: 1.3 becomes 1 and -0.2 becomes 0.
            Volume.Value = Mathf.Clamp01(Volume.Value);
            SourcePlatform = Config.Bind("音源", "Platform", 0,
                new ConfigDescription("当前音源：0=网易云 1=QQ音乐（面板左侧导航也能切）",
                    new AcceptableValueRange<int>(0, 1)));

            // v1.3.0 迁移：歌词默认改为开启。之前 Enabled 默认是 false，用过的人手上的配置文件里就是 false。
            // 没有这段的话，他们升级后表现和什么都没装一样 —— 正好踩中「为什么还是没歌词」。
            // 只在「这个配置文件从来没写过 Enabled」时才把它改成 true（标志位写在同一个文件里）。
            bool firstRun = !Config.ContainsKey(new ConfigDefinition("内部", "AutoLyricMigrated"));

            // The marker check above must run before the marker itself is bound further down,
            // otherwise ContainsKey would always be true and firstRun would never be set.
            LyricEnabled = Config.Bind("歌词", "Enabled", true,
                "歌词总开关（F4 也能开关）。默认开：只要在放音乐，屏幕两侧就会自动出现 3D 歌词，不需要按任何键。");
            if (firstRun) LyricEnabled.Value = true; // 覆盖掉旧默认 false，只此一次

            // Range 16–200 with a default of 84; the later one-time override writes 84 again.
            LyricSize = Config.Bind("歌词", "Size", 84,
                new ConfigDescription("字号 = 每个字在屏幕上的高度（像素，按 1080p 记；2K/4K 会自动同比例放大）。40–80 是舒服区间，长句会按屏宽自动收一点", new AcceptableValueRange<int>(16, 200)));
            // Range 2–12, and the default of 12 is the upper bound.
            LyricDistance = Config.Bind("歌词", "Distance", 12f,
                new ConfigDescription("文字平面离镜头多远（格）。越小越贴脸、透视感越强；越大越远越平。", new AcceptableValueRange<float>(2f, 12f)));
            LyricEdge = Config.Bind("歌词", "Edge", 0.40f,
                new ConfigDescription("句子中心离屏幕边缘的远近：0.40 = 左边那句的中心在屏幕 40% 处、右边那句在 60% 处。0.18 更贴边，0.35 更靠中间（面板左侧「左右」行也能点）",
                    new AcceptableValueRange<float>(0.12f, 0.40f)));
            // A blank or whitespace value means there is no hotkey; the startup log then prints a
            // placeholder instead of a key.
            LyricKey = Config.Bind("歌词", "Hotkey", "F4",
                "临时关/开歌词的热键。留空 = 不要热键（歌词一直跟着音乐走）。注意别和 [界面] PanelKey 写成同一个键 —— 撞了的话这个热键会自动失效，用面板左侧的「歌词」行开关即可。");
            LyricY = Config.Bind("歌词", "Y", 0.62f,
                new ConfigDescription("句子中心在屏幕上的高度，0=屏幕顶 1=屏幕底。0.62 略偏下（面板左侧「高度」行也能点）", new AcceptableValueRange<float>(0.10f, 0.90f)));
            LyricTranslation = Config.Bind("歌词", "Translation", true, "有翻译歌词时，在当前行下面显示一行小字");
            LyricSide = Config.Bind("歌词", "Side", 0,
                new ConfigDescription("3D 歌词往哪边散开：0=两侧交替 1=只左侧 2=只右侧（面板导航底部点一下也能切）", new AcceptableValueRange<int>(0, 2)));
            // Range 3–7 with an odd default; an even value that gets through is raised by one near
            // the end of Awake.
            LyricLines = Config.Bind("歌词", "Lines", 5,
                new ConfigDescription("同屏最多几句 3D 歌词（含正在上飘消失的旧句，建议 3–5）", new AcceptableValueRange<int>(3, 7)));
            LyricColorLit = Config.Bind("歌词", "ColorLit", "A6F07A",
                "已唱部分的字色，十六进制（如 FF6B6B）。8 位可以连透明度一起定，例如 FF6B6BCC。");
            LyricColorRest = Config.Bind("歌词", "ColorRest", "A6F07A",
                "还没唱到的部分字色，十六进制。默认和已唱同色，只靠 RestDim 压暗；想让未唱部分是另一种颜色（比如已唱金色、未唱灰蓝 8FA6C4）就改这里。");
            LyricColorSub = Config.Bind("歌词", "ColorSub", "DCF3CB", "翻译副行字色，十六进制。");
            LyricRestDim = Config.Bind("歌词", "RestDim", 0.44f,
                new ConfigDescription("未唱部分的暗度：1=和已唱一样亮，0.44=默认的「压暗待点亮」效果", new AcceptableValueRange<float>(0.05f, 1f)));
            // No range is attached, so any integer is accepted here; -1 is the value used for the
            // custom state.
            LyricColorPreset = Config.Bind("歌词", "ColorPreset", 5,
                "上次选中的配色预设（面板左侧点「歌词颜色」循环切换时自动写这里）。-1 表示你手改了上面三个颜色，让面板显示「自定义」。");
            LyricSplit = Config.Bind("歌词", "Split", true,
                "按词切块：一句歌词拆成几个词，各自飘在画面上不同位置（参考视频里 Not / to / me 那种）。关掉就恢复成整句一块。中文没有空格，会按标点切；整句没标点就是一块。");
            LyricStyle = Config.Bind("歌词", "Style", 0,
                new ConfigDescription("动效风格：0=逐词弹出（每块按它自己的时间弹进来）1=整行同进同出（静态）", new AcceptableValueRange<int>(0, 1)));
            LyricGlow = Config.Bind("歌词", "Glow", true,
                "字发光。TextMesh 没有后处理 bloom，这里是用两层放大的半透明副本模拟的柔光。");
            LyricGlowStrength = Config.Bind("歌词", "GlowStrength", 0.6f,
                new ConfigDescription("发光强度（0=看不见 1=很强）", new AcceptableValueRange<float>(0f, 1f)));
            LyricBrightness = Config.Bind("歌词", "Brightness", 1.7f,
                new ConfigDescription(
                    "歌词亮度。1=原始颜色，越大越亮（颜色会往白里过渡）。默认 1.7 是实测比较抓眼、又不到刺眼的值；嫌刺眼往 1.2 调，想更炸可以到 2.0。",
                    new AcceptableValueRange<float>(0.8f, 2.0f)));
            LyricWiggle = Config.Bind("歌词", "Wiggle", true, "逐字轻微抖动（字会小幅漂浮，原项目默认开）。关掉更稳。");
            LyricWiggleFps = Config.Bind("歌词", "WiggleFps", 8,
                new ConfigDescription("抖动频率 Hz（4–24）。越大越急，8 接近原项目默认。", new AcceptableValueRange<int>(4, 24)));
            LyricWiggleAmount = Config.Bind("歌词", "WiggleAmount", 0.8f,
                new ConfigDescription("抖动幅度（0–2）。0 = 不抖，0.8 接近原项目默认。", new AcceptableValueRange<float>(0f, 2f)));
            LyricEnterAnim = Config.Bind("歌词", "EnterAnim", 1,
                new ConfigDescription("入场动画：0=淡入 1=上浮 2=弹入（带回弹）3=侧滑入", new AcceptableValueRange<int>(0, 3)));
            LyricExitAnim = Config.Bind("歌词", "ExitAnim", 1,
                new ConfigDescription("退场动画：0=淡出 1=上飘 2=缩小 3=下坠", new AcceptableValueRange<int>(0, 3)));
            LyricRestAlpha = Config.Bind("歌词", "RestAlpha", 0.58f,
                new ConfigDescription("未唱字的透明度（0.2–1）。越小，未唱部分越隐，逐字浮现的感觉越强；越大，整句越完整地摆在画面里。", new AcceptableValueRange<float>(0.2f, 1f)));
            LyricWeight = Config.Bind("歌词", "Weight", 0,
                new ConfigDescription("字重：0=常规 1=加粗（SDF 加厚，远处更好认）", new AcceptableValueRange<int>(0, 1)));
            LyricCharSpacing = Config.Bind("歌词", "CharSpacing", 2f,
                new ConfigDescription("字距。0=紧凑，8~12 会拉出「气声/呼吸」那种疏朗感（中文建议不超过 12）。", new AcceptableValueRange<float>(-6f, 16f)));
            LyricSizeScale = Config.Bind("歌词", "SizeScale", 1f,
                new ConfigDescription("字号倍率（相对 [歌词] Size）。每套样式可以略有大小差，形成节奏。", new AcceptableValueRange<float>(0.80f, 1.25f)));
            LyricBreath = Config.Bind("歌词", "Breath", 0.010f,
                new ConfigDescription("呼吸幅度（0–0.08）：整句缓慢缩放起伏，像跟着气息走。0=完全不动。", new AcceptableValueRange<float>(0f, 0.08f)));
            LyricDrift = Config.Bind("歌词", "Drift", 0.010f,
                new ConfigDescription("漂移幅度（0–0.06）：整句沿屏幕横向缓慢游走，别调太大，会飘出画面。", new AcceptableValueRange<float>(0f, 0.06f)));
            LyricMotion = Config.Bind("歌词", "Motion", 1,
                new ConfigDescription("整句运动方式：0=静止 1=呼吸(缩放) 2=漂浮(上下) 3=摇摆(左右+微倾) 4=心跳(双拍脉冲) 5=潮汐(慢上下+缓倾)。每套样式自带一种，这就是「同样的词、不一样的动」。", new AcceptableValueRange<int>(0, 5)));
            LyricWarp = Config.Bind("歌词", "Warp", 0,
                new ConfigDescription("逐字排布（参考开源播放器的文字 PV 样式）：0=直排 1=弧排（时计） 2=阶梯（云阶） 3=散聚（心象，未唱时散开、唱到归位） 4=斜行（倾诉） 5=波浪。只改每个字的位置/角度，不影响逐字点亮。", new AcceptableValueRange<int>(0, 5)));
            LyricOcclusion = Config.Bind("歌词", "Occlusion", true,
                "贴墙自动拉近。开着时歌词投到相机与地形之间（爬墙/面壁不会被山体挡住），屏幕字号保持不变；关掉则永远固定在 Distance 处、会被地形遮挡。");
            LyricColorFromStyle = Config.Bind("歌词", "ColorFromStyle", true,
                "样式是否自带配色。true = 点样式卡连颜色一起换；false = 颜色由你在面板「配色」里单独选，点样式卡只换动效（运动/入场退场/字距/抖动）。");
            // Integer range 0–10, with 0 as the default.
            LyricFxMode = Config.Bind("歌词", "Fx", 0,
                new ConfigDescription("歌词特效层：0=关 1=星尘 2=花火 3=绘光 4=时计 5=回环 6=心象 7=脉冲 8=波纹 9=极光。10=流星。纯程序化粒子，不依赖任何外部渲染器；换句/逐字都会触发。", new AcceptableValueRange<int>(0, 10)));
            LyricLayout = Config.Bind("歌词", "Layout", 0,
                new ConfigDescription("歌词排版：0=两侧悬浮（默认，世界空间、随视角转）；1=居中滚动（屏幕中央一行一句往上滚，当前句最亮，上一句渐暗上移）。居中模式更接近播放器歌词，两侧模式更不挡视野。",
                    new AcceptableValueRange<int>(0, 1)));
            SendToFolia = Config.Bind("歌词", "SendToFolia", false,
                "把当前歌词与播放进度推给 Folia 的 Stage API（需要 Folia 已启动、并在它自己的设置里打开 Stage 模式）。打开后 Folia 那边会跟着我们的播放器走；关掉不影响我们自己的歌词。");
            LyricGlowPulse = Config.Bind("歌词", "GlowPulse", 0.6f,
                new ConfigDescription("逐字光晕脉冲（0–1.5）：每个字刚唱到时亮度冲高一次再回落。0=字只是由暗变亮；1 以上会「闪」得比较明显，接近舞台灯牌那种观感。", new AcceptableValueRange<float>(0f, 1.5f)));
            LyricStyleName = Config.Bind("歌词", "StyleName", "暖白·常显",
                "当前样式名（面板「样式」按钮自动维护，只用于显示。手改颜色后这里不会跟着变，属正常）。");
            LyricFilterMeta = Config.Bind("歌词", "FilterMeta", true,
                "跳过歌词里的制作信息行（【本音乐作品已获得正版授权】、词：xxx、曲：xxx、编曲/混音/制作人/出品 这类）。开着更像播放器的歌词，关掉则一字不漏地显示。");
            // Read only once, when the runtime object is built in Awake, so changing it while the
            // game is running neither attaches nor removes the probe.
            EnableProbe = Config.Bind("探针", "EnableProbe", false,
                "是否挂载阶段1探针（F5–F11）。默认关：探针有自己的 AudioSource，开着按 F7 会和面板播放器同时出声，而且它左上角那排调试文字会一直压在画面上。");
            // A blank or whitespace value makes the startup log show F1/F2 as the panel keys.
            PanelKey = Config.Bind("界面", "PanelKey", "F1",
                "开关面板的热键。F1 被别的 mod 占用时改这里，比如 F8 / P / Insert。写多个用逗号分隔（F1,F2）。留空则退回默认 F1/F2。");
            // Together with PanelY, -1 is the value that keeps the panel centred.
            PanelX = Config.Bind("界面", "PanelX", -1f,
                "面板左上角 X（拖动后自动记下来）。-1 = 每次打开都居中");
            PanelY = Config.Bind("界面", "PanelY", -1f,
                "面板左上角 Y（拖动后自动记下来）。-1 = 每次打开都居中");
            IslandEnabled = Config.Bind("界面", "Island", true,
                "顶部灵动岛（歌名/歌词/FPS/延迟那条）。默认开；嫌它挡住画面可以在面板「首页 → 界面设置」里关掉，或直接改这里。关掉不影响播放和 3D 歌词。");
            // Range 0.85–1.8, but the one-time fix below resets any stored value under 0.9 to 1
            // once.
            PanelScale = Config.Bind("界面", "PanelScale", 1f,
                new ConfigDescription("面板缩放（0.85–1.8）。面板角落能拖，Ctrl+滚轮也能调。低于 1 时字号会小到看不清，不建议长期用。",
                    new AcceptableValueRange<float>(0.85f, 1.8f)));
            PanelCollapsed = Config.Bind("界面", "PanelCollapsed", false,
                "打开时是否折叠成一条标题栏（只留曲名和按钮）");
            // 只用来记忆迁移是否做过。
            Config.Bind("内部", "AutoLyricMigrated", true, "内部标记：本次升级已把 [歌词] Enabled 强制打开过一次。别改。");

            // 2026-11-08：歌词默认值定稿（浅绿单色 + 字号 84 + 距离 12）。
            // 这些键如果早就存在，Bind 会沿用旧值，只有升级用户会卡在旧配置上。
            // 用一次性的「是否已同步过」标记，让这一组新默认值只应用一次、之后仍可自由改。
            if (!Config.ContainsKey(new ConfigDefinition("内部", "DefaultsV2Migrated")))
            {
                // Runs only while the DefaultsV2Migrated marker is missing. It overwrites these
                // lyric values even if the user changed them, exactly once per config file.
                LyricEnabled.Value = true;
                LyricSize.Value = 84;
                LyricY.Value = 0.62f;
                LyricEdge.Value = 0.40f;
                LyricDistance.Value = 12f;
                LyricColorLit.Value = "A6F07A";
                LyricColorRest.Value = "A6F07A";
                LyricColorSub.Value = "DCF3CB";
                LyricColorPreset.Value = 5;
            }
            // Binding the marker after the check writes it into the file; from the next launch on,
            // the block above is skipped and the values can be edited freely.
            Config.Bind("内部", "DefaultsV2Migrated", true, "内部标记：2026-11-08 定稿默认歌词配置已同步过一次。别改。");

            // 2026-11-10：被加载窗口写坏的 PanelScale（小于 0.9）自动修正一次。
            if (!Config.ContainsKey(new ConfigDefinition("内部", "ScaleFixMigrated")) && PanelScale.Value < 0.9f)
                PanelScale.Value = 1f;
            // The marker is bound whether or not the reset happened. So a file at 0.85 is reset to
            // 1 once, but a 0.85 chosen later stays as it is.
            Config.Bind("内部", "ScaleFixMigrated", true, "内部标记：2026-11-10 修正过被加载窗口写坏的 PanelScale。别改。");

            // 2026-11-11：歌词样式系统重做（自定义/现成 + 样式×配色×特效）。
            // 这一组新键如果早就存在，Bind 会沿用旧值；用一次性标记同步一次默认样式。
            if (!Config.ContainsKey(new ConfigDefinition("内部", "StylesV2Migrated")))
                LyricColors.Apply(0);   // 暖白·常显（样式 + 配色一起写回）
            // Same one-shot pattern as above. It comes after every lyric entry has been bound, so
            // LyricColors.Apply runs only once all those entries are assigned.
            Config.Bind("内部", "StylesV2Migrated", true, "内部标记：2026-11-11 歌词样式系统重做后同步过一次默认样式。别改。");

            // 夹一次，防止手改配置把旧编号带进来
            SourcePlatform.Value = Mathf.Clamp(SourcePlatform.Value, 0, 1);
            // Same clamp as SourcePlatform: 3 becomes 2 and -1 becomes 0.
            LyricSide.Value = Mathf.Clamp(LyricSide.Value, 0, 2);
            // The low bit is zero for even counts, so 4 becomes 5 and 6 becomes 7, while odd
            // values are left unchanged.
            if ((LyricLines.Value & 1) == 0) LyricLines.Value += 1;   // 偶数条数补成奇数

            // A single host object carries every runtime component; DontDestroyOnLoad keeps it,
            // and them, alive across scene loads.
            var go = new GameObject("FenreRen.Runtime");
            DontDestroyOnLoad(go);
            // The probe is optional and gated only by this flag.
            if (EnableProbe.Value)
            {
                go.AddComponent<AudioProbe>();
                Log.LogInfo("[FenreRen] 阶段1 探针已挂载（EnableProbe=true）：F7 播放 / F8 seek / F9 暂停 / F10 压测 / F11 停止 / F6 收面板 / F5 慢链验证。注意它有独立 AudioSource。");
            }
            // Attached only after all entries are final, so these components see the clamped and
            // overridden values.
            go.AddComponent<MusicSync>();
            go.AddComponent<MusicPanel>();
            go.AddComponent<LyricOverlay>();   // 歌词先于本地采集器挂上，免得漏掉启动后的第一条状态
            go.AddComponent<LocalBridge>();    // 本地模式采集 → 内核
            // Called after LyricOverlay and LocalBridge are attached, so both already exist when
            // the local collector starts.
            LocalRuntime.Boot();               // 自动拉起本地采集器（受 [本地] AutoStart 控制）
            Log.LogInfo($"[FenreRen] ===== 构建 {BuildStamp} =====");
            Log.LogInfo("[FenreRen] 面板已挂载：F1 / F2 开关，输入歌名 → 搜索 → 点一行播放。");
            // Edge is multiplied by 100 and printed without decimals, so 0.40 logs as 40%;
            // Distance 12 logs as 12 and Y 0.62 as 0.62.
            Log.LogInfo($"[FenreRen] 歌词：放歌就自动出现，世界空间 3D（左右两侧、逐字动画）。字号 {LyricSize.Value}px、距离 {LyricDistance.Value:0} 格、高度 {LyricY.Value:0.00}、左右 {LyricEdge.Value * 100:0}%，配色={LyricColors.CurrentName()}");
            Log.LogInfo("[FenreRen] 注意：改了 cfg 文件必须重启游戏才生效；面板左侧那几行（歌词/字号/高度/颜色）是点了立刻生效的。");
            // Only true when the AutoLyricMigrated marker was absent at the start of Awake.
            if (firstRun) Log.LogInfo("[FenreRen] 升级迁移：歌词已自动打开（之前被 F4 关掉过）。");
            // IsNullOrWhiteSpace makes blank and space-only keys fall back to the default labels.
            Log.LogInfo($"[FenreRen] 热键：面板={(string.IsNullOrWhiteSpace(PanelKey.Value) ? "F1/F2" : PanelKey.Value)}，歌词开关={(string.IsNullOrWhiteSpace(LyricKey.Value) ? "(无)" : LyricKey.Value)}");
        }

        /// <summary>
        /// Maps 1 to left and 2 to right; 0 and any out-of-range value fall through to the
        /// alternating label.
        /// </summary>
        internal static string SideName(int side)
        {
            switch (side)
            {
                case 2: return "右侧";
                case 1: return "左侧";
                default: return "两侧交替";
            }
        }

        // 退出时把本地模式拉起的后台采集器一起关掉。
        // 背景：MusicListsGUI.exe（HTTP 采集）+ MusicProgressReader.exe（进度）
        // + QmLyricsServer.exe（QQ 音乐歌词接口）在游戏退出时默认不会跟着结束，
        // 结果 Steam 一直显示「正在停止」。这里在插件里自己兜底，不依赖手动 bat。
        // 注意只杀这三个进程，不碰其它程序。
        private void OnApplicationQuit()
        {
            // Unity calls OnApplicationQuit once when the game exits; the log line is written
            // before the cleanup starts.
            Log.LogInfo("[FenreRen] 退出中——如果这条之后日志还在刷，说明有东西没清干净。");
            KillHelperProcesses();
        }

        /// <summary>
        /// Three levels of try/catch: one per process, one per name, and one around the whole
        /// routine. A failure at any level is logged as a warning and never escapes into the quit
        /// path.
        /// </summary>
        private static void KillHelperProcesses()
        {
            try
            {
                // Returns early only when the entry has been bound and is false; a null entry, for
                // example if Awake never bound it, still lets the cleanup run.
                if (KillHelpersOnExit != null && !KillHelpersOnExit.Value) return;
                // GetProcessesByName matches on the bare process name, without an .exe extension.
                string[] names = { "MusicListsGUI", "MusicProgressReader", "QmLyricsServer" };
                foreach (string name in names)
                {
                    try
                    {
                        // An empty array simply means nothing is running under that name, and the
                        // inner loop does nothing.
                        var found = System.Diagnostics.Process.GetProcessesByName(name);
                        foreach (var p in found)
                        {
                            // The using block disposes each Process handle whether Kill succeeds
                            // or throws.
                            using (p)
                            {
                                try
                                {
                                    p.Kill();
                                    // Waits at most 1500 ms for each process, so two running
                                    // instances of one name can delay quitting by up to 3 seconds.
                                    p.WaitForExit(1500);      // 给它一点点时间真的退出，别让 Steam 等着
                                    Log.LogInfo($"[FenreRen] 退出清理：已结束 {name}（pid {p.Id}）");
                                }
                                catch (System.Exception ex)
                                {
                                    // A failure for one process is logged, and the loop moves on
                                    // to the next instance.
                                    Log.LogWarning($"[FenreRen] 退出清理：{name} 结束失败 {ex.Message}");
                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A failed lookup for one name is logged, and the remaining names are
                        // still processed.
                        Log.LogWarning($"[FenreRen] 退出清理：{name} 查询失败 {ex.Message}");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Catches anything thrown outside the per-name handling, such as a failure while
                // reading the config entry.
                Log.LogWarning($"[FenreRen] 退出清理异常：{ex.Message}");
            }
        }
    }
}
