// Stand-in for the engine's rendering objects (UnityEngine: Shader, Material, MaterialPropertyBlock, Texture2D,
// ImageConversion, Sprite, Mesh, renderers, particle systems; UnityEngine.Rendering enums). Nothing is drawn:
// they hold their data as the engine does, and a renderer counts as visible while it is enabled and active.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();
        private static readonly Dictionary<string, Shader> Loaded = new();
        private static readonly Dictionary<int, Vector4> Globals = new();
        private readonly (string name, ShaderPropertyType type)[] _props;

        private Shader(string name, (string, ShaderPropertyType)[] props) { this.name = name; _props = props; }

        /// <summary>Makes a shader the game ships (stand-in only: the host's content registers them).</summary>
        public static Shader Create(string name, params (string, ShaderPropertyType)[] props)
            => Loaded[name] = new Shader(name, props);

        public static Shader Find(string name) => Loaded.TryGetValue(name, out var s) ? s : null;

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        public static void SetGlobalVector(string name, Vector4 v) => Globals[PropertyToID(name)] = v;
        public static Vector4 GetGlobalVector(int id) => Globals.TryGetValue(id, out var v) ? v : default;
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));

        public int GetPropertyCount() => _props.Length;
        public string GetPropertyName(int i) => _props[i].name;
        public ShaderPropertyType GetPropertyType(int i) => _props[i].type;
        internal bool Declares(int id) => _props.Any(p => PropertyToID(p.name) == id);
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;
        private bool _readable = true;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored and only one level of pixels is kept, whereas Unity
        /// allocates a mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat;
            _pixels = new Color[width * height];
        }

        private static int BytesPerPixel(TextureFormat f) => f == TextureFormat.RGB24 ? 3 : f == TextureFormat.Alpha8 ? 1 : 4;

        private void Writable() { if (!_readable) throw new UnityException($"Texture '{name}' is not readable."); }

        public void SetPixel(int x, int y, Color c) { Writable(); _pixels[y * width + x] = c; }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, whatever wrapMode says; Unity clamps
        /// or repeats them by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) { Writable(); return _pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)]; }
        public void SetPixels(Color[] colors)
        {
            Writable();
            if (colors.Length != _pixels.Length) throw new UnityException("SetPixels: the array size does not match the texture.");
            _pixels = (Color[])colors.Clone();
        }

        /// <summary>Raw texel data of exactly width x height x the format's bytes per texel.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            Writable();
            int bpp = BytesPerPixel(format);
            if (data == null || data.Length != width * height * bpp)
                throw new UnityException($"LoadRawTextureData: {data?.Length ?? 0} bytes given, the texture takes {width * height * bpp}.");
            for (int i = 0; i < _pixels.Length; i++)
                _pixels[i] = bpp == 1 ? new Color(1, 1, 1, data[i] / 255f)
                    : new Color(data[i * bpp] / 255f, data[i * bpp + 1] / 255f, data[i * bpp + 2] / 255f, bpp == 4 ? data[i * bpp + 3] / 255f : 1f);
        }

        public void Apply() => Apply(true, false);
        /// <summary>
        /// Only makeNoLongerReadable has an effect here: nothing is uploaded and no mipmaps are
        /// built, where Unity copies the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) _readable = false; }

        internal void Replace(int w, int h, TextureFormat f, Color[] pixels) { width = w; height = h; format = f; _pixels = pixels; _readable = true; }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPG into the texture, which takes the image's size.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                var px = new Color[img.Width * img.Height];
                for (int y = 0; y < img.Height; y++)
                    for (int x = 0; x < img.Width; x++)
                    {
                        // The engine's rows run bottom-up.
                        int o = ((img.Height - 1 - y) * img.Width + x) * 4;
                        px[y * img.Width + x] = new Color(img.Data[o] / 255f, img.Data[o + 1] / 255f, img.Data[o + 2] / 255f, img.Data[o + 3] / 255f);
                    }
                // The format is always RGBA32 here, while Unity chooses it by image type, loading
                // JPG data as RGB24.
                tex.Replace(img.Width, img.Height, TextureFormat.RGBA32, px);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>
        /// The pivot is dropped here, unlike Unity's Sprite, which keeps it and places the sprite
        /// around it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new() { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Material : Object
    {
        private Dictionary<int, float> _floats = new();
        private Dictionary<int, Color> _colors = new();
        private Dictionary<int, Vector4> _vectors = new();
        private Dictionary<int, Texture> _textures = new();
        private HashSet<string> _keywords = new();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            _floats = new(source._floats); _colors = new(source._colors); _vectors = new(source._vectors);
            _textures = new(source._textures); _keywords = new(source._keywords);
        }

        protected internal override Object CloneAsset() => new Material(this);

        private static int Id(string n) => Shader.PropertyToID(n);
        public bool HasProperty(int id) => shader != null && shader.Declares(id);
        public bool HasProperty(string n) => HasProperty(Id(n));

        public void SetFloat(string n, float v) => _floats[Id(n)] = v;
        public void SetFloat(int id, float v) => _floats[id] = v;
        public float GetFloat(string n) => GetFloat(Id(n));
        /// <summary>
        /// A property never set reads as 0, default or null here; a Unity material starts with its
        /// shader's default values.
        /// </summary>
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetColor(string n, Color c) => _colors[Id(n)] = c;
        public void SetColor(int id, Color c) => _colors[id] = c;
        public Color GetColor(string n) => GetColor(Id(n));
        public Color GetColor(int id) => _colors.TryGetValue(id, out var c) ? c : default;
        public void SetVector(string n, Vector4 v) => _vectors[Id(n)] = v;
        public Vector4 GetVector(string n) => _vectors.TryGetValue(Id(n), out var v) ? v : default;
        public void SetTexture(string n, Texture t) => _textures[Id(n)] = t;
        public Texture GetTexture(string n) => _textures.TryGetValue(Id(n), out var t) ? t : null;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public string[] shaderKeywords { get => _keywords.ToArray(); set => _keywords = new HashSet<string>(value); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, float> Floats = new();
        internal Dictionary<int, Color> Colors = new();
        public bool HasFloat(int id) => Floats.ContainsKey(id);
        public float GetFloat(int id) => Floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetFloat(int id, float v) => Floats[id] = v;
        public void SetFloat(string n, float v) => Floats[Shader.PropertyToID(n)] = v;
        public void SetColor(int id, Color c) => Colors[id] = c;
        public Color GetColor(int id) => Colors.TryGetValue(id, out var c) ? c : default;
        public void Clear() { Floats.Clear(); Colors.Clear(); }
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// The arrays are stored and returned by reference here, where Unity copies them on get and
        /// set. Unity also recalculates the bounds when triangles are assigned; here that happens
        /// only through RecalculateBounds.
        /// </summary>
        public Il2CppStructArray<Vector3> vertices { get; set; } = new Il2CppStructArray<Vector3>(0);
        public Il2CppStructArray<Vector3> normals { get; set; } = new Il2CppStructArray<Vector3>(0);
        public Il2CppStructArray<Vector2> uv { get; set; } = new Il2CppStructArray<Vector2>(0);
        public Il2CppStructArray<Color> colors { get; set; } = new Il2CppStructArray<Color>(0);
        public Il2CppStructArray<int> triangles { get; set; } = new Il2CppStructArray<int>(0);
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 f = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// mesh is simply sharedMesh here; in Unity, reading mesh first gives this filter its own
        /// copy of the shared mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        private MaterialPropertyBlock _block = new();
        private Material[] _materials = new Material[1];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;

        protected internal override void OnCloned()
        {
            var b = new MaterialPropertyBlock { Floats = new(_block.Floats), Colors = new(_block.Colors) };
            _block = b;
        }

        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; } }
        /// <summary>
        /// Unlike Unity, reading material returns the shared material itself rather than
        /// instantiating a copy for this renderer.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }

        /// <summary>Drawn while enabled on an active object in the scene (there is no culling here).</summary>
        public bool isVisible => enabled && gameObject != null && !gameObject.IsAsset && gameObject.activeInHierarchy;

        public void GetPropertyBlock(MaterialPropertyBlock into)
        {
            into.Floats = new(_block.Floats);
            into.Colors = new(_block.Colors);
        }

        public void SetPropertyBlock(MaterialPropertyBlock from)
        {
            _block = new MaterialPropertyBlock { Floats = new(from.Floats), Colors = new(from.Colors) };
        }

        /// <summary>
        /// Renderers without an override, such as the trail and particle renderers, get an empty
        /// box at the transform's position here, not a box around what they draw.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return base.bounds;
                Vector3 s = transform.lossyScale, size = mesh.bounds.size;
                // Only the scale is applied to the size, so rotation is ignored, whereas Unity's
                // bounds enclose the rotated box.
                return new Bounds(transform.TransformPoint(mesh.bounds.center),
                    new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)));
            }
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        private static Material _default;
        public Sprite sprite;
        public Color color = Color.white;

        public SpriteRenderer()
        {
            _default ??= new Material(Shader.Find("Sprites/Default") ?? Shader.Create("Sprites/Default", ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color))) { name = "Sprites-Default" };
            sharedMaterial = _default;
        }

        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return base.bounds;
                Vector3 s = transform.lossyScale;
                float w = sprite.rect.width / sprite.pixelsPerUnit, h = sprite.rect.height / sprite.pixelsPerUnit;
                // The box is centred on the transform, ignoring the sprite's pivot, which offsets
                // the bounds in Unity.
                return new Bounds(transform.position, new Vector3(Math.Abs(w * s.x), Math.Abs(h * s.y), 0f));
            }
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time, minVertexDistance, widthMultiplier;
        public Color startColor, endColor;
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = Array.Empty<GradientColorKey>();
        public GradientAlphaKey[] alphaKeys { get; set; } = Array.Empty<GradientAlphaKey>();
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = (GradientColorKey[])c.Clone(); alphaKeys = (GradientAlphaKey[])a.Clone(); }
    }

    public sealed class ParticleSystem : Component
    {
        private MinMaxGradient _startColor = new(Color.white);
        private MinMaxGradient _overLifetime = new(Color.white);
        private bool _overLifetimeOn;

        public MainModule main => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);

        /// <summary>Set up by the game's content (stand-in only).</summary>
        public void Configure(Color start, Gradient overLifetime)
        {
            _startColor = new MinMaxGradient(start);
            _overLifetimeOn = overLifetime != null;
            if (overLifetime != null) _overLifetime = new MinMaxGradient(overLifetime);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color c) { mode = ParticleSystemGradientMode.Color; color = c; gradient = null; }
            public MinMaxGradient(Gradient g) { mode = ParticleSystemGradientMode.Gradient; color = Color.white; gradient = g; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._overLifetimeOn; set => _ps._overLifetimeOn = value; }
            public MinMaxGradient color { get => _ps._overLifetime; set => _ps._overLifetime = value; }
        }
    }
}
