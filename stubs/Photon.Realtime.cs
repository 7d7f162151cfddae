// Stand-in for Photon's networking (Photon.Realtime), which this machine lacks: a player in the lobby, as the
// host fills it in.
namespace Photon.Realtime;

public class Player
{
    public int ActorNumber { get; set; }
    public string UserId { get; set; }
    public string NickName { get; set; }
    public bool IsMasterClient { get; set; }
}
