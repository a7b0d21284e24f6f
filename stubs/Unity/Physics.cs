// Stand-in for Unity's physics (colliders, Rigidbody, Physics queries, LayerMask) and UnityEngine.AI's NavMesh.
// Queries test box colliders' oriented boxes; impulses change velocity; nothing is simulated.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { Ignore = 1, Collide = 2 }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic = 2 }

    public class PhysicMaterial : Object { }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicMaterial sharedMaterial;
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, Physics.Corner(i))));
                return b;
            }
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds { get { var s = transform.lossyScale; return new(transform.TransformPoint(center), Vector3.one * (2f * radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))))); } }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        [SerializeField] Vector3 m_Velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 linearVelocity { get => m_Velocity; set => m_Velocity = value; }
        public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        Vector3 Change(Vector3 f, ForceMode mode) => mode switch
        {
            ForceMode.Force => f * (Time.fixedDeltaTime / mass),
            ForceMode.Impulse => f / mass,
            _ => f,
        };
        /// <summary>
        /// Velocity changes at once here, whereas Unity applies the change at the next physics
        /// step. In ForceMode.Force, for example, a force of 10 on mass 2 with fixedDeltaTime 0.02
        /// adds 0.1 to velocity immediately.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic) m_Velocity += Change(force, mode); }
        // Spin from the lever arm about the object's origin, with the body taken as a unit inertia per unit mass.
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            var dv = Change(force, mode);
            m_Velocity += dv;
            angularVelocity += Vector3.Cross(position - transform.position, dv);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) if (NameToLayer(n) >= 0) m |= 1 << NameToLayer(n); return m; }
    }

    public static class Physics
    {
        internal static readonly HashSet<(Collider, Collider)> ignored = new();
        internal static Vector3 Corner(int i) => new((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains((collider1, collider2));
        /// <summary>
        /// Empty here. Queries read Transform state directly, so there is nothing to flush, whereas
        /// Unity pushes pending Transform changes into its physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q)
        {
            foreach (var c in Object.Find<Collider>(true))
                if (c.enabled && (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)) yield return c;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            var inv = Quaternion.Inverse(orientation);
            var q = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++) q.Encapsulate(center + orientation * Vector3.Scale(halfExtents, Corner(i)));
            foreach (var c in Live(mask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                // Each collider is tested through its world-axis bounds box, so a sphere or a
                // rotated box counts as its enclosing axis-aligned box. Unity tests the collider's
                // exact shape.
                var b = c.bounds;
                // Separated on the world axes, or on the query box's own axes?
                if (!Overlap(q, b)) continue;
                var l = new Bounds(inv * (b.center - center), Vector3.zero);
                for (int i = 0; i < 8; i++) l.Encapsulate(inv * (b.center + Vector3.Scale(b.extents, Corner(i)) - center));
                if (Overlap(l, new Bounds(Vector3.zero, halfExtents * 2f))) results[n++] = c;
            }
            return n;
        }

        static bool Overlap(Bounds a, Bounds b) => a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y && a.min.z <= b.max.z && a.max.z >= b.min.z;

        // The nearest box collider the ray enters (rays starting inside a box do not hit it, as in Unity).
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            direction = direction.normalized;
            float best = maxDistance;
            foreach (var c in Live(layerMask, queryTriggerInteraction))
            {
                if (c is not BoxCollider bc) continue;
                var t = bc.transform;
                Vector3 o = t.InverseTransformPoint(origin), d = t.InverseTransformPoint(origin + direction) - o, lo = bc.center - bc.size * 0.5f, hi = bc.center + bc.size * 0.5f;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, a = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, b = i == 0 ? hi.x : i == 1 ? hi.y : hi.z;
                    if (Math.Abs(di) < 1e-9f) { if (oi < a || oi > b) { enter = float.PositiveInfinity; break; } continue; }
                    float t0 = (a - oi) / di, t1 = (b - oi) / di;
                    if (t0 > t1) (t0, t1) = (t1, t0);
                    if (t0 > enter) { enter = t0; axis = i; }
                    exit = Math.Min(exit, t1);
                }
                if (axis < 0 || enter < 0f || enter > exit || enter > best) continue;
                best = enter;
                var n = Vector3.zero;
                float s = -Math.Sign(axis == 0 ? d.x : axis == 1 ? d.y : d.z), sc = axis == 0 ? t.lossyScale.x : axis == 1 ? t.lossyScale.y : t.lossyScale.z;
                if (axis == 0) n.x = s / sc; else if (axis == 1) n.y = s / sc; else n.z = s / sc;
                hitInfo = new RaycastHit { point = origin + direction * enter, normal = t.TransformDirection(n).normalized, distance = enter, collider = c };
            }
            return hitInfo.collider;
        }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public struct NavMeshHit { public Vector3 position; }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    // The whole world is walkable: a point samples to itself and a path is the straight line.
    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) { hit = new NavMeshHit { position = sourcePosition }; return true; }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
