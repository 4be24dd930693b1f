using System;
using System.Globalization;

namespace SpellBrigadeMonsters.Core;

/// <summary>
/// Speed profile over a stride phase in [0,1). It is zero outside [PushStart, SlideEnd), rises
/// quadratically to 1 at AirStart, stays flat while airborne, then falls quadratically after
/// AirEnd. Needs PushStart &lt; SlideEnd, otherwise the integral is 0 and _norm is infinite.
/// </summary>
public sealed class MotionCurve
{
    public readonly float PushStart, AirStart, AirEnd, SlideEnd;
    private readonly float _norm;
    private readonly float[] _cumulative;
    private const int Steps = 1024;

    public MotionCurve(float pushStart, float airStart, float airEnd, float slideEnd)
    {
        PushStart = pushStart; AirStart = airStart; AirEnd = airEnd; SlideEnd = slideEnd;
        _cumulative = new float[Steps + 1];
        double acc = 0;
        for (int i = 0; i < Steps; i++)
        {
            // Midpoint rule. _cumulative[i+1] holds the integral from 0 up to (i+1)/Steps.
            acc += Raw((i + 0.5f) / Steps) / Steps;
            _cumulative[i + 1] = (float)acc;
        }
        // Scales the curve to a mean of 1. For Hop the raw integral is 0.1/3 + 0.44 + 0.08/3 =
        // 0.5, so the peak speed is about 2.
        _norm = (float)(1.0 / acc);
        for (int i = 0; i <= Steps; i++) _cumulative[i] *= _norm;
        // Forces an exact end value despite float rounding in the scaling.
        _cumulative[Steps] = 1f;
    }

    /// <summary>Horizontal speed factor at stride phase u, mean 1 over a loop.</summary>
    public float Speed(float u) => Raw(Wrap(u)) * _norm;

    /// <summary>Loop progress at stride phase u: 0 at u=0, 1 at u=1, monotonic.</summary>
    public float Progress(float u)
    {
        // Out-of-range phases clamp here instead of wrapping as Speed does. The upper clamp also
        // keeps i+1 inside the table.
        if (u <= 0) return 0f;
        if (u >= 1) return 1f;
        float f = u * Steps;
        int i = (int)f;
        float r = f - i;
        return _cumulative[i] + (_cumulative[i + 1] - _cumulative[i]) * r;
    }

    /// <summary>
    /// Fractional part, also for negative phases: -0.25 gives 0.75.
    /// </summary>
    private static float Wrap(float u) => u - MathF.Floor(u);

    private float Raw(float u)
    {
        if (u < PushStart || u >= SlideEnd) return 0f;
        if (u < AirStart) { float t = (u - PushStart) / (AirStart - PushStart); return t * t; }
        if (u < AirEnd) return 1f;
        float ts = (u - AirEnd) / (SlideEnd - AirEnd);
        return (1f - ts) * (1f - ts);
    }
}

public static class HopMotion
{
    // Hop schedule: pushoff 0.2-0.3, airborne 0.3-0.74, slide-down 0.74-0.82.
    public static readonly MotionCurve Hop = new(0.2f, 0.3f, 0.74f, 0.82f);
    public static readonly MotionCurve Leap = new(0.4f, 0.47f, 0.82f, 0.87f);
    /// <summary>
    /// Must equal the Hop curve boundaries above.
    /// </summary>
    public const float PushStart = 0.2f, AirStart = 0.3f, AirEnd = 0.74f, SlideEnd = 0.82f;
    /// <summary>
    /// HopFrames / Framerate must equal Period, and LeapFrames / Framerate must equal LeapSeconds.
    /// </summary>
    public const int HopFrames = 28;   // 28 frames at 40 fps = 0.7 s
    public const int LeapFrames = 56;  // 56 frames at 40 fps = 1.4 s
    public const float Framerate = 40f;
    public const float LeapSeconds = 1.4f;
    public const float Period = 0.7f;        // hop cycle
    /// <summary>
    /// Same value as the Leap curve's AirEnd.
    /// </summary>
    public const float LeapLand = 0.82f;
    public static float SpeedFactor(float u) => Hop.Speed(u);

    /// <summary>Phase in [0,1) of a playback displaying frames at Framerate, of a clip of 'frames', offset in its frames.</summary>
    public static float Phase(double time, float framerate, int frames, float offsetFrames = 0f)
    {
        if (frames <= 0 || framerate <= 0) return 0f;
        double p = time * framerate + offsetFrames;
        // At 1 s, 40 fps and 28 frames, p = 40 gives a phase of 0.4286.
        return (float)(p / frames - Math.Floor(p / frames));
    }

    /// <summary>Start of the first whole clip at or after t.</summary>
    public static double NextClipStart(double t, double seconds)
        => seconds <= 0 ? t : Math.Ceiling(t / seconds - 1e-9) * seconds;

    /// <summary>Start of the last whole clip at or before t.</summary>
    public static double LastClipStart(double t, double seconds)
        => seconds <= 0 ? t : Math.Floor(t / seconds + 1e-9) * seconds;
}

/// <summary>
/// Host-authored Leapling order.
/// Format: "SBM-Leap1;netid;x;y;z" - culture-invariant, state-free.
/// </summary>
public readonly struct LeapOrder
{
    public const string Prefix = "SBM-Leap1";
    public readonly ulong NetworkObjectId;
    public readonly float X, Y, Z;

    public LeapOrder(ulong id, float x, float y, float z) { NetworkObjectId = id; X = x; Y = y; Z = z; }

    /// <summary>
    /// "R" round-trips each float exactly. Invariant number text never contains ';', so TryDecode
    /// splits into exactly five fields.
    /// </summary>
    public string Encode()
        => string.Join(";", Prefix, NetworkObjectId.ToString(CultureInfo.InvariantCulture),
                       X.ToString("R", CultureInfo.InvariantCulture), Y.ToString("R", CultureInfo.InvariantCulture),
                       Z.ToString("R", CultureInfo.InvariantCulture));

    public static bool TryDecode(string? s, out LeapOrder order)
    {
        order = default;
        if (s == null) return false;
        var f = s.Split(';');
        if (f.Length != 5 || f[0] != Prefix) return false;
        var inv = CultureInfo.InvariantCulture;
        // NumberStyles.None accepts digits only, with no sign, whitespace or separators.
        if (!ulong.TryParse(f[1], NumberStyles.None, inv, out var id)) return false;
        if (!float.TryParse(f[2], NumberStyles.Float, inv, out var x)) return false;
        if (!float.TryParse(f[3], NumberStyles.Float, inv, out var y)) return false;
        if (!float.TryParse(f[4], NumberStyles.Float, inv, out var z)) return false;
        // Float style parses infinity and NaN text, so they are rejected here.
        if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z)) return false;
        order = new LeapOrder(id, x, y, z);
        return true;
    }
}

public static class LeapPlan
{
    /// <summary>
    /// With the distance inside the band: d = 5 gives 4.2, and d = 10 gives 9.2 capped to 7. A d
    /// below StopShort gives 0.
    /// </summary>
    public const float StopShort = 0.8f;
    public const float MaxLength = 7f;
    /// <summary>Jump length for target distance d, or 0 when out of the strike band.</summary>
    public static float Length(float d, float minDistance, float maxDistance)
        => d < minDistance || d > maxDistance ? 0f : Math.Max(0f, Math.Min(d - StopShort, MaxLength));
}
