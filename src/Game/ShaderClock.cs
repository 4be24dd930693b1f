using UnityEngine;

namespace SpellBrigadeMonsters.Game;

/// <summary>
/// Which clock the level's shaders run on: the global _Time.y is compared each frame with the
/// previous Time.time and Time.timeSinceLevelLoad, and the clock it tracks collects a vote.
/// After 30 votes the result is fixed and logged.
/// </summary>
internal static class ShaderClock
{
    private static readonly int TimeId = Shader.PropertyToID("_Time");
    /// <summary>
    /// -1 means no sample yet, so the first frame never votes.
    /// </summary>
    private static float _prevTime = -1f;      // previous sample of each clock
    private static float _prevLevel = -1f;
    private static int _votesTime;
    private static int _votesLevel;
    private static bool _logged;

    /// <summary>True while the vote favours Time.time.</summary>
    public static bool UsesTime { get; private set; } = true;

    /// <summary>The active clock's name and the vote tally.</summary>
    public static string Describe => $"shader clock {(UsesTime ? "Time.time" : "timeSinceLevelLoad")} (votes {_votesTime}:{_votesLevel})";

    /// <summary>Seconds on the clock the level's shaders run on.</summary>
    public static double Now => UsesTime ? Time.time : Time.timeSinceLevelLoad;

    public static void Tick()
    {
        if (_votesTime + _votesLevel < 30)
        {
            // Vote only until 30 votes are cast, so later changes cannot flip the result.
            float y = Shader.GetGlobalVector(TimeId).y;
            // Within 0.5 s of each other the two clocks cannot be told apart, so such frames cast
            // no vote.
            if (y > 0f && _prevTime >= 0f && Mathf.Abs(Time.time - Time.timeSinceLevelLoad) > 0.5f)
            {
                // Only a sample close to one clock's previous value votes, for the closer clock.
                float dTime = Mathf.Abs(y - _prevTime);
                float dLevel = Mathf.Abs(y - _prevLevel);
                // A sample more than 0.25 s from both clocks, such as a pause or a jump, casts no
                // vote.
                if (dTime < 0.25f || dLevel < 0.25f)
                {
                    if (dTime <= dLevel) _votesTime++; else _votesLevel++;
                }
            }
            // Ties, including 0:0, favour Time.time.
            UsesTime = _votesTime >= _votesLevel;
            if (!_logged && _votesTime + _votesLevel >= 30)
            {
                _logged = true;
                ModLog.Info($"Shader clock: _Time.y {y:0.000}, Time.time {Time.time:0.000}, timeSinceLevelLoad {Time.timeSinceLevelLoad:0.000}; " +
                            $"votes {_votesTime}:{_votesLevel} -> the hop/leap timing uses {(UsesTime ? "Time.time" : "timeSinceLevelLoad")}.");
            }
        }
        // Stored after the vote, so each frame's _Time.y is compared with the previous frame's
        // clocks.
        _prevTime = Time.time;
        _prevLevel = Time.timeSinceLevelLoad;
    }
}
