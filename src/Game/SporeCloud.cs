using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static SpellBrigadeMonsters.Core.Monsters;

namespace SpellBrigadeMonsters.Game;

/// <summary>
/// Sporecap's cloud: a recoloured copy of the Stinkbug's death cloud.
///
/// Damage is untouched: the zone's script hurts players in its radius.
///
/// Each spore cloud is marked with ring effects once it has been seen.
/// </summary>
[HarmonyPatch]
internal static class SporeCloud
{
    public const string Name = "Sporecap_SporeCloud";
    private static readonly Color Spore = new Color(0.74f, 0.30f, 0.95f);
    private static float _nextLook;
    /// <summary>
    /// Defaults until Setup reads the cloud's damage zone.
    /// </summary>
    private static float _radius = 2.0f;
    private static float _life = 4.0f;

    // Zones found by their Awake hook, so a probe need not search the scene.
    private static readonly Dictionary<nint, StinkbugDamageZone> Zones = new Dictionary<nint, StinkbugDamageZone>();
    private static readonly List<nint> ZonesGone = new List<nint>();
    /// <summary>
    /// -1 means no fallback search is pending. Otherwise it holds the mark count at the last
    /// Expect.
    /// </summary>
    private static int _expectMarks = -1;
    // Which zones the last and the current probe have seen, and which are
    // already marked with a burst.
    private static readonly HashSet<nint> SeenLast = new HashSet<nint>();
    private static readonly HashSet<nint> SeenNow = new HashSet<nint>();
    private static readonly HashSet<nint> Marked = new HashSet<nint>();
    /// <summary>
    /// Starts far in the past, so probes idle until a Sporecap is seen.
    /// </summary>
    private static float _sporecapSeenAt = -100f;
    // After one of ours dies, look fast again for a moment to catch the burst.
    private static float _expectUntil = -100f;
    /// <summary>
    /// Cached so RemoveWhere allocates no delegate on each probe.
    /// </summary>
    private static readonly System.Predicate<nint> NotSeenNow = p => !SeenNow.Contains(p);
    private const float FastLook = 0.1f;
    private const float IdleLook = 1.0f;
    private const float ExpectSeconds = 1.5f;
    private static int _fallbacks;

    public static int Bursts { get; private set; }

    /// <summary>
    /// Replaces what the Sporecap spawns on death with a recoloured copy of
    /// the Stinkbug's cloud, kept under the given holder.
    /// </summary>
    public static void Setup(GameObject sporecap, Transform holder)
    {
        var spawnOnDeath = sporecap.GetComponent<EnemyLocalSpawnOnDeath>();
        var source = spawnOnDeath != null ? spawnOnDeath.prefabToInstantiateOnDeath : null;
        if (source == null)
        {
            ModLog.Warn("Sporecap: its Stinkbug clone spawns nothing on death; it has no spore cloud.");
            return;
        }
        ModLog.Info("Sporecap: the Stinkbug's death cloud: " + MonsterFactory.Describe(source.transform, 0));
        // The copy lives under the holder and becomes the prefab spawned on death.
        var cloud = Object.Instantiate(source, holder);
        cloud.name = Name;
        int particles = 0, mats = 0;
        foreach (var ps in cloud.GetComponentsInChildren<ParticleSystem>(true))
        {
            try
            {
                var main = ps.main;
                // Only the hue changes; the start colour's alpha is kept.
                float a = main.startColor.color.a;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(Spore.r, Spore.g, Spore.b, a));
                var col = ps.colorOverLifetime;
                if (col.enabled)
                {
                    var g = col.color.gradient;
                    if (g != null)
                    {
                        var keys = g.colorKeys;
                        for (int i = 0; i < keys.Length; i++)
                        {
                            // Particle colour is the start colour multiplied by this gradient.
                            // White keys keep the purple and leave only the fading.
                            var k = keys[i]; k.color = Color.white; keys[i] = k;
                        }
                        var ng = new Gradient();
                        ng.SetKeys(keys, g.alphaKeys);
                        // MinMaxGradient is a struct. It is changed on a copy and assigned back.
                        var mg = col.color;
                        mg.mode = ParticleSystemGradientMode.Gradient;
                        mg.gradient = ng;
                        col.color = mg;
                    }
                }
                particles++;
            }
            catch (System.Exception e) { ModLog.WarnOnce("spore-ps", "Sporecap: could not recolour a particle system: " + e.Message); }
        }
        // Hand the effects a particle material from the Stinkbug's cloud.
        foreach (var psr in source.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            var particleMat = psr.sharedMaterial;
            if (particleMat != null && particleMat.shader != null && particleMat.shader.name.Contains("Particles"))
            {
                Fx.UseParticleMaterial(particleMat);
                break;
            }
        }
        foreach (var r in cloud.GetComponentsInChildren<Renderer>(true))
        {
            var materials = r.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                var m = materials[i];
                if (m == null) continue;
                // A copy, so the Stinkbug's own shared material stays untouched.
                var copy = new Material(m);
                copy.name = m.name + " (spores)";
                // This includes DontUnloadUnusedAsset, so the copy is not unloaded as unused.
                copy.hideFlags = HideFlags.HideAndDontSave;
                // Tint every colour property, keeping its brightness.
                var sh = copy.shader;
                var sb = new System.Text.StringBuilder();
                // A missing shader gives zero properties.
                for (int p = sh != null ? sh.GetPropertyCount() : 0, pi = 0; pi < p; pi++)
                {
                    if (sh.GetPropertyType(pi) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
                    var pn = sh.GetPropertyName(pi);
                    var orig = copy.GetColor(pn);
                    // Brightness is the largest channel. For example (0.2, 0.5, 0.1) gives l =
                    // 0.5, which becomes (0.37, 0.15, 0.475).
                    float l = Mathf.Max(orig.r, Mathf.Max(orig.g, orig.b));
                    copy.SetColor(pn, new Color(Spore.r * l, Spore.g * l, Spore.b * l, orig.a));
                    sb.Append(pn).Append(' ');
                }
                ModLog.Info($"Sporecap: cloud material '{m.name}' ({sh?.name}) colours tinted: {sb}");
                materials[i] = copy;
                mats++;
            }
            // sharedMaterials returns a copy of the array, so it must be assigned back.
            r.sharedMaterials = materials;
        }
        var zone = cloud.GetComponentInChildren<StinkbugDamageZone>(true);
        // The ring sizes and lifetime come from here.
        if (zone != null) { _radius = zone.maxRadius; _life = zone.lifetime; }
        spawnOnDeath.prefabToInstantiateOnDeath = cloud;
        ModLog.Info($"Sporecap: spore cloud ready ({particles} particle systems and {mats} materials recoloured; radius {_radius:0.0} m, {_life:0.0} s).");
    }

    public static int HookedZones { get; private set; }

    /// <summary>
    /// Tracks each spore zone as it wakes.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(StinkbugDamageZone), "Awake")]
    private static void OnZoneAwake(StinkbugDamageZone __instance)
    {
        try
        {
            // StartsWith also matches instances whose names Unity suffixed with "(Clone)". The
            // Stinkbug's own zones are ignored.
            if (__instance == null || !__instance.gameObject.name.StartsWith(Name)) return;
            // HookedZones counts only zones not already tracked.
            if (Zones.TryAdd(__instance.Pointer, __instance)) HookedZones++;
        }
        catch (System.Exception e) { ModLog.ErrorThrottled("spore-awake", e, Time.realtimeSinceStartup); }
    }

    /// <summary>
    /// A Sporecap died: look fast for a while, so its cloud is not missed
    /// between two slow probes.
    /// </summary>
    public static void Expect()
    {
        float now = Time.time;
        _expectUntil = now + ExpectSeconds;
        // The fallback search below checks whether any mark followed.
        _expectMarks = Bursts;
        // Brings a distant probe forward; an earlier one is left as it is.
        if (_nextLook > now + FastLook) _nextLook = now;
    }

    public static Vector3 LastBurstAt { get; private set; }

    /// <summary>
    /// Marks each spore cloud with ring effects once two probes in a row
    /// have seen it active.
    /// </summary>
    public static void Tick()
    {
        try
        {
            float now = Time.time;
            if (now < _nextLook) return;
            _nextLook = now + FastLook;
            if (Upright.Any(Sporecap.Name)) _sporecapSeenAt = now;
            // Idle while no Sporecap was seen for a few seconds and nothing is
            // tracked or expected.
            if (now - _sporecapSeenAt > 3f && SeenLast.Count == 0 && Marked.Count == 0 && now >= _expectUntil)
                return;
            SeenNow.Clear();
            foreach (var kv in Zones)
            {
                var z = kv.Value;
                if (z == null || z.WasCollected) { ZonesGone.Add(kv.Key); continue; }
                // Inactive zones are not seen, so they lose their mark and get marked again if
                // they come back.
                if (!z.gameObject.activeInHierarchy) continue;
                Look(z);
            }
            foreach (var id in ZonesGone) Zones.Remove(id);
            ZonesGone.Clear();
            // An expected burst did not come and no cloud is seen: search the
            // scene once for a cloud whose Awake hook was missed.
            if (_expectMarks >= 0 && now >= _expectUntil - 0.5f && Bursts == _expectMarks && SeenNow.Count == 0)
            {
                _expectMarks = -1;
                foreach (var z in Object.FindObjectsOfType<StinkbugDamageZone>())
                {
                    if (z == null || !z.gameObject.name.StartsWith(Name)) continue;
                    // Logged for the first three zones only.
                    if (Zones.TryAdd(z.Pointer, z) && _fallbacks++ < 3)
                        ModLog.Info("Sporecap: a spore cloud was found by a level search, not by its wake-up hook.");
                    Look(z);
                }
            }
            // Marks are dropped for zones that are no longer seen.
            Marked.RemoveWhere(NotSeenNow);
            SeenLast.Clear();
            var unconfirmed = false;
            foreach (var p in SeenNow)
            {
                SeenLast.Add(p);
                // An unmarked zone keeps probing fast, so the next probe can confirm it.
                unconfirmed |= !Marked.Contains(p);
            }
            if (!unconfirmed && now >= _expectUntil) _nextLook = now + IdleLook;
        }
        catch (System.Exception e) { ModLog.ErrorThrottled("spore-look", e, Time.realtimeSinceStartup); }
    }

    private static void Look(StinkbugDamageZone zone)
    {
        SeenNow.Add(zone.Pointer);
        // A zone seen by only one probe is never marked.
        if (SeenLast.Contains(zone.Pointer) && !Marked.Contains(zone.Pointer))
        {
            Marked.Add(zone.Pointer);
            Burst(zone.transform.position);
        }
    }

    private static void Burst(Vector3 at)
    {
        // The cloud's diameter.
        float d = 2f * _radius;
        Fx.Spawn("Sporecap_Burst", Fx.Transparent("ring", Fx.RingTex), at,
            new Color(Spore.r, Spore.g, Spore.b, 0.95f), 0.35f, 0.4f, d, 0.02f, 0.15f, 0f);
        // The edge ring is given the cloud's lifetime and diameter.
        Fx.Spawn("Sporecap_CloudEdge", Fx.Transparent("ring", Fx.RingTex), at,
            new Color(Spore.r, Spore.g, Spore.b, 0.55f), _life, d, d, 0.3f, 0.6f, 0.8f);
        Bursts++;
        LastBurstAt = at;
        ModLog.InfoOnce("spore-burst", $"Sporecap: first spore burst marked at {at}.");
    }
}
