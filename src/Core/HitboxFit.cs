using System;

namespace SpellBrigadeMonsters.Core;

public static class HitboxFit
{
    /// <summary>(Radius, Height) of a capsule: radius = 0.425 * min(height, max(length, width)) * scale, second value clamped to 0.5 * height * scale.</summary>
    public static (float Radius, float Height) Fit(float height, float length, float width, float scale)
    {
        // Height 1, length 2, width 0.8 and scale 1 give radius 0.425, and a second value of
        // min(0.425, 0.5) = 0.425.
        float radius = 0.425f * Math.Min(height, Math.Max(length, width)) * scale;
        float halfHeight = Math.Min(radius, height * scale * 0.5f);
        return (radius, halfHeight);
    }
}
