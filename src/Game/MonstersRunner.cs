/*
 * Unity component whose Update first retries the monster factory setup, then steps each monster
 * subsystem in a fixed order. Each group runs in its own try and reports to the throttled logger
 * under its own key with a 10-second interval, so an exception in one group does not stop the
 * others. LateUpdate runs the upright and frog late passes in separate try blocks. A config-gated
 * hotkey spawns one of each archetype around the host's player. The Harmony prefixes call the same
 * factory Tick before the NetworkManager starts a host, client or server.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Unity.Netcode;
using SpellBrigadeMonsters.Core;

namespace SpellBrigadeMonsters.Game;

/// <summary>
/// MonoBehaviour that retries the (cheap, guarded) setup until the game's network prefab
/// catalogue exists, and drives the monsters' per-frame updates.
/// Normally the registration happens in a network-start hook first; this loop is the backup.
/// </summary>
public class MonstersRunner : MonoBehaviour
{
    /// <summary>
    /// Pointer constructor needed for a MonoBehaviour injected into Il2Cpp.
    /// </summary>
    public MonstersRunner(IntPtr ptr) : base(ptr) { }

    public void Update()
    {
        float now = Time.realtimeSinceStartup;
        // Cheap after registration on the current manager, so calling it every frame costs little.
        try { MonsterFactory.Tick("first frames"); }
        catch (Exception e) { ModLog.ErrorThrottled("factory", e, now, 10f); }
        try
        {
            // These share one try, so an exception in any of them skips the rest for this frame.
            ShaderClock.Tick();
            LeapNet.EnsureHandler();
            HopDriver.Tick();
            FrogMotion.Tick();
            SnailTrail.Tick();
            SporeCloud.Tick();
            SporecapBurst.Tick();
            UrchinSpines.Tick();
            Fx.Tick();
            // Pruning runs every 300 frames, about five seconds at 60 fps.
            if (Time.frameCount % 300 == 0) SnailTrail.Prune();
        }
        catch (Exception e) { ModLog.ErrorThrottled("hop", e, now, 10f); }
        if (!ModConfig.DebugHotkey.Value) return;
        try { DebugSpawn(); }
        catch (Exception e) { ModLog.ErrorThrottled("debug", e, now, 10f); }
    }

    /// <summary>Ctrl+Shift+M: while in a run as host, spawn one of each archetype near the player.</summary>
    private static void DebugSpawn()
    {
        Keyboard? k = Keyboard.current;
        // The M press is the trigger edge; Ctrl and Shift, on either side, only need to be held.
        if (k == null || !k.mKey.wasPressedThisFrame) return;
        if (!(k.leftCtrlKey.isPressed || k.rightCtrlKey.isPressed) || !(k.leftShiftKey.isPressed || k.rightShiftKey.isPressed)) return;

        var nm = NetworkManager.Singleton;
        var spawner = Singleton<EnemySpawner>.Instance;
        // Only a server with an EnemySpawner present gets past this check.
        if (nm == null || !nm.IsServer || spawner == null) { ModLog.Info("Debug spawn: only the host can spawn, during a run."); return; }

        Il2CppSystem.Collections.Generic.List<GameplayPlayer>? players = Singleton<GameplayPlayerManager>.Instance != null ? Singleton<GameplayPlayerManager>.Instance.AlivePlayers : null;
        GameplayPlayer? me = null;
        if (players != null)
        {
            Il2CppSystem.Collections.Generic.List<GameplayPlayer>.Enumerator pe = players.GetEnumerator();
            while (pe.MoveNext())
            {
                // If several living players belong to this client, the last one in the list is
                // used.
                if (pe.Current != null && pe.Current.OwnerClientId == nm.LocalClientId)
                    me = pe.Current;
            }
        }
        if (me == null) { ModLog.Info("Debug spawn: no living local player."); return; }
        Vector3 origin = me.transform.position;
        int n = 0;
        foreach (MonsterFactory.Built b in MonsterFactory.ByType.Values)
        {
            // Directions are 120° apart starting at 60°: the first archetype at 60°, the second at
            // 180°, the third at 300°, and a fourth would come back to 60°.
            Vector3 dir = Quaternion.Euler(0f, 60f + 120f * n++, 0f) * Vector3.forward;
            Vector3 pos = origin + dir * (b.Def == Monsters.Shellsnail ? 7f : 6f);
            // Snaps to the nearest navmesh point within 3 m; if none is found, the raw position is
            // used.
            if (NavMesh.SamplePosition(pos, out NavMeshHit hit, 3f, NavMesh.AllAreas)) pos = hit.position;
            spawner.SpawnEnemy(b.Prefab, pos, EnemySpawnRotation.OUT_FROM_CENTER);
            ModLog.Info($"Debug spawn: {b.Def.Name} at {pos}.");
        }
    }

    public void LateUpdate()
    {
        // Each late pass has its own try, so the frog pass still runs when the upright pass
        // throws.
        try { Upright.LateTick(); }
        catch (Exception e) { ModLog.ErrorThrottled("upright", e, Time.realtimeSinceStartup, 10f); }
        try { FrogMotion.LateTick(); }
        catch (Exception e) { ModLog.ErrorThrottled("frog-late", e, Time.realtimeSinceStartup, 10f); }
    }

    public void OnApplicationQuit()
    {
        ModLog.Step(ModLog.CleanExit);
    }
}

/// <summary>Harmony hooks on the network-session entrances, so the monsters are registered
/// before a session starts.</summary>
[HarmonyLib.HarmonyPatch]
internal static class NetworkPatches
{
    [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(NetworkManager), "StartHost")]
    private static void BeforeHost() { MonsterFactory.Tick("before StartHost"); }

    [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(NetworkManager), "StartClient")]
    private static void BeforeClient() { MonsterFactory.Tick("before StartClient"); }

    [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(NetworkManager), "StartServer")]
    private static void BeforeServer() { MonsterFactory.Tick("before StartServer"); }
}
