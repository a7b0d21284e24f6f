// Stand-in for Unity's rendering side (meshes, materials, shaders, textures, renderers, lights, cameras,
// particles, sprites) and UnityEngine.Rendering's enums: settings are kept, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum LightType { Point = 2 }
    public enum LightShadows { None }
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemShapeType { Cone = 4 }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }

    public class Mesh : Object
    {
        Vector3[] v = { }, n = { };
        Vector2[] u = { };
        int[] tri = { };
        public IndexFormat indexFormat;
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])v.Clone(); set => v = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])n.Clone(); set => n = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])u.Clone(); set => u = (Vector2[])value.Clone(); }
        // Assigning triangles recalculates the bounds, as in Unity.
        public int[] triangles { get => (int[])tri.Clone(); set { tri = (int[])value.Clone(); RecalculateBounds(); } }
        public void SetVertices(List<Vector3> inVertices) => v = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => n = inNormals.ToArray();
        /// <summary>
        /// The submesh argument is ignored, and the list replaces the whole index array, where
        /// Unity sets only that submesh's triangles.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();
        public void RecalculateBounds()
        {
            var b = new Bounds(v.Length > 0 ? v[0] : default, Vector3.zero);
            foreach (var p in v) b.Encapsulate(p);
            bounds = b;
        }
        /// <summary>
        /// Tangents are not computed in this stub, unlike Unity, which fills the mesh's tangents
        /// from its vertices, normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }

        static Mesh sphere;
        // The built-in sphere's bounds (diameter 1), as an octahedron.
        internal static Mesh Sphere => sphere ? sphere : sphere = new Mesh
        {
            name = "Sphere",
            vertices = new[] { Vector3.right * .5f, Vector3.up * .5f, Vector3.forward * .5f, Vector3.right * -.5f, Vector3.down * .5f, Vector3.back * .5f },
            triangles = new[] { 0, 1, 2, 1, 3, 2, 3, 4, 2, 4, 0, 2, 1, 0, 5, 3, 1, 5, 4, 3, 5, 0, 4, 5 },
        };
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, string> known = new()
        {
            ["Standard"] = "_Color:0 _MainTex:4 _Cutoff:2 _Glossiness:2 _GlossMapScale:2 _SmoothnessTextureChannel:2 _Metallic:2 _MetallicGlossMap:4 _BumpScale:2 _BumpMap:4 _EmissionColor:0 _EmissionMap:4 _Mode:2 _SrcBlend:2 _DstBlend:2 _ZWrite:2",
            ["Particles/Standard Unlit"] = "_MainTex:4 _Color:0 _EmissionColor:0 _EmissionMap:4 _Mode:2 _SrcBlend:2 _DstBlend:2 _ZWrite:2",
            ["Legacy Shaders/Particles/Alpha Blended"] = "_TintColor:0 _MainTex:4",
            ["Sprites/Default"] = "_MainTex:4 _Color:0",
            ["TextMeshPro/Distance Field"] = "_FaceColor:0 _MainTex:4",
            ["TextMeshPro/Mobile/Distance Field"] = "_FaceColor:0 _MainTex:4",
        };
        static readonly Dictionary<string, Shader> found = new();
        string[] props;
        ShaderPropertyType[] types;

        public static Shader Find(string name)
        {
            if (found.TryGetValue(name, out var s) && s) return s;
            if (!known.TryGetValue(name, out var p)) return null;
            var l = p.Split(' ');
            return found[name] = new Shader
            {
                name = name,
                props = Array.ConvertAll(l, x => x.Split(':')[0]),
                types = Array.ConvertAll(l, x => (ShaderPropertyType)(x[x.Length - 1] - '0')),
            };
        }
        /// <summary>
        /// This is always true in this stub, whereas Unity reports whether the shader can run on
        /// the current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue => name == "Standard" ? 2000 : 3000;
        public int GetPropertyCount() => props.Length;
        public string GetPropertyName(int propertyIndex) => props[propertyIndex];
        public ShaderPropertyType GetPropertyType(int propertyIndex) => types[propertyIndex];
        internal int Index(string n) => Array.IndexOf(props, n);
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        readonly Dictionary<string, object> vals = new();
        readonly HashSet<string> keywords = new();
        readonly Dictionary<string, string> tags = new();
        int queue = -1;

        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            vals = new(source.vals); keywords = new(source.keywords); tags = new(source.tags);
        }

        public int renderQueue { get => queue >= 0 ? queue : shader ? shader.renderQueue : 2000; set => queue = value; }
        public bool HasProperty(string name) => shader && shader.Index(name) >= 0;
        T Get<T>(string n, T d) => vals.TryGetValue(n, out var v) && v is T t ? t : d;
        public void SetFloat(string name, float value) => vals[name] = value;
        /// <summary>
        /// A float that was never set reads 0 in this stub, whereas Unity gives the shader's
        /// default value for that property.
        /// </summary>
        public float GetFloat(string name) => Get(name, 0f);
        public void SetColor(string name, Color value) => vals[name] = value;
        public Color GetColor(string name) => Get(name, name.Contains("Emission") ? Color.black : Color.white);
        public void SetTexture(string name, Texture value) => vals[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTextureScale(string name, Vector2 value) => vals[name + "_Scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => vals[name + "_Offset"] = value;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string val) => tags[tag] = val;
    }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// The depth argument is ignored here and no depth buffer is made, whereas Unity creates
        /// one with that many bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public class Texture2D : Texture
    {
        Color32[] px;
        public TextureFormat format { get; }
        /// <summary>
        /// The mipChain flag is ignored here and no mip levels are kept, whereas Unity allocates
        /// them when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            px = new Color32[width * height];
        }

        // Reads the size from a PNG or JPEG header; the pixels themselves are not decoded.
        public bool LoadImage(byte[] data)
        {
            int w = 0, h = 0;
            if (data.Length > 24 && data[0] == 0x89 && data[1] == 'P') { w = BE(data, 16) << 16 | BE(data, 18); h = BE(data, 20) << 16 | BE(data, 22); }
            else if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
                for (int i = 2; i + 9 < data.Length && data[i] == 0xFF; i += 2 + BE(data, i + 2))
                    if (data[i + 1] >= 0xC0 && data[i + 1] <= 0xC3) { h = BE(data, i + 5); w = BE(data, i + 7); break; }
            if (w <= 0 || h <= 0) return false;
            width = w; height = h;
            // After a successful read, every pixel is a zeroed Color32 (transparent black), unlike
            // Unity, which fills the pixels with the decoded image.
            px = new Color32[w * h];
            return true;
        }
        static int BE(byte[] d, int i) => d[i] << 8 | d[i + 1];

        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels32(Color32[] colors) => px = (Color32[])colors.Clone();
        public void SetPixel(int x, int y, Color color) => px[y * width + x] = color;
        /// <summary>
        /// This is an empty body: Unity uploads pending pixel changes to the GPU here, while this
        /// stub's pixel array is already what GetPixels32 returns.
        /// </summary>
        public void Apply() { }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < 16; i++) white.px[i] = new Color32(255, 255, 255, 255);
                return white;
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect, pivot = pivot };
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        [SerializeField] Material[] m_Materials = { };
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }
        // World-space box of the mesh drawn (the filter's, or a skinned renderer's own).
        public Bounds bounds
        {
            get
            {
                var mesh = this is SkinnedMeshRenderer s ? s.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (!mesh) return new(transform.position, Vector3.zero);
                var m = mesh.bounds;
                var b = new Bounds(transform.TransformPoint(m.center), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(transform.TransformPoint(m.center + Vector3.Scale(m.extents, Physics.Corner(i))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f;
        // The first enabled camera tagged MainCamera.
        public static Camera main => Array.Find(Object.FindObjectsOfType<Camera>(), c => c.enabled && c.gameObject.tag == "MainCamera");
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = { };
        public GradientAlphaKey[] alphaKeys = { };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }
    public class AnimationCurve
    {
        public Keyframe[] keys = { };
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new() { keys = new[] { new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd) } };
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale, lengthScale = 2f;
    }

    public class ParticleSystem : Component
    {
        [SerializeField] MainModule m_Main = new();
        [SerializeField] EmissionModule m_Emission = new();
        [SerializeField] ShapeModule m_Shape = new();
        [SerializeField] ColorOverLifetimeModule m_Color = new();
        [SerializeField] SizeOverLifetimeModule m_Size = new();
        bool playing;
        float playedAt;
        public MainModule main => m_Main;
        public EmissionModule emission => m_Emission;
        public ShapeModule shape => m_Shape;
        public ColorOverLifetimeModule colorOverLifetime => m_Color;
        public SizeOverLifetimeModule sizeOverLifetime => m_Size;
        // A system that does not loop stops once its duration and its particles' lifetime have run out.
        public bool isPlaying => playing && (m_Main.loop || Time.time < playedAt + m_Main.duration + m_Main.startLifetime.constantMax);
        public void Play() { playing = true; playedAt = Time.time; }
        /// <summary>
        /// Both arguments are ignored here and only the playing flag drops, whereas Unity also
        /// stops child systems when withChildren is true.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => playing = false;

        public class MainModule
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation, gravityModifier;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
        }
        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = { };
            public void SetBursts(Burst[] bursts) => this.bursts = (Burst[])bursts.Clone();
        }
        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f;
        }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }
        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new() { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new() { gradient = gradient };
        }
        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }
    }
}
