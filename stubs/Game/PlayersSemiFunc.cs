// Stand-in for R.E.P.O.'s SemiFunc helpers and input keys: network role, run kind, player lookups
// and the input the driver (StandIn) presses; the input calls are real methods src/ patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Photon.Pun;
using UnityEngine;

public enum InputKey { Jump, Crouch, Sprint, Tumble, Interact }

public static class SemiFunc
{
    public enum itemType { tool }
    public enum itemVolume { small }
    public enum CosmeticType { UPPER_TORSO, BODYTOP, BODYBOTTOM, LEGLEFT, LEGRIGHT, LEGLOWERLEFT, LEGLOWERRIGHT, FEET, FOOTLEFT }

    // Keys held, and keys pressed this frame (StandIn fills and clears them around each frame).
    internal static readonly HashSet<InputKey> held = new(), down = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InputDown(InputKey key) => down.Contains(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InputHold(InputKey key) => held.Contains(key) || down.Contains(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float InputMovementX() => 0f; // no stick or WASD here

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float InputMovementY() => 0f;

    /// "[interact]" and the like become the bound key between the given tags.
    public static string InputDisplayReplaceTags(string _text, string _tagPrefix, string _tagSuffix) =>
        Regex.Replace(_text, @"\[(\w+)\]", m => _tagPrefix + (m.Groups[1].Value == "interact" ? "E" : m.Groups[1].Value.ToUpper()) + _tagSuffix);

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo _info) => !IsMultiplayer() || (_info.Sender != null && _info.Sender.IsMasterClient);

    static bool Run(System.Func<RunManager, Level> which) =>
        RunManager.instance && RunManager.instance.levelCurrent && RunManager.instance.levelCurrent == which(RunManager.instance);
    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levelCurrent && RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);
    public static bool RunIsShop() => Run(r => r.levelShop);
    public static bool RunIsArena() => Run(r => r.levelArena);

    /// Every player in the game, dead ones too.
    public static List<PlayerAvatar> PlayerGetList() => new(Object.FindObjectsOfType<PlayerAvatar>());
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int _photonID) =>
        PlayerGetList().Find(p => p.photonView && p.photonView.ViewID == _photonID);
    public static string PlayerGetSteamID(PlayerAvatar _player) => _player ? _player.steamID : null;
    public static string PlayerGetName(PlayerAvatar _player) => _player ? _player.playerName : null;
}
