// Stand-in for the game's own types (its enemies, navigation, health, spawner and waves, players, projectiles,
// the jellyfish trail, the Stinkbug's cloud, the exploding tick's blast and the danger circle): the members the
// mod uses and the plain behaviour its jobs need, computed from what they are given. Enemy AI, health and
// spawning run on the host only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

public enum EnemyType { Crabling = 0, Snipjaw = 3, ExplodingTick = 6, Spitter = 8, Bombardier = 12, Stinkbug = 20, JellyfishEvent = 30 }
public enum EnemySpawnRotation { OUT_FROM_CENTER, SpawnLookToPlayer }
public enum SpellTargetType { Player, Enemy, Prop }
public enum ExplosionSource { Player, Enemy }
public enum ExplosionEffectOnCaster { Ignore, Damage }

public interface IRunData { int Seed { get; } }
public sealed class RunData : IRunData { public int Seed { get; init; } }

public class EnemyDifficultyParameters : Il2CppObjectBase { public IRunData runData; }

public class DamageInfo : Il2CppObjectBase { public float Damage; }
public class EnemyDamageInfo : DamageInfo { public EnemyType EnemyType; }
public class ExplosionDamageInfo : DamageInfo
{
    public float DamageOnPlayers, DamageOnEnemies;
    public ExplosionSource ExplosionSource;
}

/// <summary>The game's one-per-level managers.</summary>
public class Singleton<T> : NetworkBehaviour where T : MonoBehaviour
{
    public static T Instance { get; private set; }
    protected virtual void Awake() => Instance = this as T;
    protected virtual void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
}

public class SpellTarget : MonoBehaviour { public SpellTargetType spellTargetType; }
public class DarkEffectHandler : MonoBehaviour { }

public class HealthContainer : NetworkBehaviour
{
    public float CurrentHealth;
}

public class GameplayPlayerManager : Singleton<GameplayPlayerManager>
{
    public Il2CppSystem.Collections.Generic.List<GameplayPlayer> AlivePlayers = new();
}

public class GameplayPlayer : NetworkBehaviour
{
    /// <summary>The player's spells (off while a test kit holds them).</summary>
    public static bool SpellsOn = true;
    public static float SpellDamage = 15f, SpellRange = 9f, SpellInterval = 0.5f;
    /// <summary>How fast the players walk their round (a circle of 8 m through where they start); 0 stands.</summary>
    public static float WalkSpeed;
    private float _nextSpell, _walked;
    private Vector3 _start;

    public PlayerHealthContainer Health => GetComponent<PlayerHealthContainer>();

    public override void OnNetworkSpawn() => GameplayPlayerManager.Instance?.AlivePlayers.Add(this);

    private void Update()
    {
        if (IsServer && WalkSpeed > 0f && Health.CurrentHealth > 0f)
        {
            if (_walked == 0f) _start = transform.position;
            _walked += WalkSpeed * Time.deltaTime / 8f;
            transform.position = _start + new Vector3(8f - 8f * Mathf.Cos(_walked), 0f, 8f * Mathf.Sin(_walked));
        }
        if (!IsServer || !SpellsOn || Health.CurrentHealth <= 0f || Time.time < _nextSpell) return;
        _nextSpell = Time.time + SpellInterval;
        EnemyHealthContainer best = null;
        float bestD = SpellRange;
        foreach (var e in Enemy.AllEnemies)
        {
            var hc = e.GetComponent<EnemyHealthContainer>();
            if (hc == null || hc.CurrentHealth <= 0f) continue;
            float d = Vector3.Distance(e.transform.position, transform.position);
            if (d < bestD) { bestD = d; best = hc; }
        }
        best?.TakeDamage(SpellDamage);
    }

    /// <summary>The living players, nearest first.</summary>
    public static IEnumerable<GameplayPlayer> Alive(Vector3 from)
    {
        var m = GameplayPlayerManager.Instance;
        if (m == null) return Enumerable.Empty<GameplayPlayer>();
        return m.AlivePlayers.Where(p => p != null).OrderBy(p => (p.transform.position - from).sqrMagnitude).ToList();
    }
}

public class PlayerHealthContainer : HealthContainer
{
    public float maxHealth = 100f;
    public override void OnNetworkSpawn() => CurrentHealth = maxHealth;

    public void TakeDamage(DamageInfo damageInfo)
    {
        if (!IsServer || CurrentHealth <= 0f) return;
        CurrentHealth -= damageInfo.Damage;
        if (CurrentHealth > 0f) return;
        CurrentHealth = 0f;
        GameplayPlayerManager.Instance?.AlivePlayers.Remove(GetComponent<GameplayPlayer>());
        Debug.Log($"Player {OwnerClientId} died ({(damageInfo is EnemyDamageInfo e ? "killed by " + e.EnemyType : damageInfo.GetType().Name)}).");
        LogPlayerDeathEvent(damageInfo);
    }

    /// <summary>Sends the death to the game's analytics (here: says what it would send).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LogPlayerDeathEvent(DamageInfo damageInfo)
    {
        Debug.Log($"Analytics: player death event sent ({(damageInfo is EnemyDamageInfo e ? "enemy " + e.EnemyType : "cause " + damageInfo?.GetType().Name)}).");
    }
}

public class Enemy : NetworkBehaviour
{
    /// <summary>
    /// The stubbed Il2CppSystem list enumerates a copy taken when the loop starts. Adding or
    /// removing enemies inside a foreach over it therefore does not throw here, unlike the mscorlib
    /// List&lt;T&gt; enumerator, which throws once the list changes.
    /// </summary>
    public static Il2CppSystem.Collections.Generic.List<Enemy> AllEnemies = new();
    public EnemyType enemyType;
    public Transform visualsRoot;
    public float contactDamage = 10f;
    public EnemyDifficultyParameters enemyDifficultyParameters;
    private float _nextHit;

    public override void OnNetworkSpawn() => AllEnemies.Add(this);
    public override void OnNetworkDespawn() => AllEnemies.Remove(this);

    private void Update()
    {
        if (!IsServer || GetComponent<EnemyHealthContainer>()?.CurrentHealth <= 0f || Time.time < _nextHit) return;
        float reach = 0.6f + (GetComponent<SphereCollider>()?.radius ?? 0.3f);
        foreach (var p in GameplayPlayer.Alive(transform.position))
        {
            Vector3 d = p.transform.position - transform.position; d.y = 0f;
            if (d.magnitude > reach) break;
            _nextHit = Time.time + 1f;
            p.Health.TakeDamage(new EnemyDamageInfo { EnemyType = enemyType, Damage = contactDamage });
            break;
        }
    }
}

public class EnemySpawnPickupsOnDeath : MonoBehaviour { public float numberOfExperience = 1f; }
public class EnemyLocalSpawnOnDeath : MonoBehaviour { public GameObject prefabToInstantiateOnDeath; }
public class EnemyShootProjectileOnDeath : MonoBehaviour { public GameObject projectilePrefab; }
public class ArcingProjectile : MonoBehaviour { public CircleDangerIndicator dangerIndicatorPrefab; }
public class DiveBehaviour : MonoBehaviour { public GameObject circleDangerIndicatorPrefab; }

public class EnemyExplodeOnDeath : MonoBehaviour
{
    public GameObject explosionPrefab;
    public float explosionRadius = 2.5f, explosionDamageOnPlayers = 30f, anticipationDurationBeforeExplosion = 0.8f;
}

public class EnemyHealthContainer : HealthContainer
{
    public float maxHealth = 30f;
    private float _despawnAt = -1f;

    public override void OnNetworkSpawn() { CurrentHealth = maxHealth; _despawnAt = -1f; }

    public void TakeDamage(float damage)
    {
        if (!IsServer || CurrentHealth <= 0f) return;
        CurrentHealth -= damage;
        if (CurrentHealth <= 0f) HealthDepleted(true);
    }

    /// <summary>The enemy dies: its death effects start, its projectiles end, and it is despawned a moment later.</summary>
    public void HealthDepleted(bool killedByPlayer)
    {
        if (_despawnAt >= 0f) return;
        CurrentHealth = 0f;
        var ex = GetComponentInChildren<EnemyExplodeOnDeath>(true);
        _despawnAt = Time.time + (ex != null ? ex.anticipationDurationBeforeExplosion : 0.4f);
        DeathEffects(gameObject);
        EnemyProjectile.OwnerDied(this);
    }

    /// <summary>What an enemy leaves where it dies, on every peer.</summary>
    public static void DeathEffects(GameObject enemy)
    {
        var spawn = enemy.GetComponentInChildren<EnemyLocalSpawnOnDeath>(true);
        if (spawn != null && spawn.prefabToInstantiateOnDeath != null)
            Object.Instantiate(spawn.prefabToInstantiateOnDeath, enemy.transform.position, Quaternion.identity);
    }

    private void Update()
    {
        if (_despawnAt < 0f || Time.time < _despawnAt || !IsServer) return;
        _despawnAt = float.MaxValue;
        var ex = GetComponentInChildren<EnemyExplodeOnDeath>(true);
        if (ex != null && ex.explosionPrefab != null)
        {
            var go = Object.Instantiate(ex.explosionPrefab, transform.position, Quaternion.identity);
            go.GetComponent<Explosion>()?.Explode(new ExplosionDamageInfo { Damage = ex.explosionDamageOnPlayers, DamageOnPlayers = ex.explosionDamageOnPlayers, ExplosionSource = ExplosionSource.Enemy }, ex.explosionRadius, ExplosionEffectOnCaster.Ignore);
        }
        EnemyProjectile.OwnerGone(this);
        GetComponent<NetworkObject>()?.Despawn();
    }
}

public class EnemyNavigator : MonoBehaviour
{
    public GameObject GetGameObject() => gameObject;
}

public class EnemyNavigationController : NetworkBehaviour
{
    private static readonly int FramerateId = Shader.PropertyToID("_Framerate");
    public static int SnapshotDelay = 2;
    public float SnapshotInterval = 1f / 30f;
    public GameObject navigatorPrefab;
    private GameObject _navigator;
    private int _locks;
    private readonly Dictionary<GameObject, float> _slows = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnNetworkSpawn()
    {
        if (!IsServer || navigatorPrefab == null) return;
        _navigator = Object.Instantiate(navigatorPrefab, transform.position, Quaternion.identity);
        _navigator.name = navigatorPrefab.name;
        _navigator.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnNetworkDespawn()
    {
        if (_navigator != null) Object.Destroy(_navigator);
    }

    public bool IsMovementLocked() => _locks > 0;
    public void LockMovement() => _locks++;
    public void UnlockMovement() { if (_locks > 0) _locks--; }
    public EnemyNavigator GetNavigator() => _navigator != null ? _navigator.GetComponent<EnemyNavigator>() : null;
    public Vector3 GetNavigatorPosition() => _navigator != null ? _navigator.transform.position : transform.position;

    /// <summary>Shifts the navigator (and so the enemy) by the offset, along the ground.</summary>
    public void Move(Vector3 offset)
    {
        if (_navigator == null) return;
        offset.y = 0f;
        _navigator.transform.position += offset;
    }

    public float CurrentSlowdown => _slows.Count == 0 ? 0f : _slows.Values.Max();
    public float GetSpeedMultiplier() => 1f - CurrentSlowdown;

    public void AddOrUpdateSlowDownStack(GameObject source, float slowdown) { _slows[source] = Mathf.Clamp01(slowdown); SlowClips(); }
    public void RemoveSlowDownStack(GameObject source) { if (_slows.Remove(source)) SlowClips(); }

    /// <summary>A slowed enemy's animation clips play slower too.</summary>
    private void SlowClips()
    {
        var block = new MaterialPropertyBlock();
        foreach (var r in GetComponentsInChildren<MeshRenderer>(true))
        {
            var m = r.sharedMaterial;
            if (m == null || !m.HasProperty(FramerateId)) continue;
            r.GetPropertyBlock(block);
            block.SetFloat(FramerateId, m.GetFloat(FramerateId) * GetSpeedMultiplier());
            r.SetPropertyBlock(block);
        }
    }

    private void Update()
    {
        if (!IsServer || _navigator == null) return;
        var health = GetComponent<HealthContainer>();
        if (health != null && health.CurrentHealth <= 0f) return;
        var agent = _navigator.GetComponent<NavMeshAgent>();
        var target = GameplayPlayer.Alive(transform.position).FirstOrDefault();
        if (target != null && !IsMovementLocked() && agent != null)
        {
            Vector3 to = target.transform.position - _navigator.transform.position; to.y = 0f;
            float stop = Mathf.Max(agent.stoppingDistance, 0.5f + (GetComponent<SphereCollider>()?.radius ?? 0.3f));
            float step = Mathf.Min(agent.speed * GetSpeedMultiplier() * Time.deltaTime, Mathf.Max(0f, to.magnitude - stop));
            if (step > 0f) _navigator.transform.position += to.normalized * step;
        }
        Vector3 move = _navigator.transform.position - transform.position; move.y = 0f;
        if (move.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(move, Vector3.up);
        transform.position = new Vector3(_navigator.transform.position.x, transform.position.y, _navigator.transform.position.z);
    }
}
