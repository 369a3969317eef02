// Stand-in for the engine's object model: objects, game objects, components, transforms and behaviours,
// with cloning, destruction and the messages (Awake, OnEnable, Start, ..., OnDestroy) the frame loop sends.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public partial class Object
    {
        static int s_nextId;
        [NonSerialized] readonly int m_id = ++s_nextId;
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] string m_name = "";

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        /// <summary>
        /// Equals compares references only, so a destroyed object does not equal null here, whereas
        /// Unity's Equals follows the same destroyed-is-null rule as ==.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => m_id;

        static bool Dead(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) { bool an = Dead(a), bn = Dead(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t) { if (!Dead(o)) Frames.ScheduleDestroy(o, t); }
        public static void DestroyImmediate(Object o) { if (!Dead(o)) o.DestroyNow(); }
        /// <summary>
        /// This marks the root of whatever tree the object is in, so calling it on a child keeps
        /// its whole root, whereas Unity only accepts root objects and warns for others.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { GameObject g = o as GameObject ?? (o as Component)?.gameObject; if (g != null) g.transform.root.gameObject.m_keep = true; }
        internal virtual void DestroyNow() { m_destroyed = true; }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, position, rotation);

        static Object Clone(Object original, Transform parent, Vector3? pos, Quaternion? rot)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Material m) return new Material(m);
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            // Only materials, game objects and components can be cloned here; Unity also
            // instantiates other objects such as ScriptableObjects.
            if (src == null) throw new ArgumentException("Cannot clone " + original.GetType().Name);
            var map = new Dictionary<Object, Object>();
            GameObject copy = GameObject.CopyTree(src, map);
            copy.name = src.name + "(Clone)";
            Transform t = copy.transform;
            if (parent != null) t.SetParent(parent, pos.HasValue);
            if (pos.HasValue) t.SetPositionAndRotation(pos.Value, rot ?? Quaternion.identity);
            else if (parent != null) { t.localPosition = src.transform.localPosition; t.localRotation = src.transform.localRotation; }
            foreach (var pair in map) if (pair.Key is Component sc && !(sc is Transform)) GameObject.CopyFields(sc, pair.Value, map);
            GameObject.Register(copy);
            copy.Wake();
            return original is Component ? map[original] : copy;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
        {
            var list = new List<T>();
            foreach (GameObject g in GameObject.All.ToArray())
            {
                // Objects held as prefabs are skipped even with FindObjectsInactive.Include, while
                // Unity returns inactive scene objects under an inactive container when Include is
                // given.
                if (g.m_destroyed || (inactive == FindObjectsInactive.Exclude && !g.activeInHierarchy) || g.m_prefab) continue;
                if (g is T tg) list.Add(tg);
                foreach (Component c in g.m_components) if (c is T tc && !c.m_destroyed) list.Add(tc);
            }
            if (mode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return list.ToArray();
        }
    }

    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal Transform m_transform;
        [NonSerialized] internal bool m_active = true, m_awake, m_keep, m_registered;
        // True while held under an inactive container (a prefab): such objects never wake.
        [NonSerialized] internal bool m_prefab;
        public int layer;
        public string tag = "Untagged";
        public bool isStatic;

        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_awake = true;
            m_transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            Register(this);
            foreach (Type t in components) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        internal static void Register(GameObject g)
        {
            foreach (GameObject x in g.Tree()) if (!x.m_registered) { x.m_registered = true; All.Add(x); }
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_active;
        public bool activeInHierarchy { get { for (Transform t = m_transform; t != null; t = t.m_parent) if (!t.m_gameObject.m_active) return false; return !m_destroyed; } }

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            var before = Tree().Where(g => g.activeInHierarchy).ToList();
            m_active = value;
            if (value) Wake();
            else foreach (GameObject g in before) foreach (Component c in g.m_components.ToArray()) if (c is Behaviour b && b.enabled) Frames.Send(c, "OnDisable");
        }

        // Awake and OnEnable for every object of this tree that is now active and has not woken.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (GameObject g in Tree())
            {
                if (!g.activeInHierarchy || g.m_destroyed) continue;
                bool first = !g.m_awake;
                g.m_awake = true;
                foreach (Component c in g.m_components.ToArray())
                {
                    if (c.m_destroyed) continue;
                    if (first || !c.m_awoken) c.WakeComponent();
                    else if (c is Behaviour b && b.enabled) Frames.Send(c, "OnEnable");
                }
            }
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform c in m_transform.m_children.ToArray())
                foreach (GameObject g in c.m_gameObject.Tree()) yield return g;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform)) return m_transform as RectTransform ?? ToRect();
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy && m_awake) c.WakeComponent();
            return c;
        }

        RectTransform ToRect()
        {
            var r = new RectTransform { m_gameObject = this, m_parent = m_transform.m_parent, m_localPosition = m_transform.m_localPosition, m_localRotation = m_transform.m_localRotation, m_localScale = m_transform.m_localScale };
            r.m_children.AddRange(m_transform.m_children);
            foreach (Transform c in r.m_children) c.m_parent = r;
            if (r.m_parent != null) r.m_parent.m_children[r.m_parent.m_children.IndexOf(m_transform)] = r;
            m_components[m_components.IndexOf(m_transform)] = r;
            m_transform = r;
            return r;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => m_components.FirstOrDefault(c => !c.m_destroyed && t.IsInstanceOfType(c));
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type t, bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).Select(g => g.GetComponent(t)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.activeInHierarchy) continue;
                T c = t.m_gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (Transform c in m_transform.m_children.ToArray()) c.m_gameObject.DestroyNow();
            foreach (Component c in m_components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            m_transform.m_destroyed = true;
            m_destroyed = true;
            if (m_transform.m_parent != null) m_transform.m_parent.m_children.Remove(m_transform);
            All.Remove(this);
        }

        // ---------------------------------------------------------------- cloning
        internal static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name) { layer = src.layer, tag = src.tag, isStatic = src.isStatic, m_active = src.m_active, m_awake = false };
            All.Remove(g); g.m_registered = false;
            if (src.m_transform is RectTransform) g.ToRect();
            map[src] = g;
            map[src.m_transform] = g.m_transform;
            CopyFields(src.m_transform, g.m_transform, map);
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = g;
                g.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.m_transform.m_children)
            {
                GameObject cg = CopyTree(child.m_gameObject, map);
                cg.m_transform.m_parent = g.m_transform;
                g.m_transform.m_children.Add(cg.m_transform);
            }
            return g;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        internal static FieldInfo[] SerializedFields(Type t)
        {
            if (s_fields.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (Type x = t; x != null && x != typeof(object); x = x.BaseType)
                foreach (FieldInfo fi in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((fi.IsPublic || fi.IsDefined(typeof(SerializeField))) && !fi.IsDefined(typeof(NonSerializedAttribute)) && !fi.IsInitOnly) list.Add(fi);
            return s_fields[t] = list.ToArray();
        }

        // Copies what the engine would serialise: public fields and [SerializeField] ones, deep for plain data.
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            if (src is Transform st && dst is Transform dt)
            {
                dt.m_localPosition = st.m_localPosition; dt.m_localRotation = st.m_localRotation; dt.m_localScale = st.m_localScale;
            }
            if (src is Behaviour sb && dst is Behaviour db) db.m_enabled = sb.m_enabled;
            foreach (FieldInfo f in SerializedFields(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string _: return v;
                case Delegate _: return v;
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || t.IsValueType || depth > 8) return v;
            if (v is Array a)
            {
                Array na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) nl.Add(CopyValue(e, map, depth + 1));
                return nl;
            }
            // Collections other than arrays and List<T>, delegates and core-library objects are
            // handed over by reference, so source and clone share them; Unity's serialiser does
            // not carry such fields over at all, which leaves the clone with its own initial
            // value.
            if (v is IEnumerable || t.Namespace == "System" || t.Assembly == typeof(object).Assembly) return v;
            // Every other class is copied field by field whether or not it carries [Serializable],
            // which Unity's serialiser requires before it copies a custom class.
            object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            foreach (FieldInfo f in SerializedFields(t)) f.SetValue(copy, CopyValue(f.GetValue(v), map, depth + 1));
            return copy;
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;
        [NonSerialized] internal bool m_awoken;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public bool CompareTag(string t) => m_gameObject.tag == t;

        internal void WakeComponent()
        {
            m_awoken = true;
            Frames.Send(this, "Awake");
            if (!m_destroyed && this is Behaviour b && b.enabled) Frames.Send(this, "OnEnable");
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // Destroying a Transform destroys its whole game object here, whereas Unity refuses to
            // destroy a Transform component and logs an error.
            if (this is Transform && !m_gameObject.m_destroyed) { m_gameObject.DestroyNow(); return; }
            if (m_awoken)
            {
                if (this is Behaviour b && b.enabled && m_gameObject.activeInHierarchy) Frames.Send(this, "OnDisable");
                Frames.Send(this, "OnDestroy");
            }
            m_destroyed = true;
            m_gameObject?.m_components.Remove(this);
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public partial class Behaviour : Component
    {
        [NonSerialized] internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_awoken && m_gameObject.activeInHierarchy) Frames.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Frames.Start(this, routine);
        public void Invoke(string method, float time) => Frames.Invoke(this, method, time, -1f);
        public void InvokeRepeating(string method, float time, float repeat) => Frames.Invoke(this, method, time, repeat);
        public bool IsInvoking(string method) => Frames.IsInvoking(this, method);
    }

    public partial class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();
        [NonSerialized] internal Vector3 m_localPosition = Vector3.zero;
        [NonSerialized] internal Quaternion m_localRotation = Quaternion.identity;
        [NonSerialized] internal Vector3 m_localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool wasActive = m_gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool held = p != null && (p.m_gameObject.m_prefab || !p.m_gameObject.activeInHierarchy && p.root.m_gameObject.m_keep);
            foreach (GameObject g in m_gameObject.Tree()) g.m_prefab = held;
            // Only a change from inactive to active is acted on: moving an active object under an
            // inactive parent sends no OnDisable here, whereas Unity sends it.
            if (!wasActive && m_gameObject.activeInHierarchy) m_gameObject.Wake();
        }
        static float Div(float a, float b) => Math.Abs(b) < 1e-8f ? a : a / b;

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }
    }

    public partial class RectTransform : Transform
    {
        /// <summary>
        /// These are plain fields that never move or size the transform, unlike Unity, where
        /// anchors, anchored position and size delta drive the rect's layout.
        /// </summary>
        public Vector2 anchorMin, anchorMax, anchoredPosition, sizeDelta;
    }
}
