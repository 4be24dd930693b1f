// Stand-in for the game's content: its shaders, its enemies as network prefab assets (named Enemy_<EnemyType>,
// each with the components and values the game gives them), the player, and the waves.
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using static StandIn.Engine;

namespace StandIn.Host;

internal static class Content
{
    public const int EnemyLayer = 9;
    private static Shader _vat, _unlit, _particles, _lit;
    private static Mesh _cube;

    private static void Shaders()
    {
        if (_vat != null) return;
        var t = ShaderPropertyType.Texture; var f = ShaderPropertyType.Float; var c = ShaderPropertyType.Color; var v = ShaderPropertyType.Vector;
        _vat = Shader.Create("Shader Graphs/EnemyVertexAnimation", ("_BaseMap", t), ("_EmissionMap", t), ("_DarkColor", t), ("_DarkEmmision", t),
            ("_AnimationTexture", t), ("_Frames", f), ("_Framerate", f), ("_VertexCount", f), ("_AnimationOffset", f),
            ("_BakedAnimationCenter", v), ("_BakedAnimationScale", v), ("_HitFlash", f), ("_HitColor", c), ("_BaseColor", c));
        _unlit = Shader.Create("Universal Render Pipeline/Unlit", ("_BaseMap", t), ("_BaseColor", c), ("_Surface", f), ("_Blend", f),
            ("_SrcBlend", f), ("_DstBlend", f), ("_ZWrite", f), ("_Cull", f));
        _particles = Shader.Create("Universal Render Pipeline/Particles/Unlit", ("_BaseMap", t), ("_BaseColor", c), ("_EmissionColor", c),
            ("_Surface", f), ("_Blend", f), ("_ColorMode", f), ("_FlipbookBlending", f), ("_SoftParticlesEnabled", f), ("_CameraFadingEnabled", f),
            ("_DistortionEnabled", f), ("_SrcBlend", f), ("_DstBlend", f), ("_ZWrite", f), ("_Cull", f));
        _lit = Shader.Create("Universal Render Pipeline/Lit", ("_BaseMap", t), ("_BaseColor", c), ("_Smoothness", f), ("_EmissionMap", t),
            ("_EmissionColor", c), ("_Cull", f));
        // The mesh called Cube is a single quad of two triangles, rising from height 0 at z -0.5
        // to height 1 at z 0.5. It is not the box of Unity's built-in cube primitive.
        _cube = new Mesh { name = "Cube", vertices = new[] { new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 0, -0.5f), new Vector3(0.5f, 1, 0.5f), new Vector3(-0.5f, 1, 0.5f) }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
        _cube.RecalculateBounds();
    }

    private static Material Mat(Shader s, string name, Color color)
    {
        var m = new Material(s) { name = name };
        m.SetColor("_BaseColor", color);
        if (s == _vat) { m.SetFloat("_Framerate", 40f); m.SetFloat("_Frames", 28f); m.SetColor("_HitColor", Color.white); }
        return m;
    }

    private static GameObject Drawn(string name, Transform parent, Material m, int layer = 0)
    {
        var go = Asset(name, parent);
        go.layer = layer;
        go.AddComponent<MeshFilter>().sharedMesh = _cube;
        go.AddComponent<MeshRenderer>().sharedMaterial = m;
        return go;
    }

    /// <summary>A stable id for a prefab, the same in every process.</summary>
    public static uint Hash(string name)
    {
        uint h = 5381;
        foreach (char ch in name) h = h * 33 + ch;
        return h;
    }

    private static GameObject Enemy(EnemyType type, float hp, float damage, float speed, float xp, float radius, Color color)
    {
        string name = "Enemy_" + type;
        var root = Asset(name);
        root.layer = EnemyLayer;
        // Netcode for GameObjects normally generates this hash in the editor from the prefab
        // asset's id. This stub sets it from the name through Hash instead, so processes that
        // build the same prefab names get the same values.
        root.AddComponent<NetworkObject>().GlobalObjectIdHash = Hash(name);
        var e = root.AddComponent<Enemy>();
        e.enemyType = type;
        e.contactDamage = damage;
        root.AddComponent<EnemyHealthContainer>().maxHealth = hp;
        var navigator = Asset(name + "_Navigator");
        var agent = navigator.AddComponent<NavMeshAgent>();
        agent.speed = speed; agent.acceleration = 40f; agent.radius = 0.5f;
        navigator.AddComponent<EnemyNavigator>();
        root.AddComponent<EnemyNavigationController>().navigatorPrefab = navigator;
        root.AddComponent<EnemySpawnPickupsOnDeath>().numberOfExperience = xp;
        root.AddComponent<SphereCollider>().radius = radius;
        root.AddComponent<DarkEffectHandler>();
        var visuals = Asset("VisualsRoot", root.transform);
        e.visualsRoot = visuals.transform;
        var model = Drawn("Model", visuals.transform, Mat(_vat, type + "_Mat", color), EnemyLayer);
        model.transform.localPosition = new Vector3(0f, 0.05f, 0f);
        return root;
    }

    /// <summary>The game's network prefab list: its enemies and the player.</summary>
    public static NetworkPrefabsList PrefabList(ICollection<string> without, IDictionary<string, uint> hashes)
    {
        Shaders();
        var prefabs = new List<GameObject>
        {
            Enemy(EnemyType.Crabling, 20f, 8f, 2.8f, 1f, 0.3f, new Color(0.8f, 0.4f, 0.3f)),
            Enemy(EnemyType.Snipjaw, 40f, 12f, 2.4f, 2f, 0.35f, new Color(0.3f, 0.5f, 0.8f)),
            Spitter(), Stinkbug(), Tick(), Bombardier(), Jellyfish(), Player(),
        };
        var list = ScriptableObject.CreateInstance<NetworkPrefabsList>();
        list.name = "DefaultNetworkPrefabs";
        foreach (var p in prefabs)
        {
            if (without.Contains(p.name.Replace("Enemy_", ""))) continue;
            if (hashes.TryGetValue(p.name.Replace("Enemy_", ""), out uint h)) p.GetComponent<NetworkObject>().GlobalObjectIdHash = h;
            list.List.Add(new NetworkPrefab { Prefab = p });
        }
        return list;
    }

    private static GameObject Spitter()
    {
        var root = Enemy(EnemyType.Spitter, 30f, 8f, 2.0f, 2f, 0.35f, new Color(0.4f, 0.8f, 0.3f));
        // A shooter keeps its distance.
        root.GetComponent<EnemyNavigationController>().navigatorPrefab.GetComponent<NavMeshAgent>().stoppingDistance = 6f;
        var shot = Asset("Spitter_Projectile");
        shot.layer = 10;
        shot.AddComponent<EnemyProjectile>();
        shot.AddComponent<SphereCollider>().radius = 0.3f;
        Drawn("Blob", shot.transform, Mat(_lit, "Spit", new Color(0.5f, 0.9f, 0.3f)), 10).transform.localScale = Vector3.one * 0.4f;
        var config = ScriptableObject.CreateInstance<EnemyProjectileConfig>();
        config.name = "Spitter_ProjectileConfig";
        var shooter = root.AddComponent<EnemyProjectileSpawner>();
        shooter.projectilePrefab = shot;
        shooter.projectileConfig = config;
        shooter.darkEffectHandler = root.GetComponent<DarkEffectHandler>();
        return root;
    }

    private static GameObject Stinkbug()
    {
        var root = Enemy(EnemyType.Stinkbug, 25f, 10f, 2.2f, 2f, 0.35f, new Color(0.5f, 0.6f, 0.2f));
        var cloud = Asset("Stinkbug_DeathCloud");
        cloud.AddComponent<StinkbugDamageZone>();
        var smoke = Asset("Smoke", cloud.transform);
        var fade = new Gradient();
        fade.SetKeys(new[] { new GradientColorKey(new Color(0.6f, 0.9f, 0.3f), 0f), new GradientColorKey(new Color(0.4f, 0.6f, 0.2f), 1f) },
                     new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        smoke.AddComponent<ParticleSystem>().Configure(new Color(0.5f, 0.8f, 0.2f, 0.7f), fade);
        smoke.AddComponent<ParticleSystemRenderer>().sharedMaterial = Mat(_particles, "Stink_Smoke", new Color(0.6f, 0.9f, 0.3f, 0.8f));
        Drawn("Ground", cloud.transform, Mat(_unlit, "Stink_Ground", new Color(0.4f, 0.7f, 0.2f, 0.5f))).transform.localScale = new Vector3(5f, 0.01f, 5f);
        root.AddComponent<EnemyLocalSpawnOnDeath>().prefabToInstantiateOnDeath = cloud;
        return root;
    }

    private static GameObject Tick()
    {
        var root = Enemy(EnemyType.ExplodingTick, 10f, 6f, 3.2f, 1f, 0.25f, new Color(0.9f, 0.2f, 0.2f));
        var blast = Asset("Tick_Explosion");
        blast.AddComponent<Explosion>();
        Drawn("Flash", blast.transform, Mat(_unlit, "Blast", new Color(1f, 0.6f, 0.2f)));
        root.AddComponent<EnemyExplodeOnDeath>().explosionPrefab = blast;
        return root;
    }

    private static GameObject Bombardier()
    {
        var root = Enemy(EnemyType.Bombardier, 35f, 10f, 1.8f, 3f, 0.4f, new Color(0.6f, 0.3f, 0.6f));
        var circle = Asset("DangerCircle_Arc");
        circle.AddComponent<CircleDangerIndicator>();
        Drawn("Circle", circle.transform, Mat(_unlit, "Danger_Red", new Color(1f, 0.1f, 0.1f, 0.6f))).transform.localScale = new Vector3(1f, 0.01f, 1f);
        var bomb = Asset("Bombardier_Bomb");
        bomb.AddComponent<ArcingProjectile>().dangerIndicatorPrefab = circle.GetComponent<CircleDangerIndicator>();
        root.AddComponent<EnemyShootProjectileOnDeath>().projectilePrefab = bomb;
        return root;
    }

    private static GameObject Jellyfish()
    {
        var root = Enemy(EnemyType.JellyfishEvent, 200f, 10f, 1.5f, 10f, 0.6f, new Color(0.7f, 0.5f, 0.9f));
        var segment = Asset("Jellyfish_TrailSegment");
        var seg = segment.AddComponent<JellyfishDamageTrailSegment>();
        var trigger = segment.AddComponent<SphereCollider>();
        trigger.isTrigger = true;
        seg.trigger = trigger;
        Drawn("Goo", segment.transform, Mat(_unlit, "Jelly_Goo", new Color(0.6f, 0.4f, 1f, 0.6f))).transform.localScale = new Vector3(1.2f, 0.01f, 1.2f);
        var config = ScriptableObject.CreateInstance<JellyfishStarterConfiguration>();
        config.name = "Jellyfish_StarterConfig";
        config.JellyfishDamageTrailSegmentPrefab = seg;
        var trail = Asset("Jellyfish_DamageTrail").AddComponent<JellyfishDamageTrail>();
        trail.config = config;
        var jelly = root.AddComponent<JellyfishEventEnemyController>();
        jelly.damageTrailPrefab = trail;
        jelly.config = config;
        return root;
    }

    private static GameObject Player()
    {
        var root = Asset("Player");
        root.AddComponent<NetworkObject>().GlobalObjectIdHash = Hash("Player");
        root.AddComponent<GameplayPlayer>();
        root.AddComponent<PlayerHealthContainer>();
        root.AddComponent<SpellTarget>().spellTargetType = SpellTargetType.Player;
        Drawn("Body", root.transform, Mat(_lit, "Player_Body", Color.white));
        return root;
    }

    /// <summary>The waves, one pool per wave, later ones with more kinds of enemies.</summary>
    public static List<WaveConfiguration> Waves(int count)
    {
        var waves = new List<WaveConfiguration>();
        var kinds = new (EnemyType type, float weight, int from)[]
        {
            (EnemyType.Crabling, 60f, 1), (EnemyType.Snipjaw, 25f, 1), (EnemyType.Spitter, 15f, 2),
            (EnemyType.Stinkbug, 15f, 3), (EnemyType.ExplodingTick, 10f, 4), (EnemyType.Bombardier, 8f, 5),
        };
        for (int n = 1; n <= count; n++)
        {
            var w = ScriptableObject.CreateInstance<WaveConfiguration>();
            w.name = "EnemySpawnPool_" + n;
            w.Probabilities = kinds.Where(k => k.from <= n).Select(k => new WaveConfiguration.EnemyProbability { Type = k.type, Probability = k.weight }).ToList();
            waves.Add(w);
        }
        return waves;
    }
}
