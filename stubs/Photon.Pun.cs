// Stand-in for Photon's Unity side (Photon.Pun), which this machine lacks: the lobby's players, which the host
// sets, and the network view that says who owns an object.
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public static class PhotonNetwork
{
    /// <summary>The players in the lobby.</summary>
    public static List<Player> PlayerList { get; set; } = new List<Player>();
}

public class PhotonView : MonoBehaviour
{
    /// <summary>The actor number of the player who owns this object.</summary>
    public int OwnerActorNr { get; set; }
}
