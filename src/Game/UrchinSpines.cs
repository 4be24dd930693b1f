using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using SpellBrigadeMonsters.Core;

namespace SpellBrigadeMonsters.Game
{
    /// <summary>
    /// The Urchin's spines. Each flies as a drawn cluster spike that bursts into shards.
    /// </summary>
    [HarmonyPatch]
    internal static class UrchinSpines
    {
        public const string SpineName = "Urchin_SpineProjectile";
        public const string SpineVisualName = "Urchin_SpineVisual";

        private static Mesh _mesh;
        private static Material _material;
        private static Mesh _spike;
        private static Material _spikeMat;
        private static bool _spikeTried;
        private static Material _shardMat;

        /// <summary>The shards one cluster spike bursts into.</summary>
        public const string ShardName = "Urchin_SpineShard";
        public const string ShardVisualName = "Urchin_ShardVisual";

        private static GameObject _shardPrefab;
        private static GameObject _spinePrefab;
        private static EnemyProjectileConfig _shardConfig;

        /// <summary>Log every spine hit (debug); off by default, the first few are always logged.</summary>
        public static bool Verbose;

        private static Flight _reviving;
        private static int _hitLogs;

        public static int Fired { get; private set; }

        /// <summary>
        /// Turn the Urchin's Spitter shooter into a single cluster-spike launcher.
        /// The spike and its shards are clones of the Spitter's projectile with the
        /// renderers off and a spine mesh drawn in their place, so the prefab keeps everything
        /// the game needs to fly, collide, time out, and deal damage.
        /// </summary>
        public static void Setup(GameObject urchin, Transform holder)
        {
            var shooter = urchin.GetComponentInChildren<EnemyProjectileSpawner>(true);
            if (shooter == null)
            {
                ModLog.Error("Urchin: its Spitter clone has no projectile spawner; it will not shoot spines.");
                return;
            }

            ModLog.Info($"Urchin: Spitter shooter shoots {shooter.amountOfProjectiles} projectile(s), "
                + $"spread {shooter.spread}; now one cluster spike that splits into " +
                $"{ModConfig.UrchinShards.Value}.");
            // One projectile with no spread turns the volley into a single spike.
            shooter.amountOfProjectiles = 1;
            shooter.spread = 0f;

            var cfg = shooter.projectileConfig;
            if (cfg != null)
            {
                ModLog.Info($"Urchin: projectile speed {cfg.speed}, life {cfg.lifeTime} s, "
                    + $"damage {cfg.damage}, radius {cfg.radius}.");
                // Shards derive from the Spitter's projectile. For example, speed 10 and damage 20
                // give 13 and 12; the lifetime is a fixed 1.3 s.
                _shardConfig = new EnemyProjectileConfig
                {
                    speed = cfg.speed * 1.3f,
                    lifeTime = 1.3f,
                    damage = cfg.damage * 0.6f,
                    breakablePropDamage = cfg.breakablePropDamage * 0.6f,
                    radius = cfg.radius * 0.75f,
                };
            }

            var source = shooter.projectilePrefab;
            if (source == null)
            {
                ModLog.Warn("Urchin: the Spitter has no projectile prefab; spines keep the game's look.");
                return;
            }
            ModLog.Info("Urchin: the Spitter's projectile: "
                + MonsterFactory.Describe(source.transform, 0));

            // The spike is drawn at 0.81 of the prefab's visual size and a shard at 0.5. Both keep
            // the prefab's hit radius.
            _spinePrefab = MakeSpine(source, holder, SpineName, SpineVisualName, 0.81f);
            _shardPrefab = MakeSpine(source, holder, ShardName, ShardVisualName, 0.5f);
            shooter.projectilePrefab = _spinePrefab;
            ModLog.Info("Urchin: cluster spike and shard projectiles ready (material shader "
                + (SpineMaterial(null)?.shader?.name ?? "none") + ").");
        }

        /// <summary>The drawn thorn, loaded once (null when it should stay the game's).</summary>
        private static Mesh SpikeModel()
        {
            // The load is tried once only, so a missing model is not looked for again on every
            // spawn.
            if (_spikeTried) return _spike;
            _spikeTried = true;
            _spike = MonsterAssets.Obj("UrchinSpike.obj");
            if (_spike != null)
                ModLog.Info($"Urchin: spike model {_spike.vertexCount} vertices, "
                    + $"{_spike.triangles.Length / 3} triangles.");
            return _spike;
        }

        /// <summary>The thorn's own material: its texture on a copy of the spine material.</summary>
        private static Material SpikeMaterial(Material from)
        {
            if (_spikeMat != null) return _spikeMat;
            var tex = MonsterAssets.Png("UrchinSpike.png", false);
            var basis = SpineMaterial(from);
            // Null results are not cached, so later calls try the texture again.
            if (tex == null || basis == null) return null;
            tex.wrapMode = TextureWrapMode.Repeat;

            _spikeMat = new Material(basis);
            _spikeMat.name = "UrchinSpike";
            // HideAndDontSave keeps the material from being unloaded as unused or saved with a
            // scene.
            _spikeMat.hideFlags = HideFlags.HideAndDontSave;
            foreach (var prop in new[] { "_BaseMap", "_MainTex", "_BaseTexture" })
                if (_spikeMat.HasProperty(prop)) _spikeMat.SetTexture(prop, tex);
            if (_spikeMat.HasProperty("_EmissionMap"))
            {
                _spikeMat.SetTexture("_EmissionMap", tex);
                _spikeMat.SetColor("_EmissionColor", new Color(0.55f, 0.45f, 0.55f));
            }
            if (_spikeMat.HasProperty("_Smoothness")) _spikeMat.SetFloat("_Smoothness", 0.45f);
            // the panels fan out along an axis, so neither face may cull
            if (_spikeMat.HasProperty("_Cull")) _spikeMat.SetFloat("_Cull", 0f);
            _spikeMat.EnableKeyword("_EMISSION");
            return _spikeMat;
        }

        /// <summary>A shard: the cluster spike, glowing a warmer, brighter colour.</summary>
        private static Material ShardMaterial(Material from)
        {
            if (_shardMat != null) return _shardMat;
            var basis = SpikeMaterial(from);
            if (basis == null) return null;
            // This copies the thorn material, so it also gets the thorn texture and culling; only
            // the glow and smoothness differ.
            _shardMat = new Material(basis);
            _shardMat.name = "UrchinSpikeShard";
            _shardMat.hideFlags = HideFlags.HideAndDontSave;
            if (_shardMat.HasProperty("_EmissionColor"))
                _shardMat.SetColor("_EmissionColor", new Color(1.0f, 0.78f, 0.38f));
            if (_shardMat.HasProperty("_Smoothness")) _shardMat.SetFloat("_Smoothness", 0.6f);
            _shardMat.EnableKeyword("_EMISSION");
            return _shardMat;
        }

        /// <summary>
        /// A projectile prefab (clone of the given one) with its renderers off and the
        /// spine mesh in their place. The hit sphere stays the prefab's.
        /// </summary>
        private static GameObject MakeSpine(GameObject source, Transform holder, string name, string visualName, float scale)
        {
            var spine = UnityEngine.Object.Instantiate(source, holder);
            spine.name = name;
            Material original = null;
            foreach (var r in spine.GetComponentsInChildren<Renderer>(true))
            {
                // The first mesh renderer's material is kept as the shader fallback for
                // SpineMaterial.
                if (original == null && r.TryCast<MeshRenderer>() != null && r.sharedMaterial != null)
                    original = r.sharedMaterial;
                // Renderers are only switched off, so every other component the game relies on
                // stays in the prefab.
                r.enabled = false;
            }

            var vis = new GameObject(visualName);
            vis.transform.SetParent(spine.transform, false);
            // The drawn model shares the projectile's layer, so it is culled and lit the same way.
            vis.layer = spine.layer;

            var model = SpikeModel();
            // With the model at spike scale 0.81, this gives 0.648 × 0.648 × 1.053; the cone
            // fallback is scaled evenly to 1.296.
            vis.transform.localScale = model != null
                ? new Vector3(0.8f * scale, 0.8f * scale, 1.3f * scale)
                : new Vector3(scale * 1.6f, scale * 1.6f, scale * 1.6f);
            var mf = vis.AddComponent<MeshFilter>();
            mf.sharedMesh = model ?? SpineMesh();
            var mr = vis.AddComponent<MeshRenderer>();
            bool shard = visualName == ShardVisualName;
            mr.sharedMaterial = model != null
                ? (shard ? ShardMaterial(original) : SpikeMaterial(original)) ?? SpineMaterial(original)
                : SpineMaterial(original);
            // a small thing with a bright core: it should read, not throw a shadow
            mr.shadowCastingMode = ShadowCastingMode.Off;
            AddTrail(vis, scale);

            return spine;
        }

        /// <summary>True when the urchin behind a flight is gone (or never was).</summary>
        private static bool OwnerDead(HealthContainer hc)
        {
            // WasCollected is tested before the object is touched, so a freed owner counts as dead
            // instead of throwing.
            return hc == null || hc.WasCollected || !hc.gameObject.activeInHierarchy || hc.CurrentHealth <= 0f;
        }

        /// <summary>
        /// A living enemy to own a spike in place of a dead urchin: preferably one whose
        /// projectile spawner has a dark effect handler, else one that carries a handler itself.
        /// </summary>
        private static (HealthContainer, DarkEffectHandler)? StandIn()
        {
            var all = Enemy.AllEnemies;
            if (all == null) return null;
            (HealthContainer, DarkEffectHandler)? withOwnHandler = null;
            int seen = 0;
            foreach (var e in all)
            {
                if (e == null) break;
                // At most 41 enemies are examined; a null entry ends the scan.
                if (seen++ > 40) break;
                var hc = e.GetComponent<EnemyHealthContainer>();
                if (OwnerDead(hc)) continue;
                var s = e.GetComponent<EnemyProjectileSpawner>();
                // An enemy whose spawner has a handler wins at once; otherwise the first enemy
                // carrying a handler itself is kept as the answer.
                if (s != null && s.darkEffectHandler != null)
                    return (hc, s.darkEffectHandler);
                if (withOwnHandler == null)
                {
                    var d = e.GetComponent<DarkEffectHandler>() ?? e.GetComponentInChildren<DarkEffectHandler>();
                    if (d != null) withOwnHandler = (hc, d);
                }
            }
            return withOwnHandler;
        }

        /// <summary>Spikes respawned after the game removed them with their dead urchin.</summary>
        public static int Revived { get; private set; }

        public static int EarlySplits { get; private set; }

        /// <summary>True when any live player is within <paramref name="range"/>m of a point.</summary>
        private static bool NearPlayer(Vector3 at, float range)
        {
            foreach (var p in Players.Positions)
            {
                // Only horizontal distance counts, and squared lengths are compared. For example,
                // a range of 3 m compares against 9.
                var d = p - at; d.y = 0f;
                if (d.sqrMagnitude < range * range) return true;
            }
            return false;
        }

        /// <summary>
        /// Respawn a spike the game removed after its urchin died, at the point it had
        /// reached and in its direction, owned by a living stand-in.
        /// </summary>
        private static bool Revive(Flight f)
        {
            if (_spinePrefab == null || f.Config == null || f.Diff == null) return false;
            var stand = StandIn();
            if (stand == null) return false;
            var (owner, dark) = stand.Value;

            var go = UnityEngine.Object.Instantiate(_spinePrefab, f.LastPos,
                Quaternion.LookRotation(f.Dir, Vector3.up));
            go.name = SpineName;
            // The clone takes the prefab's active state, so it is switched on explicitly.
            go.SetActive(true);
            var p = go.GetComponent<EnemyProjectile>();
            if (p == null)
            {
                UnityEngine.Object.Destroy(go);
                return false;
            }
            // _reviving marks the flight during Setup only; the finally clears it even if
            // Construct or Setup throws.
            _reviving = f;
            try
            {
                // Construct comes before Setup, in the same order as the shards in Split.
                p.Construct(f.Diff);
                p.Setup(f.Config, f.Dir, owner, dark, f.OwnerId);
            }
            finally { _reviving = null; }

            // the cap: once past its lifetime it is ours to pop
            Live.Add((go, Time.time + f.Config.lifeTime + 1f));
            Revived++;
            if (Revived <= 2)
                ModLog.Info($"Urchin: its urchin died and the game removed the spike; it carries on "
                    + $"(owner now {owner.name}).");
            return true;
        }

        /// <summary>The spike's own destroy coroutine, to tell its callbacks apart.</summary>
        private static IntPtr DestroyPtr(EnemyProjectile p)
        {
            // The native pointer is compared because two wrappers for the same coroutine need not
            // be the same object; no coroutine gives IntPtr.Zero.
            return p.destroyCoroutine == null
                ? IntPtr.Zero
                : p.destroyCoroutine.Pointer;
        }

        public static int Splits { get; private set; }
        public static int Dropped { get; private set; }
        public static int Shards { get; private set; }

        /// <summary>
        /// The cluster spike's timer ran out: it pops and its shards burst outward
        /// around it. The first split is logged.
        /// </summary>
        private static void Split(Flight f)
        {
            // When Setup found no projectile config or prefab, this returns before popping
            // anything, so the spike keeps its normal end.
            if (_shardPrefab == null || _shardConfig == null) return;
            var at = f.P.transform.position;

            // its own owner, else a living stand-in
            var owner = f.P.healthContainer;
            // WasCollected is tested before GetComponent, so a freed owner or spawner is not used.
            var spawner = owner != null && !owner.WasCollected ? owner.GetComponent<EnemyProjectileSpawner>() : null;
            var dark = spawner != null && !spawner.WasCollected ? spawner.darkEffectHandler : null;
            if (OwnerDead(owner) || dark == null)
            {
                var stand = StandIn();
                if (stand != null)
                {
                    (owner, dark) = stand.Value;
                    if ((object)spawner == null)
                        spawner = owner.GetComponent<EnemyProjectileSpawner>();
                }
            }
            var diff = f.P.enemyDifficultyParameters;
            // The split's own destroy is marked as allowed before it is started, because
            // StartFastDestroy is patched by KeepFast and would otherwise be skipped while the
            // urchin is dead; Keep removes the mark on use.
            Allow.Add(f.P.Pointer);
            f.P.StartFastDestroy(); // the spike ends there even if its owner is alive

            Splits++;
            // Shards need an owner, a dark effect handler and difficulty parameters.
            if (owner == null || owner.WasCollected || dark == null || dark.WasCollected || diff == null)
            {
                ModLog.InfoOnce("urchin-split-orphan",
                    "Urchin: a cluster spike outlived its urchin; it pops without shards.");
                return;
            }

            var count = ModConfig.UrchinShards.Value;
            var flat = f.Dir; flat.y = 0f;
            // A spike flying straight up or down has no horizontal heading, so the ring is laid
            // out from world forward.
            if (flat.sqrMagnitude < 1e-6f) flat = Vector3.forward;
            flat.Normalize();

            for (int i = 0; i < count; i++)
            {
                // The shards are spaced evenly around the vertical axis. For example, 6 shards sit
                // at 0, 60, … 300 degrees, each starting 0.75 m out from the burst.
                var d = Quaternion.Euler(0f, 360f * i / count, 0f) * flat;
                var go = UnityEngine.Object.Instantiate(_shardPrefab, at + d * 0.75f, Quaternion.LookRotation(d, Vector3.up));
                go.name = ShardName;
                go.SetActive(true);
                var p = go.GetComponent<EnemyProjectile>();
                if (p == null) { UnityEngine.Object.Destroy(go); continue; }
                p.Construct(diff);
                // the spike's own owner identity
                p.Setup(_shardConfig, d, owner, dark, f.P.OwnerId);
                Shards++;
                Live.Add((go, Time.time + _shardConfig.lifeTime + 1f));
            }
            Fx.Spawn("Urchin_SplitPop", Fx.Transparent("ring", Fx.RingTex, false, false),
                new Vector3(at.x, at.y - 0.6f, at.z), new Color(1f, 0.45f, 0.8f, 1f),
                0.3f, 0.5f, 2.6f, 0.02f, 0.18f, 0f);
            ModLog.InfoOnce("urchin-split", $"Urchin: first cluster spike split into {count} at {at}.");
        }

        /// <summary>
        /// A spitter's recoil on a volley: one pulse of the nearest urchin,
        /// at most every 0.35 s.
        /// </summary>
        private static void Recoil(Vector3 at)
        {
            var root = Upright.Nearest(Monsters.Urchin.Name, at, 2.5f);
            if (root == null) return;
            float now = Time.time;
            // Puffs are throttled per urchin by its native pointer.
            if (LastPuff.TryGetValue(root.Pointer, out var last) && now - last < 0.35f)
                return;
            LastPuff[root.Pointer] = now;
            // Clearing bounds the table at 256 entries; each urchin may puff once more right
            // after.
            if (LastPuff.Count > 256) LastPuff.Clear();
            float s = ModConfig.Urchin.VisualScale.Value;
            Fx.Pulse(root, new Vector3(s, s, s), 0.18f, 0.32f, 0.12f);
            WindUps++;
            ModLog.InfoOnce("urchin-windup", "Urchin: first recoil puff on a volley.");
        }

        public static int WindUps { get; private set; }

        /// <summary>Destroy calls the game tried that we kept because the urchin is gone.</summary>
        public static int KeptAfterDeath { get; private set; }

        /// <summary>Forget spines well past their planned lifetime.</summary>
        private static void Prune()
        {
            float now = Time.time;
            // Stale keys are gathered first because a dictionary cannot be changed while it is
            // enumerated.
            var stale = new List<IntPtr>();
            foreach (var kv in Ours)
            {
                // A spine is forgotten 5 s after its planned lifetime. All three sets are cleared,
                // so a reused pointer starts fresh.
                if (now - kv.Value.born > kv.Value.life + 5f)
                    stale.Add(kv.Key);
            }
            foreach (var ptr in stale)
            {
                Ours.Remove(ptr);
                Hit.Remove(ptr);
                Allow.Remove(ptr);
            }
        }

        /// <summary>
        /// Records each of our spines as the game sets it up (known by its drawn child); a cluster
        /// spike starts a flight and puffs its urchin, and one that Revive sets up carries its flight on.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnemyProjectile), nameof(EnemyProjectile.Setup))]
        private static void AfterSetup(EnemyProjectile __instance, EnemyProjectileConfig config, Vector3 direction, HealthContainer healthContainer, int ownerId)
        {
            try
            {
                var spine = __instance.transform.Find(SpineVisualName);
                if (spine == null && __instance.transform.Find(ShardVisualName) == null) return;
                var ptr = __instance.Pointer;
                Ours[ptr] = (Time.time, config != null ? config.lifeTime : 0f);
                Fired++;
                // How far the spine's nose is from the direction it was given, in degrees.
                if (direction.sqrMagnitude > 1e-6f) LastAimError = Vector3.Angle(__instance.transform.forward, direction);
                if (spine == null) return;   // a shard: it only flies
                var at = __instance.transform.position;
                if (_reviving != null)
                {
                    // The revived spike keeps its flight, so it still splits on the first one's clock.
                    var r = _reviving;
                    r.P = __instance; r.Go = __instance.gameObject; r.Vis = spine; r.Ptr = ptr;
                    r.Owner = healthContainer; r.LastPos = at; r.Destroy0 = IntPtr.Zero;
                    if (!Flights.Contains(r)) Flights.Add(r);
                    return;
                }
                Flights.Add(new Flight
                {
                    P = __instance, Vis = spine, Go = __instance.gameObject, Dir = direction.normalized, Born = Time.time,
                    Start = at, Destroy0 = DestroyPtr(__instance), Owner = healthContainer, Config = config,
                    Diff = __instance.enemyDifficultyParameters, OwnerId = ownerId, LastPos = at, Ptr = ptr,
                });
                Recoil(at);
            }
            catch (Exception e) { ModLog.ErrorThrottled("spike-setup", e, Time.realtimeSinceStartup, 10f); }
        }

        /// <summary>
        /// Each frame: a cluster spike splits once it has flown its time (sooner near a player), one
        /// that hit something or is being destroyed by the game ends unsplit, and one the game removed
        /// with its dead urchin is carried on.
        /// </summary>
        public static void Tick()
        {
            float now = Time.time;
            float splitAfter = ModConfig.UrchinSplitAfter.Value;
            for (int i = Flights.Count - 1; i >= 0; i--)
            {
                var f = Flights[i];
                if (f.P != null && !f.P.WasCollected)
                {
                    f.LastPos = f.P.transform.position;
                    // A hit, or a destroy the game started and Keep let through, ends the flight
                    // where it is.
                    bool hit = Hit.Contains(f.Ptr);
                    var destroying = DestroyPtr(f.P);
                    if (hit || destroying != IntPtr.Zero)
                    {
                        f.Destroy0 = destroying;
                        Flights.RemoveAt(i);
                        if (hit) Dropped++;
                        continue;
                    }
                    float age = now - f.Born;
                    // Near a player it bursts early, after a tenth of a second of flight.
                    bool near = age < splitAfter && age >= 0.1f && NearPlayer(f.LastPos, 1.5f);
                    if (age < splitAfter && !near) continue;
                    if (near) EarlySplits++;
                    Flights.RemoveAt(i);
                    Split(f);
                    continue;
                }
                // The game removed the spike: after a hit it is done; with its urchin dead it
                // carries on.
                Flights.RemoveAt(i);
                if (Hit.Contains(f.Ptr) || !OwnerDead(f.Owner) || !Revive(f)) Dropped++;
            }
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                var (go, due) = Live[i];
                if (go == null || go.WasCollected) { Live.RemoveAt(i); continue; }
                if (now < due) continue;
                UnityEngine.Object.Destroy(go);
                Live.RemoveAt(i);
            }
            if (Time.frameCount % 300 == 0) Prune();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(EnemyProjectile), "HandleHit")]
        private static void MarkHit(EnemyProjectile __instance, SpellTarget target)
        {
            if (!Ours.TryGetValue(__instance.Pointer, out var flight)) return;
            // This prefix runs before the game's HandleHit, so the pointer is already in Hit by
            // the time any destroy that HandleHit starts reaches Keep.
            Hit.Add(__instance.Pointer);
            // The first 10 hits are always logged; after that only when Verbose is set.
            if (_hitLogs++ < 10 || Verbose)
            {
                string what = target == null || target.WasCollected
                    ? "no target (an obstacle or the floor)"
                    : $"{target.transform.root.name} ({target.spellTargetType})";
                string kind = __instance.transform.Find(ShardVisualName) != null ? "shard" : "cluster spike";
                ModLog.Info($"Urchin: a {kind} hit {what} after {Time.time - flight.born:0.00} s.");
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(EnemyProjectile), "StartFastDestroy")]
        private static bool KeepFast(EnemyProjectile __instance)
        {
            return Keep(__instance, "fast");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(EnemyProjectile), "StartSlowDestroy")]
        private static bool KeepSlow(EnemyProjectile __instance)
        {
            return Keep(__instance, "slow");
        }

        /// <summary>
        /// False (skip the game's destroy) when one of our spines is cut short only
        /// because its urchin died; it has not hit anything and its time is not up.
        /// </summary>
        private static bool Keep(EnemyProjectile p, string kind)
        {
            try
            {
                var ptr = p.Pointer;
                if (!Ours.TryGetValue(ptr, out var flight)) return true;
                // Allow.Remove consumes the mark, so each allowed destroy passes once; a spine
                // that struck something is always let go.
                if (Allow.Remove(ptr) || Hit.Contains(ptr)) return true;
                // Destroys within 0.05 s of the planned lifetime pass. For example, with born 10 s
                // and life 3 s, destroys pass from 12.95 s on.
                if (Time.time - flight.born >= flight.life - 0.05f) return true;
                // A spine is kept only when every earlier test failed and its owner is dead,
                // inactive, collected or at zero health.
                if (!OwnerDead(p.healthContainer)) return true;

                KeptAfterDeath++;
                if (KeptAfterDeath <= 2)
                {
                    string what = p.transform.Find(ShardVisualName) != null ? "shard" : "cluster spike";
                    ModLog.Info($"Urchin: its urchin died; a {what} keeps flying (game's {kind} destroy skipped).");
                }
                return false;
            }
            catch (Exception e)
            {
                // On any exception the game's destroy runs, and the log is throttled to one every
                // 10 s.
                ModLog.ErrorThrottled("spike-keep", e, Time.realtimeSinceStartup, 10f);
                return true;
            }
        }

        /// <summary>A short pink trail behind the spine.</summary>
        private static void AddTrail(GameObject vis, float scale)
        {
            var mat = Fx.SpriteMaterial();
            if (mat == null) return;
            var trail = vis.AddComponent<TrailRenderer>();
            trail.sharedMaterial = mat;
            trail.time = 0.3f;
            trail.minVertexDistance = 0.05f;
            trail.widthMultiplier = 0.2f * scale;
            trail.startColor = new Color(0.9f, 0.4f, 0.9f, 0.85f);
            trail.endColor = new Color(0.9f, 0.3f, 0.7f, 0f);
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
        }

        /// <summary>The fallback spine: a six-sided cone pointing along +z, built once.</summary>
        private static Mesh SpineMesh()
        {
            if (_mesh != null) return _mesh;
            const int sides = 6;
            // The 14 vertices are laid out as rim 0–5, a duplicate rim 6–11 for the back cap, the
            // tip at 12 and the back centre at 13. The duplicate rim gives the cap normals of its
            // own.
            var verts = new Vector3[sides * 2 + 2];
            var uv = new Vector2[verts.Length];
            // There are 6 sides, each with a side and a cap triangle, which gives 36 indices.
            var tris = new int[sides * 6];
            for (int i = 0; i < sides; i++)
            {
                float ang = i * Mathf.PI * 2f / sides;
                var rim = new Vector3(Mathf.Cos(ang) * 0.11f, Mathf.Sin(ang) * 0.11f, -0.38f);
                verts[i] = rim;
                uv[i] = new Vector2(i / (float)sides, 0f);
                verts[sides + i] = rim;
                uv[sides + i] = new Vector2(0.5f, 0f);
            }
            int tip = sides * 2;
            int back = tip + 1;
            // The cone runs from z −0.38 to 0.52, 0.9 long, with a rim radius of 0.11.
            verts[tip] = new Vector3(0f, 0f, 0.52f);
            uv[tip] = new Vector2(0.5f, 1f);
            verts[back] = new Vector3(0f, 0f, -0.38f);
            uv[back] = new Vector2(0.5f, 0f);

            int t = 0;
            for (int i = 0; i < sides; i++)
            {
                int next = (i + 1) % sides;
                tris[t++] = i;
                tris[t++] = next;
                tris[t++] = tip;
                // The cap is wound the other way from the sides, so it faces −z.
                tris[t++] = sides + next;
                tris[t++] = sides + i;
                tris[t++] = back;
            }

            _mesh = new Mesh { name = "UrchinSpine" };
            _mesh.vertices = verts;
            _mesh.uv = uv;
            _mesh.triangles = tris;
            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();
            UnityEngine.Object.DontDestroyOnLoad(_mesh);
            return _mesh;
        }

        /// <summary>The spine's material: a dark-rose to pale gradient along its length, built once.</summary>
        private static Material SpineMaterial(Material from)
        {
            if (_material != null) return _material;
            var grad = new Texture2D(1, 16, TextureFormat.RGBA32, false) { name = "UrchinSpineGradient" };
            grad.wrapMode = TextureWrapMode.Clamp;
            var body = new Color(0.62f, 0.2f, 0.34f);
            var mid = new Color(0.82f, 0.36f, 0.48f);
            var pale = new Color(1f, 0.92f, 0.72f);
            for (int i = 0; i < 16; i++)
            {
                // The gradient runs across 16 texels, k = i/15. The first 60% blends body to mid,
                // and the rest blends mid to pale. Texel 9 (k = 0.6) is exactly mid.
                float k = i / 15f;
                var c = k < 0.6f
                    ? Color.Lerp(body, mid, k / 0.6f)
                    : Color.Lerp(mid, pale, (k - 0.6f) / 0.4f);
                grad.SetPixel(0, i, c);
            }
            // Apply with makeNoLongerReadable frees the CPU copy; the texture cannot be written
            // afterwards.
            grad.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(grad);

            Shader shader = from != null ? from.shader : null;
            // The first of these shaders that exists replaces the one taken from the source
            // material.
            foreach (var name in new[] { "Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit",
                "Shader Graphs/Base", "Universal Render Pipeline/Unlit" })
            {
                var found = Shader.Find(name);
                if (found != null)
                {
                    shader = found;
                    break;
                }
            }

            _material = shader != null ? new Material(shader) : new Material(from);
            _material.name = "UrchinSpine";
            foreach (var prop in new[] { "_BaseMap", "_MainTex", "_BaseTexture" })
                if (_material.HasProperty(prop)) _material.SetTexture(prop, grad);
            foreach (var prop in new[] { "_BaseColor", "_Color" })
                if (_material.HasProperty(prop)) _material.SetColor(prop, Color.white);
            if (_material.HasProperty("_Smoothness")) _material.SetFloat("_Smoothness", 0.1f);
            if (_material.HasProperty("_EmissionMap") && _material.HasProperty("_EmissionColor"))
            {
                _material.EnableKeyword("_EMISSION");
                _material.SetTexture("_EmissionMap", grad);
                _material.SetColor("_EmissionColor", new Color(0.35f, 0.35f, 0.35f));
            }
            UnityEngine.Object.DontDestroyOnLoad(_material);
            return _material;
        }

        /// <summary>Spines and shards in the air right now.</summary>
        public static int InFlight()
        {
            int n = 0;
            // This scans every EnemyProjectile in the scene and recognises ours by the name of the
            // drawn child.
            foreach (var p in UnityEngine.Object.FindObjectsOfType<EnemyProjectile>())
            {
                if (p == null) continue;
                if (p.transform.Find(SpineVisualName) != null || p.transform.Find(ShardVisualName) != null)
                    n++;
            }
            return n;
        }

        public static float LastAimError { get; private set; } = -1f;

        private static readonly List<Flight> Flights = new List<Flight>();
        private static readonly List<(GameObject go, float due)> Live = new List<(GameObject, float)>();

        /// <summary>when each urchin last puffed (puff throttle)</summary>
        private static readonly Dictionary<IntPtr, float> LastPuff = new Dictionary<IntPtr, float>();

        /// <summary>instance pointer → (fired at, planned lifetime) for hit logging and the cap</summary>
        private static readonly Dictionary<IntPtr, (float born, float life)> Ours = new Dictionary<IntPtr, (float, float)>();

        /// <summary>spines that struck something</summary>
        private static readonly HashSet<IntPtr> Hit = new HashSet<IntPtr>();

        /// <summary>destroys we let through on purpose</summary>
        private static readonly HashSet<IntPtr> Allow = new HashSet<IntPtr>();

        private sealed class Flight
        {
            public EnemyProjectile P;      // the game's runtime spine, while it is in the air
            public Transform Vis;          // its own visible model
            public GameObject Go;          // its game object
            public Vector3 Dir;            // its direction at spawn
            public float Born;             // time it spawned
            public Vector3 Start;          // where it spawned
            public IntPtr Destroy0;        // its first destroy coroutine
            public HealthContainer Owner;  // the urchin's health it belongs to
            public EnemyProjectileConfig Config; // the spine's own config, for a revived spike
            public EnemyDifficultyParameters Diff; // its difficulty parameters, for a revived spike
            public int OwnerId;            // its owner's id
            public Vector3 LastPos;        // where it is now, for a stranded revival's origin
            public IntPtr Ptr;             // the instance native pointer, captured while alive
        }
    }
}
