// Stand-in for Photon PUN: a plain stand-in, not Photon. It knows who plays and who is the master
// client, so a host can play as master or as a client; nothing goes over a network.
namespace Photon.Realtime
{
    public sealed class Player
    {
        public Player(string nickName)
        {
            NickName = nickName;
        }

        public string NickName { get; }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        /// <summary>
        /// True while in a multiplayer room; false plays alone.
        /// </summary>
        public static bool InRoom { get; set; }

        public static Player LocalPlayer { get; set; } = new Player("You");

        public static Player MasterClient { get; set; } = LocalPlayer;
    }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender)
        {
            Sender = sender;
        }

        public Player Sender { get; }
    }
}
