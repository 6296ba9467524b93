// Stand-in for Photon's network layer (the peer and its wire protocol): a WebSocket to the room relay
// of stubs/Services (address: FENREREN_PHOTON_RELAY). What arrives is queued by the receive thread and
// handled by LoadBalancingClient.Service() on the game's main thread, as Photon dispatches.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    /// <summary>Messages: 1 event, 2 properties, 3 ping (client → relay); 10 room state, 11 event, 3 ping echo.</summary>
    internal sealed class RelayPeer
    {
        public const byte OpEvent = 1, OpProps = 2, OpPing = 3, OpState = 10, OpIncoming = 11;
        readonly ClientWebSocket _ws = new ClientWebSocket();
        readonly object _sendLock = new object();
        public readonly ConcurrentQueue<byte[]> Incoming = new ConcurrentQueue<byte[]>();
        public volatile bool Closed;

        public RelayPeer(string relay, string room, string nick)
        {
            string url = relay.TrimEnd('/').Replace("https://", "wss://").Replace("http://", "ws://") +
                         "/photon?room=" + Uri.EscapeDataString(room) + "&nick=" + Uri.EscapeDataString(nick ?? "");
            Task.Run(() => Run(new Uri(url)));
        }

        async Task Run(Uri uri)
        {
            try
            {
                await _ws.ConnectAsync(uri, CancellationToken.None);
                var buf = new byte[64 * 1024];
                var msg = new MemoryStream();
                while (true)
                {
                    var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    Incoming.Enqueue(msg.ToArray());
                    msg.SetLength(0);
                }
            }
            catch (Exception e) { if (!Closed) Console.Error.WriteLine("[Photon] relay " + uri.GetLeftPart(UriPartial.Path) + ": " + e.Message); }
            Closed = true;
        }

        /// <summary>
        /// Writes at once and blocks the caller until the socket send ends, while a Photon peer
        /// queues operations until SendOutgoingCommands or Service sends them.
        /// </summary>
        public bool Send(byte[] message)
        {
            lock (_sendLock)
            {
                try
                {
                    _ws.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
                    return true;
                }
                catch { return false; }
            }
        }

        public void Close()
        {
            Closed = true;
            try { _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000); } catch { }
            _ws.Dispose();
        }
    }

    /// <summary>Photon's value serialization, for the types events and properties carry.</summary>
    internal static class Protocol
    {
        /// <summary>
        /// Takes only null, bool, byte, int, long, float, double, string, object[] and Hashtable,
        /// and throws on any other type, while Photon's serializer also handles types such as
        /// short, typed arrays, dictionaries and registered custom types.
        /// </summary>
        public static void Write(BinaryWriter w, object v)
        {
            switch (v)
            {
                case null: w.Write((byte)0); break;
                case bool b: w.Write((byte)1); w.Write(b); break;
                case byte b: w.Write((byte)2); w.Write(b); break;
                case int i: w.Write((byte)3); w.Write(i); break;
                case long l: w.Write((byte)4); w.Write(l); break;
                case float f: w.Write((byte)5); w.Write(f); break;
                case double d: w.Write((byte)6); w.Write(d); break;
                case string s: w.Write((byte)7); w.Write(s); break;
                case object[] a:
                    w.Write((byte)8); w.Write(a.Length);
                    foreach (var x in a) Write(w, x);
                    break;
                case Hashtable h:
                    w.Write((byte)9); w.Write(h.Count);
                    foreach (var kv in h) { Write(w, kv.Key); Write(w, kv.Value); }
                    break;
                default: throw new ArgumentException("cannot serialize " + v.GetType());
            }
        }

        public static object Read(BinaryReader r)
        {
            switch (r.ReadByte())
            {
                case 0: return null;
                case 1: return r.ReadBoolean();
                case 2: return r.ReadByte();
                case 3: return r.ReadInt32();
                case 4: return r.ReadInt64();
                case 5: return r.ReadSingle();
                case 6: return r.ReadDouble();
                case 7: return r.ReadString();
                case 8:
                    var a = new object[r.ReadInt32()];
                    for (int i = 0; i < a.Length; i++) a[i] = Read(r);
                    return a;
                case 9:
                    var h = new Hashtable();
                    for (int n = r.ReadInt32(); n > 0; n--) { var k = Read(r); h[k] = Read(r); }
                    return h;
                default: throw new InvalidDataException("bad type tag");
            }
        }

        public static byte[] Message(Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) body(w);
            return ms.ToArray();
        }
    }
}
