// Stand-in for R.E.P.O.'s directors and managers (game, level, run, round, extraction, stats, PUN
// upgrades, audio, camera): the state src/ reads and the game's own calls that src/ patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public enum gameState { Load, Main }
    public gameState currentState;
    public CameraShake CameraImpact;

    void Awake()
    {
        instance = this;
        if (!CameraImpact) CameraImpact = gameObject.AddComponent<CameraShake>();
    }
}

/// Shakes the camera; strength falls off from distanceMin to distanceMax away from the camera.
public class CameraShake : MonoBehaviour
{
    public float strength, timer;

    public void ShakeDistance(float _strength, float _distanceMin, float _distanceMax, Vector3 _position, float _time)
    {
        Transform cam = Camera.main ? Camera.main.transform : transform;
        float s = _strength * Mathf.InverseLerp(_distanceMax, _distanceMin, Vector3.Distance(cam.position, _position));
        if (s <= 0f) return;
        strength = Mathf.Max(strength, s);
        timer = Mathf.Max(timer, _time);
    }

    void Update()
    {
        if (timer > 0f && (timer -= Time.deltaTime) <= 0f) timer = strength = 0f;
    }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    public Vector3 aimTargetSoftPosition;
    public float aimTargetSoftStrength, aimStopTimer;
    public GameObject aimTargetSoftObject;
    public int aimTargetSoftPriority;

    void Awake() => Instance = this;

    public void AimTargetSoftSet(Vector3 position, float inTime, float outTime, float strength, GameObject obj, int priority)
    {
        if (aimTargetSoftObject && aimTargetSoftObject != obj && priority < aimTargetSoftPriority) return;
        aimTargetSoftPosition = position;
        aimTargetSoftStrength = strength;
        aimTargetSoftObject = obj;
        aimTargetSoftPriority = priority;
    }

    public void AimTargetSoftReset(GameObject obj)
    {
        if (aimTargetSoftObject != obj) return;
        aimTargetSoftObject = null;
        aimTargetSoftStrength = 0f;
        aimTargetSoftPriority = 0;
    }

    public void OverrideAimStop() => aimStopTimer = 0.2f;

    void Update()
    {
        if (aimStopTimer > 0f) aimStopTimer -= Time.deltaTime;
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    void Awake() => Instance = this;
}

/// A level of the run (a gameplay level, the shop, the arena...).
public class Level : ScriptableObject { }

/// The run: which level is on. SemiFunc.RunIsLevel = levelCurrent is one of levels; RunIsShop /
/// RunIsArena = levelCurrent is levelShop / levelArena.
public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent, levelShop, levelArena;
    public List<Level> levels = new();
    void Awake() => instance = this;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> dollarHaulList = new();
    public int currentHaul;
    void Awake() => instance = this;

    /// The haul's worth: every hauled valuable's current value, each cut to whole dollars.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HaulCheck()
    {
        dollarHaulList.RemoveAll(g => !g);
        currentHaul = 0;
        foreach (GameObject g in dollarHaulList)
        {
            ValuableObject v = g.GetComponent<ValuableObject>();
            if (v) currentHaul += (int)v.dollarValueCurrent;
        }
    }
}

/// Takes the round's haul off the level: the first object, or all of them.
public class ExtractionPoint : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyTheFirstPhysObjectsInHaulList()
    {
        List<GameObject> l = Haul();
        if (l == null || l.Count == 0) return;
        Destroy(l[0]);
        l.RemoveAt(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInHaulList()
    {
        List<GameObject> l = Haul();
        if (l == null) return;
        foreach (GameObject g in l) Destroy(g);
        l.Clear();
    }

    static List<GameObject> Haul()
    {
        if (!RoundDirector.instance) return null;
        RoundDirector.instance.dollarHaulList.RemoveAll(g => !g);
        return RoundDirector.instance.dollarHaulList;
    }
}

/// The run's stats, per player Steam id, kept across levels. A health upgrade is worth 20.
public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new();
    public Dictionary<string, int> playerHealth = new(), playerUpgradeHealth = new(), playerUpgradeStrength = new();

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        dictionaryOfDictionaries["playerHealth"] = playerHealth;
        dictionaryOfDictionaries["playerUpgradeHealth"] = playerUpgradeHealth;
        dictionaryOfDictionaries["playerUpgradeStrength"] = playerUpgradeStrength;
    }

    /// The bonus the health upgrades add to the base 100.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetPlayerMaxHealth(string _steamID) =>
        _steamID != null && playerUpgradeHealth.TryGetValue(_steamID, out int n) ? n * 20 : 0;

    public void SetPlayerHealth(string _steamID, int _health, bool _setInShop)
    {
        if (_steamID != null) playerHealth[_steamID] = _health;
    }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    void Awake() => instance = this;

    /// One strength upgrade more in the stats; the player's grab strength rises 0.2 a level.
    public int UpgradePlayerGrabStrength(string _steamID, int value = 1)
    {
        int n = value;
        if (StatsManager.instance)
        {
            var d = StatsManager.instance.playerUpgradeStrength;
            d[_steamID] = n = (d.TryGetValue(_steamID, out int had) ? had : 0) + value;
        }
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            if (p && p.physGrabber && SemiFunc.PlayerGetSteamID(p) == _steamID)
                p.physGrabber.grabStrength += 0.2f * value;
        return n;
    }
}

public class GameManager : MonoBehaviour
{
    public static bool Multiplayer() => PhotonNetwork.InRoom;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;
    void Awake() => instance = this;
}
