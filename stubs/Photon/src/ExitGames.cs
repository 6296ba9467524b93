// Stand-in for Photon3Unity3D (ExitGames.Client.Photon): the event, hashtable and send-option types
// the plug-ins use.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's key/value table (player custom properties).</summary>
    public class Hashtable : Dictionary<object, object> { }

    /// <summary>One event as delivered to IOnEventCallback.OnEvent.</summary>
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}
