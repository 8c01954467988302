// Stand-in for the Photon PUN network service (not available here): the room state, and a
// PhotonView whose RPCs go into an outbox, as if sent to the other clients. The host part or a test
// delivers the outbox to play the receiving client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

using Photon.Realtime;

namespace Photon.Realtime
{
    // One RPC as it goes out over the network to the other clients.
    public class SentRpc
    {
        public Photon.Pun.PhotonView View;
        public string Method;
        public Photon.Pun.RpcTarget Target;
        public object[] Args;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }

        // What this client sent to the others, oldest first.
        public static readonly List<SentRpc> Outbox = new List<SentRpc>();

        // Runs every RPC in the outbox here, as the receiving client would, and empties it.
        public static void DeliverOutbox()
        {
            SentRpc[] sent = Outbox.ToArray();
            Outbox.Clear();
            foreach (SentRpc rpc in sent) if (rpc.View != null) rpc.View.Receive(rpc.Method, rpc.Args);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int OwnerActorNr { get; set; }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.Outbox.Add(new SentRpc { View = this, Method = methodName, Target = target, Args = parameters });
            if (target == RpcTarget.All) Receive(methodName, parameters);
        }

        // Invokes the [PunRPC] method of that name on each component of this GameObject.
        public void Receive(string methodName, object[] parameters)
        {
            foreach (Component c in gameObject.Components.ToArray())
            {
                MethodInfo m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null && m.GetCustomAttribute<PunRPC>() != null) m.Invoke(c, parameters);
            }
        }
    }
}
