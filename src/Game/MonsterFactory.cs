/*
 * Turns each monster definition into a network prefab by cloning a vanilla enemy prefab found in
 * the NetworkManager's prefab lists. Each clone gets the loaded mesh and material, a resized
 * collider and navigator, and stats scaled by the config multipliers. Tick drives the sequence:
 * find donors, build every archetype once into ByType, then register each built prefab with the
 * current manager under a GlobalObjectIdHash no other prefab uses. Registration is remembered by
 * the manager's native pointer, so a new manager gets the same built prefabs registered again. A
 * throwing build, or a build that yields nothing, sets a flag that stops all later attempts.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using Il2CppInterop.Runtime;
using SpellBrigadeMonsters.Core;

namespace SpellBrigadeMonsters.Game;

/// <summary>
/// Builds our enemy archetypes and hands them to Netcode. Each one is a copy of a
/// donor enemy: same Enemy, navigator and health container, so AI and death come free, with
/// our shape's mesh, material and stats. Built once per session.
/// </summary>
internal static class MonsterFactory
{
    /// <summary>Built archetypes by EnemyType.</summary>
    public static readonly System.Collections.Generic.Dictionary<int, Built> ByType = new();

    /// <summary>
    /// Inactive, persistent parent of every template clone and navigator copy; because it is
    /// inactive, everything under it stays inactive in the hierarchy.
    /// </summary>
    private static GameObject? _holder;
    /// <summary>
    /// Native pointer of the manager the prefabs were last registered on, zero before the first
    /// registration; Tick compares it with the current manager, so registration runs once per
    /// manager instance.
    /// </summary>
    private static nint _registeredOn;
    /// <summary>
    /// Set when building threw or built nothing; from then on Tick returns at its first check.
    /// </summary>
    private static bool _failed;

    /// <summary>
    /// One finished archetype: its definition, the prefab handed to Netcode, the scaled stats, and
    /// the frame count and framerate read from its asset data.
    /// </summary>
    public sealed class Built
    {
        public MonsterDef Def = null!;
        public NetworkObject Prefab = null!;
        public MonsterStats Stats;
        public int Frames;
        public float Framerate;
    }

    /// <summary>
    /// True once at least one archetype was built; BuildAll is not run again after that, even if
    /// some definitions were skipped.
    /// </summary>
    public static bool Ready => ByType.Count > 0;

    /// <summary>Called from the network-start hooks and every frame from the runner.</summary>
    public static void Tick(string when)
    {
        NetworkManager nm = NetworkManager.Singleton;
        // Returns early without a manager, after a failed build, or when this manager already has
        // the prefabs, so repeated calls from the hooks and the per-frame runner cost one pointer
        // comparison.
        if (nm == null || _failed || _registeredOn == nm.Pointer) return;
        System.Collections.Generic.Dictionary<int, NetworkObject> donors = FindDonors(nm);
        if (donors.Count == 0) return;                    // normal until the game's catalogue exists
        // Building happens once per session; a later manager only goes through Register, reusing
        // the same Built objects.
        if (!Ready) BuildAll(donors);
        // Still not ready here means BuildAll set _failed, so every later call also returns early.
        if (!Ready) return;
        Register(nm, when);
    }

    /// <summary>Vanilla network-prefab lists, keyed by EnemyType through Enemy.enemyType.</summary>
    private static System.Collections.Generic.Dictionary<int, NetworkObject> FindDonors(NetworkManager nm)
    {
        System.Collections.Generic.Dictionary<int, NetworkObject> map = new();
        Il2CppSystem.Collections.Generic.List<NetworkPrefabsList>? lists = nm.NetworkConfig?.Prefabs?.NetworkPrefabsLists;
        if (lists == null) return map;
        foreach (NetworkPrefabsList list in lists)
        {
            if (list == null || list.List == null) continue;
            foreach (NetworkPrefab np in list.List)
            {
                if (np?.Prefab == null) continue;
                Enemy? e = np.Prefab.GetComponent<Enemy>();
                if (e == null) continue;
                int t = (int)e.enemyType;
                // The ContainsKey check comes before the name check, so a wrongly named prefab
                // does not claim its EnemyType and a later prefab with the exact Enemy_ name can
                // still fill the slot; the first correctly named prefab wins.
                if (map.ContainsKey(t)) continue;
                if (np.Prefab.name != "Enemy_" + ((EnemyType)t)) continue;   // skip clone/debug lists
                // GetComponent can give null here; BuildAll treats a null donor the same as a
                // missing one.
                map[t] = np.Prefab.GetComponent<NetworkObject>();
            }
        }
        return map;
    }

    private static void BuildAll(System.Collections.Generic.Dictionary<int, NetworkObject> donors)
    {
        try
        {
            // The holder exists before the loop, so every Build can parent its clone and navigator
            // copy under it.
            _holder = new GameObject("SpellBrigadeMonsters_Templates");
            _holder.SetActive(false);                     // keep templates inert forever
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            _holder.hideFlags = HideFlags.HideAndDontSave; // out of the way of scene scans/validators

            foreach (MonsterDef def in Monsters.All)
            {
                // A missing donor skips only this definition; the remaining ones are still built.
                if (!donors.TryGetValue(def.DonorType, out NetworkObject? donor) || donor == null)
                {
                    ModLog.Error($"Donor {(EnemyType)def.DonorType} for the {def.Name} was not found among the game's network prefabs; it is not added.");
                    continue;
                }
                Built? b = Build(def, donor);
                // A null from Build means the asset did not load; the definition is skipped
                // without a message from this method.
                if (b != null) ByType[def.EnemyType] = b;
            }
        }
        catch (Exception e)
        {
            // Archetypes added before the throw stay in ByType, so Ready can still be true and the
            // current Tick still registers them, but every later Tick stops at the _failed check.
            _failed = true;
            ModLog.Error($"Building the monsters failed: {e}");
        }
        // Building nothing counts as a failure too, so retries stop when every donor or asset is
        // missing.
        if (!Ready) _failed = true;
    }

    /// <summary>
    /// Clones the donor under the hidden holder and rewrites the clone in place. Returns null only
    /// when the definition's asset does not load, and throws when the donor has no mesh child;
    /// BuildAll turns that throw into a failure of the whole build.
    /// </summary>
    private static Built? Build(MonsterDef def, NetworkObject donor)
    {
        MonsterConfig cfg = ModConfig.For(def);

        MonsterAssets.Loaded? a = MonsterAssets.Load(def.Name);
        if (a == null) return null;

        ModLog.Step("MonsterFactory: cloning " + donor.name + " for " + def.Name);
        // _holder is always set by BuildAll before any Build call, and parenting under it keeps
        // the clone inactive.
        GameObject go = UnityEngine.Object.Instantiate(donor.gameObject, _holder!.transform);
        go.name = def.PrefabName;

        Enemy? enemy = go.GetComponent<Enemy>();
        EnemyHealthContainer? health = go.GetComponent<EnemyHealthContainer>();
        EnemyNavigationController? nav = go.GetComponent<EnemyNavigationController>();
        EnemySpawnPickupsOnDeath? drop = go.GetComponent<EnemySpawnPickupsOnDeath>();
        Enemy? donorEnemy = donor.GetComponent<Enemy>();

        // Find the rendering object: the child with the mesh.
        Transform? visual = FindVisual(enemy!.visualsRoot);
        if (visual == null) throw new InvalidOperationException(donor.name + " has no MeshFilter under its VisualsRoot: " + Describe(go.transform));
        visual.name = def.Name + "_Visual";
        // Only the first built visual's layer is stored, while Fx.Layer is still negative; later
        // builds leave it unchanged.
        if (Fx.Layer < 0) Fx.Layer = visual.gameObject.layer;
        MeshFilter mf = visual.GetComponent<MeshFilter>();
        MeshRenderer mr = visual.GetComponent<MeshRenderer>();
        mf.sharedMesh = a.Mesh;
        mr.sharedMaterial = MonsterAssets.BuildMaterial(mr.sharedMaterial, def.Name, a);

        // Put the mesh on the visual's origin and apply the scale.
        float s = cfg.VisualScale.Value;
        // Zeroing the local position drops any offset the donor mesh had, so the new mesh sits on
        // the visual's origin.
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localScale = new Vector3(s, s, s);

        // The Leapling gets a second visual for its leap clip.
        if (def == Monsters.Leapling) AddLeapVisual(enemy.visualsRoot, visual, mr);

        if (def != Monsters.Leapling && def != Monsters.Shellsnail)
            ModLog.Info($"{def.Name}: {donor.name} looks like: {Describe(go.transform)}");

        if (def == Monsters.Urchin) UrchinSpines.Setup(go, _holder!.transform);
        if (def == Monsters.Sporecap) SporeCloud.Setup(go, _holder!.transform);

        // Collider: the reach is scaled, the centre stays on the feet.
        SbmFile file = a.Data;
        (float hitRadius, float hitCenterY) = HitboxFit.Fit(file.Scale[1] + file.Center[1], file.Scale[2] * 2f, file.Scale[0] * 2f, s);
        SphereCollider? sc = go.GetComponent<SphereCollider>();
        // Reference radius used when the clone has no SphereCollider; the navigator radius ratio
        // below divides by it.
        float vanillaRadius = 0.30f;
        if (sc != null)
        {
            // The donor's radius is read before it is overwritten, because the agent radius ratio
            // needs it.
            vanillaRadius = sc.radius;
            sc.radius = hitRadius;
            sc.center = new Vector3(0f, hitCenterY, 0f);
        }

        // Stats. The navigator's nav agent speed is the base move speed.
        float baseSpeed = 2.52f; // used only if the navigator is missing
        GameObject? navPrefab = nav != null ? nav.navigatorPrefab : null;
        NavMeshAgent? agent = navPrefab != null ? navPrefab.GetComponent<NavMeshAgent>() : null;
        // The speed is read from the donor's shared navigator prefab, before the clone is switched
        // to its own copy below.
        if (agent != null) baseSpeed = agent.speed;

        // The base values are the clone's health and the donor Enemy's contact damage. Experience
        // falls back to 1 when there is no drop component, and the four config multipliers scale
        // these bases.
        MonsterStats stats = MonsterStats.From(
            health!.maxHealth, donorEnemy!.contactDamage, baseSpeed,
            drop != null ? drop.numberOfExperience : 1f,
            cfg.HealthMultiplier.Value, cfg.DamageMultiplier.Value,
            cfg.SpeedMultiplier.Value, cfg.ExperienceMultiplier.Value);

        enemy.enemyType = (EnemyType)def.EnemyType;
        enemy.contactDamage = stats.ContactDamage;
        health.maxHealth = stats.MaxHealth;
        if (drop != null) drop.numberOfExperience = stats.Experience;

        // Give the clone its own navigator copy with our speed and radius.
        if (navPrefab != null)
        {
            // Copying keeps the donor's navigator prefab untouched, so vanilla enemies keep their
            // own speed and radius.
            GameObject navCopy = UnityEngine.Object.Instantiate(navPrefab, _holder!.transform);
            navCopy.name = def.PrefabName + "_Navigator";
            NavMeshAgent? ag = navCopy.GetComponent<NavMeshAgent>();
            if (ag != null)
            {
                ag.speed = stats.Speed;
                if (def == Monsters.Leapling) ag.acceleration = Mathf.Max(ag.acceleration, 250f);   // reach the burst speed on the first frame
                // The agent radius scales by the hitbox ratio clamped to 0.5–3. For example, a
                // vanilla radius of 0.30 with a hitbox of 0.45 gives ×1.5, while a hitbox of 1.2
                // gives 4, clamped to ×3. The 0.05 floor stops a tiny vanilla radius from
                // inflating the ratio.
                ag.radius = ag.radius * Mathf.Clamp(hitRadius / Mathf.Max(0.05f, vanillaRadius), 0.5f, 3.0f);
            }
            // nav is non-null here, because navPrefab was read from it.
            nav!.navigatorPrefab = navCopy;
        }

        NetworkObject no = go.GetComponent<NetworkObject>()!;
        // This hash is provisional; Register picks a free hash from HashSeed on each registration
        // and overwrites it.
        no.GlobalObjectIdHash = def.PrefabHash;

        ModLog.Info($"{def.Name} (EnemyType {def.EnemyType}) built from {donor.name}: base HP {stats.MaxHealth:0}, contact damage {stats.ContactDamage:0}, " +
                    $"speed {stats.Speed:0.00} m/s, XP {stats.Experience:0}, hitbox r {hitRadius:0.00} m, scale {s:0.##}.");
        return new Built { Def = def, Prefab = no, Stats = stats, Frames = file.Frames, Framerate = file.Framerate };
    }

    /// <summary>
    /// Name given to the leap visual's GameObject under the visuals root.
    /// </summary>
    public const string LeapVisualName = "Leapling_LeapVisual";

    /// <summary>Add the leap clip as a hidden sibling visual of the walk mesh, with the walk
    /// visual's layer, transform, shadow and rendering-layer settings.</summary>
    private static void AddLeapVisual(Transform visualsRoot, Transform visual, MeshRenderer main)
    {
        MonsterAssets.Loaded? l = MonsterAssets.Load("Leapling_leap");
        // A missing leap asset only logs; the walk visual is already in place, so the Leapling is
        // still built.
        if (l == null) { ModLog.Error("Leapling_leap.sbm is missing: Leaplings will not leap."); return; }
        // A frame count or framerate that differs from HopMotion's constants only warns; the clip
        // is still attached.
        if (l.Data.Frames != HopMotion.LeapFrames || Math.Abs(l.Data.Framerate - HopMotion.Framerate) > 0.01f)
            ModLog.Warn($"Leapling_leap.sbm has {l.Data.Frames} frames at {l.Data.Framerate} fps; the mod expects 56 at 40.");

        var go = new GameObject(LeapVisualName);
        // Layer, transform and renderer settings are copied from the walk visual, so both meshes
        // share placement, scale and lighting setup.
        go.layer = visual.gameObject.layer;
        go.transform.SetParent(visualsRoot, false);
        go.transform.localPosition = visual.localPosition;
        go.transform.localRotation = visual.localRotation;
        go.transform.localScale = visual.localScale;

        MeshFilter mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = l.Mesh;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = MonsterAssets.BuildClipMaterial(main.sharedMaterial, "Leapling_leap", l);
        mr.shadowCastingMode = main.shadowCastingMode;
        mr.receiveShadows = main.receiveShadows;
        mr.renderingLayerMask = main.renderingLayerMask;
        // Created disabled, so at spawn only the walk mesh is drawn.
        mr.enabled = false;
        ModLog.Info($"Leapling: leap clip ready ({l.Data.Frames} frames, {l.Data.LoopSeconds:0.00} s).");
    }

    /// <summary>Walk the hierarchy describing children and components (dump only).</summary>
    public static string Describe(Transform root, int depth = 0)
    {
        var sb = new StringBuilder();
        // Each node is written as its indented name, " (off)" when inactive, and its component
        // type names in brackets; children follow on the same line after " | ".
        sb.Append(' ', depth * 2).Append(root.name).Append(root.gameObject.activeSelf ? "" : " (off)").Append(" [");
        foreach (Component c in root.GetComponents<Component>())
            if (c != null) sb.Append(c.GetIl2CppType().Name).Append(' ');
        sb.Append(']');
        // A node at depth 5 is listed without its children, so the dump covers six levels counting
        // the root.
        if (depth > 4) return sb.ToString();
        for (int i = 0; i < root.childCount; i++) sb.Append(" | ").Append(Describe(root.GetChild(i), depth + 1));
        return sb.ToString();
    }

    /// <summary>First direct child with its own MeshFilter + MeshRenderer.</summary>
    private static Transform? FindVisual(Transform? root)
    {
        if (root == null) return null;
        // Only direct children are searched, so a mesh nested deeper under the visuals root is not
        // found and Build throws.
        for (int i = 0; i < root.childCount; i++)
        {
            Transform c = root.GetChild(i);
            if (c.GetComponent<MeshFilter>() != null && c.GetComponent<MeshRenderer>() != null) return c;
        }
        return null;
    }

    private static void Register(NetworkManager nm, string when)
    {
        // A running network only triggers a one-time warning; registration still goes ahead.
        if (nm.IsListening)
            ModLog.WarnOnce("late", "The network was already running when the monsters were registered; co-op joins may be refused until the game restarts.");

        // taken starts with the hashes of all prefabs that are not ours, and each chosen hash is
        // added below, so no two archetypes get the same value.
        System.Collections.Generic.HashSet<uint> taken = TakenHashes(nm);
        foreach (Built b in ByType.Values)
        {
            try
            {
                uint hash = Ids.PickFreeHash(b.Def.HashSeed, taken);
                if (hash != b.Def.PrefabHash) ModLog.Warn($"{b.Def.Name}: prefab hash {b.Def.PrefabHash} is taken; using {hash}.");
                // The hash is written before AddNetworkPrefab, so Netcode registers the prefab
                // under this value.
                b.Prefab.GlobalObjectIdHash = hash;
                taken.Add(hash);

                ModLog.Step("NetworkSetup: AddNetworkPrefab " + b.Def.Name);
                // An exception for one archetype is logged in the catch below, and the remaining
                // archetypes still register.
                nm.AddNetworkPrefab(b.Prefab.gameObject);
                ModLog.Info($"{b.Def.Name} registered with Netcode ({when}), GlobalObjectIdHash {hash}.");
            }
            catch (Exception e) { ModLog.Error($"Could not register the {b.Def.Name} with Netcode: {e}"); }
        }
        // Set even when some registrations threw, so a failed archetype is not retried on this
        // manager.
        _registeredOn = nm.Pointer;
    }

    private static System.Collections.Generic.HashSet<uint> TakenHashes(NetworkManager nm)
    {
        var taken = new System.Collections.Generic.HashSet<uint>();
        Il2CppSystem.Collections.Generic.List<NetworkPrefabsList>? lists = nm.NetworkConfig?.Prefabs?.NetworkPrefabsLists;
        if (lists == null) return taken;
        foreach (NetworkPrefabsList list in lists)
        {
            if (list == null || list.List == null) continue;
            foreach (NetworkPrefab np in list.List)
            {
                NetworkObject? n = np?.Prefab != null ? np.Prefab.GetComponent<NetworkObject>() : null;
                // Our own prefabs are left out, so a rebuild on a new manager may reuse our previous
                // hash, while a game prefab holding the same hash keeps it taken.
                if (n != null && !IsOurs(n, out _)) taken.Add(n.GlobalObjectIdHash);
            }
        }
        return taken;
    }

    /// <summary>True and the archetype, for a NetworkObject that is one of ours.</summary>
    public static bool IsOurs(NetworkObject prefab, out Built built)
    {
        built = null!;
        // Matching is by native pointer against the template prefabs, so spawned instances, being
        // separate objects, do not match.
        if (prefab == null) return false;
        foreach (Built b in ByType.Values)
            if (b.Prefab.Pointer == prefab.Pointer) { built = b; return true; }
        return false;
    }
}
