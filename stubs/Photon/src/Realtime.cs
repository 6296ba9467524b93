// Stand-in for Photon Realtime (Photon.Realtime): the client, room, player and event options the
// plug-ins use. A client outside a room sends nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public enum EventCaching { DoNotCache }

    /// <summary>
    /// Only three of Photon's client states exist here, so states such as ConnectingToMasterServer
    /// or ConnectedToMasterServer never occur.
    /// </summary>
    public enum ClientState { Disconnected, Joining, Joined }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public EventCaching CachingOption;
    }

    public class Player
    {
        internal LoadBalancingClient Client;
        public int ActorNumber = -1;
        public string NickName = "";
        public Hashtable CustomProperties = new Hashtable();

        public bool IsLocal => Client != null && ReferenceEquals(Client.LocalPlayer, this);

        /// <summary>Merges the properties; in a room they go to every player (the sender too).</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (propertiesToSet == null || Client == null) return false;
            // Every key is merged and null values are stored as they are, whereas Photon keeps
            // only string keys and removes keys set to null.
            foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
            return !Client.InRoom || Client.SendProperties(this);
        }
    }

    public class Room
    {
        public string Name = "";
        public int MasterClientId;
        public readonly SortedDictionary<int, Player> Players = new SortedDictionary<int, Player>();
        public int PlayerCount => Players.Count;
    }

    public class LoadBalancingClient
    {
        readonly List<object> _targets = new List<object>();

        public ClientState State { get; internal set; } = ClientState.Disconnected;
        public Player LocalPlayer { get; }
        public Room CurrentRoom { get; internal set; }
        public bool InRoom => State == ClientState.Joined && CurrentRoom != null;
        public bool IsConnectedAndReady => State == ClientState.Joined;

        public LoadBalancingClient() { LocalPlayer = new Player { Client = this }; }

        public void AddCallbackTarget(object target) { if (!_targets.Contains(target)) _targets.Add(target); }
        public void RemoveCallbackTarget(object target) { _targets.Remove(target); }

        public Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.ToArray();

        public Player MasterClient
        {
            get
            {
                if (CurrentRoom == null) return null;
                CurrentRoom.Players.TryGetValue(CurrentRoom.MasterClientId, out var p);
                return p;
            }
        }

        RelayPeer _peer;
        DateTime _pingAt;
        public int RoundTripTime { get; private set; }

        /// <summary>Joins the named room on the relay (FENREREN_PHOTON_RELAY); the first to join is the master.</summary>
        public bool OpJoinOrCreateRoom(string roomName)
        {
            // Photon's OpJoinOrCreateRoom takes EnterRoomParams and needs a connection to the
            // master server first, while this one joins straight through the relay named by the
            // environment variable.
            string relay = Environment.GetEnvironmentVariable("FENREREN_PHOTON_RELAY");
            if (string.IsNullOrEmpty(relay) || string.IsNullOrEmpty(roomName)) return false;
            Disconnect();
            State = ClientState.Joining;
            _peer = new RelayPeer(relay, roomName, LocalPlayer.NickName);
            CurrentRoom = new Room { Name = roomName };
            return true;
        }

        public void Disconnect()
        {
            // Takes effect at once and tells no callback target, unlike Photon, which passes
            // through a Disconnecting state and reports OnDisconnected.
            _peer?.Close();
            _peer = null;
            CurrentRoom = null;
            LocalPlayer.ActorNumber = -1;
            State = ClientState.Disconnected;
        }

        /// <summary>Sends an event to the room; outside a room nothing is sent.</summary>
        public bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var receivers = raiseEventOptions != null ? raiseEventOptions.Receivers : ReceiverGroup.Others;
            // sendOptions and the caching option go unused in this stub, while Photon sends an
            // event unreliably when Reliability is false.
            return _peer.Send(Protocol.Message(w =>
            {
                w.Write(RelayPeer.OpEvent); w.Write(eventCode); w.Write((byte)receivers);
                Protocol.Write(w, customEventContent);
            }));
        }

        internal bool SendProperties(Player player)
        {
            return _peer.Send(Protocol.Message(w => { w.Write(RelayPeer.OpProps); Protocol.Write(w, player.CustomProperties); }));
        }

        /// <summary>
        /// Handles what the relay sent since the last call (room state, events to every registered
        /// IOnEventCallback) and measures the ping. The game calls it on its main thread every frame.
        /// </summary>
        public void Service()
        {
            var peer = _peer;
            if (peer == null) return;
            while (peer.Incoming.TryDequeue(out var m))
            {
                var r = new BinaryReader(new MemoryStream(m));
                byte op = r.ReadByte();
                if (op == RelayPeer.OpPing) RoundTripTime = (int)(DateTime.UtcNow - new DateTime(r.ReadInt64())).TotalMilliseconds;
                else if (op == RelayPeer.OpState) ApplyState(r);
                else if (op == RelayPeer.OpIncoming)
                {
                    var ev = new EventData { Code = r.ReadByte(), Sender = r.ReadInt32() };
                    ev.CustomData = Protocol.Read(r);
                    foreach (var t in _targets.ToArray()) (t as IOnEventCallback)?.OnEvent(ev);
                }
            }
            if (peer.Closed && peer.Incoming.IsEmpty) { Disconnect(); return; }
            if (InRoom && DateTime.UtcNow > _pingAt)
            {
                _pingAt = DateTime.UtcNow.AddSeconds(2);
                peer.Send(Protocol.Message(w => { w.Write(RelayPeer.OpPing); w.Write(DateTime.UtcNow.Ticks); }));
            }
        }

        /// <summary>Room state: own actor number, the master's, then each player's actor, nick name and properties.</summary>
        void ApplyState(BinaryReader r)
        {
            var room = CurrentRoom;
            LocalPlayer.ActorNumber = r.ReadInt32();
            room.MasterClientId = r.ReadInt32();
            var old = new Dictionary<int, Player>(room.Players);
            room.Players.Clear();
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                int actor = r.ReadInt32();
                var p = actor == LocalPlayer.ActorNumber ? LocalPlayer
                      : old.TryGetValue(actor, out var known) ? known : new Player { Client = this, ActorNumber = actor };
                p.NickName = r.ReadString();
                var props = Protocol.Read(r) as Hashtable ?? new Hashtable();
                if (!p.IsLocal) p.CustomProperties = props;   // our own are kept as set here
                room.Players[actor] = p;
            }
            // Properties set before the join go to the room with it.
            if (State == ClientState.Joining && LocalPlayer.CustomProperties.Count > 0) SendProperties(LocalPlayer);
            State = ClientState.Joined;
        }
    }
}
