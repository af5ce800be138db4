// Stand-in for REPOLib's NetworkedEvent, which no registry serves: RaiseEvent delivers at once,
// in this process, to the events of the same name that the other players' clients made, running
// each handler as that player.
namespace REPOLib.Modules
{
    using ExitGames.Client.Photon;
    using Photon.Pun;
    using Photon.Realtime;
    using System;
    using System.Collections.Generic;

    public sealed class NetworkedEvent
    {
        private static readonly List<NetworkedEvent> events = new();
        private readonly string name;
        private readonly Action<EventData> handler;
        private readonly Player? owner = PhotonNetwork.LocalPlayer;

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            (this.name, handler) = (name, eventAction);
            events.Add(this);
        }

        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendingOptions)
        {
            var sender = PhotonNetwork.LocalPlayer;
            foreach (var target in events.ToArray())
            {
                if (target.name != name || (raiseEventOptions.Receivers == ReceiverGroup.Others && target.owner == sender))
                    continue;
                PhotonNetwork.LocalPlayer = target.owner;
                try
                {
                    target.handler(new EventData { Sender = sender?.ActorNumber ?? -1, CustomData = eventContent });
                }
                finally
                {
                    PhotonNetwork.LocalPlayer = sender;
                }
            }
        }
    }
}
