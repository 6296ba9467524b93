// Stand-in for Photon PUN 2 (Photon.Pun): the static PhotonNetwork facade over one LoadBalancingClient.
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        public static bool InRoom => NetworkingClient.InRoom;
        public static bool IsConnectedAndReady => NetworkingClient.IsConnectedAndReady;
        public static bool IsMasterClient => InRoom && NetworkingClient.CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static Player MasterClient => NetworkingClient.MasterClient;
        public static Player[] PlayerList => NetworkingClient.PlayerList;

        public static string NickName
        {
            get => LocalPlayer.NickName;
            set => LocalPlayer.NickName = value ?? "";
        }

        /// <summary>
        /// Sends as is, while PUN 2 returns false with a warning when called outside a room or with
        /// an event code of 200 or more.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            return NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions, sendOptions);
        }

        /// <summary>Round-trip time to the room relay in milliseconds (0 before any was measured).</summary>
        public static int GetPing() { return NetworkingClient.RoundTripTime; }

        public static bool JoinOrCreateRoom(string roomName) { return NetworkingClient.OpJoinOrCreateRoom(roomName); }

        public static void Disconnect() { NetworkingClient.Disconnect(); }
    }
}
