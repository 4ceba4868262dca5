// Stand-in for Photon (PUN), the game's networking: one process plays every player of a room by switching
// the local player. A room's properties live in memory, and an RPC to the master client is a loopback that
// runs the method as the master client, then returns to the caller's side. No network traffic.
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : System.Collections.Generic.Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public class Player { }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>Merges the given properties into the room's.</summary>
        public void SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var property in propertiesToSet) CustomProperties[property.Key] = property.Value;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { MasterClient }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender) { Sender = sender; }
        public Player Sender { get; }
    }

    public static class PhotonNetwork
    {
        /// <summary>The player whose side the process is playing.</summary>
        public static Player LocalPlayer { get; set; } = new Player();
        public static Player MasterClient { get; set; } = LocalPlayer;
        public static Room CurrentRoom { get; set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => LocalPlayer == MasterClient;
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;

        /// <summary>Runs the named method of each component of this object as the master client, adding a
        /// PhotonMessageInfo from the calling player where the method takes one.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            var caller = PhotonNetwork.LocalPlayer;
            PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient;
            try
            {
                foreach (var component in gameObject.Components)
                {
                    var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (method == null) continue;
                    bool takesInfo = method.GetParameters().Length == parameters.Length + 1;
                    method.Invoke(component, takesInfo ? parameters.Append(new PhotonMessageInfo(caller)).ToArray() : parameters);
                }
            }
            finally { PhotonNetwork.LocalPlayer = caller; }
        }
    }
}
