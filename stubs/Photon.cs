// Stand-in for Photon PUN and its server. Raised events are kept on a stand-in server in this
// process; Service() hands the local client each event addressed to its local player, once.
// The real game talks to Photon's servers through PhotonUnityNetworking.dll.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber;
    }

    public enum ReceiverGroup
    {
        Others = 0,
        All = 1
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        public Player LocalPlayer = new Player { ActorNumber = 1 };

        public event Action<EventData> EventReceived;

        // Called by the game loop: delivers the kept events addressed to the local player.
        public void Service()
        {
            foreach (Photon.Pun.PhotonNetwork.RaisedEvent raised in Photon.Pun.PhotonNetwork.Raised.ToArray())
            {
                int actor = LocalPlayer.ActorNumber;
                bool addressed = raised.Options.TargetActors != null
                    ? Array.IndexOf(raised.Options.TargetActors, actor) >= 0
                    : raised.Options.Receivers == ReceiverGroup.All || raised.Sender != actor;
                if (addressed && raised.DeliveredTo.Add(actor))
                {
                    EventReceived?.Invoke(new EventData { Code = raised.Code, CustomData = raised.Content });
                }
            }
        }
    }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;

        public bool IsMine => Owner != null && Owner.ActorNumber == PhotonNetwork.NetworkingClient.LocalPlayer.ActorNumber;
    }

    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient = new LoadBalancingClient();

        // The stand-in server's store of every raised event.
        public static readonly List<RaisedEvent> Raised = new List<RaisedEvent>();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions,
            SendOptions sendOptions)
        {
            Raised.Add(new RaisedEvent
            {
                Code = eventCode,
                Content = eventContent,
                Options = raiseEventOptions,
                Sender = NetworkingClient.LocalPlayer.ActorNumber
            });
            return true;
        }

        public class RaisedEvent
        {
            public byte Code;
            public object Content;
            public RaiseEventOptions Options;
            public int Sender;
            public readonly HashSet<int> DeliveredTo = new HashSet<int>();
        }
    }
}
