// Stand-in for the QQ Music app sign-in: its QR (musicu music.login.LoginServer.CreateQRCode) and the
// MQTT 5 over WebSocket push broker (wss://.../ws/handshake, subprotocol "mqtt") that tells the client
// when the app has scanned and confirmed. A CONNECT on the bare path is answered once with reason 0x9C
// and a Server Reference (this host:port), the client reconnects on /ws/handshake/<ref> and is
// accepted; SUBSCRIBE, PINGREQ and DISCONNECT are answered. Tester call: /stub/qq/app/{scan|confirm|cancel}
// plays the app on the latest (or ?id=) QR; the state goes out as a PUBLISH with the user property "type".
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace FenreRen.Stubs.Services;

sealed class QqBroker
{
    const string TopicPrefix = "management.qrcode_login/";
    readonly QqService _qq;
    readonly ConcurrentDictionary<string, bool> _qrs = new();
    readonly ConcurrentDictionary<Conn, string> _subs = new();   // connection -> subscribed topic
    string _lastQr;

    sealed class Conn
    {
        public WebSocket Ws;
        readonly SemaphoreSlim _send = new(1, 1);
        public async Task Send(byte[] pkt)
        {
            await _send.WaitAsync();
            try { await Ws.SendAsync(pkt, WebSocketMessageType.Binary, true, CancellationToken.None); }
            finally { _send.Release(); }
        }
    }

    public QqBroker(QqService qq) { _qq = qq; }

    public void Map(WebApplication app)
    {
        app.Map("/ws/handshake", ctx => Serve(ctx, null));
        app.Map("/ws/handshake/{node}", ctx => Serve(ctx, (string)ctx.Request.RouteValues["node"]));
        app.MapPost("/stub/qq/app/{step}", App);
    }

    public JsonNode CreateQr()
    {
        string id = QqService.Token();
        _qrs[id] = true;
        _lastQr = id;
        byte[] png = QqService.QrPng("https://y.qq.com/m/login/qrcode.html?qrcodeID=" + id);
        return new JsonObject { ["qrcode"] = "data:image/png;base64," + Convert.ToBase64String(png), ["qrcodeID"] = id };
    }

    async Task<IResult> App(string step, string id)
    {
        id ??= _lastQr;
        if (id == null || !_qrs.ContainsKey(id)) return Results.NotFound();
        string payload = "{}", type;
        if (step == "scan") type = "scanned";
        else if (step == "cancel") type = "canceled";
        else if (step == "confirm")
        {
            long uin = _qq.Cat.Account.Uid;
            type = "cookies";
            payload = new JsonObject { ["musicid"] = uin, ["musickey"] = _qq.IssueKey(uin) }.ToJsonString();
            _qrs.TryRemove(id, out _);
        }
        else return Results.NotFound();
        byte[] pkt = Publish(TopicPrefix + id, type, payload);
        int sent = 0;
        foreach (var kv in _subs.Where(kv => kv.Value == TopicPrefix + id).ToList())
            try { await kv.Key.Send(pkt); sent++; } catch { }
        return Results.Ok(sent);
    }

    async Task Serve(HttpContext ctx, string node)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        var conn = new Conn();
        conn.Ws = await ctx.WebSockets.AcceptWebSocketAsync(ctx.WebSockets.WebSocketRequestedProtocols.Contains("mqtt") ? "mqtt" : null);
        var acc = new List<byte>();
        var buf = new byte[4096];
        try
        {
            while (conn.Ws.State == WebSocketState.Open)
            {
                var r = await conn.Ws.ReceiveAsync(buf, ctx.RequestAborted);
                if (r.MessageType == WebSocketMessageType.Close) break;
                acc.AddRange(buf.Take(r.Count));
                byte[] p;
                while ((p = TakePacket(acc)) != null)
                {
                    switch (p[0] >> 4)
                    {
                        case 1: // CONNECT: the bare path is sent on to a node once
                            var props = new List<byte>();
                            if (node == null) { props.Add(0x1C); Utf8(props, ctx.Request.Host.Value); }
                            await conn.Send(Packet(0x20, new List<byte> { 0, (byte)(node == null ? 0x9C : 0) }, props, null));
                            break;
                        case 8: // SUBSCRIBE: packet id, properties, topic filter
                            int pos = 1; Varint(p, ref pos);
                            byte hi = p[pos], lo = p[pos + 1];
                            pos += 2;
                            int plen = Varint(p, ref pos);
                            pos += plen;
                            string topic = Encoding.UTF8.GetString(p, pos + 2, (p[pos] << 8) | p[pos + 1]);
                            bool known = topic.StartsWith(TopicPrefix) && _qrs.ContainsKey(topic.Substring(TopicPrefix.Length));
                            if (known) _subs[conn] = topic;
                            await conn.Send(new byte[] { 0x90, 4, hi, lo, 0, (byte)(known ? 0x00 : 0x8F) });
                            break;
                        case 12: await conn.Send(new byte[] { 0xD0, 0 }); break; // PINGREQ -> PINGRESP
                        case 14: return;                                          // DISCONNECT
                    }
                }
            }
        }
        catch { /* the client went away */ }
        finally { _subs.TryRemove(conn, out _); }
    }

    static byte[] Publish(string topic, string type, string payload)
    {
        var head = new List<byte>();
        Utf8(head, topic);
        var props = new List<byte> { 0x26 };
        Utf8(props, "type"); Utf8(props, type);
        return Packet(0x30, head, props, Encoding.UTF8.GetBytes(payload));
    }

    // type byte, remaining length, variable header, properties (with their length), payload
    static byte[] Packet(int type, List<byte> head, List<byte> props, byte[] payload)
    {
        var body = new List<byte>(head);
        AddVarint(body, props.Count);
        body.AddRange(props);
        if (payload != null) body.AddRange(payload);
        var pkt = new List<byte> { (byte)type };
        AddVarint(pkt, body.Count);
        pkt.AddRange(body);
        return pkt.ToArray();
    }

    static void Utf8(List<byte> b, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        b.Add((byte)(bytes.Length >> 8)); b.Add((byte)bytes.Length);
        b.AddRange(bytes);
    }

    static void AddVarint(List<byte> b, int v)
    {
        do { int e = v % 128; v /= 128; b.Add((byte)(v > 0 ? e | 128 : e)); } while (v > 0);
    }

    static int Varint(byte[] b, ref int pos)
    {
        int v = 0, mul = 1;
        for (int i = 0; i < 4 && pos < b.Length; i++)
        {
            int x = b[pos++];
            v += (x & 0x7F) * mul; mul *= 128;
            if ((x & 0x80) == 0) break;
        }
        return v;
    }

    // The first whole MQTT packet in the buffer, or null while it is incomplete.
    static byte[] TakePacket(List<byte> acc)
    {
        var arr = acc.Take(5).ToArray();
        if (arr.Length < 2) return null;
        int pos = 1, len = Varint(arr, ref pos);
        if ((arr[pos - 1] & 0x80) != 0 || acc.Count < pos + len) return null;
        var pkt = acc.GetRange(0, pos + len).ToArray();
        acc.RemoveRange(0, pkt.Length);
        return pkt;
    }
}
