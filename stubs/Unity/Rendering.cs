// Stand-in for the engine's rendering side: renderers with their materials and bounds, materials, shaders,
// meshes, cameras, LOD groups, particles and audio. Nothing is drawn; the state is kept and reported.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Keeps renderer, material and shader state for other code to read, without drawing anything.
    /// ShadowCastingMode here has only On, where Unity also has Off, TwoSided and ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { On }
}

namespace UnityEngine
{
    public enum LODFadeMode { None }
    public enum ParticleSystemStopBehavior { StopEmitting }

    public partial class Shader : Object
    {
        internal static readonly List<Shader> Loaded = new List<Shader>();
        static readonly (string name, ShaderPropertyType type)[] Standard = { ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_Glossiness", ShaderPropertyType.Range) };
        readonly (string name, ShaderPropertyType type)[] m_props;
        Shader(string name, (string, ShaderPropertyType)[] props) { this.name = name; m_props = props; Loaded.Add(this); }

        /// <summary>The named shader; every shader here has the standard colour, texture and gloss properties.</summary>
        public static Shader Find(string name) => Loaded.FirstOrDefault(s => s.name == name) ?? new Shader(name, Standard);
        public int GetPropertyCount() => m_props.Length;
        public string GetPropertyName(int i) => m_props[i].name;
        public ShaderPropertyType GetPropertyType(int i) => m_props[i].type;
        public int FindPropertyIndex(string n) => Array.FindIndex(m_props, p => p.name == n);
    }

    public partial class Sprite : Object { }
    public partial class Font : Object { }

    public partial class Material : Object
    {
        internal static readonly List<WeakReference<Material>> LoadedRefs = new List<WeakReference<Material>>();
        internal static IEnumerable<Material> Loaded { get { foreach (var w in LoadedRefs) if (w.TryGetTarget(out Material m)) yield return m; } }
        readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : "Material"; LoadedRefs.Add(new WeakReference<Material>(this)); }
        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            foreach (var p in source.m_colors) m_colors[p.Key] = p.Value;
        }

        public bool HasProperty(string n) => shader != null && shader.FindPropertyIndex(n) >= 0;
        public void SetColor(string n, Color c) => m_colors[n] = c;
        public Color GetColor(string n) => m_colors.TryGetValue(n, out Color c) ? c : Color.white;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    }

    public partial class Mesh : Object
    {
        public Bounds bounds = new Bounds(Vector3.zero, Vector3.one);
        public int vertexCount = 24;
    }

    public partial class MeshFilter : Component { public Mesh sharedMesh; }

    public partial class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] m_materials = new Material[0];
        /// <summary>The renderer's box in its own space; its world bounds follow the transform.</summary>
        public Bounds localBounds = new Bounds(Vector3.zero, Vector3.one);
        [NonSerialized] bool m_ownMaterials;

        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set { m_materials = value ?? new Material[0]; m_ownMaterials = false; } }
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => sharedMaterials = new[] { value }; }
        /// <summary>Reading gives the renderer its own copies, once, as the engine does.</summary>
        public Material[] materials
        {
            get
            {
                if (!m_ownMaterials) { m_materials = m_materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); m_ownMaterials = true; }
                return (Material[])m_materials.Clone();
            }
            set { m_materials = value ?? new Material[0]; m_ownMaterials = true; }
        }
        /// <summary>
        /// Unity reports whether any camera renders the object; here the value comes only from the
        /// enabled flags and the active state.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        /// <summary>
        /// Fixed at false here, whereas Unity gives true for renderers that are statically batched.
        /// </summary>
        public bool isPartOfStaticBatch => false;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Bounds bounds => Collider.Box(transform, localBounds);
    }

    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }

    public partial class Camera : Behaviour
    {
        static readonly List<Camera> s_cameras = new List<Camera>();
        public float fieldOfView = 65f, nearClipPlane = 0.3f, farClipPlane = 1000f, aspect = 16f / 9f;
        public float[] layerCullDistances = new float[32];
        public Camera() { s_cameras.Add(this); }
        /// <summary>The first live, enabled camera tagged MainCamera.</summary>
        public static Camera main { get { s_cameras.RemoveAll(c => c == null); return s_cameras.FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera")); } }
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    public partial class LODGroup : Component
    {
        public bool enabled = true;
        public LODFadeMode fadeMode = LODFadeMode.None;
        public float size = 1f;
        public Vector3 localReferencePoint = Vector3.zero;
        public LOD[] m_lods = new LOD[0];
        public int lodCount => m_lods.Length;
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
    }

    public partial class ParticleSystem : Component
    {
        public partial struct MainModule { internal ParticleSystem m_system; public float simulationSpeed { get => m_system.m_speed; set => m_system.m_speed = value; } }
        [NonSerialized] bool m_playing;
        [NonSerialized] internal float m_speed = 1f;
        public MainModule main => new MainModule { m_system = this };
        /// <summary>
        /// Reads only the playing flag and ignores withChildren, where Unity also counts living
        /// particles.
        /// </summary>
        public bool IsAlive(bool withChildren = true) => m_playing;
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) => m_playing = false;
    }

    public partial class AudioSource : Behaviour
    {
        [NonSerialized] bool m_playing;
        public bool isPlaying => m_playing;
    }
}
