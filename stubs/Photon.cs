// Stand-in for the Photon PUN network library: players, views and RPCs, dispatched on this client.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public readonly int ActorNumber;
        public readonly string NickName;
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
        public override bool Equals(object other) { Player p = other as Player; return p != null && p.ActorNumber == ActorNumber; }
        public override int GetHashCode() { return ActorNumber; }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonMessageInfo(Player sender) { Sender = sender; }
    }

    public static class PhotonNetwork
    {
        public class SentRpc { public float time; public string method; public PhotonView view; public object[] args; }

        public static Player LocalPlayer;
        // What this client sent to the room, and a callback for each send.
        public static readonly List<SentRpc> Sent = new List<SentRpc>();
        public static Action<SentRpc> OnSent;
    }

    public class PhotonView : MonoBehaviour
    {
        public Player Controller;

        /// <summary>
        /// Nothing goes over a network here. The call is logged in Sent, passed to OnSent and run
        /// at once on this client's matching components with LocalPlayer as the sender, whereas PUN
        /// also delivers it to the other clients in the room.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.SentRpc sent = new PhotonNetwork.SentRpc { time = Time.time, method = methodName, view = this, args = parameters };
            PhotonNetwork.Sent.Add(sent);
            if (PhotonNetwork.OnSent != null) PhotonNetwork.OnSent(sent);
            Dispatch(methodName, PhotonNetwork.LocalPlayer, parameters);
        }

        // Runs an RPC from the sender on each component of this view's GameObject that has the method.
        public void Dispatch(string methodName, Player sender, params object[] parameters)
        {
            foreach (Component c in gameObject.GetComponents())
            {
                MethodInfo m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                ParameterInfo[] ps = m.GetParameters();
                List<object> args = new List<object>(parameters);
                if (ps.Length == args.Count + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                    args.Add(new PhotonMessageInfo(sender));
                m.Invoke(c, args.ToArray());
            }
        }
    }
}
