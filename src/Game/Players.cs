/*
 * Caches the world positions of the living players once per frame. The first read in a frame
 * refills a shared list from GameplayPlayerManager, and later reads in the same frame return that
 * same list object, which is empty when there is no manager.
 */
using UnityEngine;

namespace SpellBrigadeMonsters.Game;

/// <summary>
/// The positions of the round's living players, read at most once per frame.
/// </summary>
internal static class Players
{
    private static readonly System.Collections.Generic.List<Vector3> Spots = new();
    /// <summary>
    /// Starts at -1, so the first read always fills the list.
    /// </summary>
    private static int _frame = -1;

    public static System.Collections.Generic.List<Vector3> Positions
    {
        get
        {
            if (_frame == Time.frameCount) return Spots;
            _frame = Time.frameCount;
            Spots.Clear();
            Il2CppSystem.Collections.Generic.List<GameplayPlayer> ps = Singleton<GameplayPlayerManager>.Instance != null ? Singleton<GameplayPlayerManager>.Instance.AlivePlayers : null;
            if (ps != null)
            {
                Il2CppSystem.Collections.Generic.List<GameplayPlayer>.Enumerator pe = ps.GetEnumerator();
                while (pe.MoveNext())
                {
                    GameplayPlayer p = pe.Current;
                    if (p != null) Spots.Add(p.transform.position);
                }
            }
            return Spots;
        }
    }
}
