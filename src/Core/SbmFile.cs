/*
 * Parses a binary mesh with vertex animation: a 48-byte header with magic, version, counts,
 * framerate, center and scale, then positions, normals, UVs, triangle indices, and 3 bytes per
 * vertex per frame. Parse checks the magic, version, header values and exact total size before
 * reading the body, so the body reads stay inside the buffer. Decode turns one stored byte triple
 * back into an object-space position using Center and Scale.
 */
using System;
using System.IO;

namespace SpellBrigadeMonsters.Core;

public sealed class SbmFile
{
    public const int Version = 1;
    public int VertexCount { get; private set; }
    public int Frames { get; private set; }
    public float Framerate { get; private set; }

    public float LoopSeconds => Frames / Framerate;
    public float[] Center { get; private set; } = new float[3];
    public float[] Scale { get; private set; } = new float[3];

    public static SbmFile Parse(byte[] data)
    {
        using var r = new BinaryReader(new MemoryStream(data));
        // The length check runs before the magic bytes are read, so input shorter than the header
        // is rejected with InvalidDataException.
        if (data.Length < 48 || r.ReadByte() != 'S' || r.ReadByte() != 'B' || r.ReadByte() != 'M' || r.ReadByte() != '1')
        {
            throw new InvalidDataException("not an SBM1 file");
        }
        var f = new SbmFile();
        int version = r.ReadInt32();
        if (version != Version)
        {
            throw new InvalidDataException($"SBM version {version}, expected {Version}");
        }
        f.VertexCount = r.ReadInt32();
        int indexCount = r.ReadInt32();
        f.Frames = r.ReadInt32();
        f.Framerate = r.ReadSingle();
        // The negated comparison also rejects a NaN framerate.
        if (f.VertexCount <= 0 || indexCount <= 0 || indexCount % 3 != 0 || f.Frames <= 0 || !(f.Framerate > 0))
        {
            throw new InvalidDataException("SBM header is invalid");
        }
        // Each vertex takes 32 bytes (12 for position, 12 for normal, 8 for UV), each index 4, and
        // each vertex-frame 3. For example, 2 vertices, 3 indices and 4 frames give 48 + 64 + 12 +
        // 24 = 148.
        long expected = 48L + 32 * (long)f.VertexCount + 4 * (long)indexCount + 3 * (long)f.VertexCount * f.Frames;
        if (data.Length != expected)
        {
            throw new InvalidDataException($"SBM size {data.Length}, expected {expected}");
        }
        f.Center = Floats(r, 3); f.Scale = Floats(r, 3);
        f.Positions = Floats(r, 3 * f.VertexCount);
        f.Normals = Floats(r, 3 * f.VertexCount);
        f.Uvs = Floats(r, 2 * f.VertexCount);
        f.Indices = new int[indexCount];
        for (int i = 0; i < indexCount; i++)
        {
            int v = r.ReadInt32();
            // A single out-of-range index rejects the whole file.
            if (v < 0 || v >= f.VertexCount) throw new InvalidDataException($"index {v} out of range");
            f.Indices[i] = v;
        }
        f.Vat = r.ReadBytes(3 * f.VertexCount * f.Frames);
        return f;
    }

    private static float[] Floats(BinaryReader r, int n)
    {
        var a = new float[n];
        for (int i = 0; i < n; i++) a[i] = r.ReadSingle();
        return a;
    }

    public float[] Positions { get; private set; } = Array.Empty<float>();
    public float[] Normals { get; private set; } = Array.Empty<float>();
    public float[] Uvs { get; private set; } = Array.Empty<float>();
    public int[] Indices { get; private set; } = Array.Empty<int>();
    public byte[] Vat { get; private set; } = Array.Empty<byte>();

    /// <summary>Decoded object-space position of one vertex at one frame.</summary>
    public (float x, float y, float z) Decode(int frame, int vertex)
    {
        // The data is frame-major, 3 bytes per vertex. For example, frame 2, vertex 5 with
        // VertexCount 10 gives 3 * 25 = 75. Arguments are not range-checked here.
        int o = 3 * (frame * VertexCount + vertex);
        // Byte 0 maps to Center - Scale and byte 255 to Center + Scale. For example, center 1 and
        // scale 2 with byte 255 give 3.
        float D(int axis) => Center[axis] + (Vat[o + axis] / 255f * 2f - 1f) * Scale[axis];
        return (D(0), D(1), D(2));
    }

    /// <summary>Top of the mesh above its origin: Center.y + Scale.y.</summary>
    public float Height => Center[1] + Scale[1];
}
