/*
 * Makes the mod's monsters spawnable and keeps them out of one game path. It adds their prefabs to
 * the spawner's type-to-prefab table and appends weighted entries to each wave's enemy probability
 * list. It spawns extra Leaplings around a spawned one. It also skips the death analytics event
 * when a modded enemy caused the death.
 */
using System;
using HarmonyLib;
using SpellBrigadeMonsters.Core;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace SpellBrigadeMonsters.Game;

[HarmonyPatch]
internal static class SpawnPatches
{
    /// <summary>
    /// AfterSpawn calls SpawnEnemy itself, which re-enters the postfix. This flag stops each pack
    /// member from starting a pack of its own.
    /// </summary>
    private static bool _inPack;

    /// <summary>Into the spawner's prefab table, once the spawner has built it.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemySpawner), nameof(EnemySpawner.CreateEnemyTypeToPrefabDictionary))]
    private static void AfterDictionary(EnemySpawner __instance)
    {
        MonsterFactory.Tick("EnemySpawner.Awake");
        var dict = __instance.enemyTypeToPrefab;
        if (dict is null) return;
        foreach (var kv in MonsterFactory.ByType)
            dict[(EnemyType)kv.Value.Def.EnemyType] = kv.Value.Prefab;
        ModLog.InfoOnce("dict", $"Spawner knows the monsters: {MonsterFactory.ByType.Count} added to its prefab table.");
    }

    /// <summary>Into the in-level pool: our monsters join each wave's enemy probabilities.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(WaveConfiguration), nameof(WaveConfiguration.EnemyProbabilitiesForSelectedWorld), MethodType.Getter)]
    private static void AddToWave(WaveConfiguration __instance, Il2CppSystem.Collections.Generic.List<WaveConfiguration.EnemyProbability>? __result)
    {
        if (__result is null || !MonsterFactory.Ready) return;
        try
        {
            float poolTotal = 0f;
            foreach (var probability in __result)
                if (probability is not null && !Monsters.IsModded((int)probability.Type)) poolTotal += probability.Probability;
            // The wave number is read from the asset name and may be null. WaveMix.Weight receives
            // it as it is.
            int? wave = WaveMix.WaveNumber(__instance.name);
            foreach (var built in MonsterFactory.ByType.Values)
            {
                var config = ModConfig.For(built.Def);
                if (!config.Enabled.Value) continue;
                float weight = WaveMix.Weight(poolTotal, config.SpawnShare.Value, config.FromWave.Value, wave);
                if (weight <= 0f) continue;
                __result.Add(new WaveConfiguration.EnemyProbability { Type = (EnemyType)built.Def.EnemyType, Probability = weight });
            }
        }
        catch (Exception e) { ModLog.ErrorThrottled("wave", e, Time.realtimeSinceStartup, 10f); }
    }

    /// <summary>Leaplings on purpose arrive in packs, we add the other members after the spawning of the first.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemySpawner), nameof(EnemySpawner.SpawnEnemy))]
    private static void AfterSpawn(EnemySpawner __instance, NetworkObject enemy, Vector3 position, EnemySpawnRotation enemySpawnRotation)
    {
        if (_inPack || !MonsterFactory.IsOurs(enemy, out var built) || built.Def != Monsters.Leapling) return;
        // Example: a pack size of 4 spawns 3 extra members. A size of 1 or less adds none.
        int more = ModConfig.LeaplingPackSize.Value - 1;
        if (more <= 0) return;
        _inPack = true;
        try
        {
            float spread = 0.9f * ModConfig.Leapling.VisualScale.Value;   // a bigger model needs a wider spread, so they never overlap
            // A fresh random seed per pack varies the layout from pack to pack.
            foreach (var (dx, dz) in WaveMix.PackOffsets(more, spread, UnityEngine.Random.Range(0, int.MaxValue)))
            {
                var spot = position + new Vector3(dx, 0f, dz);
                // only spawn on the navmesh: sample the real surface within 2 m
                if (NavMesh.SamplePosition(spot, out var hit, 2.0f, NavMesh.AllAreas))
                {
                    spot = hit.position;
                    __instance.SpawnEnemy(enemy, spot, enemySpawnRotation);
                }
            }
        }
        catch (Exception e) { ModLog.ErrorThrottled("pack", e, Time.realtimeSinceStartup, 10f); }
        finally { _inPack = false; }
    }

    /// <summary>Skip the game's death analytics when one of our monsters caused the death.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerHealthContainer), nameof(PlayerHealthContainer.LogPlayerDeathEvent))]
    private static bool SkipModdedDeathAnalytics(DamageInfo damageInfo)
    {
        // TryCast yields null for damage that isn't enemy damage. Returning false skips the game's
        // logging, and only for modded enemy types.
        var enemyInfo = damageInfo?.TryCast<EnemyDamageInfo>();
        return enemyInfo is null || !Monsters.IsModded((int)enemyInfo.EnemyType);
    }
}
