/*
 * Reports a media player's playback position as JSON lines. It combines the Windows system media
 * transport controls (SMTC) session with a 32-bit counter found by scanning the memory of the
 * process named QQMusic. Four background threads share state under Gate: SmtcLoop refreshes
 * timeline, status and metadata, and MemLoop finds the process, scans for an int that grows in
 * step with elapsed time, locks onto it and checks each reading against SMTC. OutLoop builds a
 * line every Interval ms, and WriteLine sends it to the log, the console and the pipe clients that
 * AcceptLoop accepts. BuildLine prefers a fresh memory reading, falls back to the extrapolated
 * SMTC position, and otherwise reports 0 with the failure reason.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Windows.Media.Control;

/// <summary>
/// QQ 音乐播放进度采集服务。
///
/// 方案：SMTC 取基线与元数据 + 在进程内存中锁定随播放递增的进度值。
/// 锁定后以内存值为准，SMTC 只做一致性校验；未锁定时退回 SMTC 外推位置。
/// 结果以 JSON 行通过命名管道广播，可选同时写入文件。
/// </summary>
class Program
{
    /// <summary>
    /// Also sets the output period, and scales the freshness windows (5 × Interval in TickMem, 6 ×
    /// Interval in BuildLine); ParseArgs raises values below 20 to 20.
    /// </summary>
    static int Interval = 100;        // 读内存间隔 ms
    /// <summary>
    /// MinVal and MaxVal bound, inclusively, the int32 values that become scan candidates: 30000 to
    /// 1800000 ms, so a scan in a track's first 30 s cannot find the counter.
    /// </summary>
    static int MinVal = 30000;
    static int MaxVal = 1800000;
    /// <summary>
    /// Milliseconds slept before each of the two Filter passes in TryLock.
    /// </summary>
    static int ScanGap = 1200;
    /// <summary>
    /// Seconds that VerifyPick spends polling the surviving candidates.
    /// </summary>
    static int VerifySec = 2;
    static string PipeName = "QmProgress";
    /// <summary>
    /// When set, MemLoop only calls Unlock each tick and never opens the process or scans.
    /// </summary>
    static bool SmtcOnly = false;
    static string LogPath = null;
    static bool Once = false;
    static bool Verbose = false;

    // ========== 共享状态 ==========
    static readonly object Gate = new object();
    /// <summary>
    /// True only after a poll that saw a positive timeline end; SetSmtcFailure clears it.
    /// </summary>
    static bool SmtcOk = false;
    static string SmtcReason = "starting";
    // smtcOk=false 时的原因：qq-running-no-smtc / qq-not-running / no-timeline / 异常信息
    static string Status = "Unknown";
    /// <summary>
    /// Locked, Addr, MemVal and MemStamp describe the locked counter: its address, its last reading
    /// and the Clock ms of that reading; MemStamp 0 means no reading yet, which BuildLine treats as
    /// not fresh.
    /// </summary>
    static bool Locked = false;
    static ulong Addr = 0;
    static int MemVal = -1;
    static long MemStamp;
    /// <summary>
    /// Clock ms when memory and SMTC first differed by more than 1500 ms; 0 while they agree.
    /// </summary>
    static long DisagreeSince;
    /// <summary>
    /// Set 3 s after a scan starts, but a scan takes at least 2 × ScanGap + VerifySec s (4.4 s by
    /// default), so a failed scan is retried on the next tick.
    /// </summary>
    static long NextScanAt;
    static long NextProcCheck;
    /// <summary>
    /// BadTicks counts consecutive out-of-range readings; BadAddr keeps the last address dropped
    /// for that, which VerifyPick skips.
    /// </summary>
    static int BadTicks;
    static ulong BadAddr;
    /// <summary>
    /// Set by TickMem on a jump and cleared by BuildLine, so each jump shows up as seek=true in one
    /// line.
    /// </summary>
    static bool SeekFlag = false;
    /// <summary>
    /// QqPid and HProc are changed only by the mem thread.
    /// </summary>
    static int QqPid = 0;
    static IntPtr HProc = IntPtr.Zero;
    static bool SmtcStale = false;    // true = 读到的内存值与 SMTC 不符
    /// <summary>
    /// Common millisecond time base for every stamp in the shared state.
    /// </summary>
    static readonly Stopwatch Clock = Stopwatch.StartNew();

    static Mutex SingleInstance;
    static volatile bool Stop;

    // 广播连接
    static readonly List<NamedPipeServerStream> Clients = new List<NamedPipeServerStream>();

    // 候选地址三组数组（按需增长，初始 4M）
    static ulong[] CandAddr = new ulong[4194304];
    /// <summary>
    /// CandAddr, CandVal and CandTime are parallel arrays: the address, the last value read and the
    /// ScanClock ms of that read. The first CandCount entries are valid.
    /// </summary>
    static int[] CandVal = new int[4194304];
    static int[] CandTime = new int[4194304];
    static int CandCount = 0;
    /// <summary>
    /// Bytes per ReadProcessMemory call in ScanRegion.
    /// </summary>
    const int CHUNK = 4194304;
    const int PAGE = 4096;                 // 只读 1 页确认整组，避免每组 1MB 的读
    /// <summary>
    /// ScanBuf and PageBuf are reused across reads; only the mem thread reaches them, through
    /// TryLock.
    /// </summary>
    static readonly byte[] ScanBuf = new byte[CHUNK + 64];
    static readonly byte[] PageBuf = new byte[PAGE + 64];
    /// <summary>
    /// Time base for CandTime, restarted at the start of each TryLock.
    /// </summary>
    static readonly Stopwatch ScanClock = new Stopwatch();

    /// <summary>
    /// Doubles the capacity until need fits, for example 4194304 to 8388608 when need is 4194305,
    /// and resizes all three arrays together so their indexes stay parallel.
    /// </summary>
    static void EnsureCap(int need)
    {
        if (need <= CandAddr.Length) return;
        int cap = CandAddr.Length;
        while (cap < need) cap <<= 1;
        Array.Resize(ref CandAddr, cap);
        Array.Resize(ref CandVal, cap);
        Array.Resize(ref CandTime, cap);
    }

    /// <summary>
    /// UTF-8 without a byte order mark, so pipe output and the JSON file start directly with '{'.
    /// </summary>
    static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false);

    /// <summary>
    /// Null unless --log opened successfully; Log and WriteLine skip it then.
    /// </summary>
    static StreamWriter LogW;

    // ============================================================
    // 入口
    // ============================================================

    static int Main(string[] args)
    {
        // Exit code 2 after ParseArgs has printed the unknown argument.
        if (!ParseArgs(args)) return 2;
        if (Once)
        {
            // 单次询问：只输出一行 JSON 后退出，不建管道、不读内存
            PollSmtc(true);
            Console.WriteLine(BuildLine());
            return 0;
        }

        if (LogPath != null)
        {
            try
            {
                // Append mode with FileShare.ReadWrite lets the log be read while the service
                // writes it, and AutoFlush makes each line visible at once.
                LogW = new StreamWriter(new FileStream(LogPath, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite), new UTF8Encoding(false));
                LogW.AutoFlush = true;
            }
            catch (Exception ex) { Log("log open failed: " + ex.Message); }
        }

        // 单实例：同一管道名只允许一个服务运行。
        bool fresh;
        // The name includes PipeName, so services on different pipes can run side by side, while a
        // second one on the same pipe exits with code 3.
        SingleInstance = new Mutex(true, @"Global\QmLyricsServer_" + PipeName, out fresh);
        if (!fresh)
        {
            Log("another instance is already running for pipe " + PipeName + ", exit");
            return 3;
        }

        Log("start pipe=" + PipeName + " interval=" + Interval + " smtcOnly=" + SmtcOnly);

        // All four are background threads, so they end with the process.
        var tSmtc = new Thread(SmtcLoop) { IsBackground = true, Name = "smtc" };
        var tMem = new Thread(MemLoop) { IsBackground = true, Name = "mem" };
        var tOut = new Thread(OutLoop) { IsBackground = true, Name = "out" };
        var tPipe = new Thread(AcceptLoop) { IsBackground = true, Name = "pipe" };
        tSmtc.Start(); tMem.Start(); tOut.Start(); tPipe.Start();

        // Main only idles until Stop is set.
        Console.CancelKeyPress += (s, e) => { Stop = true; };
        while (!Stop) Thread.Sleep(500);

        return 0;
    }

    /// <summary>
    /// Options that take a value consume the next argument; the first unknown argument is printed
    /// and makes the method return false.
    /// </summary>
    static bool ParseArgs(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--interval": Interval = int.Parse(args[++i]); break;
                case "--min": MinVal = int.Parse(args[++i]); break;
                case "--max": MaxVal = int.Parse(args[++i]); break;
                case "--scan-gap": ScanGap = int.Parse(args[++i]); break;
                case "--verify-sec": VerifySec = int.Parse(args[++i]); break;
                case "--pipe": PipeName = args[++i]; break;
                case "--smtc-only": SmtcOnly = true; break;
                case "--log": LogPath = args[++i]; break;
                case "--json-out": JsonOut = args[++i]; break;
                case "--once": Once = true; break;
                case "--verbose": Verbose = true; break;
                default: Console.WriteLine("unknown arg: " + args[i]); return false;
            }
        }
        if (Interval < 20) Interval = 20;
        return true;
    }

    // ============================================================
    // SMTC —— 取 QQ 音乐的系统媒体会话，轮询刷新位置；文件也写一份
    // ============================================================
    static string JsonOut = null;
    /// <summary>
    /// Refreshed at most once a second by PollSmtcOnce; BuildLine copies Title and Artist under
    /// Gate.
    /// </summary>
    static string Title, Artist, Album;
    static long NextMetaAt = 0;
    /// <summary>
    /// SmtcRaw is the reported position, SmtcPos that position extrapolated to the read time, and
    /// End the track length, all in ms.
    /// </summary>
    static double SmtcRaw, SmtcPos, End;
    static double SmtcAge;
    static long SmtcStamp;  // 记下 SMTC 位置是在什么时刻读的（Clock 毫秒）

    /// <summary>
    /// Keeps the manager and session between polls every 250 ms; any exception drops both, so the
    /// next poll requests the manager and picks the session again.
    /// </summary>
    static void SmtcLoop()
    {
        GlobalSystemMediaTransportControlsSessionManager mgr = null;
        GlobalSystemMediaTransportControlsSession session = null;

        while (!Stop)
        {
            try
            {
                PollSmtcOnce(ref mgr, ref session);
            }
            catch (Exception ex)
            {
                SetSmtcFailure(ex.GetType().Name + ": " + ex.Message);
                // 会话可能失效，下轮重新拿一次
                session = null;
                mgr = null;
            }
            Thread.Sleep(250);
        }
    }

    // freshOnly: 只做一次询问
    static void PollSmtc(bool freshOnly)
    {
        GlobalSystemMediaTransportControlsSessionManager mgr = null;
        GlobalSystemMediaTransportControlsSession session = null;
        try { PollSmtcOnce(ref mgr, ref session); }
        catch (Exception e) { SetSmtcFailure(e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>
    /// Gets the manager lazily (3 s timeout) and keeps the session until an exception clears it.
    /// </summary>
    static void PollSmtcOnce(ref GlobalSystemMediaTransportControlsSessionManager mgr,
                             ref GlobalSystemMediaTransportControlsSession session)
    {
        if (mgr == null)
            mgr = AwaitOp(GlobalSystemMediaTransportControlsSessionManager.RequestAsync(), 3000);

        if (session == null) session = PickSession(mgr);
        if (session == null)
        {
            // 区分：QQ 音乐真的没在跑，还是在跑却没注册 SMTC
            bool running = IsQQMusicRunning();
            SetSmtcFailure(running ? "qq-running-no-smtc" : "qq-not-running");
            // Clears the title only when the process is gone, so a running player without a
            // session keeps its last title.
            if (!running) lock (Gate) Title = null;   // 播放器退出：不再报上一首的歌名
            return;
        }

        var info = session.GetPlaybackInfo();
        var tl = session.GetTimelineProperties();

        double raw = tl.Position.TotalMilliseconds;
        double end = tl.EndTime.TotalMilliseconds;

        // SMTC 的 Position 只在应用主动更新时才变，轮询间隔内需要自己外推。
        // now-LastUpdatedTime 是“SMTC 读数对应的瞬间”与“此刻”的差。
        double age = (DateTimeOffset.UtcNow - tl.LastUpdatedTime).TotalMilliseconds;
        // An age outside 0..5000 ms counts as 0. Example: raw 60000 updated 800 ms ago while
        // Playing gives 60800; updated 7000 ms ago, it gives 60000.
        if (age < 0 || age > 5000) age = 0;
        bool playing = info.PlaybackStatus ==
                       GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
        double pos = playing ? raw + age : raw;
        // Clamps to [0, end], with no upper clamp when end is 0.
        if (end > 0 && pos > end) pos = end;
        if (pos < 0) pos = 0;

        long nowCheck = Clock.ElapsedMilliseconds;
        // Refreshes metadata after 1 s or while no title is known; a failed fetch keeps the
        // previous values.
        if (nowCheck >= NextMetaAt || Title == null)
        {
            NextMetaAt = nowCheck + 1000;
            try
            {
                var mp = AwaitOp(session.TryGetMediaPropertiesAsync(), 2000);
                Title = mp.Title;
                Artist = mp.Artist;
                Album = mp.AlbumTitle;
            }
            catch { }
        }

        lock (Gate)
        {
            // A zero end time marks SMTC unusable with reason no-timeline, even though status and
            // position are still stored.
            SmtcOk = end > 0;
            SmtcReason = end > 0 ? null : "no-timeline";
            Status = info.PlaybackStatus.ToString();
            SmtcRaw = raw;
            SmtcPos = pos;
            End = end;
            SmtcAge = age;
            // Readers add now - SmtcStamp to SmtcPos while Playing to get the current position.
            SmtcStamp = Clock.ElapsedMilliseconds;
        }
    }

    static void SetSmtcFailure(string reason)
    {
        lock (Gate)
        {
            SmtcOk = false;
            SmtcReason = reason;
        }
    }

    /// <summary>
    /// Any exception while listing processes counts as not running.
    /// </summary>
    static bool IsQQMusicRunning()
    {
        try
        {
            return Process.GetProcessesByName("QQMusic").Length > 0;
        }
        catch { return false; }
    }

    // 按 SourceAppUserModelId 找 QQ 音乐的会话，不依赖 current session。
    static GlobalSystemMediaTransportControlsSession PickSession(GlobalSystemMediaTransportControlsSessionManager mgr)
    {
        try
        {
            // Picks the first session whose app id contains QQMusic, ignoring case; errors give
            // null.
            var sessions = mgr.GetSessions();
            if (sessions != null)
                foreach (var s in sessions)
                {
                    var aid = s.SourceAppUserModelId;
                    if (!string.IsNullOrEmpty(aid) &&
                        aid.IndexOf("QQMusic", StringComparison.OrdinalIgnoreCase) >= 0)
                        return s;
                }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Polls the WinRT operation every 5 ms, blocking the calling thread. It throws
    /// TimeoutException if the operation is still Started after timeoutMs, and
    /// InvalidOperationException with the status and error code if it ended other than Completed.
    /// </summary>
    static T AwaitOp<T>(Windows.Foundation.IAsyncOperation<T> op, int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        while (op.Status == Windows.Foundation.AsyncStatus.Started)
        {
            if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("winrt async timeout");
            Thread.Sleep(5);
        }
        if (op.Status == Windows.Foundation.AsyncStatus.Completed)
            return op.GetResults();
        throw new InvalidOperationException("winrt async " + op.Status + " hr=" + op.ErrorCode);
    }

    // ============================================================
    // 内存锁定与校验
    // ============================================================
    static void MemLoop()
    {
        while (!Stop)
        {
            try
            {
                if (SmtcOnly) { Unlock("smtc-only"); Thread.Sleep(Interval); continue; }

                // QQ 进程
                long now = Clock.ElapsedMilliseconds;
                if (now >= NextProcCheck)
                {
                    NextProcCheck = now + 1000;
                    var qq = FindQQ();
                    if (qq == null)
                    {
                        // Closes the handle once the process is gone, so a restart gets a new
                        // handle.
                        if (HProc != IntPtr.Zero) { Native.CloseHandle(HProc); HProc = IntPtr.Zero; }
                        QqPid = 0;
                        Unlock("qq-not-running");
                        Thread.Sleep(300);
                        continue;
                    }
                    // A new PID or a missing handle reopens the process and unlocks, since the old
                    // address belongs to the old process.
                    if (qq.Id != QqPid || HProc == IntPtr.Zero)
                    {
                        if (HProc != IntPtr.Zero) Native.CloseHandle(HProc);
                        HProc = Native.OpenProcess(0x0410u, false, qq.Id); // PROCESS_QUERY_INFORMATION | PROCESS_VM_READ
                        QqPid = qq.Id;
                        Unlock(HProc == IntPtr.Zero ? "openprocess-failed" : "process-changed");
                    }
                }
                if (HProc == IntPtr.Zero) { Thread.Sleep(500); continue; }

                bool playing;
                // Scanning only while Playing lets the filter passes see the counter grow.
                lock (Gate) { playing = Status == "Playing"; }

                if (Locked)
                {
                    int v;
                    if (TryRead(HProc, Addr, out v))
                    {
                        TickMem(v, playing);
                    }
                    else
                    {
                        Unlock("read-failed");
                    }
                }
                else if (playing && !SmtcOnly && Clock.ElapsedMilliseconds >= NextScanAt)
                {
                    // 全量扫描，由后续复核筛选
                    NextScanAt = Clock.ElapsedMilliseconds + 3000;
                    double end;
                    lock (Gate) { end = End; }
                    Log("scan start min=" + MinVal + " max=" + MaxVal + " end=" + (long)end);
                    long t0 = Clock.ElapsedMilliseconds;
                    ulong picked;
                    if (TryLock(HProc, end, out picked))
                    {
                        lock (Gate)
                        {
                            // MemVal -1 and MemStamp 0 make the first TickMem skip the jump check
                            // and leave BuildLine on SMTC until a reading arrives.
                            Addr = picked; Locked = true;
                            MemVal = -1; MemStamp = 0;
                        }
                        Log("locked 0x" + picked.ToString("X") + " in " +
                            (Clock.ElapsedMilliseconds - t0) + " ms");
                    }
                    else
                    {
                        Log("scan failed in " + (Clock.ElapsedMilliseconds - t0) + " ms");
                    }
                }
            }
            catch (Exception ex)
            {
                Log("mem error: " + ex.GetType().Name + ": " + ex.Message);
                Unlock("mem-error");
            }

            Thread.Sleep(Interval);
        }
    }

    /// <summary>
    /// With several matching processes, uses the first one returned.
    /// </summary>
    static Process FindQQ()
    {
        try
        {
            var ps = Process.GetProcessesByName("QQMusic");
            if (ps.Length == 0) return null;
            return ps[0];
        }
        catch { return null; }
    }

    /// <summary>
    /// Succeeds only if all 4 bytes were read; value stays 0 on failure.
    /// </summary>
    static bool TryRead(IntPtr h, ulong addr, out int value)
    {
        value = 0;
        byte[] b = new byte[4];
        IntPtr n;
        if (!Native.ReadProcessMemory(h, (IntPtr)(long)addr, b, (IntPtr)4, out n)) return false;
        if (n.ToInt64() != 4) return false;
        value = BitConverter.ToInt32(b, 0);
        return true;
    }

    // ---- 内存通道节拍：SMTC 在这里只做对位校验，歌词位置由这里的值推进 ----
    static void TickMem(int v, bool playing)
    {
        long now = Clock.ElapsedMilliseconds;

        // 每次 tick 都重读一下 End，用于读数范围校验
        double end;
        lock (Gate) { end = End; }

        // 读数应处于 [0, End+3s]，连续 3 次越界则拉黑该地址并解锁。
        if (v < 0 || (end > 0 && v > end + 3000))
        {
            if (++BadTicks >= 3)
            {
                BadTicks = 0;
                BadAddr = Addr;
                Unlock("value-out-of-range");
                Log("blacklist 0x" + BadAddr.ToString("X"));
            }
            return;
        }
        BadTicks = 0;

        // 跳变检测：两次读值之差应接近两次读数的时间差
        bool jump = false;
        // Example: MemVal 60000 read 100 ms ago gives expect 60100; a reading of 75000 is off by
        // 14900 > 1500, so it is a seek. Gaps of 5 × Interval or more are not checked.
        if (Locked && MemStamp > 0)
        {
            long dms = now - MemStamp;
            if (playing && dms > 0 && dms < Interval * 5)
            {
                long expect = MemVal + dms;
                if (Math.Abs(v - expect) > 1500) jump = true;
            }
        }

        lock (Gate)
        {
            MemVal = v; MemStamp = now;
            SeekFlag = jump;
            Locked = true;

            // SMTC 一致性校验：偏差超过 1.5s 标记 stale，持续 2.5s 以上则解锁重扫。
            if (SmtcOk)
            {
                // Example: SmtcPos 60000 stamped 300 ms ago while Playing gives 60300; a reading
                // of 62000 differs by 1700, so it is marked stale. It unlocks if the difference
                // lasts over 2500 ms from first seen; Unlock re-enters Gate, which Monitor allows.
                double smtc = SmtcPos + (Status == "Playing" ? Clock.ElapsedMilliseconds - SmtcStamp : 0);
                if (Math.Abs(v - smtc) > 1500)
                {
                    SmtcStale = true;
                    if (DisagreeSince == 0) DisagreeSince = now;
                    else if (now - DisagreeSince > 2500) { Unlock("smtc-disagree"); return; }
                }
                else { DisagreeSince = 0; SmtcStale = false; }
            }
        }
    }

    /// <summary>
    /// Clears the lock and all disagreement state but not BadAddr or BadTicks; logs only when it
    /// was locked, so repeated calls stay silent.
    /// </summary>
    static void Unlock(string why)
    {
        lock (Gate)
        {
            if (Locked) Log("unlock: " + why);
            Locked = false; Addr = 0; MemVal = -1; MemStamp = 0;
            DisagreeSince = 0; SmtcStale = false;
        }
    }

    // ---- 地址确认 ----
    // 先扫 int32 落在 [min,max] 的候选，隔 ScanGap 复核两次，再逐个验证：
    // 计时器值只会连续涨，会成为唯一的候选；偶然撞到这个范围的数不会。
    static bool TryLock(IntPtr h, double endMs, out ulong addr)
    {
        // The steps are Collect, wait, Filter, wait, Filter, then VerifyPick; any step that leaves
        // no candidates ends the scan as failed.
        addr = 0; CandCount = 0;

        // The first region collected can be stamped 0 ms, which Filter handles as a special case.
        ScanClock.Restart();
        var sw = ScanClock;
        Collect(h);
        Log("collect candidates=" + CandCount + " in " + sw.ElapsedMilliseconds + " ms");
        if (CandCount == 0) return false;

        int before = CandCount;
        Thread.Sleep(ScanGap);
        // Tolerance 400 ms: a value that did not move over a 1200 ms gap has drift -1200 and is
        // dropped, while a playback counter stays near 0.
        Filter(h, sw, 400);
        Log("pass2 " + CandCount + "/" + before);
        if (CandCount == 0) return false;

        before = CandCount;
        Thread.Sleep(ScanGap);
        Filter(h, sw, 400);
        Log("pass3 " + CandCount + "/" + before);
        if (CandCount == 0) return false;

        return VerifyPick(h, out addr);
    }

    // 收集：值落在 [min,max] 且在提交页里的 32 位对齐地址
    static void Collect(IntPtr h)
    {
        ulong addr = 0;
        while (true)
        {
            Native.MBI64 mbi;
            var r = Native.VirtualQueryEx(h, (IntPtr)(long)addr, out mbi, (IntPtr)Marshal.SizeOf(typeof(Native.MBI64)));
            if (r == IntPtr.Zero) break;

            ulong b = mbi.BaseAddress, sz = mbi.RegionSize;
            if (sz == 0) break;

            // MEM_COMMIT，且不是 PAGE_GUARD / PAGE_NOACCESS
            if (mbi.State == 0x1000u && (mbi.Protect & 0x101u) == 0)
            {
                int t = (int)ScanClock.ElapsedMilliseconds;
                ScanRegion(h, b, sz, t);
            }
            ulong next = b + sz;
            if (next <= b) break;
            addr = next;
        }
    }

    static void ScanRegion(IntPtr h, ulong baseAddr, ulong size, int t)
    {
        // Start rounds up to 8 (base 0x1003 gives 0x1008); every 4-byte offset is tested, and only
        // the bytes actually read are examined.
        ulong start = (baseAddr + 7) & ~(ulong)7;
        ulong end = baseAddr + size;
        if (start >= end) return;

        ulong p = start;
        while (p < end)
        {
            int len = (int)Math.Min((ulong)CHUNK, end - p);
            // Rounds each chunk down to a multiple of 8, so a tail shorter than 8 bytes ends the
            // loop.
            len &= ~7; // 8 对齐
            if (len <= 0) break;
            IntPtr rd;
            if (Native.ReadProcessMemory(h, (IntPtr)(long)p, ScanBuf, (IntPtr)len, out rd))
            {
                int rn = (int)rd.ToInt64();
                for (int i = 0; i + 4 <= rn; i += 4)
                {
                    int val = BitConverter.ToInt32(ScanBuf, i);
                    if (val < MinVal || val > MaxVal) continue;
                    EnsureCap(CandCount + 1);
                    CandAddr[CandCount] = p + (ulong)i; CandVal[CandCount] = val; CandTime[CandCount] = t; CandCount++;
                }
            }
            // Candidates are appended in ascending address order, which Filter relies on to group
            // them by page.
            p += (ulong)len;
            if (p <= start) break; // 地址回绕时退出
        }
    }

    // 复核：值变化与经过时间在 ±容差内一致的候选留着
    static void Filter(IntPtr h, Stopwatch sw, int tol)
    {
        int w = 0, i = 0;
        while (i < CandCount)
        {
            // Candidates with the same 4 KiB page are contiguous because CandAddr is sorted, so
            // one read serves the whole group.
            ulong page = CandAddr[i] & ~(ulong)(PAGE - 1);
            int j = i;
            while (j < CandCount && (CandAddr[j] & ~(ulong)(PAGE - 1)) == page) j++;

            // 按页读取，同页候选共用一次读取。
            IntPtr rdn;
            var ok = Native.ReadProcessMemory(h, (IntPtr)(long)page, PageBuf, (IntPtr)PAGE, out rdn);
            bool read = ok && rdn.ToInt64() == PAGE;
            int now = (int)sw.ElapsedMilliseconds;
            for (int k = i; k < j; k++)
            {
                if (!read) continue;
                int off = (int)(CandAddr[k] - page);
                if (off + 4 > PAGE) continue;
                int v = BitConverter.ToInt32(PageBuf, off);
                // If CandTime is 0, the region was stamped at 0 ms on ScanClock. Such a candidate
                // is kept without a drift check and restamped.
                int dtRead = CandTime[k] == 0 ? 0 : now - CandTime[k];
                int dv = v - CandVal[k];
                // 残差 = 值变化 - 读数间隔。
                int drift = dv - dtRead;
                if (CandTime[k] != 0 && Math.Abs(drift) <= tol)
                { CandAddr[w] = CandAddr[k]; CandVal[w] = v; CandTime[w] = now; w++; }
                else if (CandTime[k] == 0)
                { CandAddr[w] = CandAddr[k]; CandVal[w] = v; CandTime[w] = now; w++; }
            }
            i = j;
        }
        CandCount = w;
    }

    // 前 64 个候选逐个观察 VerifySec 秒，剔除回退过多或与 SMTC 不符的，选残差最小者
    static bool VerifyPick(IntPtr h, out ulong addr)
    {
        addr = 0;
        int cap = Math.Min(CandCount, 64);
        var cAddr = new ulong[cap]; var cVal = new int[cap];
        var cFirst = new int[cap]; var cLast = new int[cap];
        var cT0 = new int[cap]; var cT1 = new int[cap];
        var cBack = new int[cap];
        for (int i = 0; i < cap; i++) { cAddr[i] = CandCount > 0 ? CandAddr[i] : 0; cFirst[i] = int.MinValue; }

        double smtc = 0;
        lock (Gate)
        {
            // SMTC position estimated when verification starts; 0 disables the SMTC check.
            if (SmtcOk && End > 0) smtc = SmtcPos + (Status == "Playing" ? Clock.ElapsedMilliseconds - SmtcStamp : 0);
        }

        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < VerifySec * 1000)
        {
            for (int i = 0; i < cap; i++)
            {
                if (cAddr[i] == BadAddr) continue;
                int v;
                if (!TryRead(h, cAddr[i], out v)) continue;
                int t = (int)sw.ElapsedMilliseconds;
                if (cFirst[i] == int.MinValue) { cFirst[i] = v; cT0[i] = t; }
                else if (v < cVal[i]) cBack[i] += cVal[i] - v;
                cVal[i] = v; cT1[i] = t;
            }
            Thread.Sleep(50);
        }

        long best = long.MaxValue;
        for (int i = 0; i < cap; i++)
        {
            if (cFirst[i] == int.MinValue) continue;
            if (cAddr[i] == BadAddr) continue;
            // 残差 = 值变化 - 时间变化
                                long drift = (long)cVal[i] - (long)cFirst[i] - (cT1[i] - cT0[i]);
            if (cBack[i] > 200) continue;
            if (smtc > 0)
            {
                // smtc was taken when polling began, so half the observation span is added to
                // compare it with the value midpoint.
                double mid = ((long)cFirst[i] + (long)cVal[i]) / 2.0;
                double smtcMid = smtc + (cT1[i] - cT0[i]) / 2.0;
                if (Math.Abs(mid - smtcMid) > 1500) continue;
            }
            // Strict less-than keeps the lower address on ties; if no candidate is left, addr
            // stays 0 and the method returns false.
            if (Math.Abs(drift) < Math.Abs(best))
            {
                best = drift;
                addr = cAddr[i];
            }
        }
        if (addr != 0) Log("verify pick 0x" + addr.ToString("X") + " drift=" + best + " of " + cap);
        return addr != 0;
    }

    // ============================================================
    // 广播
    // ============================================================
    static void OutLoop()
    {
        while (!Stop)
        {
            string line = BuildLine();
            WriteLine(line);
            Thread.Sleep(Interval);
        }
    }

    /// <summary>
    /// Copies the shared state under Gate, formats outside the lock, and clears SeekFlag so each
    /// seek is reported once.
    /// </summary>
    static string BuildLine()
    {
        long now = Clock.ElapsedMilliseconds;

        double pos; string source; string reason;
        bool locked; string addr; bool stale; bool seek;
        double end; string status; string title; string artist;
        string smtcReason;
        double smtcPos, smtcAge;

        lock (Gate)
        {
            end = End; status = Status; title = Title; artist = Artist;
            smtcReason = SmtcReason;
            smtcPos = SmtcPos; smtcAge = SmtcAge;
            locked = Locked; addr = Locked ? ("0x" + Addr.ToString("X")) : null; stale = SmtcStale;
            seek = SeekFlag; SeekFlag = false;

            // Memory wins only if the reading is under 6 × Interval old (600 ms by default); a
            // lock with an older reading falls back to SMTC with reason memory-unlocked.
            if (Locked && MemStamp > 0 && now - MemStamp < Interval * 6)
            {
                pos = MemVal;
                source = "memory"; reason = null;
            }
            else if (SmtcOk)
            {
                pos = SmtcPos + (Status == "Playing" ? now - SmtcStamp : 0);
                if (end > 0 && pos > end) pos = end;
                source = "smtc"; reason = "memory-unlocked";
            }
            else
            {
                // With neither source usable, reports pos 0 and the last SMTC failure reason.
                pos = 0; source = "none"; reason = smtcReason;
            }
        }

        var sb = new StringBuilder(360);
        // Fields follow a fixed order; ts is Unix time in ms, and pos, end, smtcPos and smtcAge
        // are rounded ms.
        sb.Append("{\"v\":1");
        sb.Append(",\"ts\":").Append(Now());
        sb.Append(",\"pos\":").Append(F(pos));
        sb.Append(",\"end\":").Append(F(end));
        sb.Append(",\"status\":").Append(Q(status));
        sb.Append(",\"title\":").Append(Q(title));
        sb.Append(",\"artist\":").Append(Q(artist));
        sb.Append(",\"source\":").Append(Q(source));
        sb.Append(",\"locked\":").Append(locked ? "true" : "false");
        sb.Append(",\"addr\":").Append(addr == null ? "null" : Q(addr));
        sb.Append(",\"seek\":").Append(seek ? "true" : "false");
        sb.Append(",\"smtcPos\":").Append(F(smtcPos));
        sb.Append(",\"smtcAge\":").Append(F(smtcAge));
        sb.Append(",\"smtcStale\":").Append(stale ? "true" : "false");
        sb.Append(",\"reason\":").Append(reason == null ? "null" : Q(reason));
        sb.Append(",\"pid\":").Append(QqPid);
        sb.Append(",\"interval\":").Append(Interval);
        sb.Append('}');

        // With --json-out this also runs on every line, including the single line of --once.
        if (JsonOut != null) WriteModJson(pos, end, title, artist, status, seek);

        return sb.ToString();
    }

    /// <summary>
    /// Writes a second, smaller JSON document. It writes a temporary file and moves it into place,
    /// so readers never see a partly written file; errors are ignored.
    /// </summary>
    static void WriteModJson(double pos, double end, string title, string artist, string status, bool seek)
    {
        try
        {
            var sb = new StringBuilder(320);
            sb.Append("{\"title\":").Append(Q(title));
            sb.Append(",\"artist\":").Append(Q(artist));
            sb.Append(",\"status\":").Append(Q(status ?? "Unknown"));
            sb.Append(",\"positionMs\":").Append(F(pos));
            sb.Append(",\"endMs\":").Append(F(end));
            sb.Append(",\"playerApp\":\"QQMusic\"");
            sb.Append(",\"seek\":").Append(seek ? "true" : "false");
            sb.Append('}');
            var tmp = JsonOut + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), Utf8);
            try { if (File.Exists(JsonOut)) File.Delete(JsonOut); } catch { }
            File.Move(tmp, JsonOut);
        }
        catch { }
    }

    /// <summary>
    /// Creates one output-only server instance per client, with at most 4 instances. While 4 are
    /// connected, creating another throws and the loop retries every 500 ms until WriteLine drops a
    /// client.
    /// </summary>
    static void AcceptLoop()
    {
        while (!Stop)
        {
            NamedPipeServerStream ps = null;
            try
            {
                ps = new NamedPipeServerStream(PipeName, PipeDirection.Out, 4,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                ps.WaitForConnection();
                lock (Clients) Clients.Add(ps);
                Log("client connected, total=" + Clients.Count);
            }
            catch (Exception ex)
            {
                Log("pipe accept: " + ex.GetType().Name + ": " + ex.Message);
                if (ps != null) try { ps.Dispose(); } catch { }
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// Writes the line to the log and console, then to every client while holding the Clients lock,
    /// so AcceptLoop waits to add a client during a broadcast.
    /// </summary>
    static void WriteLine(string line)
    {
        if (LogW != null) try { LogW.WriteLine(line); } catch { }
        if (Verbose) try { Console.WriteLine(line); } catch { }

        lock (Clients)
        {
            if (Clients.Count == 0) return;
            // Encoded once per line; clients receive newline-delimited JSON.
            byte[] b = Utf8.GetBytes(line + "\n");
            // Iterating backwards keeps RemoveAt from skipping entries. A failed write, or one that
            // a client that stopped reading holds up for over 1 s, disposes and drops that client.
            for (int i = Clients.Count - 1; i >= 0; i--)
            {
                try { using var cts = new CancellationTokenSource(1000); Clients[i].WriteAsync(b, 0, b.Length, cts.Token).Wait(); Clients[i].Flush(); }
                catch { try { Clients[i].Dispose(); } catch { } Clients.RemoveAt(i); }
            }
        }
    }

    /// <summary>
    /// The "# " prefix sets diagnostic lines apart from JSON lines in the same log and console
    /// output.
    /// </summary>
    static void Log(string msg)
    {
        if (LogW != null) try { LogW.WriteLine("# " + DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg); } catch { }
        if (Verbose) try { Console.WriteLine("# " + msg); } catch { }
    }

    /// <summary>
    /// Milliseconds since the Unix epoch, in UTC.
    /// </summary>
    static long Now()
    {
        return (long)(DateTimeOffset.UtcNow - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalMilliseconds;
    }

    /// <summary>
    /// Uses Math.Round's default midpoint-to-even rounding (60500.5 gives 60500) and the invariant
    /// culture, so no locale digit separators appear.
    /// </summary>
    static string F(double v) { return Math.Round(v).ToString(CultureInfo.InvariantCulture); }

    static string Q(string s)
    {
        if (s == null) return "null";
        var sb = new StringBuilder(s.Length + 2);
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }
}
