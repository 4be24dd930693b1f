using UnityEngine;

namespace SpellBrigadeMonsters.Game;

/// <summary>
/// Fixed-size ring of the monster's RECENT root positions, each stored with its sample time.
/// Only interval ENDPOINTS are stored; At() interpolates linearly between the two samples
/// around the requested time. 512 slots; once full, the oldest slot is overwritten first.
/// </summary>
internal sealed class RootTrack
{
    private const int Size = 512;

    private readonly double[] _t = new double[Size];
    private readonly Vector3[] _p = new Vector3[Size];
    private int _head;
    private int _count;

    /// <summary>
    /// Leaves stale slots in place; they stay unreachable because Add and At only read through
    /// _count.
    /// </summary>
    public void Clear() => _count = 0;

    /// <summary>
    /// A non-advancing time overwrites the head in place instead of adding a duplicate sample.
    /// </summary>
    public void Add(double t, Vector3 p)
    {
        if (_count > 0 && t <= _t[_head])
        {
            _p[_head] = p;
            return;
        }
        _head = (_head + 1) % Size;
        _t[_head] = t;
        _p[_head] = p;
        if (_count < Size) _count++;
    }

    /// <summary>
    /// Position along the recorded path at time <paramref name="t"/>: linear interpolation within
    /// the straight segment containing it. Before the oldest sample, the oldest sample is returned;
    /// after the newest, the newest sample.
    /// </summary>
    public Vector3 At(double t)
    {
        if (_count == 0) return Vector3.zero;
        var i = _head;
        if (t >= _t[i]) return _p[i];
        for (var k = 1; k < _count; k++)
        {
            // Adding Size keeps the index non-negative when i is 0.
            var j = (i - 1 + Size) % Size;
            if (_t[j] <= t)
            {
                // Add keeps times strictly increasing, so the divisor is never zero; samples at
                // 1.0 and 1.5 with t = 1.2 give n = 0.4.
                var n = (float)((t - _t[j]) / (_t[i] - _t[j]));
                return Vector3.Lerp(_p[j], _p[i], n);
            }
            i = j;
        }
        // t is older than every kept sample, so the oldest is returned.
        return _p[i];
    }
}
