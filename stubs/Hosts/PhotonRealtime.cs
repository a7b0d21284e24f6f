// Stand-in for Photon's Photon.Realtime: the players and the one room of this machine.
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime;

public class Player
{
    public int ActorNumber { get; internal set; }
    public string NickName;
    public bool IsMasterClient => this == PhotonNetwork.MasterClient;
    internal Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
}

public class Room
{
    internal Player master;
    public Hashtable CustomProperties { get; } = new();

    /// Merges the given properties into the room's (a null value removes the key).
    public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties, object webFlags)
    {
        foreach (var kv in propertiesToSet)
            if (kv.Value == null) CustomProperties.Remove(kv.Key); else CustomProperties[kv.Key] = kv.Value;
        return true;
    }
}
