// Stand-in for the game's own types, continued: the spawner and its waves, projectiles, the jellyfish trail and
// its pool, the Stinkbug's cloud, the exploding tick's blast and the danger circle.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Runs a simplified version of the game's enemy side on the host. EnemySpawner maps each enemy
/// type to the first listed prefab that carries it. Every spawnInterval it picks the wave from the
/// time since level load, capped at the last wave, and rolls a weighted enemy type. It spawns that
/// enemy spawnDistance from the first living player and counts spawns per name for the wave log.
/// Projectiles, the pooled jellyfish trail segments, the Stinkbug cloud and the explosion deal
/// damage by plain distance checks against living players.
/// </summary>
public class WaveConfiguration : ScriptableObject
{
    public sealed class EnemyProbability
    {
        public EnemyType Type;
        public float Probability;
    }

    /// <summary>The wave's enemies and weights, as set up for every world.</summary>
    public List<EnemyProbability> Probabilities = new();

    /// <summary>A fresh list of this world's enemies and their weights.</summary>
    public Il2CppSystem.Collections.Generic.List<EnemyProbability> EnemyProbabilitiesForSelectedWorld
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            var list = new Il2CppSystem.Collections.Generic.List<EnemyProbability>();
            foreach (var p in Probabilities) list.Add(new EnemyProbability { Type = p.Type, Probability = p.Probability });
            return list;
        }
    }
}

public class EnemySpawner : Singleton<EnemySpawner>
{
    public Dictionary<EnemyType, NetworkObject> enemyTypeToPrefab;
    public List<WaveConfiguration> waves = new();
    public float waveSeconds = 20f, spawnInterval = 1.2f, spawnDistance = 11f;
    private float _nextSpawn;
    private int _wave = -1;
    private readonly Dictionary<string, int> _counts = new();

    protected override void Awake()
    {
        base.Awake();
        CreateEnemyTypeToPrefabDictionary();
    }

    /// <summary>Each enemy type's prefab, from the network prefab lists.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateEnemyTypeToPrefabDictionary()
    {
        enemyTypeToPrefab = new Dictionary<EnemyType, NetworkObject>();
        var lists = NetworkManager.Singleton?.NetworkConfig.Prefabs.NetworkPrefabsLists;
        if (lists == null) return;
        foreach (var l in lists)
            foreach (var p in l.List)
            {
                var e = p.Prefab != null ? p.Prefab.GetComponent<Enemy>() : null;
                if (e != null && !enemyTypeToPrefab.ContainsKey(e.enemyType)) enemyTypeToPrefab[e.enemyType] = p.Prefab.GetComponent<NetworkObject>();
            }
    }

    /// <summary>Host only: an enemy of that prefab at the spot, spawned on the network.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEnemy(NetworkObject enemy, Vector3 position, EnemySpawnRotation enemySpawnRotation)
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer || enemy == null) return;
        var player = GameplayPlayer.Alive(position).FirstOrDefault();
        Vector3 look = player != null ? player.transform.position - position : position;
        if (enemySpawnRotation == EnemySpawnRotation.OUT_FROM_CENTER) look = -look;
        look.y = 0f;
        var go = Object.Instantiate(enemy.gameObject, position, look.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(look) : Quaternion.identity);
        go.name = enemy.gameObject.name;
        go.SetActive(true);
        var e = go.GetComponent<Enemy>();
        if (e != null) e.enemyDifficultyParameters = new EnemyDifficultyParameters { runData = Run };
        go.GetComponent<NetworkObject>().Spawn();
        string n = e != null ? go.name.Replace("Enemy_", "") : go.name;
        _counts[n] = _counts.TryGetValue(n, out int c) ? c + 1 : 1;
    }

    public static IRunData Run = new RunData { Seed = 1 };

    private void Update()
    {
        if (!IsServer || waves.Count == 0 || Time.time < _nextSpawn) return;
        int w = Math.Min(waves.Count - 1, (int)(Time.timeSinceLevelLoad / waveSeconds));
        if (w != _wave)
        {
            EndWave();
            _wave = w;
            Debug.Log($"Wave {w + 1} begins ({waves[w].name}).");
        }
        _nextSpawn = Time.time + spawnInterval;
        var player = GameplayPlayer.Alive(Vector3.zero).FirstOrDefault();
        if (player == null) return;
        var pool = waves[w].EnemyProbabilitiesForSelectedWorld;
        float total = 0f;
        foreach (var p in pool) total += p.Probability;
        float roll = UnityEngine.Random.Range(0f, total);
        foreach (var p in pool)
        {
            roll -= p.Probability;
            if (roll > 0f) continue;
            if (!enemyTypeToPrefab.TryGetValue(p.Type, out var prefab)) { Debug.LogWarning($"Spawner: no prefab for enemy type {(int)p.Type}."); break; }
            Vector3 at = player.transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * spawnDistance;
            SpawnEnemy(prefab, at, EnemySpawnRotation.SpawnLookToPlayer);
            break;
        }
    }

    /// <summary>Says what the wave spawned.</summary>
    public void EndWave()
    {
        if (_wave >= 0) Debug.Log($"Wave {_wave + 1} spawned: {string.Join(", ", _counts.OrderBy(k => k.Key).Select(k => $"{k.Key} {k.Value}"))}.");
        _counts.Clear();
    }

    protected override void OnDestroy() { EndWave(); base.OnDestroy(); }
}

public class EnemyProjectileConfig : ScriptableObject
{
    public float speed = 8f, lifeTime = 2.5f, damage = 12f, breakablePropDamage = 5f, radius = 0.3f;
}

public class EnemyProjectileSpawner : MonoBehaviour
{
    public int amountOfProjectiles = 3;
    public float spread = 20f, interval = 3f, range = 13f;
    public EnemyProjectileConfig projectileConfig;
    public GameObject projectilePrefab;
    public DarkEffectHandler darkEffectHandler;
    private float _next = -1f;

    private void Update()
    {
        var hc = GetComponentInParent<EnemyHealthContainer>();
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer || hc == null || hc.CurrentHealth <= 0f || !hc.NetworkObject.IsSpawned) return;
        if (_next < 0f) _next = Time.time + interval * 0.5f;
        var player = GameplayPlayer.Alive(transform.position).FirstOrDefault();
        if (player == null || Time.time < _next || Vector3.Distance(player.transform.position, transform.position) > range) return;
        _next = Time.time + interval;
        Vector3 from = transform.position + Vector3.up * 0.6f;
        Vector3 dir = player.transform.position + Vector3.up * 0.6f - from; dir.y = 0f;
        dir = dir.normalized;
        var enemy = GetComponentInParent<Enemy>();
        for (int i = 0; i < amountOfProjectiles; i++)
        {
            float angle = amountOfProjectiles > 1 ? spread * (i - (amountOfProjectiles - 1) * 0.5f) : 0f;
            Vector3 d = Quaternion.Euler(0f, angle, 0f) * dir;
            var go = Object.Instantiate(projectilePrefab, from, Quaternion.LookRotation(d));
            go.SetActive(true);
            var p = go.GetComponent<EnemyProjectile>();
            p.Construct(enemy?.enemyDifficultyParameters);
            p.Setup(projectileConfig, d, hc, darkEffectHandler, (int)hc.NetworkObjectId);
        }
    }
}

public class EnemyProjectile : MonoBehaviour
{
    private static readonly List<EnemyProjectile> Flying = new();
    public HealthContainer healthContainer;
    public EnemyDifficultyParameters enemyDifficultyParameters;
    public Coroutine destroyCoroutine;
    public int OwnerId;
    private EnemyProjectileConfig _config;
    private Vector3 _dir;
    private float _born, _destroyAt = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Construct(EnemyDifficultyParameters parameters) => enemyDifficultyParameters = parameters;

    /// <summary>Starts the flight: it faces and flies along the direction at its config's speed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(EnemyProjectileConfig config, Vector3 direction, HealthContainer healthContainer, DarkEffectHandler darkEffectHandler, int ownerId)
    {
        _config = config;
        _dir = direction.normalized;
        this.healthContainer = healthContainer;
        OwnerId = ownerId;
        _born = Time.time;
        transform.rotation = Quaternion.LookRotation(_dir, Vector3.up);
        Flying.Add(this);
    }

    private void Update()
    {
        if (_config == null) return;
        if (destroyCoroutine != null)
        {
            if (Time.time >= _destroyAt) { Flying.Remove(this); Object.Destroy(gameObject); }
            return;
        }
        transform.position += _dir * _config.speed * Time.deltaTime;
        foreach (var p in GameplayPlayer.Alive(transform.position))
        {
            Vector3 d = p.transform.position + Vector3.up * 0.6f - transform.position;
            if (d.magnitude <= _config.radius + 0.4f) { HandleHit(p.GetComponent<SpellTarget>()); return; }
            break;
        }
        if (Time.time - _born >= _config.lifeTime) StartSlowDestroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleHit(SpellTarget target)
    {
        target?.GetComponent<PlayerHealthContainer>()?.TakeDamage(new DamageInfo { Damage = _config.damage });
        StartFastDestroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartFastDestroy() => StartDestroy(0.05f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSlowDestroy() => StartDestroy(0.4f);

    private void StartDestroy(float seconds)
    {
        if (destroyCoroutine != null) return;
        destroyCoroutine = new Coroutine();
        _destroyAt = Time.time + seconds;
    }

    /// <summary>The owner died: its projectiles end.</summary>
    public static void OwnerDied(HealthContainer owner)
    {
        foreach (var p in Flying.ToArray()) if (p != null && p.healthContainer == owner && p.destroyCoroutine == null) p.StartFastDestroy();
    }

    /// <summary>The owner was despawned: what still flies goes with it.</summary>
    public static void OwnerGone(HealthContainer owner)
    {
        foreach (var p in Flying.ToArray())
            if (p == null) Flying.Remove(p);
            else if (p.healthContainer == owner) { Flying.Remove(p); Object.Destroy(p.gameObject); }
    }
}

public class JellyfishStarterConfiguration : ScriptableObject
{
    public float SegmentSpawnDistance = 1f;
    public JellyfishDamageTrailSegment JellyfishDamageTrailSegmentPrefab;
}

public class JellyfishEventEnemyController : NetworkBehaviour
{
    public JellyfishDamageTrail damageTrailPrefab;
    public JellyfishStarterConfiguration config;
}

public class JellyfishDamageTrail : MonoBehaviour
{
    public JellyfishStarterConfiguration config;
    public float damage = 8f, delayBetweenDamageTicks = 0.5f, despawnDelay = 4f;
    public List<JellyfishDamageTrailSegment> Segments = new();
    private readonly Dictionary<JellyfishDamageTrailSegment, float> _born = new();
    private Transform _target;
    private Vector3 _last;
    private float _nextTick;
    private EnemyDifficultyParameters _difficulty;

    public void Construct(EnemyDifficultyParameters parameters) => _difficulty = parameters;

    /// <summary>Follows the target, laying a segment each SegmentSpawnDistance it moves.</summary>
    public void Initialize(Transform target, ulong networkObjectId)
    {
        _target = target;
        _last = target.position;
        Place();
    }

    private void Place()
    {
        var seg = GetSegmentInstance();
        seg.transform.position = _target.position;
        seg.gameObject.SetActive(true);
        seg.Placed(this);
        Segments.Add(seg);
        _born[seg] = Time.time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public JellyfishDamageTrailSegment GetSegmentInstance() => JellyfishTrailSegmentPool.Instance.Get();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamagePlayer(PlayerHealthContainer player) => player.TakeDamage(new DamageInfo { Damage = damage });

    public void ClearDamageSourceFromEntries(JellyfishDamageTrailSegment segment) => _born.Remove(segment);

    private void Update()
    {
        if (_target == null) { StartDespawn(); return; }
        transform.position = _target.position;
        if ((_target.position - _last).magnitude >= config.SegmentSpawnDistance) { _last = _target.position; Place(); }
        foreach (var seg in Segments.ToArray())
        {
            if (seg == null) { Segments.Remove(seg); continue; }
            if (_born.TryGetValue(seg, out float b) && Time.time - b >= despawnDelay) { Segments.Remove(seg); _born.Remove(seg); Release(seg); }
        }
        if (Time.time < _nextTick) return;
        _nextTick = Time.time + delayBetweenDamageTicks;
        foreach (var p in GameplayPlayer.Alive(transform.position))
            if (Segments.Any(s => s != null && s.trigger != null && s.trigger.enabled && s.Covers(p.transform.position))) DamagePlayer(p.Health);
    }

    private static void Release(JellyfishDamageTrailSegment seg)
    {
        if (JellyfishTrailSegmentPool.Instance != null) JellyfishTrailSegmentPool.Instance.Release(seg);
        else seg.HandleDestroy();
    }

    /// <summary>The trail ends: its segments go back and it is destroyed.</summary>
    public void StartDespawn()
    {
        foreach (var seg in Segments.ToArray()) if (seg != null) seg.HandleDestroy();
        Segments.Clear();
        Object.Destroy(gameObject);
    }
}

public class JellyfishDamageTrailSegment : MonoBehaviour
{
    public Vector2 randomScale = new(0.8f, 1.2f);
    public float randomPositionOffset = 0.2f, radius = 0.6f;
    public SphereCollider trigger;
    private float _fadeFrom = -1f;

    internal void Placed(JellyfishDamageTrail trail)
    {
        float s = UnityEngine.Random.Range(randomScale.x, randomScale.y);
        transform.localScale = new Vector3(s, 1f, s);
        transform.position += new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)) * randomPositionOffset;
        if (trigger != null) trigger.enabled = true;
        _fadeFrom = -1f;
    }

    internal bool Covers(Vector3 p)
    {
        Vector3 d = p - transform.position; d.y = 0f;
        return d.magnitude <= radius * transform.localScale.x;
    }

    /// <summary>Shrinks away over half a second, then is destroyed.</summary>
    public void DespawnAnimated() => _fadeFrom = Time.time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroy()
    {
        if (JellyfishTrailSegmentPool.Instance != null) JellyfishTrailSegmentPool.Instance.Release(this);
        else Object.Destroy(gameObject);
    }

    private void Update()
    {
        if (_fadeFrom < 0f) return;
        float k = 1f - (Time.time - _fadeFrom) / 0.5f;
        if (k <= 0f) { _fadeFrom = -1f; HandleDestroy(); return; }
        transform.localScale = new Vector3(k, 1f, k);
    }
}

public class JellyfishTrailSegmentPool : MonoBehaviour
{
    public static JellyfishTrailSegmentPool Instance { get; private set; }
    public JellyfishStarterConfiguration config;
    private readonly Stack<JellyfishDamageTrailSegment> _free = new();
    private IRunData _run;

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }
    public void Construct(IRunData runData) => _run = runData;

    public JellyfishDamageTrailSegment Get()
    {
        while (_free.Count > 0) { var s = _free.Pop(); if (s != null) return s; }
        return Object.Instantiate(config.JellyfishDamageTrailSegmentPrefab);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Release(JellyfishDamageTrailSegment segment)
    {
        segment.gameObject.SetActive(false);
        _free.Push(segment);
    }
}

public class StinkbugDamageZone : MonoBehaviour
{
    public float maxRadius = 2.5f, lifetime = 5f, damagePerTick = 4f, tickSeconds = 0.5f;
    private float _born, _nextTick;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => _born = Time.time;

    private void Update()
    {
        if (Time.time - _born >= lifetime) { Object.Destroy(gameObject); return; }
        if (Time.time < _nextTick || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
        _nextTick = Time.time + tickSeconds;
        foreach (var p in GameplayPlayer.Alive(transform.position))
            if (Vector3.Distance(p.transform.position, transform.position) <= maxRadius) p.Health.TakeDamage(new DamageInfo { Damage = damagePerTick });
    }
}

public class Explosion : MonoBehaviour
{
    /// <summary>Hurts the players and enemies within the radius, then the blast fades.</summary>
    public void Explode(ExplosionDamageInfo info, float radius, ExplosionEffectOnCaster effectOnCaster)
    {
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
        {
            Debug.Log($"Explosion: {info.DamageOnPlayers:0} damage on players within {radius:0.0} m.");
            foreach (var p in GameplayPlayer.Alive(transform.position))
                if (Vector3.Distance(p.transform.position, transform.position) <= radius)
                    p.Health.TakeDamage(new ExplosionDamageInfo { Damage = info.DamageOnPlayers, DamageOnPlayers = info.DamageOnPlayers, ExplosionSource = info.ExplosionSource });
            if (info.DamageOnEnemies > 0f)
                foreach (var e in Enemy.AllEnemies.ToList())
                    if (Vector3.Distance(e.transform.position, transform.position) <= radius) e.GetComponent<EnemyHealthContainer>()?.TakeDamage(info.DamageOnEnemies);
        }
        Object.Destroy(gameObject, 1f);
    }
}

public class CircleDangerIndicator : MonoBehaviour
{
    public static float BuildUpAnimationDuration = 0.25f;

    /// <summary>Shows a circle of the radius for the given seconds, then goes.</summary>
    public void Trigger(float duration, float radius)
    {
        transform.localScale = new Vector3(radius * 2f, 1f, radius * 2f);
        Object.Destroy(gameObject, duration);
    }
}
