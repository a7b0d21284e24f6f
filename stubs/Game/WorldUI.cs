// Stand-in for R.E.P.O.'s UI singletons (item info line, world-space text bubbles, chat, HUD,
// menus, inventory, post-processing vignette): they keep what is shown; nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// The item info line; shows a message while it is renewed (it lapses 0.2 s after the last call).
public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    public string message;
    public float messageTimer;
    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemInfoText(ItemAttributes _itemAttributes, string message, bool enemy = false)
    {
        this.message = message;
        messageTimer = 0.2f;
    }

    void Update()
    {
        if (messageTimer > 0f) messageTimer -= Time.deltaTime;
    }
}

/// The text a world object shows over itself.
public class SemiWorldText : MonoBehaviour
{
    public float widthMultiplier = 1f;
}

/// Parent of the world-space UI; WorldText puts up a text bubble for a world object.
public class WorldSpaceUIParent : MonoBehaviour
{
    public static WorldSpaceUIParent instance;
    void Awake() => instance = this;

    public WorldSpaceUITTS WorldText(SemiWorldText _semiWorldText, string _text, float _time)
    {
        var go = new GameObject("World Space Text", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        var t = go.AddComponent<WorldSpaceUITTS>();
        t.text = go.AddComponent<TextMeshPro>();
        t.text.text = _text;
        t.displayTimer = _time;
        t.worldPosition = t.followPosition = _semiWorldText.transform.position;
        return t;
    }
}

/// A text bubble in the world; gone when its display time runs out.
public class WorldSpaceUITTS : MonoBehaviour
{
    public TMP_Text text;
    public Vector3 offsetPosition, worldPosition, followPosition;
    public float displayTimer;

    void Update()
    {
        if ((displayTimer -= Time.deltaTime) <= 0f) Destroy(gameObject);
    }
}

/// Possessed chat: lines the local player is made to say, scheduled between Start and End.
public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public enum PossessChatID { None, LovePotion }
    /// Every possessed line said, oldest first.
    public List<string> possessedChatHistory = new();
    public bool possessChatScheduling;
    readonly List<string> scheduled = new();
    void Awake() => instance = this;

    public void PossessChatScheduleStart(int messagePrio)
    {
        possessChatScheduling = true;
        scheduled.Clear();
    }

    public void PossessChat(PossessChatID _possessChatID, string message, float typingSpeed, Color _possessColor, float _messageDelay = 0f)
    {
        if (possessChatScheduling) scheduled.Add(message);
        else Say(message);
    }

    public void PossessChatScheduleEnd()
    {
        possessChatScheduling = false;
        foreach (string m in scheduled) Say(m);
        scheduled.Clear();
    }

    void Say(string message)
    {
        possessedChatHistory.Add(message);
        if (PlayerAvatar.instance) PlayerAvatar.instance.ChatMessageSpeak(message, false);
    }
}

public class ChatUI : MonoBehaviour
{
    public static ChatUI instance;
    public TMP_Text chatText;
    void Awake() => instance = this;
}

/// The HUD's canvas; rect is its RectTransform.
public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;
    public RectTransform rect;

    void Awake()
    {
        instance = this;
        if (!rect) rect = GetComponent<RectTransform>();
    }
}

public class MenuHolder : MonoBehaviour
{
    public static MenuHolder instance;
    void Awake() => instance = this;
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public Sound soundWindowPopUp;
    void Awake() => instance = this;
}

/// The local player's inventory slots.
public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public List<InventorySpot> inventorySpots = new();
    void Awake() => instance = this;
}

public class InventorySpot : MonoBehaviour
{
    public ItemEquippable CurrentItem;
}

/// The camera's post-processing. VignetteOverride holds the vignette at the given look for _time
/// seconds (renewed by each call; a higher priority from another object wins), then it goes back.
public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    public Color vignetteColor = Color.black, vignetteColorDefault = Color.black;
    public float vignetteIntensity = 0.3f, vignetteIntensityDefault = 0.3f;
    public float vignetteSmoothness = 0.5f, vignetteSmoothnessDefault = 0.5f;
    public float vignetteOverrideTimer;
    public GameObject vignetteOverrideObject;
    public int vignetteOverridePriority;
    void Awake() => Instance = this;

    public void VignetteOverride(Color _color, float _intensity, float _smoothness, float _speedIn, float _speedOut, float _time, GameObject _obj, int _priority)
    {
        if (vignetteOverrideTimer > 0f && vignetteOverrideObject && vignetteOverrideObject != _obj && _priority < vignetteOverridePriority) return;
        vignetteColor = _color;
        vignetteIntensity = _intensity;
        vignetteSmoothness = _smoothness;
        vignetteOverrideTimer = _time;
        vignetteOverrideObject = _obj;
        vignetteOverridePriority = _priority;
    }

    void Update()
    {
        if (vignetteOverrideTimer <= 0f || (vignetteOverrideTimer -= Time.deltaTime) > 0f) return;
        vignetteOverrideObject = null;
        vignetteColor = vignetteColorDefault;
        vignetteIntensity = vignetteIntensityDefault;
        vignetteSmoothness = vignetteSmoothnessDefault;
    }
}
