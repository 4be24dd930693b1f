/*
 * Tracks each Sporecap by network object id from the moment its navigation controller spawns, and
 * Tick drives every tracked cap each frame. On the host, Tick loads the exploding tick's blast
 * through Find. When a living cap first has a player within the trigger range, the host broadcasts
 * the cap's id, starts the wind-up and locks the cap's movement. A peer that receives the id
 * through TryHandle starts the same wind-up. While winding, Swell grows the visual until the end
 * time, then Blow spawns the blast, Restore resets scale and movement, and the host kills the cap;
 * any death also calls SporeCloud.Expect.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using static SpellBrigadeMonsters.Core.Monsters;

namespace SpellBrigadeMonsters.Game;

/// <summary>
/// Sporecap: when a player comes within range on the host, it winds up under a
/// warning circle, swells, then bursts with the exploding tick's blast, which
/// hurts players only, and dies. The host tells the other players so they show
/// the same wind-up.
/// </summary>
[HarmonyPatch]
internal static class SporecapBurst
{
    /// <summary>
    /// Messages are this prefix, a ';' and the cap's network object id in invariant digits, for
    /// example "SBM-Burst1;42".
    /// </summary>
    public const string Prefix = "SBM-Burst1";
    private const int ExplodingTickType = 6;
    /// <summary>
    /// Winding is true from BeginWindUp until Blow or a cancel, and Start and End bound it in
    /// Time.time. Locked means this code locked the movement, so Restore unlocks only that. Done
    /// stops the host from winding the same cap again, and DeathSeen makes Expect fire once per
    /// cap.
    /// </summary>
    private sealed class Cap
    {
        public EnemyNavigationController Nav = null!;
        public EnemyHealthContainer? Health;
        public Transform? Visual;
        public Vector3 BaseScale;
        public bool Winding;
        public float Start, End;
        public bool Locked;
        public bool Done, DeathSeen;
        public GameObject NavGo = null!;
    }
    /// <summary>
    /// Keyed by NetworkObjectId, so the host's broadcast and TryHandle on a peer address the same
    /// cap.
    /// </summary>
    private static readonly Dictionary<ulong, Cap> Caps = new Dictionary<ulong, Cap>();
    private static readonly List<ulong> Gone = new List<ulong>();
    private static GameObject? _blast;
    private static bool _searched;
    /// <summary>
    /// Defaults that Find replaces with the blast's own values when those pass its checks.
    /// </summary>
    private static float _radius = 2.5f, _damage = 30f, _windup = 0.8f;

    public static int Bursts { get; private set; }
    public static int WindUps { get; private set; }
    public static int Cancelled { get; private set; }

    /// <summary>
    /// Only enemies of Sporecap.EnemyType are tracked. Visual is the child named Sporecap.Name +
    /// "_Visual"; when it is absent, BaseScale is one and Swell does nothing. A second spawn with
    /// the same id replaces the entry.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyNavigationController), nameof(EnemyNavigationController.OnNetworkSpawn))]
    private static void OnSpawn(EnemyNavigationController __instance)
    {
        try
        {
            var enemy = __instance.GetComponent<Enemy>();
            if (enemy == null || (int)enemy.enemyType != Sporecap.EnemyType) return;
            Transform? body = enemy.visualsRoot != null ? enemy.visualsRoot.Find(Sporecap.Name + "_Visual") : null;
            Caps[__instance.NetworkObjectId] = new Cap
            {
                Nav = __instance,
                NavGo = __instance.gameObject,
                Health = __instance.GetComponent<EnemyHealthContainer>(),
                Visual = body,
                BaseScale = body != null ? body.localScale : Vector3.one,
            };
        }
        catch (System.Exception e) { ModLog.ErrorThrottled("burst-spawn", e, Time.realtimeSinceStartup); }
    }

    /// <summary>
    /// The exploding tick's death blast, used for the burst, found among the
    /// network prefabs along with its radius, damage and wind-up. Until one is
    /// found, the search is retried rarely.
    /// </summary>
    private static void Find()
    {
        // A blast that is held and not yet collected ends the search at once.
        if (_blast != null && !_blast.WasCollected) return;
        // After the first try, a failed search runs again only on frames divisible by 600, such as
        // 600 and 1200.
        if (_searched && Time.frameCount % 600 != 0) return;
        _searched = true;
        try
        {
            var lists = NetworkManager.Singleton?.NetworkConfig?.Prefabs?.NetworkPrefabsLists;
            // With no network config yet, this returns with _searched already set, so the next try
            // waits for the throttle.
            if (lists == null) return;
            var listIt = lists.GetEnumerator();
            while (listIt.MoveNext())
            {
                if (listIt.Current?.List == null) continue;
                var prefabIt = listIt.Current.List.GetEnumerator();
                while (prefabIt.MoveNext())
                {
                    var p = prefabIt.Current;
                    var e = p?.Prefab != null ? p.Prefab.GetComponent<Enemy>() : null;
                    // The first prefab of the exploding tick's type that has an explosion prefab
                    // wins, and the search returns after it.
                    if (e == null || (int)e.enemyType != ExplodingTickType) continue;
                    var explode = p!.Prefab.GetComponentInChildren<EnemyExplodeOnDeath>(true);
                    if (explode == null || explode.explosionPrefab == null) continue;
                    _blast = explode.explosionPrefab;
                    if (explode.explosionRadius > 0.1f) _radius = explode.explosionRadius;
                    if (explode.explosionDamageOnPlayers > 0f) _damage = explode.explosionDamageOnPlayers;
                    // The wind-up is taken only above 0.2 s and is clamped to 0.5–1.5 s: 0.3
                    // becomes 0.5, 2.0 becomes 1.5, and 0.1 leaves the 0.8 default.
                    if (explode.anticipationDurationBeforeExplosion > 0.2f)
                        _windup = Mathf.Clamp(explode.anticipationDurationBeforeExplosion, 0.5f, 1.5f);
                    ModLog.Info($"Sporecap burst: the exploding tick's blast '{_blast.name}', radius {_radius:0.0} m, {_damage:0} damage on players, wind-up {_windup:0.00} s.");
                    return;
                }
            }
            // Reached only when no prefab matched; the warning is logged once even though the
            // search repeats.
            ModLog.WarnOnce("burst-blast", "Sporecap burst: the exploding tick's blast was not found; Sporecaps do not burst.");
        }
        catch (System.Exception e) { ModLog.ErrorThrottled("burst-find", e, Time.realtimeSinceStartup); }
    }

    public static void Tick()
    {
        if (Caps.Count == 0) return;
        float now = Time.time;
        var nm = NetworkManager.Singleton;
        bool host = nm != null && nm.IsServer;
        // Only the host searches here; a peer calls Find from TryHandle instead.
        if (host && ModConfig.BurstEnabled.Value) Find();
        foreach (var kv in Caps)
        {
            var c = kv.Value;
            // Removal waits until after the loop, since the dictionary is being enumerated. A
            // vanished cap whose death was not seen counts as a death for the cloud probe.
            if (c.Nav == null || c.Nav.WasCollected) { Gone.Add(kv.Key); if (!c.DeathSeen) SporeCloud.Expect(); continue; }
            try
            {
                // A cap counts as dead when its object is inactive or its health is zero or below.
                bool dead = !c.NavGo.activeInHierarchy
                            || (c.Health != null && !c.Health.WasCollected && c.Health.CurrentHealth <= 0f);
                if (dead && !c.DeathSeen) { c.DeathSeen = true; SporeCloud.Expect(); }
                if (c.Winding)
                {
                    // A cap that dies mid-wind-up is cancelled: its scale and movement come back
                    // and no blast is spawned.
                    if (dead) { c.Winding = false; Cancelled++; Restore(c); continue; }
                    Swell(c, now);
                    // Every peer that is winding the cap calls Blow and spawns the blast locally;
                    // the host flag only decides who kills it.
                    if (now >= c.End) Blow(c, kv.Key, host);
                    continue;
                }
                // Triggering runs only on the host, for a living cap that has not burst yet, while
                // bursting is enabled and a blast has been found.
                if (!host || dead || c.Done || !ModConfig.BurstEnabled.Value || _blast == null) continue;
                if (Time.timeScale <= 0f) continue;
                float nearest = NearestPlayer(c.Nav.transform.position);
                // NearestPlayer returns float.MaxValue when there are no players, so an empty list
                // never triggers.
                if (nearest > ModConfig.BurstTriggerRange.Value) continue;
                // Peers begin their own wind-up when this message arrives.
                LeapNet.Broadcast(Prefix + ";" + kv.Key.ToString(CultureInfo.InvariantCulture));
                BeginWindUp(c);
                // Hold still so the visible burst happens where the warning ring is.
                c.Nav.LockMovement();
                c.Locked = true;
            }
            catch (System.Exception e) { ModLog.ErrorThrottled("burst", e, Time.realtimeSinceStartup); }
        }
        foreach (var id in Gone) Caps.Remove(id);
        Gone.Clear();
    }

    /// <summary>
    /// Any payload with the prefix returns true, even with an unknown id or a cap already winding,
    /// so the caller treats it as handled. NumberStyles.None rejects signs and spaces in the id.
    /// </summary>
    public static bool TryHandle(string payload)
    {
        if (!payload.StartsWith(Prefix + ";", System.StringComparison.Ordinal)) return false;
        var p = payload.Split(';');
        if (p.Length >= 2 && ulong.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out ulong id)
            && Caps.TryGetValue(id, out var c) && !c.Winding)
        {
            // Lets a peer load the blast and its radius and wind-up before BeginWindUp uses them.
            Find();
            BeginWindUp(c);
        }
        return true;
    }

    /// <summary>
    /// Opens a window from now to now + _windup and shows a warning circle of the blast radius at
    /// the cap's position for that long.
    /// </summary>
    private static void BeginWindUp(Cap c)
    {
        c.Winding = true;
        c.Start = Time.time;
        c.End = c.Start + _windup;
        WindUps++;
        DangerCircle.Show(c.Nav.transform.position, _radius, _windup, "Sporecap_BurstWarning");
        if (WindUps <= 3) ModLog.Info($"Sporecap winds up to burst ({_windup:0.00} s, blast radius {_radius:0.0} m).");
    }

    private static void Swell(Cap c, float now)
    {
        if (c.Visual == null || c.Visual.WasCollected) return;
        // p is wind-up progress from 0 to 1; the 0.05 s floor on the span keeps the division
        // finite.
        float p = Mathf.Clamp01((now - c.Start) / Mathf.Max(0.05f, c.End - c.Start));
        float wob = Mathf.Sin(p * p * 30f) * 0.06f * p;
        // Example at p = 1: wob = sin(30) × 0.06 ≈ −0.059 and k ≈ 1.35 − 0.059 = 1.291.
        float k = 1f + 0.35f * p * p + wob;
        // x and z use k + wob and y uses k − wob, so at p = 1 the body is about 1.23 wide and 1.35
        // tall.
        c.Visual.localScale = new Vector3(c.BaseScale.x * (k + wob), c.BaseScale.y * (k - wob), c.BaseScale.z * (k + wob));
    }

    private static void Restore(Cap c)
    {
        if (c.Visual != null && !c.Visual.WasCollected) c.Visual.localScale = c.BaseScale;
        // Unlocks only a lock this code made that is still in place.
        if (c.Locked && c.Nav != null && !c.Nav.WasCollected && c.Nav.IsMovementLocked()) c.Nav.UnlockMovement();
        c.Locked = false;
    }

    /// <summary>
    /// Done is set first, so the host never winds this cap up again, even if spawning the blast
    /// throws.
    /// </summary>
    private static void Blow(Cap c, ulong id, bool host)
    {
        c.Winding = false;
        c.Done = true;
        Vector3 at = c.Nav.transform.position;
        try
        {
            if (_blast != null)
            {
                var go = Object.Instantiate(_blast, at, Quaternion.identity);
                var boom = go.GetComponent<Explosion>() ?? go.GetComponentInChildren<Explosion>();
                if (boom != null)
                {
                    var di = new ExplosionDamageInfo();
                    // For example, 30 damage with a multiplier of 1.5 gives 45 to players, and
                    // enemies get 0.
                    float dmg = _damage * ModConfig.BurstDamageMultiplier.Value;
                    di.Damage = dmg;
                    di.DamageOnPlayers = dmg;
                    di.DamageOnEnemies = 0f;
                    di.ExplosionSource = ExplosionSource.Enemy;
                    boom.Explode(di, _radius, ExplosionEffectOnCaster.Ignore);
                }
                else ModLog.WarnOnce("burst-noexp", "Sporecap burst: the blast has no Explosion component.");
            }
            // Counted even when no blast was held to spawn.
            Bursts++;
            if (Bursts <= 3) ModLog.Info($"Sporecap burst {Bursts} at {at}.");
        }
        catch (System.Exception e) { ModLog.ErrorThrottled("burst-blow", e, Time.realtimeSinceStartup); }
        // The cap dies in its burst; only the host kills it.
        Restore(c);
        // Only the host kills the cap, and only if its health is still above zero.
        if (host && c.Health != null && !c.Health.WasCollected && c.Health.CurrentHealth > 0f) c.Health.HealthDepleted(true);
    }

    /// <summary>
    /// Distance on the horizontal plane only: a player straight above or below the cap counts as 0
    /// m away.
    /// </summary>
    private static float NearestPlayer(Vector3 from)
    {
        float best = float.MaxValue;
        foreach (var p in Players.Positions)
        {
            Vector3 d = p - from;
            d.y = 0f;
            best = Mathf.Min(best, d.magnitude);
        }
        return best;
    }

    /// <summary>
    /// Forgets every tracked cap, along with any wind-up in progress.
    /// </summary>
    public static void Clear() { Caps.Clear(); }
}
