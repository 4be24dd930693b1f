/*
 * Gives the Shellsnail enemy a damaging slime trail by cloning the jellyfish enemy's trail
 * component. LookUp searches the network prefab lists for the jellyfish trail prefab and keeps a
 * private, resized copy of its config. The spawn postfix then builds one trail per Shellsnail, and
 * the despawn prefix starts that trail's despawn. Segments requested by these trails are
 * instantiated directly instead of coming from the game's pool, and each gets a purple decal and a
 * birth time. The pool's Release and the segment's HandleDestroy are intercepted so these segments
 * are destroyed rather than pooled. Tick fades segments past the configured lifetime, and Prune
 * drops dictionary entries whose objects were collected.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SpellBrigadeMonsters.Core;
using UnityEngine;
using Unity.Netcode;

namespace SpellBrigadeMonsters.Game;

/// <summary>
/// The Shellsnail leaves a purple trail of slime. We put our own copy of the jellyfish enemy's damage trail on the Shellsnail,
/// made from the jellyfish's own config, found among the game's network prefabs. Segments despawn on our own schedule (settings).
/// </summary>
[HarmonyPatch]
internal static class SnailTrail
{
    private static JellyfishDamageTrail? _trailPrefab;
    private static JellyfishStarterConfiguration? _config;
    /// <summary>
    /// Set only once the prefab lists exist, so a search that ran and found nothing is not
    /// repeated.
    /// </summary>
    private static bool _lookedUp;
    /// <summary>
    /// Placed counts segments created by OwnSegment, and Faded counts segments that Tick expired.
    /// </summary>
    public static int Placed { get; private set; }
    public static int Faded { get; private set; }
    public static int Trails => TrailBySnail.Count;

    public static int LiveOlderThan(float seconds)
    {
        // Born is filled only while KitSelfTest.Active, so this count is zero otherwise.
        int n = 0;
        float now = Time.time;
        foreach (var kv in Born)
            if (now - kv.Value.birth > seconds && kv.Value.seg != null && !kv.Value.seg.WasCollected) n++;
        return n;
    }

    /// <summary>
    /// Returns whether a trail prefab is known. A null network manager or prefab list returns false
    /// without caching, so a later Shellsnail spawn retries the search. The first jellyfish
    /// controller that carries a damage trail is the one used.
    /// </summary>
    private static bool LookUp()
    {
        if (_lookedUp) return _trailPrefab != null;
        var nm = NetworkManager.Singleton;
        var lists = nm != null ? nm.NetworkConfig?.Prefabs?.NetworkPrefabsLists : null;
        if (lists is null) return false;                      // the game's list isn't registered yet, try again later
        _lookedUp = true;
        foreach (var list in lists)
        {
            if (list?.List is null) continue;
            foreach (var p in list.List)
            {
                var jelly = p?.Prefab != null ? p.Prefab.GetComponent<JellyfishEventEnemyController>() : null;
                if (jelly == null || jelly.damageTrailPrefab == null) continue;
                _trailPrefab = jelly.damageTrailPrefab;
                // Prefers the controller's config and falls back to the one on the trail prefab.
                // If both are null, _config stays null and OnSpawn will refuse to build trails.
                var cfg = jelly.config != null ? jelly.config : _trailPrefab.config;
                if (cfg != null)
                {
                    // Works on a copy so the new spawn distance doesn't change the real
                    // jellyfish's trail. DontDestroyOnLoad and HideAndDontSave keep the copy alive
                    // across scene loads.
                    _config = UnityEngine.Object.Instantiate(cfg);
                    _config.name = "Shellsnail trail config";
                    UnityEngine.Object.DontDestroyOnLoad(_config);
                    _config.hideFlags = HideFlags.HideAndDontSave;
                    // Example: a spacing of 1.0 with TrailSize 0.2 gives 0.2, which is raised to
                    // the 0.3 floor.
                    _config.SegmentSpawnDistance = Mathf.Max(0.3f, cfg.SegmentSpawnDistance * ModConfig.TrailSize.Value);
                }
                ModLog.Info($"Snail trail: using the jellyfish trail from {p.Prefab.name} (damage {_trailPrefab.damage:0.#} per {_trailPrefab.delayBetweenDamageTicks:0.##} s, " +
                            $"segment every {(cfg != null ? cfg.SegmentSpawnDistance : 0f):0.##} m, segment prefab {(cfg?.JellyfishDamageTrailSegmentPrefab != null ? "found" : "MISSING")}).");
                return true;
            }
        }
        ModLog.Error("Snail trail: no jellyfish trail among the game's network prefabs; the Shellsnail has no trail.");
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyNavigationController), nameof(EnemyNavigationController.OnNetworkSpawn))]
    private static void OnSpawn(EnemyNavigationController __instance)
    {
        try
        {
            // Runs after every enemy's navigation controller spawns on the network, so
            // non-Shellsnail enemies have to leave here.
            if (!ModConfig.TrailEnabled.Value) return;
            var enemy = __instance.GetComponent<Enemy>();
            if (enemy == null || (int)enemy.enemyType != Monsters.Shellsnail.EnemyType) return;
            if (!LookUp() || _config?.JellyfishDamageTrailSegmentPrefab == null) return;
            // Must follow LookUp, because EnsurePool hands _config to any pool it creates.
            EnsurePool(enemy.enemyDifficultyParameters?.runData);
            var t = __instance.transform;
            var trail = UnityEngine.Object.Instantiate(_trailPrefab!, t.position, Quaternion.identity);
            trail.name = "Shellsnail_Trail";
            // Registered before Initialize, so any segment the trail requests is already routed
            // through OwnSegment.
            OurTrails[trail.Pointer] = trail;
            trail.config = _config;
            // Example: a jellyfish damage of 10 with multiplier 1.5 gives 15 per tick.
            trail.damage = _trailPrefab!.damage * ModConfig.TrailDamageMultiplier.Value;
            trail.despawnDelay = ModConfig.TrailSeconds.Value;
            if (enemy.enemyDifficultyParameters != null) trail.Construct(enemy.enemyDifficultyParameters);
            var netObj = __instance.GetComponent<NetworkObject>();
            // Falls back to id 0 when the snail has no NetworkObject.
            trail.Initialize(t, netObj != null ? netObj.NetworkObjectId : 0UL);
            TrailBySnail[__instance.Pointer] = trail;
        }
        catch (Exception e) { ModLog.ErrorThrottled("trail-spawn", e, Time.realtimeSinceStartup, 10f); }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyNavigationController), nameof(EnemyNavigationController.OnNetworkDespawn))]
    private static void OnDespawn(EnemyNavigationController __instance)
    {
        // This is a prefix, so the trail is found before the game tears the snail down. The
        // mapping is removed before StartDespawn, so a throwing despawn leaves no stale entry. The
        // trail stays in OurTrails until Prune finds it collected.
        if (!TrailBySnail.TryGetValue(__instance.Pointer, out var trail)) return;
        TrailBySnail.Remove(__instance.Pointer);
        try { if (trail != null && !trail.WasCollected) trail.StartDespawn(); }
        catch (Exception e) { ModLog.ErrorThrottled("trail-despawn", e, Time.realtimeSinceStartup, 10f); }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(JellyfishDamageTrail), nameof(JellyfishDamageTrail.GetSegmentInstance))]
    private static bool OwnSegment(JellyfishDamageTrail __instance, ref JellyfishDamageTrailSegment __result)
    {
        if (!OurTrails.ContainsKey(__instance.Pointer)) return true;   // another prefab's trail: the game pools as usual
        // Returning false skips the game's method, so a fresh segment replaces the pooled one.
        // Example: with TrailSize 2, both the random scale and the position offset double.
        var seg = UnityEngine.Object.Instantiate(_config!.JellyfishDamageTrailSegmentPrefab);
        seg.name = "Shellsnail_TrailSegment";
        float size = ModConfig.TrailSize.Value;
        seg.randomScale = seg.randomScale * size;
        seg.randomPositionOffset *= size;
        OurSegments[seg.Pointer] = seg;
        // The owning trail is stored with the birth time so Tick can detach the segment from it.
        SegmentAge[seg.Pointer] = (Time.time, __instance);
        Placed++;
        if (KitSelfTest.Active) Born[seg.Pointer] = (Time.time, seg);
        ModLog.InfoOnce("trail-seg", $"Snail trail: first segment placed (lasts {ModConfig.TrailSeconds.Value:0.#} s, size x{size:0.##}).");
        SlimeDecal(seg);
        __result = seg;
        return false;   // our own version: no pool
    }

    /// <summary>
    /// A flat purple decal under the trail bit, so it can be seen against the floor.
    /// It lasts as long as the trail and follows the bit while the bit is alive.
    /// </summary>
    private static void SlimeDecal(JellyfishDamageTrailSegment seg)
    {
        var t = seg.transform;
        var spot = t.position;
        // Example: with VisualScale 1.0, max(0.6, 1.25) = 1.25, and the random factor makes it
        // 1.06 to 1.375.
        float size = Mathf.Max(0.6f, 1.25f * ModConfig.Shellsnail.VisualScale.Value) * UnityEngine.Random.Range(0.85f, 1.1f);
        Fx.Spawn("Shellsnail_Slime", Fx.Transparent("slime", Fx.SlimeTex),
                 spot, new Color(0.88f, 0.30f, 0.78f, 0.62f), ModConfig.TrailSeconds.Value, size * 0.8f, size, 0.12f, 0.5f, 0f, () =>
                 {
                     // The decal follows the segment while it exists; after that, the last seen
                     // position keeps being returned, so the decal stays where the segment was.
                     if (t != null && !t.WasCollected) spot = t.position;
                     return spot;
                 });
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(JellyfishDamageTrail), nameof(JellyfishDamageTrail.DamagePlayer))]
    private static void LogFirstHit(JellyfishDamageTrail __instance)
    {
        if (OurTrails.ContainsKey(__instance.Pointer))
            ModLog.InfoOnce("trail-hit", "Snail trail: first damage tick on a player.");
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(JellyfishTrailSegmentPool), nameof(JellyfishTrailSegmentPool.Release))]
    private static bool KeepOwnSegmentsOutOfPool(JellyfishDamageTrailSegment segment)
    {
        // Segments not created by OwnSegment go to the pool as usual. Removing the entry here
        // means a later HandleDestroy on the same segment runs the game's code.
        if (segment == null || !OurSegments.Remove(segment.Pointer)) return true;
        UnityEngine.Object.Destroy(segment.gameObject);
        return false;
    }

    /// <summary>
    /// The game's own segment pool may be missing on some maps.
    /// So when there is no pool instance, we make one.
    /// </summary>
    private static void EnsurePool(IRunData? runData)
    {
        try
        {
            // Unity defers Awake on a component added to an inactive GameObject. Keeping it
            // inactive lets config and Construct be set before the pool's startup code runs. The
            // log then reports whether activation set Instance.
            if (JellyfishTrailSegmentPool.Instance != null) return;
            var go = new GameObject("SpellBrigadeMonsters_TrailSegmentPool");
            go.SetActive(false);       // until it is configured
            var pool = go.AddComponent<JellyfishTrailSegmentPool>();
            pool.config = _config!;
            if (runData != null) pool.Construct(runData);
            else ModLog.WarnOnce("pool-rundata", "Snail trail: no run data for the segment pool; its setup may fail.");
            go.SetActive(true);
            ModLog.Info("Snail trail: no jellyfish segment pool on this map; made one (" +
                        (JellyfishTrailSegmentPool.Instance != null ? "registered" : "not registered") + ").");
        }
        catch (Exception e) { ModLog.ErrorThrottled("trail-pool", e, Time.realtimeSinceStartup, 10f); }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(JellyfishDamageTrailSegment), nameof(JellyfishDamageTrailSegment.HandleDestroy))]
    private static bool DestroyOwnSegment(JellyfishDamageTrailSegment __instance)
    {
        // Mirrors KeepOwnSegmentsOutOfPool for segments that are destroyed instead of released.
        if (!OurSegments.Remove(__instance.Pointer)) return true;
        UnityEngine.Object.Destroy(__instance.gameObject);
        return false;
    }

    public static void Tick()
    {
        if (SegmentAge.Count == 0) return;
        float now = Time.time, age = ModConfig.TrailSeconds.Value;
        // Expired keys are gathered first because a Dictionary cannot be changed while it is being
        // enumerated. Example: with TrailSeconds 6, a segment born at 10.0 expires once now
        // reaches 16.0.
        foreach (var kv in SegmentAge)
            if (now - kv.Value.birth >= age) Expired.Add(kv.Key);
        foreach (var key in Expired)
        {
            var trail = SegmentAge[key].trail;
            SegmentAge.Remove(key);
            // Segments that are already gone are just dropped from SegmentAge.
            if (!OurSegments.TryGetValue(key, out var seg) || seg == null || seg.WasCollected) continue;
            try
            {
                // Disabling the trigger stops further damage. Removing the segment from the
                // trail's list and damage entries leaves the trail holding no reference to it
                // before the animated despawn starts.
                if (seg.trigger != null) seg.trigger.enabled = false;
                if (trail != null && !trail.WasCollected) { trail.Segments?.Remove(seg); trail.ClearDamageSourceFromEntries(seg); }
                seg.DespawnAnimated();
                Faded++;
            }
            catch (Exception e) { ModLog.ErrorThrottled("trail-expire", e, now, 10f); }
            // Outside the try, so the delayed destroy is still scheduled when the animation step
            // throws.
            UnityEngine.Object.Destroy(seg.gameObject, 2f);
        }
        if (Expired.Count > 0) ModLog.InfoOnce("trail-expire", $"Snail trail: first segment faded after {age:0.#} s.");
        Expired.Clear();
    }

    /// <summary>Drop lookup entries whose trail or segments have gone away.</summary>
    public static void Prune()
    {
        // Each of the three passes collects keys into Gone first and then removes them, so no
        // dictionary is changed while it is being enumerated.
        foreach (var kv in OurTrails) if (kv.Value == null || kv.Value.WasCollected) Gone.Add(kv.Key);
        foreach (var k in Gone) OurTrails.Remove(k);
        Gone.Clear();
        foreach (var kv in OurSegments) if (kv.Value == null || kv.Value.WasCollected) Gone.Add(kv.Key);
        foreach (var k in Gone) OurSegments.Remove(k);
        Gone.Clear();
        foreach (var kv in TrailBySnail) if (kv.Value == null || kv.Value.WasCollected) Gone.Add(kv.Key);
        foreach (var k in Gone) TrailBySnail.Remove(k);
        Gone.Clear();
    }

    public static string DescribeOne()
    {
        // Reports the first live, active segment from Born, so it only finds one while the
        // self-test is active.
        foreach (var kv in Born)
        {
            var seg = kv.Value.seg;
            if (seg != null && !seg.WasCollected && seg.gameObject.activeInHierarchy)
            {
                var sb = new System.Text.StringBuilder();
                sb.Append($"bit at {seg.transform.position}, scale {seg.transform.lossyScale}, age {Time.time - kv.Value.birth:0.0} s; renderers: ");
                foreach (var r in seg.GetComponentsInChildren<Renderer>(true))
                    sb.Append($"{r.name} {r.GetIl2CppType().Name} {(r.enabled && r.gameObject.activeInHierarchy ? "on" : "OFF")} size {r.bounds.size} mat {(r.sharedMaterial != null ? r.sharedMaterial.name : "none")}; ");
                sb.Append(" | ").Append(MonsterFactory.Describe(seg.transform, 0));
                return sb.ToString();
            }
        }
        return "no live trail bit";
    }

    /// <summary>
    /// Maps a Shellsnail's navigation controller pointer to its trail; OnDespawn reads it.
    /// </summary>
    private static readonly Dictionary<IntPtr, JellyfishDamageTrail> TrailBySnail = new();
    /// <summary>
    /// Trail pointers used by the patched trail methods to tell these trails apart from the
    /// jellyfish's own.
    /// </summary>
    private static readonly Dictionary<IntPtr, JellyfishDamageTrail> OurTrails = new();
    /// <summary>
    /// Segments made by OwnSegment that are still awaiting release or destruction.
    /// </summary>
    private static readonly Dictionary<IntPtr, JellyfishDamageTrailSegment> OurSegments = new();
    private static readonly Dictionary<IntPtr, (float birth, JellyfishDamageTrail? trail)> SegmentAge = new();
    /// <summary>
    /// Scratch lists, cleared after each use.
    /// </summary>
    private static readonly List<IntPtr> Expired = new();
    private static readonly Dictionary<IntPtr, (float birth, JellyfishDamageTrailSegment seg)> Born = new();
    private static readonly List<IntPtr> Gone = new();
}
