// Stand-in for R.E.P.O.'s player side: avatar, controller, health, tumble, grabber, vision target,
// local camera, eyes and cosmetic parents. State in public fields; the controller turns the input
// into moving, sprinting, crouching, jumping and tumbling.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public string playerName, steamID;
    public bool isLocal, deadSet, isDisabled, isTumbling, isCrouching, isCrawling, isMoving, isSprinting, clientPhysRiding;
    public GameObject clientPhysRidingObject;
    public Rigidbody rb;
    public PlayerTumble tumble;
    public PhysGrabber physGrabber;
    public PlayerHealth playerHealth;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerCosmetics playerCosmetics;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerLocalCamera localCamera;

    /// A jump (the game's animation and sound are not rebuilt).
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void JumpRPC() { }

    /// A chat line said aloud over the player's head.
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSpeak(string _message, bool crouching) { }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public PlayerCollisionGrounded CollisionGrounded;
    public float InputDisableTimer, EnergyCurrent = 40f, MoveSpeed = 2f, SprintSpeed = 5f, SprintSpeedUpgrades, playerOriginalSprintSpeed = 5f;
    public bool sprinting;
    [SerializeField] private bool toggleSprint, toggleCrouch;
    public float moveMult = 1f, moveMultTimer, overrideSpeedMultiplier = 1f, overrideSpeedTimer, overrideTurnTimer;

    public void MoveMult(float _multiplier, float _time) { moveMult = _multiplier; moveMultTimer = _time; }
    public void OverrideSpeed(float _speedMulti, float _time, float _rampSpeed) { overrideSpeedMultiplier = _speedMulti; overrideSpeedTimer = _time; }
    public void OverrideDisableTurn(float _time, bool _aim) => overrideTurnTimer = _time;

    void Update()
    {
        float dt = Time.deltaTime;
        InputDisableTimer -= dt; moveMultTimer -= dt; overrideSpeedTimer -= dt; overrideTurnTimer -= dt;
        PlayerAvatar a = playerAvatarScript;
        if (!a) return;
        bool free = !a.deadSet && !a.isDisabled && InputDisableTimer <= 0f;
        Vector3 move = free ? new Vector3(SemiFunc.InputMovementX(), 0f, SemiFunc.InputMovementY()) : Vector3.zero;
        if (move.sqrMagnitude > 1f) move = move.normalized;
        a.isMoving = move.sqrMagnitude > 0.0001f;
        sprinting = a.isSprinting = a.isMoving && EnergyCurrent > 0f && (SemiFunc.InputHold(InputKey.Sprint) || toggleSprint);
        if (sprinting) EnergyCurrent = Mathf.Max(0f, EnergyCurrent - 5f * dt);
        a.isCrouching = free && (SemiFunc.InputHold(InputKey.Crouch) || toggleCrouch);
        if (free && SemiFunc.InputDown(InputKey.Jump))
        {
            if (SemiFunc.IsMultiplayer() && a.photonView) a.photonView.RPC("JumpRPC", RpcTarget.All);
            else a.JumpRPC();
        }
        if (free && SemiFunc.InputDown(InputKey.Tumble) && a.tumble) { a.isTumbling = true; a.tumble.isPlayerInputTriggered = true; }
        float speed = (sprinting ? SprintSpeed : MoveSpeed) * (moveMultTimer > 0f ? moveMult : 1f) * (overrideSpeedTimer > 0f ? overrideSpeedMultiplier : 1f);
        Vector3 v = transform.TransformDirection(move) * speed;
        transform.position += v * dt;
        if (rb) rb.linearVelocity = v;
    }
}

/// What the player stands on; riding a physics object (a cart) gives its view id.
public class PlayerCollisionGrounded : MonoBehaviour
{
    public bool physRiding;
    public int physRidingID;
}

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public int health = 100, maxHealth = 100;

    /// Max health is 100 plus what the stats give (the health upgrades).
    void Start()
    {
        if (StatsManager.instance && playerAvatar)
            health = maxHealth = 100 + StatsManager.instance.GetPlayerMaxHealth(SemiFunc.PlayerGetSteamID(playerAvatar));
    }

    /// Takes damage off health; at zero the player is dead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false)
    {
        if (damage <= 0 || health <= 0 || (playerAvatar && playerAvatar.deadSet)) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0 && playerAvatar) playerAvatar.deadSet = true;
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool isPlayerInputTriggered, cocoonHeld;

    /// The tumbling body hits something hard enough to hurt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakImpact(int damage)
    {
        if (playerAvatar && playerAvatar.playerHealth) playerAvatar.playerHealth.Hurt(damage, true);
    }

    public bool CocoonHeld() => cocoonHeld;
}

/// The player's grab beam: what it holds and how strongly.
public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public float grabStrength = 1f;
    public bool grabbed, isRotating;
    public PhysGrabObject grabbedPhysGrabObject;
    public Quaternion physRotation = Quaternion.identity;
    public Vector3 cameraRelativeGrabbedForward = Vector3.forward, cameraRelativeGrabbedUp = Vector3.up;

    public void ReleaseObject(int _photonViewID, float _disableTimer = 0.1f)
    {
        PhysGrabObject o = grabbedPhysGrabObject;
        grabbed = false;
        grabbedPhysGrabObject = null;
        if (o) o.GrabEnded(this);
    }

    /// Takes hold of the object, letting go of what it held; nothing if that object can't be grabbed now.
    internal void Grab(PhysGrabObject o)
    {
        if (!o || o.GrabDisabled) return;
        if (grabbed) ReleaseObject(-1);
        grabbed = true;
        grabbedPhysGrabObject = o;
        o.GrabStarted(this);
    }

    void Update()
    {
        if (grabbed && !grabbedPhysGrabObject) ReleaseObject(-1);
    }
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerEyes playerEyes;
}

public class PlayerEyes : MonoBehaviour
{
    public Transform eyeLeft, eyeRight, pupilLeft, pupilRight;
}

public class PlayerCosmetics : MonoBehaviour
{
    [Serializable]
    public class CosmeticParent
    {
        public SemiFunc.CosmeticType cosmeticType;
        public Transform parent;
        public List<Transform> baseMeshes = new();
    }
    public List<CosmeticParent> cosmeticParents = new();
}
