using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace SpellBrigadeMonsters.Game;

// Little visual flourishes: expanding telegraph rings, ground scorch marks, scale pulses.
// Kept deliberately simple: plain meshes and textures made of code, no assets.
//
// Ground decals are sprites drawn with a cached copy of the game's own URP particle
// material, forced to plain alpha blending; their tint goes through the sprite colour.
// Shapes are vertex-coloured meshes on the same kind of copy over a white texture, tinted
// through a material property block. Both live under one DontDestroyOnLoad root.
internal static class Fx {
    private static readonly Dictionary<string, Material> Mats = new();
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static Mesh _quad;
    private static Texture2D _ring, _disc, _slime;
    private static MaterialPropertyBlock _mpb;
    private static Material _particleBase;
    private static Texture2D _white;
    private static Material _spriteMat;
    private static GameObject _root;
    private static readonly List<Decal> Decals = new();
    private static readonly List<PulseFx> Pulses = new();
    private static readonly Dictionary<string, Sprite> Sprites = new();
    private static readonly Dictionary<string, Material> DecalMats = new();
    private static readonly Dictionary<string, Mesh> ShapeMeshes = new();
    private static readonly List<Shape> Shapes = new();
    public static int Layer = -1;  // the scene's monster layer, -1 = leave the default layer
    /// <summary>
    /// World units that decals and shapes sit above their point.
    /// </summary>
    const float Lift = 0.08f;

    public static int LiveDecals => Decals.Count;
    /// <summary>
    /// Counts every decal ever spawned and is never reduced.
    /// </summary>
    public static int Spawned { get; private set; }

    // ----- textures -----

    static Texture2D Radial(string name, Func<float, float> alpha, Func<float, float> bright = null)
    {
        var t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
        for (var y = 0; y < 128; y++)
            for (var x = 0; x < 128; x++)
            {
                // Texel centres mapped to -1..1, so texel 0 sits at -0.992. Corners beyond r 1
                // stay fully transparent.
                var nx = (x + 0.5f) / 128f * 2 - 1; var ny = (y + 0.5f) / 128f * 2 - 1;
                var r = Mathf.Sqrt(nx * nx + ny * ny);
                var a = r >= 1 ? 0 : Mathf.Clamp01(alpha(r));
                var b = bright != null ? Mathf.Clamp01(bright(r)) : 1f;
                t.SetPixel(x, y, new Color(b, b, b, a));
            }
        // Drops the CPU copy, so no further SetPixel calls on this texture will work.
        t.Apply(false, true);
        // Keeps the texture through Resources.UnloadUnusedAssets.
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return t;
    }
    public static Texture2D RingTex => Keep(ref _ring, () =>
        Radial("SBM_Ring", r => Mathf.Max(Mathf.SmoothStep(0.80f, 0.83f, r) * (1 - Mathf.SmoothStep(0.95f, 0.98f, r)),
                                          0.12f * (1 - Mathf.SmoothStep(0.8f, 0.82f, r)))));
    public static Texture2D DiscTex => Keep(ref _disc, () =>
        Radial("SBM_Disc", r => 1f - Mathf.SmoothStep(0.35f, 1f, r)));
    public static Texture2D SlimeTex => Keep(ref _slime, () =>
        Radial("SBM_Slime", r => 1f - Mathf.SmoothStep(0.82f, 1f, r), r => 0.72f + 0.28f * Mathf.SmoothStep(0.6f, 0.85f, r)));

    static Texture2D Keep(ref Texture2D slot, Func<Texture2D> make)
    {
        // The slot is rebuilt when its object is gone.
        if (slot == null || slot.WasCollected) slot = make();
        return slot;
    }

    // ----- materials -----

    /// Transparent unlit material over a texture: URP Particles/Unlit first when vertex
    /// colours are wanted, else plain URP Unlit first. Cached per key.
    public static Material Transparent(string key, Texture2D tex, bool additive = false, bool vertexColors = false)
    {
        // On a cache hit, `tex` and `additive` are ignored, so a key must always stand for the
        // same texture and blend.
        if (Mats.TryGetValue(key, out var m) && m != null) return m;
        var shader = vertexColors
            ? Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Universal Render Pipeline/Unlit")
            : Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (shader == null)
        {
            ModLog.WarnOnce("fx-shader", "Effects: no URP Unlit shader found; ground markers are off.");
            // GroundQuad returns null for a null material.
            return null;
        }
        m = new Material(shader) { name = "SBM_" + key };
        m.SetTexture("_BaseMap", tex);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
        m.SetColor(BaseColorId, Color.white);
        m.SetFloat("_Surface", 1f);                       // transparent
        m.SetFloat("_Blend", additive ? 2f : 0f);         // additive : alpha
        m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        m.SetFloat("_DstBlend", (float)(additive ? BlendMode.One : BlendMode.OneMinusSrcAlpha));
        m.SetFloat("_ZWrite", 0f);
        m.SetFloat("_Cull", (float)CullMode.Off);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.renderQueue = (int)RenderQueue.Transparent;
        UnityEngine.Object.DontDestroyOnLoad(m);
        Mats[key] = m;
        ModLog.InfoOnce("fx-" + key, $"Effects: material {key} uses {shader.name}.");
        return m;
    }

    static Mesh Quad()
    {
        if (_quad != null) return _quad;
        _quad = new Mesh { name = "SBM_GroundQuad" };
        _quad.vertices = new Il2CppStructArray<Vector3>(new[]
        {
            new Vector3(-0.5f, 0, -0.5f), new Vector3(-0.5f, 0, 0.5f), new Vector3(0.5f, 0, 0.5f), new Vector3(0.5f, 0, -0.5f)
        });
        _quad.uv = new Il2CppStructArray<Vector2>(new[]
        {
            new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0)
        });
        // Both triangles face up, and the unit square scales to `diameter` on X and Z.
        _quad.triangles = new Il2CppStructArray<int>(new[] { 0, 1, 2, 0, 2, 3 });
        _quad.RecalculateNormals();
        _quad.RecalculateBounds();
        UnityEngine.Object.DontDestroyOnLoad(_quad);
        return _quad;
    }

    public static GameObject GroundQuad(string name, Material mat, Vector3 at, float diameter, float yaw = 0f, Transform parent = null)
    {
        if (mat == null) return null;
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        // 0.03 above the point, lower than the Lift used by decals and shapes.
        go.transform.position = at + Vector3.up * 0.03f;   // above any NavMesh seam
        go.transform.rotation = Quaternion.Euler(0, yaw, 0);
        go.transform.localScale = new Vector3(diameter, 1f, diameter);
        go.AddComponent<MeshFilter>().sharedMesh = Quad();
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return go;
    }

    public static void SetColor(Renderer r, Color c)
    {
        // One block is shared by all renderers. It is read back first so other overrides on the
        // renderer survive. Both URP's `_BaseColor` and the legacy `_Color` are set.
        _mpb ??= new MaterialPropertyBlock();
        r.GetPropertyBlock(_mpb);
        _mpb.SetColor(BaseColorId, c);
        _mpb.SetColor(ColorId, c);
        r.SetPropertyBlock(_mpb);
    }

    // ----- decals: sprites on copies of the game's particle material -----

    /// Remember the game's own URP particle material (first one wins). Every decal
    /// borrows a copy of it: same shader, compiled by the game itself. Only the texture
    /// and the blending state differ.
    public static void UseParticleMaterial(Material m)
    {
        // Only the first material is kept. A destroyed base compares equal to null, so a later
        // call can replace it. `m` must not be null.
        if (_particleBase != null) return;
        _particleBase = m;
        ModLog.Info($"Effects: ground markers use copies of the game's '{m.name}' ({m.shader?.name}).");
    }

    static Material DecalMaterial(Texture2D tex)
    {
        if (_particleBase == null) return null;
        // Cached by texture name, so two textures with the same name share one material showing
        // whichever texture came first.
        if (DecalMats.TryGetValue(tex.name, out var m) && m != null && !m.WasCollected) return m;
        m = new Material(_particleBase)
        {
            name = "SBM_Decal_" + tex.name,
            hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset,
        };
        foreach (var texProp in new[] { "_BaseMap", "_MainTex" })
            if (m.HasProperty(texProp)) m.SetTexture(texProp, tex);
        foreach (var colProp in new[] { "_BaseColor", "_Color" })
            if (m.HasProperty(colProp)) m.SetColor(colProp, Color.white);
        // Strip emission and soft particles, show both faces, then force plain alpha
        // blending; ForceAlphaBlend logs the state the copy started with.
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
        m.DisableKeyword("_EMISSION");
        if (m.HasProperty("_SoftParticlesEnabled")) m.SetFloat("_SoftParticlesEnabled", 0f);
        m.DisableKeyword("_SOFTPARTICLES_ON");
        if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)CullMode.Off);
        ForceAlphaBlend(m);
        DecalMats[tex.name] = m;
        return m;
    }

    static void ForceAlphaBlend(Material m)
    {
        var before = new StringBuilder();
        foreach (var p in new[]
        {
            "_Surface", "_Blend", "_ColorMode", "_FlipbookBlending", "_SoftParticlesEnabled",
            "_CameraFadingEnabled", "_DistortionEnabled", "_SrcBlend", "_DstBlend", "_ZWrite",
        })
            if (m.HasProperty(p)) before.Append($"{p} {m.GetFloat(p):0.##} ");
        before.Append("keywords: ").Append(string.Join(" ", m.shaderKeywords));
        // Logged once per session, so only the first copy's starting state is reported.
        ModLog.InfoOnce("fx-blend", $"Effects: the smoke material had {before}; copies now use plain alpha blending.");
        if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);          // transparent
        if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);              // alpha
        if (m.HasProperty("_ColorMode")) m.SetFloat("_ColorMode", 0f);      // inherited particle tint (ours stays white)
        if (m.HasProperty("_FlipbookBlending")) m.SetFloat("_FlipbookBlending", 0f);
        if (m.HasProperty("_CameraFadingEnabled")) m.SetFloat("_CameraFadingEnabled", 0f);
        if (m.HasProperty("_DistortionEnabled")) m.SetFloat("_DistortionEnabled", 0f);
        m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
        if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
        foreach (var kw in new[]
        {
            "_ALPHAPREMULTIPLY_ON", "_ALPHAMODULATE_ON", "_COLOROVERLAY_ON", "_COLORCOLOR_ON",
            "_COLORADDSUBDIFF_ON", "_FLIPBOOKBLENDING_ON", "_DISTORTION_ON", "_FADING_ON",
            "_SOFTPARTICLES_ON", "_EMISSION",
        })
            m.DisableKeyword(kw);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        // Queue 3001, one past Transparent, so decals draw after the game's default-queue
        // transparent objects.
        m.renderQueue = (int)RenderQueue.Transparent + 1;
    }

    /// A white square; the texture behind ring and disc shapes.
    static Texture2D WhiteTex => Keep(ref _white, () =>
    {
        var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "SBM_White" };
        var px = new Color[16];
        for (var i = 0; i < 16; i++) px[i] = Color.white;
        t.SetPixels(px);
        t.Apply(false, true);
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return t;
    });

    // ----- vertex-coloured meshes (telegraphs and one-off rings) -----

    /// A flat disc or ring made of code, vertex-coloured white, every UV at the texture's
    /// centre. The outer radius is 0.5; `inner` is the radius of the hole (0 for a
    /// filled disc). Cached per value.
    static Mesh ShapeMesh(float inner)
    {
        // Keyed by inner radius in thousandths. Example: 0.4567 becomes SBM_Ring_457, so radii
        // within 0.0005 share a mesh.
        var key = "SBM_Ring_" + Mathf.RoundToInt(inner * 1000);
        if (ShapeMeshes.TryGetValue(key, out var m) && m != null && !m.WasCollected) return m;
        m = new Mesh { name = key };
        // Holes of radius 0.001 or less count as a filled disc.
        var disc = inner <= 0.001f;
        const int segs = 72;
        // Disc: 72 rim vertices plus a centre vertex at index 72. Ring: 144 vertices, with the
        // outer ones at even indices and the inner ones at odd indices.
        var verts = new Vector3[disc ? segs + 1 : segs * 2];
        var colors = new Color[verts.Length];
        var uvs = new Vector2[verts.Length];
        var tris = new int[segs * (disc ? 3 : 6)];
        for (var i = 0; i < segs; i++)
        {
            var a = i * Mathf.PI * 2f / segs;
            var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
            if (disc) verts[i] = dir * 0.5f;
            else { verts[i * 2] = dir * 0.5f; verts[i * 2 + 1] = dir * inner; }
        }
        if (disc) verts[segs] = Vector3.zero;
        // Every UV samples one texel of the white texture, so the colour comes only from the white
        // vertex colours times the property-block tint.
        for (var i = 0; i < verts.Length; i++) { colors[i] = Color.white; uvs[i] = new Vector2(0.5f, 0.5f); }
        for (var i = 0; i < segs; i++)
        {
            // Wraps to 0 so the last segment closes onto the first.
            var ni = (i + 1) % segs;
            if (disc)
            {
                tris[i * 3] = segs; tris[i * 3 + 1] = ni; tris[i * 3 + 2] = i;
            }
            else
            {
                var o = i * 2; var io = i * 2 + 1; var n = ni * 2; var no = ni * 2 + 1;
                tris[i * 6] = o; tris[i * 6 + 1] = io; tris[i * 6 + 2] = n;
                tris[i * 6 + 3] = n; tris[i * 6 + 4] = io; tris[i * 6 + 5] = no;
            }
        }
        m.vertices = new Il2CppStructArray<Vector3>(verts);
        m.colors = new Il2CppStructArray<Color>(colors);
        m.uv = new Il2CppStructArray<Vector2>(uvs);
        m.triangles = new Il2CppStructArray<int>(tris);
        m.RecalculateNormals();
        m.RecalculateBounds();
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        ShapeMeshes[key] = m;
        return m;
    }

    public static int ShapesSpawned { get; private set; }

    /// A one-off flat circle effect on the ground: telegraph, attack pop, death flash.
    /// Sits Lift (plus `lift`) above the point, grows from size0 to size1 over its life
    /// (or as `grow` reports), fading in and out. A positive thickness makes it a ring.
    public static Shape Ring(string name, Vector3 at, Color color, float life,
        float size0, float size1, float thickness, float fadeIn = 0.08f, float fadeOut = 0.1f,
        Func<float> grow = null, float lift = 0f)
    {
        // DecalMaterial is null until UseParticleMaterial has run; Ring then returns null, and
        // callers must allow for that.
        var mat = DecalMaterial(WhiteTex);      // borrow the game's particle state
        if (mat == null) return null;
        var go = new GameObject(name);
        Place(go);
        go.transform.position = at + Vector3.up * (Lift + lift);
        go.transform.localScale = new Vector3(size0, 1f, size0);
        // Hole radius in mesh units, where the outer radius is 0.5. The band is `thickness` world
        // units wide only at the final size size1; at other sizes it scales with the shape.
        // Example: size1 4, thickness 0.5 gives 0.5 - 0.125 = 0.375. A size1 under 0.2 counts as
        // 0.2, and a thickness of 0 or less gives a filled disc.
        var inner = thickness <= 0 ? 0f : Mathf.Clamp(0.5f - thickness / Mathf.Max(0.2f, size1), 0.05f, 0.49f);
        go.AddComponent<MeshFilter>().sharedMesh = ShapeMesh(inner);
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        // Starts fully transparent; the first tick fades it in.
        SetColor(mr, new Color(color.r, color.g, color.b, 0f));
        var s = new Shape { Go = go, Renderer = mr, Color = color, Born = Time.time, Life = life,
            Size0 = size0, Size1 = size1, FadeIn = fadeIn, FadeOut = fadeOut, Grow = grow };
        Shapes.Add(s);
        ShapesSpawned++;
        return s;
    }

    public static int VisibleShapes()
    {
        var n = 0;
        foreach (var s in Shapes)
            if (s.Renderer != null && !s.Renderer.WasCollected && s.Renderer.isVisible) n++;
        return n;
    }

    static void TickShapes(float now)
    {
        // Walks backwards so RemoveAt never skips an entry.
        for (var i = Shapes.Count - 1; i >= 0; i--)
        {
            var s = Shapes[i];
            var elapsed = now - s.Born;
            // A Life of zero or less removes the shape on its first tick, before it is ever drawn.
            if (s.Go == null || s.Go.WasCollected || elapsed >= s.Life)
            {
                if (s.Go != null && !s.Go.WasCollected) UnityEngine.Object.Destroy(s.Go);
                Shapes.RemoveAt(i);
                continue;
            }
            // Grow replaces time as the size progress and is clamped to 0..1. Unlike decals,
            // shapes grow linearly.
            var u = s.Grow != null ? Mathf.Clamp01(s.Grow()) : (s.Life > 0 ? elapsed / s.Life : 1f);
            var size = Mathf.Lerp(s.Size0, s.Size1, u);
            s.Go.transform.localScale = new Vector3(size, 1f, size);
            // Fade ramps in over FadeIn and out over FadeOut and is clamped to 1 in between.
            // Example with life 1, fadeIn 0.08 and fadeOut 0.1: alpha is half at 0.04 s and again
            // at 0.95 s.
            var fade = Mathf.Min(s.FadeIn > 0 ? elapsed / s.FadeIn : 1f,
                                 s.FadeOut > 0 ? (s.Life - elapsed) / s.FadeOut : 1f);
            SetColor(s.Renderer, new Color(s.Color.r, s.Color.g, s.Color.b, s.Color.a * Mathf.Clamp01(fade)));
        }
    }

    public sealed class Shape
    {
        public GameObject Go;
        public MeshRenderer Renderer;
        public Color Color;
        public float Born, Life, Size0, Size1, FadeIn, FadeOut;
        public Func<float> Grow;
    }

    static Sprite SpriteOf(Texture2D tex)
    {
        if (Sprites.TryGetValue(tex.name, out var s) && s != null && !s.WasCollected && s.texture != null) return s;
        // Pixels per unit equal the texture width, so every sprite is 1 world unit across and
        // localScale is its diameter.
        s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width);
        s.name = tex.name;
        s.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Sprites[tex.name] = s;
        return s;
    }

    /// The default material a sprite renderer gets, found with a throwaway probe
    /// object. The probe object is destroyed; the material asset lives on. Cached.
    public static Material SpriteMaterial()
    {
        if (_spriteMat != null) return _spriteMat;
        var probe = new GameObject("SBM_SpriteProbe");
        _spriteMat = probe.AddComponent<SpriteRenderer>().sharedMaterial;
        // Object.Destroy is deferred to the end of the frame; the material asset outlives the
        // probe.
        UnityEngine.Object.Destroy(probe);
        ModLog.InfoOnce("fx-sprite", $"Effects: ground decals are sprites on '{(_spriteMat != null ? _spriteMat.name + " / " + _spriteMat.shader?.name : "none")}'.");
        return _spriteMat;
    }

    /// Sprite decal lying flat, slightly above the ground, showing the base texture of
    /// `mat`. Grows from size0 to size1 over life (easing out), fades in at birth and out
    /// at the end, optional pulse, optionally follows a position and scales by a factor.
    /// Tinting goes through the sprite colour.
    public static Decal Spawn(string name, Material mat, Vector3 at, Color color, float life,
        float size0, float size1, float fadeIn = 0.08f, float fadeOut = 0.25f, float pulse = 0f,
        Func<Vector3> follow = null, Func<float> scale = null)
    {
        // Only a Texture2D on `_BaseMap` can be drawn; anything else yields no decal.
        var tex = mat != null ? mat.GetTexture("_BaseMap")?.TryCast<Texture2D>() : null;
        if (tex == null) return null;
        var go = new GameObject(name);
        Place(go);
        go.transform.position = at + Vector3.up * Lift;
        // Pitching 90° about X lays the sprite's XY plane flat on XZ, which is why scale z stays
        // 1. The yaw is random per decal.
        go.transform.rotation = Quaternion.Euler(90, UnityEngine.Random.Range(0f, 360f), 0);
        go.transform.localScale = new Vector3(size0, size0, 1f);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = SpriteOf(tex);
        // borrow a copy of the game's own URP particle material with the same texture
        var dm = DecalMaterial(tex);
        // Without a particle base the sprite keeps the default sprite material.
        if (dm != null) sr.sharedMaterial = dm;
        sr.shadowCastingMode = ShadowCastingMode.Off;
        sr.receiveShadows = false;
        // Starts fully transparent; Tick fades it in.
        sr.color = new Color(color.r, color.g, color.b, 0f);
        var d = new Decal { Go = go, Renderer = sr, Color = color, Born = Time.time, Life = life, Size0 = size0,
            Size1 = size1, FadeIn = fadeIn, FadeOut = fadeOut, Pulse = pulse, Follow = follow, Scale = scale };
        Decals.Add(d);
        Spawned++;
        return d;
    }

    /// Parents an effect under the persistent root (made on first use).
    static void Place(GameObject go)
    {
        if (_root == null || _root.WasCollected)
        {
            _root = new GameObject("SpellBrigadeMonsters_Fx");
            UnityEngine.Object.DontDestroyOnLoad(_root);
        }
        // Callers set position after Place, so the false flag moves nothing they rely on.
        go.transform.SetParent(_root.transform, false);
        // match the scene's own monster layer when one is known
        if (Layer >= 0) go.layer = Layer;
    }

    /// Diagnostic: four small flat sprites around the point, one per layer/parent/material
    /// combination. The player reports which show up; the report lists the camera's
    /// culling mask, each sprite's renderer state and the ground below the point.
    public static (List<GameObject> Objs, string Report) Probe(Vector3 at)
    {
        // The caller owns the returned objects and must destroy them; Tick and Clear never track
        // them. Each sprite is 2 units wide at 2.2 units from the point, leaving 0.2 gaps. The
        // ground ray starts 5 units above the point, runs 10 down and skips layer 2.
        var objs = new List<GameObject>();
        var sb = new StringBuilder();
        var sp = SpriteOf(RingTex);
        GameObject Sprite(string name, Vector3 pos, Quaternion rot, Color col)
        {
            var go = new GameObject(name);
            go.transform.position = pos;
            go.transform.rotation = rot;
            go.transform.localScale = new Vector3(2f, 2f, 1f);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sp;
            sr.color = col;
            objs.Add(go);
            return go;
        }
        var a = Sprite("SBM_Probe_DdolDefault", at + new Vector3(-2.2f, Lift, 0), Quaternion.Euler(90, 0, 0), new Color(1, 0.1f, 0.1f));
        if (_root == null || _root.WasCollected) { _root = new GameObject("SpellBrigadeMonsters_Fx"); UnityEngine.Object.DontDestroyOnLoad(_root); }
        a.transform.SetParent(_root.transform, true);
        var b = Sprite("SBM_Probe_SceneMonsterLayer", at + new Vector3(2.2f, Lift, 0), Quaternion.Euler(90, 0, 0), new Color(0.1f, 1, 0.1f));
        if (Layer >= 0) b.layer = Layer;
        var d = Sprite("SBM_Probe_DdolMonsterLayer", at + new Vector3(0f, Lift, 2.2f), Quaternion.Euler(90, 0, 0), new Color(0.2f, 0.4f, 1));
        d.transform.SetParent(_root.transform, true);
        if (Layer >= 0) d.layer = Layer;
        // Yellow: the ring texture on a copy of the game's own particle material.
        var c = Sprite("SBM_Probe_ParticleMat", at + new Vector3(0f, Lift, -2.2f), Quaternion.Euler(90, 0, 0), new Color(1f, 1f, 0.1f));
        var mat = DecalMaterial(RingTex);
        if (mat != null) c.GetComponent<SpriteRenderer>().sharedMaterial = mat;
        var cam = Camera.main;
        // The mask is printed as hex, or as 0 without a main camera.
        sb.Append($"camera culling mask {(cam != null ? cam.cullingMask : 0):X8}, monster layer {Layer}; ");
        foreach (var o in objs)
        {
            var rend = o.GetComponent<Renderer>();
            sb.Append($"{o.name}: pos {o.transform.position}, bounds {rend.bounds.size}, mat {(rend.sharedMaterial != null ? rend.sharedMaterial.name + "/" + rend.sharedMaterial.shader?.name + " q" + rend.sharedMaterial.renderQueue : "none")}; ");
        }
        // What ground lies below the point, and at what height compared with it.
        if (UnityEngine.Physics.Raycast(at + Vector3.up * 5f, Vector3.down, out var hit, 10f, ~UnityEngine.Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore))
            sb.Append($"ground ray hit {hit.collider.name} at y {hit.point.y:0.00} (NavMesh/at y {at.y:0.00})");
        else sb.Append("ground ray hit nothing");
        return (objs, sb.ToString());
    }

    public static string VisibilityOf(List<GameObject> objs)
    {
        var sb = new StringBuilder();
        foreach (var o in objs)
            if (o != null) sb.Append($"{o.name} visible {o.GetComponent<Renderer>().isVisible}; ");
        return sb.ToString();
    }

    public static int VisibleDecals()
    {
        var n = 0;
        foreach (var d in Decals)
            if (d.Renderer != null && !d.Renderer.WasCollected && d.Renderer.isVisible && d.Renderer.color.a > 0.05f) n++;
        return n;
    }

    /// One-shot scale wobble on a transform; a new pulse on the same transform restarts it.
    public static void Pulse(Transform t, Vector3 baseScale, float amount, float life, float peakAt = 0.3f)
    {
        // Restarting keeps the Base recorded by the first pulse, so a different baseScale passed
        // while a pulse is running is ignored.
        foreach (var p in Pulses)
            if (p.T == t) { p.Born = Time.time; p.Life = life; p.Amount = amount; p.PeakAt = peakAt; return; }
        Pulses.Add(new PulseFx { T = t, Base = baseScale, Born = Time.time, Life = life, Amount = amount, PeakAt = peakAt });
    }

    public static void Tick()
    {
        // Driven by Time.time, so effects freeze while the time scale is 0. This must be called
        // every frame for anything to grow, fade or expire.
        var now = Time.time;
        TickShapes(now);
        for (var i = Decals.Count - 1; i >= 0; i--)
        {
            var d = Decals[i];
            var elapsed = now - d.Born;
            // Setting Dead ends a decal early; it is destroyed at the next Tick.
            if (d.Dead || d.Go == null || d.Go.WasCollected || elapsed >= d.Life)
            {
                if (d.Go != null && !d.Go.WasCollected) UnityEngine.Object.Destroy(d.Go);
                Decals.RemoveAt(i);
                continue;
            }
            var u = d.Life > 0 ? elapsed / d.Life : 1f;
            var fade = Mathf.Min(d.FadeIn > 0 ? elapsed / d.FadeIn : 1f,
                                 d.FadeOut > 0 ? (d.Life - elapsed) / d.FadeOut : 1f);
            // `Pulse` is in cycles per second. The factor swings between 0.3 and 1.0 and is at 1.0
            // at birth.
            if (d.Pulse > 0) fade *= 0.65f + 0.35f * Mathf.Cos(elapsed * d.Pulse * Mathf.PI * 2f);
            // Ease-out: 1 - (1 - u)², so halfway through its life the decal is 75% of the way from
            // size0 to size1. Scale multiplies after the easing.
            var size = Mathf.Lerp(d.Size0, d.Size1, 1 - (1 - u) * (1 - u)) * (d.Scale != null ? d.Scale() : 1f);
            d.Go.transform.localScale = new Vector3(size, size, 1f);
            if (d.Follow != null) d.Go.transform.position = d.Follow() + Vector3.up * Lift;
            d.Renderer.color = new Color(d.Color.r, d.Color.g, d.Color.b, d.Color.a * Mathf.Clamp01(fade));
        }
        for (var i = Pulses.Count - 1; i >= 0; i--)
        {
            var p = Pulses[i];
            var t = now - p.Born;
            if (p.T == null || p.T.WasCollected) { Pulses.RemoveAt(i); continue; }
            // The base scale is restored only on normal expiry. A destroyed transform is just
            // dropped.
            if (t >= p.Life) { p.T.localScale = p.Base; Pulses.RemoveAt(i); continue; }
            var u = t / p.Life;
            // The peak is kept inside 0.05..0.95 so neither division by peak nor by (1 - peak) can
            // be by zero.
            var peak = Mathf.Clamp(p.PeakAt, 0.05f, 0.95f);
            // The curve rises as a quarter sine to 1 at the peak, then runs 1.5 half-turns of
            // cosine under a linear decay. That swings below zero, so the transform briefly
            // shrinks under its base, then ends at exactly 0 when u reaches 1. Example with peakAt
            // 0.3 and amount 0.2: at u 0.3 the scale is 1.2 × base; at u 0.65 it is cos(0.75π) ×
            // 0.5 ≈ -0.354, so 0.929 × base.
            var k = u < peak ? Mathf.Sin(u / peak * Mathf.PI * 0.5f)
                             : Mathf.Cos((u - peak) / (1 - peak) * Mathf.PI * 1.5f) * (1 - u) / (1 - peak);
            p.T.localScale = p.Base * (1f + p.Amount * k);
        }
    }

    public static void Clear()
    {
        foreach (var d in Decals)
            if (d.Go != null && !d.Go.WasCollected) UnityEngine.Object.Destroy(d.Go);
        Decals.Clear();
        foreach (var s in Shapes)
            if (s.Go != null && !s.Go.WasCollected) UnityEngine.Object.Destroy(s.Go);
        Shapes.Clear();
        // Running pulses are dropped without restoring scale, so their transforms keep the scale
        // of the last tick.
        Pulses.Clear();
    }

    public sealed class Decal
    {
        public GameObject Go;
        public SpriteRenderer Renderer;
        public Color Color;
        public float Born, Life, Size0, Size1, FadeIn, FadeOut, Pulse;
        public Func<Vector3> Follow;
        public Func<float> Scale;
        public bool Dead;
    }

    private sealed class PulseFx
    {
        public Transform T;
        public Vector3 Base;
        public float Born, Life, Amount, PeakAt;
    }
}
