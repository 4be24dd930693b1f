using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SpellBrigadeMonsters.Core;
using UnityEngine;

namespace SpellBrigadeMonsters.Game;

/// <summary>
/// Loads a vertex-baked animated monster (a <c>.sbm</c> file) and turns it into the Unity objects it needs.
/// These are a mesh, the vertex-animation texture, and the materials that play it. Every mesh, texture and
/// material built here carries <see cref="HideFlags.HideAndDontSave"/>. Loaded monsters are cached per name.
/// </summary>
internal static class MonsterAssets
{
    /// <summary>
    /// Failed loads are cached as null too, so a missing file is reported once and never retried.
    /// </summary>
    private static readonly Dictionary<string, Loaded?> Cache = new();

    public sealed class Loaded
    {
        public SbmFile Data = null!;
        public Mesh Mesh = null!;
        public Texture2D Vat = null!;
    }

    /// <summary>The folder the mod's DLL sits in — where every data file (<c>.sbm</c>/<c>.png</c>/<c>.obj</c>) lives.</summary>
    public static string Folder => Path.GetDirectoryName(typeof(MonsterAssets).Assembly.Location) ?? ".";

    /// <summary>Load <c>&lt;name&gt;.sbm</c>, caching the result. <c>null</c> if it's missing.</summary>
    public static Loaded? Load(string name)
    {
        if (Cache.TryGetValue(name, out var cached)) return cached;
        Loaded? result = null;
        var path = Path.Combine(Folder, name + ".sbm");
        if (!File.Exists(path))
        {
            ModLog.Error(name + ".sbm not found next to the DLL (" + Folder + ").");
        }
        else
        {
            ModLog.Step("MonsterAssets: " + name + ".sbm");
            var d = SbmFile.Parse(File.ReadAllBytes(path));
            result = new Loaded { Data = d, Mesh = BuildMesh(name, d), Vat = BuildVat(name, d) };
            ModLog.Info($"{name}: {d.VertexCount} vertices, {d.Indices.Length / 3} triangles, {d.Frames} frames at {d.Framerate:0.#} fps " +
                        $"({d.LoopSeconds:0.00} s loop), {d.Height:0.00} m tall.");
        }
        Cache[name] = result;
        return result;
    }

    private static Mesh BuildMesh(string name, SbmFile d)
    {
        int vc = d.VertexCount;
        var verts = new Il2CppStructArray<Vector3>(vc);
        var normals = new Il2CppStructArray<Vector3>(vc);
        var uv = new Il2CppStructArray<Vector2>(vc);
        for (int i = 0; i < vc; i++)
        {
            // The arrays are flat, with 3 floats per vertex for positions and normals and 2 for
            // UVs. Vertex 2's position is Positions[6..8].
            verts[i] = new Vector3(d.Positions[3 * i], d.Positions[3 * i + 1], d.Positions[3 * i + 2]);
            normals[i] = new Vector3(d.Normals[3 * i], d.Normals[3 * i + 1], d.Normals[3 * i + 2]);
            uv[i] = new Vector2(d.Uvs[2 * i], d.Uvs[2 * i + 1]);
        }
        var tris = new Il2CppStructArray<int>(d.Indices.Length);
        for (int i = 0; i < d.Indices.Length; i++) tris[i] = d.Indices[i];

        var mesh = new Mesh();
        mesh.name = name;
        mesh.vertices = verts;
        mesh.normals = normals;
        mesh.uv = uv;
        mesh.triangles = tris;
        // Bounds takes a full size and Scale holds half-extents, hence the doubling: a Scale of
        // 0.5 gives a box 1 unit wide.
        mesh.bounds = new Bounds(new Vector3(d.Center[0], d.Center[1], d.Center[2]), new Vector3(d.Scale[0] * 2, d.Scale[1] * 2, d.Scale[2] * 2));
        mesh.hideFlags = HideFlags.HideAndDontSave;
        return mesh;
    }

    /// <summary>The baked animation as a texture: one column per vertex, one row per frame.</summary>
    private static Texture2D BuildVat(string name, SbmFile d)
    {
        // Width is the vertex count and height the frame count. The final argument makes it
        // linear, so the baked values aren't colour-converted. RGB24 takes 3 bytes per texel, so
        // Vat must hold VertexCount × Frames × 3 bytes; 500 vertices × 30 frames is 45,000 bytes.
        var tex = new Texture2D(d.VertexCount, d.Frames, TextureFormat.RGB24, false, true);
        tex.name = name + "_move_baked";
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.hideFlags = HideFlags.HideAndDontSave;
        tex.LoadRawTextureData(d.Vat);
        // Drops the CPU-side copy after upload, so this texture's pixels can't be read back
        // afterwards.
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return tex;
    }

    /// <summary>Load a Wavefront OBJ as a mesh. Only <c>v</c>/<c>vt</c>/<c>f</c> records are read, with one <c>vt</c> per <c>v</c>.</summary>
    public static Mesh? Obj(string file)
    {
        var path = Path.Combine(Folder, file);
        if (!File.Exists(path)) { ModLog.Warn(file + " not found next to the DLL."); return null; }
        var pos = new List<Vector3>();
        var uv = new List<Vector2>();
        var tris = new List<int>();
        // Invariant culture keeps the decimal point parsing the same on every system locale.
        var ic = System.Globalization.CultureInfo.InvariantCulture;
        foreach (var line in File.ReadAllLines(path))
        {
            var tok = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tok.Length < 3) continue;
            if (tok[0] == "v") pos.Add(new Vector3(float.Parse(tok[1], ic), float.Parse(tok[2], ic), float.Parse(tok[3], ic)));
            else if (tok[0] == "vt") uv.Add(new Vector2(float.Parse(tok[1], ic), float.Parse(tok[2], ic)));
            else if (tok[0] == "f")
            {
                // OBJ indices start at 1. Only the position index before the first slash is used,
                // and only the first three corners of each face are kept, so faces must be
                // triangles.
                for (int i = 1; i <= 3; i++) tris.Add(int.Parse(tok[i].Split('/')[0], ic) - 1);
            }
        }
        // A UV is looked up by the vertex's own index, so the two counts must match.
        if (pos.Count == 0 || uv.Count != pos.Count || tris.Count == 0)
        {
            ModLog.Error($"{file}: unexpected layout ({pos.Count} v, {uv.Count} vt, {tris.Count / 3} faces).");
            return null;
        }
        var mesh = new Mesh();
        mesh.name = Path.GetFileNameWithoutExtension(file);
        mesh.hideFlags = HideFlags.HideAndDontSave;
        mesh.vertices = new Il2CppStructArray<Vector3>(pos.ToArray());
        mesh.uv = new Il2CppStructArray<Vector2>(uv.ToArray());
        mesh.triangles = new Il2CppStructArray<int>(tris.ToArray());
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Load a <c>.png</c> next to the DLL as a texture.</summary>
    public static Texture2D? Png(string file, bool linear = false)
    {
        var path = Path.Combine(Folder, file);
        if (!File.Exists(path)) { ModLog.Warn(file + " not found next to the DLL."); return null; }
        // The 2×2 size is a placeholder; LoadImage replaces the size and format with the file's.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear: linear);
        var bytes = File.ReadAllBytes(path);
        if (!ImageConversion.LoadImage(tex, bytes)) { ModLog.Error(file + " could not be decoded."); return null; }
        tex.name = Path.GetFileNameWithoutExtension(file);
        tex.hideFlags = HideFlags.HideAndDontSave;
        tex.wrapMode = TextureWrapMode.Clamp;
        return tex;
    }

    /// <summary>
    /// The material a monster's mesh plays with. It is copied from a donor material and given the monster's
    /// animation texture, its optional maps and its baked parameters.
    /// </summary>
    public static Material BuildMaterial(Material donor, string name, Loaded a)
    {
        // Copies the donor's shader and properties, so later changes never touch the donor.
        var m = new Material(donor);
        m.name = name;
        m.hideFlags = HideFlags.HideAndDontSave;
        var d = a.Data;
        m.SetTexture("_AnimationTexture", a.Vat);
        // A map whose PNG is absent keeps the donor's value.
        if (Png(name + ".png") is { } alb) m.SetTexture("_BaseMap", alb);
        if (Png(name + "_em.png") is { } emm) m.SetTexture("_EmissionMap", emm);
        if (Png(name + "_dark.png") is { } darkc) m.SetTexture("_DarkColor", darkc);
        if (Png(name + "_dark_em.png") is { } darke) m.SetTexture("_DarkEmmision", darke);
        m.SetFloat("_Frames", d.Frames);
        m.SetFloat("_Framerate", d.Framerate);
        m.SetFloat("_VertexCount", d.VertexCount);
        m.SetFloat("_AnimationOffset", 0f);
        m.SetVector("_BakedAnimationCenter", new Vector4(d.Center[0], d.Center[1], d.Center[2], 0));
        m.SetVector("_BakedAnimationScale", new Vector4(d.Scale[0], d.Scale[1], d.Scale[2], 0));
        return m;
    }

    /// <summary>Build a clip mesh's material from the main material, swapping in this clip's animation texture and baked parameters.</summary>
    public static Material BuildClipMaterial(Material main, string name, Loaded clip)
    {
        // Starts from the main material, so the clip shares its maps without loading the PNGs
        // again.
        var m = new Material(main);
        m.name = name;
        m.hideFlags = HideFlags.HideAndDontSave;
        var d = clip.Data;
        m.SetTexture("_AnimationTexture", clip.Vat);
        m.SetFloat("_Frames", d.Frames);
        m.SetFloat("_Framerate", d.Framerate);
        m.SetFloat("_VertexCount", d.VertexCount);
        m.SetFloat("_AnimationOffset", 0f);
        m.SetVector("_BakedAnimationCenter", new Vector4(d.Center[0], d.Center[1], d.Center[2], 0));
        m.SetVector("_BakedAnimationScale", new Vector4(d.Scale[0], d.Scale[1], d.Scale[2], 0));
        return m;
    }
}
