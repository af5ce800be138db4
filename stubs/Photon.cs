// Stand-in for Photon (PUN and Realtime), the game's networking, which no registry serves: the
// room, its players and the master client are plain values that the host loop sets, all in one
// process; ServerTimestamp is the engine clock in milliseconds.
namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public bool Reliability;
    }

    public sealed class EventData
    {
        public int Sender { get; set; }
        public object? CustomData { get; set; }
    }
}

namespace Photon.Realtime
{
    public sealed class Player
    {
        public Player(int actorNumber) => ActorNumber = actorNumber;

        public int ActorNumber { get; }
    }

    public sealed class Room
    {
        public Room(string name) => Name = name;

        public string Name { get; }
    }

    public enum ReceiverGroup { Others, All }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;
    using UnityEngine;

    public static class PhotonNetwork
    {
        public static Room? CurrentRoom { get; set; }
        public static Player? MasterClient { get; set; }
        // The player whose client runs now.
        public static Player? LocalPlayer { get; set; }
        public static bool InRoom => CurrentRoom is not null;
        public static bool IsMasterClient => InRoom && LocalPlayer is not null && LocalPlayer == MasterClient;
        public static int ServerTimestamp => (int)(Time.unscaledTime * 1000);
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public Player? Owner { get; set; }
    }
}
