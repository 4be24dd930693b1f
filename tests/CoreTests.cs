/*
 * Checks the mod's core logic directly, without the host: the SBM file reader, FNV-1a ids and
 * free-hash picking, monster stat floors and rounding, wave weights and pack layouts, the hop
 * curve and clip phase, the leap order text, leap length and hitbox fitting. Most cases feed
 * hand-worked numbers and assert exact results. The file cases build a small SBM byte array in
 * Sbm, and each parameter of Sbm can break one rule of the format, so every refusal case differs
 * from the valid file in one field only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SpellBrigadeMonsters.Core;
using Xunit;

namespace SpellBrigadeMonsters.Tests;

public class CoreTests
{
    // A 2-vertex, 2-frame SBM1 file; Center (1,2,3), Scale (0.5,1,2). Frame 1 vertex 0 holds bytes (255,0,255).
    static byte[] Sbm(string magic = "SBM1", int version = 1, int indexCount = 3, float fps = 10f, int index = 1, int trailing = 0)
    {
        // The layout written below is 4 magic bytes, five 4-byte header fields, 6 floats of center
        // and scale, 8 floats per vertex, indexCount ints, then 3 bytes per vertex per frame; with
        // these counts that is 4 + 20 + 24 + 64 + 12 + 12 = 136 bytes.
        const int vc = 2, frames = 2;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        foreach (var c in magic) w.Write((byte)c);
        w.Write(version); w.Write(vc); w.Write(indexCount); w.Write(frames); w.Write(fps);
        foreach (var v in new[] { 1f, 2f, 3f, 0.5f, 1f, 2f }) w.Write(v);
        for (int i = 0; i < 8 * vc; i++) w.Write(0.25f);
        // Only the last index slot gets the index argument, so the default file has indices {0, 0,
        // 1}, and index 2 is out of range because there are only 2 vertices.
        for (int i = 0; i < indexCount; i++) w.Write(i == indexCount - 1 ? index : 0);
        // 3 bytes × 2 vertices × 2 frames = 12 bytes; a nonzero trailing adds bytes past that,
        // which is the wrong-size case.
        var vat = new byte[3 * vc * frames + trailing];
        // Frames are stored one after another, so frame 1 starts at byte 3 × 2 = 6, and bytes 6
        // and 8 are the x and z of its vertex 0.
        vat[6] = 255; vat[8] = 255;
        w.Write(vat);
        return ms.ToArray();
    }

    [Fact]
    public void Parse_ValidFile_ReadsCountsAndDerivedValues()
    {
        var f = SbmFile.Parse(Sbm());
        Assert.Equal(2, f.VertexCount);
        Assert.Equal(2, f.Frames);
        Assert.Equal(new[] { 0, 0, 1 }, f.Indices);
        Assert.Equal(12, f.Vat.Length);
        // LoopSeconds is frames over framerate: 2 / 10 = 0.2 s.
        Assert.Equal(0.2f, f.LoopSeconds, 5);
        Assert.Equal(3f, f.Height);
    }

    [Theory]
    [InlineData("XBM1", 1, 3, 10f, 1, 0)]        // bad magic
    [InlineData("SBM1", 2, 3, 10f, 1, 0)]        // other version
    [InlineData("SBM1", 1, 4, 10f, 1, 0)]        // indexCount not a multiple of 3
    [InlineData("SBM1", 1, 3, float.NaN, 1, 0)]  // NaN framerate
    [InlineData("SBM1", 1, 3, 0f, 1, 0)]         // zero framerate
    [InlineData("SBM1", 1, 3, 10f, 1, 1)]        // wrong size
    [InlineData("SBM1", 1, 3, 10f, 2, 0)]        // index out of range
    public void Parse_Refuses(string magic, int version, int indexCount, float fps, int index, int trailing)
        => Assert.Throws<InvalidDataException>(() => SbmFile.Parse(Sbm(magic, version, indexCount, fps, index, trailing)));

    [Fact]
    public void Parse_RefusesShortData()
        => Assert.Throws<InvalidDataException>(() => SbmFile.Parse(new byte[] { (byte)'S', (byte)'B', (byte)'M', (byte)'1' }));

    [Fact]
    public void Decode_MapsBytesToCenterPlusMinusScale_FrameMajor()
    {
        var f = SbmFile.Parse(Sbm());
        // The first argument is the frame: byte 255 gives center + scale and byte 0 gives center −
        // scale, so frame 1 vertex 0 with bytes (255, 0, 255) gives (1 + 0.5, 2 − 1, 3 + 2) =
        // (1.5, 1, 5).
        Assert.Equal((1.5f, 1f, 5f), f.Decode(1, 0));
        // Frame 0 vertex 1 holds only zero bytes: (1 − 0.5, 2 − 1, 3 − 2) = (0.5, 1, 1).
        Assert.Equal((0.5f, 1f, 1f), f.Decode(0, 1));
    }

    [Theory]
    [InlineData("", 2166136261u)]
    [InlineData("a", 0xE40C292Cu)]
    public void Fnv1a_KnownVectors(string s, uint expected) => Assert.Equal(expected, Ids.Fnv1a(s));

    [Theory]
    [InlineData(0, "")]
    [InlineData(1, "#1")]
    [InlineData(2, "#2")]
    public void PickFreeHash_PerturbsSeedWhileTaken(int takenCount, string suffix)
    {
        // With "seed" taken, the pick moves to "seed#1"; with "seed#1" also taken, it moves to
        // "seed#2". The result is always the FNV-1a of the seed plus the first free suffix.
        var taken = new HashSet<uint>();
        if (takenCount > 0) taken.Add(Ids.Fnv1a("seed"));
        if (takenCount > 1) taken.Add(Ids.Fnv1a("seed#1"));
        uint h = Ids.PickFreeHash("seed", taken);
        Assert.Equal(Ids.Fnv1a("seed" + suffix), h);
        Assert.DoesNotContain(h, taken);
        Assert.NotEqual(0u, h);
    }

    [Fact]
    public void MonsterStats_AppliesFloors()
    {
        // The donor values 0.5, −3, 0.01 and 0.2 all lie below their floors, so each result is the
        // floor itself: health 1, contact damage 0, speed 0.1, XP 1.
        var s = MonsterStats.From(0.5f, -3f, 0.01f, 0.2f, 1f, 1f, 1f, 1f);
        Assert.Equal(1f, s.MaxHealth);
        Assert.Equal(0f, s.ContactDamage);
        Assert.Equal(0.1f, s.Speed);
        Assert.Equal(1f, s.Experience);
    }

    [Theory]
    [InlineData(3f, 2f)]  // 1.5 -> 2
    [InlineData(5f, 3f)]  // 2.5 -> 3, not banker's 2
    public void MonsterStats_RoundsXpHalfAwayFromZero(float donorXp, float expected)
        => Assert.Equal(expected, MonsterStats.From(10, 1, 1, donorXp, 1, 1, 1, 0.5f).Experience);

    /// <summary>
    /// "Pool_99999999999" is too large for an int, and it gives null rather than overflowing.
    /// </summary>
    [Theory]
    [InlineData("EnemySpawnPool_8", 8)]
    [InlineData("Pool_8b", 8)]
    [InlineData("NoDigits", null)]
    [InlineData(null, null)]
    [InlineData("", null)]
    [InlineData("Pool_99999999999", null)]
    public void WaveNumber_TakesLastDigitRun(string? name, int? expected) => Assert.Equal(expected, WaveMix.WaveNumber(name));

    /// <summary>
    /// The weight w makes the monster a given share of the new total, w / (total + w) = share, so w
    /// = total × share / (1 − share): 100 × 0.2 / 0.8 = 25, and with the share capped at 0.9, 100 ×
    /// 0.9 / 0.1 = 900.
    /// </summary>
    [Theory]
    [InlineData(100f, 0.2f, 3, 5, 25f)]
    [InlineData(100f, 0.2f, 3, 2, 0f)]       // before FromWave
    [InlineData(100f, 0.2f, 3, null, 25f)]   // null wave is not gated
    [InlineData(100f, 0.95f, 0, 1, 900f)]    // share capped at 0.9
    [InlineData(100f, 0f, 0, 1, 0f)]
    [InlineData(0f, 0.2f, 0, 1, 0f)]
    public void Weight_SolvesShare(float total, float share, int fromWave, int? wave, float expected)
        => Assert.Equal(expected, WaveMix.Weight(total, share, fromWave, wave), 2);

    [Fact]
    public void PackOffsets_IsDeterministicWithOneOffsetPerExtra()
    {
        var a = WaveMix.PackOffsets(9, 2f, 42);
        Assert.Equal(9, a.Count);
        // The same count, spacing and seed must give the same offsets, so a pack lands in the same
        // layout on every run with that seed.
        Assert.Equal(a, WaveMix.PackOffsets(9, 2f, 42));
    }

    [Fact]
    public void PackOffsets_PlacesRingsAtMultiplesOfSpacing()
    {
        const float spacing = 2f;
        var o = WaveMix.PackOffsets(7, spacing, 7);
        for (int i = 0; i < 7; i++)
        {
            // The first 6 extras fill ring 1 and the 7th starts ring 2; the band 0.9 to 1.15 of
            // the ring radius leaves room for the offsets not lying exactly on their ring.
            int ring = i < 6 ? 1 : 2;
            double r = Math.Sqrt(o[i].X * o[i].X + o[i].Z * o[i].Z);
            Assert.InRange(r, spacing * ring * 0.9 - 1e-4, spacing * ring * 1.15);
        }
    }

    [Theory]
    [InlineData(-0.5f, 0f)]
    [InlineData(1.5f, 1f)]
    public void Progress_ClampsOutsideLoop(float u, float expected) => Assert.Equal(expected, HopMotion.Hop.Progress(u));

    [Fact]
    public void Progress_IsMonotonicAndSpansHopMotion()
    {
        var c = HopMotion.Hop;
        for (int i = 1; i <= 1000; i++) Assert.True(c.Progress(i / 1000f) >= c.Progress((i - 1) / 1000f));
        // Progress runs from 0 at PushStart to 1 at SlideEnd, so the body covers one stride per
        // loop of the clip.
        Assert.Equal(0f, c.Progress(HopMotion.PushStart), 3);
        Assert.Equal(1f, c.Progress(HopMotion.SlideEnd), 3);
    }

    [Theory]
    [InlineData(0.1f)]   // before PushStart
    [InlineData(0.82f)]  // at SlideEnd
    public void Speed_IsZeroOutsideStride(float u) => Assert.Equal(0f, HopMotion.Hop.Speed(u));

    [Fact]
    public void Speed_AveragesOneAndWrapsNegativePhase()
    {
        double sum = 0;
        const int n = 10000;
        // The speed is sampled at 10000 midpoints across one loop, and its mean must be 1, which
        // matches Progress covering exactly 1 between PushStart and SlideEnd.
        for (int i = 0; i < n; i++) sum += HopMotion.Hop.Speed((i + 0.5f) / n);
        Assert.Equal(1.0, sum / n, 2);
        Assert.Equal(HopMotion.Hop.Speed(0.5f), HopMotion.Hop.Speed(-0.5f));
    }

    /// <summary>
    /// Phase takes time × fps plus the offset in frames, wraps it by the frame count, and divides
    /// by that count: 1 × 40 = 40, 40 mod 28 = 12, 12 / 28 ≈ 0.428571; with offset 7, 47 mod 28 =
    /// 19, 19 / 28 ≈ 0.678571. Zero frames or zero fps gives 0.
    /// </summary>
    [Theory]
    [InlineData(1.0, 40f, 28, 0f, 0.428571f)]
    [InlineData(1.0, 40f, 28, 7f, 0.678571f)]
    [InlineData(1.0, 40f, 0, 0f, 0f)]
    [InlineData(1.0, 0f, 28, 0f, 0f)]
    public void Phase_WrapsFrameCount(double time, float fps, int frames, float offset, float expected)
        => Assert.Equal(expected, HopMotion.Phase(time, fps, frames, offset), 5);

    [Fact]
    public void LeapOrder_RoundTripsExactly()
    {
        // ulong.MaxValue and float.Epsilon, the smallest subnormal float, test that the text keeps
        // every bit of the id and of the floats.
        var s = new LeapOrder(ulong.MaxValue, 0.1f, -1234.5678f, float.Epsilon).Encode();
        Assert.True(LeapOrder.TryDecode(s, out var o));
        Assert.Equal(ulong.MaxValue, o.NetworkObjectId);
        Assert.Equal(0.1f, o.X);
        Assert.Equal(-1234.5678f, o.Y);
        Assert.Equal(float.Epsilon, o.Z);
    }

    /// <summary>
    /// The refused cases are, in order: null, another tag version, only four fields, a negative id,
    /// a leading space, a non-number, NaN, and Infinity.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("SBM-Leap2;1;0;0;0")]
    [InlineData("SBM-Leap1;1;0;0")]
    [InlineData("SBM-Leap1;-1;0;0;0")]
    [InlineData("SBM-Leap1; 1;0;0;0")]
    [InlineData("SBM-Leap1;1;x;0;0")]
    [InlineData("SBM-Leap1;1;NaN;0;0")]
    [InlineData("SBM-Leap1;1;0;0;Infinity")]
    public void LeapOrder_RefusesMalformed(string? s) => Assert.False(LeapOrder.TryDecode(s, out _));

    /// <summary>
    /// The cases fit a length of the distance minus 0.8, capped at 7: 5 m gives 4.2 and 10 m gives
    /// 7. A distance outside [min, max], or one that leaves nothing after the 0.8, gives 0.
    /// </summary>
    [Theory]
    [InlineData(5f, 0f, 12f, 4.2f)]
    [InlineData(10f, 0f, 12f, 7f)]    // capped at MaxLength
    [InlineData(1f, 2f, 12f, 0f)]     // below min
    [InlineData(13f, 0f, 12f, 0f)]    // above max
    [InlineData(0.5f, 0f, 12f, 0f)]   // inside band but below StopShort
    public void LeapPlan_Length(float d, float min, float max, float expected)
        => Assert.Equal(expected, LeapPlan.Length(d, min, max), 5);

    [Theory]
    [InlineData(1f, 2f, 0.8f, 1f, 0.425f)]  // height limits the radius
    [InlineData(2f, 0.5f, 1f, 2f, 0.85f)]   // width limits, scaled by 2
    public void HitboxFit_Fit(float h, float l, float w, float scale, float expected)
    {
        var (radius, second) = HitboxFit.Fit(h, l, w, scale);
        Assert.Equal(expected, radius, 5);
        Assert.Equal(expected, second, 5);
    }
}
