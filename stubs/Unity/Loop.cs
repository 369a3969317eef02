// Stand-in for the engine's player loop, clock, keyboard, coroutines, log and resource lookups.
// Frames.Step runs one frame of fixed length: Start, FixedUpdate (with the plain rigidbody step), Update,
// coroutines, invokes, LateUpdate, then the destructions that fell due.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Frames
    {
        public const float Step_ = 0.05f;
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly HashSet<Component> s_started = new HashSet<Component>();
        static readonly List<(Object obj, float at)> s_doomed = new List<(Object, float)>();
        static readonly List<Coroutine> s_routines = new List<Coroutine>();
        static readonly List<Invocation> s_invokes = new List<Invocation>();

        class Invocation { public MonoBehaviour Owner; public string Method; public float At, Repeat; }

        internal static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_methods[(type, name)] = m;
        }

        // Sends an engine message; an exception is logged and the loop goes on, as in the engine.
        internal static bool Send(Component c, string message)
        {
            MethodInfo m = Find(c.GetType(), message);
            if (m == null) return false;
            try
            {
                object r = m.Invoke(c, null);
                if (r is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            return true;
        }

        static IEnumerable<Behaviour> Live()
        {
            foreach (GameObject g in GameObject.All.ToArray())
            {
                if (g.m_destroyed || !g.activeInHierarchy) continue;
                foreach (Component c in g.m_components.ToArray())
                    if (c is Behaviour b && !b.m_destroyed && b.m_enabled && b.m_awoken && b.m_gameObject.activeInHierarchy) yield return b;
            }
        }

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            Time.Advance(Step_);
            foreach (Behaviour b in Live().ToList()) if (s_started.Add(b)) Send(b, "Start");
            // FixedUpdate is sent exactly once per frame, just before the rigidbody step, whereas
            // Unity may call it zero or several times in a frame depending on its fixed timestep.
            foreach (Behaviour b in Live().ToList()) Send(b, "FixedUpdate");
            Rigidbody.Simulate(Step_);
            foreach (Behaviour b in Live().ToList()) Send(b, "Update");
            RunCoroutines();
            RunInvokes();
            foreach (Behaviour b in Live().ToList()) Send(b, "LateUpdate");
            Input.EndFrame();
            DestroyDue();
        }

        /// <summary>Runs frames for the given number of seconds of game time.</summary>
        public static void Run(float seconds)
        {
            int n = Math.Max(1, (int)Math.Ceiling(seconds / Step_ - 1e-4));
            for (int i = 0; i < n; i++) Step();
        }

        internal static void ScheduleDestroy(Object o, float delay)
        {
            if (o is Component c && c.m_gameObject == null) { o.m_destroyed = true; return; }
            s_doomed.Add((o, Time.time + delay));
        }

        static void DestroyDue()
        {
            var due = s_doomed.Where(d => d.at <= Time.time + 1e-4f).ToList();
            s_doomed.RemoveAll(d => d.at <= Time.time + 1e-4f);
            foreach (var d in due) if (!d.obj.m_destroyed) d.obj.DestroyNow();
            s_started.RemoveWhere(c => c.m_destroyed);
        }

        /// <summary>Destroys every object not kept across loads (the start of a fresh world).</summary>
        public static void UnloadScene()
        {
            foreach (GameObject g in GameObject.All.ToArray())
                if (!g.m_destroyed && g.transform.m_parent == null && !g.m_keep) g.DestroyNow();
            s_doomed.RemoveAll(d => d.obj.m_destroyed);
            s_routines.RemoveAll(r => r.m_owner.m_destroyed);
            s_invokes.RemoveAll(i => i.Owner.m_destroyed);
            s_started.RemoveWhere(c => c.m_destroyed);
        }

        // ------------------------------------------------------------------ coroutines
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_owner = owner };
            c.m_stack.Push(routine);
            s_routines.Add(c);
            Advance(c);
            return c;
        }

        static void RunCoroutines()
        {
            foreach (Coroutine c in s_routines.ToList()) if (!c.m_done) Advance(c);
            s_routines.RemoveAll(c => c.m_done);
        }

        static void Advance(Coroutine c)
        {
            while (!c.m_done)
            {
                if (c.m_owner == null || !c.m_owner.gameObject.activeInHierarchy) { c.m_done = true; return; }
                if (c.m_wait != null && !Ready(c.m_wait)) return;
                c.m_wait = null;
                IEnumerator top = c.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.m_done = true; return; }
                if (!more) { c.m_stack.Pop(); if (c.m_stack.Count == 0) c.m_done = true; continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c.m_stack.Push(nested); continue; }
                // The wait is counted on the game clock, which only moves when Step runs, while
                // Unity's WaitForSecondsRealtime counts unscaled real time.
                if (y is WaitForSecondsRealtime wr) wr.m_until = Time.time + wr.m_seconds;
                c.m_wait = y is WaitForSecondsRealtime || y is Coroutine ? y : new NextFrame { m_frame = Time.frameCount };
                return;
            }
        }

        class NextFrame { public int m_frame; }

        static bool Ready(object wait)
        {
            switch (wait)
            {
                case NextFrame n: return Time.frameCount > n.m_frame;
                case WaitForSecondsRealtime r: return Time.time + 1e-4f >= r.m_until;
                case Coroutine other: return other.m_done;
                default: return true;
            }
        }

        // ------------------------------------------------------------------ invokes
        internal static void Invoke(MonoBehaviour owner, string method, float time, float repeat) =>
            s_invokes.Add(new Invocation { Owner = owner, Method = method, At = Time.time + time, Repeat = repeat });
        internal static bool IsInvoking(MonoBehaviour owner, string method) => s_invokes.Any(i => i.Owner == owner && i.Method == method);

        static void RunInvokes()
        {
            foreach (Invocation i in s_invokes.ToList())
            {
                if (i.Owner == null) { s_invokes.Remove(i); continue; }
                if (Time.time + 1e-4f < i.At || !i.Owner.isActiveAndEnabled) continue;
                if (i.Repeat > 0f) i.At += i.Repeat; else s_invokes.Remove(i);
                Send(i.Owner, i.Method);
            }
        }
    }

    public partial class YieldInstruction { }
    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal bool m_done;
    }
    public partial class WaitForSecondsRealtime { internal float m_seconds, m_until; public WaitForSecondsRealtime(float time) { m_seconds = time; } }

    public static partial class Time
    {
        public static float time { get; private set; }
        /// <summary>
        /// Every frame lasts exactly 0.05 seconds here, so deltaTime never varies, unlike Unity,
        /// where it is the measured length of the last frame.
        /// </summary>
        public static float deltaTime => Frames.Step_;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt) { time += dt; frameCount++; }
    }

    public static partial class Input
    {
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>(), s_next = new HashSet<KeyCode>();
        static bool s_fresh;

        /// <summary>Presses a key: it is down during the next frame.</summary>
        public static void Press(KeyCode key) { s_next.Add(key); s_fresh = true; }
        internal static void EndFrame()
        {
            s_down.Clear();
            if (s_fresh) { s_down.UnionWith(s_next); s_next.Clear(); s_fresh = false; }
        }
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static partial class Debug
    {
        /// <summary>
        /// Errors and exceptions go to standard output with a prefix, not to Unity's console or
        /// player log.
        /// </summary>
        public static void LogError(object m) => System.Console.WriteLine("[Unity error] " + m);
        public static void LogException(Exception e) => System.Console.WriteLine("[Unity error] " + e);
    }

    public static partial class Resources
    {
        /// <summary>Every loaded object of the type, inactive ones and prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            if (typeof(Material).IsAssignableFrom(typeof(T))) return Material.Loaded.Where(m => m != null).OfType<T>().ToArray();
            if (typeof(Shader).IsAssignableFrom(typeof(T))) return Shader.Loaded.OfType<T>().ToArray();
            var list = new List<T>();
            foreach (GameObject g in GameObject.All.ToArray())
            {
                if (g.m_destroyed) continue;
                if (g is T tg) list.Add(tg);
                foreach (Component c in g.m_components) if (c is T tc && !c.m_destroyed) list.Add(tc);
            }
            return list.ToArray();
        }
    }

    public static partial class QualitySettings
    {
        public static float lodBias = 2f;
        public static int maximumLODLevel;
    }
}
