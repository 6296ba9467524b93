/*
 * Relays shared-listening commands between players in a Photon room. The master client packs play,
 * pause, stop, seek and progress-heartbeat commands into object arrays and raises them reliably to
 * everyone. OnEvent unpacks them on each client and fires C# events for the player to act on. Song
 * requests go the other way: any player sends one to the master, whose OnQueueAdd subscriber fills
 * the index-aligned queue lists. The master then broadcasts a text snapshot of the queue, which
 * ApplyQueueSnapshot rebuilds on the receiving side. Update keeps the component registered on the
 * current LoadBalancingClient and publishes a player property so players can count who runs the
 * mod.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using FenreRen.Core.Netease;
using FenreRen.Core.Sources;

namespace FenreRen
{
    /// <summary>
    /// 一起听 · 同步层（全员装模组版）。
    ///
    ///  • 点歌/切歌/暂停/停止/拖进度由房主 RaiseEvent 全员广播，客户端自己播放。
    ///  • 播放曲目的直链由点歌人在自己那台环境解析后随指令广播；没有直链的队友由播放器自行搜索。
    ///  • 发送走 SendReliable。
    /// </summary>
    internal sealed class MusicSync : MonoBehaviour, IOnEventCallback
    {
        // 一起听开关，默认开启。
        public bool Enabled = true;

        // 点歌队列。QueueRequesters（谁点的）与 QueueUrls（点歌人解析到的直链）按 Queue 下标对齐，允许缺失。
        public readonly List<SongInfo> Queue = new List<SongInfo>();
        /// <summary>
        /// AddQueueItem and ApplyQueueSnapshot append to all three lists together, so on those
        /// paths the counts stay equal. The accessors below return an empty string past the end
        /// instead of throwing.
        /// </summary>
        public readonly List<string> QueueRequesters = new List<string>();
        public readonly List<string> QueueUrls = new List<string>();
        /// <summary>
        /// SerializeQueue writes this as the snapshot's first line and ApplyQueueSnapshot reads it
        /// back; nothing here clamps it to Queue.Count.
        /// </summary>
        public int QueueCursor = -1;   // 当前第几首，-1 = 整轮未开始

        const string Tag = "[一起听]";

        // Photon 事件码（房主 → 全房 / 点歌人 → 房主）。
        const byte EvHostPlay = 90;
        const byte EvHostPause = 91;
        const byte EvHostStop = 92;
        const byte EvHostSeek = 93;
        const byte EvQueueAdd = 94;
        const byte EvQueueState = 95;
        /// <summary>
        /// OnEvent accepts only codes from EvHostPlay through EvLocalSync inclusive. These values
        /// must stay one contiguous block, because a code outside 90–96 is dropped before the
        /// switch.
        /// </summary>
        const byte EvLocalSync = 96;

        // 玩家自定义属性键：登记“我装了模组”。
        const string ModPropKey = "pmv";

        private static ManualLogSource Log => Plugin.Log;

        /// <summary>
        /// 日志时间戳：一起听相关日志在消息体里自带绝对时间（本地时间，精确到毫秒）。
        /// </summary>
        private static string Ts()
        {
            return "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] ";
        }

        public static MusicSync Instance { get; private set; }

        public bool IsHost => PhotonNetwork.IsMasterClient;
        public bool InRoom => PhotonNetwork.InRoom && PhotonNetwork.IsConnectedAndReady;

        /// <summary>在房间里且是房主时才能广播。</summary>
        public bool CanBroadcast => InRoom && IsHost;

        /// <summary>房间里除自己以外的人数。</summary>
        public int ListenerCount
        {
            get
            {
                // Max keeps the result at zero or above; for example, 4 players in the room gives
                // 3.
                if (!InRoom || PhotonNetwork.CurrentRoom == null) return 0;
                return Mathf.Max(0, PhotonNetwork.CurrentRoom.PlayerCount - 1);
            }
        }

        /// <summary>
        /// An empty value means this player is not registered in the current room. ModdedCount
        /// relies on that to decide whether to count the local player.
        /// </summary>
        string _presenceRoom = "";          // 已登记的房间名；离房/换房时重登
        /// <summary>
        /// This is compared against UtcNow to delay retries. Starting at MinValue lets the first
        /// attempt run immediately.
        /// </summary>
        DateTime _presenceTryAt = DateTime.MinValue;

        /// <summary>
        /// 登记“我装了 FenreRen 1.4.7”。写进玩家自定义属性，全房间可读。
        /// </summary>
        void PublishPresence()
        {
            // Clearing the name on leaving means that re-entering, even a room with the same name,
            // writes the property again.
            if (!InRoom) { _presenceRoom = ""; return; }
            var room = PhotonNetwork.CurrentRoom;
            string name = room != null ? room.Name : "?";
            if (_presenceRoom == name) return;               // 已登记，不重复写
            var now = DateTime.UtcNow;
            if (now < _presenceTryAt) return;                // 失败退避：不是每帧重试
            try
            {
                var props = new ExitGames.Client.Photon.Hashtable();
                props[ModPropKey] = "1.4.7";
                // If this returns false, nothing is logged and control falls through to the
                // two-second backoff, as it does after an exception.
                if (PhotonNetwork.LocalPlayer.SetCustomProperties(props))
                {
                    _presenceRoom = name;
                    Log.LogInfo(Ts() + Tag + " 已登记模组身份：房间 " + name + " 版本 1.4.7");
                    return;
                }
            }
            catch (Exception e)
            {
                Log.LogWarning(Ts() + Tag + " 登记模组身份失败：" + e.Message);
            }
            // Update calls this every frame, so after a failure the next write is tried no sooner
            // than two seconds later.
            _presenceTryAt = DateTime.UtcNow.AddSeconds(2);
        }

        /// <summary>
        /// 某玩家是否登记了 FenreRen（玩家自定义属性 ModPropKey）。
        /// </summary>
        static bool Modded(Player p)
        {
            if (p == null) return false;
            try
            {
                var h = p.CustomProperties;
                // Any non-null value under the key counts as installed; the version string is not
                // compared.
                return h != null && h.ContainsKey(ModPropKey) && h[ModPropKey] != null;
            }
            catch { return false; }
        }

        /// <summary>房主在这个房间、且装了 FenreRen。</summary>
        public bool HostHasMod
        {
            get
            {
                if (!InRoom) return false;
                var m = PhotonNetwork.MasterClient;
                if (m == null) return false;
                if (m.IsLocal) return true;                 // 我自己就是房主：必然装了
                return Modded(m);
            }
        }

        /// <summary>装了模组并已登记的人数（含自己）。</summary>
        public int ModdedCount
        {
            get
            {
                if (!InRoom) return 0;
                int n = 0;
                try
                {
                    var list = PhotonNetwork.PlayerList;
                    if (list == null) return 0;
                    for (int i = 0; i < list.Length; i++)
                    {
                        var p = list[i];
                        if (p == null) continue;
                        // The local player is counted from its own successful registration rather
                        // than by reading its properties back. It therefore counts only after
                        // PublishPresence has succeeded in this room.
                        if (p.IsLocal ? (_presenceRoom.Length > 0) : Modded(p)) n++;
                    }
                }
                catch { }
                // If the player list throws partway through, the count gathered so far is
                // returned.
                return n;
            }
        }

        /// <summary>往点歌队列末尾加一首（连同点歌人与直链）。</summary>
        public void AddQueueItem(SongInfo song, string requester, string url)
        {
            if (song == null) return;
            Queue.Add(song);
            // Null is stored as "" so the side lists keep the same length as Queue.
            QueueRequesters.Add(requester ?? "");
            QueueUrls.Add(url ?? "");
        }

        /// <summary>删掉第 index 首（面板上的每首 ✕）。requesters/urls 用下标对齐，一起删。</summary>
        public void RemoveQueueItem(int index)
        {
            if (index < 0 || index >= Queue.Count) return;
            Queue.RemoveAt(index);
            // Each side list is guarded separately, so a shorter list does not throw. Every later
            // entry still shifts down by one index in each list that had it.
            if (index < QueueRequesters.Count) QueueRequesters.RemoveAt(index);
            if (index < QueueUrls.Count) QueueUrls.RemoveAt(index);
        }

        /// <summary>下标对应的点歌人名字（可能缺失；缺失给空串）。</summary>
        public string RequesterAt(int index)
        {
            if (index < 0 || index >= QueueRequesters.Count) return "";
            return QueueRequesters[index] ?? "";
        }

        /// <summary>该首当初点歌人本机解析到的直链（可能缺失；缺失给空串）。</summary>
        public string QueueUrlAt(int index)
        {
            if (index < 0 || index >= QueueUrls.Count) return "";
            return QueueUrls[index] ?? "";
        }

        /// <summary>
        /// 队友收到一首歌：交给播放器（歌曲、直链、开始秒数）。
        /// 同步层只负责“把指令送到”。
        /// </summary>
        public event Action<SongInfo, string, float> OnRemotePlay;

        /// <summary>队友侧：收到暂停/继续。</summary>
        public event Action<bool> OnRemotePause;

        /// <summary>队友侧：收到停止。</summary>
        public event Action OnRemoteStop;

        /// <summary>收到拖动进度（秒）。</summary>
        public event Action<float> OnRemoteSeek;

        /// <summary>最近一次收到的「播放」指令是不是本地播放（随 EvHostPlay 第 10 位下发；旧版无此位=在线播放）。</summary>
        public bool LastPlayLocal { get; private set; }

        /// <summary>客户端侧：收到房主的进度/播放心跳（事件 96）。</summary>
        public event Action<float, bool> OnLocalSync;

        /// <summary>点歌（房主侧）：队列新增一首。url 是点歌人端解析出的直链（可空）。</summary>
        public event Action<SongInfo, string, string> OnQueueAdd;   // song, requester, url

        /// <summary>点歌队列快照（普通玩家侧）：房主同步过来的队列。</summary>
        public event Action<string> OnQueueState;

        void Awake()
        {
            // Whichever instance woke last becomes Instance; OnDestroy clears the field only while
            // it still points at itself.
            Instance = this;
            EnsureRegistered();
            Log.LogInfo(Ts() + Tag + " 同步层已挂载（等待进入房间）");
        }

        void OnDestroy()
        {
            // 从登记过的 LoadBalancingClient 摘下自己（见 EnsureRegistered）。
            if (_registeredClient != null)
            {
                // Removal errors are swallowed so teardown always reaches the reset below.
                try { _registeredClient.RemoveCallbackTarget(this); }
                catch { }
                _registeredClient = null;
            }
            if (Instance == this) Instance = null;
        }

        // 事件回调实际挂在哪个客户端上。
        LoadBalancingClient _registeredClient;

        /// <summary>
        /// 把自己登记到 PhotonNetwork 当前的 LoadBalancingClient 上接收事件；
        /// 客户端对象换了就先摘旧的再挂新的。
        /// </summary>
        void EnsureRegistered()
        {
            var client = PhotonNetwork.NetworkingClient;
            if (client == null) return;
            // Update calls this every frame, so this reference check makes the usual case a cheap
            // no-op.
            if (ReferenceEquals(_registeredClient, client)) return;   // 已注册到同一个对象

            // 换了客户端（重连/离房重建）→ 先摘掉旧的，免得同一对象收两遍
            if (_registeredClient != null)
            {
                try { _registeredClient.RemoveCallbackTarget(this); } catch { }
            }
            try
            {
                // If adding fails, _registeredClient is not updated and the next Update tries
                // again. The old client has already been detached by then.
                client.AddCallbackTarget(this);
            }
            catch (Exception e)
            {
                Log.LogWarning(Ts() + Tag + " 回调登记失败：" + e.Message);
                return;
            }
            _registeredClient = client;
            Log.LogInfo(Ts() + Tag + " 事件回调已登记（client#" + client.GetHashCode() + " state=" + client.State + "）");
        }

        void Update()
        {
            // Registration runs before anything else each frame, so events raised after entering a
            // room reach OnEvent as soon as possible.
            EnsureRegistered();
            PublishPresence();

            bool inRoom = InRoom;
            // Room transitions are detected by comparing against _wasInRoom, which is updated only
            // after both branches.
            if (inRoom && !_wasInRoom)
            {
                // 刚进房：再补一次登记（进房瞬间对象可能刚好换了）
                EnsureRegistered();
                Log.LogInfo(Ts() + Tag + " 进房：room=" + (PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : "?") +
                            " actor=" + PhotonNetwork.LocalPlayer.ActorNumber +
                            " 人数=" + (PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 0) +
                            " 房主=" + IsHost);
            }
            else if (!inRoom && _wasInRoom)
            {
                Log.LogInfo(Ts() + Tag + " 离房");
            }
            _wasInRoom = inRoom;

            // 事件链路活体日志（每 30s 一条），确认链路在线。
            if (_evSeen > 0 && Time.unscaledTime - _evWindowStart > 30f)
            {
                Log.LogInfo(Ts() + Tag + " 事件链路活跃：近 30s 收到 " + _evSeen + " 个一起听事件");
                _evSeen = 0;
                _evWindowStart = Time.unscaledTime;
            }
        }

        bool _wasInRoom;

        // 事件链路活体计数（近 30s）
        int _evSeen;
        float _evWindowStart;

        // ============================== 主 → 客 广播 ==============================

        public void BroadcastPlay(SongInfo song, string url, float startAt, bool local = false)
        {
            if (!CanBroadcast) { Log.LogDebug(Tag + " 不在房主位，跳过广播播放"); return; }
            // Indices 0–6 follow the order FromArray reads: name, artists, album, platform name,
            // source id, id, duration. Receivers need at least 9 entries and read index 9 only
            // when it is present.
            var content = new object[]
            {
                song.Name, song.Artists, song.Album, song.Platform.ToString(), song.SourceId, song.Id, song.DurationMs,
                url ?? "",        // 下标7：点歌人本机解析出的直链（可空；没有就让队友自己搜）
                startAt,          // 下标8：开始位置（秒）
                local             // 下标9：true=本地模式播放
            };
            Raise(EvHostPlay, content);
            Log.LogInfo(Ts() + Tag + (local ? " 房主广播播放（本地模式）：" : " 房主广播播放：") + song.Name + " - " + song.Artists +
                        " @ " + startAt.ToString("F1") + "s" + (string.IsNullOrEmpty(url) ? "〔无直链，队友自行搜索〕" : "〔含直链〕"));
        }

        /// <summary>房主进度/播放心跳（事件 96）：当前秒数与是否在播放。</summary>
        public void BroadcastLocalSync(float seconds, bool playing)
        {
            if (!CanBroadcast) return;
            // The payload is [seconds, playing]; the EvLocalSync case needs both entries.
            Raise(EvLocalSync, new object[] { seconds, playing });
        }

        public void BroadcastPause(bool paused)
        {
            if (!CanBroadcast) return;
            Raise(EvHostPause, new object[] { paused });
        }

        public void BroadcastStop()
        {
            if (!CanBroadcast) return;
            // There is no payload, because the stop case never reads data.
            Raise(EvHostStop, null);
        }

        public void BroadcastSeek(float seconds)
        {
            if (!CanBroadcast) return;
            Raise(EvHostSeek, new object[] { seconds });
        }

        /// <summary>点歌：把这首歌连同点歌人、直链发出去，由房主侧 OnQueueAdd 接收。</summary>
        public void RequestQueue(SongInfo song, string requester, string url)
        {
            // There is no host check: any player in the room may send a request. Receivers that
            // are not the master drop it in OnEvent.
            if (!InRoom) return;
            // The first seven entries share the play layout. The master accepts 8 entries and
            // treats a missing index 8 as no url.
            Raise(EvQueueAdd, new object[] {
                song.Name, song.Artists, song.Album, song.Platform.ToString(), song.SourceId, song.Id, song.DurationMs,
                requester,   // 下标7：点歌人（昵称）
                url ?? ""    // 下标8：点歌人本机解析到的直链
            });
            Log.LogInfo(Tag + " 点歌 → 房主：" + song.Name + "（" + requester + "）" + (string.IsNullOrEmpty(url) ? "〔无直链，房主自取〕" : "〔带点歌人直链〕"));
        }

        /// <summary>房主侧：当前点歌队列快照（含游标）→ 全房。</summary>
        public void BroadcastQueueState()
        {
            if (!CanBroadcast) return;
            // The snapshot carries the cursor, songs and requesters but no urls, so receivers
            // store empty urls.
            Raise(EvQueueState, new object[] { SerializeQueue() });
        }

        /// <summary>发给房间里所有人（含自己），可靠传输、不缓存。</summary>
        private void Raise(byte code, object content)
        {
            if (!InRoom)
            {
                Log.LogDebug(Ts() + Tag + " 跳过发送 code=" + code + "：不在房间");
                return;
            }
            // ReceiverGroup.All includes the sender, which is why OnEvent checks fromSelf.
            // DoNotCache means players who join later receive none of these earlier commands.
            var options = new RaiseEventOptions { Receivers = ReceiverGroup.All, CachingOption = EventCaching.DoNotCache };
            bool ok = PhotonNetwork.RaiseEvent(code, content, options, SendOptions.SendReliable);
            Log.LogInfo(Ts() + Tag + " 发送 code=" + code + " ok=" + ok +
                        " room=" + (PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : "?") +
                        " 人数=" + (PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 0) +
                        " actor=" + PhotonNetwork.LocalPlayer.ActorNumber);
        }

        // ============================== 收包 ==============================

        public void OnEvent(EventData photonEvent)
        {
            byte code = photonEvent.Code;
            // Codes outside this range belong to other systems and return before the counter or
            // the log.
            if (code < EvHostPlay || code > EvLocalSync) return;
            _evSeen++;
            if (_evWindowStart == 0f) _evWindowStart = Time.unscaledTime;
            var data = photonEvent.CustomData as object[];
            Log.LogInfo(Ts() + Tag + " 收到事件 code=" + code + " sender=" + photonEvent.Sender +
                        " 数据=" + (data != null ? data.Length + "项" : "null"));
            try
            {
                // 房主自己发的广播也会收到：播放类指令跳过，以免双响。
                bool fromSelf = photonEvent.Sender == PhotonNetwork.LocalPlayer.ActorNumber;
                // 除点歌（点歌人 → 房主）外，其余指令只认当前房主发出的。
                var master = PhotonNetwork.MasterClient;
                // EvQueueAdd is accepted from any sender; every other code must come from the
                // current master's actor number.
                bool fromHost = master != null && photonEvent.Sender == master.ActorNumber;
                if (code != EvQueueAdd && !fromHost)
                {
                    Log.LogWarning(Ts() + Tag + " 忽略非房主发出的事件 code=" + code + " sender=" + photonEvent.Sender);
                    return;
                }
                switch (code)
                {
                    case EvHostPlay:
                        // Fewer than 9 entries means the url or start time is missing, so the
                        // command is ignored.
                        if (data != null && data.Length >= 9 && !fromSelf)
                        {
                            var song = FromArray(data, 0, "");
                            string url = data[7] as string ?? "";
                            float startAt = (float)Convert.ToDouble(data[8]);
                            // An array without index 9 is treated as online playback.
                            bool local = data.Length >= 10 && Convert.ToBoolean(data[9]);
                            // LastPlayLocal is updated before the song check, so it changes even
                            // when FromArray returns null.
                            LastPlayLocal = local;
                            if (song != null)
                            {
                                Log.LogInfo(Ts() + Tag + (local ? " 收到播放指令（本地模式）：" : " 收到播放指令：") + song.Name +
                                            " @ " + startAt.ToString("F1") + "s" + (string.IsNullOrEmpty(url) ? "〔无直链，自行搜索〕" : ""));
                                // Copying the delegate first means the null check and the call use
                                // the same subscriber list.
                                var handler = OnRemotePlay;
                                if (handler != null) handler(song, url, startAt);
                                else Log.LogWarning(Ts() + Tag + " 没有订阅者响应播放指令（面板订阅丢了？）");
                            }
                        }
                        break;
                    case EvHostPause:
                        if (data != null && data.Length >= 1 && !fromSelf)
                        {
                            bool paused = Convert.ToBoolean(data[0]);
                            OnRemotePause?.Invoke(paused);
                        }
                        break;
                    case EvHostStop:
                        if (!fromSelf) OnRemoteStop?.Invoke();
                        break;
                    case EvHostSeek:
                        if (data != null && data.Length >= 1 && !fromSelf)
                        {
                            float seconds = (float)Convert.ToDouble(data[0]);
                            OnRemoteSeek?.Invoke(seconds);
                        }
                        break;
                    case EvLocalSync:
                        if (data != null && data.Length >= 2 && !fromSelf)
                        {
                            float seconds = (float)Convert.ToDouble(data[0]);
                            bool playing = Convert.ToBoolean(data[1]);
                            OnLocalSync?.Invoke(seconds, playing);
                        }
                        break;
                    case EvQueueAdd:
                        // fromSelf is not checked here. A master's own request comes back through
                        // ReceiverGroup.All and is handled like anyone else's, while other
                        // receivers drop it through IsHost.
                        if (IsHost && data != null && data.Length >= 8)
                        {
                            var song = FromArray(data, 0, "");
                            string requester = (string)data[7];
                            // An 8-entry array from a sender without the url field yields an empty
                            // url.
                            string url = data.Length < 9 ? "" : (data[8] as string ?? "");
                            if (song != null) OnQueueAdd?.Invoke(song, requester, url);
                        }
                        break;
                    case EvQueueState:
                        if (data != null && data.Length >= 1 && !fromSelf)
                        {
                            // The raw snapshot string goes to the subscriber, which is expected to
                            // call ApplyQueueSnapshot and catch its errors.
                            OnQueueState?.Invoke((string)data[0]);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Bad payload types end up here and are logged without rethrowing, so one
                // malformed event does not stop Photon's dispatch.
                Log.LogError(Ts() + Tag + " 处理事件异常 code=" + code + "：" + ex);
            }
        }

        // 队列快照格式（「\t」分段 + 一行 Cursor）：
        //   Cursor\n
        //   Name\tArtists\tAlbum\tPlatform\tSourceId\tId\tDurationMs\tRequester\n × N
        // 平台为枚举名，不碰本地化；解析失败整行跳过。
        private string SerializeQueue()
        {
            var sb = new System.Text.StringBuilder();
            // For example, cursor 1 with two songs becomes "1\n", then one tab-joined row per
            // song, each ending in "\n". The trailing newline leaves an empty last line, which the
            // reader skips.
            sb.Append(QueueCursor).Append('\n');
            for (int i = 0; i < Queue.Count; i++)
            {
                var s = Queue[i];
                sb.Append(s.Name).Append('\t').Append(s.Artists).Append('\t').Append(s.Album).Append('\t')
                  .Append(s.Platform.ToString()).Append('\t').Append(s.SourceId).Append('\t').Append(s.Id).Append('\t')
                  .Append(s.DurationMs).Append('\t').Append(RequesterAt(i)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// 收到房主的点歌队列快照 → 覆盖本地 Queue/QueueRequesters/QueueUrls/QueueCursor。
        /// 解析失败的行整行跳过；任何异常由调用方兜住。
        /// </summary>
        public void ApplyQueueSnapshot(string serialized)
        {
            // The lists are cleared before the empty check, so an empty snapshot empties the
            // queue. QueueCursor is left unchanged in that case.
            Queue.Clear();
            QueueRequesters.Clear();
            QueueUrls.Clear();
            if (string.IsNullOrEmpty(serialized)) return;
            var lines = serialized.Split('\n');
            int cur;
            // If the first line does not parse as a number, the previous cursor is kept while the
            // songs are still replaced.
            if (lines.Length > 0 && int.TryParse(lines[0].Trim(), out cur)) QueueCursor = cur;
            for (int i = 1; i < lines.Length; i++)
            {
                var f = lines[i].Split('\t');
                if (f.Length < 7) continue;                       // 缺关键字段（例如末尾空行）整行跳过
                var song = new SongInfo
                {
                    Name = f[0], Artists = f[1], Album = f[2],
                    Platform = ParsePlatform(f[3]),
                    SourceId = f[4],
                    Id = long.TryParse(f[5], out var id) ? id : 0,
                    DurationMs = long.TryParse(f[6], out var du) ? du : 0
                };
                Queue.Add(song);
                // A row with exactly seven fields gets an empty requester, which keeps the lists
                // aligned.
                QueueRequesters.Add(f.Length >= 8 ? f[7] : "");
                QueueUrls.Add("");   // 快照不带直链
            }
        }

        /// <summary>
        /// 把事件数组从 baseIdx 起反序列化成 SongInfo（Name/Artists/Album/Platform/SourceId/Id/DurationMs）。
        /// 平台："QQ"（忽略大小写）当 QQ，其余一律当网易；SourceId 缺省时用 fallbackSourceId 补。
        /// </summary>
        internal static SongInfo FromArray(object[] a, int baseIdx, string fallbackSourceId)
        {
            // A null array or one that is too short yields null, and every caller checks for that.
            if (a == null || a.Length < baseIdx + 6) return null;
            var s = new SongInfo
            {
                Name = a[baseIdx] as string ?? "",
                Artists = a[baseIdx + 1] as string ?? "",
                Album = a[baseIdx + 2] as string ?? ""
            };
            s.Platform = ParsePlatform(a[baseIdx + 3] as string);
            // A null or non-string value falls back to fallbackSourceId; both current callers pass
            // "".
            s.SourceId = a[baseIdx + 4] as string ?? fallbackSourceId;
            // Convert.ToInt64 returns 0 for null but throws for a value it cannot convert;
            // OnEvent's catch logs that case.
            s.Id = Convert.ToInt64(a[baseIdx + 5]);
            s.DurationMs = Convert.ToInt64(a[baseIdx + 6]);

            return s;
        }

        /// <summary>平台编码规则："QQ"（忽略大小写）当 QQ，其余一律当网易。</summary>
        private static Platform ParsePlatform(string p)
        {
            // String.Equals treats null as unequal, so null maps to Netease, as does any name
            // other than "QQ".
            return string.Equals(p, "QQ", StringComparison.OrdinalIgnoreCase) ? Platform.QQ : Platform.Netease;
        }
    }
}
