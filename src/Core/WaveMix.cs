using System;
using System.Collections.Generic;

namespace SpellBrigadeMonsters.Core;

public static class WaveMix
{
    /// <summary>Trailing wave number of an EnemySpawnPool asset name ("EnemySpawnPool_8" -> 8).</summary>
    public static int? WaveNumber(string? assetName)
    {
        // Takes the last run of digits wherever it sits, so "Pool_8b" gives 8. Returns null when
        // there are no digits or the number exceeds int.
        if (string.IsNullOrEmpty(assetName)) return null;
        int end = assetName.Length - 1;
        while (end >= 0 && !char.IsDigit(assetName[end])) end--;
        if (end < 0) return null;
        int start = end;
        while (start > 0 && char.IsDigit(assetName[start - 1])) start--;
        return int.TryParse(assetName.Substring(start, end - start + 1), out int n) ? n : null;
    }

    /// <summary>
    /// Extra weight W such that, for a roll among 'vanillaTotal' vanilla weight plus W,
    /// this monster is drawn with probability 'share' (capped at 0.9);
    /// 0 before 'fromWave'.
    /// </summary>
    public static float Weight(float vanillaTotal, float share, int fromWave, int? wave)
    {
        if (!(share > 0) || !(vanillaTotal > 0)) return 0f;
        // A null wave is never gated.
        if (wave is int w && w < fromWave) return 0f;
        share = Math.Min(share, 0.9f);
        // Solves W / (vanillaTotal + W) = share, so total 100 with share 0.2 gives 25. The 0.9 cap
        // bounds W at 9 × vanillaTotal.
        return share * vanillaTotal / (1f - share);
    }

    /// <summary>Deterministic ring placement: spawn N goes to ring (N-1)/6+1, angle by position within the ring.</summary>
    public static List<(float X, float Z)> PackOffsets(int extra, float spacing, int seed)
    {
        // The same seed gives the same offsets. The draw order must stay fixed: rotation first,
        // then angle jitter and radius for each spawn.
        var rnd = new System.Random(seed);
        var offsets = new List<(float, float)>();
        double rotation = rnd.NextDouble() * Math.PI * 2;
        for (int i = 0; i < extra; i++)
        {
            int ring = 1 + i / 6;
            int perRing = 6 * ring;
            // Min(6, perRing) is always 6, so each ring holds six 60° slots. Each ring is turned
            // by 0.5 rad per ring plus up to ±0.25 rad of jitter.
            double angle = rotation + (i % 6) * (2 * Math.PI / Math.Min(6, perRing)) + ring * 0.5 + (rnd.NextDouble() - 0.5) * 0.5;
            // The radius spans spacing × ring × [0.9, 1.15).
            double radius = spacing * ring * (0.9 + rnd.NextDouble() * 0.25);
            offsets.Add(((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius)));
        }
        return offsets;
    }
}
