// Stand-in for Photon PUN's Photon.Pun: one machine, offline until the driver joins a room; RPCs run
// here when their target includes this machine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public static class PhotonNetwork
{
    public static Player LocalPlayer { get; } = new Player(-1, "Player");
    public static Room CurrentRoom { get; private set; }
    public static bool InRoom => CurrentRoom != null;
    public static Player MasterClient => CurrentRoom?.master;
    public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;

    /// A one-machine room: this machine is its master, or a client of a master elsewhere.
    internal static void Join(bool asMaster)
    {
        LocalPlayer.ActorNumber = asMaster ? 1 : 2;
        CurrentRoom = new Room { master = asMaster ? LocalPlayer : new Player(1, "Host") };
    }

    internal static void Leave() { CurrentRoom = null; LocalPlayer.ActorNumber = -1; }
}

public class PhotonView : MonoBehaviour
{
    static readonly Dictionary<int, PhotonView> views = new();
    static int lastID;
    int id;
    internal Player owner;

    public int ViewID { get { if (id == 0) views[id = ++lastID] = this; return id; } }

    /// In a room a view without an owner of its own is a room object, owned by the master.
    public Player Owner { get => PhotonNetwork.InRoom ? owner ?? PhotonNetwork.MasterClient : null; internal set => owner = value; }

    public bool IsMine => !PhotonNetwork.InRoom || Owner == PhotonNetwork.LocalPlayer;

    public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var v) && v ? v : null;

    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
        if (target == RpcTarget.Others || target == RpcTarget.MasterClient && PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
        parameters ??= new object[0];
        foreach (var c in GetComponentsInChildren<MonoBehaviour>(true).Where(c => c.gameObject == gameObject))
            foreach (var m in c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name != methodName || !m.IsDefined(typeof(PunRPC), true)) continue;
                var ps = m.GetParameters();
                var args = ps.Length == parameters.Length + 1 && ps[^1].ParameterType == typeof(PhotonMessageInfo)
                    ? parameters.Append(new PhotonMessageInfo(PhotonNetwork.LocalPlayer)).ToArray() : parameters;
                try { m.Invoke(c, args); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
    }
}

[AttributeUsage(AttributeTargets.Method)]
public class PunRPC : Attribute { }

public enum RpcTarget { All, Others, MasterClient }

public struct PhotonMessageInfo
{
    public readonly Player Sender;
    internal PhotonMessageInfo(Player sender) { Sender = sender; }
}
