/*
 * Runs an in-game music panel as a Unity component: it searches songs, plays them, shows lyrics,
 * handles QR or clipboard login, and keeps a room's listen-together playback in step. Each Update
 * re-reads config, then polls the background tasks (search, stream URL, lyrics, QR login,
 * listen-together resolves), advances to the next track and drives host broadcasts. Only while the
 * panel is open does it also compute layout and hit-test the mouse and keyboard. Worker tasks
 * started with Task.Run write into pending fields, and the main thread collects them in the Poll
 * methods; _busy together with _taskKind lets only one search or URL request run at a time. Layout
 * rects are in unscaled panel units: OnGUI draws them under a scale matrix, and mouse input is
 * mapped into the same units by ToLocal, except for the login dialog, which uses screen pixels.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BepInEx.Logging;
using FenreRen.Core.Netease;
using FenreRen.Core.Qr;
using FenreRen.Core.Sources;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace FenreRen
{
    /// <summary>
    /// 游戏内音乐面板（IMGUI）。音源可切（网易云 / QQ 音乐，存 [音乐源]）。
    ///
    ///  F1/F2 开关面板（可配 [面板] Hotkey）；标题栏可拖动，Ctrl+滚轮 / 右下角拖拽可缩放（存 cfg）。
    ///  点搜索框或按 T 开始输入（支持中文/IME）；回车搜索 / Esc 结束输入。
    ///  登录窗有「从剪贴板导入」：扫码登不上时也能登录。
    /// </summary>
    internal sealed class MusicPanel : MonoBehaviour
    {
        /// <summary>
        /// Prefix added to this class's log messages so its lines can be picked out of the shared
        /// BepInEx log.
        /// </summary>
        private const string Tag = "[面板]";

        // 布局常量（IMGUI 坐标，基准尺寸，实际乘 _scale）
        private const float PanelW = 832f;
        /// <summary>
        /// Height of the body only; TotalH adds the Grip title bar, so the expanded panel is 696 +
        /// 26 = 722 base units, or about 1083 pixels at scale 1.5.
        /// </summary>
        private const float PanelH = 696f;
        /// <summary>
        /// Also serves as the whole height when collapsed and as the top offset where content
        /// starts in ComputeLayout.
        /// </summary>
        private const float Grip = 26f;   // 标题栏高度
        /// <summary>
        /// RowRect places row i at list top + 4 + i × 40 with height 38, so eight rows need 4 +
        /// 7×40 + 38 = 322 units, which fits inside the 328-unit list rect.
        /// </summary>
        private const float RowH = 40f;   // 列表每行占位
        /// <summary>
        /// _page moves in steps of this size, and _rFavBtn holds one heart or remove button per
        /// visible row, so both depend on it.
        /// </summary>
        private const int PageSize = 8;
        /// <summary>
        /// Size of the first search request; PollTask sets _hasMore only when a full batch of 40
        /// comes back, which is what lets paging past the end ask for more.
        /// </summary>
        private const int FetchLimit = 40;

        // 列表行里的封面
        private const float CoverSize = 30f;

        // 左侧音源栏 + 右侧「现在播放」
        private const float BigCover = 52f;   // 右侧现在播放的封面
        /// <summary>
        /// The right-hand content starts at nav x + NavW + 28, which is 14 + 96 + 28 = 138 base
        /// units.
        /// </summary>
        private const float NavW = 96f;        // 左侧音源栏宽度

        /// <summary>
        /// Bounds for the pure UI scale. The real _scale bounds are these times _dpi, so at 1440
        /// lines (dpi 1.333) the allowed range is about 1.13 to 2.4.
        /// </summary>
        private const float ScaleMin = 0.85f;
        private const float ScaleMax = 1.8f;

        // ==================== 状态 ====================
        private bool _open;
        /// <summary>
        /// While true, OnTextInput appends typed characters, and HandleKeyboard handles Backspace
        /// and Enter instead of the T shortcut.
        /// </summary>
        private bool _typing;
        /// <summary>
        /// Search text; OnTextInput stops appending at 40 characters.
        /// </summary>
        private string _keyword = "";
        /// <summary>
        /// Single status line shown under the search box; OnGUI draws it in the error style when it
        /// starts with one of the failure prefixes.
        /// </summary>
        private string _status = "面板就绪";
        /// <summary>
        /// Cached text from Client.LoginLine for the current source; RefreshLoginLine updates it.
        /// </summary>
        private string _loginLine = "";

        // 扫码登录
        private const string LoginUrlPrefix = "https://music.163.com/login?codekey=";
        /// <summary>
        /// While true, HandleMouse reacts only to the login dialog's buttons, HandleKeyboard only
        /// to Esc, and PollLogin does its work.
        /// </summary>
        private bool _loginOpen;
        private bool _isQqLogin;       // 当前登录对话框是给 QQ 音乐用的
        private bool _qqAppScan = true; // QQ：用 QQ 音乐 App 扫码（否则手机 QQ）
        private bool _loginAutoTried;   // 是否已自动弹过登录窗（最多一次）
        /// <summary>
        /// PollLogin polls only in states 2 and 3, so states 5, 6 and 7 stop polling until the
        /// dialog is refreshed; state 4 closes the dialog 1.8 s after _loginDoneAt.
        /// </summary>
        private int _loginState;       // 1=取key 2=待扫 3=已扫待确认 4=成功 5=过期 6=风控 7=出错
        private string _loginMsg = "";
        /// <summary>
        /// Full text encoded into the Netease QR texture: LoginUrlPrefix followed by the key
        /// returned by the server.
        /// </summary>
        private string _qrText = "";
        private string _qrKey = "";
        /// <summary>
        /// Written by the poll worker and applied to the client only when ApplyQrResult or
        /// ApplyQqResult sees a success state.
        /// </summary>
        private string _qrCookie = "";
        private QrState _qrResult = QrState.Error;
        private QqLoginResult.QqLoginState _qqResult = QqLoginResult.QqLoginState.Error;
        /// <summary>
        /// StartLogin resets this to null, so the "??" fallbacks in status messages apply when no
        /// error text came back.
        /// </summary>
        private string _qrError = "";
        private byte[] _qrPng;         // QQ 音乐：后端直接给的二维码 PNG
        /// <summary>
        /// Built on the main thread in PollLogin and destroyed in StartLogin and CloseLogin, so at
        /// most one QR texture is kept.
        /// </summary>
        private Texture2D _qrTex;
        /// <summary>
        /// Holds one QR worker at a time; PollLogin clears it when done, and StartPoll is only
        /// called while it is null.
        /// </summary>
        private Task _qrTask;
        private int _qrTaskKind;       // 1=取二维码 2=轮询
        /// <summary>
        /// Earliest time for the next poll; PollLogin compares it with Time.unscaledTime, so
        /// polling keeps running when the game is paused.
        /// </summary>
        private float _nextPollAt;
        /// <summary>
        /// Time of the last success; PollLogin uses it to close the dialog a moment later.
        /// </summary>
        private float _loginDoneAt;

        // 结果列表
        private readonly List<SongInfo> _songs = new List<SongInfo>();
        private int _page;             // 当前页起始下标，8 的倍数
        /// <summary>
        /// Reset in every UpdateMouse, then used by HandleMouse for Ctrl+wheel zoom or list paging.
        /// </summary>
        private int _pendingScroll;    // 本帧滚轮方向（-1 上 / 1 下）

        // 续拉状态：翻到末页时再拉下一批拼进列表
        private string _kw = "";
        /// <summary>
        /// Advanced by the search workers by the number of songs returned, so the next load-more
        /// asks from where the last batch ended.
        /// </summary>
        private int _offSearch;        // 下一次 search 的起始 offset
        private bool _hasMore;         // 上一次没返回满一批 = 没有更多了
        private const int MoreBatch = 40;   // 每次续拉的条数

        // 收藏 / 搜索历史
        private readonly List<SongInfo> _favorites = new List<SongInfo>();
        /// <summary>
        /// Past searches from LibraryStore; when it is not empty, TagLabel shows these instead of
        /// the built-in presets.
        /// </summary>
        private readonly List<string> _history = new List<string>();
        /// <summary>
        /// Starts true so the RefreshLibrary call in Awake loads favourites and history once; later
        /// reloads happen only after this is set again.
        /// </summary>
        private bool _libDirty = true;
        /// <summary>
        /// Shared empty list that ActiveSongs returns in queue view when MusicSync is absent;
        /// nothing in this class adds to it.
        /// </summary>
        private static readonly List<SongInfo> _emptySongs = new List<SongInfo>();

        /// <summary>
        /// Player component added in Awake; many handlers return early when it is null.
        /// </summary>
        private MusicPlayer _player;
        // 懒建：首次访问 Client 时才创建
        private MusicSources _client;
        /// <summary>
        /// Each read pushes the current quality setting into the client, so a config change takes
        /// effect on the next request without recreating it.
        /// </summary>
        private MusicSources Client
        {
            get
            {
                // Created on first use and disposed in OnDestroy.
                if (_client == null) _client = new MusicSources();
                // 每次访问同步最新的「音质档位」配置
                try { _client.QualityLevel = Plugin.QualityLevel != null ? Plugin.QualityLevel.Value : 0; } catch { }
                return _client;
            }
        }

        // 自动下一首：面板里点行启动的一轮播放会记录列表+下标(_autoList/_autoIndex)，
        // 播放结束自动接下一下标，放到末尾停。
        private int _view;   // 0=搜索结果 1=收藏 2=一起听队列
        /// <summary>
        /// Copy of the list at the moment a row was clicked, so a new search does not change what
        /// auto-advance walks through.
        /// </summary>
        private readonly List<SongInfo> _autoList = new List<SongInfo>();
        /// <summary>
        /// Position in _autoList of the current track; used when the current song's key is not
        /// found in the list.
        /// </summary>
        private int _autoIndex = -1;
        /// <summary>
        /// AutoAdvance treats a change from playing to not playing as a possible track end; pause
        /// and stop clear this so they are not read as an end.
        /// </summary>
        private bool _wasPlaying;
        private float _playEndGrace;  // ≤0 才会挑新歌，避免重复接歌
        /// <summary>
        /// Set when an automatic next track was wanted while another request was busy; AutoAdvance
        /// retries once _busy clears.
        /// </summary>
        private bool _pendingAdvance;
        /// <summary>
        /// Last playback position seen while playing; it is the only way to tell a finished track
        /// from a stopped one after the player resets its time.
        /// </summary>
        private float _lastPlayTime;   // 上一帧播放位置
        /// <summary>
        /// Overwritten from the RepeatOne config entry every Update.
        /// </summary>
        internal bool RepeatOne;       // 单曲循环：自动接歌时重播当前歌

        // ==================== 音源（可切） ====================
        private Platform _platform;   // 当前音源；保存到 [音乐源] Platform

        // ==================== 后台任务 ====================
        private Task _task;
        private int _taskKind;            // 1=搜索 2=取播放地址 3=续拉下一批 4=客机点歌（先取流再发队列）
        /// <summary>
        /// The fields below are written by the worker for _task and read by PollTask after the task
        /// completes.
        /// </summary>
        private List<SongInfo> _pendingSongs;
        private SongUrlResult _pendingUrl;
        private SongInfo _pendingSong;
        private string _pendingRequester;
        private string _taskError;
        /// <summary>
        /// True from the start of a search, load-more, URL fetch or queue request until PollTask
        /// finishes with it; StartSearch, StartLoadMore, PlaySong and QueueSong refuse to start
        /// while it is set.
        /// </summary>
        private bool _busy;
        private bool _queueFallback;       // 这次播放来自点歌队列：房主取不到流时可退回点歌人直链
        private string _queueUrlFallback = "";
        /// <summary>
        /// Only changes the status text shown when playback starts; PollTask clears it.
        /// </summary>
        private bool _soloPlay;            // 房主没装模组，只在本机播放
        private bool _remoteFollow;        // 当前播放是跟随房主本地模式的歌，播完不续播
        private SongInfo _remoteSong;      // 当前跟随曲目
        /// <summary>
        /// Stream URL for _remoteSong; HandleLocalSync and HandleRemoteSeek reload from it when a
        /// soft seek is not enough.
        /// </summary>
        private string _remoteUrl = "";

        // 一起听：无直链时自己搜（后台线程写，主线程读）
        private volatile bool _rrDone;
        /// <summary>
        /// Incremented for each resolve request; a result whose sequence no longer matches is
        /// dropped, so only the newest broadcast starts playback.
        /// </summary>
        private int _rrSeq;
        private int _rrDoneSeq;
        private SongInfo _rrSong;
        private string _rrUrl = "";
        /// <summary>
        /// Host position the resolved song should start from.
        /// </summary>
        private float _rrStartAt;

        // ==================== 一起听（本地模式 → 广播） ====================
        private string _bcKey = "";
        /// <summary>
        /// Set on the main thread when a resolve starts; _bcHaveResult is set by the worker when it
        /// finishes.
        /// </summary>
        private bool _bcResolving;
        private bool _bcHaveResult;
        /// <summary>
        /// Last play state that was broadcast, so pause and resume messages go out only when it
        /// changes.
        /// </summary>
        private bool _bcWasPlaying;
        /// <summary>
        /// Remembers that broadcasting was active, so a single stop is sent when it turns off.
        /// </summary>
        private bool _bcWasOn;
        private SongInfo _bcSong;
        private string _bcUrl = "";
        private SongInfo _bcResultSong;
        private string _bcResultUrl = "";
        /// <summary>
        /// Time of the next periodic position sync, kept 3 s apart.
        /// </summary>
        private float _bcNextSync;
        /// <summary>
        /// Listener count from the previous frame; -1 means not counted yet, so the first count is
        /// not logged as someone joining.
        /// </summary>
        private int _bcCrowd = -1;
        /// <summary>
        /// Time when the current song should be sent again for a new listener; 0 means nothing is
        /// scheduled.
        /// </summary>
        private float _bcRebroadcastAt;

        // 跟随方的进度校准
        private float _lastReloadAt;
        /// <summary>
        /// Limits full reloads in HandleLocalSync to two; HandleRemoteStop and PlaySongWithUrl
        /// reset it.
        /// </summary>
        private int _reloadTries;
        /// <summary>
        /// Last host position received and the local time it arrived; together they give an
        /// estimate of the host's current position.
        /// </summary>
        private float _lastSyncSec;
        private float _lastSyncAt;
        /// <summary>
        /// Whether a clip was loaded last frame, so TickRemoteCatchUp acts only on the frame a clip
        /// appears.
        /// </summary>
        private bool _hadClip;

        // ==================== 输入 ====================
        private Keyboard _textKb;       // 订阅了 onTextInput 的键盘
        private Vector2 _mousePos;     // GUI 坐标（左上原点）
        private bool _mouseValid;
        private bool _clicked;         // 本帧左键按下
        private bool _held;            // 左键是否按住
        private Vector2 _lm;           // 局部坐标 = (mouse - panelPos) / scale，点击测试用

        // 面板位置 / 缩放（拖动、Ctrl+滚轮、拖拽缩放手柄）
        private Vector2 _panelPos;
        private bool _collapsed;
        private bool _dragging;
        private Vector2 _dragGrab;     // 按下时鼠标相对面板左上角的偏移
        private bool _resizing;
        /// <summary>
        /// Scale and mouse position when the resize drag began; HandleMouse measures the drag
        /// relative to these.
        /// </summary>
        private float _resizeBaseScale;
        private Vector2 _resizeGrabPos;
        private float _scale = 1f;
        /// <summary>
        /// Screen height / 1080, clamped to 1–2.4, which is multiplied into the saved pure UI
        /// scale.
        /// </summary>
        private float _dpi = 1f;
        /// <summary>
        /// -1 until Awake; UpdateRest compares it with Screen.height to notice resolution changes.
        /// </summary>
        private int _screenH = -1;

        // 鼠标接管（面板打开时解锁光标；关闭时恢复）
        private bool _cursorOwned;
        /// <summary>
        /// The game's cursor state, saved by OwnCursor and put back by ReleaseCursor.
        /// </summary>
        private CursorLockMode _prevLock;
        private bool _prevVisible;

        // ==================== 界面样式 ====================
        // 用代码生成有圆角 + 描边的纹理，做成标准控件体系：卡片 / 输入框 /
        // 次要按钮 / 主按钮 / chip / 徽标 / 进度条。
        // 圆角遮罩用 SDF 圆角矩形 + 1px 线性抗锯齿。
        private Font _font;                // 系统字体（创建失败为 null，走 GUIStyle 默认字体）
        private GUIStyle _sPanel;          // 容器：16px 圆角 + 描边
        private GUIStyle _sPanelThin;      // 折叠后的标题条：8px 圆角
        private GUIStyle _sShadow;         // 容器外扩 8px 的投影
        private GUIStyle _sCard;           // 卡片：12px 圆角 + 描边
        private GUIStyle _sField;          // 输入框：10px 圆角
        private GUIStyle _sFieldFocus;     // 输入框聚焦态描边：accent 色
        private GUIStyle _sBar;            // 底部播放控制条：14px 圆角
        private GUIStyle _sBtn;            // 次要按钮：9px 圆角
        private GUIStyle _sBtnHi;
        private GUIStyle _sBtnOff;         // 禁用态
        private GUIStyle _sPrimary;        // 主按钮：accent 填底
        private GUIStyle _sPrimaryHi;
        private GUIStyle _sChip;           // chip：13px 圆角
        private GUIStyle _sChipHi;
        private GUIStyle _sRowHi;          // hover 行高亮
        private GUIStyle _sRowPlay;        // 正在播放的行
        private GUIStyle _sBadge;          // 状态小徽标
        private GUIStyle _sCover;          // 封面占位块
        // 文字
        private GUIStyle _h1, _sub, _body, _bodyHi, _dim, _placeholder, _tiny;
        private GUIStyle _rowText, _rowTextHi, _artist, _dur, _statusOk, _statusErr;
        private GUIStyle _hintCenter, _stateRight, _timeText, _barDim;
        private GUIStyle _btnText, _btnTextOff, _btnTextPrimary, _btnTextSmall, _chipText, _badgeOk, _badgeBusy;
        private GUIStyle _sLight;          // 白底容器（二维码盖在上面）
        private GUIStyle _loginStatus, _loginStatusHint;
        private Texture2D _texDivider, _texAccent, _texProgBg, _texProgFill, _texCoverEmpty, _texDot;
        private Texture2D _loginMask;      // 登录态全屏遮罩
        /// <summary>
        /// Every texture made by RoundTex and FlatTex is added here, so RebuildStyles and OnDestroy
        /// can destroy them; QR textures are kept separately.
        /// </summary>
        private readonly List<Texture2D> _texs = new List<Texture2D>();
        /// <summary>
        /// Set at the start of EnsureStyles, so a failing build is not retried each frame;
        /// RebuildStyles clears it to build again.
        /// </summary>
        private bool _styleReady;
        /// <summary>
        /// Hex forms of the accent and faint colours, computed in EnsureStyles for inline rich-text
        /// colour tags.
        /// </summary>
        private string _accentHex = "#ffffff";   // 富文本 <color> 标签用
        private string _faintHex = "#808080";

        // 歌词热键和面板热键同键会自相矛盾（按一次又关又开），启动时算一次
        private bool _lyricHotkeyDead;      // 整个歌词热键无效（没配/与面板热键冲突）
        private bool _lyricHotkeyCollides;  // 它本来有效，只是跟面板热键撞了

        // ==================== 配色 ====================
        private Palette _pal;          // 当前配色
        private int _themeIdx;
        private CoverCache _covers;    // 歌曲封面缩略图

        // ==================== 每帧布局矩形（基准尺寸，左上原点） ====================
        private Rect _rPanel, _rTitle, _rArtist, _rBadge, _rTheme, _rHeaderLine;
        private Rect _rSearch, _rSearchBtn, _rClear, _rStatus;
        private Rect _rCover;
        /// <summary>
        /// One chip rect per preset slot; slots without a label get Rect.zero.
        /// </summary>
        private readonly Rect[] _rPreset = new Rect[Presets.Length];
        private Rect _rGrip, _rClose, _rCollapse, _rZoomIn, _rZoomOut, _rResize;
        // 左侧音源栏
        private Rect _rNav;                 // 侧边栏容器
        private readonly Rect[] _rNavItem = new Rect[Platforms.All.Length];   // 每个音源一个按钮
        private Rect _rNavLine;            // 侧边栏与右侧内容的竖分隔
        // 歌词配置行
        private Rect _rLyricPos, _rLyricColor, _rLyricSize, _rLyricHeight, _rLyricEdge, _rLyricDist, _rLyricBright, _rLyricFont, _rLyricDepth;
        /// <summary>
        /// While open, HandleMouse stops after list paging, so search, settings, nav and row clicks
        /// are ignored.
        /// </summary>
        internal bool StylePickerOpen;     // 歌词样式选择器是否展开

        // 本地模式：跟随 MusicListsGUI 正在播的那首
        internal bool LocalMode;

        // 灵动岛预览截止时间
        private float _islandPreviewUntil;

        /// <summary>
        /// The fields below are read and set by other components; Update refreshes FxIndex,
        /// IslandOn and ColorFromStyle from config every frame.
        /// </summary>
        internal int FxIndex;  // 当前歌词特效下标（0=关）
        internal bool IslandOn;   // 灵动岛开关
        internal bool IslandShow;   // 是否在显示灵动岛
        internal bool IslandLocal;  // 显示的是本地模式跟随的歌（不是自己播的）
        internal string IslandTitle = "";
        internal string IslandArtist = "";
        internal string IslandLyric = "";
        /// <summary>
        /// -1 lets OnGUI draw this panel; any other value makes OnGUI return at once, and values 0
        /// or 2 and above also stop HandleMouse after the chrome and zoom handling.
        /// </summary>
        internal int UiPage = -1;
        internal bool ColorFromStyle = true;

        private Rect _rList, _rPrev, _rNext, _rPageInfo;
        private Rect _rBar, _rProgress, _rPause, _rStop, _rRepeat;
        private Rect _rVolDown, _rVolUp, _rVolText;
        private Rect _rTime, _rHint;
        /// <summary>
        /// Filled as a side effect of RowRect, so each entry holds the position from the last
        /// RowRect call for that row.
        /// </summary>
        private readonly Rect[] _rFavBtn = new Rect[PageSize];   // 每行一个，和列表行下标一一对应
        private Rect _rFavNav;                   // 左侧「收藏」按钮
        private Rect _rQueueNav;                 // 左侧「一起听」队列按钮
        // 登录窗（屏幕坐标）
        private Rect _rLoginCard, _rLoginQr, _rLoginRefresh, _rLoginClip, _rLoginClose, _rLoginLogout, _rLoginMode;
        /// <summary>
        /// Set in Awake so other components can reach this panel.
        /// </summary>
        internal static MusicPanel Active;

        // 性能采样
        private int _perfFrames;
        private float _perfTime;
        private float _perfWorst = 999f;
        private float _lyricMs;

        // 歌词获取
        private Task _lyricTask;
        private SongInfo _lyricSong;
        private LyricResult _lyricResult;

        /// <summary>
        /// Built-in search words, shown as chips only while the search history is empty.
        /// </summary>
        private static readonly string[] Presets = new string[] { "雨爱", "下雨天", "江南", "晴天" };

        internal bool IsBusy { get { return _busy; } }

        /// <summary>切换灵动岛，打开时顺带预览几秒。</summary>
        internal void ToggleIsland()
        {
            // With no config entry the result is always "on" and nothing is saved; otherwise the
            // saved value is flipped. Turning it on shows the preview for 4 seconds through
            // UpdateIsland.
            bool on = Plugin.IslandEnabled == null || !Plugin.IslandEnabled.Value;
            if (Plugin.IslandEnabled != null) Plugin.IslandEnabled.Value = on;
            IslandOn = on;
            if (on) _islandPreviewUntil = Time.unscaledTime + 4f;
            _status = "灵动岛：" + (on ? "开" : "关");
            Log.LogInfo(Tag + " 灵动岛 " + (on ? "开" : "关"));
        }

        /// <summary>
        /// Stores which in-game page is showing; OnGUI and HandleMouse change their behaviour based
        /// on it.
        /// </summary>
        internal void SetUiPage(int page) { UiPage = page; }

        /// <summary>本地模式开关：开了之后跟随 MusicListsGUI 正在播的歌。</summary>
        internal void ToggleLocalMode()
        {
            // The mode flips whether or not the bridge is alive; the bridge only changes the
            // status and log text.
            LocalMode = !LocalMode;
            LocalBridge b = LocalBridge.Instance;
            if (!LocalMode)
            {
                _status = "本地模式：已关闭";
                Log.LogInfo(Tag + " 本地模式 关");
                return;
            }
            if (b == null || !b.Alive)
            {
                _status = "本地模式已开，但没检测到 MusicListsGUI（127.0.0.1:8765–8775）";
                Log.LogInfo(Tag + " 本地模式 开，未发现 MusicListsGUI");
                return;
            }
            _status = "本地模式：跟随 " + b.Title + " - " + b.Artist;
            Log.LogInfo(Tag + " 本地模式 开：" + b.Title + " - " + b.Artist + "（端口 " + b.Port
                + "，歌词 " + ((String.IsNullOrEmpty(b.Lrc)) ? "无" : "有") + "）");
        }

        /// <summary>
        /// Any exception from LyricColors is swallowed, leaving the status unchanged.
        /// </summary>
        internal void ApplyStyleColor(int i)
        {
            // 只换配色，动效保持当前样式
            try
            {
                LyricColors.ApplyColor(i);
                // Update sets ColorFromStyle from the LyricColorFromStyle config entry every
                // frame, so this value lasts until the next Update.
                ColorFromStyle = false;
                // Guards the preset lookup so an index outside the table shows "?" instead of
                // throwing.
                string nm = (i >= 0 && i < LyricColors.Presets.Length) ? LyricColors.Presets[i].Name : "?";
                _status = "歌词配色 → " + nm +"（动效保持当前样式）";
                Log.LogInfo(Tag + " 歌词配色 → " + nm);
            }
            catch { }
        }

        internal void UseStyleColor()
        {
            // 回到「色随样式走」——把配色交还给当前样式的预设色
            try { LyricColors.UseStyleColor(); ColorFromStyle = true; _status = "配色已交还给样式"; Log.LogInfo(Tag + " 配色跟随样式"); } catch { }
        }

        /// <summary>
        /// The clamp to 0–10 matches the 11 entries of FxLabels; the value is saved to config and
        /// also kept in FxIndex.
        /// </summary>
        internal void SetFx(int i)
        {
            // 歌词特效：保存到 [歌词] LyricFxMode
            try { i = Mathf.Clamp(i, 0, 10); if (Plugin.LyricFxMode != null) Plugin.LyricFxMode.Value = i; FxIndex = i; _status = i <= 0 ? "歌词特效已关闭" : "歌词特效 → " + FxLabel(i); Log.LogInfo(Tag + " 歌词特效 → " + i + " " + FxLabel(i)); } catch { }
        }

        /// <summary>
        /// Indexes outside the table show the raw number.
        /// </summary>
        private static string FxLabel(int i) { return (i < 0 || i >= FxLabels.Length) ? i.ToString() : FxLabels[i]; }

        /// <summary>
        /// Index 0 means effects off; the other entries are the effect names SetFx shows.
        /// </summary>
        private static readonly string[] FxLabels = new string[]
        {
            "关",
            "星尘",
            "花火",
            "绘光",
            "时计",
            "回环",
            "心象",
            "脉冲",
            "波纹",
            "极光",
            "流星",
        };

        // ==================== 生命周期 ====================
        private static ManualLogSource Log { get { return Plugin.Log; } }

        /// <summary>
        /// Order matters: the player and cover cache are added and theme, source and scale are set
        /// before the first Update, and RefreshLibrary runs last while _libDirty is still true.
        /// </summary>
        void Awake()
        {
            Active = this;
            _player = gameObject.AddComponent<MusicPlayer>();
            // MP3 回退：临时把音质压到 3 档再取一次直链
            MusicPlayer.Mp3FallbackAsync = delegate (SongInfo target) {
                MusicSources src = Client;
                if (src == null || target == null) return Task.FromResult<string>(null);
                return Task.Run(() => {
                    int prev = src.QualityLevel;
                    try { src.QualityLevel = 3; SongUrlResult r = src.GetUrlAsync(target).GetAwaiter().GetResult(); return (r != null && r.Ok) ? r.Url : null; }
                    catch { return null; }
                    finally { src.QualityLevel = prev; }
                });
            };
            _covers = gameObject.AddComponent<CoverCache>();
            // Clamped so an out-of-range saved theme still picks a valid palette.
            _themeIdx = Mathf.Clamp(Plugin.Theme.Value, 0, Palettes.Count - 1);
            _pal = Palettes.Get(_themeIdx);
            _platform = Platforms.FromInt(Plugin.SourcePlatform.Value);

            _screenH = Screen.height;
            // 屏幕高度异常小时不乘分辨率系数
            bool mobile = _screenH < 480;
            // Examples: 1440 lines gives 1.333, 720 is clamped up to 1, 2160 gives 2.
            _dpi = Mathf.Clamp(_screenH / 1080f, 1f, 2.4f);
            // With a saved scale of 1.2 at 1440 lines, _scale becomes 1.2 × 1.333 = 1.6, inside
            // the bounds of about 1.13 to 2.4.
            _scale = mobile
                ? Mathf.Clamp(Plugin.PanelScale.Value, ScaleMin, ScaleMax)
                : Mathf.Clamp(Plugin.PanelScale.Value * _dpi, ScaleMin * _dpi, ScaleMax * _dpi);
            Log.LogInfo(Tag + " 屏幕 " + Screen.width + "x" + _screenH + " · 分辨率系数 " + _dpi.ToString("F2")
                + " · 面板缩放 " + _scale.ToString("F2") + "（约 " + Mathf.RoundToInt(PanelW * _scale) + "x" + Mathf.RoundToInt(TotalH * _scale) + " 像素）");

            _collapsed = Plugin.PanelCollapsed.Value;

            // 歌词热键不能和面板热键相同（否则按一次歌词又关又开），启动时定一次
            string lyricKey = NormalizeKeys(Plugin.LyricKey != null ? Plugin.LyricKey.Value : "");
            string panelKey = NormalizeKeys(PanelKeyCfg);
            HashSet<string> lyricSet = SplitKeys(lyricKey);
            HashSet<string> panelSet = SplitKeys(panelKey);
            bool collides = false;
            // Any single shared key name counts as a collision, even if the other names differ.
            foreach (string k in lyricSet) if (panelSet.Contains(k)) { collides = true; break; }
            // An empty lyric key list or a collision disables the lyric hotkey for the whole
            // session; only the collision case is logged in Start.
            _lyricHotkeyDead = lyricSet.Count == 0 || collides;
            _lyricHotkeyCollides = lyricSet.Count > 0 && collides;

            // Loads favourites and history for the first draw.
            RefreshLibrary();   // 收藏 / 搜索历史初始化
        }

        /// <summary>
        /// 收到房主的「开始播放」：本地模式同一首重复下发时只校准进度；
        /// 带直链就直接起播，没有直链就按歌名/歌手自己搜一版同样的歌。
        /// </summary>
        void HandleRemotePlay(SongInfo song, string url, float startAt)
        {
            // Called from a MusicSync event; nothing happens without a player or song.
            if (_player == null || song == null) return;
            MusicSync sync = MusicSync.Instance;
            // True when the host marked this play as coming from its local mode.
            bool local = sync != null && sync.LastPlayLocal;
            // A repeat of the same song is matched by key, or by exact name and artists, because a
            // song found by PollRemoteResolve can carry a different key from the host's.
            bool same = _remoteFollow && local && _remoteSong != null && _player.HasClip
                && (string.Equals(_remoteSong.Key, song.Key, StringComparison.Ordinal)
                    || (string.Equals(_remoteSong.Name, song.Name, StringComparison.Ordinal)
                        && string.Equals(_remoteSong.Artists, song.Artists, StringComparison.Ordinal)));
            if (same)
            {
                // Recording the sync time lets TickRemoteCatchUp estimate the host's position
                // later.
                _lastSyncSec = startAt;
                _lastSyncAt = Time.unscaledTime;
                float diff = Mathf.Abs(_player.Time - startAt);
                // Drift of 1.5 s or less is ignored; beyond that a soft seek is tried, and if the
                // player cannot seek and a URL came with the message, the song is reloaded at the
                // host's position.
                if (diff > 1.5f)
                {
                    Log.LogInfo(Tag + " 一起听（本地）：重复下发，校准 " + diff.ToString("F1") + "s");
                    if (!_player.SeekTo(startAt) && !string.IsNullOrEmpty(url)) _player.Play(song, url, startAt);
                }
                return;
            }

            // Only plays marked local keep _remoteFollow set, which makes NextCore wait for the
            // host instead of advancing.
            _remoteFollow = local;
            _remoteSong = song;
            _remoteUrl = url ?? "";
            // With a URL the song starts right away at the host's position and lyrics are fetched.
            if (!string.IsNullOrEmpty(url))
            {
                Log.LogInfo(Tag + " 一起听：同步播放 " + song.Name + " - " + song.Artists + (_remoteFollow ? "（本地模式·含直链）" : ""));
                _status = (_remoteFollow ? "一起听（本地）：" : "一起听：") + song.Name;
                _player.Play(song, url, startAt);
                StartLyricFetch(song);
                return;
            }
            // Without a URL the song is looked up with this client's own account;
            // PollRemoteResolve starts it later.
            Log.LogInfo(Tag + " 一起听：无直链，自行搜索 " + song.Name + " - " + song.Artists);
            _status = "一起听：正在找「" + song.Name + "」…";
            StartRemoteResolve(song, startAt);
        }

        /// <summary>按房主选的音源搜同一首歌并取直链（后台线程）。</summary>
        void StartRemoteResolve(SongInfo song, float startAt)
        {
            // The sequence number ties the result to this request so an older search cannot start
            // playback after a newer one.
            int seq = ++_rrSeq;
            _rrDone = false;
            _rrSong = null;
            _rrUrl = "";
            _rrStartAt = startAt;
            // The worker searches the host's source for "name artists", 12 results from offset 0,
            // picks a match, and fetches a URL only if the result code is 200 and the URL is not
            // empty.
            Task.Run(delegate
            {
                SongInfo found = null;
                string foundUrl = "";
                try
                {
                    List<SongInfo> songs = Client.SearchAsync(song.Platform, song.Name + " " + song.Artists, 12, 0).GetAwaiter().GetResult();
                    found = PickBestMatch(songs, song.Name, song.Artists, song.DurationMs);
                    if (found != null)
                    {
                        SongUrlResult u = Client.GetUrlAsync(found).GetAwaiter().GetResult();
                        if (u != null && u.Code == 200 && !string.IsNullOrEmpty(u.Url)) foundUrl = u.Url;
                    }
                }
                catch (Exception e) { Log.LogWarning(Tag + " 一起听：搜索失败 " + e.Message); }
                // Results are written before _rrDone so the main thread sees complete data once it
                // reads the flag.
                _rrSong = found;
                _rrUrl = foundUrl;
                _rrStartAt = startAt;
                _rrDoneSeq = seq;
                _rrDone = true;
            });
        }

        /// <summary>跟随中刚加载出音频：补跳到房主现在的进度（不重下）。</summary>
        void TickRemoteCatchUp()
        {
            // Runs every frame, but acts only on the frame a clip first appears while following
            // local mode, and only after a sync has been received.
            MusicPlayer p = _player;
            bool hasClip = p != null && p.HasClip && _remoteFollow;
            if (hasClip && !_hadClip && _lastSyncAt > 0f)
            {
                // Example: a sync reported 30 s four seconds ago, so the estimate is 34 s; a
                // player at 0.2 s is 33.8 s off, more than 0.6 s, so it seeks.
                float est = _lastSyncSec + (Time.unscaledTime - _lastSyncAt);
                float diff = Mathf.Abs(p.Time - est);
                if (diff > 0.6f) p.SeekTo(est);
                Log.LogInfo(Tag + " 一起听（本地）：加载完成，补跳到 " + est.ToString("F1") + "s（差 " + diff.ToString("F1") + "s）");
            }
            // Updated every frame, so the jump happens once per loaded clip.
            _hadClip = hasClip;
        }

        void PollRemoteResolve()
        {
            // Clearing the flag first means each finished resolve is handled once.
            if (!_rrDone) return;
            _rrDone = false;
            if (_rrDoneSeq != _rrSeq) return;  // 已有更新的广播覆盖
            // With no match or no URL nothing plays; only the status changes.
            if (_rrSong == null || string.IsNullOrEmpty(_rrUrl))
            {
                _status = "一起听：本机找不到这首歌（仅同步歌词）";
                Log.LogWarning(Tag + " 一起听：本机没有可播的同版本 → 只显示歌词");
                return;
            }
            Log.LogInfo(Tag + " 一起听：自行匹配到 " + _rrSong.Name + " - " + _rrSong.Artists);
            // The matched song and URL replace the host's, so later reloads in HandleLocalSync and
            // HandleRemoteSeek use a URL this client can play.
            _remoteSong = _rrSong;
            _remoteUrl = _rrUrl;
            _status = "一起听：" + _rrSong.Name;
            _player.Play(_rrSong, _rrUrl, _rrStartAt);
            StartLyricFetch(_rrSong);
        }

        /// <summary>房主本地模式的周期同步：对齐暂停状态和进度，偏差大时整曲重载。</summary>
        void HandleLocalSync(float seconds, bool playing)
        {
            // The sync time is recorded even when not following or without a clip, so
            // TickRemoteCatchUp has fresh data once the clip loads.
            MusicPlayer p = _player;
            _lastSyncSec = seconds;
            _lastSyncAt = Time.unscaledTime;
            if (p == null || !_remoteFollow || !p.HasClip) return;
            // Pause state is matched first, so a paused host only toggles pause and never triggers
            // a seek.
            if (playing != p.IsPlaying)
            {
                p.TogglePause();
                Log.LogInfo(Tag + " 一起听（本地）：" + (playing ? "继续" : "暂停"));
            }
            if (!playing) return;
            float diff = Mathf.Abs(p.Time - seconds);
            // Up to 0.35 s of drift is accepted.
            if (diff <= 0.35f) return;
            // A full reload needs more than 2.5 s of drift, a known song and URL, fewer than two
            // earlier reloads and 20 s since the last one. Example: a first drift of 3.1 s
            // reloads; another within 20 s falls back to a soft seek.
            if (diff > 2.5f && _remoteSong != null && !string.IsNullOrEmpty(_remoteUrl) && _reloadTries < 2 && Time.unscaledTime - _lastReloadAt > 20f)
            {
                _reloadTries++;
                _lastReloadAt = Time.unscaledTime;
                Log.LogInfo(Tag + " 一起听（本地）：偏差 " + diff.ToString("F1") + "s，整曲重载到 " + seconds.ToString("F1") + "s（第 " + _reloadTries + " 次）");
                p.Play(_remoteSong, _remoteUrl, seconds);
                return;
            }
            // If the soft seek fails, this sync only logs; a later sync may reload.
            if (!p.SeekTo(seconds))
                Log.LogWarning(Tag + " 一起听（本地）：软跳未生效（流式音频不可跳），等下次重载");
        }

        // ==================== 一起听 · 本地模式 → 广播（房主） ====================
        void TickLocalBroadcast()
        {
            // Called from UpdateRest every frame, including while the panel is closed.
            MusicSync sync = MusicSync.Instance;
            LocalBridge bridge = LocalBridge.Instance;
            // The host relays the LocalBridge song only when it is in a room with sync on, the
            // bridge is alive, its own player has no clip and the follow option is not off.
            bool active = LocalMode && sync != null && sync.InRoom && sync.IsHost && sync.Enabled
                && bridge != null && bridge.Alive
                && (_player == null || !_player.HasClip)
                && (Plugin.SyncLocalFollow == null || Plugin.SyncLocalFollow.Value);
            if (!active)
            {
                // When leaving the active state, one stop is broadcast, then all broadcast state
                // is reset so the next activation resolves the song again.
                if (_bcWasOn && sync != null && sync.CanBroadcast) sync.BroadcastStop();
                _bcWasOn = false;
                _bcKey = "";
                _bcSong = null;
                _bcUrl = "";
                _bcResolving = false;
                _bcHaveResult = false;
                _bcCrowd = -1;
                _bcRebroadcastAt = 0f;
                return;
            }
            _bcWasOn = true;

            // 有人新进房：稍等一下补发当前歌曲
            int crowd = sync.ListenerCount;
            // When the listener count grows and a song is known, a repeat broadcast is scheduled
            // 1.2 s later; on the first active frame _bcSong is null, so nothing is scheduled.
            if (crowd > _bcCrowd)
            {
                if (_bcSong != null) _bcRebroadcastAt = Time.unscaledTime + 1.2f;
                if (_bcCrowd >= 0 && _bcSong != null)
                    Log.LogInfo(Tag + " 有人新进房（" + crowd + " 人），准备补发当前歌曲");
            }
            _bcCrowd = crowd;

            string key = bridge.SongKey;
            // An empty key clears _bcKey so the same song resolves again once a key returns; this
            // return also skips pause and position syncs for the frame.
            if (string.IsNullOrEmpty(key))
            {
                _bcKey = "";
                return;
            }

            // A key change during a resolve waits: _bcKey still holds the old key, so the next
            // frame after the result arrives starts the new resolve.
            if (key != _bcKey && !_bcResolving)
            {
                _bcKey = key;
                _bcResolving = true;
                _bcHaveResult = false;
                string title = bridge.Title;
                string artist = bridge.Artist;
                double lenMs = bridge.LengthMs;
                Platform plat = GuessPlatform(bridge.Source);
                string kw = (title + " " + artist).Trim();
                Log.LogInfo(Tag + " 本地模式 → 一起听：解析「" + kw + "」");
                // The worker searches 12 results on the guessed source and scores them against the
                // bridge's title, artist and length.
                Task.Run(() =>
                {
                    SongInfo found = null;
                    string foundUrl = "";
                    try
                    {
                        found = PickBestMatch(Client.SearchAsync(plat, kw, 12, 0).GetAwaiter().GetResult(), title, artist, lenMs);
                        if (found != null)
                        {
                            SongUrlResult u = Client.GetUrlAsync(found).GetAwaiter().GetResult();
                            if (u != null && u.Code == 200 && !string.IsNullOrEmpty(u.Url)) foundUrl = u.Url;
                        }
                    }
                    catch (Exception e) { Log.LogWarning(Tag + " 本地模式解析失败：" + e.Message); }
                    _bcResultSong = found;
                    _bcResultUrl = foundUrl;
                    _bcHaveResult = true;
                });
            }

            // When no match is found, a song built from the bridge's own data is sent with an
            // empty URL, so listeners search for it themselves.
            if (_bcResolving && _bcHaveResult)
            {
                _bcResolving = false;
                _bcHaveResult = false;
                SongInfo song = _bcResultSong;
                if (song == null)
                {
                    song = new SongInfo
                    {
                        Name = bridge.Title,
                        Artists = bridge.Artist,
                        Platform = GuessPlatform(bridge.Source),
                        DurationMs = (long)bridge.LengthMs
                    };
                }
                _bcSong = song;
                _bcUrl = _bcResultUrl ?? "";
                _bcWasPlaying = bridge.Playing;
                // The bridge reports milliseconds; for example 83500 becomes 83.5 s.
                float pos = (float)(bridge.PositionMsNow / 1000d);
                // Local-mode plays pass true as the last argument, while PollTask and
                // PlaySongWithUrl pass false.
                sync.BroadcastPlay(song, _bcUrl, pos, true);
                _bcNextSync = Time.unscaledTime + 3f;
                _status = "一起听（本地）：" + song.Name;
                Log.LogInfo(Tag + " 本地模式 → 一起听：已广播 " + song.Name + (_bcUrl.Length > 0 ? "（含直链）" : "（无直链，队友自搜）"));
            }

            // Pause changes are sent only when no resolve is running and the state differs from
            // the last one sent.
            if (!_bcResolving && bridge.Playing != _bcWasPlaying)
            {
                _bcWasPlaying = bridge.Playing;
                sync.BroadcastPause(!bridge.Playing);
                Log.LogInfo(Tag + " 本地模式 → 一起听：" + (bridge.Playing ? "继续" : "暂停"));
            }

            // Sends the current song again at the bridge's current position for the listener who
            // just joined, then pushes the next periodic sync 3 s out.
            if (!_bcResolving && _bcSong != null && _bcRebroadcastAt > 0f && Time.unscaledTime >= _bcRebroadcastAt)
            {
                _bcRebroadcastAt = 0f;
                sync.BroadcastPlay(_bcSong, _bcUrl, (float)(bridge.PositionMsNow / 1000d), true);
                _bcNextSync = Time.unscaledTime + 3f;
                Log.LogInfo(Tag + " 有人新进房，补发当前歌曲：" + _bcSong.Name + " @ " + (bridge.PositionMsNow / 1000d).ToString("F1") + "s");
            }

            // Position and play state are re-sent every 3 s; HandleLocalSync on the other side
            // uses them.
            if (!_bcResolving && Time.unscaledTime >= _bcNextSync)
            {
                _bcNextSync = Time.unscaledTime + 3f;
                sync.BroadcastLocalSync((float)(bridge.PositionMsNow / 1000d), bridge.Playing);
            }
        }

        /// <summary>在搜索结果里挑同名、同歌手、时长最吻合的版本；分数不够就不猜。</summary>
        static SongInfo PickBestMatch(List<SongInfo> list, string title, string artist, double lenMs)
        {
            // Scores each candidate; the highest score wins only if it reaches 60. Example: exact
            // title 100, artist found 40, length within 3 s 30, total 170. A "Live" version with
            // the exact title and length 10 s off scores 100 + 40 − 25 − 20 = 95. A partial title
            // match with no artist or length data scores exactly 60 and is accepted.
            if (list == null || list.Count == 0) return null;
            string t = (title ?? "").Trim();
            string a = (artist ?? "").Trim();
            // Only the first listed artist is compared, so "A/B" becomes "A"; a separator at
            // position 0 is ignored.
            int sep = a.IndexOfAny(new char[] { '/', '&', ',' });
            if (sep > 0) a = a.Substring(0, sep).Trim();  // 只取第一位歌手
            // An empty title never matches anything.
            if (t.Length == 0) return null;
            SongInfo best = null;
            double bestScore = -1;
            for (int i = 0; i < list.Count; i++)
            {
                SongInfo s = list[i];
                if (s == null) continue;
                string nm = (s.Name ?? "").Trim();
                if (nm.Length == 0) continue;
                double score = 0;
                // Exact title match scores 100; one title containing the other scores 60; any
                // other candidate is skipped.
                if (string.Equals(nm, t, StringComparison.OrdinalIgnoreCase)) score += 100;
                else if (nm.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0 || t.IndexOf(nm, StringComparison.OrdinalIgnoreCase) >= 0) score += 60;
                else continue; // 歌名不沾边直接跳过
                string ar = s.Artists ?? "";
                if (a.Length > 0 && ar.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0) score += 40;
                // 时长吻合：3s 内加分，8s 内小加，差太多扣分
                if (lenMs > 5000 && s.DurationMs > 5000)
                {
                    double d = Math.Abs(s.DurationMs - lenMs) / 1000.0;
                    if (d <= 3) score += 30;
                    else if (d <= 8) score += 10;
                    else score -= 25;  // 版本明显不同
                }
                // LIVE / 伴奏 / Remix 等版本轻微降权
                string low = nm.ToLowerInvariant();
                if (low.Contains("live") || low.Contains("伴奏") || low.Contains("remix") || low.Contains("cover") || low.Contains("翻唱")) score -= 20;
                // Strict greater-than means ties keep the earlier search result.
                if (score > bestScore) { bestScore = score; best = s; }
            }
            return bestScore >= 60 ? best : null;
        }

        /// <summary>
        /// A source containing "qq" in any case maps to QQ; anything else, including null or empty,
        /// maps to Netease.
        /// </summary>
        static Platform GuessPlatform(string source)
        {
            if (!string.IsNullOrEmpty(source) && source.IndexOf("qq", StringComparison.OrdinalIgnoreCase) >= 0) return Platform.QQ;
            return Platform.Netease;
        }

        /// <summary>
        /// Toggles only when the requested state differs, so a repeated pause or resume does
        /// nothing.
        /// </summary>
        void HandleRemotePause(bool paused)
        {
            if (_player == null || !_player.HasClip) return;
            if (paused && _player.IsPlaying) _player.TogglePause();
            else if (!paused && !_player.IsPlaying) _player.TogglePause();
        }

        /// <summary>
        /// Clearing follow state and the reload counter gives the next followed song a fresh budget
        /// of two reloads.
        /// </summary>
        void HandleRemoteStop()
        {
            if (_player == null) return;
            _remoteFollow = false;
            _reloadTries = 0;
            _player.Stop();
        }

        void HandleRemoteSeek(float seconds)
        {
            if (_player == null || !_player.HasClip) return;
            Log.LogInfo(Tag + " 一起听：进度对齐 " + seconds.ToString("F1") + "s");
            // When the player cannot seek, the song is reloaded at that position if a song and URL
            // are known.
            if (_player.SeekTo(seconds)) return;
            // 跳不动就整曲重载到该进度
            if (_remoteSong != null && !string.IsNullOrEmpty(_remoteUrl))
                _player.Play(_remoteSong, _remoteUrl, seconds);
        }

        // 点歌队列：收点歌 / 收队列快照
        void HandleQueueAdd(SongInfo song, string requester, string url)
        {
            // Called from a MusicSync event when a guest requests a song.
            MusicSync m = MusicSync.Instance;
            if (m == null) return;
            // 去重：同一首歌不重复进队
            for (int qi = 0; qi < m.Queue.Count; qi++)
            {
                SongInfo q = m.Queue[qi];
                if (q != null && q.Platform == song.Platform && q.Key == song.Key) { return; }
            }
            m.AddQueueItem(song, requester, url);
            _status = "点歌：" + song.Name + "（" + requester + "）已入队";
            Log.LogInfo(Tag + " 点歌入队：" + song.Name + "（" + requester + "）队列 " + m.Queue.Count
                + " 首" + (String.IsNullOrEmpty(url) ? "〔无直链〕" : "〔带点歌人直链〕"));
            // The updated queue is sent right away so every client's queue view matches.
            m.BroadcastQueueState();  // 广播最新队列
        }

        void HandleQueueState(string serialized)
        {
            MusicSync m = MusicSync.Instance;
            if (m == null) return;
            // Replaces the local queue with the host's snapshot; the queue view reads
            // MusicSync.Queue directly, so it updates on the next draw.
            m.ApplyQueueSnapshot(serialized);
            Log.LogInfo(Tag + " 一起听：队列更新（" + m.Queue.Count + " 首）");
        }

        /// <summary>
        /// Height in base units, Grip alone when collapsed.
        /// </summary>
        float TotalH { get { return _collapsed ? Grip : PanelH + Grip; } }

        /// <summary>
        /// Subscriptions happen once here and are removed in OnDestroy; if MusicSync does not exist
        /// at this point, listen-together messages are never received by this panel.
        /// </summary>
        void Start()
        {
            Log.LogInfo(Tag + " 面板已就绪。热键 " + PanelKeyName + " 开关；标题栏可拖动，Ctrl+滚轮或右下角拖拽缩放。");
            if (_lyricHotkeyCollides)
            {
                Log.LogInfo(Tag + " 歌词热键与面板热键相同（" + NormalizeKeys(PanelKeyCfg) + "），已忽略歌词热键 —— 歌词默认就是开着的，放歌自动出现；要临时关掉就点面板左侧「歌词」行，或把 [歌词] Hotkey 改成别的键。");
            }

            MusicSync m = MusicSync.Instance;
            if (m != null)
            {
                m.OnRemotePlay += HandleRemotePlay;
                m.OnRemotePause += HandleRemotePause;
                m.OnRemoteStop += HandleRemoteStop;
                m.OnRemoteSeek += HandleRemoteSeek;
                m.OnLocalSync += HandleLocalSync;
                m.OnQueueAdd += HandleQueueAdd;
                m.OnQueueState += HandleQueueState;
                Log.LogInfo(Tag + " 一起听指令订阅完成");
            }
            else
            {
                Log.LogWarning(Tag + " 一起听：MusicSync 不存在，同步接收不可用");
            }
        }

        /// <summary>
        /// Config values are read every frame so changes made elsewhere show up at once; each read
        /// is wrapped so a bad entry cannot stop the rest of Update.
        /// </summary>
        void Update()
        {
            // Exceptions from this tick are swallowed so the panel's own update still runs.
            try { FoliaStageBridge.Tick(_player); } catch { }
            // 每帧读最新配置：歌词特效 / 单曲循环 / 灵动岛 / 配色跟随样式
            try { FxIndex = Plugin.LyricFxMode != null ? Plugin.LyricFxMode.Value : 0; } catch { }
            try { RepeatOne = Plugin.RepeatOne != null && Plugin.RepeatOne.Value; } catch { }
            try { IslandOn = Plugin.IslandEnabled == null || Plugin.IslandEnabled.Value; } catch { }
            try { ColorFromStyle = Plugin.LyricColorFromStyle == null || Plugin.LyricColorFromStyle.Value; } catch { }

            UpdateRest();
        }

        void UpdateRest()
        {
            // 屏幕高度异常小时不换算分辨率系数
            if (Screen.height >= 480 && Screen.height != _screenH)
            {
                // 分辨率变化：保持纯 UI 缩放不变，按新分辨率系数重算
                float uiScale = _dpi > 0.01f ? _scale / _dpi : Plugin.PanelScale.Value;
                _screenH = Screen.height;
                _dpi = Mathf.Clamp(_screenH / 1080f, 1f, 2.4f);
                _scale = Mathf.Clamp(uiScale * _dpi, ScaleMin * _dpi, ScaleMax * _dpi);
                Log.LogInfo(Tag + " 分辨率变化 → " + Screen.width + "x" + _screenH
                    + " · 分辨率系数 " + _dpi.ToString("F2") + " · 面板缩放 " + _scale.ToString("F2"));
            }

            // 面板开关热键：可配置（[面板] Hotkey），支持多个（逗号分隔）
            if (PanelKeyDown()) Toggle();

            // 歌词显示热键（可配置，可留空）
            if (!_lyricHotkeyDead && LyricKeyDown())
            {
                // The lyric toggle writes straight to config, so it is kept across sessions.
                Plugin.LyricEnabled.Value = !Plugin.LyricEnabled.Value;
                Log.LogInfo(Tag + " 3D 歌词 " + (Plugin.LyricEnabled.Value ? "开" : "关") + "（已存进 cfg）");
            }

            // The pollers and ticks run whether the panel is open or not, so playback, login
            // results, auto-advance and broadcasts continue with the panel hidden.
            PollLyric();
            PollLogin();
            AutoAdvance();
            SamplePerf();
            UpdateIsland();
            TickLocalBroadcast();  // 面板关着也要发
            PollRemoteResolve();
            TickRemoteCatchUp();
            PollTask();            // 面板关着也要收：自动切歌取到的下一首要立刻播

            // Layout and input run only while the panel is open.
            if (!_open) return;

            // Layout is computed before the mouse is read, so hit tests use this frame's rects.
            ComputeLayout();
            UpdateMouse();
            HandleMouse();
            HandleKeyboard();
        }

        /// <summary>
        /// Runs after the game's Update, so the cursor stays unlocked while the panel is open.
        /// </summary>
        void LateUpdate()
        {
            // 游戏自己的光标逻辑会在 Update 里重新锁定光标，所以放 LateUpdate 里再解锁一次
            if (_open && _cursorOwned)
            {
                ApplyCursor();
            }
        }

        /// <summary>
        /// On open: position first, then layout, then cursor and login line; the login dialog pops
        /// up on its own at most once per session. On close: typing and login stop, any drag is
        /// cancelled, the window is saved and the cursor restored.
        /// </summary>
        void Toggle()
        {
            _open = !_open;
            if (_open)
            {
                PlaceWindow();
                ComputeLayout();
                OwnCursor();
                RefreshLoginLine();
                Log.LogInfo(Tag + " 打开面板。" + _loginLine);
                if (string.IsNullOrEmpty(_keyword)) _keyword = "";

                // 没登录就自动弹出二维码（按当前音源），只自动弹一次
                bool notLogged = _platform == Platform.Netease ? !HasNeteaseLogin() : !HasQqLogin();
                if (!_loginAutoTried && notLogged)
                {
                    _loginAutoTried = true;
                    StartLogin();
                }
            }
            else
            {
                StopTyping();
                // 关掉面板就停止登录轮询
                CloseLogin();
                _dragging = false;
                _resizing = false;
                SaveWindow();
                ReleaseCursor();
                Log.LogInfo(Tag + " 关闭面板。");
            }
        }

        // 接管光标：只在首次接管时记录游戏原光标状态，之后只重设解锁/可见
        void OwnCursor()
        {
            if (!_cursorOwned)
            {
                // The game's state is saved only on the first take-over, so repeated calls do not
                // save the panel's own unlocked cursor as the game's.
                try { _prevLock = Cursor.lockState; _prevVisible = Cursor.visible; }
                catch { }
                _cursorOwned = true;
            }
            ApplyCursor();
        }

        void ApplyCursor()
        {
            try { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            catch { }
        }

        // 恢复原光标状态
        void ReleaseCursor()
        {
            // Restores only if this panel took the cursor, then marks it released.
            if (!_cursorOwned) return;
            _cursorOwned = false;
            try { Cursor.lockState = _prevLock; Cursor.visible = _prevVisible; }
            catch { }
        }

        string PanelKeyName
        {
            get
            {
                // Text shown in the hint and log; a missing or empty entry shows the default pair.
                string v = Plugin.PanelKey != null ? Plugin.PanelKey.Value : "";
                if (!string.IsNullOrEmpty(v)) return v;
                return "F1/F2";
            }
        }

        string PanelKeyCfg
        {
            get
            {
                // The setting actually parsed for the key check; a missing or blank entry falls
                // back to F1 and F2.
                string v = Plugin.PanelKey != null ? Plugin.PanelKey.Value : "";
                if (string.IsNullOrWhiteSpace(v)) return "F1,F2";
                return v;
            }
        }

        bool PanelKeyDown() { return ConfigKeyDown(PanelKeyCfg); }

        bool LyricKeyDown()
        {
            // A missing config entry defaults to F4; a blank value disables the lyric hotkey.
            string cfg = Plugin.LyricKey != null ? Plugin.LyricKey.Value : "F4";
            if (string.IsNullOrWhiteSpace(cfg)) return false;
            return ConfigKeyDown(cfg);
        }

        // ==================== 热键：新输入系统优先，旧 Input 兜底 ====================
        // 每个键名先按 InputSystem.Key 解析；有键盘设备就只看新输入系统，
        // 否则按 KeyCode 走旧的 Input.GetKeyDown。
        private bool ConfigKeyDown(string cfg)
        {
            // The setting may list several keys separated by commas or semicolons; the result is
            // true if any of them was pressed this frame.
            if (string.IsNullOrWhiteSpace(cfg)) return false;

            bool v = false;
            string[] items = cfg.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var altBit in items)
            {
                string s = altBit.Trim();
                if (s.Length == 0) continue;

                Key key;
                // A name that parses as an Input System key is read from the new keyboard when one
                // exists; continue then skips the legacy check for that name.
                if (Enum.TryParse(s, true, out key) && key != Key.None)
                {
                    Keyboard kb = Keyboard.current;
                    if (kb != null)
                    {
                        try
                        {
                            KeyControl kc = kb[key];
                            if (kc != null && kc.wasPressedThisFrame) v = true;
                        }
                        catch { }
                        continue;
                    }
                }

                KeyCode code;
                // Reached when the name is not an Input System key or no keyboard device exists;
                // the name is then read as a legacy KeyCode.
                if (Enum.TryParse(s, true, out code) && code != KeyCode.None)
                {
                    try { if (Input.GetKeyDown(code)) v = true; }
                    catch { }
                }
            }
            return v;
        }

        private static HashSet<string> SplitKeys(string normalized)
        {
            // Expects NormalizeKeys output, so case and separators are already uniform and an
            // ordinal set works.
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (String.IsNullOrEmpty(normalized)) return set;
            foreach (var k in normalized.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = k.Trim();
                if (t.Length > 0) set.Add(t);
            }
            return set;
        }

        /// <summary>规整热键配置：拆分、去空、转大写、排序后用逗号拼回。</summary>
        private static string NormalizeKeys(string cfg)
        {
            if (String.IsNullOrWhiteSpace(cfg)) return "";
            // Example: " f4; F1 " becomes "F1,F4". Duplicates are kept; only order and case are
            // normalized.
            String[] parts = cfg.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var list = new List<string>();
            for (int i = 0; i < parts.Length; i++)
            {
                string t = parts[i].Trim().ToUpperInvariant();
                if (t.Length > 0) list.Add(t);
            }
            list.Sort(StringComparer.Ordinal);
            return String.Join(",", list.ToArray());
        }

        /// <summary>
        /// Restores the saved position; a negative x or y means nothing has been saved yet, so the
        /// panel is centred.
        /// </summary>
        void PlaceWindow()
        {
            // 负数表示「没存过」，居中显示
            float x = Plugin.PanelX.Value;
            float y = Plugin.PanelY.Value;
            if (x < 0f || y < 0f) CenterWindow();
            else _panelPos = new Vector2(x, y);
            ClampWindow();
        }

        void CenterWindow()
        {
            // Keeps at least a 12-pixel margin; for a 1920-wide screen at scale 1 the x is (1920 −
            // 832) / 2 = 544.
            _panelPos = new Vector2(
                Mathf.Max(12f, (Screen.width - PanelW * _scale) * 0.5f),
                Mathf.Max(12f, (Screen.height - TotalH * _scale) * 0.5f));
        }

        // 保证标题栏始终在屏幕内可拖，横向至少留 80px 可见
        void ClampWindow()
        {
            float w = PanelW * _scale;
            float h = TotalH * _scale;
            // At scale 1 the x range is −752 to screen width − 80, so at least 80 pixels stay
            // visible on either side.
            _panelPos.x = Mathf.Clamp(_panelPos.x, 80f - w, Screen.width - 80f);
            // The bottom limit leaves the smaller of the panel height and one row height on
            // screen, so the title bar can still be grabbed.
            _panelPos.y = Mathf.Clamp(_panelPos.y, 0f, Mathf.Max(0f, Screen.height - Mathf.Min(h, RowH)));
        }

        // 保存面板状态（屏幕高度异常小时跳过，免得存错数）
        void SaveWindow()
        {
            // Skipped below 480 lines, matching the case where Awake does not apply _dpi.
            if (Screen.height < 480) return;
            try
            {
                // 记纯 UI 缩放（不含分辨率系数）；加载时再乘当前机的分辨率系数
                Plugin.PanelX.Value = _panelPos.x;
                Plugin.PanelY.Value = _panelPos.y;
                // Saves the pure UI scale, e.g. 1.6 / 1.333 = 1.2; Awake multiplies it by the
                // current machine's _dpi when loading.
                Plugin.PanelScale.Value = Mathf.Clamp(_scale / (_dpi < 0.01f ? 1f : _dpi), ScaleMin, ScaleMax);
                Plugin.PanelCollapsed.Value = _collapsed;
                Plugin.Instance.Config.Save();
            }
            catch (Exception e)
            {
                Log.LogWarning(Tag + " 保存窗口位置失败：" + e.Message);
            }
        }

        /// <summary>
        /// The step is multiplied by _dpi, so one click changes the pure UI scale by the same
        /// amount at any resolution; nothing is saved when already at a bound.
        /// </summary>
        void ZoomBy(float delta)
        {
            float before = _scale;
            _scale = Mathf.Clamp(_scale + delta * _dpi, ScaleMin * _dpi, ScaleMax * _dpi);
            if (Mathf.Abs(before - _scale) < 0.0005f) return;
            ClampWindow();
            SaveWindow();
        }

        bool HasNeteaseLogin()
        {
            // Any exception from the client counts as not logged in.
            try { return Client.Netease.HasLogin; }
            catch { return false; }
        }

        bool HasQqLogin()
        {
            try { return Client.QQ.HasLogin; }
            catch { return false; }
        }

        // 当前音源的登录状态行
        void RefreshLoginLine()
        {
            // A failure puts the error text into the login line instead of throwing.
            try { _loginLine = Client.LoginLine(_platform); }
            catch (Exception e) { _loginLine = "登录态读取失败：" + e.Message; }
        }

        bool IsLoggedIn
        {
            get
            {
                // Unlike HasNeteaseLogin and HasQqLogin, this is not wrapped, so a client
                // exception reaches the caller.
                return _platform == Platform.QQ ? Client.QQ.HasLogin : Client.Netease.HasLogin;
            }
        }

        void LogoutCurrent()
        {
            // Logs out the current source only, then refreshes the login line.
            if (_platform == Platform.QQ)
            {
                Client.QQ.Logout();
                Log.LogInfo(Tag + " 已退出 QQ 音乐登录");
            }
            else
            {
                Client.Netease.Logout();
                Log.LogInfo(Tag + " 已退出网易云登录");
            }
            RefreshLoginLine();
            _loginMsg = "已退出登录";
        }

        // ==================== 扫码登录 ====================
        void StartLogin()
        {
            // Resets the whole dialog, destroys any previous QR texture and starts a fetch task
            // (kind 1). QQ returns ready-made PNG bytes, using the app or phone-QQ flow as set by
            // _qqAppScan; Netease returns a key that is turned into a QR code locally.
            _loginOpen = true;
            _loginState = 1;
            _isQqLogin = _platform == Platform.QQ;
            _loginMsg = _isQqLogin ? "正在向 QQ 音乐要二维码…" : "正在向网易云要二维码…";
            _qrText = "";
            _qrKey = "";
            _qrCookie = "";
            _qrError = null;
            _qrPng = null;
            if (_qrTex != null)
            {
                try { Destroy(_qrTex); } catch { }
                _qrTex = null;
            }
            Log.LogInfo(Tag + " 扫码登录：" + (_isQqLogin ? "QQ" : "网易云") + " 开始取二维码");
            _qrTaskKind = 1;
            _qrTask = Task.Run(() =>
            {
                try
                {
                    if (_isQqLogin)
                    {
                        _qrPng = _qqAppScan
                            ? Client.QQ.AppQrBeginAsync().GetAwaiter().GetResult()
                            : Client.QQ.QrBeginAsync().GetAwaiter().GetResult();
                    }
                    else
                    {
                        _qrKey = Client.Netease.QrBeginAsync().GetAwaiter().GetResult();
                    }
                }
                catch (Exception e) { _qrError = e.Message; }
            });
        }

        void CloseLogin()
        {
            // A running QR task is not cancelled; PollLogin ignores it while the dialog is closed,
            // and the next StartLogin replaces it.
            if (!_loginOpen) return;
            _loginOpen = false;
            _qrPng = null;
            if (_qrTex != null)
            {
                try { Destroy(_qrTex); } catch { }
                _qrTex = null;
            }
            // Stops the QQ app-scan session, so its polling ends when the dialog closes.
            if (_isQqLogin) Client.QQ.AppQrStop();
        }

        void StartPoll()
        {
            // Netease polling needs the key; QQ polls without one.
            string key = _qrKey;
            if (!_isQqLogin && string.IsNullOrEmpty(key)) return;
            // Sets the next poll 2 s after this one starts, so a quick answer still leaves a 2 s
            // gap between polls.
            _nextPollAt = Time.unscaledTime + 2f;
            _qrTaskKind = 2;
            _qrTask = Task.Run(() =>
            {
                try
                {
                    if (_isQqLogin)
                    {
                        // Uses the same flow as the QR fetch: the app session or the phone-QQ
                        // poll.
                        QqLoginResult r = _qqAppScan ? Client.QQ.AppQrPoll() : Client.QQ.QrPollAsync().GetAwaiter().GetResult();
                        _qqResult = r.State;
                        _qrCookie = r.CookieText ?? "";
                        if (!string.IsNullOrEmpty(r.RawMessage)) _qrError = r.RawMessage;
                    }
                    else
                    {
                        QrLoginResult r = Client.Netease.QrPollAsync(key).GetAwaiter().GetResult();
                        _qrResult = r.State;
                        _qrCookie = r.CookieText ?? "";
                        if (!string.IsNullOrEmpty(r.RawMessage)) _qrError = r.RawMessage;
                    }
                }
                catch (Exception e)
                {
                    // Both result fields are set to Error, so whichever source is active falls
                    // into its default "retry" case.
                    _qrResult = QrState.Error;
                    _qqResult = QqLoginResult.QqLoginState.Error;
                    _qrError = e.Message;
                }
            });
        }

        void PollLogin()
        {
            // Runs on the main thread each frame; textures are created here, not in the workers.
            if (!_loginOpen) return;
            if (_qrTask != null && _qrTask.IsCompleted)
            {
                Task t = _qrTask;
                _qrTask = null;
                // Observes the task's exception; errors are already in _qrError, so this result is
                // not used.
                try { t.GetAwaiter().GetResult(); } catch { }
                if (_qrTaskKind == 1)
                {
                    if (_isQqLogin)
                    {
                        // An empty PNG means the fetch failed; state 7 stops polling until
                        // "refresh" is pressed.
                        if (_qrPng == null || _qrPng.Length == 0)
                        {
                            _loginState = 7;
                            _loginMsg = "拿不到二维码：" + (_qrError ?? "服务端没返回图片");
                            Log.LogWarning(Tag + " 取 QQ 二维码失败：" + _loginMsg);
                        }
                        else
                        {
                            _qrTex = PngToTexture(_qrPng);
                            _loginState = 2;
                            _loginMsg = "用手机 QQ 扫这上面的码（或在浏览器打开 QQ 音乐登录）";
                            // The first poll is 1.5 s after the code appears; later ones come from
                            // StartPoll's 2 s spacing.
                            _nextPollAt = Time.unscaledTime + 1.5f;
                            Log.LogInfo(Tag + " QQ 二维码已生成：" + _qrPng.Length + " 字节，" + (_qrTex != null ? _qrTex.width + "px" : "纹理生成失败"));
                        }
                    }
                    else if (string.IsNullOrEmpty(_qrKey))
                    {
                        _loginState = 7;
                        _loginMsg = "拿不到二维码：" + (_qrError ?? "服务端没返回 unikey");
                        Log.LogWarning(Tag + " 取 unikey 失败：" + _loginMsg);
                    }
                    else
                    {
                        _qrText = LoginUrlPrefix + _qrKey;
                        _qrTex = BuildQrTexture(_qrText);
                        _loginState = 2;
                        _loginMsg = "用手机网易云 App 扫这上面的码";
                        _nextPollAt = Time.unscaledTime + 1.5f;
                        Log.LogInfo(Tag + " 二维码已生成：" + _qrText.Length + " 字节，" + (_qrTex != null ? _qrTex.width + "px" : "纹理生成失败") + "｜手机打不开 App 时可在浏览器打开：" + _qrText);
                    }
                }
                else if (_qrTaskKind == 2)
                {
                    ApplyQrResult();
                }
            }
            // Polls continue only while waiting or scanned; each poll starts only after the
            // previous task is collected.
            if (_loginState == 2 || _loginState == 3)
            {
                if (_qrTask == null && Time.unscaledTime >= _nextPollAt) StartPoll();
            }
            // 登录成功后停留一会儿再自动关窗
            if (_loginState == 4 && _qrTask == null && Time.unscaledTime - _loginDoneAt > 1.8f) CloseLogin();
        }

        /// <summary>
        /// Maps the Netease poll result to dialog state; unknown results keep the current state, so
        /// polling carries on if it was 2 or 3.
        /// </summary>
        void ApplyQrResult()
        {
            if (_isQqLogin)
            {
                ApplyQqResult();
                return;
            }
            switch (_qrResult)
            {
                case QrState.Waiting:
                    _loginState = 2;
                    _loginMsg = "等手机扫码…";
                    return;
                case QrState.Scanned:
                    _loginState = 3;
                    _loginMsg = "已扫码，请在手机上点「确认登录」";
                    return;
                // The cookie is applied before checking HasLogin. A success without the login
                // cookie shows the import hint but keeps state 4, so the dialog still closes
                // itself.
                case QrState.Success:
                    if (!string.IsNullOrEmpty(_qrCookie)) Client.Netease.SetCookie(_qrCookie);
                    RefreshLoginLine();
                    _loginState = 4;
                    _loginMsg = "登录成功 · " + _loginLine;
                    _loginDoneAt = Time.unscaledTime;
                    Log.LogInfo(Tag + " 网易云登录成功，cookie=" + CookieStore.Mask(Client.Netease.CookieText));
                    if (!Client.Netease.HasLogin)
                    {
                        _loginMsg = "扫码成功但没拿到 MUSIC_U 登录 cookie —— 用「从剪贴板导入」补登录态";
                        Log.LogWarning(Tag + " 扫码 803 成功但 cookie 缺 MUSIC_U：qr=" + CookieStore.Mask(_qrCookie ?? "") + " 现=" + CookieStore.Mask(Client.Netease.CookieText));
                    }
                    return;
                case QrState.Expired:
                    _loginState = 5;
                    _loginMsg = "二维码过期了，点「换一张」";
                    return;
                // State 6 is outside the polling states, so polling stops; the message points to
                // clipboard import instead of a new code.
                case QrState.RiskBlocked:
                    _loginState = 6;
                    _loginMsg = "网易风控拒绝了这次扫码（8821），换码重扫没用 —— 用「从剪贴板导入」";
                    Log.LogWarning(Tag + " 扫码被风控（8821）：" + _qrError);
                    return;
                default:
                    _loginMsg = "轮询异常，继续重试：" + (_qrError ?? "未知");
                    return;
            }
        }

        /// <summary>
        /// Same mapping for QQ; Failed goes to state 7, which stops polling.
        /// </summary>
        void ApplyQqResult()
        {
            switch (_qqResult)
            {
                case QqLoginResult.QqLoginState.Waiting:
                    _loginState = 2;
                    _loginMsg = "等手机扫码…";
                    return;
                case QqLoginResult.QqLoginState.Scanned:
                    _loginState = 3;
                    _loginMsg = "已扫码，请在手机上确认登录";
                    return;
                case QqLoginResult.QqLoginState.Success:
                    if (!string.IsNullOrEmpty(_qrCookie)) Client.QQ.SetCookie(_qrCookie);
                    RefreshLoginLine();
                    _loginState = 4;
                    _loginMsg = "登录成功 · " + _loginLine;
                    _loginDoneAt = Time.unscaledTime;
                    Log.LogInfo(Tag + " QQ 登录成功，cookie=" + QqCookieStore.Mask(Client.QQ.CookieText));
                    return;
                case QqLoginResult.QqLoginState.Expired:
                    _loginState = 5;
                    _loginMsg = "二维码过期了，点「换一张」";
                    return;
                case QqLoginResult.QqLoginState.Failed:
                    _loginState = 7;
                    _loginMsg = "登录失败：" + (_qrError ?? "未知");
                    Log.LogWarning(Tag + " QQ 轮询失败：" + (_qrError ?? "未知"));
                    return;
                default:
                    _loginMsg = "轮询异常，继续重试：" + (_qrError ?? "未知");
                    return;
            }
        }

        void ImportCookieFromClipboard()
        {
            string clip = "";
            // Reading the clipboard may throw on some platforms; the text then stays empty and the
            // check below fails.
            try { clip = GUIUtility.systemCopyBuffer; } catch { }

            if (_isQqLogin)
            {
                // The QQ path needs one of three cookie markers somewhere in the text before
                // trying.
                if (string.IsNullOrEmpty(clip)
                    || (clip.IndexOf("qqmusic_key", StringComparison.OrdinalIgnoreCase) < 0
                        && clip.IndexOf("musickey", StringComparison.OrdinalIgnoreCase) < 0
                        && clip.IndexOf("qm_keyst", StringComparison.OrdinalIgnoreCase) < 0))
                {
                    _loginState = 7;
                    _loginMsg = "剪贴板里没有 qqmusic_key / musickey。浏览器登录 y.qq.com → F12 → Application → Cookies → 复制 qqmusic_key 的值";
                    return;
                }
                try
                {
                    // Whether the import worked is decided by HasLogin after parsing, not by the
                    // marker check.
                    Client.QQ.SetCookie(clip.Trim());
                    RefreshLoginLine();
                    bool ok = Client.QQ.HasLogin;
                    // State 4 makes PollLogin close the dialog 1.8 s after _loginDoneAt, provided
                    // no QR task is pending.
                    _loginState = ok ? 4 : 7;
                    _loginMsg = ok ? "登录态已导入 · " + _loginLine : "解析后仍然没有 qqmusic_key，检查格式";
                    _loginDoneAt = Time.unscaledTime;
                    Log.LogInfo(Tag + " 从剪贴板导入 QQ 登录态：" + (ok ? "成功" : "失败"));
                }
                catch (Exception e)
                {
                    _loginState = 7;
                    _loginMsg = "导入失败：" + e.Message;
                }
                return;
            }

            // The Netease path needs "MUSIC_U" anywhere in the text, in any case.
            if (string.IsNullOrEmpty(clip) || clip.IndexOf("MUSIC_U", StringComparison.OrdinalIgnoreCase) < 0)
            {
                _loginState = 7;
                _loginMsg = "剪贴板里没有 MUSIC_U。浏览器登录 music.163.com → F12 → Application → Cookies → 复制 MUSIC_U 的值";
                return;
            }
            try
            {
                Client.Netease.SetCookie(clip.Trim());
                RefreshLoginLine();
                bool ok = Client.Netease.HasLogin;
                _loginState = ok ? 4 : 7;
                _loginMsg = ok ? "登录态已导入 · " + _loginLine : "解析后仍然没有 MUSIC_U，检查格式";
                _loginDoneAt = Time.unscaledTime;
                Log.LogInfo(Tag + " 从剪贴板导入登录态：" + (ok ? "成功" : "失败"));
            }
            catch (Exception e)
            {
                _loginState = 7;
                _loginMsg = "导入失败：" + e.Message;
            }
        }

        // 二维码：每模块 5px，四周留 3 模块白边
        Texture2D BuildQrTexture(string text)
        {
            try
            {
                QrCode qr = QrEncoder.Encode(text, -1);
                // Example: a 25-module code gives (25 + 6) × 5 = 155 pixels, with 15 white pixels
                // on each side.
                int size = (qr.Size + 6) * 5;
                Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags = HideFlags.DontSave;
                Color32[] px = new Color32[size * size];
                Color32 white = new Color32(255, 255, 255, 255);
                Color32 dark = new Color32(12, 12, 14, 255);
                for (int i = 0; i < px.Length; i++) px[i] = white;
                for (int row = 0; row < qr.Size; row++)
                {
                    // For module row 0 the top is size − 16, so it fills pixel rows size − 16 down
                    // to size − 20, just below the 15-pixel white margin.
                    int top = size - 1 - (row + 3) * 5;   // 纹理原点在左下，行要翻转
                    for (int col = 0; col < qr.Size; col++)
                    {
                        if (!qr.Dark(col, row)) continue;
                        int left = (col + 3) * 5;
                        for (int dy = 0; dy < 5; dy++)
                        {
                            int y = top - dy;
                            // Keeps writes inside the pixel array if the arithmetic ever goes
                            // outside it.
                            if (y < 0 || y >= size) continue;
                            int start = y * size + left;
                            for (int dx = 0; dx < 5; dx++) px[start + dx] = dark;
                        }
                    }
                }
                tex.SetPixels32(px);
                tex.Apply(false, false);
                Log.LogInfo(Tag + " 二维码纹理 " + size + "px（V" + qr.Version + "，" + qr.Size + " 模块，掩码 " + qr.Mask + "）");
                return tex;
            }
            catch (Exception e)
            {
                Log.LogError(Tag + " 生成二维码失败：" + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null when decoding fails or gives no pixels; PollLogin then logs the texture as
        /// failed while the dialog keeps state 2.
        /// </summary>
        static Texture2D PngToTexture(byte[] png)
        {
            try
            {
                PngDecoder.Image img = PngDecoder.Decode(png);
                if (img == null || img.Pixels == null) return null;
                Texture2D tex = new Texture2D(img.Width, img.Height, TextureFormat.RGBA32, false);
                tex.hideFlags = HideFlags.DontSave;
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                Color32[] px = new Color32[img.Width * img.Height];
                for (int i = 0; i < px.Length; i++)
                {
                    // The decoder output is read as 4 bytes per pixel, BGRA, top row first; Unity's
                    // row 0 is the bottom, so rows are flipped. Pixels must hold at least
                    // Width × Height × 4 bytes, or the catch returns null.
                    int o = ((img.Height - 1 - i / img.Width) * img.Width + i % img.Width) * 4;
                    px[i] = new Color32(img.Pixels[o + 2], img.Pixels[o + 1], img.Pixels[o], img.Pixels[o + 3]);
                }
                tex.SetPixels32(px);
                tex.Apply(false, false);
                return tex;
            }
            catch (Exception e)
            {
                Log.LogError(Tag + " 解码二维码 PNG 失败：" + e.Message);
                return null;
            }
        }

        // ==================== 输入 ====================
        bool Pressed(KeyCode legacy, Key modern)
        {
            // The new Input System is used when a keyboard exists; the legacy Input call is the
            // fallback when there is none or the first path throws.
            try
            {
                Keyboard kb = Keyboard.current;
                if (kb != null)
                {
                    KeyControl k = kb[modern];
                    return k != null && k.wasPressedThisFrame;
                }
            }
            catch { }
            try { return Input.GetKeyDown(legacy); }
            catch { return false; }
        }

        void UpdateMouse()
        {
            // All per-frame mouse state is cleared first, so a failed read leaves _mouseValid
            // false and HandleMouse does nothing.
            _mouseValid = false;
            _clicked = false;
            _held = false;
            _pendingScroll = 0;
            try
            {
                Mouse mouse = Mouse.current;
                if (mouse != null)
                {
                    Vector2 p = mouse.position.ReadValue();
                    // Input reports y from the bottom; GUI coordinates start at the top, so y is
                    // flipped.
                    _mousePos = new Vector2(p.x, Screen.height - p.y);
                    _clicked = mouse.leftButton.wasPressedThisFrame;
                    _held = mouse.leftButton.isPressed;
                    float wheel = mouse.scroll.ReadValue().y;
                    // Wheel up gives −1 (previous page, or zoom in with Ctrl) and wheel down gives
                    // 1; the legacy path never sets scroll.
                    if (wheel > 0.01f) _pendingScroll = -1;
                    else if (wheel < -0.01f) _pendingScroll = 1;
                    _mouseValid = true;
                    ToLocal();
                    return;
                }
            }
            catch { }
            try
            {
                Vector3 p = Input.mousePosition;
                _mousePos = new Vector2(p.x, Screen.height - p.y);
                _clicked = Input.GetMouseButtonDown(0);
                _held = Input.GetMouseButton(0);
                _mouseValid = true;
            }
            catch { }
            ToLocal();
        }

        void ToLocal()
        {
            float s = _scale < 0.01f ? 1f : _scale;
            // Example: panel at (100, 50), scale 1.5, mouse at (400, 350) gives local (200, 200).
            _lm = new Vector2((_mousePos.x - _panelPos.x) / s, (_mousePos.y - _panelPos.y) / s);
        }

        bool CtrlDown
        {
            get
            {
                try
                {
                    Keyboard kb = Keyboard.current;
                    return kb != null && kb.ctrlKey.isPressed;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Hit tests panel-local coordinates; HitScreen tests raw screen coordinates for the login
        /// dialog.
        /// </summary>
        bool Hit(Rect r) { return _mouseValid && _clicked && r.Contains(_lm); }

        bool HitScreen(Rect r) { return _mouseValid && _clicked && r.Contains(_mousePos); }

        /// <summary>
        /// Checks run in priority order and each one returns, so at most one action happens per
        /// frame: drag, resize, login dialog, title-bar buttons, resize grip, Ctrl+wheel zoom, list
        /// wheel, then clicks.
        /// </summary>
        void HandleMouse()
        {
            if (!_mouseValid) return;

            if (_dragging)
            {
                if (_held)
                {
                    // The panel follows the mouse with the same offset it was grabbed at;
                    // releasing the button ends the drag and saves.
                    _panelPos = _mousePos - _dragGrab;
                    ClampWindow();
                    return;
                }
                _dragging = false;
                SaveWindow();
                return;
            }

            if (_resizing)
            {
                if (_held)
                {
                    // The drag distance is dx + dy; dividing by 900 and multiplying by _dpi means,
                    // at dpi 1, a drag of 90 right and 90 down adds 0.2 to the scale.
                    float d = (_mousePos.x - _resizeGrabPos.x) + (_mousePos.y - _resizeGrabPos.y);
                    _scale = Mathf.Clamp(_resizeBaseScale + d / 900f * _dpi, ScaleMin * _dpi, ScaleMax * _dpi);
                    ClampWindow();
                    return;
                }
                _resizing = false;
                SaveWindow();
                return;
            }

            // The login dialog is modal: clicks outside its buttons do nothing and panel controls
            // are not checked.
            if (_loginOpen)
            {
                if (!_clicked) return;
                if (HitScreen(_rLoginRefresh)) { StartLogin(); return; }
                if (HitScreen(_rLoginClip)) { ImportCookieFromClipboard(); return; }
                if (HitScreen(_rLoginClose)) { CloseLogin(); return; }
                // Switching QR mode stops the app session first, then starts a fresh login in the
                // other mode.
                if (_isQqLogin && HitScreen(_rLoginMode))
                {
                    Client.QQ.AppQrStop();
                    _qqAppScan = !_qqAppScan;
                    _loginMsg = _qqAppScan ? "已切到 QQ 音乐 App 扫码" : "已切到手机 QQ 扫码";
                    StartLogin();
                    return;
                }
                if (HitScreen(_rLoginLogout) && IsLoggedIn) LogoutCurrent();
                return;
            }

            if (!_clicked && _pendingScroll == 0) return;   // 滚轮不需要点击：Ctrl+滚轮缩放、列表滚轮翻页在下面

            if (Hit(_rClose)) { Toggle(); return; }
            if (Hit(_rCollapse))
            {
                _collapsed = !_collapsed;
                ComputeLayout();
                ClampWindow();
                SaveWindow();
                Log.LogInfo(Tag + (_collapsed ? " 面板已折叠。" : " 面板已展开。"));
                return;
            }
            if (Hit(_rZoomIn)) { ZoomBy(0.08f); return; }
            if (Hit(_rZoomOut)) { ZoomBy(-0.08f); return; }
            if (Hit(_rGrip))
            {
                _dragging = true;
                _dragGrab = _mousePos - _panelPos;
                return;
            }
            // When collapsed, only the title-bar controls above respond.
            if (_collapsed) return;
            if (Hit(_rResize))
            {
                _resizing = true;
                _resizeGrabPos = _mousePos;
                _resizeBaseScale = _scale;
                return;
            }
            // Ctrl+wheel zooms anywhere on the panel and takes priority over list paging.
            if (_pendingScroll != 0 && CtrlDown)
            {
                ZoomBy(_pendingScroll < 0 ? 0.06f : -0.06f);
                return;
            }
            // Pages 0 and 2 or higher handle only the chrome and zoom above.
            if (UiPage == 0 || UiPage >= 2)
            {
                _pendingScroll = 0;
                return;
            }
            // The wheel turns pages only while the mouse is over the list.
            if (_pendingScroll != 0 && _rList.Contains(_lm))
            {
                int dir = _pendingScroll;
                _pendingScroll = 0;
                TurnPage(dir);
                return;
            }
            if (_player == null || !_clicked) return;
            if (StylePickerOpen) return;

            // A click inside the search box starts typing; _clicked was already checked above, so
            // Contains is enough here.
            if (_rSearch.Contains(_lm)) { StartTyping(); return; }
            if (Hit(_rSearchBtn)) { StartSearch(); return; }
            if (Hit(_rClear)) { _keyword = ""; return; }
            if (Hit(_rTheme)) { CycleTheme(); return; }
            if (Hit(_rLyricPos)) { ToggleLyric(); return; }
            if (Hit(_rLyricSize)) { CycleLyricSize(); return; }
            if (Hit(_rLyricDist)) { CycleLyricDistance(); return; }
            if (Hit(_rLyricEdge)) { CycleLyricEdge(); return; }
            // With no page selected the colour row cycles presets; on a page it opens or closes
            // the style picker.
            if (Hit(_rLyricColor)) { if (UiPage < 0) CycleLyricColor(); else StylePickerOpen = !StylePickerOpen; return; }
            if (Hit(_rLyricBright)) { CycleLyricBright(); return; }
            if (Hit(_rLyricFont)) { CycleLyricFont(); return; }
            if (Hit(_rLyricDepth)) { CycleLyricDepth(); return; }
            if (Hit(_rLyricHeight)) { CycleLyricHeight(); return; }

            for (int i = 0; i < Platforms.All.Length; i++)
            {
                if (Hit(_rNavItem[i]))
                {
                    SwitchPlatform(Platforms.All[i]);
                    return;
                }
            }
            // Clicking the active view's button again returns to search results.
            if (Hit(_rFavNav)) { SwitchView(_view == 1 ? 0 : 1); return; }
            if (Hit(_rQueueNav)) { SwitchView(_view == 2 ? 0 : 2); return; }

            for (int i = 0; i < Presets.Length; i++)
            {
                string label = TagLabel(i);
                // Labels fill slots from the start, so the first null ends the loop.
                if (label == null) break;
                if (Hit(_rPreset[i]))
                {
                    _keyword = label;
                    StartSearch();
                    return;
                }
            }

            // Heart and remove buttons are checked before whole rows because they sit inside the
            // row rect; otherwise one click would also start playback.
            List<SongInfo> list = ActiveSongs;
            for (int row = 0; row < PageSize; row++)
            {
                int idx = _page + row;
                if (idx >= list.Count) break;
                if (!Hit(_rFavBtn[row])) continue;
                // In queue view the button removes the item, and only the host may do it; for
                // guests the click does nothing.
                if (_view == 2)
                {
                    MusicSync sync = MusicSync.Instance;
                    if (sync != null && sync.IsHost)
                    {
                        string name = list[idx].Name;
                        sync.RemoveQueueItem(idx);
                        sync.BroadcastQueueState();
                        _status = "已移出队列：" + name;
                        Log.LogInfo(Tag + " " + _status);
                    }
                    return;
                }
                ToggleFavorite(list[idx]);
                return;
            }

            for (int row = 0; row < PageSize; row++)
            {
                int idx = _page + row;
                if (idx >= list.Count) break;
                if (!Hit(RowRect(row))) continue;
                MusicSync sync = MusicSync.Instance;
                if (_view == 2)
                {
                    if (sync != null && sync.IsHost)
                    {
                        // The busy check comes before removing the item, so an approval is not
                        // lost when a request is still running.
                        if (_busy)
                        {
                            _status = "上一个请求还没回来，等一下再批准";
                            return;
                        }
                        SongInfo song = list[idx];
                        string url = sync.QueueUrlAt(idx);
                        sync.RemoveQueueItem(idx);
                        sync.BroadcastQueueState();
                        _status = "已批准播放：" + song.Name;
                        Log.LogInfo(Tag + " 批准点歌：" + song.Name + " - " + song.Artists + (string.IsNullOrEmpty(url) ? "〔无点歌人直链，房主自取〕" : "〔用点歌人直链〕"));
                        // The requester's URL is kept as a fallback; PollTask uses it if the
                        // host's own account cannot get a stream.
                        _queueFallback = true;
                        _queueUrlFallback = url;
                        ClearAutoList();
                        PlaySong(song);
                        return;
                    }
                    _status = sync != null && sync.HostHasMod ? "等房主批准播放" : "房主没装模组，队列没人批；直接点搜索结果就能本机播放";
                    return;
                }
                // A guest whose host has the mod sends a queue request instead of playing; with a
                // host without the mod the song plays only on this machine.
                if (sync != null && sync.InRoom && !sync.IsHost)
                {
                    if (sync.HostHasMod)
                    {
                        string nick = Photon.Pun.PhotonNetwork.NickName;
                        QueueSong(list[idx], string.IsNullOrEmpty(nick) ? "我" : nick);
                        return;
                    }
                    _soloPlay = true;
                    Log.LogInfo(Tag + " 房主未安装本模组，改为本机播放：" + list[idx].Name + "（房间内装模组 " + sync.ModdedCount + " 人）");
                }
                PlayFromList(list, idx);
                return;
            }

            if (Hit(_rPrev)) { TurnPage(-1); return; }
            if (Hit(_rNext)) { TurnPage(1); return; }
            if (Hit(_rPause)) { TogglePause(); return; }
            if (Hit(_rStop)) { StopPlayback(); return; }
            // Volume moves in steps of 0.05.
            if (Hit(_rVolDown)) { _player.SetVolume(_player.Volume - 0.05f); return; }
            if (Hit(_rVolUp)) { _player.SetVolume(_player.Volume + 0.05f); return; }
        }

        // ==================== 翻页 ====================
        int PageCount { get { return Mathf.Max(1, Mathf.CeilToInt(ActiveSongs.Count / (float)PageSize)); } }

        int PageNo { get { return _page / PageSize + 1; } }

        bool CanPrev { get { return _page > 0; } }

        bool CanNext { get { return _page + PageSize < ActiveSongs.Count; } }

        /// <summary>
        /// Start index of the last page: 17 songs gives (16 / 8) × 8 = 16, 16 songs gives 8.
        /// </summary>
        int MaxPageStart
        {
            get
            {
                int n = ActiveSongs.Count;
                if (n <= PageSize) return 0;
                return (n - 1) / PageSize * PageSize;
            }
        }

        void TurnPage(int dir)
        {
            if (ActiveSongs.Count == 0)
            {
                _status = "还没有结果，先搜索";
                return;
            }
            int before = _page;
            // Moving forward stops at the last page start and moving back stops at 0, so _page
            // stays a multiple of 8 within range.
            if (dir > 0) _page = Mathf.Min(_page + PageSize, MaxPageStart);
            else _page = Mathf.Max(0, _page - PageSize);

            // 搜索结果翻到末页还想往后：续拉下一批
            if (dir > 0 && _page == before && _view == 0 && _page + PageSize >= _songs.Count && _hasMore)
            {
                StartLoadMore();
                return;
            }
            if (_page == before)
            {
                _status = dir > 0 ? "已经是最后一页（第 " + PageNo + "/" + PageCount + " 页）" : "已经是第一页";
                return;
            }
            _status = "第 " + PageNo + "/" + PageCount + " 页（共 " + ActiveSongs.Count + " 首）";
            Log.LogInfo(Tag + " 翻页 → 第 " + PageNo + "/" + PageCount + " 页，起始下标 " + _page);
        }

        void HandleKeyboard()
        {
            // Esc closes the login dialog first, otherwise ends typing; it never closes the panel.
            if (Pressed(KeyCode.Escape, Key.Escape))
            {
                if (_loginOpen) { CloseLogin(); return; }
                if (_typing) StopTyping();
                return;
            }
            if (_loginOpen) return;
            if (!_typing)
            {
                if (Pressed(KeyCode.T, Key.T)) StartTyping();
                return;
            }
            // Backspace removes the last UTF-16 char, so one surrogate pair needs two presses.
            if (Pressed(KeyCode.Backspace, Key.Backspace) && _keyword.Length > 0)
                _keyword = _keyword.Substring(0, _keyword.Length - 1);
            if (Pressed(KeyCode.Return, Key.Enter) || Pressed(KeyCode.KeypadEnter, Key.NumpadEnter))
                StartSearch();
        }

        void StartTyping()
        {
            if (_typing) return;
            _typing = true;
            _status = "输入中：打字 → 回车搜索 / Esc 结束输入";
            // IME mode is on only while typing, so Chinese input arrives through onTextInput.
            try { Input.imeCompositionMode = IMECompositionMode.On; } catch { }
            SubscribeTextInput();
        }

        void StopTyping()
        {
            if (!_typing) return;
            _typing = false;
            try { Input.imeCompositionMode = IMECompositionMode.Auto; } catch { }
            UnsubscribeTextInput();
            _status = "已结束输入";
        }

        void SubscribeTextInput()
        {
            try
            {
                Keyboard kb = Keyboard.current;
                if (kb == null) return;
                if (_textKb != null && _textKb != kb) _textKb.onTextInput -= OnTextInput;
                _textKb = kb;
                // Removing before adding avoids a second subscription; a previously stored
                // keyboard is unsubscribed first if the device changed.
                kb.onTextInput -= OnTextInput;
                kb.onTextInput += OnTextInput;
            }
            catch (Exception e)
            {
                Log.LogWarning(Tag + " 订阅文本输入失败，中文可能打不进：" + e.GetType().Name);
            }
        }

        void UnsubscribeTextInput()
        {
            try { if (_textKb != null) _textKb.onTextInput -= OnTextInput; }
            catch { }
            _textKb = null;
        }

        void OnTextInput(char c)
        {
            // Characters that arrive while closed or not typing are dropped.
            if (!_open || !_typing) return;
            // Control characters and DEL are dropped, so Enter and Backspace do not end up in the
            // text.
            if (c < ' ' || c == '\u007f') return;
            if (_keyword.Length >= 40) return;
            _keyword += c.ToString();
        }

        // ==================== 搜索 / 播放 ====================
        void StartSearch()
        {
            if (_busy)
            {
                _status = "上一个请求还没回来，等一下";
                return;
            }
            string kw = _keyword.Trim();
            if (kw.Length == 0)
            {
                _status = "先输入歌名（点搜索框或按 T，也可点下面的预设词）";
                return;
            }
            // History is saved before the request is sent, so the search word appears as a chip
            // even if the search fails.
            LibraryStore.AddHistory(kw);
            _libDirty = true;
            _history.Clear();
            _history.AddRange(LibraryStore.LoadHistory());
            if (_view != 0)
            {
                _view = 0;
                _page = 0;
            }
            _busy = true;
            _taskKind = 1;
            _taskError = null;
            _pendingSongs = null;
            _kw = kw;
            // Paging state is reset for the new keyword; _hasMore starts true and PollTask sets it
            // from the batch size.
            _offSearch = 0;
            _hasMore = true;
            _page = 0;
            // The source is captured now so switching sources during the request does not change
            // it.
            Platform plat = _platform;
            _status = "搜索中：" + Platforms.DisplayName(plat) + " · " + kw;
            Log.LogInfo(Tag + " 搜索[" + Platforms.DisplayName(plat) + "] " + kw);
            _task = Task.Run(() =>
            {
                try
                {
                    // The worker records how many songs came back, which becomes the offset for
                    // the next load-more.
                    List<SongInfo> songs = Client.SearchAsync(plat, kw, FetchLimit, 0).GetAwaiter().GetResult();
                    _pendingSongs = songs;
                    _offSearch = songs != null ? songs.Count : 0;
                }
                catch (Exception e) { _taskError = e.GetType().Name + ": " + e.Message; }
            });
        }

        void StartLoadMore()
        {
            if (_busy)
            {
                _status = "正在加载更多…";
                return;
            }
            // Search view only: stops when the last batch was short of a full batch.
            if (!_hasMore)
            {
                _status = "没有更多了（共 " + _songs.Count + " 首）";
                return;
            }
            _busy = true;
            _taskKind = 3;
            _taskError = null;
            _pendingSongs = null;
            _status = "加载更多中…（已 " + _songs.Count + " 首）";
            // Keyword, offset and source are captured here so the worker uses the values of the
            // search being extended.
            string kw = _kw;
            int off = _offSearch;
            Platform plat = _platform;
            Log.LogInfo(Tag + " 续拉[" + Platforms.DisplayName(plat) + "] " + kw + " off=" + off);
            _task = Task.Run(() =>
            {
                try
                {
                    List<SongInfo> songs = Client.SearchAsync(plat, kw, MoreBatch, off).GetAwaiter().GetResult();
                    _pendingSongs = songs;
                    _offSearch += songs != null ? songs.Count : 0;
                }
                catch (Exception e) { _taskError = e.GetType().Name + ": " + e.Message; }
            });
        }

        void PlayFromList(List<SongInfo> list, int index)
        {
            // The list is copied, so later changes to the view do not change what auto-advance
            // plays.
            _autoList.Clear();
            if (list != null) _autoList.AddRange(list);
            _autoIndex = index;
            // An invalid index clears the auto list, so PlaySong gets null and only shows the
            // "nothing selected" status.
            if (index < 0 || index >= _autoList.Count)
            {
                _autoList.Clear();
                _autoIndex = -1;
            }
            PlaySong(_autoList.Count > 0 ? _autoList[index] : null);
        }

        void ClearAutoList()
        {
            _autoList.Clear();
            _autoIndex = -1;
        }

        internal void ToggleRepeatOne()
        {
            try
            {
                // With no config entry the result is always on and nothing is saved; Update
                // re-reads RepeatOne from config every frame.
                bool on = Plugin.RepeatOne == null || !Plugin.RepeatOne.Value;
                if (Plugin.RepeatOne != null) Plugin.RepeatOne.Value = on;
                RepeatOne = on;
                _status = on ? "单曲循环：开" : "单曲循环：关";
                Log.LogInfo(Tag + " 单曲循环 " + (on ? "开" : "关"));
            }
            catch { }
        }

        void PlaySong(SongInfo song)
        {
            if (song == null)
            {
                _status = "没有选中歌曲";
                return;
            }
            if (_busy)
            {
                _status = "上一个请求还没回来，等一下";
                return;
            }
            // Follow state is cleared, so a song picked here no longer follows the host and later
            // auto-advance works normally.
            _busy = true;
            _taskKind = 2;
            _taskError = null;
            _pendingUrl = null;
            _pendingSong = song;
            _remoteFollow = false;
            _remoteSong = null;
            _remoteUrl = "";
            _status = "取播放地址：" + song.Name;
            Log.LogInfo(Tag + " 取播放地址[" + Platforms.DisplayName(song.Platform) + "] " + song.Key + " " + song.Name + " - " + song.Artists);
            LyricOverlay overlay = LyricOverlay.Instance;
            // Old lyrics are cleared at once, so they do not stay up while the new URL loads.
            if (overlay != null) overlay.Clear();
            _task = Task.Run(() =>
            {
                try { _pendingUrl = Client.GetUrlAsync(song).GetAwaiter().GetResult(); }
                catch (Exception e) { _taskError = e.GetType().Name + ": " + e.Message; }
            });
        }

        // 客机点歌：先用自己的账号取直链，再把歌和直链发给房主入队
        void QueueSong(SongInfo song, string requester)
        {
            if (_busy)
            {
                _status = "上一个请求还没回来，等一下";
                return;
            }
            _busy = true;
            _taskKind = 4;
            _taskError = null;
            _pendingUrl = null;
            _pendingSong = song;
            _pendingRequester = requester;
            _status = "点歌中（取直链）：" + song.Name;
            Log.LogInfo(Tag + " 客机点歌先取流[" + Platforms.DisplayName(song.Platform) + "] " + song.Key + " " + song.Name + " - " + song.Artists);
            _task = Task.Run(() =>
            {
                try { _pendingUrl = Client.GetUrlAsync(song).GetAwaiter().GetResult(); }
                catch (Exception e) { _taskError = e.GetType().Name + ": " + e.Message; }
            });
        }

        /// <summary>
        /// Plays the requester's URL, used when the host's own fetch failed; it is broadcast with
        /// the final argument false, like a normal play.
        /// </summary>
        void PlaySongWithUrl(SongInfo song, string url)
        {
            if (_player == null) return;
            _status = "开始播放：" + song.Name;
            Log.LogInfo(Tag + " 用点歌人直链播放：" + song.Name + " - " + song.Artists);
            _remoteFollow = false;
            _reloadTries = 0;
            _player.Play(song, url, 0f);
            StartLyricFetch(song);
            MusicSync sync = MusicSync.Instance;
            if (sync != null) sync.BroadcastPlay(song, url, 0f, false);
        }

        void TogglePause()
        {
            if (_player == null) return;
            _player.TogglePause();
            // Clearing these keeps AutoAdvance from reading a manual pause as the end of a track.
            _wasPlaying = false;
            _pendingAdvance = false;
            MusicSync sync = MusicSync.Instance;
            if (sync == null) return;
            // The broadcast follows the player's state after toggling; nothing is sent when there
            // is no clip.
            if (_player.HasClip && !_player.IsPlaying) sync.BroadcastPause(true);
            else if (_player.IsPlaying) sync.BroadcastPause(false);
        }

        void StopPlayback()
        {
            if (_player == null) return;
            _player.Stop();
            // Same reset as TogglePause, so a manual stop does not trigger the next song.
            _wasPlaying = false;
            _pendingAdvance = false;
            MusicSync sync = MusicSync.Instance;
            if (sync != null) sync.BroadcastStop();
        }

        string ExplainFetchFail(SongInfo song, SongUrlResult r)
        {
            if (r == null) return "没有返回";
            // Code −110 gets a message chosen by whether the song's source is logged in; any other
            // result uses the result's own explanation.
            if (r.Code == -110)
            {
                bool logged = song != null && song.Platform == Platform.QQ ? HasQqLogin() : HasNeteaseLogin();
                if (!logged) return "-110 无权限：还没登录（扫码登录有权限的账号再试）";
                return "-110 无权限：已登录，但这首是会员曲/付费曲/无版权（当前账号没有这首歌的权限）";
            }
            return r.Explain();
        }

        void PollTask()
        {
            // Collects the single background request once it completes; runs every frame whether
            // or not the panel is open.
            if (_task == null || !_task.IsCompleted) return;
            Task t = _task;
            _task = null;
            // Rethrows any task exception so it can be recorded when the worker did not already
            // set _taskError.
            try { t.GetAwaiter().GetResult(); }
            catch (Exception e)
            {
                if (_taskError == null) _taskError = e.GetType().Name + ": " + e.Message;
            }

            // On error only _busy and the error are cleared before returning; the rest of the
            // cleanup at the end is skipped.
            if (_taskError != null)
            {
                _status = "失败：" + _taskError;
                Log.LogError(Tag + " " + _status);
                _taskError = null;
                _busy = false;
                return;
            }

            if (_taskKind == 1)
            {
                _songs.Clear();
                if (_pendingSongs != null) _songs.AddRange(_pendingSongs);
                _page = 0;
                // More may exist only when the first batch was full (40 or more).
                _hasMore = _pendingSongs != null && _pendingSongs.Count >= FetchLimit;
                _status = _songs.Count == 0
                    ? "没搜到（换个关键词，或者点预设词试试）"
                    : "搜到 " + _songs.Count + " 首 · 第 1/" + PageCount + " 页，点一行播放";
                Log.LogInfo(Tag + " 搜索结果 " + _songs.Count + " 首，共 " + PageCount + " 页");
            }
            else if (_taskKind == 3)
            {
                int added = 0;
                if (_pendingSongs != null)
                {
                    // New songs are compared by "platform:key" and duplicates are skipped, so
                    // overlapping pages from the server do not repeat rows.
                    var seen = new HashSet<string>();
                    foreach (SongInfo s in _songs) seen.Add(s.Platform + ":" + s.Key);
                    foreach (SongInfo s in _pendingSongs)
                    {
                        if (seen.Add(s.Platform + ":" + s.Key))
                        {
                            _songs.Add(s);
                            added++;
                        }
                    }
                }
                _hasMore = _pendingSongs != null && _pendingSongs.Count >= MoreBatch;
                if (added == 0 && !_hasMore)
                {
                    _status = "没有更多了（共 " + _songs.Count + " 首）";
                }
                else
                {
                    // Example: at _page 32 with 40 songs, 40 new songs give min(40, 72) = 40, so
                    // the view moves to the first new page.
                    _page = Mathf.Min(_page + PageSize, MaxPageStart);
                    _status = "又加了 " + added + " 首 · 共 " + _songs.Count + " 首 · 第 " + PageNo + "/" + PageCount + " 页";
                }
                Log.LogInfo(Tag + " 续拉 +" + added + " 首，共 " + _songs.Count + " 首，hasMore=" + _hasMore);
            }
            else if (_taskKind == 2)
            {
                // On success the song plays from 0, lyrics are fetched and the play is broadcast
                // to the room.
                if (_pendingUrl != null && _pendingUrl.Ok && _player != null)
                {
                    _status = _soloPlay
                        ? "开始播放：" + _pendingSong.Name + "（房主没装模组，只有你能听到）"
                        : "开始播放：" + _pendingSong.Name;
                    _player.Play(_pendingSong, _pendingUrl.Url, 0f);
                    StartLyricFetch(_pendingSong);
                    Log.LogInfo(Tag + " 起播音质：" + (_pendingUrl.Br / 1000) + "kbps · " + _pendingUrl.Level + " · " + _pendingSong.Name
                        + (_queueFallback && !string.IsNullOrEmpty(_queueUrlFallback) ? "〔房主账号取流，未用点歌人直链〕" : ""));
                    MusicSync sync = MusicSync.Instance;
                    if (sync != null) sync.BroadcastPlay(_pendingSong, _pendingUrl.Url, 0f, false);
                }
                else if (_queueFallback && !string.IsNullOrEmpty(_queueUrlFallback) && _pendingSong != null)
                {
                    Log.LogInfo(Tag + " 房主账号取不到（" + ExplainFetchFail(_pendingSong, _pendingUrl) + "），改用点歌人直链：" + _pendingSong.Name);
                    PlaySongWithUrl(_pendingSong, _queueUrlFallback);
                    _queueUrlFallback = "";
                }
                else
                {
                    string why = ExplainFetchFail(_pendingSong, _pendingUrl);
                    if (_queueFallback && _pendingUrl != null && _pendingUrl.Code == -110)
                        why = "这首歌是会员/付费曲：点歌人取不到直链，房主账号也没有权限（换一首，或让有会员的账号点歌）";
                    _status = "拿不到播放地址：" + why;
                    Log.LogWarning(Tag + " " + _status + " key=" + (_pendingSong != null ? _pendingSong.Key : "?"));
                }
            }
            else if (_taskKind == 4)
            {
                MusicSync sync = MusicSync.Instance;
                // The request is sent with or without a URL; the status says which.
                string url = _pendingUrl != null && _pendingUrl.Ok ? _pendingUrl.Url : "";
                if (sync != null && _pendingSong != null) sync.RequestQueue(_pendingSong, _pendingRequester ?? "我", url);
                if (!string.IsNullOrEmpty(url))
                {
                    _status = "已点歌：" + _pendingSong.Name + "（等房主批准）";
                }
                else
                {
                    string why = ExplainFetchFail(_pendingSong, _pendingUrl);
                    _status = "已点歌：" + _pendingSong.Name + "（你这账号取不到流，" + why + "，房主会用他的账号再试）";
                    Log.LogWarning(Tag + " 客机点歌取流失败，发无直链入队：" + why + " key=" + (_pendingSong != null ? _pendingSong.Key : "?"));
                }
            }

            // Resets the per-request state, including the queue fallback and solo flags, for the
            // next request.
            _taskKind = 0;
            _busy = false;
            _queueFallback = false;
            _queueUrlFallback = "";
            _soloPlay = false;
        }

        // ==================== 灵动岛 / 性能 ====================
        void UpdateIsland()
        {
            // Priority: this player's own clip, then the LocalBridge song in local mode, then the
            // 4-second preview, otherwise hidden.
            SongInfo cur = _player != null ? _player.Current : null;
            if (cur != null && _player.HasClip)
            {
                IslandShow = true;
                IslandLocal = false;
                IslandTitle = cur.Name;
                IslandArtist = cur.Artists;
                IslandLyric = "";
                return;
            }
            LocalBridge b = LocalBridge.Instance;
            if (LocalMode && b != null && b.Alive && !string.IsNullOrEmpty(b.Title))
            {
                IslandShow = true;
                IslandLocal = true;
                IslandTitle = b.Title;
                IslandArtist = b.Artist;
                IslandLyric = b.LineTextAt(b.PositionMsNow);
                return;
            }
            if (IslandOn && Time.unscaledTime < _islandPreviewUntil)
            {
                IslandShow = true;
                IslandLocal = true;
                IslandTitle = "灵动岛已开启";
                IslandArtist = "";
                IslandLyric = "放歌时会显示歌名、歌词与帧率";
                return;
            }
            IslandShow = false;
            IslandLocal = false;
            IslandTitle = "";
            IslandArtist = "";
            IslandLyric = "";
        }

        // 面板打开时每 10 秒记一次帧率和歌词层耗时
        void SamplePerf()
        {
            // Counters reset while closed, so each window measures only open time.
            if (!_open)
            {
                _perfFrames = 0;
                _perfTime = 0f;
                _perfWorst = 999f;
                _lyricMs = 0f;
                return;
            }
            float dt = Time.unscaledDeltaTime;
            // Near-zero frame times are skipped so 1 / dt cannot blow up.
            if (dt <= 0.0001f) return;
            _perfFrames++;
            _perfTime += dt;
            float fps = 1f / dt;
            if (fps < _perfWorst) _perfWorst = fps;
            _lyricMs += WorldLyricRenderer.LastTickMs;
            if (_perfTime < 10f) return;
            // Example: 600 frames over 10 s gives an average of 60 FPS; the lyric figure is the
            // summed tick cost divided by frame count.
            float avg = _perfFrames / _perfTime;
            Log.LogInfo(Tag + " [性能] 近 10s 平均 FPS " + avg.ToString("F1") + " · 最低 " + _perfWorst.ToString("F0") + " · 歌词层均值 " + (_lyricMs / _perfFrames).ToString("F2") + "ms");
            _perfFrames = 0;
            _perfTime = 0f;
            _perfWorst = 999f;
            _lyricMs = 0f;
        }

        // ==================== 自动下一首 ====================
        void AutoAdvance()
        {
            // Detects the end of a track from the change playing → not playing and then asks for
            // the next one, with guards against double advances.
            MusicPlayer p = _player;
            if (p == null)
            {
                _wasPlaying = false;
                return;
            }
            // Retries an advance that was deferred because a request was busy, once the request is
            // done.
            if (_pendingAdvance)
            {
                if (_busy) return;
                _pendingAdvance = false;
                if (RepeatOne && p.Current != null)
                {
                    PlaySong(p.Current);
                    return;
                }
                Log.LogInfo(Tag + " 补接下一首（上次取流未完成）");
                PlayNextSong();
                return;
            }
            // 跟随装了模组的房主时，切歌由房主决定
            MusicSync sync = MusicSync.Instance;
            // A guest following a modded host only tracks state; the host chooses the next song.
            if (sync != null && sync.InRoom && !sync.IsHost && sync.HostHasMod)
            {
                _wasPlaying = p.IsPlaying;
                return;
            }
            bool playing = p.IsPlaying;
            bool hasClip = p.HasClip;
            if (playing)
            {
                _wasPlaying = true;
                _lastPlayTime = p.Time;
                _playEndGrace = 0f;
                return;
            }
            if (!_wasPlaying)
            {
                if (_playEndGrace > 0f) _playEndGrace -= Time.unscaledDeltaTime;
                return;
            }
            // An end is accepted when the position is within 1.5 s of the length, or the player
            // has reset to near 0 after passing the middle. Example: length 200 s with last
            // position 199 s counts as ended.
            bool ended = hasClip && p.Length > 1f
                && (p.Time >= p.Length - 1.5f || _lastPlayTime >= p.Length - 1.5f || (p.Time < 0.35f && _lastPlayTime >= p.Length * 0.5f));
            // Clips reporting a length of 1 s or less count as ended once they had played past 3
            // s.
            if (!ended && hasClip && p.Length <= 1f && _lastPlayTime > 3f) ended = true;
            // Otherwise it was a pause or stop in mid-track, so the edge is consumed without
            // advancing.
            if (!ended)
            {
                _wasPlaying = false;
                _playEndGrace = 0f;
                return;
            }
            _wasPlaying = false;
            // The grace timer blocks a second advance for 1 s; it only counts down in the
            // not-playing branch above.
            if (_playEndGrace > 0f) return;
            _playEndGrace = 1f;
            Log.LogInfo(Tag + " 播放结束（" + _lastPlayTime.ToString("F1") + "s / " + p.Length.ToString("F1") + "s），自动接下一首");
            PlayNextSong();
        }

        /// <summary>
        /// Automatic next, from AutoAdvance: stops at the end of the list and honours repeat and
        /// the host queue.
        /// </summary>
        void PlayNextSong() { NextCore(true); }

        /// <summary>
        /// Manual next, called from outside: wraps to the first song.
        /// </summary>
        internal void PlayNextManual() { NextCore(false); }

        /// <summary>
        /// The list the current run started from if any; otherwise the list on screen.
        /// </summary>
        List<SongInfo> QueueList() { return _autoList.Count > 0 ? _autoList : ActiveSongs; }

        /// <summary>
        /// Matches by key only, so the first entry with the same key wins.
        /// </summary>
        int IndexInQueue(List<SongInfo> list, SongInfo cur)
        {
            if (list == null || cur == null) return -1;
            for (int i = 0; i < list.Count; i++)
                if (list[i].Key == cur.Key) return i;
            return -1;
        }

        internal void PlayPrevManual()
        {
            MusicPlayer p = _player;
            SongInfo cur = p != null ? p.Current : null;
            if (cur == null)
            {
                _status = "还没有在放的歌";
                return;
            }
            if (_busy)
            {
                _status = "上一个请求还没回来，等一下";
                return;
            }
            List<SongInfo> list = QueueList();
            if (list.Count == 0)
            {
                _status = "列表空，无法切歌";
                return;
            }
            int idx = IndexInQueue(list, cur);
            // When the current song is not found, the saved index is used, or 0.
            if (idx < 0) idx = _autoIndex >= 0 ? _autoIndex : 0;
            int prev = idx - 1;
            // Example: at index 0 in a list of 5, previous wraps to index 4.
            if (prev < 0)
            {
                prev = list.Count - 1;
                _status = "已是第一首，回到最后一首";
            }
            _autoIndex = prev;
            Log.LogInfo(Tag + " 手动上一首（" + (prev + 1) + "/" + list.Count + "）：" + list[prev].Name + " - " + list[prev].Artists);
            PlaySong(list[prev]);
        }

        /// <summary>
        /// Checks in order: host-follow wait (automatic only), busy deferral, repeat-one, the
        /// host's request queue (automatic only), then the list.
        /// </summary>
        void NextCore(bool auto)
        {
            MusicPlayer p = _player;
            SongInfo cur = p != null ? p.Current : null;
            if (auto && _remoteFollow)
            {
                _status = "等房主切歌…";
                return;
            }
            if (_busy)
            {
                // While busy, both kinds wait 1.5 s; only the automatic one is queued for retry.
                _playEndGrace = 1.5f;
                if (auto) _pendingAdvance = true;
                return;
            }
            if (auto && RepeatOne && cur != null)
            {
                Log.LogInfo(Tag + " 单曲循环：重播 " + cur.Name);
                PlaySong(cur);
                return;
            }
            // 房主自动接歌时优先放点歌队列
            MusicSync sync = MusicSync.Instance;
            // A host taking the next song from the request queue pops the first item, broadcasts
            // the new queue and keeps its requester URL as a fallback.
            if (auto && sync != null && sync.IsHost && sync.Queue.Count > 0)
            {
                SongInfo q = sync.Queue[0];
                string url = sync.QueueUrlAt(0);
                sync.RemoveQueueItem(0);
                sync.BroadcastQueueState();
                Log.LogInfo(Tag + " 自动接播队列：" + q.Name + " - " + q.Artists + "（剩余 " + sync.Queue.Count + " 首）" + (string.IsNullOrEmpty(url) ? "〔无点歌人直链〕" : "〔用点歌人直链〕"));
                _queueFallback = true;
                _queueUrlFallback = url;
                ClearAutoList();
                PlaySong(q);
                return;
            }
            List<SongInfo> list = QueueList();
            if (list.Count == 0)
            {
                _status = "列表空，无法自动切歌";
                return;
            }
            if (cur == null) return;
            int idx = IndexInQueue(list, cur);
            // Example: a list of 5 with the current song at index 4; automatic next stops and
            // clears the auto list, manual next wraps to 0.
            if (idx < 0) idx = _autoIndex >= 0 && _autoIndex < list.Count ? _autoIndex : -1;
            int next = idx + 1;
            if (next >= list.Count)
            {
                if (!auto)
                {
                    next = 0;
                    _status = "已是最后一首，回到第一首";
                    Log.LogInfo(Tag + " 手动下一首到末尾，回到第一首");
                }
                else
                {
                    _status = "已播到列表末尾（共 " + list.Count + " 首）";
                    Log.LogInfo(Tag + " 自动续播到末尾，停止（共 " + list.Count + " 首）");
                    ClearAutoList();
                    return;
                }
            }
            SongInfo song = list[next];
            // When the next entry has the same key as the current song, it is skipped once so the
            // same track is not replayed.
            if (song != null && cur != null && song.Key == cur.Key && list.Count > 1)
            {
                next = (next + 1) % list.Count;
                song = list[next];
            }
            _autoIndex = next;
            Log.LogInfo(Tag + (auto ? " 自动切下一首（" : " 手动下一首（") + (next + 1) + "/" + list.Count + "）：" + song.Name + " - " + song.Artists);
            PlaySong(song);
        }

        // ==================== 视图 / 收藏 ====================
        List<SongInfo> ActiveSongs
        {
            get
            {
                // Queue view shows MusicSync's live list directly, so host removals show at once.
                if (_view == 2)
                {
                    MusicSync sync = MusicSync.Instance;
                    return sync != null ? sync.Queue : _emptySongs;
                }
                return _view == 1 ? _favorites : _songs;
            }
        }

        void SwitchView(int v)
        {
            if (_view == v) return;
            _view = v;
            // Page resets and the library reloads if favourites or history changed.
            _page = 0;
            RefreshLibrary();
            string name = v == 2 ? "一起听队列" : v == 0 ? "搜索结果" : "收藏";
            _status = "已切到「" + name + "」";
            Log.LogInfo(Tag + " 视图 → " + name);
        }

        void RefreshLibrary()
        {
            // Reloads from storage only when marked dirty.
            if (!_libDirty) return;
            _libDirty = false;
            _favorites.Clear();
            _favorites.AddRange(LibraryStore.LoadFavorites());
            _history.Clear();
            _history.AddRange(LibraryStore.LoadHistory());
        }

        // 预设词位置：有搜索历史就显示历史，否则显示内置预设
        string TagLabel(int i)
        {
            // Returns null for slots past the history count, which hides those chips.
            if (i < 0 || i >= Presets.Length) return null;
            if (_history.Count > 0) return i < _history.Count ? _history[i] : null;
            return Presets[i];
        }

        void ToggleFavorite(SongInfo s)
        {
            if (s == null) return;
            // Favourites are keyed by song key only, then the list is reloaded right away so the
            // count and hearts update.
            if (LibraryStore.IsFavorite(s.Key))
            {
                LibraryStore.RemoveFavorite(s.Key);
                _status = "已取消收藏：" + s.Name;
            }
            else
            {
                LibraryStore.AddFavorite(s);
                _status = "已收藏：" + s.Name;
            }
            _libDirty = true;
            RefreshLibrary();
            Log.LogInfo(Tag + " " + _status + "（收藏总数 " + _favorites.Count + "）");
        }

        // ==================== 歌词 ====================
        void StartLyricFetch(SongInfo song)
        {
            if (song == null) return;
            // A second call while a fetch is running is ignored, so a quick song change keeps the
            // first song's request.
            if (_lyricTask != null) return;
            _lyricSong = song;
            _lyricResult = null;
            _lyricTask = Task.Run(() =>
            {
                try { _lyricResult = Client.GetLyricAsync(song).GetAwaiter().GetResult(); }
                catch (Exception e) { Log.LogWarning(Tag + " 取歌词失败：" + e.Message); }
            });
        }

        void PollLyric()
        {
            if (_lyricTask == null || !_lyricTask.IsCompleted) return;
            _lyricTask = null;
            SongInfo song = _lyricSong;
            LyricResult result = _lyricResult;
            _lyricSong = null;
            _lyricResult = null;
            // Results are taken and cleared first, so each fetch is handed over once.
            if (song == null) return;
            LyricOverlay overlay = LyricOverlay.Instance;
            if (overlay == null) return;
            if (result == null || !result.HasLyric)
            {
                // A song with no lyrics gets an empty string, replacing what was shown before.
                overlay.SetLyrics(song, "");
                return;
            }
            overlay.SetLyrics(song, result.Lrc, result.Translated);
        }

        // ==================== 布局 ====================
        Rect RowRect(int i)
        {
            // Example: row 2 sits at list top + 4 + 80; the heart button is placed 46 units in
            // from the right edge of the row, centred vertically.
            Rect r = new Rect(_rList.x + 4f, _rList.y + 4f + i * RowH, _rList.width - 8f, 38f);
            _rFavBtn[i] = new Rect(r.xMax - 46f, r.y + (r.height - 32f) * 0.5f, 38f, 32f);
            return r;
        }

        void ComputeLayout()
        {
            // All values are base units; the panel matrix in OnGUI scales them.
            float h = _collapsed ? Grip : PanelH + Grip;
            _rPanel = new Rect(0f, 0f, PanelW, h);

            // 标题栏右侧按钮从右往左排
            float x = PanelW - 12f;
            // Buttons are placed right to left from x 820: close 796, collapse 768, zoom in 742,
            // zoom out 716; the drag grip takes the remaining 698 units.
            x -= 24f; _rClose = new Rect(x, 4f, 24f, 18f);
            x -= 28f; _rCollapse = new Rect(x, 4f, 28f, 18f);
            x -= 26f; _rZoomIn = new Rect(x, 4f, 26f, 18f);
            x -= 26f; _rZoomOut = new Rect(x, 4f, 26f, 18f);
            _rGrip = new Rect(10f, 2f, x - 18f, 22f);
            _rResize = _collapsed ? Rect.zero : new Rect(PanelW - 20f, h - 20f, 20f, 20f);

            // 登录窗：屏幕居中
            _rLoginCard = new Rect(Mathf.Max(12f, (Screen.width - 392f) * 0.5f), Mathf.Max(12f, (Screen.height - 520f) * 0.5f), 392f, 520f);
            _rLoginQr = new Rect(_rLoginCard.x + 88f, _rLoginCard.y + 86f, 216f, 216f);
            float by = _rLoginCard.yMax - 92f;
            _rLoginRefresh = new Rect(_rLoginCard.x + 24f, by, 88f, 34f);
            _rLoginClip = new Rect(_rLoginRefresh.xMax + 8f, by, 156f, 34f);
            _rLoginClose = new Rect(_rLoginCard.xMax - 24f - 84f, by, 84f, 34f);
            _rLoginLogout = new Rect(_rLoginCard.x + 24f, by + 42f, 120f, 30f);
            _rLoginMode = new Rect(_rLoginCard.x + 152f, by + 42f, 168f, 30f);

            // Collapsed panels need only the title-bar rects.
            if (_collapsed) return;

            // 左侧音源栏
            float top = Grip;
            // The nav column ends at y 26 + 14 + 668 = 708; the lyric rows are stacked upward from
            // there, 44 apart.
            _rNav = new Rect(14f, top + 14f, NavW, 668f);
            _rNavLine = new Rect(_rNav.xMax + 14f, top + 20f, 1f, 656f);
            float ny = _rNav.y + 10f;
            for (int i = 0; i < Platforms.All.Length; i++)
            {
                _rNavItem[i] = new Rect(_rNav.x + 6f, ny, 84f, 46f);
                ny += 52f;
            }
            _rFavNav = new Rect(_rNav.x + 6f, ny, 84f, 38f);
            _rQueueNav = new Rect(_rNav.x + 6f, ny + 44f, 84f, 38f);
            // 歌词配置行：从侧边栏底部往上排
            _rLyricPos = new Rect(_rNav.x + 6f, _rNav.yMax - 52f, 84f, 42f);
            _rLyricSize = new Rect(_rNav.x + 6f, _rNav.yMax - 96f, 84f, 42f);
            _rLyricDist = new Rect(_rNav.x + 6f, _rNav.yMax - 140f, 84f, 42f);
            _rLyricEdge = new Rect(_rNav.x + 6f, _rNav.yMax - 184f, 84f, 42f);
            _rLyricHeight = new Rect(_rNav.x + 6f, _rNav.yMax - 228f, 84f, 42f);
            _rLyricColor = new Rect(_rNav.x + 6f, _rNav.yMax - 272f, 84f, 42f);
            _rLyricBright = new Rect(_rNav.x + 6f, _rNav.yMax - 316f, 84f, 42f);
            _rLyricFont = new Rect(_rNav.x + 6f, _rNav.yMax - 360f, 84f, 42f);
            _rLyricDepth = new Rect(_rNav.x + 6f, _rNav.yMax - 404f, 84f, 42f);

            // 右侧内容
            float left = _rNav.xMax + 28f;
            // Right content starts at x 138 and is 832 − 18 − 138 = 676 wide.
            float w = PanelW - 18f - left;
            float y = top + 14f;
            _rCover = new Rect(left, y, BigCover, BigCover);
            _rTitle = new Rect(left + 64f, y + 3f, w - 64f - 210f, 24f);
            _rArtist = new Rect(left + 64f, y + 29f, w - 64f - 210f, 18f);
            // The fixed x of 750 plus a width of 64 ends at 814, the right edge of the content.
            _rBadge = new Rect(750f, y + 5f, 64f, 22f);
            _rTheme = new Rect(_rBadge.x - 8f - 56f, y + 5f, 56f, 22f);
            y += 66f;
            _rHeaderLine = new Rect(left, y, w, 1f);
            y += 12f;

            float searchBtnW = 76f;
            float clearW = 60f;
            // The search field gets 676 − 76 − 60 − 16 = 524 units.
            _rSearch = new Rect(left, y, w - searchBtnW - clearW - 16f, 36f);
            _rSearchBtn = new Rect(_rSearch.xMax + 8f, y, searchBtnW, 36f);
            _rClear = new Rect(_rSearchBtn.xMax + 8f, y, clearW, 36f);
            y += 48f;

            float cx = left;
            for (int i = 0; i < Presets.Length; i++)
            {
                string label = TagLabel(i);
                if (label == null)
                {
                    _rPreset[i] = Rect.zero;
                    continue;
                }
                // Chip width is 26 plus 15 per character, e.g. a 3-character word is 71 units
                // wide.
                float cw = 26f + label.Length * 15f;
                _rPreset[i] = new Rect(cx, y, cw, 26f);
                cx += cw + 8f;
            }
            y += 36f;

            _rStatus = new Rect(left, y, w, 18f);
            y += 24f;
            _rList = new Rect(left, y, w, 328f);
            y = _rList.yMax + 12f;
            _rPrev = new Rect(left, y, 76f, 28f);
            _rNext = new Rect(_rPrev.xMax + 8f, y, 76f, 28f);
            _rPageInfo = new Rect(_rNext.xMax + 12f, y, w - 184f, 28f);
            y += 40f;

            _rBar = new Rect(left, y, w, 76f);
            _rProgress = new Rect(left + 16f, y + 14f, w - 32f, 3f);
            _rTime = new Rect(left + 16f, y + 30f, 160f, 20f);
            float mid = left + w * 0.5f;
            _rPause = new Rect(mid - 22f, y + 26f, 44f, 44f);
            _rStop = new Rect(mid - 22f - 12f - 72f, y + 33f, 72f, 30f);
            _rVolText = new Rect(left + w - 16f - 56f, y + 33f, 56f, 20f);
            _rVolUp = new Rect(_rVolText.x - 8f - 32f, y + 33f, 32f, 30f);
            _rVolDown = new Rect(_rVolUp.x - 36f, y + 33f, 32f, 30f);
            y += 88f;
            _rHint = new Rect(left, y, w, 16f);
        }

        // ==================== 样式 ====================
        GUIStyle RoundStyle(int radius, Color fill, Color border, float bw)
        {
            // The nine-slice border of radius + 3 leaves only the middle 2 pixels of the 2 ×
            // radius + 8 texture to stretch, so corners never distort.
            GUIStyle s = new GUIStyle { normal = { background = RoundTex(radius, fill, border, bw) } };
            int b = radius + 3;
            s.border = new RectOffset(b, b, b, b);
            return s;
        }

        // SDF 圆角矩形：抗锯齿边缘 + bw 宽的描边渐变
        Texture2D RoundTex(int radius, Color fill, Color border, float bw)
        {
            // Rounded-rectangle signed distance: negative inside, positive outside. Example radius
            // 10, size 28: the pixel at (0, 14) has distance −0.5, giving full alpha and, with a
            // 1-pixel border, an even mix of border and fill.
            int size = radius * 2 + 8;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.DontSave;
            _texs.Add(tex);
            Color32[] px = new Color32[size * size];
            float half = size * 0.5f;
            float r = radius;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float qx = Mathf.Abs(x + 0.5f - half) - (half - r);
                    float qy = Mathf.Abs(y + 0.5f - half) - (half - r);
                    float ox = Mathf.Max(qx, 0f);
                    float oy = Mathf.Max(qy, 0f);
                    float dist = Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
                    // Alpha fades over about one pixel around the edge for smooth corners.
                    float alpha = Mathf.Clamp01(0.5f - dist);
                    // With a border width, the colour blends from border at the edge to fill over
                    // that many pixels inward; with none it is fill throughout.
                    float inner = bw <= 0.01f ? 1f : Mathf.Clamp01(-dist / bw);
                    Color c = Color.Lerp(border, fill, inner);
                    px[y * size + x] = new Color32(
                        (byte)(Mathf.Clamp01(c.r) * 255f),
                        (byte)(Mathf.Clamp01(c.g) * 255f),
                        (byte)(Mathf.Clamp01(c.b) * 255f),
                        (byte)(Mathf.Clamp01(c.a) * alpha * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            return tex;
        }

        Texture2D FlatTex(Color c)
        {
            // One-pixel texture used for lines, masks and progress bars; it is tracked so it can
            // be destroyed later.
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.DontSave;
            tex.SetPixel(0, 0, c);
            tex.Apply(false, false);
            _texs.Add(tex);
            return tex;
        }

        GUIStyle Text(int size, Color c, TextAnchor anchor, bool bold = false)
        {
            // Starts from GUI.skin.label, which is only readable inside OnGUI; EnsureStyles is
            // called there.
            GUIStyle s = new GUIStyle(GUI.skin.label);
            if (_font != null) s.font = _font;
            s.fontSize = size;
            s.alignment = anchor;
            s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            s.normal.textColor = c;
            s.richText = true;
            s.wordWrap = false;
            s.clipping = TextClipping.Clip;
            s.margin = new RectOffset(0, 0, 0, 0);
            s.padding = new RectOffset(0, 0, 0, 0);
            return s;
        }

        void EnsureStyles()
        {
            // Builds all styles once per palette; the flag is set first, so a failure is not
            // retried every frame.
            if (_styleReady) return;
            _styleReady = true;
            try
            {
                if (_font == null)
                {
                    try
                    {
                        // On failure _font stays null and Text keeps the skin's font.
                        _font = Font.CreateDynamicFontFromOSFont(new string[] { "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "Malgun Gothic", "Tahoma", "Segoe UI" }, 16);
                    }
                    catch { }
                }
                Palette p = _pal;
                Color clear = new Color(0f, 0f, 0f, 0f);
                _sShadow = RoundStyle(18, new Color(0f, 0f, 0f, 0.55f), new Color(0f, 0f, 0f, 0.55f), 0f);
                _sPanel = RoundStyle(16, Palette.A(p.Bg, 0.985f), Palette.A(p.Border, 0.85f), 1.2f);
                _sPanelThin = RoundStyle(8, Palette.A(p.Bg, 0.985f), Palette.A(p.Border, 0.85f), 1.2f);
                _sCard = RoundStyle(12, p.Input, Palette.A(p.Border, 0.55f), 1f);
                _sBar = RoundStyle(14, p.Nav, Palette.A(p.Border, 0.55f), 1f);
                _sField = RoundStyle(10, p.Input, Palette.A(p.Border, 0.6f), 1f);
                _sFieldFocus = RoundStyle(10, p.Input, p.Accent, 1.6f);
                _sBtn = RoundStyle(9, p.Elem, Palette.A(p.Border, 0.7f), 1f);
                _sBtnHi = RoundStyle(9, p.ElemHover, p.Border, 1f);
                _sBtnOff = RoundStyle(9, Palette.Lerp(p.Bg, p.Elem, 0.55f), Palette.A(p.Border, 0.35f), 1f);
                _sPrimary = RoundStyle(9, p.Accent, Palette.A(Color.white, 0.2f), 1f);
                _sPrimaryHi = RoundStyle(9, p.AccentHover, Palette.A(Color.white, 0.3f), 1f);
                _sChip = RoundStyle(13, p.Elem, Palette.A(p.Border, 0.55f), 1f);
                _sChipHi = RoundStyle(13, p.ElemHover, p.Accent, 1f);
                _sRowHi = RoundStyle(9, p.ElemHover, clear, 0f);
                _sRowPlay = RoundStyle(9, Palette.Lerp(p.Elem, p.Accent, 0.2f), clear, 0f);
                _sBadge = RoundStyle(11, p.Elem, Palette.A(p.Border, 0.6f), 1f);
                _sCover = RoundStyle(10, p.ElemHover, Palette.A(p.Border, 0.7f), 1f);
                _sLight = RoundStyle(12, new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 1f, 1f), 0f);

                _texDivider = FlatTex(Palette.A(p.Border, 0.55f));
                _texAccent = FlatTex(p.Accent);
                _texProgBg = FlatTex(Palette.A(p.Text, 0.1f));
                _texProgFill = FlatTex(p.Accent);
                _texCoverEmpty = FlatTex(Palette.A(p.Accent, 0.55f));
                _texDot = RoundTex(5, Color.white, clear, 0f);

                Color soft = Palette.A(p.Text2, 0.95f);
                Color faint = Palette.A(p.Text2, 0.62f);
                _h1 = Text(16, p.Text, TextAnchor.MiddleLeft, true);
                _sub = Text(10, faint, TextAnchor.MiddleRight);
                _body = Text(14, p.Text, TextAnchor.MiddleLeft);
                _bodyHi = Text(14, p.Text, TextAnchor.MiddleLeft, true);
                _dim = Text(13, soft, TextAnchor.MiddleLeft);
                _placeholder = Text(13, faint, TextAnchor.MiddleLeft);
                _tiny = Text(11, faint, TextAnchor.MiddleLeft);
                _rowText = Text(14, p.Text, TextAnchor.MiddleLeft);
                _rowTextHi = Text(14, p.Text, TextAnchor.MiddleLeft, true);
                _artist = Text(12, soft, TextAnchor.MiddleRight);
                _dur = Text(12, faint, TextAnchor.MiddleRight);
                _statusOk = Text(12, soft, TextAnchor.MiddleLeft);
                _statusErr = Text(12, Palette.Lerp(p.Text, Palette.Hex(0xFF5A5A), 0.7f), TextAnchor.MiddleLeft);
                _stateRight = Text(12, soft, TextAnchor.MiddleRight);
                _timeText = Text(12, soft, TextAnchor.MiddleLeft);
                _barDim = Text(11, faint, TextAnchor.MiddleRight);
                _btnText = Text(13, p.Text, TextAnchor.MiddleCenter);
                _btnTextOff = Text(13, Palette.A(faint, 0.55f), TextAnchor.MiddleCenter);
                _btnTextPrimary = Text(13, Palette.Hex(0xFFFFFF), TextAnchor.MiddleCenter, true);
                _btnTextSmall = Text(11, p.Text, TextAnchor.MiddleCenter);
                _chipText = Text(12, Palette.Lerp(soft, p.Accent, 0.45f), TextAnchor.MiddleCenter);
                _badgeOk = Text(11, Palette.Hex(0x8FDCA8), TextAnchor.MiddleCenter);
                _badgeBusy = Text(11, Palette.Hex(0xF9C26A), TextAnchor.MiddleCenter);
                _hintCenter = Text(12, faint, TextAnchor.MiddleCenter);
                _loginStatus = Text(12, soft, TextAnchor.UpperCenter);
                _loginStatus.wordWrap = true;
                _loginStatusHint = Text(11, faint, TextAnchor.MiddleCenter);
                _loginMask = FlatTex(new Color(0f, 0f, 0f, 0.66f));

                // Cached as hex so labels can colour parts of a string with rich-text tags.
                _accentHex = "#" + ColorUtility.ToHtmlStringRGB(p.Accent);
                _faintHex = "#" + ColorUtility.ToHtmlStringRGB(faint);
            }
            catch (Exception e)
            {
                Log.LogWarning(Tag + " 初始化界面样式失败：" + e.Message + "（会退回默认皮肤）");
            }
        }

        void RebuildStyles()
        {
            // Destroys every tracked texture and clears the flag, so the next OnGUI rebuilds the
            // styles with the new palette.
            for (int i = 0; i < _texs.Count; i++)
            { try { if (_texs[i] != null) Destroy(_texs[i]); } catch { } }
            _texs.Clear();
            _styleReady = false;
        }

        void CycleTheme()
        {
            // Wraps to the first palette after the last and saves the index.
            _themeIdx = (_themeIdx + 1) % Palettes.Count;
            _pal = Palettes.Get(_themeIdx);
            Plugin.Theme.Value = _themeIdx;
            RebuildStyles();
            _status = "配色切换：" + _pal.Name;
            Log.LogInfo(Tag + " 配色 → " + _pal.Name);
        }

        void ToggleLyric()
        {
            // Flips the saved lyric setting directly, the same as the lyric hotkey.
            bool on = !Plugin.LyricEnabled.Value;
            Plugin.LyricEnabled.Value = on;
            _status = "歌词 " + (on ? "开" : "关");
            Log.LogInfo(Tag + " 歌词 → " + (on ? "开" : "关"));
        }

        Texture2D CoverOf(SongInfo s)
        {
            // Without a URL or cache there is no cover; otherwise the cache may return null until
            // the image is loaded.
            if (s == null || string.IsNullOrEmpty(s.AlbumPicUrl) || _covers == null) return null;
            return _covers.Get(s.AlbumPicUrl);
        }

        void DrawCover(Rect r, SongInfo s)
        {
            Texture2D tex = CoverOf(s);
            if (tex != null)
            {
                GUI.DrawTexture(r, tex, ScaleMode.ScaleAndCrop);
                return;
            }
            // Placeholder block with a short accent bar, drawn until the cover texture exists.
            GUI.Box(r, GUIContent.none, _sCover);
            GUI.DrawTexture(new Rect(r.x + r.width * 0.28f, r.yMax - 8f, r.width * 0.44f, 2f), _texCoverEmpty);
        }

        void DrawNav()
        {
            GUI.Box(_rNav, GUIContent.none, _sCard);
            GUI.DrawTexture(_rNavLine, _texDivider);

            for (int i = 0; i < Platforms.All.Length; i++)
            {
                Platform plat = Platforms.All[i];
                Rect r = _rNavItem[i];
                // The selected source gets the playing-row style and a brand-coloured bar; the
                // others only highlight on hover.
                bool on = plat == _platform;
                bool hover = _mouseValid && r.Contains(_lm);
                if (on) GUI.Box(r, GUIContent.none, _sRowPlay);
                else if (hover) GUI.Box(r, GUIContent.none, _sRowHi);
                if (on)
                {
                    Color prev = GUI.color;
                    GUI.color = BrandColor(plat);
                    GUI.DrawTexture(new Rect(r.x + 2f, r.y + 8f, 2f, r.height - 16f), Texture2D.whiteTexture);
                    GUI.color = prev;
                }
                Color prevDot = GUI.color;
                GUI.color = BrandColor(plat);
                GUI.DrawTexture(new Rect(r.x + 14f, r.y + r.height * 0.5f - 5f, 10f, 10f), _texDot);
                GUI.color = prevDot;
                GUI.Label(new Rect(r.x + 32f, r.y + 5f, r.width - 38f, 20f), Platforms.DisplayName(plat), on ? _rowTextHi : _rowText);
                GUI.Label(new Rect(r.x + 32f, r.y + 24f, r.width - 38f, 16f), on ? "当前音源" : "点击切换", _tiny);
            }

            DrawViewNav(_rFavNav, "♥ 收藏", _favorites.Count, _view == 1);
            MusicSync sync = MusicSync.Instance;
            DrawViewNav(_rQueueNav, "♪ 一起听", sync != null ? sync.Queue.Count : 0, _view == 2);

            Rect rp = _rLyricPos;
            // Each settings row shows its current config value and highlights on hover; the click
            // handling is in HandleMouse.
            bool lyricOn = Plugin.LyricEnabled.Value;
            if (_mouseValid && rp.Contains(_lm)) GUI.Box(rp, GUIContent.none, _sRowHi);
            GUI.Label(new Rect(rp.x + 8f, rp.y + 3f, rp.width - 10f, 16f), "歌词 " + (lyricOn ? "开" : "关"), lyricOn ? _badgeOk : _dim);
            GUI.Label(new Rect(rp.x + 8f, rp.y + 21f, rp.width - 10f, 16f), "世界空间 · 左右 3D", _tiny);

            Rect rs = _rLyricSize;
            if (_mouseValid && rs.Contains(_lm)) GUI.Box(rs, GUIContent.none, _sRowHi);
            GUI.Label(new Rect(rs.x + 8f, rs.y + 3f, rs.width - 10f, 16f), "字号 " + Plugin.LyricSize.Value, _rowText);
            GUI.Label(new Rect(rs.x + 8f, rs.y + 21f, rs.width - 10f, 16f), "点击调整", _tiny);

            Rect rd = _rLyricDist;
            if (_mouseValid && rd.Contains(_lm)) GUI.Box(rd, GUIContent.none, _sRowHi);
            GUI.Label(new Rect(rd.x + 8f, rd.y + 3f, rd.width - 10f, 16f), "距离 " + Plugin.LyricDistance.Value.ToString("0.#"), _rowText);
            GUI.Label(new Rect(rd.x + 8f, rd.y + 21f, rd.width - 10f, 16f), "点击调整", _tiny);

            Rect re = _rLyricEdge;
            if (_mouseValid && re.Contains(_lm)) GUI.Box(re, GUIContent.none, _sRowHi);
            GUI.Label(new Rect(re.x + 8f, re.y + 3f, re.width - 10f, 16f), "左右 " + (Plugin.LyricEdge.Value * 100f).ToString("0") + "%", _rowText);
            GUI.Label(new Rect(re.x + 8f, re.y + 21f, re.width - 10f, 16f), "两侧 " + Plugin.SideName(Plugin.LyricSide.Value), _tiny);

            Rect rc = _rLyricColor;
            if (_mouseValid && rc.Contains(_lm)) GUI.Box(rc, GUIContent.none, _sRowHi);
            Color lit = LyricColors.Lit;
            lit.a = 1f;
            Color prevColor = GUI.color;
            GUI.color = lit;
            GUI.DrawTexture(new Rect(rc.x + 9f, rc.y + 8f, 10f, 10f), _texDot);
            GUI.color = prevColor;
            GUI.Label(new Rect(rc.x + 25f, rc.y + 3f, rc.width - 28f, 16f), LyricColors.CurrentName(), _rowText);
            GUI.Label(new Rect(rc.x + 9f, rc.y + 21f, rc.width - 10f, 16f), "点击换配色", _tiny);

            Rect rh = _rLyricHeight;
            if (_mouseValid && rh.Contains(_lm)) GUI.Box(rh, GUIContent.none, _sRowHi);
            GUI.Label(new Rect(rh.x + 8f, rh.y + 3f, rh.width - 10f, 16f), "高度 " + (Plugin.LyricY.Value * 100f).ToString("0"), _rowText);
            GUI.Label(new Rect(rh.x + 8f, rh.y + 21f, rh.width - 10f, 16f), "点击调整", _tiny);

            Rect rb = _rLyricBright;
            if (_mouseValid && rb.Contains(_lm)) GUI.Box(rb, GUIContent.none, _sRowHi);
            GUI.Label(new Rect(rb.x + 8f, rb.y + 3f, rb.width - 10f, 16f), "亮度 " + Plugin.LyricBrightness.Value.ToString("0.0"), _rowText);
            GUI.Label(new Rect(rb.x + 8f, rb.y + 21f, rb.width - 10f, 16f), "点击调整", _tiny);
        }

        void DrawViewNav(Rect r, string label, int count, bool on)
        {
            // Shows a count when there are items, otherwise a hint line.
            bool hover = _mouseValid && r.Contains(_lm);
            if (on) GUI.Box(r, GUIContent.none, _sRowPlay);
            else if (hover) GUI.Box(r, GUIContent.none, _sRowHi);
            if (on)
            {
                Color prev = GUI.color;
                GUI.color = _pal.Accent;
                GUI.DrawTexture(new Rect(r.x + 2f, r.y + 6f, 2f, r.height - 12f), Texture2D.whiteTexture);
                GUI.color = prev;
            }
            GUI.Label(new Rect(r.x + 10f, r.y + 3f, r.width - 40f, 16f), label, on ? _rowTextHi : _rowText);
            if (count > 0)
            {
                GUI.Label(new Rect(r.xMax - 30f, r.y + 3f, 26f, 16f), count.ToString(), _dim);
                return;
            }
            GUI.Label(new Rect(r.x + 10f, r.y + 21f, r.width - 40f, 14f), on ? "当前视图" : "点击查看", _tiny);
        }

        // ==================== 歌词设置循环 ====================
        void CycleLyricBright()
        {
            // Picks the first step above the current value, wrapping to the first. Examples: 1.3
            // gives 1.6, 1.9 gives 1.0, and a hand-edited 2.5 also gives 1.0.
            float[] steps = { 1f, 1.3f, 1.6f, 1.9f };
            float cur = Plugin.LyricBrightness.Value;
            float next = steps[0];
            for (int i = 0; i < steps.Length; i++)
                if (steps[i] > cur + 0.01f) { next = steps[i]; break; }
            Plugin.LyricBrightness.Value = next;
            _status = "歌词亮度 → " + next.ToString("0.0") + "（下一句生效；也可以改 cfg 的 [歌词] Brightness）";
            Log.LogInfo(Tag + " 歌词亮度 → " + next.ToString("0.0"));
        }

        void CycleLyricHeight()
        {
            // Same step-up-and-wrap rule; 0.62 or anything larger goes back to 0.4.
            float[] steps = { 0.4f, 0.44f, 0.5f, 0.56f, 0.62f };
            float cur = Plugin.LyricY.Value;
            float next = steps[0];
            for (int i = 0; i < steps.Length; i++)
                if (steps[i] > cur + 0.001f) { next = steps[i]; break; }
            Plugin.LyricY.Value = next;
            _status = "歌词高度 → 屏幕 " + (next * 100f).ToString("0") + "% 处";
            Log.LogInfo(Tag + " 歌词高度 → " + (next * 100f).ToString("0") + "%");
        }

        void CycleLyricDistance()
        {
            // Same rule; 12 or more goes back to 3.
            float[] steps = { 3f, 4f, 6f, 8f, 10f, 12f };
            float cur = Plugin.LyricDistance.Value;
            float next = steps[0];
            for (int i = 0; i < steps.Length; i++)
                if (steps[i] > cur + 0.001f) { next = steps[i]; break; }
            Plugin.LyricDistance.Value = next;
            _status = "歌词距离 → " + next.ToString("0") + " 格（越小越贴脸）";
            Log.LogInfo(Tag + " 歌词距离 → " + next.ToString("0"));
        }

        void CycleLyricFont()
        {
            List<FontLibrary.Option> fonts = FontLibrary.Cycle;
            // A list of one or fewer means only the automatic entry exists, so nothing changes.
            if (fonts == null || fonts.Count <= 1)
            {
                _status = "系统里没找到可用的字体文件";
                Log.LogWarning(Tag + " 没有可用字体：FontLibrary.Cycle 只有「自动」");
                return;
            }
            string cur = Plugin.LyricFont == null ? "" : (Plugin.LyricFont.Value ?? "");
            int idx = 0;
            // An unknown saved family keeps index 0, so the next pick is the second entry.
            for (int i = 0; i < fonts.Count; i++)
            {
                if (string.Equals(fonts[i].Family, cur, StringComparison.OrdinalIgnoreCase))
                {
                    idx = i;
                    break;
                }
            }
            idx = (idx + 1) % fonts.Count;
            if (Plugin.LyricFont != null) Plugin.LyricFont.Value = fonts[idx].Family;
            // Bumping the revision is how WorldLyricRenderer learns that the font setting changed.
            WorldLyricRenderer.FontRevision++;
            _status = "歌词字体 → " + (fonts[idx].Family.Length == 0 ? "自动" : fonts[idx].Label);
            Log.LogInfo(Tag + " 歌词字体 → " + (fonts[idx].Family.Length == 0 ? "自动" : fonts[idx].Family) + "（共 " + fonts.Count + " 个可选）");
        }

        void CycleLyricDepth()
        {
            // Cycles 0 → 1 → 2 → 0; with no config entry the base is 1, so the shown value is 2
            // and nothing is saved.
            int depth = ((Plugin.LyricDepth != null ? Plugin.LyricDepth.Value : 1) + 1) % 3;
            if (Plugin.LyricDepth != null) Plugin.LyricDepth.Value = depth;
            string label = depth == 1 ? "轻（倒角 + 轻斜）" : depth == 0 ? "关（纯平面）" : "强（厚倒角 + 明显倾斜）";
            _status = "歌词立体感 → " + label;
            Log.LogInfo(Tag + " 歌词立体感 → " + depth);
        }

        void CycleLyricEdge()
        {
            // Same step-up-and-wrap rule as the other cycles; 0.4 goes back to 0.18.
            float[] steps = { 0.18f, 0.25f, 0.3f, 0.35f, 0.4f };
            float cur = Plugin.LyricEdge.Value;
            float next = steps[0];
            for (int i = 0; i < steps.Length; i++)
                if (steps[i] > cur + 0.001f) { next = steps[i]; break; }
            Plugin.LyricEdge.Value = next;
            _status = "歌词左右 → 屏幕 " + (next * 100f).ToString("0") + "% 处（两侧对称）";
            Log.LogInfo(Tag + " 歌词左右 → " + (next * 100f).ToString("0") + "%");
        }

        void CycleLyricSize()
        {
            // Example: 64 gives 72, and 180 or more goes back to 40.
            int[] steps = { 40, 48, 56, 64, 72, 84, 96, 110, 128, 150, 180 };
            int cur = Plugin.LyricSize.Value;
            int next = steps[0];
            for (int i = 0; i < steps.Length; i++)
                if (steps[i] > cur) { next = steps[i]; break; }
            if (next == cur) next = steps[0];
            Plugin.LyricSize.Value = next;
            _status = "歌词字号 → " + next + "px（也可以直接改 cfg 的 [歌词] Size）";
            Log.LogInfo(Tag + " 歌词字号 → " + next + "px");
        }

        internal void OpenStylePicker() { StylePickerOpen = true; }

        internal void ApplyStyleIndex(int i)
        {
            if (i < 0 || i >= LyricColors.Presets.Length) return;
            LyricColors.Apply(i);
            _status = "歌词样式 → " + LyricColors.Presets[i].Name;
            Log.LogInfo(Tag + " 歌词样式 → " + LyricColors.Presets[i].Name);
        }

        internal int StyleIndex
        {
            get
            {
                // Uses the preset matching the current colours if any; otherwise the saved preset
                // index, which may be −1 or missing.
                int i = LyricColors.MatchPreset();
                if (i < 0 && Plugin.LyricColorPreset != null) i = Plugin.LyricColorPreset.Value;
                return i;
            }
        }

        void CycleLyricColor()
        {
            // The returned index is used directly in the preset table.
            int i = LyricColors.Cycle();
            _status = "歌词样式 → " + LyricColors.Presets[i].Name + "（颜色/光晕/亮度/抖动/入场退场 一起换；想微调改 cfg 的 [歌词]）";
            Log.LogInfo(Tag + " 歌词样式 → " + LyricColors.Presets[i].Name);
        }

        static Color BrandColor(Platform p)
        {
            float r, g, b;
            // Converts the platform's RGB values into an opaque Unity colour.
            Platforms.BrandColor(p, out r, out g, out b);
            return new Color(r, g, b, 1f);
        }

        void SwitchPlatform(Platform p)
        {
            // 点当前音源 = 打开登录窗
            if (_platform == p)
            {
                StartLogin();
                return;
            }
            // Switching saves the choice, clears search results and returns to search view; if the
            // new source is not logged in, login starts right away.
            _platform = p;
            Plugin.SourcePlatform.Value = Platforms.ToInt(p);
            RefreshLoginLine();
            _songs.Clear();
            _page = 0;
            _view = 0;
            _status = "已切到 " + Platforms.DisplayName(p) + " · " + _loginLine;
            Log.LogInfo(Tag + " 切换音源 → " + Platforms.DisplayName(p));
            if (p == Platform.Netease ? !HasNeteaseLogin() : !HasQqLogin()) StartLogin();
        }

        // ==================== 绘制 ====================
        void OnGUI()
        {
            // Draws nothing when closed or when another page owns the UI.
            if (!_open) return;
            if (UiPage >= 0) return;
            // Layout is recomputed here too, because OnGUI can run several times per frame and
            // after the collapse state changed.
            ComputeLayout();
            EnsureStyles();

            MusicPlayer p = _player;
            bool hasClip = p != null && p.HasClip;
            SongInfo cur = hasClip ? p.Current : null;

            Matrix4x4 oldMatrix = GUI.matrix;
            // Every base-unit rect is scaled by _scale and offset by _panelPos through this
            // matrix.
            GUI.matrix = Matrix4x4.TRS(new Vector3(_panelPos.x, _panelPos.y, 0f), Quaternion.identity, new Vector3(_scale, _scale, 1f));

            if (!_collapsed)
                GUI.Box(new Rect(_rPanel.x - 8f, _rPanel.y - 8f, _rPanel.width + 16f, _rPanel.height + 16f), GUIContent.none, _sShadow);
            GUI.Box(_rPanel, GUIContent.none, _collapsed ? _sPanelThin : _sPanel);
            DrawChrome(cur);

            if (!_collapsed)
            {
                DrawNav();

                // 现在播放
                DrawCover(_rCover, cur);
                GUI.Label(_rTitle, cur != null ? cur.Name : "未播放", cur != null ? _h1 : _dim);
                string sub = cur == null
                    ? "搜一首歌，点一行开始放"
                    : cur.Artists + (string.IsNullOrEmpty(cur.Album) ? "" : "\u3000·\u3000" + cur.Album);
                GUI.Label(_rArtist, sub, _tiny);
                GUI.Box(_rBadge, GUIContent.none, _sBadge);
                GUI.Label(_rBadge, _busy ? "处理中" : "就绪", _busy ? _badgeBusy : _badgeOk);
                Button(_rTheme, _pal.Name, true, false, _btnTextSmall);
                GUI.DrawTexture(_rHeaderLine, _texDivider);

                // 搜索框
                GUI.Box(_rSearch, GUIContent.none, _typing ? _sFieldFocus : _sField);
                Rect textRect = new Rect(_rSearch.x + 13f, _rSearch.y, _rSearch.width - 26f, _rSearch.height);
                if (string.IsNullOrEmpty(_keyword))
                    GUI.Label(textRect, _typing ? "" : "搜歌名 / 歌手\u3000\u3000点这里或按 T 输入", _placeholder);
                else
                    GUI.Label(textRect, _keyword, _body);
                // The caret blinks: visible in alternating half-second intervals of unscaled time.
                if (_typing && (int)(Time.unscaledTime * 2f) % 2 == 0)
                {
                    // The caret position uses the estimated text width, so it can be off for wide
                    // or narrow characters.
                    float caret = MeasureKeyword(_keyword);
                    GUI.DrawTexture(new Rect(_rSearch.x + 13f + caret + 1f, _rSearch.y + 10f, 1.5f, 16f), _texAccent);
                }
                Button(_rSearchBtn, "搜索", true, true);
                Button(_rClear, "清空");

                for (int i = 0; i < Presets.Length; i++)
                {
                    string label = TagLabel(i);
                    if (label != null) Chip(_rPreset[i], label);
                }

                // Errors are recognised by status prefix only.
                bool isErr = _status.StartsWith("失败") || _status.StartsWith("拿不到") || _status.StartsWith("加载失败");
                GUI.Label(_rStatus, _status, isErr ? _statusErr : _statusOk);

                // 列表
                GUI.Box(_rList, GUIContent.none, _sCard);
                List<SongInfo> list = ActiveSongs;
                if (list.Count == 0)
                {
                    string empty;
                    if (_view == 1) empty = "还没有收藏\u3000·\u3000点列表行右侧的 ♥ 收藏喜欢的歌";
                    else if (_view == 2) empty = "队列空\u3000·\u3000客机点歌后会排到这里，点一行批准播放";
                    else empty = _busy ? "正在搜索…" : "还没有结果\u3000·\u3000上行输入歌名，或点一个预设词";
                    GUI.Label(new Rect(_rList.x, _rList.y + _rList.height * 0.5f - 10f, _rList.width, 20f), empty, _hintCenter);
                }
                else
                {
                    for (int row = 0; row < PageSize; row++)
                    {
                        int idx = _page + row;
                        if (idx >= list.Count) break;
                        SongInfo s = list[idx];
                        Rect r = RowRect(row);
                        bool hover = _mouseValid && r.Contains(_lm);
                        // A row counts as playing when its key matches the current song and a clip
                        // is loaded.
                        bool playing = hasClip && cur != null && cur.Key == s.Key;
                        bool fav = LibraryStore.IsFavorite(s.Key);
                        if (playing) GUI.Box(r, GUIContent.none, _sRowPlay);
                        else if (hover) GUI.Box(r, GUIContent.none, _sRowHi);
                        if (playing || hover)
                            GUI.DrawTexture(new Rect(r.x + 2f, r.y + 10f, 2f, r.height - 20f), _texAccent);

                        DrawCover(new Rect(r.x + 10f, r.y + (r.height - CoverSize) * 0.5f, CoverSize, CoverSize), s);
                        Color prevDot = GUI.color;
                        GUI.color = BrandColor(s.Platform);
                        GUI.DrawTexture(new Rect(r.x + 46f, r.y + r.height * 0.5f - 3f, 6f, 6f), _texDot);
                        GUI.color = prevDot;
                        GUI.Label(new Rect(r.x + 58f, r.y, r.width - 58f - 226f, r.height), s.Name, playing || hover ? _rowTextHi : _rowText);

                        string who = s.Artists;
                        if (_view == 2)
                        {
                            MusicSync sync = MusicSync.Instance;
                            // In queue view the artist column shows who requested the song, when
                            // known.
                            string requester = sync != null ? sync.RequesterAt(idx) : "";
                            if (!string.IsNullOrEmpty(requester)) who = "点歌：" + requester;
                        }
                        GUI.Label(new Rect(r.xMax - 214f, r.y, 108f, r.height), who, _artist);
                        // The duration is coloured with a rich-text tag and followed by the fee
                        // tag.
                        string dur = "<color=" + _faintHex + ">" + s.DurationText + "</color>" + FeeTag(s);
                        GUI.Label(new Rect(r.xMax - 104f, r.y, 72f, r.height), dur, _dur);

                        bool favHover = _mouseValid && _rFavBtn[row].Contains(_lm);
                        if (favHover || fav) GUI.Box(_rFavBtn[row], GUIContent.none, _sRowHi);
                        if (_view == 2)
                        {
                            Color prev = GUI.color;
                            GUI.color = favHover ? _pal.Text : _pal.Text2;
                            GUI.Label(_rFavBtn[row], "✕", _tiny);
                            GUI.color = prev;
                        }
                        else
                        {
                            GUIStyle favStyle = fav ? _chipText : _tiny;
                            Color prev = GUI.color;
                            GUI.color = fav ? new Color(0.93f, 0.25f, 0.25f, 1f) : favHover ? _pal.Text : _pal.Text2;
                            GUI.Label(_rFavBtn[row], fav ? "♥" : "♡", favStyle);
                            GUI.color = prev;
                        }
                    }
                }

                Button(_rPrev, "上一页", CanPrev);
                Button(_rNext, "下一页", CanNext);
                if (list.Count > 0)
                    GUI.Label(_rPageInfo, "第 " + PageNo + " / " + PageCount + " 页\u3000·\u3000共 " + list.Count + " 首\u3000·\u3000列表内滚轮翻页", _dim);

                // 播放控制条
                GUI.Box(_rBar, GUIContent.none, _sBar);
                GUI.DrawTexture(_rProgress, _texProgBg);
                if (hasClip && p.Length > 0.01f)
                {
                    // Fraction of the track played; tiny fractions are not drawn.
                    float t = Mathf.Clamp01(p.Time / p.Length);
                    if (t > 0.002f)
                        GUI.DrawTexture(new Rect(_rProgress.x, _rProgress.y, _rProgress.width * t, _rProgress.height), _texProgFill);
                }
                GUI.Label(_rTime, hasClip ? Mmss(p.Time) + "\u3000/\u3000" + Mmss(p.Length) : "0:00\u3000/\u30000:00", _timeText);
                string state;
                if (p == null) state = "空闲";
                else if (p.Loading) state = "缓冲中";
                else if (hasClip && p.IsPlaying) state = "播放中";
                else if (hasClip) state = "已暂停";
                else state = "空闲";
                GUI.Label(new Rect(_rTime.xMax, _rTime.y, 58f, _rTime.height), "<color=" + _accentHex + ">●</color> " + state, _timeText);
                Button(_rPause, p != null && p.IsPlaying ? "暂停" : "播放", true, true);
                Button(_rStop, "停止");
                GUI.Label(_rVolText, Mathf.RoundToInt((p != null ? p.Volume : 0f) * 100f) + "%", _barDim);
                Button(_rVolDown, "−");
                Button(_rVolUp, "+");

                // 底部提示
                string syncHint = "";
                MusicSync ms = MusicSync.Instance;
                if (ms != null && ms.InRoom)
                {
                    if (ms.IsHost) syncHint = "\u3000·\u3000一起听：房主 · 房间内装模组 " + ms.ModdedCount + " 人";
                    else if (ms.HostHasMod) syncHint = "\u3000·\u3000一起听：跟随房主 · 房间内装模组 " + ms.ModdedCount + " 人";
                    else syncHint = "\u3000·\u3000一起听：房主未装模组 · 本机播放（只你听到）";
                    if (ms.Queue.Count > 0) syncHint = syncHint + " · 队列 " + ms.Queue.Count + " 首";
                }
                GUI.Label(_rHint, _loginLine + "\u3000·\u3000" + PanelKeyName + " 面板\u3000·\u3000歌词自动显示" + (Plugin.LyricEnabled.Value ? "(开)" : "(关)")
                    + "\u3000·\u3000T 输入\u3000·\u3000回车搜索\u3000·\u3000拖标题栏移动" + syncHint, _tiny);
            }

            // The matrix is restored before the login dialog, which is laid out in screen pixels.
            GUI.matrix = oldMatrix;

            // 登录窗用屏幕坐标画，命中测试临时换成屏幕坐标
            if (_loginOpen)
            {
                // Button checks hover against _lm, so _lm is temporarily set to the screen
                // position while the dialog draws, then restored.
                Vector2 saved = _lm;
                _lm = _mousePos;
                DrawLogin();
                _lm = saved;
            }
        }

        void DrawChrome(SongInfo cur)
        {
            // Collapsed shows the current song; expanded shows drag hints and the zoom percentage.
            string title = _collapsed
                ? "FenreRen\u3000" + (cur != null ? cur.Name : "未播放")
                : "FenreRen\u3000·\u3000按住这里拖动\u3000·\u3000Ctrl+滚轮缩放\u3000" + Mathf.RoundToInt(_scale * 100f) + "%";
            GUI.Label(new Rect(_rGrip.x + 6f, _rGrip.y, _rGrip.width - 8f, _rGrip.height), title, _tiny);
            GUI.DrawTexture(new Rect(0f, 25f, _rPanel.width, 1f), _texDivider);
            // Zoom buttons are shown disabled once the scale is at its _dpi-adjusted bound.
            Button(_rZoomOut, "−", _scale > ScaleMin * _dpi + 0.001f, false, _btnTextSmall);
            Button(_rZoomIn, "+", _scale < ScaleMax * _dpi - 0.001f, false, _btnTextSmall);
            Button(_rCollapse, _collapsed ? "▸" : "▾", true, false, _btnTextSmall);
            Button(_rClose, "×", true, false, _btnTextSmall);
            if (!_collapsed)
            {
                // 右下角缩放手柄：三道斜纹
                for (int i = 0; i < 3; i++)
                {
                    float len = 4f + i * 5f;
                    GUI.DrawTexture(new Rect(_rResize.xMax - 2f - len, _rResize.yMax - 3f, len, 1f), _texDivider);
                    GUI.DrawTexture(new Rect(_rResize.xMax - 3f, _rResize.yMax - 2f - len, 1f, len), _texDivider);
                }
            }
        }

        void DrawLogin()
        {
            // A dark full-screen mask is drawn first so the dialog stands out over the panel.
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), _loginMask);
            Rect card = _rLoginCard;
            GUI.Box(new Rect(card.x - 8f, card.y - 8f, card.width + 16f, card.height + 16f), GUIContent.none, _sShadow);
            GUI.Box(card, GUIContent.none, _sPanel);
            GUI.Label(new Rect(card.x + 24f, card.y + 16f, card.width - 48f, 26f), _isQqLogin ? "QQ音乐扫码登录" : "网易云扫码登录", _h1);
            GUI.Label(new Rect(card.x + 24f, card.y + 46f, card.width - 48f, 18f),
                _isQqLogin ? "手机 QQ 扫一扫 → 手机上点确认登录" : "手机网易云 App → 右上角「扫一扫」→ 手机上点确认", _tiny);

            GUI.Box(_rLoginQr, GUIContent.none, _sLight);
            if (_qrTex != null)
                GUI.DrawTexture(new Rect(_rLoginQr.x + 10f, _rLoginQr.y + 10f, _rLoginQr.width - 20f, _rLoginQr.height - 20f), _qrTex, ScaleMode.ScaleToFit);
            else
                GUI.Label(_rLoginQr, _loginState == 1 ? "生成中…" : "二维码没生成出来", _hintCenter);

            string msg = _loginMsg ?? "";
            // Error states (6 and 7) are shown in red and success (4) in green.
            if (_loginState == 6 || _loginState == 7) msg = "<color=#FF7A7A>" + msg + "</color>";
            else if (_loginState == 4) msg = "<color=#8FDCA8>" + msg + "</color>";
            GUI.Label(new Rect(card.x + 24f, _rLoginQr.yMax + 12f, card.width - 48f, 44f), msg, _loginStatus);
            GUI.Label(new Rect(card.x + 24f, _rLoginQr.yMax + 60f, card.width - 48f, 34f),
                _isQqLogin
                    ? "扫不出来：浏览器登录 y.qq.com → F12 → Application → Cookies，\n复制 qqmusic_key 后点下面「从剪贴板导入」"
                    : "扫不出来 / 8821 风控：浏览器登录 music.163.com → F12 → Application → Cookies，\n复制 MUSIC_U 后点下面「从剪贴板导入」",
                _loginStatusHint);

            // "Refresh" is disabled while a code is being fetched.
            Button(_rLoginRefresh, "换一张", _loginState != 1);
            Button(_rLoginClip, "从剪贴板导入");
            Button(_rLoginClose, "关闭");
            if (IsLoggedIn) Button(_rLoginLogout, "退出登录");
            if (_isQqLogin) Button(_rLoginMode, _qqAppScan ? "改用手机QQ扫码" : "改用QQ音乐App扫码");
        }

        // 粗略估算输入文字宽度（光标位置用）：ASCII 半宽，其余全宽
        static float MeasureKeyword(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            float w = 0f;
            // Example: "abc晴天" measures 3 × 7.5 + 2 × 14 = 50.5 units.
            for (int i = 0; i < s.Length; i++) w += s[i] < 128 ? 7.5f : 14f;
            return w;
        }

        void Button(Rect r, string text, bool enabled = true, bool primary = false, GUIStyle labelStyle = null)
        {
            // Disabled buttons never show hover; the label style can be overridden.
            bool hover = enabled && _mouseValid && r.Contains(_lm);
            GUIStyle bg = !enabled ? _sBtnOff : primary ? (hover ? _sPrimaryHi : _sPrimary) : (hover ? _sBtnHi : _sBtn);
            GUI.Box(r, GUIContent.none, bg);
            GUIStyle ts = labelStyle != null ? labelStyle : !enabled ? _btnTextOff : primary ? _btnTextPrimary : _btnText;
            GUI.Label(r, text, ts);
        }

        void Chip(Rect r, string text)
        {
            bool hover = _mouseValid && r.Contains(_lm);
            GUI.Box(r, GUIContent.none, hover ? _sChipHi : _sChip);
            GUI.Label(r, text, _chipText);
        }

        static string Mmss(float sec)
        {
            // Example: 125.6 s rounds to 126 and shows "2:06"; negative input shows "0:00".
            if (sec < 0f) sec = 0f;
            int s = Mathf.RoundToInt(sec);
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        static string FeeTag(SongInfo s)
        {
            // A negative privilege value wins over fee; fee values 1 and 4 get labels, any other
            // value gets none.
            if (s.PrivilegeSt < 0) return " <color=#4B5163>无版权</color>";
            if (s.Fee == 1) return s.Platform == Platform.QQ ? " <color=#31C27C>会员</color>" : " <color=#EC4141>VIP</color>";
            if (s.Fee == 4) return " <color=#F9C26A>付费</color>";
            return "";
        }

        void OnDestroy()
        {
            // Typing input and IME mode are released before the client is disposed.
            UnsubscribeTextInput();
            try { Input.imeCompositionMode = IMECompositionMode.Auto; } catch { }
            try { if (_client != null) _client.Dispose(); }
            catch { }
            _client = null;

            MusicSync m = MusicSync.Instance;
            if (m != null)
            {
                // These unsubscriptions pair with the ones in Start.
                m.OnRemotePlay -= HandleRemotePlay;
                m.OnRemotePause -= HandleRemotePause;
                m.OnRemoteStop -= HandleRemoteStop;
                m.OnRemoteSeek -= HandleRemoteSeek;
                m.OnLocalSync -= HandleLocalSync;
                m.OnQueueAdd -= HandleQueueAdd;
                m.OnQueueState -= HandleQueueState;
            }

            // 释放样式用到的贴图
            for (int i = 0; i < _texs.Count; i++)
            { try { if (_texs[i] != null) Destroy(_texs[i]); } catch { } }
            _texs.Clear();

            Log.LogInfo(Tag + " 面板已销毁。");
        }
    }
}
