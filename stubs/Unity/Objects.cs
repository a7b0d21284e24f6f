// Stand-in for Unity's object model: Object (destroyed-is-null), GameObject, Component, Transform, Behaviour,
// MonoBehaviour (coroutines), ScriptableObject, Instantiate (Unity's serialisation copy), Resources, Time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute
{
    public DefaultExecutionOrder(int order) => this.order = order;
    public int order { get; }
}

public enum HideFlags { HideAndDontSave = 61 }
public enum FindObjectsSortMode { None }
public enum PrimitiveType { Sphere }
public enum Space { Self = 1 }

#pragma warning disable CS0660, CS0661
public class Object
{
    // Engine state lives in auto-properties: private backing fields, so neither Unity's copy nor a
    // reflective copy of a derived type's fields ever sees it.
    internal static readonly List<Object> live = new();
    internal bool Dead { get; set; }
    string nm = "";
    public Object() => live.Add(this);
    public virtual string name { get => nm; set => nm = value; }
    public HideFlags hideFlags { get; set; }

    public static implicit operator bool(Object o) => o is not null && !o.Dead;
    public static bool operator ==(Object a, Object b) => a ? (bool)b && ReferenceEquals(a, b) : !b;
    public static bool operator !=(Object a, Object b) => !(a == b);

    public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false, null, default);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false, null, default);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Copy(original, parent, worldPositionStays, null, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Copy(original, null, false, position, rotation);

    public static void Destroy(Object obj, float t = 0f) { if (obj) EngineLoop.doomed.Add((obj, Time.time + t)); }
    public static void DestroyImmediate(Object obj) => EngineLoop.Kill(obj);
    /// <summary>
    /// Empty here, whereas Unity marks the object's root so that it survives scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(true);
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find<T>(true);
    public static T FindAnyObjectByType<T>() where T : Object { var a = Find<T>(true); return a.Length > 0 ? a[0] : null; }

    internal static T[] Find<T>(bool sceneOnly)
    {
        var r = new List<T>();
        foreach (var o in live.ToArray())
            if (!o.Dead && o is T t && (!sceneOnly || o is not Component c || c.gameObject.activeInHierarchy && !c.gameObject.asset)) r.Add(t);
        return r.ToArray();
    }

    // Unity's copy: new components (initialisers run), then serialised fields, references into the copy remapped.
    static Object Copy(Object o, Transform parent, bool world, Vector3? pos, Quaternion rot)
    {
        if (o is not GameObject && o is not Component)
        {
            var n = (Object)Activator.CreateInstance(o.GetType(), true);
            CopyFields(o, n, new() { [o] = n });
            n.name = o.name + "(Clone)";
            return n;
        }
        var g = o as GameObject ?? ((Component)o).gameObject;
        var map = new Dictionary<Object, Object>();
        EngineLoop.quiet++;
        GameObject ng;
        try
        {
            ng = Clone(g, map);
            foreach (var kv in map) if (kv.Key is Component) CopyFields(kv.Key, kv.Value, map);
            ng.name = g.name + "(Clone)";
            var t = ng.transform;
            t.SetParent(parent, false);
            if (pos != null) { t.position = pos.Value; t.rotation = rot; }
            else if (world || !parent) { t.position = g.transform.position; t.rotation = g.transform.rotation; }
        }
        finally { EngineLoop.quiet--; }
        EngineLoop.Wake(ng);
        return map[o];
    }

    static GameObject Clone(GameObject g, Dictionary<Object, Object> map)
    {
        var n = new GameObject(g.name, g.transform.GetType()) { layer = g.layer, tag = g.tag, self = g.self };
        map[g] = n;
        map[g.transform] = n.transform;
        foreach (var c in g.comps) if (c is not Transform) map[c] = n.Attach(c.GetType());
        foreach (Transform k in g.transform) Clone(k.gameObject, map).transform.SetParent(n.transform, false);
        return n;
    }

    static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
    {
        for (var t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Ser(f.FieldType))
                    f.SetValue(dst, Dup(f.GetValue(src), f.FieldType, map));
    }

    static bool Ser(Type t) => typeof(Object).IsAssignableFrom(t) || t.IsPrimitive || t.IsEnum || t == typeof(string)
        || (t.IsArray ? t.GetArrayRank() == 1 && !t.GetElementType().IsArray && Ser(t.GetElementType())
        : t.IsGenericType ? t.GetGenericTypeDefinition() == typeof(List<>) && Ser(t.GetGenericArguments()[0])
        : t.Namespace == "UnityEngine" || t.IsSerializable && t.Namespace?.StartsWith("System") != true && !typeof(Delegate).IsAssignableFrom(t));

    static object Dup(object v, Type t, Dictionary<Object, Object> map)
    {
        if (v == null || t.IsPrimitive || t.IsEnum || v is string) return v;
        if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
        if (v is Array a)
        {
            var r = Array.CreateInstance(t.GetElementType(), a.Length);
            for (int i = 0; i < a.Length; i++) r.SetValue(Dup(a.GetValue(i), t.GetElementType(), map), i);
            return r;
        }
        if (v is IList l)
        {
            var r = (IList)Activator.CreateInstance(t);
            foreach (var e in l) r.Add(Dup(e, t.GetGenericArguments()[0], map));
            return r;
        }
        if (t.IsValueType) { CopyFields(v, v, map); return v; }
        var n = Activator.CreateInstance(v.GetType(), true);
        CopyFields(v, n, map);
        return n;
    }
}
#pragma warning restore CS0660, CS0661

public sealed class GameObject : Object
{
    internal readonly List<Component> comps = new();
    internal bool self = true;
    readonly bool loadedAsset = Resources.loading > 0;
    public int layer;
    /// <summary>
    /// Any string is accepted, whereas Unity throws when a tag that is not defined in the project
    /// is assigned.
    /// </summary>
    public string tag = "Untagged";

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        Type tt = Array.Find(components, typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
        Attach(tt);
        foreach (var c in components) if (c != tt) AddComponent(c);
    }

    // A prefab loaded through Resources lives outside the scene: never woken, never found by FindObjectsOfType.
    internal bool asset => transform.root.gameObject.loadedAsset;
    public Transform transform => (Transform)comps[0];
    public bool activeSelf => self;
    public bool activeInHierarchy => self && (transform.parent is not { } p || p.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (value == self) return;
        bool was = activeInHierarchy;
        self = value;
        if (was && !value) EngineLoop.Sleep(this);
        else if (value) EngineLoop.Wake(this);
    }

    internal Component Attach(Type t)
    {
        var c = (Component)Activator.CreateInstance(t, true);
        c.Go = this;
        comps.Add(c);
        if (c is ParticleSystem && !GetComponent<ParticleSystemRenderer>()) Attach(typeof(ParticleSystemRenderer));
        return c;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        var c = Attach(componentType);
        if (c is MonoBehaviour m) EngineLoop.Wake(this, m);
        return c;
    }

    public T GetComponent<T>() { foreach (var c in comps) if (c is T t) return t; return default; }
    public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in comps) if (c is T t) l.Add(t); return l.ToArray(); }
    public T GetComponentInChildren<T>(bool includeInactive = false) { var a = GetComponentsInChildren<T>(includeInactive); return a.Length > 0 ? a[0] : default; }
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<T>(); Gather(l, includeInactive); return l.ToArray(); }
    void Gather<T>(List<T> l, bool all)
    {
        if (!all && !activeInHierarchy) return;
        foreach (var c in comps) if (c is T t) l.Add(t);
        foreach (var k in transform.kids) k.gameObject.Gather(l, all);
    }
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = transform; t; t = t.parent)
            if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
        return default;
    }

    /// <summary>
    /// type is ignored and a sphere is always built, whereas Unity builds the requested primitive
    /// with its matching mesh and collider.
    /// </summary>
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var g = new GameObject("Sphere");
        g.AddComponent<MeshFilter>().sharedMesh = Mesh.Sphere;
        g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
        g.AddComponent<SphereCollider>();
        return g;
    }
}

public class Component : Object
{
    internal GameObject Go { get; set; }
    public GameObject gameObject => Go;
    public Transform transform => Go.transform;
    public override string name { get => Go.name; set => Go.name = value; }
    public T GetComponent<T>() => Go.GetComponent<T>();
    public T[] GetComponents<T>() => Go.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => Go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => Go.GetComponentInParent<T>(includeInactive);
}

public class Transform : Component, IEnumerable
{
    [SerializeField] internal Vector3 lp, ls = Vector3.one;
    [SerializeField] internal Quaternion lr = Quaternion.identity;
    internal Transform par;
    internal readonly List<Transform> kids = new();

    public Vector3 localPosition { get => lp; set => lp = value; }
    public Quaternion localRotation { get => lr; set => lr = value; }
    public Vector3 localScale { get => ls; set => ls = value; }
    public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }
    public Vector3 position { get => par ? par.TransformPoint(lp) : lp; set => lp = par ? par.InverseTransformPoint(value) : value; }
    public Quaternion rotation { get => par ? par.rotation * lr : lr; set => lr = par ? Quaternion.Inverse(par.rotation) * value : value; }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => par ? Vector3.Scale(par.lossyScale, ls) : ls;
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;
    public Transform parent { get => par; set => SetParent(value, true); }
    public Transform root => par ? par.root : this;
    public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();

    public Vector3 TransformPoint(Vector3 p) { p = lr * Vector3.Scale(ls, p) + lp; return par ? par.TransformPoint(p) : p; }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        p = Quaternion.Inverse(lr) * ((par ? par.InverseTransformPoint(p) : p) - lp);
        return new(p.x / ls.x, p.y / ls.y, p.z / ls.z);
    }
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
    public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => lr *= Quaternion.Euler(xAngle, yAngle, zAngle);

    public bool IsChildOf(Transform parent) { for (var t = this; t; t = t.par) if (t == parent) return true; return false; }
    public void SetAsFirstSibling() { if (par) { par.kids.Remove(this); par.kids.Insert(0, this); } }

    public Transform Find(string n)
    {
        var t = this;
        foreach (var part in n.Split('/'))
        {
            t = t.kids.Find(k => k.name == part);
            if (!t) return null;
        }
        return t;
    }

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        Vector3 wp = position, s = lossyScale;
        Quaternion wr = rotation;
        bool was = Go.activeInHierarchy;
        par?.kids.Remove(this);
        par = p;
        p?.kids.Add(this);
        if (worldPositionStays)
        {
            position = wp; rotation = wr;
            if (p) { var q = p.lossyScale; ls = new(s.x / q.x, s.y / q.y, s.z / q.z); } else ls = s;
        }
        if (was && !Go.activeInHierarchy) EngineLoop.Sleep(Go);
        else if (!was && Go.activeInHierarchy) EngineLoop.Wake(Go);
    }
}

public class Behaviour : Component
{
    [SerializeField] bool m_Enabled = true;
    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled == value) return;
            m_Enabled = value;
            if (this is MonoBehaviour m && Go.activeInHierarchy) EngineLoop.Enable(m, value);
        }
    }
    public bool isActiveAndEnabled => m_Enabled && Go.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool Woke { get; set; }
    internal bool On { get; set; }
    internal bool Started { get; set; }
    internal int Seq { get; set; }

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (!gameObject.activeInHierarchy || gameObject.asset)
        {
            EngineLoop.Log($"Coroutine couldn't be started because the game object '{name}' is inactive!");
            return null;
        }
        var c = new Coroutine { owner = this };
        c.stack.Push(routine);
        EngineLoop.coroutines.Add(c);
        c.Advance();
        return c;
    }
    public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject
    {
        var o = (T)Activator.CreateInstance(typeof(T), true);
        EngineLoop.Call(o, "Awake");
        EngineLoop.Call(o, "OnEnable");
        return o;
    }
}

public class YieldInstruction { }
public sealed class WaitForSeconds : YieldInstruction
{
    internal float seconds;
    public WaitForSeconds(float seconds) => this.seconds = seconds;
}

public sealed class Coroutine : YieldInstruction
{
    internal MonoBehaviour owner;
    internal readonly Stack<IEnumerator> stack = new();
    internal bool done;
    internal float until;
    internal int frame;
    internal Coroutine waitOn;

    // Runs until the next yield; a yielded IEnumerator runs nested, its caller resuming when it ends.
    internal void Advance()
    {
        while (!done)
        {
            if (stack.Count == 0) { done = true; return; }
            var top = stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { EngineLoop.Log(e.ToString()); done = true; return; }
            if (!more) { stack.Pop(); continue; }
            frame = Time.frameCount;
            switch (top.Current)
            {
                case IEnumerator e: stack.Push(e); continue;
                case WaitForSeconds w: until = Time.time + w.seconds; return;
                case Coroutine c: waitOn = c; return;
                default: return;
            }
        }
    }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
    internal static float fixedTime;
    internal static int frameCount;
}

public static class Resources
{
    internal static int loading;
    internal static readonly Dictionary<string, Object> cache = new();

    public static T Load<T>(string path) where T : Object
    {
        if (!cache.TryGetValue(path, out var o) || !o)
        {
            loading++;
            try { o = GamePrefabs.Build(path); }
            finally { loading--; }
            if (o) cache[path] = o;
        }
        return o as T;
    }

    public static T[] LoadAll<T>(string path) where T : Object
    {
        var l = new List<T>();
        foreach (var p in GamePrefabs.Paths)
            if (p.StartsWith(path + "/") && Load<T>(p) is { } t && t) l.Add(t);
        return l.ToArray();
    }

    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find<T>(false);
}
