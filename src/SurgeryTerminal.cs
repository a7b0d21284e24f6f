/*
 * The terminal inside the surgery stall, seen only by its occupant. Open adds a hidden object whose
 * Update keeps the current question up as a Tell line and reads the answer from two keys the game
 * already has: interact for yes, crouch for no. Each answer is reported to the stall through
 * Progress; the third, with the other two, goes to the stall's Answer, which the Master Client
 * judges. The stall calls Close when the occupant leaves; the object goes and the Tell line lapses
 * a moment later. Sound plays one of the game's menu sounds.
 */
using System;
using UnityEngine;

namespace LimbusCompanyItems;

/// Three yes/no questions asked of the local player inside a SurgeryStall,
/// through the item info line.
internal class SurgeryTerminal : MonoBehaviour
{
    /// <summary>
    /// The first is the monitor's own question, the stall's Idle text, asked again here.
    /// </summary>
    private static readonly string[] Questions =
    {
        "DO YOU LOVE THE CITY YOU LIVE IN?",
        "WILL YOU GIVE UP A PART OF YOURSELF TO BE STRONGER?",
        "HAVE YOU BECOME STRONG?",
    };

    private static SurgeryTerminal open;
    private static string keys;
    private SurgeryStall stall;
    private readonly bool[] answers = new bool[3];
    private int answered, yes;
    /// <summary>
    /// The time of the frame that opened it, whose interact press stepped in and is no answer.
    /// </summary>
    private float openedAt;

    /// <summary>
    /// The two keys shown after each question, built on first use like the items' hints.
    /// </summary>
    private static string Keys => keys ??= " <color=#FFFFFF>[" +
        SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "] Yes  [" +
        SemiFunc.InputDisplayReplaceTags("[crouch]", "<u><b>", "</b></u>") + "] No</color>";

    /// <summary>
    /// Replaces any terminal already open and asks the first question at once.
    /// </summary>
    internal static void Open(SurgeryStall stall)
    {
        Close();
        GameObject go = new GameObject("LimbusCompanyItems Surgery Terminal") { hideFlags = HideFlags.HideAndDontSave };
        open = go.AddComponent<SurgeryTerminal>();
        open.stall = stall;
        open.openedAt = Time.time;
        open.Show();
    }

    /// Safe whether or not one is open.
    internal static void Close()
    {
        if (open) Destroy(open.gameObject);
        open = null;
    }

    /// <summary>
    /// Plays the MenuManager sound that pick chooses, at the camera; a missing manager or sound
    /// plays nothing.
    /// </summary>
    internal static void Sound(Func<MenuManager, Sound> pick, float volume)
    {
        if (!MenuManager.instance) return;
        Vector3 at = Camera.main ? Camera.main.transform.position : Vector3.zero;
        pick(MenuManager.instance)?.Play(at, volume, 1f, 1f, 1f);
    }

    private void Update()
    {
        // One closed this frame is not gone until the frame ends; it neither asks nor reads.
        if (open != this) return;
        // A stall destroyed without closing its terminal leaves nothing to answer to.
        if (!stall) { Close(); return; }
        if (answered < 3 && Time.time > openedAt)
        {
            bool y = SemiFunc.InputDown(InputKey.Interact);
            if (y || SemiFunc.InputDown(InputKey.Crouch))
            {
                answers[answered++] = y;
                if (y) yes++;
                stall.Progress(answered, yes);
                // The stall closes the terminal once the outcome arrives, at once in single player.
                if (answered == 3) stall.Answer(answers[0], answers[1], answers[2]);
            }
        }
        Show();
    }

    /// <summary>
    /// Renewed every frame for a fifth of a second, so the line goes soon after Close; after the
    /// third answer nothing is shown while the outcome is awaited.
    /// </summary>
    private void Show()
    {
        if (answered < 3) Tell.Local(Questions[answered] + Keys, 0.2f);
    }
}
