// Stand-in for Unity's player loop: message calls by reflection (private methods too), Awake/OnEnable/Start/
// FixedUpdate/Update/coroutines/LateUpdate/OnDisable/OnDestroy, delayed Destroy, and the world reset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine;

internal static class EngineLoop
{
    internal static readonly List<(Object o, float at)> doomed = new();
    internal static readonly List<Coroutine> coroutines = new();
    static readonly List<MonoBehaviour> mbs = new();
    static readonly Dictionary<(Type, string), MethodInfo> methods = new();
    static readonly Dictionary<Type, int> orders = new();
    internal static int quiet;
    static int seq;

    internal static void Log(string s) => Console.Error.WriteLine("[Unity] " + s);

    internal static void Call(object o, string name)
    {
        var key = (o.GetType(), name);
        if (!methods.TryGetValue(key, out var m))
        {
            for (var t = o.GetType(); m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[key] = m;
        }
        if (m == null) return;
        try { if (m.Invoke(o, null) is IEnumerator e && o is MonoBehaviour b) b.StartCoroutine(e); }
        catch (TargetInvocationException e) { Log(e.InnerException.ToString()); }
    }

    // Awake then OnEnable, component by component, over the part of the tree that is active in the scene.
    internal static void Wake(GameObject g, MonoBehaviour only = null)
    {
        if (quiet > 0 || !g.activeInHierarchy || g.asset) return;
        foreach (var c in g.comps.ToArray())
            if (c is MonoBehaviour m && (only == null || m == only) && m)
            {
                if (!m.Woke) { m.Woke = true; m.Seq = ++seq; mbs.Add(m); Call(m, "Awake"); }
                if (m && m.enabled && !m.On) Enable(m, true);
            }
        if (only == null) foreach (var k in g.transform.kids.ToArray()) Wake(k.gameObject);
    }

    internal static void Enable(MonoBehaviour m, bool on)
    {
        if (!m.Woke || m.On == on) return;
        m.On = on;
        Call(m, on ? "OnEnable" : "OnDisable");
    }

    // OnDisable over the tree; its coroutines stop, as when Unity deactivates an object.
    internal static void Sleep(GameObject g)
    {
        foreach (var c in g.comps.ToArray())
            if (c is MonoBehaviour m) { Enable(m, false); Stop(m); }
        foreach (var k in g.transform.kids.ToArray()) Sleep(k.gameObject);
    }

    static void Stop(MonoBehaviour m) { foreach (var c in coroutines) if (c.owner == m) c.done = true; }

    internal static void Kill(Object o)
    {
        if (!o) return;
        if (o is GameObject g)
        {
            if (g.activeInHierarchy) Sleep(g);
            foreach (var k in g.transform.kids.ToArray()) Kill(k.gameObject);
            foreach (var c in g.comps.ToArray()) if (c is not Transform) Kill(c);
            g.transform.par?.kids.Remove(g.transform);
            g.transform.Dead = true;
        }
        else if (o is Transform) return;
        else if (o is Component c)
        {
            if (c is MonoBehaviour m) { Enable(m, false); Stop(m); if (m.Woke) Call(m, "OnDestroy"); }
            c.gameObject.comps.Remove(c);
        }
        o.Dead = true;
    }

    /// <summary>
    /// Scripts with the same DefaultExecutionOrder run in the order they first woke, a fixed order
    /// that Unity does not promise.
    /// </summary>
    static IEnumerable<MonoBehaviour> Running() => mbs.Where(m => m).OrderBy(m => Order(m.GetType())).ThenBy(m => m.Seq).ToArray();
    static int Order(Type t) => orders.TryGetValue(t, out var o) ? o : orders[t] = t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
    static void Each(string msg) { foreach (var m in Running()) if (m && m.On && m.Started) Call(m, msg); }

    /// One frame: Start for the newly enabled, FixedUpdate steps, Update, coroutines, LateUpdate, then due destroys.
    internal static void Step(float dt)
    {
        Time.deltaTime = dt;
        Time.time += dt;
        Time.unscaledTime += dt;
        Time.frameCount++;
        foreach (var m in Running()) if (m && m.On && !m.Started) { m.Started = true; Call(m, "Start"); }
        float now = Time.time;
        while (Time.fixedTime + Time.fixedDeltaTime <= now + 1e-5f)
        {
            Time.fixedTime += Time.fixedDeltaTime;
            Time.time = Time.fixedTime;
            Time.deltaTime = Time.fixedDeltaTime;
            Each("FixedUpdate");
        }
        Time.time = now;
        Time.deltaTime = dt;
        Each("Update");
        foreach (var c in coroutines.ToArray())
        {
            if (c.done || !c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
            if (c.frame >= Time.frameCount || Time.time < c.until || c.waitOn is { done: false }) continue;
            c.waitOn = null;
            c.Advance();
        }
        coroutines.RemoveAll(c => c.done);
        Each("LateUpdate");
        for (int i = 0; i < doomed.Count; i++)
            if (doomed[i].at <= Time.time + 1e-5f) { var o = doomed[i].o; doomed.RemoveAt(i--); Kill(o); }
        mbs.RemoveAll(m => !m);
        Object.live.RemoveAll(o => o.Dead);
    }

    /// An empty world: every object gone (OnDisable/OnDestroy for the woken ones), time back to 0, caches cleared.
    internal static void Reset()
    {
        foreach (var o in Object.live.ToArray()) if (o is GameObject g && !g.transform.par) Kill(g);
        foreach (var o in Object.live) o.Dead = true;
        Object.live.Clear();
        mbs.Clear(); coroutines.Clear(); doomed.Clear();
        Resources.cache.Clear();
        Physics.ignored.Clear();
        Time.time = Time.unscaledTime = Time.deltaTime = Time.fixedTime = 0f;
        Time.frameCount = 0;
    }
}
