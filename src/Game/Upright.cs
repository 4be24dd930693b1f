/*
 * Registers each modded enemy's visual body, apart from Leaplings, when its navigation controller
 * spawns, and drops it on despawn; entries are keyed by native pointer. LateTick measures the
 * angle between each active visual's up and world up. Above MaxTilt, it sets a rotation with no
 * pitch or roll that keeps the horizontal heading. It also prunes entries whose transforms are
 * gone. Nearest and Any answer lookups by monster name, which SporeCloud uses to see whether a
 * Sporecap is alive.
 */
using System.Collections.Generic;
using System.Text;
using SpellBrigadeMonsters.Core;
using HarmonyLib;
using UnityEngine;
using static SpellBrigadeMonsters.Core.Monsters;

namespace SpellBrigadeMonsters.Game;

/// <summary>
/// Keeps mod models standing upright.
///
/// After LateUpdate, every mod model whose visual is tilted more than
/// MaxTilt from vertical is turned upright again, keeping its heading. The
/// first correction of each model logs its transform chain.
/// </summary>
[HarmonyPatch]
internal static class Upright
{
    /// <summary>
    /// Root is the controller's transform and Visual the body child; Logged limits the
    /// transform-chain log to one per model.
    /// </summary>
    private sealed class Mob
    {
        public Transform Root = null!, Visual = null!;
        public GameObject VisualGo = null!;
        public string Name = "";
        public bool Logged;
    }
    private static readonly Dictionary<nint, Mob> Mobs = new Dictionary<nint, Mob>();
    private static readonly List<nint> Dead = new List<nint>();
    /// <summary>
    /// In degrees; the tilt must be strictly above this to be corrected.
    /// </summary>
    public const float MaxTilt = 12f;

    public static float WorstTilt { get; private set; }
    public static int Corrections { get; private set; }
    public static int Count => Mobs.Count;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyNavigationController), nameof(EnemyNavigationController.OnNetworkSpawn))]
    private static void OnSpawn(EnemyNavigationController __instance)
    {
        try
        {
            var enemy = __instance.GetComponent<Enemy>();
            if (enemy == null) return;
            int t = (int)enemy.enemyType;
            // Unmodded types and Leaplings are never tracked.
            if (!Monsters.IsModded(t) || t == Leapling.EnemyType) return;
            MonsterDef? def = null;
            // If several definitions share a type, the last one wins.
            foreach (var d in Monsters.All) if (d.EnemyType == t) def = d;
            if (def == null || enemy.visualsRoot == null) return;
            var body = enemy.visualsRoot.Find(def.Name + "_Visual");
            if (body == null) return;
            // A respawn at the same pointer replaces the earlier entry.
            Mobs[__instance.Pointer] = new Mob { Root = __instance.transform, Visual = body, VisualGo = body.gameObject, Name = def.Name };
        }
        catch (System.Exception e) { ModLog.ErrorThrottled("upright-spawn", e, Time.realtimeSinceStartup); }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyNavigationController), nameof(EnemyNavigationController.OnNetworkDespawn))]
    private static void OnDespawn(EnemyNavigationController __instance)
    {
        Mobs.Remove(__instance.Pointer);
    }

    /// <summary>
    /// Returns the Visual of the closest living mob with this name by horizontal distance, compared
    /// squared. The test is strictly less than max, so a mob exactly at max is not returned; with
    /// no match the result is null.
    /// </summary>
    public static Transform? Nearest(string name, Vector3 at, float max)
    {
        Transform? best = null;
        float bestD = max * max;
        foreach (var kv in Mobs)
        {
            var m = kv.Value;
            if (m.Name != name || m.Root == null || m.Root.WasCollected || m.Visual == null || m.Visual.WasCollected) continue;
            Vector3 d = m.Root.position - at;
            d.y = 0f;
            if (d.sqrMagnitude >= bestD) continue;
            bestD = d.sqrMagnitude;
            best = m.Visual;
        }
        return best;
    }

    public static bool Any(string name)
    {
        // An entry counts here until LateTick prunes it, even after its transforms are gone.
        foreach (var kv in Mobs) if (kv.Value.Name == name) return true;
        return false;
    }

    public static void LateTick()
    {
        if (Mobs.Count == 0) return;
        foreach (var kv in Mobs)
        {
            var m = kv.Value;
            if (m.Visual == null || m.Visual.WasCollected || m.Root == null || m.Root.WasCollected)
            {
                Dead.Add(kv.Key);
                continue;
            }
            // Inactive visuals are skipped but stay tracked.
            if (!m.VisualGo.activeInHierarchy) continue;
            float tilt = Vector3.Angle(m.Visual.up, Vector3.up);
            if (tilt <= MaxTilt) continue;
            // Records only tilts that get corrected and is never reset.
            if (tilt > WorstTilt) WorstTilt = tilt;
            Corrections++;
            if (!m.Logged)
            {
                m.Logged = true;
                ModLog.Warn($"{m.Name} model tilted {tilt:0} deg; set upright again. Transforms: {Chain(m.Visual, m.Root)}");
            }
            // Keep the current heading so the correction does not swivel the model.
            Vector3 fwd = m.Visual.forward;
            fwd.y = 0f;
            // A visual pointing straight up or down has no horizontal forward, so the root's
            // forward is used, then world forward.
            if (fwd.sqrMagnitude < 0.0001f) { fwd = m.Root.forward; fwd.y = 0f; }
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            // LookRotation with world up gives a rotation with zero pitch and roll.
            m.Visual.rotation = Quaternion.LookRotation(fwd.normalized, Vector3.up);
        }
        foreach (var id in Dead) Mobs.Remove(id);
        Dead.Clear();
    }

    private static string Chain(Transform from, Transform root)
    {
        var sb = new StringBuilder();
        // Walk up to the root, or to the top if the root is not above.
        for (var t = from; t != null; t = t.parent)
        {
            sb.Append($"{t.name} local {t.localEulerAngles} world-up tilt {Vector3.Angle(t.up, Vector3.up):0}; ");
            // The root is appended before the walk stops, so it is part of the chain.
            if (t == root) break;
        }
        return sb.ToString();
    }

    public static void Clear()
    {
        Mobs.Clear();
    }
}
