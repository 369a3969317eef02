// Stand-in for the engine's physics: colliders as boxes (their world bounds), overlap and ray queries over
// them, layers, and rigidbodies that carry their velocity (no gravity, no contacts).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Answers physics queries by treating every collider as the axis-aligned world box around it,
    /// read from its transform at each query, and moves rigidbodies by velocity alone. Trigger
    /// handling offers only UseGlobal and Ignore, with no Collide member as in Unity.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public partial class Collider : Component
    {
        [NonSerialized] internal bool m_enabled = true;
        public bool isTrigger;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        protected virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one);

        /// <summary>The world-space box around the collider.</summary>
        public Bounds bounds
        {
            get
            {
                return Box(transform, LocalBox);
            }
        }
        /// <summary>The world box around a local box carried by the transform.</summary>
        internal static Bounds Box(Transform t, Bounds local)
        {
            Vector3 pos = t.position, scale = t.lossyScale;
            Quaternion rot = t.rotation;
            Vector3 c = pos + rot * Vector3.Scale(scale, local.center);
            Vector3 ex = rot * new Vector3(scale.x * local.extents.x, 0, 0), ey = rot * new Vector3(0, scale.y * local.extents.y, 0), ez = rot * new Vector3(0, 0, scale.z * local.extents.z);
            var e = new Vector3(Math.Abs(ex.x) + Math.Abs(ey.x) + Math.Abs(ez.x), Math.Abs(ex.y) + Math.Abs(ey.y) + Math.Abs(ez.y), Math.Abs(ex.z) + Math.Abs(ey.z) + Math.Abs(ez.z));
            return new Bounds(c, e * 2f);
        }
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
        protected override Bounds LocalBox => new Bounds(center, size);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        protected override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        protected override Bounds LocalBox
        {
            get { Vector3 s = Vector3.one * radius * 2f; s[direction] = Math.Max(height, radius * 2f); return new Bounds(center, s); }
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        protected override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
    }

    public partial struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static partial class Physics
    {
        public const int AllLayers = ~0;
        public const int DefaultRaycastLayers = ~4;
        public static bool queriesHitTriggers = true;
        /// <summary>
        /// Empty here, unlike Unity, where it pushes pending transform changes into the physics
        /// scene. Colliders in this stub read their transform on every query, so nothing waits to
        /// be synced.
        /// </summary>
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            foreach (GameObject g in GameObject.All.ToArray())
            {
                if (g.m_destroyed || !g.activeInHierarchy || (mask & (1 << g.layer)) == 0) continue;
                foreach (Component c in g.m_components)
                {
                    if (!(c is Collider col) || col.m_destroyed || !col.m_enabled) continue;
                    if (col.isTrigger && (q == QueryTriggerInteraction.Ignore || q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers)) continue;
                    yield return col;
                }
            }
        }

        /// <summary>
        /// Tests the sphere against each collider's world box rather than its true shape as Unity
        /// does, so a sphere near a rotated or round collider can report an overlap that Unity
        /// would not.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 p, float r, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Candidates(mask, q).Where(c => c.bounds.SqrDistance(p) <= r * r).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, Vector3.zero);
            // Grows an axis-aligned box around the eight rotated corners, so a rotated query box
            // covers more space than in Unity, which tests the oriented box itself.
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            return Candidates(mask, q).Where(c => c.bounds.Intersects(box)).ToArray();
        }

        /// <summary>Where a ray enters the collider's box; a ray starting inside hits at its origin.</summary>
        internal static bool Hit(Collider c, Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            d = d.normalized;
            Bounds b = c.bounds;
            Vector3 mn = b.min, mx = b.max;
            float tmin = 0f, tmax = max;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < mn[i] || o[i] > mx[i]) return false; continue; }
                float t1 = (mn[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            Vector3 n = -d;
            if (axis >= 0) { n = Vector3.zero; n[axis] = d[axis] > 0 ? -1f : 1f; }
            hit = new RaycastHit { point = o + d * tmin, distance = tmin, collider = c, normal = n };
            return true;
        }

        static bool Within(Bounds b, Vector3 p) => p.x > b.min.x && p.x < b.max.x && p.y > b.min.y && p.y < b.max.y && p.z > b.min.z && p.z < b.max.z;

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            // As the engine's: a collider the ray starts inside is not reported.
            foreach (Collider c in Candidates(mask, q)) if (Hit(c, origin, direction, maxDistance, out RaycastHit h) && !(h.distance == 0f && Within(c.bounds, origin))) hits.Add(h);
            // Hits are sorted nearest first here, while Unity's RaycastAll sets no order.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, mask, q);
            hit = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }
    }

    public partial struct LayerMask
    {
        // The game's layer names; the empty slots are unused.
        static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
            "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
            "character_net", "character_noenv", "vehicle", "", "smoke", "ui_nohit"
        };
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }

    public partial class Rigidbody : Component
    {
        static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        public bool isKinematic, useGravity = true;
        public float mass = 1f;
        [NonSerialized] public Vector3 linearVelocity, angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Rigidbody() { s_bodies.Add(this); }
        /// <summary>
        /// Sets the position at once, unlike Unity, which applies MovePosition during the next
        /// physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;

        /// <summary>A physics step: each awake, non-kinematic body moves by its velocity.</summary>
        internal static void Simulate(float dt)
        {
            s_bodies.RemoveAll(b => b.m_destroyed);
            foreach (Rigidbody b in s_bodies.ToArray())
            {
                if (b.isKinematic || b.m_gameObject == null || !b.m_gameObject.activeInHierarchy) continue;
                if (b.linearVelocity != Vector3.zero) b.transform.position += b.linearVelocity * dt;
                if (b.angularVelocity != Vector3.zero) b.transform.rotation = Quaternion.Euler(b.angularVelocity * (dt * Mathf.Rad2Deg)) * b.transform.rotation;
            }
        }
    }

    public static partial class GeometryUtility
    {
        /// <summary>Left, right, bottom, top, near and far planes of the camera's view, normals pointing inward.</summary>
        public static Plane[] CalculateFrustumPlanes(Camera cam)
        {
            Transform t = cam.transform;
            Vector3 p = t.position, f = t.forward, r = t.right, u = t.up;
            float v = cam.fieldOfView * 0.5f * Mathf.Deg2Rad, h = (float)Math.Atan(Math.Tan(v) * cam.aspect);
            Vector3 left = Quaternion.AngleAxis(-h * Mathf.Rad2Deg, u) * f, right = Quaternion.AngleAxis(h * Mathf.Rad2Deg, u) * f;
            Vector3 down = Quaternion.AngleAxis(v * Mathf.Rad2Deg, r) * f, up = Quaternion.AngleAxis(-v * Mathf.Rad2Deg, r) * f;
            return new[]
            {
                new Plane(Vector3.Cross(u, left), p), new Plane(Vector3.Cross(right, u), p),
                new Plane(Vector3.Cross(down, r), p), new Plane(Vector3.Cross(r, up), p),
                new Plane(f, p + f * cam.nearClipPlane), new Plane(-f, p + f * cam.farClipPlane)
            };
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds b)
        {
            foreach (Plane pl in planes)
            {
                Vector3 e = b.extents, n = pl.normal;
                float reach = e.x * Math.Abs(n.x) + e.y * Math.Abs(n.y) + e.z * Math.Abs(n.z);
                if (pl.GetDistanceToPoint(b.center) + reach < 0f) return false;
            }
            return true;
        }
    }
}
