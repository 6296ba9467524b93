// Stands in for the Photon cloud's rooms: a relay on /photon (WebSocket, ?room=&nick=) that numbers the
// players of a room from 1 (the first to join is the master; when the master leaves, the earliest
// remaining player is), forwards events to their receivers with the sender's actor number, keeps each
// player's custom properties and sends every player the room state whenever it changes. Payloads stay
// opaque bytes here; stubs/Photon serializes them.
using System.Net.WebSockets;

namespace FenreRen.Stubs.Services;

public static class PhotonRelayApi
{
    sealed class Peer { public int Actor; public string Nick; public byte[] Props = { 0 }; public WebSocket Ws; public SemaphoreSlim Gate = new SemaphoreSlim(1, 1); }
    sealed class Room { public int Next = 1, Master; public readonly SortedDictionary<int, Peer> Peers = new SortedDictionary<int, Peer>(); }
    static readonly Dictionary<string, Room> Rooms = new Dictionary<string, Room>();

    public static void Map(WebApplication app) { app.Map("/photon", Handle); }

    static async Task Handle(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        string name = ctx.Request.Query["room"], nick = ctx.Request.Query["nick"];
        var me = new Peer { Nick = nick ?? "", Ws = await ctx.WebSockets.AcceptWebSocketAsync() };
        Room room;
        lock (Rooms)
        {
            if (!Rooms.TryGetValue(name ?? "", out room)) Rooms[name ?? ""] = room = new Room();
            me.Actor = room.Next++;
            if (room.Peers.Count == 0) room.Master = me.Actor;
            room.Peers[me.Actor] = me;
        }
        Console.WriteLine("[photon] " + name + ": " + me.Nick + " joined as actor " + me.Actor);
        await SendState(room);
        try
        {
            var buf = new byte[64 * 1024];
            var msg = new MemoryStream();
            while (true)
            {
                var r = await me.Ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) { await me.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); break; }
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var m = msg.ToArray();
                msg.SetLength(0);
                if (m.Length == 0) continue;
                if (m[0] == 1 && m.Length >= 3)   // event: code, receivers (0 others, 1 all, 2 master), payload
                {
                    var outMsg = new byte[m.Length + 3];
                    outMsg[0] = 11; outMsg[1] = m[1];
                    BitConverter.GetBytes(me.Actor).CopyTo(outMsg, 2);
                    Array.Copy(m, 3, outMsg, 6, m.Length - 3);
                    Peer[] to;
                    lock (Rooms) to = room.Peers.Values.Where(p => m[2] == 1 || (m[2] == 2 ? p.Actor == room.Master : p != me)).ToArray();
                    foreach (var p in to) await Send(p, outMsg);
                }
                else if (m[0] == 2) { me.Props = m.Skip(1).ToArray(); await SendState(room); }
                else if (m[0] == 3) await Send(me, m);
            }
        }
        catch (WebSocketException) { }
        finally
        {
            lock (Rooms)
            {
                room.Peers.Remove(me.Actor);
                if (room.Peers.Count == 0) Rooms.Remove(name ?? "");
                else if (room.Master == me.Actor) room.Master = room.Peers.Keys.First();
            }
            Console.WriteLine("[photon] " + name + ": actor " + me.Actor + " left");
        }
        await SendState(room);
    }

    /// <summary>To each player: its own actor number, the master's, then every player's actor, nick name and properties.</summary>
    static async Task SendState(Room room)
    {
        Peer[] all;
        int master;
        lock (Rooms) { all = room.Peers.Values.ToArray(); master = room.Master; }
        foreach (var to in all)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write((byte)10); w.Write(to.Actor); w.Write(master); w.Write(all.Length);
                foreach (var p in all) { w.Write(p.Actor); w.Write(p.Nick); w.Write(p.Props); }
            }
            await Send(to, ms.ToArray());
        }
    }

    static async Task Send(Peer p, byte[] m)
    {
        await p.Gate.WaitAsync();
        try { await p.Ws.SendAsync(new ArraySegment<byte>(m), WebSocketMessageType.Binary, true, CancellationToken.None); }
        catch (Exception) { }
        finally { p.Gate.Release(); }
    }
}
