// Stands in for Unity's 3D side: Camera (perspective viewport maths), meshes, renderers, materials and the
// built-in shaders the plug-ins ask for by name, Physics queries (this scene has no colliders, so they hit
// nothing), LayerMask, Bounds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float aspect => (float)Screen.width / Screen.height;
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => EngineHost.AllComponents().OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera");

        private float TanHalf => Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);

        /// <summary>x and y from 0 to 1 across the view, z the depth along the camera's forward axis.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            if (Math.Abs(l.z) < 1e-6f) return new Vector3(0.5f, 0.5f, l.z);
            float h = l.z * TanHalf;
            return new Vector3(0.5f + l.x / (h * aspect) * 0.5f, 0.5f + l.y / h * 0.5f, l.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float h = v.z * TanHalf;
            var l = new Vector3((v.x * 2f - 1f) * h * aspect, (v.y * 2f - 1f) * h, v.z);
            return transform.position + transform.rotation * l;
        }
    }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 extents { get; set; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public static Bounds Of(IEnumerable<Vector3> points)
        {
            var a = points.ToList();
            if (a.Count == 0) return new Bounds();
            Vector3 lo = a[0], hi = a[0];
            foreach (var p in a) { lo = new Vector3(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z)); hi = new Vector3(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z)); }
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public struct RaycastHit
    {
        public float distance { get; set; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>The scene has no colliders: every query misses.</summary>
    public static class Physics
    {
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) { hit = default; return false; }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) => false;
    }

    public struct LayerMask
    {
        // The engine's built-in layers; a game adds its own, which this scene has none of.
        private static readonly string[] Builtin = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        public static int GetMask(params string[] names) => names.Select(n => Array.IndexOf(Builtin, n)).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public sealed class Shader : Object
    {
        internal readonly HashSet<string> Properties;
        private Shader(string name, IEnumerable<string> props) { this.name = name; Properties = new HashSet<string>(props); }
        private static readonly string[] Sdf = { "_MainTex", "_FaceColor", "_FaceDilate", "_OutlineColor", "_OutlineWidth", "_OutlineSoftness", "_UnderlayColor", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness" };
        private static readonly string[] Full = Sdf.Concat(new[] { "_GlowColor", "_GlowOffset", "_GlowInner", "_GlowOuter", "_GlowPower", "_ZTest" }).ToArray();
        // The built-in shaders the plug-ins look up, with the properties their callers test for.
        private static readonly Dictionary<string, Shader> Builtin = new[]
        {
            new Shader("TextMeshPro/Distance Field", Full),
            new Shader("TextMeshPro/Distance Field Overlay", Full),
            new Shader("TextMeshPro/Mobile/Distance Field", Sdf),
            new Shader("TextMeshPro/Mobile/Distance Field Overlay", Sdf),
            new Shader("Sprites/Default", new[] { "_MainTex", "_Color" }),
            new Shader("Unlit/Transparent", new[] { "_MainTex" }),
        }.ToDictionary(s => s.name);
        /// <summary>
        /// Always true here; Unity reports false when the shader cannot run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// Only the six names in Builtin are found and any other gives null, while Unity finds any
        /// shader that is in the build.
        /// </summary>
        public static Shader Find(string name) => name != null && Builtin.TryGetValue(name, out var s) ? s : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 3000;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; EngineHost.Assets.Add(this); }
        public Material(Material source) : this(source.shader)
        {
            name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }
        public bool HasProperty(string name) => shader != null && shader.Properties.Contains(name);
        private T Get<T>(string n, T d) => _values.TryGetValue(n, out var v) && v is T t ? t : d;
        public void SetFloat(string n, float v) => _values[n] = v;
        public float GetFloat(string n) => Get(n, 0f);
        public void SetColor(string n, Color v) => _values[n] = v;
        public Color GetColor(string n) => Get(n, Color.white);
        public void SetTexture(string n, Texture t) => _values[n] = t;
        public Texture mainTexture { get => Get<Texture>("_MainTex", null); set => SetTexture("_MainTex", value); }
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
    }

    public sealed class Mesh : Object
    {
        public Mesh() { EngineHost.Assets.Add(this); }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public void Clear() { vertices = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; triangles = new int[0]; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// Channels other than 0 are dropped, whereas Unity keeps up to eight UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); }
        public void SetColors(List<Color> c) => colors = c.ToArray();
        /// <summary>
        /// The submesh index is ignored and the one triangle list is replaced; Unity sets the
        /// triangles of that submesh only.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void RecalculateBounds() => bounds = Bounds.Of(vertices);
        public void MarkDynamic() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material _shared;
        private bool _instanced;
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get => _shared; set { _shared = value; _instanced = false; } }
        /// <summary>The first read makes this renderer its own copy, as the engine does.</summary>
        public Material material
        {
            // The copy keeps the source's name, where Unity appends " (Instance)" to the name of
            // the material it instances.
            get { if (!_instanced && _shared != null) { _shared = new Material(_shared); _instanced = true; } return _shared; }
            set { _shared = value; _instanced = true; }
        }
        public Material[] materials => material == null ? new Material[0] : new[] { material };
    }

    public sealed class MeshRenderer : Renderer { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}
