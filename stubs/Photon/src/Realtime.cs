// Stand-in for Photon Realtime (Photon.Realtime): the client, room, player and event options the
// plug-ins use. A client outside a room sends nothing.
using System.Collections.Generic;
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

        /// <summary>Sends an event to the room; outside a room nothing is sent.</summary>
        public bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            return false;
        }

        internal bool SendProperties(Player player) { return false; }

        /// <summary>Hands an event to every registered IOnEventCallback.</summary>
        internal void Dispatch(EventData ev)
        {
            foreach (var t in _targets.ToArray()) (t as IOnEventCallback)?.OnEvent(ev);
        }
    }
}
