/*
 * A minimal MQTT 5 client over a secure WebSocket, used to subscribe to one topic and read QoS 0
 * messages. ConnectAsync opens the socket and starts a background receive loop. That loop joins
 * incoming bytes in _rxAcc, cuts out complete MQTT packets and queues them in _packets.
 * ConnectAsync, SubscribeAsync and ReceiveMessage all take from that queue and skip packet types
 * they do not want. The expected order is ConnectAsync, then SubscribeAsync, then repeated
 * ReceiveMessage with PingAsync from time to time. Sends are serialised by one lock, and Dispose
 * ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FenreRen.Core.Sources
{
    // 极简 MQTT 5.0 over WebSocket 客户端（仅 SUBSCRIBE + 接收 QoS0 PUBLISH）。
    internal sealed class MqttWsMessage
    {
        /// <summary>
        /// Filled by ParsePublish: the topic, the user properties (case-insensitive keys, last
        /// value wins) and the rest of the packet as UTF-8 text.
        /// </summary>
        public string Topic = "";
        public Dictionary<string, string> UserProps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Payload = "";
    }

    internal sealed class MqttWsClient : IDisposable
    {
        /// <summary>
        /// Set only after a CONNACK with reason 0; SubscribeAsync and PingAsync throw while it is
        /// null.
        /// </summary>
        ClientWebSocket _ws;
        /// <summary>
        /// Created again for each connection attempt. Its capacity of 64 makes the receive loop
        /// wait while the queue is full.
        /// </summary>
        BlockingCollection<byte[]> _packets;
        /// <summary>
        /// Holds bytes that do not yet form a whole packet, since one packet can span several
        /// WebSocket frames or share one. Only the receive loop changes it after a connection
        /// starts.
        /// </summary>
        readonly List<byte> _rxAcc = new List<byte>();
        readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        Task _rxLoop;
        /// <summary>
        /// Volatile so the receive loop on another thread sees Dispose set it.
        /// </summary>
        volatile bool _disposed;

        /// <summary>
        /// SUBACKs are matched by packet type only, so this fixed id is never compared.
        /// </summary>
        const int SubPacketId = 1;

        // 连接 wss://host:port/path（headers 为 WS 握手头，connectUserProps 为 MQTT CONNECT userProps）。
        // 返回实际生效的 path（含重定向后）。server 可重定向：CONNACK reason 0x9C/0x9D + Server Reference，带新 path 重连。
        public async Task<string> ConnectAsync(string host, int port, string path,
            IDictionary<string, string> headers, string clientId,
            IDictionary<string, string> connectUserProps, CancellationToken ct)
        {
            string curPath = path;
            const int maxAttempts = 4;
            // Each redirect uses up one of the four attempts; a fourth redirect ends in the
            // exception below.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                var ws = new ClientWebSocket();
                try { ws.Options.AddSubProtocol("mqtt"); } catch { /* 不支持的 runtime 会忽略，不影响功能 */ }
                if (headers != null)
                    foreach (var kv in headers)
                        try { ws.Options.SetRequestHeader(kv.Key, kv.Value); }
                        catch { /* 个别头受保留字限制，忽略 */ }

                // The path is appended right after the port, so it should begin with "/".
                try { await ws.ConnectAsync(new Uri("wss://" + host + ":" + port + curPath), ct).ConfigureAwait(false); }
                catch { ws.Dispose(); throw; }

                _packets = new BlockingCollection<byte[]>(64);
                // Each attempt starts with an empty byte buffer and a new queue before its own
                // receive loop begins.
                _rxAcc.Clear();
                StartRxLoop(ws);

                try { await SendAsync(ws, BuildConnect(clientId, connectUserProps), ct).ConfigureAwait(false); }
                catch { Shutdown(ws); throw; }
                // The first packet to arrive within 20 seconds is parsed as the CONNACK.
                var ack = TakePacket(20000);
                if (ack == null) { Shutdown(ws); throw new InvalidOperationException("MQTT CONNACK 超时"); }
                string serverRef;
                int reason;
                var detail = ParseConnAckProps(ack, out reason, out serverRef);
                if (reason != 0)
                {
                    // 0x9C and 0x9D are the MQTT 5 "use another server" and "server moved"
                    // reasons. Only these two lead to a reconnect, and only when a Server
                    // Reference came with them.
                    bool redirect = (reason == 0x9C || reason == 0x9D);
                    if (!redirect || string.IsNullOrEmpty(serverRef))
                    { Shutdown(ws); throw new InvalidOperationException("MQTT 连接被拒 reason=0x" + reason.ToString("X2") + detail); }
                    Shutdown(ws);
                    // The Server Reference becomes part of the WebSocket path, not a new host.
                    curPath = BuildRedirectPath(curPath, serverRef);
                    continue;
                }
                _ws = ws;
                return curPath;
            }
            throw new InvalidOperationException("MQTT 重定向次数超限");
        }

        public async Task SubscribeAsync(string topic, IDictionary<string, string> subUserProps, CancellationToken ct)
        {
            var ws = _ws ?? throw new InvalidOperationException("MQTT 未连接");
            await SendAsync(ws, BuildSubscribe(topic, subUserProps), ct).ConfigureAwait(false);
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline)
            {
                // Polls in 2-second slices until the 10-second deadline. Any other packet that
                // arrives first, including a PUBLISH, is dropped.
                var pkt = TakePacket(2000);
                if (pkt == null) continue;
                if (((pkt[0] >> 4) & 0x0F) != 9) continue; // 等 SUBACK
                int pos = 1; ReadVarint(pkt, ref pos);
                pos += 2; // packetId
                int plen = ReadVarint(pkt, ref pos);
                pos += plen;
                // After the header, packet id and properties, the remaining bytes are one reason
                // code per topic filter. A code of 0x80 or above means refusal.
                for (int i = pos; i < pkt.Length; i++)
                    if (pkt[i] >= 0x80) throw new InvalidOperationException("MQTT SUBACK 拒绝 reason=0x" + pkt[i].ToString("X2"));
                return;
            }
            throw new InvalidOperationException("MQTT SUBACK 超时");
        }

        // 收一条 PUBLISH（QoS0）；wait 内无消息返回 null
        public MqttWsMessage ReceiveMessage(TimeSpan wait)
        {
            var deadline = DateTime.UtcNow + wait;
            while (true)
            {
                // The remaining time is worked out again on every pass, so skipped packets do not
                // stretch the total wait.
                int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0) return null;
                var pkt = TakePacket(left);
                // Null also comes back at once after Shutdown or Dispose completes the queue.
                if (pkt == null) return null;
                if (((pkt[0] >> 4) & 0x0F) != 3) continue; // 跳过非 PUBLISH 包
                return ParsePublish(pkt);
            }
        }

        public Task PingAsync(CancellationToken ct)
        {
            var ws = _ws; if (ws == null) throw new InvalidOperationException("MQTT 未连接");
            // A two-byte PINGREQ. The PINGRESP that answers it is skipped by ReceiveMessage as a
            // non-PUBLISH packet.
            return SendAsync(ws, new byte[] { 0xC0, 0x00 }, ct);
        }

        void StartRxLoop(ClientWebSocket ws)
        {
            _rxLoop = Task.Run(async () =>
            {
                var buf = new byte[8192];
                try
                {
                    while (!_disposed)
                    {
                        // Uses no cancellation token. The loop ends on a Close frame, on the
                        // disposed flag, or when disposing the socket makes this call throw.
                        var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).ConfigureAwait(false);
                        if (r.MessageType == WebSocketMessageType.Close) break;
                        for (int i = 0; i < r.Count; i++) _rxAcc.Add(buf[i]);
                        byte[] pkt;
                        // Drains every complete packet in the buffer before the next receive,
                        // since one frame may hold several packets.
                        while ((pkt = TryTakePacket()) != null)
                            if (_packets != null && !_packets.IsAddingCompleted)
                                try { _packets.Add(pkt); } catch { return; }
                    }
                }
                catch { /* 连接关闭/中止 */ }
            });
        }

        /// <summary>
        /// Returns null on timeout, before any queue exists, or once the queue is completed and
        /// empty.
        /// </summary>
        byte[] TakePacket(int timeoutMs)
        {
            var c = _packets; if (c == null) return null;
            byte[] p;
            return c.TryTake(out p, timeoutMs) ? p : null;
        }

        // 从 _rxAcc 切出第一个完整 MQTT 报文，不完整返回 null
        byte[] TryTakePacket()
        {
            if (_rxAcc.Count < 2) return null;
            int pos = 1, rem = 0, mul = 1;
            bool done = false;
            // The remaining length takes one to four bytes after the type byte. For 0xC1 0x02 it
            // is 65 + 2×128 = 321, so the header is 3 bytes and the packet 324 bytes.
            for (int i = 1; i < _rxAcc.Count && i <= 4; i++)
            {
                int b = _rxAcc[i];
                rem += (b & 0x7F) * mul; mul *= 128;
                if ((b & 0x80) == 0) { done = true; pos = i + 1; break; }
            }
            if (!done) return null;
            // Until the whole body has arrived the bytes stay in the buffer for the next call.
            if (_rxAcc.Count < pos + rem) return null;
            var pkt = new byte[pos + rem];
            _rxAcc.CopyTo(0, pkt, 0, pkt.Length);
            _rxAcc.RemoveRange(0, pkt.Length);
            return pkt;
        }

        void Shutdown(ClientWebSocket ws)
        {
            // Completing the queue makes waiting TakePacket calls return at once, and disposing
            // the socket ends that socket's receive loop.
            try { _packets?.CompleteAdding(); } catch { }
            try { ws.Dispose(); } catch { }
        }

        Task SendAsync(ClientWebSocket ws, byte[] packet, CancellationToken ct)
        {
            // ClientWebSocket allows only one send at a time, so Ping and Subscribe calls from
            // different threads wait their turn here.
            return _sendLock.WaitAsync(ct).ContinueWith(async t =>
            {
                await t.ConfigureAwait(false); // a cancelled wait took no lock: rethrow, release nothing
                try { await ws.SendAsync(new ArraySegment<byte>(packet), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false); }
                finally { try { _sendLock.Release(); } catch { } }
            }, CancellationToken.None).Unwrap();
        }

        // ---- 报文编码 ----
        static byte[] BuildConnect(string clientId, IDictionary<string, string> userProps)
        {
            var b = new List<byte>();
            // This is the standard MQTT 5 variable header: the name "MQTT", protocol level 5,
            // connect flags with only Clean Start set, and a 45-second keep-alive.
            b.AddRange(new byte[] { 0x00, 0x04, 0x4D, 0x51, 0x54, 0x54, 0x05, 0x02, 0x00, 0x2D });
            var props = new List<byte>();
            // Property 0x15 is Authentication Method, and 0x26 entries are user-property key and
            // value pairs.
            props.Add(0x15); AddUtf8(props, "pass");
            if (userProps != null)
                foreach (var kv in userProps) { props.Add(0x26); AddUtf8(props, kv.Key); AddUtf8(props, kv.Value); }
            // The properties are built apart from the header so their byte length can be written
            // before them as a varint.
            AddVarint(b, props.Count);
            b.AddRange(props);
            AddUtf8(b, clientId);
            return Wrap(0x10, b);
        }

        static byte[] BuildSubscribe(string topic, IDictionary<string, string> userProps)
        {
            var b = new List<byte>();
            // The two-byte packet identifier.
            b.Add(0x00); b.Add(SubPacketId);
            var props = new List<byte>();
            if (userProps != null)
                foreach (var kv in userProps) { props.Add(0x26); AddUtf8(props, kv.Key); AddUtf8(props, kv.Value); }
            AddVarint(b, props.Count);
            b.AddRange(props);
            AddUtf8(b, topic);
            b.Add(0x00); // QoS 0
            // 0x82 is SUBSCRIBE together with the 0010 flag bits the protocol requires for that
            // packet.
            return Wrap(0x82, b);
        }

        static byte[] Wrap(int typeFlags, List<byte> body)
        {
            var h = new List<byte> { (byte)typeFlags };
            AddVarint(h, body.Count);
            h.AddRange(body);
            return h.ToArray();
        }

        static void AddUtf8(List<byte> buf, string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s ?? "");
            // The big-endian two-byte length prefix that MQTT uses for strings.
            buf.Add((byte)(bytes.Length >> 8)); buf.Add((byte)(bytes.Length & 0xFF));
            buf.AddRange(bytes);
        }

        static void AddVarint(List<byte> buf, int value)
        {
            do
            {
                // Seven bits go in each byte, low bits first, with the top bit marking that more
                // follow. For 321 that gives 0xC1 then 0x02.
                int enc = value % 128; value /= 128;
                if (value > 0) enc |= 128;
                buf.Add((byte)enc);
            } while (value > 0);
        }

        // ---- 报文解析 ----
        // 从 CONNACK 里拿 reason code 与 Server Reference（0x9C/0x9D 重定向用）
        static string ParseConnAckProps(byte[] ack, out int reason, out string serverRef)
        {
            serverRef = null; reason = -1;
            // Returns a null detail when the packet is too short; reason stays -1, which the
            // caller treats as a rejection.
            if (ack.Length < 3) return null;
            int pos = 1;
            ReadVarint(ack, ref pos);            // remaining length
            if (pos + 2 > ack.Length) return null;
            pos += 1;                            // ack flags
            reason = ack[pos++];
            int plen = ReadVarint(ack, ref pos);
            string diag = "";
            // Clamped to the packet length so a wrong property length cannot read past the end.
            int end = Math.Min(ack.Length, pos + plen);
            while (pos < end)
            {
                byte id = ack[pos++];
                switch (id)
                {
                    case 0x13: pos += 2; break;                       // Server Keep Alive
                    case 0x1C: serverRef = ReadUtf8(ack, ref pos); break; // Server Reference
                    case 0x1F: diag += " reason=" + ReadUtf8(ack, ref pos); break;
                    case 0x26: { // User Property
                        var k = ReadUtf8(ack, ref pos); var v = ReadUtf8(ack, ref pos);
                        diag += " " + k + "=" + v; break;
                    }
                    // The size of an unlisted property is unknown, so parsing of the properties
                    // stops here.
                    default: pos = end; break;
                }
            }
            // The reason string and user properties are collected only to add detail to the
            // rejection message.
            return diag;
        }

        static MqttWsMessage ParsePublish(byte[] pkt)
        {
            // QoS sits in bits 1 and 2 of the first byte, so 0x32 gives QoS 1. A packet id follows
            // the topic only when QoS is above zero.
            int qos = (pkt[0] & 0x0F) >> 1 & 0x03;
            int pos = 1;
            ReadVarint(pkt, ref pos);
            var msg = new MqttWsMessage();
            msg.Topic = ReadUtf8(pkt, ref pos);
            if (qos > 0) pos += 2;
            int plen = ReadVarint(pkt, ref pos);
            int end = Math.Min(pkt.Length, pos + plen);
            // Each known property is skipped by its MQTT 5 size, and only user properties are
            // kept.
            while (pos < end)
            {
                byte id = pkt[pos++];
                switch (id)
                {
                    case 0x01: pos += 1; break;                // Payload Format Indicator
                    case 0x02: case 0x11: case 0x18: case 0x27: pos += 4; break; // Int
                    case 0x03: case 0x08: case 0x12: case 0x15: case 0x1A: case 0x1C: case 0x1F:
                        ReadUtf8(pkt, ref pos); break;           // UTF-8 字符串属性
                    case 0x09: case 0x16: { // Correlation Data / Auth Data
                        int n = (pkt[pos] << 8) | pkt[pos + 1]; pos += 2 + n; break;
                    }
                    case 0x0B: ReadVarint(pkt, ref pos); break; // Subscription Identifier
                    case 0x13: case 0x21: case 0x22: case 0x23: pos += 2; break; // 两字节整数
                    case 0x17: case 0x19: case 0x24: case 0x25: case 0x28: case 0x29: case 0x2A: pos += 1; break; // 单字节
                    case 0x26: { // User Property
                        var k = ReadUtf8(pkt, ref pos); var v = ReadUtf8(pkt, ref pos);
                        msg.UserProps[k] = v; break;
                    }
                    default: pos = end; break;
                }
            }
            // Whatever follows the properties is the payload, read as UTF-8.
            if (pos < pkt.Length)
                msg.Payload = Encoding.UTF8.GetString(pkt, pos, pkt.Length - pos);
            return msg;
        }

        static int ReadVarint(byte[] buf, ref int pos)
        {
            int mul = 1, val = 0;
            // Reads at most four bytes and stops at the end of the buffer, so a short packet gives
            // a partial value instead of an exception.
            for (int i = 0; i < 4; i++)
            {
                if (pos >= buf.Length) break;
                int b = buf[pos++];
                val += (b & 0x7F) * mul; mul *= 128;
                if ((b & 0x80) == 0) break;
            }
            return val;
        }

        static string ReadUtf8(byte[] buf, ref int pos)
        {
            if (pos + 2 > buf.Length) { pos = buf.Length; return ""; }
            int len = (buf[pos] << 8) | buf[pos + 1]; pos += 2;
            // A length that runs past the buffer is cut down to the bytes actually present.
            if (pos + len > buf.Length) len = buf.Length - pos;
            string s = Encoding.UTF8.GetString(buf, pos, len); pos += len;
            return s;
        }

        static string BuildRedirectPath(string path, string serverRef)
        {
            var cur = path.TrimEnd('/');
            var segs = cur.Split('/');
            // If the last segment contains a colon, the reference replaces it: "/mqtt/node:1" with
            // "node:2" becomes "/mqtt/node:2". Otherwise it is appended, so "/mqtt/" becomes
            // "/mqtt/node:2".
            if (segs.Length > 0 && segs[segs.Length - 1].Contains(":"))
            {
                segs[segs.Length - 1] = serverRef;
                return string.Join("/", segs);
            }
            return cur + "/" + serverRef;
        }

        public void Dispose()
        {
            // Setting the flag first lets the receive loop stop at its next check.
            _disposed = true;
            try { _packets?.CompleteAdding(); } catch { }
            try { _ws?.Dispose(); } catch { }
            _ws = null;
        }
    }
}
