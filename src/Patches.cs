/*
 * Harmony prefixes let other code override the game. While a Tell line is showing, item info calls
 * with any other message are skipped. While Entranced is on, the movement axes and sprint come
 * from its fields, and jump, crouch and tumble read as released. Entranced and Tell keep
 * time-limited state in static fields, so both lapse unless renewed with Keep or Local.
 * HostSettings publishes three config values from the master client as room properties, which
 * other clients read back.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LimbusCompanyItems;

/// Keeps a Tell line in the item info UI, and hands movement, sprint and a
/// few keys to Entranced while it is on.
[HarmonyPatch]
internal static class Patches
{
    [HarmonyPatch(typeof(ItemInfoUI), nameof(ItemInfoUI.ItemInfoText))]
    [HarmonyPrefix]
    private static bool HoldToldText(string message)
    {
        // Returning false skips the original call, so NameTag and the game's own prompts are
        // dropped; the Tell line still passes because its message equals the shown text.
        var showing = Tell.ShowingNow;
        return showing == null || message == showing;
    }

    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.InputMovementX))]
    [HarmonyPrefix]
    private static bool MoveX(ref float __result)
    {
        // Returning false with __result set replaces the game's axis value.
        if (!Entranced.On) return true;
        __result = Entranced.MoveX;
        return false;
    }

    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.InputMovementY))]
    [HarmonyPrefix]
    private static bool MoveY(ref float __result)
    {
        if (!Entranced.On) return true;
        __result = Entranced.MoveY;
        return false;
    }

    /// While entranced, sprint follows Entranced.Sprint and the other taken
    /// keys read as not pressed.
    private static bool Taken(InputKey key, out bool value)
    {
        value = false;
        if (!Entranced.On) return false;
        if (key == InputKey.Sprint) { value = Entranced.Sprint; return true; }
        // True only for the keys taken over; all others fall through to the game.
        return key == InputKey.Jump || key == InputKey.Crouch || key == InputKey.Tumble;
    }

    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.InputDown))]
    [HarmonyPrefix]
    private static bool Down(InputKey key, ref bool __result)
    {
        if (!Taken(key, out var value)) return true;
        __result = key == InputKey.Sprint ? false : value; // sprint is held, not hit
        return false;
    }

    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.InputHold))]
    [HarmonyPrefix]
    private static bool Hold(InputKey key, ref bool __result)
    {
        if (!Taken(key, out var value)) return true;
        __result = value;
        return false;
    }
}

/// Movement and sprint set from outside, valid a quarter of a second after
/// each Keep.
internal static class Entranced
{
    private static float until;
    internal static bool On => Time.time < until;
    internal static float MoveX, MoveY;
    internal static bool Sprint;

    /// <summary>
    /// On lapses 0.25 seconds after the last Keep; Release ends it at once and zeroes the inputs.
    /// </summary>
    internal static void Keep() => until = Time.time + 0.25f;
    internal static void Release() { until = 0; MoveX = MoveY = 0; Sprint = false; }
}

/// A line of text shown in the item info UI for a few seconds.
internal static class Tell
{
    internal static void Local(string text, float seconds = 3f)
    {
        if (!ItemInfoUI.instance) return;
        // Remembered so the game's own prompts cannot replace it while it shows.
        showing = text;
        // A later Local replaces the current line and restarts its timer.
        until = Time.time + seconds;
        ItemInfoUI.instance.ItemInfoText(null, text, false);
    }

    private static string showing;
    private static float until;

    /// <summary>
    /// Null once the time has passed, which lifts the hold in HoldToldText.
    /// </summary>
    internal static string ShowingNow => showing != null && Time.time < until ? showing : null;

    /// Once a frame: put the current line back up.
    internal static void Tick()
    {
        var now = ShowingNow;
        if (now != null && ItemInfoUI.instance) ItemInfoUI.instance.ItemInfoText(null, now, false);
    }
}

/// The host's settings, published as room properties every couple of seconds,
/// so that clients use the host's numbers instead of their own.
internal class HostSettings : MonoBehaviour
{
    private const string Prefix = "limbusItems.";
    private float nextCheck;

    internal static int Int(string key, int mine)
    {
        // The host and offline play always use their own value.
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return mine;
        var props = PhotonNetwork.CurrentRoom?.CustomProperties;
        // Falls back to the local value when the key is absent or is not an int.
        return props != null && props.TryGetValue(Prefix + key, out var v) && v is int i ? i : mine;
    }

    internal static int EffigyBonus => Int("effigyBonus", Plugin.EffigyBonus.Value);
    internal static int VengeanceCap => Int("vengeanceCap", Plugin.VengeanceCap.Value);
    internal static int StallHealthCost => Int("stallHealth", Plugin.StallHealthCost.Value);

    private void Update()
    {
        // Unscaled time keeps the two-second check running even while the time scale is zero.
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 2f;
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;

        var room = PhotonNetwork.CurrentRoom;
        if (room == null) return;

        var want = new ExitGames.Client.Photon.Hashtable();
        void Put(string k, int v)
        {
            // Only values that differ from the room's go into the update, so unchanged settings
            // are not re-sent every two seconds.
            if (!(room.CustomProperties.TryGetValue(Prefix + k, out var o) && o is int i && i == v)) want[Prefix + k] = v;
        }
        Put("effigyBonus", Plugin.EffigyBonus.Value);
        Put("vengeanceCap", Plugin.VengeanceCap.Value);
        Put("stallHealth", Plugin.StallHealthCost.Value);

        if (want.Count > 0) room.SetCustomProperties(want, null, null);
    }
}
