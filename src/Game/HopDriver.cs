using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SpellBrigadeMonsters.Core;
using static SpellBrigadeMonsters.Core.Monsters;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace SpellBrigadeMonsters.Game;

/// The frog's leap, driven on the server: after a cooldown a Leapling picks a landing
/// spot toward the nearest player, orders the leap, and the navigator is steered along
/// the leap line while the wave plays.
[HarmonyPatch]
internal static class HopDriver
{
    private sealed class Hopper
    {
        public EnemyNavigationController Nav;
        public float NextLeapAt;
        public bool Leaping;
        public bool Locked;
        public bool TookOff;
        public double Start;
        public Vector3 Target;
        public int Number;
        public int Tries;
        public Vector3 From = Vector3.zero;
        /// Metres the leap was told to cover.
        public float Wanted;
        /// Seconds the drawn frog trails its navigator, read at take-off.
        public float Lag;
        /// When the order went out; a leap that never appears in the wave is abandoned.
        public float OrderedAt;
        /// The wave's u as the last Continue saw it, so a leap the game abandoned
        /// does not later count as a landing.
        public float LastU;
        /// <summary>
        /// A value of -1 means no check is pending. Tick only checks positive values.
        /// </summary>
        public float CheckAt = -1f;
    }

    private static readonly Dictionary<nint, Hopper> Hoppers = new();
    private static readonly List<nint> Dead = new();
    private static int _leaps;
    private static int _gainLogs;
    private static bool _lagLogged;

    /// While set, no new leaps are started.
    public static bool TestHold;

    /// Distance from the navigator to the landing spot when the last leap ended; -1 before any.
    public static float LastAgentMiss { get; private set; } = -1f;
    /// Distance from the drawn Leapling to the landing spot at the last check; -1 before any.
    public static float LastRootMiss { get; private set; } = -1f;
    public static int Checks { get; private set; }

    public static bool LastStillLocked { get; private set; }
    public static bool LastOurLockHeld { get; private set; }
    /// Leaps that ended before their wave, so the count of Checks does not read as the
    /// game landing too early or as frogs dying on their way there.
    public static int EndedEarly { get; private set; }

    /// Test hook: make every Leapling with no leap in flight start one now, using the
    /// test minimum distance.
    public static void LeapSoon()
    {
        TestHold = false;
        _testMin = true;
        foreach (Hopper h in Hoppers.Values)
            if (!h.Leaping) { h.NextLeapAt = 0f; }
    }

    private static bool _testMin;

    /// <summary>
    /// The cooldown is spread by plus or minus 25% so frogs drift out of step. Example: 4 s gives
    /// anywhere from 3 to 5 s.
    /// </summary>
    private static float NextCooldown() =>
        ModConfig.LeapCooldown.Value * UnityEngine.Random.Range(0.75f, 1.25f);

    private static Vector3? NearestPlayer(Vector3 from, out float best)
    {
        best = float.MaxValue;
        Vector3? r = null;
        foreach (Vector3 p in Players.Positions)
        {
            Vector3 d = p - from; d.y = 0f;
            if (d.magnitude < best) { best = d.magnitude; r = p; }
        }
        return r;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyNavigationController), nameof(EnemyNavigationController.OnNetworkSpawn))]
    private static void OnSpawn(EnemyNavigationController __instance)
    {
        try
        {
            if (!__instance.IsServer) return;
            Enemy enemy = __instance.GetComponent<Enemy>();
            if (enemy == null || (int)enemy.enemyType != Leapling.EnemyType) return;
            // The first leap also waits a full cooldown after spawning.
            Hoppers[__instance.Pointer] = new Hopper { Nav = __instance, NextLeapAt = Time.time + NextCooldown() };
        }
        catch (Exception ex) { ModLog.ErrorThrottled("hop-spawn", ex, Time.realtimeSinceStartup); }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyNavigationController), nameof(EnemyNavigationController.OnNetworkDespawn))]
    private static void OnDespawn(EnemyNavigationController __instance)
    {
        // This runs as a prefix, so our movement lock is released before the controller despawns.
        if (!Hoppers.TryGetValue(__instance.Pointer, out Hopper h)) return;
        Hoppers.Remove(__instance.Pointer);
        Unlock(h);
    }

    /// Starts, steers and checks the leaps of every tracked Leapling. Keyed by the
    /// controller's native pointer: the managed wrapper is a fresh cast every lookup,
    /// so reference equality would not find the same leaper twice.
    public static void Tick()
    {
        if (Hoppers.Count == 0) return;
        double t = ShaderClock.Now;
        float now = Time.time;
        bool wantLeap = ModConfig.LeapEnabled.Value;
        foreach (KeyValuePair<nint, Hopper> kv in Hoppers)
        {
            Hopper h = kv.Value;
            // The wrapper can outlive its native object. Keys are only collected here and removed
            // after the loop, because removing from the dictionary while it is being enumerated
            // would throw.
            if (h.Nav == null || h.Nav.WasCollected) { Dead.Add(kv.Key); continue; }   // destroyed: stop tracking
            try
            {
                if (h.Leaping) Continue(h, t, now);
                else if (wantLeap && !TestHold && now >= h.NextLeapAt && Time.timeScale > 0f) TryLeap(h, now);
                // This runs after Continue in the same tick, so a check due right after a landing
                // is not delayed.
                if (h.CheckAt > 0f && now >= h.CheckAt) Check(h);
            }
            catch (Exception ex)
            {
                ModLog.ErrorThrottled("leap", ex, Time.realtimeSinceStartup);
                // A leap that threw is dropped and put on cooldown, so a failing frog does not
                // throw again every frame.
                h.Leaping = false; Unlock(h);
                h.NextLeapAt = now + NextCooldown();
            }
        }
        // Dead is reused between ticks, so it must be emptied once its keys have been removed.
        foreach (nint p in Dead) Hoppers.Remove(p);
        Dead.Clear();
    }

    private static void TryLeap(Hopper h, float now)
    {
        EnemyNavigationController nav = h.Nav;
        // Returning here leaves the cooldown expired, so the leap is retried every tick until the
        // frog is free and at full speed.
        if (nav.IsMovementLocked() || nav.GetSpeedMultiplier() < 0.99f) return;   // slowed or held
        Vector3 root = nav.transform.position;
        Vector3? p = NearestPlayer(root, out float d);
        if (!p.HasValue) return;
        double t0 = FrogMotion.PlanStart(nav.NetworkObjectId);
        if (t0 < 0d) return;     // the wave will not show
        // This is used when the Leapling type has no built stats.
        float gaitSpeed = 2.5f;   // the speed the wave's walk ran at, for the walk distance
        if (MonsterFactory.ByType.TryGetValue(Leapling.EnemyType, out MonsterFactory.Built built))
            gaitSpeed = built.Stats.Speed;
        // The wave starts t0 seconds from now, and the frog keeps walking until then. That wait is
        // clamped to 0..1 s before multiplying by gait speed. Example: start 0.6 s ahead at speed
        // 2.5 gives 1.5 m walked before take-off.
        float walk = Mathf.Clamp((float)(t0 - ShaderClock.Now), 0f, 1f) * gaitSpeed;
        float minD = _testMin && KitSelfTest.Active ? 2.8f : ModConfig.LeapMinDistance.Value;
        // A result of zero or less means no leap fits the distance left after the walk.
        float dist = LeapPlan.Length(d - walk, minD, ModConfig.LeapMaxDistance.Value);
        if (dist <= 0f) return;
        Vector3 toPlayer = p.Value - root; toPlayer.y = 0f;
        // The spot sits along the flat direction to the player, past the walk as well as the leap.
        // Example: 1.5 m walk plus a 6 m leap lands 7.5 m from the root.
        Vector3 land = root + toPlayer.normalized * (walk + dist);
        // This snaps the spot to walkable ground within 1.5 m. Failing returns without touching
        // NextLeapAt, so the leap is tried again next tick.
        if (!NavMesh.SamplePosition(land, out NavMeshHit hit, 1.5f, NavMesh.AllAreas)) return;
        land = hit.position;
        // A wall between the frog and the spot: land just short of it.
        if (NavMesh.Raycast(root, land, out NavMeshHit wall, NavMesh.AllAreas))
        {
            Vector3 toFrog = root - wall.position; toFrog.y = 0f;
            // The spot is pulled 0.4 m back from the wall toward the frog. If the frog stands on
            // the hit point, the direction is undefined and the hit point itself is used.
            land = wall.position + (toFrog.sqrMagnitude > 1e-4f ? toFrog.normalized * 0.4f : Vector3.zero);
            Vector3 w = land - root; w.y = 0f;
            dist = w.magnitude - walk;   // now covered from the ground point
            if (dist < 2f) { return; }   // not worth stopping this close to the wall
        }
        LeapOrder order = new(nav.NetworkObjectId, land.x, land.y, land.z);
        if (!FrogMotion.Order(order, true, out t0)) return;
        LeapNet.Broadcast(order);
        h.Leaping = true;
        h.Locked = h.TookOff = false;
        h.Start = t0;
        h.OrderedAt = now;
        // -1 marks a leap not yet seen in flight. If it ends without being seen, it is not
        // counted.
        h.LastU = -1f;
        h.Target = land;
        h.Number = ++_leaps;
        if (h.Number <= 3)
            ModLog.Info($"Leap {h.Number}: a Leapling charges up to leap " +
                        $"{dist:0.0} m (after walking about {walk:0.0} m) at a player " +
                        $"{d:0.0} m away.");
    }

    private static void Continue(Hopper h, double t, float now)
    {
        // A paused or zero-length frame neither steers nor advances the abandon timer.
        if (Time.deltaTime <= 0f || Time.timeScale <= 0f) return;
        EnemyNavigationController nav = h.Nav;
        double u = FrogMotion.LeapProgress(nav.NetworkObjectId);
        if (u < 0)
        {
            // A wave the game never reported would otherwise keep the nav held.
            if (now - h.OrderedAt > 3f)
            {
                FrogMotion.Cancel(nav.NetworkObjectId);
                h.Leaping = false; Unlock(h);
                h.NextLeapAt = now + NextCooldown();
            }
            return;
        }
        // Values past 1.5 mean the wave is over. A leap that was seen to reach SlideEnd is clamped
        // to 1 and finished below.
        if (u > 1.5)
        {
            // Done. If the leap was still early when last seen, it ended early (a death or
            // an ordered cancel) and is not counted as a landing.
            if (h.LastU < 0f) { h.Leaping = false; Unlock(h); h.NextLeapAt = now + NextCooldown(); return; }   // never seen in flight
            if (h.LastU < HopMotion.Leap.SlideEnd)
            {
                h.Leaping = false; Unlock(h);
                h.NextLeapAt = now + NextCooldown();
                EndedEarly++;
                if (h.Number <= 3 || KitSelfTest.Active)
                    ModLog.Info($"Leap {h.Number}: ended early at u {h.LastU:0.00} (the frog died or the leap was called off); not counted as a landing.");
                return;
            }
            u = 1;
        }
        h.LastU = (float)u;
        // Movement is locked once, on the first tick before the push. The flag keeps later ticks
        // from locking again.
        if (u < HopMotion.Leap.PushStart) { if (!h.Locked) { nav.LockMovement(); h.Locked = true; } return; }   // crouch + flight prep
        float eased = HopMotion.Leap.SlideEnd;
        // This is the first tick past PushStart. Our lock is released, and the leap line is
        // measured from where the frog really stands.
        if (!h.TookOff)
        {
            h.TookOff = true;
            Unlock(h);
            h.From = nav.transform.position;
            h.Lag = SnapshotLag(nav);
            Vector3 w = h.Target - h.From; w.y = 0f;
            h.Wanted = w.magnitude;
            h.Tries = 0;
            if (h.Number <= 2 || KitSelfTest.Active) Diagnose(h, "take-off");
        }
        // Steer the navigator toward the point on the leap line the wave will have reached once
        // the drawn frog's lag has passed, so the drawn frog follows the wave.
        if (u < 0.92)
        {
            float tProg = HopMotion.Leap.Progress((float)Math.Min(u + h.Lag / HopMotion.LeapSeconds, eased));   // eased 0..1 over the wave's horizontal travel
            Vector3 aim = Vector3.Lerp(h.From, h.Target, tProg);
            Vector3 full = nav.GetNavigatorPosition();
            Vector3 d = aim - full;   // navigator-to-point distance
            d.y = 0f;
            if (d.sqrMagnitude > 4e-4f)
            {
                // Each Move is capped at the larger of 2.5 m and 14 m/s times the frame time. At
                // 60 fps that cap is 2.5 m. Gaps under 2 cm (4e-4 squared) are not moved.
                nav.Move(Vector3.ClampMagnitude(d, Mathf.Max(2.5f, 14f * Time.deltaTime)));
                h.Tries++;
            }
            return;
        }
        h.Leaping = false; Unlock(h);
        h.NextLeapAt = now + NextCooldown();
        Vector3 spentV = nav.GetNavigatorPosition() - h.From, left = nav.GetNavigatorPosition() - h.Target;
        spentV.y = left.y = 0f;
        // Steered along the leap line, so how far the navigator came is measured along it.
        float gain = h.Wanted > 0.1f ? Vector3.Dot(spentV, (h.Target - h.From).normalized) : 0f;
        LastAgentMiss = left.magnitude;
        // Because of short-circuiting, _gainLogs only counts leaps not already logged by the first
        // two conditions. Six of those get logged.
        if (h.Number <= 3 || KitSelfTest.Active || _gainLogs++ < 6)
            ModLog.Info($"Leap {h.Number}: {h.Tries} Move calls carried it {gain:0.00} of {h.Wanted:0.00} m, " +
                        $"agent {left.magnitude:0.00} m from the landing spot.");
        // 0.5 s later, a check measures the drawn hitbox's distance from the landing spot.
        h.CheckAt = now + 0.5f;
    }

    private static void Diagnose(Hopper h, string when)
    {
        try
        {
            EnemyNavigationController nav = h.Nav;
            GameObject navGo = nav.GetNavigator()?.GetGameObject();
            NavMeshAgent a = navGo != null ? navGo.GetComponent<NavMeshAgent>() : null;
            ModLog.Info($"Leap {h.Number} {when}: target {h.Target}, GetNavigatorPosition " +
                        $"{nav.GetNavigatorPosition()}, root {nav.transform.position}, " +
                        $"navigator object {(navGo != null ? navGo.name + " at " + navGo.transform.position : "none")}, " +
                        $"agent {(a == null ? "none" : $"enabled {a.enabled}, on mesh {a.isOnNavMesh}, stopped {a.isOnNavMesh && a.isStopped}, " +
                        $"updatePosition {a.updatePosition}, nextPosition {a.nextPosition}")}, " +
                        $"locked {nav.IsMovementLocked()}.");
        }
        catch (Exception ex) { ModLog.Warn("Leap diagnose failed: " + ex.Message); }
    }

    private static float SnapshotLag(EnemyNavigationController nav)
    {
        float lag;
        // The lag is kept within 0..0.6 s. If the read throws, it is taken as 0.
        try { lag = Mathf.Clamp(EnemyNavigationController.SnapshotDelay * nav.SnapshotInterval, 0f, 0.6f); }
        catch { lag = 0f; }
        if (!_lagLogged)
        {
            _lagLogged = true;
            ModLog.Info($"Leap: the drawn Leapling trails its navigator by {lag:0.000} s " +
                        $"(snapshot delay {EnemyNavigationController.SnapshotDelay} x " +
                        $"{nav.SnapshotInterval:0.000} s); the leap steers the navigator " +
                        $"ahead by however far the drawn hitbox trails.");
        }
        return lag;
    }

    private static void Unlock(Hopper h)
    {
        // Only a lock this class took is ever released.
        if (!h.Locked) return;
        h.Locked = false;
        try
        {
            // Only unlock a live nav that still reads locked.
            if (h.Nav != null && !h.Nav.WasCollected && h.Nav.IsMovementLocked()) h.Nav.UnlockMovement();
        }
        catch (Exception ex) { ModLog.ErrorThrottled("leap-unlock", ex, Time.realtimeSinceStartup); }
    }

    private static void Check(Hopper h)
    {
        // This is cleared first, so each landing is checked at most once even when the check is
        // skipped.
        h.CheckAt = -1f;
        EnemyNavigationController nav = h.Nav;
        if (h.Number > 3 && !KitSelfTest.Active) return;   // only Leap 1-3 and the test hop are checked
        Vector3 navOff = nav.GetNavigatorPosition() - h.Target, root = nav.transform.position - h.Target;
        navOff.y = root.y = 0f;
        Checks++;
        // How far the DRAWN frog still is from the ordered spot, half a second
        // after the leap ended.
        LastRootMiss = root.magnitude;
        LastStillLocked = nav.IsMovementLocked();
        LastOurLockHeld = h.Locked;
        ModLog.Info($"Leap {h.Number} check: 0.5 s after landing the pathfinding agent is " +
                    $"{navOff.magnitude:0.00} m and the Leapling {root.magnitude:0.00} m " +
                    $"from the landing spot; movement {(nav.IsMovementLocked() ? (h.Locked ? "still LOCKED by the mod" : "locked by the game (freeze or knockback)") : "free")}.");
    }

    public static void Clear() => Hoppers.Clear();
}
