/*
 * Adds in-game self-test steps to an optional test kit, which is found by reflection, and runs
 * each step as a coroutine. A step spawns this mod's monsters near the local player, waits for the
 * mod's counters to change, logs marks, takes screenshots and records checks. Steps yield seconds,
 * Func<bool> conditions or null. Helpers that return IEnumerable (WaitReal, FrozenShot, HopShots,
 * LeapShots, NewFrog) are walked with foreach and each item is yielded again. NewFrog sets the
 * shared tracked frog and its navigation controller, which Slow and LeapShots then use. LeapShots
 * fills four static error lists that ClipSync clears first and judges at the end. Steps switch
 * global state such as HopDriver.TestHold, Quiet and Time.timeScale, and put it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SpellBrigadeMonsters.Core;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace SpellBrigadeMonsters.Game;

/// <summary>
/// Self-test steps for the optional test kit mod, reached through its self-test API by reflection. The mod
/// supplies steps and checks; the kit supplies pauses, close-ups and screenshots. Without the kit, nothing here runs.
/// </summary>
internal static class KitSelfTest
{
    /// <summary>
    /// Mod tag passed as the first argument to every kit call that takes one, so the kit groups
    /// this mod's steps, marks, checks and captures together.
    /// </summary>
    private const string Mod = "Monsters";
    private const float CloseDistance = 5f;       // metres
    /// <summary>
    /// Resolved once when the class is first used. This Type.GetType overload returns null instead
    /// of throwing when the kit assembly isn't loaded, and that null is what makes Register return
    /// early and the optional kit calls do nothing.
    /// </summary>
    private static readonly Type Api = Type.GetType("SpellBrigadeTestKit.SelfTestApi, SpellBrigadeTestKit");
    /// <summary>
    /// Per leap shot: how far, as a share of the leap path, the model sits from
    /// HopMotion.Leap.Progress(u). LeapShots fills it and ClipSync clears and judges it.
    /// </summary>
    private static readonly List<float> LeapErrors = new List<float>();
    /// <summary>
    /// Per leap shot: how many clip frames the shader's leap frame is from u times
    /// HopMotion.LeapFrames.
    /// </summary>
    private static readonly List<float> LeapFrameErrors = new List<float>();
    /// <summary>
    /// Hitbox share of the leap path taken at the last shot of each leap (target 0.84). 1 means the
    /// hitbox is at the landing spot.
    /// </summary>
    private static readonly List<float> HitboxAtLanding = new List<float>();
    /// <summary>
    /// Per leap shot: the difference between the hitbox's share and the model's share of the leap
    /// path.
    /// </summary>
    private static readonly List<float> HitboxGaps = new List<float>();
    /// <summary>
    /// Frog that NewFrog spawned and found. NewFrog clears it first, so it stays null when that
    /// frog could not be found.
    /// </summary>
    private static Transform _syncFrog;
    /// <summary>
    /// Navigation controller of _syncFrog. Slow and LeapShots read it and do nothing when it is
    /// missing.
    /// </summary>
    private static EnemyNavigationController _syncNav;
    /// <summary>
    /// Created on the first Slow call and used from then on as the key for the game's slow-down
    /// stack, so RemoveSlowDownStack meets the same key that AddOrUpdateSlowDownStack was given.
    /// </summary>
    private static GameObject _slowSource;

    /// <summary>
    /// True only when the kit type was found and its static Active property reads true. A missing
    /// property, a null value or a cast failure is caught and gives false.
    /// </summary>
    public static bool Active
    {
        get
        {
            try { return Api != null && (bool)Api.GetProperty("Active").GetValue(null); }
            catch { return false; }
        }
    }

    /// <summary>
    /// Hands the kit one entry per step: the mod tag, a label, a number and a factory. Because the
    /// factory is a Func&lt;IEnumerator&gt;, every run gets a fresh enumerator. The numbers are
    /// passed as written and are not used here. If a reflection call throws, the steps added before
    /// it stay added and the rest are skipped with a warning.
    /// </summary>
    public static void Register()
    {
        if (Api == null) return;
        try
        {
            var add = Api.GetMethod("AddStep");
            add.Invoke(null, new object[] { Mod, "spawn Leaplings + Shellsnail", 700, new Func<IEnumerator>(Spawn) });
            add.Invoke(null, new object[] { Mod, "Leapling hop-and-stop", 710, new Func<IEnumerator>(Hop) });
            add.Invoke(null, new object[] { Mod, "Leapling charge-up leap", 720, new Func<IEnumerator>(Leap) });
            add.Invoke(null, new object[] { Mod, "Leapling moves in step with its clip, frame by frame (normal and slowed)", 725, new Func<IEnumerator>(ClipSync) });
            add.Invoke(null, new object[] { Mod, "Leapling leap pose close-up: clip probe and a full jump frame by frame", 722, new Func<IEnumerator>(LeapPoses) });
            add.Invoke(null, new object[] { Mod, "Shellsnail trail fades", 730, new Func<IEnumerator>(Trail) });
            add.Invoke(null, new object[] { Mod, "Spine Urchin shoots a fan of spines", 740, new Func<IEnumerator>(UrchinShoots) });
            add.Invoke(null, new object[] { Mod, "Sporecap walks and leaves a spore cloud", 750, new Func<IEnumerator>(SporecapCloud) });
            add.Invoke(null, new object[] { Mod, "Sporecap swells and bursts next to a player (and only clouds if killed first)", 755, new Func<IEnumerator>(SporecapBurstStep) });
            add.Invoke(null, new object[] { Mod, "close-up showcase, one monster at a time", 760, new Func<IEnumerator>(Showcase) });
            ModLog.Info("Test Kit found: Monsters self-test steps added (700-730).");
        }
        catch (Exception e) { ModLog.Warn("Test Kit self-test steps not added: " + e.Message); }
    }

    // The kit's own calls.
    private static void Capture(string label) => Api?.GetMethod("Capture").Invoke(null, new object[] { Mod, label });
    /// <summary>
    /// Optional kit methods are looked up with ?. on GetMethod, so a kit without them turns these
    /// calls into no-ops.
    /// </summary>
    private static void Quiet(bool on) => Api?.GetMethod("Quiet")?.Invoke(null, new object[] { on });
    /// <summary>
    /// Returns the kit's verdict, so a step can stop early with `if (!Check(...)) yield break`.
    /// </summary>
    private static bool Check(bool ok, string what) => (bool)Api.GetMethod("Check").Invoke(null, new object[] { Mod, ok, what });
    private static void Mark(string text) => Api?.GetMethod("Mark").Invoke(null, new object[] { Mod, text });
    /// <summary>
    /// Gives -1 when the kit or its ClearEnemies method is missing, or when the call returns null.
    /// </summary>
    private static int ClearEnemies() => (int?)Api?.GetMethod("ClearEnemies")?.Invoke(null, null) ?? -1;
    private static void Follow(Transform t, float distance) => Api?.GetMethod("CloseUpFollow")?.Invoke(null, new object[] { t, distance });
    private static void CloseUpOff() => Api?.GetMethod("CloseUpOff")?.Invoke(null, null);

    /// <summary>
    /// Finds the player among the alive players whose owner is this machine's Netcode client. It
    /// returns null when there is no NetworkManager, no player manager, or no alive player owned
    /// locally. Steps that need a player throw InvalidOperationException when it is null.
    /// </summary>
    private static Transform LocalPlayer()
    {
        var net = Unity.Netcode.NetworkManager.Singleton;
        var players = Singleton<GameplayPlayerManager>.Instance != null ? Singleton<GameplayPlayerManager>.Instance.AlivePlayers : null;
        if (net == null || players == null) return null;
        var e = players.GetEnumerator();
        while (e.MoveNext())
        {
            var p = e.Current;
            if (p != null && p.OwnerClientId == net.LocalClientId) return p.transform;
        }
        return null;
    }

    /// <summary>
    /// Point on a flat circle around `at`. Yaw 0 is +Z and yaw 90 is +X. For example, at (0,0,0)
    /// with yaw 90 and distance 10 the point is (10,0,0). SpawnAt uses the same formula, so Newest
    /// can search near Around(...) for what SpawnAt placed.
    /// </summary>
    private static Vector3 Around(Vector3 at, float yaw, float distance) =>
        at + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * distance;

    // The point a close-up aims at: half a metre above the monster's feet, or nothing once it is gone.
    internal static Vector3? SubjectPoint(Transform t)
    {
        if (t == null || t.WasCollected) return null;
        return t.position + Vector3.up * 0.5f;
    }

    /// <summary>
    /// Spawns one prefab that MonsterFactory has already built, facing the player, and throws if
    /// that enemy type was never built.
    /// </summary>
    private static void SpawnAt(MonsterDef def, Vector3 at, float yaw, float distance)
    {
        if (!MonsterFactory.ByType.TryGetValue(def.EnemyType, out var built)) throw new InvalidOperationException(def.Name + " was not built");
        var spot = at + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * distance;
        // Snaps the spot to navmesh within 3 m. If no navmesh is that close, the raw circle point
        // is used.
        if (NavMesh.SamplePosition(spot, out var hit, 3f, NavMesh.AllAreas)) spot = hit.position;
        Singleton<EnemySpawner>.Instance.SpawnEnemy(built.Prefab, spot, EnemySpawnRotation.SpawnLookToPlayer);
    }

    /// <summary>
    /// Raises maxHealth on every built prefab, not only the ones being spawned, and the spawns
    /// happen while the raised values are in place. For example, 40 becomes 20000. The finally
    /// block puts each recorded value back, even when SpawnAt throws for a type that was not built.
    /// </summary>
    private static void SpawnTough(Vector3 at, params (MonsterDef def, float yaw, float distance)[] what)
    {
        // Survive the player's shots long enough to be watched. Values saved and put back.
        var hp = new List<(EnemyHealthContainer hc, float was)>();
        foreach (var built in MonsterFactory.ByType.Values)
        {
            var hc = built.Prefab.GetComponent<EnemyHealthContainer>();
            // The original value is recorded before the multiply, so the restore in finally does
            // not compound across calls.
            hp.Add((hc, hc.maxHealth));
            hc.maxHealth *= 500f;
        }
        try
        {
            foreach (var w in what) SpawnAt(w.def, at, w.yaw, w.distance);
        }
        finally
        {
            foreach (var (hc, was) in hp) hc.maxHealth = was;
        }
    }

    // The nearest monster of this kind to a spot, optionally skipping those that were already there.
    private static Transform Newest(MonsterDef def, Vector3 near, HashSet<IntPtr> before = null)
    {
        // Squared distances are enough for picking the smallest and save the square root. The
        // result stays null when no enemy of this type is left after the skips.
        Transform best = null;
        float bestDist = float.MaxValue;
        foreach (var enemy in Object.FindObjectsOfType<Enemy>())
        {
            // enemyType is compared as an int against MonsterDef.EnemyType.
            if (enemy == null || (int)enemy.enemyType != def.EnemyType) continue;
            // Enemies are told apart by their native Pointer, which is how Existing recorded them.
            if (before != null && before.Contains(enemy.Pointer)) continue;
            float d = (enemy.transform.position - near).sqrMagnitude;
            if (d < bestDist)
            {
                bestDist = d;
                best = enemy.transform;
            }
        }
        return best;
    }

    /// <summary>
    /// Snapshot of the native pointers of every Enemy present now. Passing it to Newest, or
    /// checking against it, separates enemies spawned after the snapshot.
    /// </summary>
    private static HashSet<IntPtr> Existing()
    {
        var set = new HashSet<IntPtr>();
        foreach (var enemy in Object.FindObjectsOfType<Enemy>())
            if (enemy != null) set.Add(enemy.Pointer);
        return set;
    }

    // A spawn direction near the preferred one with open ground, a clear view from the camera and no wall
    // between the spot and the player.
    private static float OpenYaw(Vector3 me, float preferred, float distance)
    {
        const int mask = ~Physics.IgnoreRaycastLayer;     // everything but Ignore Raycast
        var cam = Camera.main;
        // Without a main camera, a fixed direction up and backwards stands for the way toward the
        // camera.
        var toCamera = cam != null ? -cam.transform.forward : new Vector3(0f, 0.8f, -0.6f);
        for (int i = 0; i < 12; i++)
        {
            // For i = 0 the offset is 0. For i = 1 it is -30, for i = 2 it is +30, for i = 3 it is
            // -60, and so on.
            float yaw = preferred + (i % 2 == 0 ? 1 : -1) * ((i + 1) / 2) * 30f;
            var spot = Around(me, yaw, distance);
            // Tighter than SpawnAt's 3 m: the candidate must have navmesh within 1 m, or it is
            // skipped.
            if (!NavMesh.SamplePosition(spot, out var hit, 1f, NavMesh.AllAreas)) continue;
            spot = hit.position;
            // Anything inside a 1.3 m sphere centred 1.6 m above the spot, such as a wall or an
            // overhang, rejects it. Triggers are ignored.
            if (Physics.CheckSphere(spot + Vector3.up * 1.6f, 1.3f, mask, QueryTriggerInteraction.Ignore)) continue;
            // A hit within 7 m along the camera direction, cast from 0.6 m above the spot, means
            // something would stand between the camera and the monster.
            if (Physics.Raycast(spot + Vector3.up * 0.6f, toCamera, 7f, mask, QueryTriggerInteraction.Ignore)) continue;
            // A hit only rejects the spot if the blocker is more than 1.5 m short of the player's
            // distance and belongs to neither an enemy nor a player. Hits at the player's own body
            // or on creatures therefore don't count.
            if (Physics.Linecast(spot + Vector3.up * 0.6f, me + Vector3.up * 0.6f, out var block, mask, QueryTriggerInteraction.Ignore)
                && block.distance < Vector3.Distance(spot, me) - 1.5f
                && block.collider.GetComponentInParent<Enemy>() == null
                && block.collider.GetComponentInParent<GameplayPlayer>() == null) continue;
            // Logged only when the first candidate failed, so the marks show which direction was
            // used in the end.
            if (i > 0) Mark($"showcase: spot at {preferred:0} deg is blocked, using {yaw:0} deg");
            return yaw;
        }
        // When all 12 fail, the preferred yaw is used anyway.
        Mark($"showcase: no open spot found around {preferred:0} deg");
        return preferred;
    }

    /// <summary>
    /// Records up to two checks and then always takes the screenshot, whether or not they passed.
    /// With a body given, the subject must still be active and have at least one enabled renderer
    /// that some camera sees. The subject point must then fall in the central half of the viewport,
    /// in front of the camera. A missing subject or camera counts as a failed check.
    /// </summary>
    private static void FramedCapture(string label, Vector3? subject, Transform body = null)
    {
        var cam = Camera.main;
        if (body != null)
        {
            bool alive = !body.WasCollected && body.gameObject.activeInHierarchy;
            int drawn = 0;
            if (alive)
                foreach (var r in body.GetComponentsInChildren<Renderer>())
                    if (r.enabled && r.isVisible) drawn++;
            Check(alive && drawn > 0, $"{label}: the subject is alive and drawn ({(alive ? "active" : "gone")}, {drawn} renderer(s) on screen)");
        }
        if (subject.HasValue && cam != null)
        {
            var v = cam.WorldToViewportPoint(subject.Value);
            // z > 0 keeps points behind the camera out. For example, a viewport point of (0.5,
            // 0.6, 4) passes, while x = 0.8 fails.
            bool centred = v.z > 0f && v.x > 0.25f && v.x < 0.75f && v.y > 0.25f && v.y < 0.75f;
            Check(centred, $"{label}: subject in the middle of the frame (viewport {v.x:0.00}, {v.y:0.00}, {v.z:0.0} m)");
        }
        else Check(false, label + ": subject found to frame");
        Capture(label);
    }

    /// <summary>
    /// One condition on the real-time clock. That clock keeps running when Time.timeScale is 0, so
    /// the wait still ends while game time is stopped in FrozenShot and the probes. Callers walk it
    /// with foreach and yield its item.
    /// </summary>
    private static IEnumerable WaitReal(float seconds)
    {
        float until = Time.realtimeSinceStartup + seconds;
        yield return new Func<bool>(() => Time.realtimeSinceStartup >= until);
    }

    /// <summary>
    /// One text line on a frog's state, built from FrogMotion.Info, or "frog gone" when Info fails.
    /// The model-to-hitbox gap is measured flat, with y set to zero.
    /// </summary>
    private static string SyncLine(Transform frog)
    {
        if (!FrogMotion.Info(frog, out var fps, out var baseFps, out var hopPhase, out var leapU, out var leapFrame,
                out var model, out var hitbox, out var from, out var to))
            return "frog gone";
        var gap = model - hitbox; gap.y = 0f;
        // During a leap (leapU >= 0), the flat offsets of the model and hitbox from the start are
        // projected onto the flat start-to-target direction and divided by the path length. This
        // gives each one's share of the way. For example, from (0,0,0) to (6,0,0) with the model
        // at (3,1,0), the share is 0.50 and the height is 1.00 m.
        if (leapU >= 0f)
        {
            var way = to - from; way.y = 0f;
            var modelOff = model - from;
            var hitboxOff = hitbox - from;
            modelOff.y = hitboxOff.y = 0f;
            // The 0.01 m floor keeps the division finite when start and target coincide.
            float length = Mathf.Max(0.01f, way.magnitude);
            return $"LEAP clip frame {leapFrame:0.0}/56 (u {leapU:0.00}, expected model share {HopMotion.Leap.Progress(leapU):0.00}), model share {Vector3.Dot(modelOff, way.normalized) / length:0.00}, " +
                   $"hitbox share {Vector3.Dot(hitboxOff, way.normalized) / length:0.00}, model height {model.y - from.y:0.00} m, clip {fps:0.#}/{baseFps:0.#} fps";
        }
        // Outside a leap, the hop phase is named by band: below 0.2 sitting, to 0.3 push-off, to
        // 0.74 in the air, to 0.82 landing, and sitting again after that. The clip frame shown is
        // hopPhase times HopMotion.HopFrames.
        return $"HOP clip frame {hopPhase * HopMotion.HopFrames:0.0}/28 (phase {hopPhase:0.00}: {(hopPhase < 0.2f ? "sitting" : hopPhase < 0.3f ? "push-off" : hopPhase < 0.74f ? "in the air" : hopPhase < 0.82f ? "landing" : "sitting")}, " +
               $"expected share of the hop {HopMotion.Hop.Progress(hopPhase):0.00}), model {gap.magnitude:0.00} m from its hitbox, clip {fps:0.#}/{baseFps:0.#} fps";
    }

    // Game time stopped while the frame is logged and photographed.
    private static IEnumerable FrozenShot(Transform frog, string label)
    {
        // The previous scale is saved so the finally block can restore it once the shot is done or
        // the enumeration stops early.
        float scale = Time.timeScale;
        Time.timeScale = 0f;
        try
        {
            // Mark and Capture run with game time at 0, so the logged line and the screenshot
            // describe the same frame.
            Mark(label + ": " + SyncLine(frog));
            Capture(label);
            // The pause runs on real time, because WaitReal would never end on game time while the
            // scale is 0.
            foreach (var wait in WaitReal(0.4f)) yield return wait;
        }
        finally
        {
            // A saved scale of 0 is restored as 1, so a shot taken while the game was already
            // stopped leaves it running.
            Time.timeScale = scale > 0f ? scale : 1f;
        }
    }

    // The game's own slow-down on the test frog.
    private static void Slow(bool on)
    {
        // Does nothing when no frog is tracked or its controller is gone. The 0.5 is passed to the
        // game's own slow-down stack, keyed by _slowSource.
        if (_syncNav == null || _syncNav.WasCollected) return;
        if (_slowSource is null) _slowSource = new GameObject("SBM_SelfTestSlow");
        if (on) _syncNav.AddOrUpdateSlowDownStack(_slowSource, 0.5f);
        else _syncNav.RemoveSlowDownStack(_slowSource);
    }

    /// <summary>
    /// Spawns three tough Leaplings 9 m out at yaws 150, 165 and 180, plus one Shellsnail 6 m out
    /// at 40, all around the player. It waits until FrogMotion counts three more frogs and
    /// SnailTrail one more trail, then photographs the group. TestHold is set here and left on when
    /// this step ends.
    /// </summary>
    private static IEnumerator Spawn()
    {
        var me = LocalPlayer();
        if (me == null) throw new InvalidOperationException("no local player");
        var at = me.position;
        // Counts before spawning, so the wait below looks for the increase these spawns cause.
        int frogs0 = FrogMotion.Count, trails0 = SnailTrail.Trails;

        // Held parked after this, so the whole bench can be photographed.
        HopDriver.TestHold = true;
        SpawnTough(at,
            (Monsters.Leapling, 150f, 9f), (Monsters.Leapling, 165f, 9f), (Monsters.Leapling, 180f, 9f),
            (Monsters.Shellsnail, 40f, 6f));

        // This condition has no time limit of its own: it becomes true only when both counts have
        // risen.
        yield return new Func<bool>(() => FrogMotion.Count >= frogs0 + 3 && SnailTrail.Trails >= trails0 + 1);
        yield return 0.3f;

        Capture("monsters-spawned");
        Mark(ShaderClock.Describe);
        // The checks test the totals, not the increase, so frogs present before this step count
        // too.
        Check(FrogMotion.Count >= 3, $"Leaplings registered for hop/leap drawing ({FrogMotion.Count})");
        Check(SnailTrail.Trails >= 1, $"Shellsnail has its trail ({SnailTrail.Trails})");
    }

    /// <summary>
    /// For 2.8 real seconds, samples every frog that FrogMotion reports, once per frame, and keeps
    /// one Track per native pointer. From the tracks it picks a typical moving frog and checks that
    /// its model pauses between hops, that models stay near their hitboxes, and that almost no
    /// catch-up slides happened.
    /// </summary>
    private static IEnumerator Hop()
    {
        Quiet(true);
        int slides0 = FrogMotion.Slides;
        var tracks = new Dictionary<IntPtr, Track>();
        var frogs = new List<(IntPtr, Vector3, Vector3)>();
        bool shot = false;
        int frame = 0;
        float end = Time.realtimeSinceStartup + 2.8f;

        while (Time.realtimeSinceStartup < end)
        {
            // Fills frogs with (pointer, model position, root position) for each frog FrogMotion
            // knows.
            FrogMotion.All(frogs);
            foreach (var (ptr, model, root) in frogs)
            {
                var gap = model - root; gap.y = 0f;
                // On a frog's first sighting a Track is only created, with nothing measured.
                // Later, frames with zero deltaTime (game time stopped) add no travel and no
                // buckets, but the last positions are still refreshed below.
                if (tracks.TryGetValue(ptr, out var t) && Time.deltaTime > 0f)
                {
                    var step = model - t.LastModel; var rootStep = root - t.LastRoot;
                    step.y = rootStep.y = 0f;
                    // Root travel is the flat path length of the hitbox summed frame by frame, not
                    // the distance between start and end.
                    t.RootTravel += rootStep.magnitude;
                    // The model's speed over 0.05 s buckets: still buckets are the frog sitting between hops.
                    float time = Time.time;
                    // Buckets are cut on game time, each at least 0.05 s long. The first one only
                    // sets the baseline because BucketAt starts at -1. A bucket counts as still
                    // below 0.1 m/s. For example, 0.004 m in 0.05 s is 0.08 m/s and counts as
                    // still, while 0.02 m is 0.4 m/s and counts as moving.
                    if (time - t.BucketAt >= 0.05f)
                    {
                        var stepSum = model - t.BucketModel; stepSum.y = 0f;
                        if (t.BucketAt >= 0f) { t.Frames++; if (stepSum.magnitude / (time - t.BucketAt) < 0.1f) t.Still++; }
                        t.BucketModel = model; t.BucketAt = time;
                    }
                }
                else if (t == null) tracks[ptr] = t = new Track();
                // The largest flat model-to-root distance this frog showed during the window.
                t.MaxGap = Mathf.Max(t.MaxGap, gap.magnitude);
                t.LastModel = model;
                t.LastRoot = root;
            }
            // One photograph mid-hop.
            float hopPhase = HopMotion.Phase(ShaderClock.Now, HopMotion.Framerate, HopMotion.HopFrames, 0f);
            // The first 40 frames are skipped, then the first frame whose phase is between 0.45
            // and 0.6 is photographed.
            if (!shot && ++frame > 40 && hopPhase > 0.45f && hopPhase < 0.6f) { Capture("leaplings-mid-hop"); shot = true; }
            yield return null;
        }

        Quiet(false);

        Track best = null; float maxGap = 0f;
        var moved = new List<Track>();
        foreach (var t in tracks.Values)
        {
            maxGap = Mathf.Max(maxGap, t.MaxGap);
            if (best == null || t.RootTravel > best.RootTravel) best = t;
            // A mover has travelled more than 0.8 m over more than 10 buckets.
            if (t.RootTravel > 0.8f && t.Frames > 10) moved.Add(t);
        }
        if (best == null) throw new InvalidOperationException("no Leapling to follow");
        // The median mover, not the furthest: the furthest may be an outlier.
        moved.Sort((a, b) => ((float)a.Still / a.Frames).CompareTo((float)b.Still / b.Frames));
        var rep = moved.Count > 0 ? moved[moved.Count / 2] : best;
        // A representative with no buckets gives 0, which fails the still-fraction check below.
        var stillFraction = rep.Frames > 0 ? (float)rep.Still / rep.Frames : 0f;
        Mark($"hop: {tracks.Count} Leaplings followed, {moved.Count} moved; furthest {best.RootTravel:0.00} m; median mover {rep.RootTravel:0.00} m, " +
             $"model still in {stillFraction:P0} of {rep.Frames} looks; any model at most {maxGap:0.00} m from its hitbox");

        Check(best.RootTravel > 0.5f, $"a Leapling moved ({best.RootTravel:0.00} m in 2.8 s)");
        // The model must be still in between 15% and 65% of the buckets, so both constant sliding
        // and never moving fail.
        Check(stillFraction > 0.15f && stillFraction < 0.65f, $"its model sits still between hops ({stillFraction:P0} of frames still; expect about 40 %)");
        Check(maxGap < 2f, $"models stay near their hitboxes ({maxGap:0.00} m max)");
        // At most one new catch-up slide is allowed over the whole window.
        Check(FrogMotion.Slides - slides0 <= 1, $"no model would have teleported while hopping ({FrogMotion.Slides - slides0} catch-up slides)");
    }

    /// <summary>
    /// Runs two rounds, each with a fresh tough Leapling 9 m out (yaw 250, then 300). Each round
    /// forces a leap, waits for four clip phases and then for HopDriver's post-landing measurement.
    /// Only round 2 is photographed and checked for its effects. A third frog is then killed
    /// mid-leap to check that its warnings go away. Final checks cover slides per leap, landing
    /// misses and movement locks.
    /// </summary>
    private static IEnumerator Leap()
    {
        Quiet(true);
        // Baselines for the whole step, so the checks at the end count every leap and slide from
        // both rounds and the kill test.
        int leapSlides0 = FrogMotion.Slides, leaps0 = FrogMotion.LeapsBegun;
        for (int round = 1; round <= 2; round++)
        {
            // Per-round baselines: the leap wait and the measurement wait look for counters rising
            // above these.
            int begun = FrogMotion.LeapsBegun, checks = HopDriver.Checks;
            // A fresh frog beside the player for each round; the second round is photographed.
            var p = LocalPlayer();
            if (p == null) throw new InvalidOperationException("no local player");
            var at = p.position;
            SpawnTough(at, (Monsters.Leapling, round == 1 ? 250f : 300f, 9f));
            yield return 0.3f;
            // Tracing is armed before the leap is asked for, so the trace taken with TakeTrace
            // covers this leap.
            FrogMotion.TraceNextLeap();
            HopDriver.LeapSoon();
            // This wait has no time limit: it ends only when some frog begins a leap.
            yield return new Func<bool>(() => FrogMotion.LeapsBegun > begun);
            int fx0 = Fx.Spawned, visibleFx = -1, visibleRing = -1;
            foreach (var (phase, label) in new[] { (0.22f, "leap-1-crouch"), (0.47f, "leap-2-take-off"),
                                                   (0.64f, "leap-3-top-of-arc"), (0.84f, "leap-4-touch-down") })
            {
                // Moves on when the playing leap reaches the phase, or when PlayingPhase turns
                // negative. So a leap that ended or was lost does not stall the remaining phases.
                yield return new Func<bool>(() => FrogMotion.PlayingPhase() >= phase || FrogMotion.PlayingPhase() < 0f);
                if (round == 2) Capture(label);
                // The on-screen counts are taken at take-off only: decals, plus own shapes and
                // game danger circles together.
                if (round == 2 && label == "leap-2-take-off") { visibleFx = Fx.VisibleDecals(); visibleRing = Fx.VisibleShapes() + DangerCircle.Visible(); }
            }
            // Waits until HopDriver.Checks rises, after which LastAgentMiss and LastRootMiss
            // describe this round's landing.
            yield return new Func<bool>(() => HopDriver.Checks > checks);
            if (round == 2) Capture("leap-5-after");
            // fx0 was read after the leap began, so at least three decals must appear during this
            // leap alone.
            if (round == 2) { Check(Fx.Spawned - fx0 >= 3, $"leap effects shown: warning ring, blob shadow, landing dust ({Fx.Spawned - fx0} decals)"); }
            if (round == 2) { Check(visibleFx > 0, $"leap ground markers are drawn on screen at take-off ({visibleFx} visible)"); }
            if (round == 2) { Check(visibleRing > 0, $"the landing warning circle is drawn on screen at take-off ({visibleRing} visible; game circle from {DangerCircle.Source})"); }
            Mark($"leap round {round}: agent {HopDriver.LastAgentMiss:0.00} m from the landing spot when it lands, hitbox {HopDriver.LastRootMiss:0.00} m 0.5 s later");
            Mark($"leap round {round} trace (shader frame:model share of the way:hitbox share): {FrogMotion.TakeTrace()}");
            // Hold is set again before the 1.5 s pause between rounds.
            HopDriver.TestHold = true;
            yield return 1.5f;
        }

        // A leaping frog killed mid-leap must take its landing warning with it.
        {
            var p = LocalPlayer();
            int begun = FrogMotion.LeapsBegun;
            if (p != null)
            {
                // Same tough spawn, but the leap wait is capped at 6 real seconds. If no leap
                // starts, PlayingVisual may give nothing, hc stays null and the first check fails.
                SpawnTough(p.position, (Monsters.Leapling, 200f, 9f));
                yield return 0.3f;
                HopDriver.LeapSoon();
                float until = Time.realtimeSinceStartup + 6f;
                yield return new Func<bool>(() => FrogMotion.LeapsBegun > begun || Time.realtimeSinceStartup > until);
                var vis = FrogMotion.PlayingVisual();
                var hc = vis != null ? vis.GetComponentInParent<EnemyHealthContainer>() : null;
                int warningsBefore = FrogMotion.WarningsOf(vis);
                // HealthDepleted(false) kills the frog directly, at the moment its warnings are
                // up.
                if (hc != null) hc.HealthDepleted(false);
                yield return 0.25f;
                // 0.25 s after the kill, the same visual's warning count must be zero or less.
                int warningsAfter = FrogMotion.WarningsOf(vis);
                Mark($"leap kill: a leaping frog was killed; its warnings before {warningsBefore}, after {warningsAfter}; all frogs' warnings now {FrogMotion.LiveWarnings()}, cleared {FrogMotion.WarningsCleared}");
                Check(hc != null && warningsBefore > 0, $"a leaping frog was found and killed ({warningsBefore} warnings up)");
                Check(warningsAfter <= 0, $"its landing warning is gone once it dies ({warningsAfter} left)");
            }
        }
        // Hold and quiet are released only after the kill test, so leaps from other frogs don't
        // disturb it.
        HopDriver.TestHold = false;
        Quiet(false);

        int slides = FrogMotion.Slides - leapSlides0, leaps = FrogMotion.LeapsBegun - leaps0;
        // Allows one slide per two leaps plus one. For example, 3 leaps allow 2 slides, counted
        // over every leap since the step began.
        Check(slides <= leaps / 2 + 1, $"models do not snap after their leaps ({slides} catch-up slides over {leaps} leaps)");
        // A negative miss fails as well as one of 1.25 m or more. The values are the last ones
        // HopDriver recorded.
        Check(HopDriver.LastAgentMiss >= 0f && HopDriver.LastAgentMiss < 1.25f, $"pathfinding agent carried to the landing spot ({HopDriver.LastAgentMiss:0.00} m off at landing)");
        Check(HopDriver.LastRootMiss >= 0f && HopDriver.LastRootMiss < 2f, $"Leapling (hitbox) arrived at the landing spot ({HopDriver.LastRootMiss:0.00} m off 0.5 s after)");
        Check(!HopDriver.LastOurLockHeld, "the mod released its movement lock after the leap");
        // The message names which side still holds the movement lock.
        Check(!HopDriver.LastStillLocked, "Leapling moves again after the leap (movement " + (HopDriver.LastStillLocked ? "locked, by " + (HopDriver.LastOurLockHeld ? "the mod" : "the game: freeze or knockback") : "free") + ")");
    }

    /// <summary>
    /// Waits until at least three trail bits are placed, then photographs them. It takes the faded
    /// count as a baseline and notes how many bits are out a second later. After the configured
    /// trail life plus 2 s, enough must have faded and none may be older than life plus 2.5 s. For
    /// example, a life of 5 s waits 7 s and flags bits older than 7.5 s.
    /// </summary>
    private static IEnumerator Trail()
    {
        // The config value is read once, before the waits, so all thresholds below use the same
        // life.
        float life = ModConfig.TrailSeconds.Value;
        // No time limit: this waits for a snail to lay its third bit.
        yield return new Func<bool>(() => SnailTrail.Placed >= 3);
        Quiet(true);
        yield return 1f;
        Capture("snail-trail");
        Mark("trail bit: " + SnailTrail.DescribeOne());
        int faded0 = SnailTrail.Faded;
        int live0 = SnailTrail.Placed - faded0;
        yield return 1f;
        // Placed now minus the faded count at the baseline: the bits out at the baseline plus
        // those placed in the following second.
        int early = SnailTrail.Placed - faded0;
        yield return life + 2f;
        Capture("snail-trail-later");
        Quiet(false);
        int lingering = SnailTrail.LiveOlderThan(life + 2.5f);
        Mark($"trail: {SnailTrail.Placed} bits placed, {SnailTrail.Faded} faded, {lingering} still there after {life + 2.5f:0.#} s");
        // Passes if nothing was out, or if at least that many bits have faded since the baseline.
        Check(early == 0 || SnailTrail.Faded - faded0 >= early, $"trail bits fade ({SnailTrail.Faded - faded0} in the last {life + 3f:0.#} s; {early} were out in its first second, {live0} at its start)");
        Check(lingering == 0, $"no trail bit lives longer than {life + 2.5f:0.#} s ({lingering} do)");

        // A second snail on open ground, where the trail is easy to see.
        var me = LocalPlayer();
        if (me != null)
        {
            Quiet(true);
            // A second, tough snail 11 m out at yaw 90, photographed after 4 s of crawling.
            SpawnTough(me.position, (Monsters.Shellsnail, 90f, 11f));
            yield return 4f;
            Capture("snail-trail-open-ground");
            Quiet(false);
        }
        // Reports Upright's watched models, corrections and worst tilt, gathered during the whole
        // run so far.
        Mark($"upright guard: {Upright.Count} models watched, corrected {Upright.Corrections}x, worst tilt {Upright.WorstTilt:0} deg (see the log for what tilted them)");
    }

    /// <summary>
    /// Spawns two tough urchins 8 m out at yaws 60 and 300. It photographs them walking, their
    /// recoil after a wind-up and the cluster split. Then it kills a fresh urchin right after it
    /// winds up and checks that its spike still splits. The summary checks count from the snapshots
    /// taken before the kill test, so they include its splits too.
    /// </summary>
    private static IEnumerator UrchinShoots()
    {
        var p = LocalPlayer();
        if (p == null) throw new InvalidOperationException("no local player");
        if (!MonsterFactory.ByType.ContainsKey(Monsters.Urchin.EnemyType))
            throw new InvalidOperationException("the Urchin was not built (see SpellBrigadeMonsters.log)");
        int fired0 = UrchinSpines.Fired;
        SpawnTough(p.position, (Monsters.Urchin, 60f, 8f), (Monsters.Urchin, 300f, 8f));
        yield return 1.2f;
        Capture("urchins-walking");
        Quiet(true);
        // One 15 s budget, set before the first wind-up wait, serves both the wind-up and the
        // split waits.
        float until = Time.realtimeSinceStartup + 15f;
        yield return 1f;
        int wind0 = UrchinSpines.WindUps;
        yield return new Func<bool>(() => UrchinSpines.WindUps > wind0 || Time.realtimeSinceStartup > until);
        yield return 0.3f;
        Capture("urchin-recoil");
        // Baselines at recoil time, used by the split, shard and drop figures at the end.
        int splits0 = UrchinSpines.Splits, shards0 = UrchinSpines.Shards, dropped0 = UrchinSpines.Dropped;
        yield return new Func<bool>(() => UrchinSpines.Splits > splits0 || Time.realtimeSinceStartup > until);
        yield return 0.12f;
        Capture("urchin-cluster-split");
        yield return 2.5f;

        // An urchin killed right after it shoots: its spike must still split.
        int sp1, sh1;
        {
            // The field is cleared so only the new urchin can wind up. It goes 8 m out in an open
            // direction around yaw 120.
            ClearEnemies();
            yield return 0.5f;
            var me = LocalPlayer();
            if (me != null) SpawnTough(me.position, (Monsters.Urchin, OpenYaw(me.position, 120f, 8f), 8f));
            // Verbose stays on from the spawn until 1.2 s after the kill, covering the split that
            // follows.
            UrchinSpines.Verbose = true;
            int w1 = UrchinSpines.WindUps;
            sp1 = UrchinSpines.Splits;
            sh1 = UrchinSpines.Shards;
            float killUntil = Time.realtimeSinceStartup + 8f;
            // Waits up to 8 s for the new urchin's wind-up before killing it.
            yield return new Func<bool>(() => UrchinSpines.WindUps > w1 || Time.realtimeSinceStartup > killUntil);
        }
        int killed = 0;
        // Kills every living urchin found, by enemy type and health above zero, not only the one
        // just spawned.
        foreach (var hc in Object.FindObjectsOfType<EnemyHealthContainer>())
        {
            var enemy = hc != null ? hc.GetComponent<Enemy>() : null;
            if (enemy != null && (int)enemy.enemyType == Monsters.Urchin.EnemyType && hc.CurrentHealth > 0f)
            {
                hc.HealthDepleted(false);
                killed++;
            }
        }
        yield return 1.2f;
        UrchinSpines.Verbose = false;
        Mark($"urchin kill: {killed} urchin(s) killed right after a shot; then {UrchinSpines.Splits - sp1} split(s), {UrchinSpines.Shards - sh1} shards, spikes kept flying after death {UrchinSpines.KeptAfterDeath}x, carried on after the game removed them {UrchinSpines.Revived}x, early bursts near a player {UrchinSpines.EarlySplits} so far");
        Check(killed > 0 && UrchinSpines.Splits > sp1, $"a spike still splits after its urchin died ({UrchinSpines.Splits - sp1} splits, {UrchinSpines.Shards - sh1} shards)");
        Quiet(false);

        // splits0 and dropped0 predate the kill test, so its splits are counted here as well.
        int split = UrchinSpines.Splits - splits0, stopped = UrchinSpines.Dropped - dropped0;
        Check(split >= 1, $"cluster spikes split in flight ({split} split, {stopped} stopped first by hits)");
        int fired = UrchinSpines.Fired - fired0;
        Mark($"urchin: {fired} projectiles set up, {UrchinSpines.Splits - splits0} split(s) into {UrchinSpines.Shards - shards0} shards, last aim error {UrchinSpines.LastAimError:0.0} deg");
        Check(UrchinSpines.Splits > splits0, $"the cluster spike splits in flight ({UrchinSpines.Splits - splits0} splits)");
        // Compares all shards made since the baseline with one configured shard count, so a single
        // full split is enough to pass.
        Check(UrchinSpines.Shards - shards0 >= ModConfig.UrchinShards.Value, $"each split makes {ModConfig.UrchinShards.Value} shards ({UrchinSpines.Shards - shards0} made)");
        Check(UrchinSpines.WindUps > wind0, $"urchins puff up as they shoot ({UrchinSpines.WindUps - wind0} recoils)");
        // LastAimError is in degrees. A negative value fails as well as one of 2 or more.
        Check(UrchinSpines.LastAimError >= 0f && UrchinSpines.LastAimError < 2f, $"spines fly point first ({UrchinSpines.LastAimError:0.0} deg off)");
    }

    /// <summary>
    /// Photographs one tough Sporecap walking, then spawns two with normal health 3.5 m from the
    /// player. Those still alive after 2 s are killed directly. The step then waits up to 20 s for
    /// the StinkbugDamageZone count to rise above its earlier value, photographs the cloud, and
    /// checks both the zone count and SporeCloud.Bursts.
    /// </summary>
    private static IEnumerator SporecapCloud()
    {
        var me = LocalPlayer();
        if (me == null) throw new InvalidOperationException("no local player");
        if (!MonsterFactory.ByType.ContainsKey(Monsters.Sporecap.EnemyType))
            throw new InvalidOperationException("the Sporecap was not built (see SpellBrigadeMonsters.log)");
        SpawnTough(me.position, (Monsters.Sporecap, 120f, 7f));
        yield return 1.5f;
        Capture("sporecap-walking");

        // Two more right next to the player, with normal health, killed directly if they survive.
        int zones0 = Object.FindObjectsOfType<StinkbugDamageZone>().Length;
        var before = Existing();
        // SpawnAt without SpawnTough, so these two keep their normal health.
        SpawnAt(Monsters.Sporecap, me.position, 200f, 3.5f);
        SpawnAt(Monsters.Sporecap, me.position, 240f, 3.5f);
        yield return 0.3f;
        var victims = new List<Transform>();
        // Only Sporecaps whose pointer was not in the snapshot are taken as victims.
        foreach (var enemy in Object.FindObjectsOfType<Enemy>())
            if (enemy != null && (int)enemy.enemyType == Monsters.Sporecap.EnemyType && !before.Contains(enemy.Pointer))
                victims.Add(enemy.transform);
        yield return 2f;
        int killed = 0;
        foreach (var v in victims)
        {
            // Skips victims already gone or inactive, for example ones the player's spells killed
            // during the 2 s.
            if (v == null || v.WasCollected || !v.gameObject.activeInHierarchy) continue;
            var hc = v.GetComponent<EnemyHealthContainer>();
            if (hc == null) continue;
            hc.HealthDepleted(false);
            killed++;
        }
        Mark($"sporecap: {victims.Count} spawned next to the player, {killed} still alive after 2 s were killed directly");
        float until = Time.realtimeSinceStartup + 20f;
        // Finding all damage zones in the scene is repeated on every poll of this condition.
        yield return new Func<bool>(() => Object.FindObjectsOfType<StinkbugDamageZone>().Length > zones0 || Time.realtimeSinceStartup > until);
        int zones = Object.FindObjectsOfType<StinkbugDamageZone>().Length - zones0;
        Quiet(true);
        yield return 0.8f;
        Capture("spore-cloud");
        Quiet(false);
        Mark($"sporecap: {zones} spore cloud(s) after the kills; models corrected upright {Upright.Corrections}x (worst tilt {Upright.WorstTilt:0} deg)");
        Check(zones > 0, $"a dead Sporecap leaves a spore cloud ({zones})");
        Check(SporeCloud.Bursts > 0, $"the cloud's edge is marked on the ground ({SporeCloud.Bursts} bursts)");
    }

    /// <summary>
    /// Needs the kit's close-up camera and skips otherwise. It checks that a tracked frog's model
    /// moves on the clip's air frames and not its sitting frames, first at normal speed and then
    /// under the game's slow-down. It then takes frozen shots through two leaps, the second slowed
    /// mid-leap, and judges the four error lists. The finally block undoes the slow, a stopped
    /// timescale, the hold and the close-up, even when a check stops the step early.
    /// </summary>
    private static IEnumerator ClipSync()
    {
        var me = LocalPlayer();
        if (me == null) throw new InvalidOperationException("no local player");
        if (Api?.GetMethod("CloseUpFollow") == null)
        {
            Mark("clip sync skipped: this test kit has no close-up camera");
            yield break;
        }
        Quiet(true);
        Api?.GetMethod("HideLootBeams")?.Invoke(null, new object[] { true });
        HopDriver.TestHold = true;
        // The lists are static and shared with LeapShots, so they are emptied before each run.
        LeapErrors.Clear();
        LeapFrameErrors.Clear();
        HitboxAtLanding.Clear();
        HitboxGaps.Clear();
        try
        {
            // Normal speed: the model moves only on the clip's air frames.
            foreach (var w in NewFrog(me, 300f)) yield return w;
            if (!Check(_syncFrog != null, "clip sync: a fresh test frog is tracked")) yield break;
            // FrogMotion keeps adding model movement into these two totals. Zeroing them here
            // limits the totals to this phase.
            FrogMotion.MovedInAir = FrogMotion.MovedSitting = 0f;
            foreach (var w in HopShots(_syncFrog, "normal", 3f)) yield return w;
            foreach (var w in WaitReal(0.7f)) yield return w;
            float air = FrogMotion.MovedInAir, sitting = FrogMotion.MovedSitting;
            Mark($"clip sync normal: model moved {air:0.00} m on air frames, {sitting:0.00} m on sitting frames");
            // Sitting movement may be at most 12% of all movement. For example, 2.0 m in the air
            // and 0.2 m sitting passes, because 0.2 ≤ 0.12 × 2.2 = 0.264.
            Check(air > 0.5f && sitting <= 0.12f * (air + sitting), $"normal speed: the frog moves only while its clip shows it in the air ({air:0.00} m air, {sitting:0.00} m sitting)");

            // Slowed by the game: the clip slows with it, and the model still moves only in the air.
            foreach (var w in NewFrog(me, 300f)) yield return w;
            if (!Check(_syncFrog != null, "clip sync: a second test frog is tracked")) yield break;
            // Clip rate before the slow and the frog's normal rate, read from the second fresh
            // frog.
            FrogMotion.Info(_syncFrog, out var fps0, out var baseFps, out _, out _, out _, out _, out _, out _, out _);
            Slow(true);
            foreach (var w in WaitReal(0.3f)) yield return w;
            // The rate is read again 0.3 real seconds after the slow was applied.
            FrogMotion.Info(_syncFrog, out var fps1, out _, out _, out _, out _, out _, out _, out _, out _);
            Mark($"clip sync: game slow {_syncNav.CurrentSlowdown:0.00}, speed x{_syncNav.GetSpeedMultiplier():0.00}, clip {fps0:0.#} -> {fps1:0.#} fps (normal {baseFps:0.#})");
            // The slowed rate must be under 90% of the normal rate. For example, a normal rate of
            // 30 fps needs a slowed rate below 27.
            Check(fps1 < baseFps * 0.9f, $"the game's slow slows the frog's clip and the mod sees it ({fps0:0.#} -> {fps1:0.#} fps)");
            FrogMotion.MovedInAir = FrogMotion.MovedSitting = 0f;
            // The slowed run gets 5 s instead of 3 for its six shots, since the clip plays slower.
            foreach (var w in HopShots(_syncFrog, "slowed", 5f)) yield return w;
            foreach (var w in WaitReal(1.2f)) yield return w;
            float slowAir = FrogMotion.MovedInAir, slowSitting = FrogMotion.MovedSitting;
            Mark($"clip sync slowed: model moved {slowAir:0.00} m on air frames, {slowSitting:0.00} m on sitting frames");
            Check(slowAir > 0.3f && slowSitting <= 0.12f * (slowAir + slowSitting), $"slowed: the frog still moves only while its clip shows it in the air ({slowAir:0.00} m air, {slowSitting:0.00} m sitting)");
            // The slow is removed before the next NewFrog replaces the tracked frog and its
            // controller.
            Slow(false);

            // Leaps, one at normal speed and one slowed mid-leap.
            foreach (var w in NewFrog(me, 300f)) yield return w;
            // A leap is only filmed when NewFrog found its frog. Otherwise the shot counts fall
            // short and the checks below fail.
            if (_syncFrog != null)
                foreach (var w in LeapShots(_syncFrog, "normal", false)) yield return w;
            foreach (var w in NewFrog(me, 300f)) yield return w;
            if (_syncFrog != null)
                foreach (var w in LeapShots(_syncFrog, "slowed", true)) yield return w;
            Slow(false);

            float worstWay = 0f, worstFrame = 0f;
            foreach (var e in LeapErrors) worstWay = Mathf.Max(worstWay, e);
            foreach (var e in LeapFrameErrors) worstFrame = Mathf.Max(worstFrame, e);
            // Two leaps of up to six shots each give at most 12 entries, and at least 8 are
            // required.
            Check(LeapErrors.Count >= 8, $"leap shots taken ({LeapErrors.Count})");
            // Worst clip-frame error under 0.6 frames.
            Check(worstFrame < 0.6f, $"the leap clip shows the frame its clock says (worst {worstFrame:0.00} frames off)");
            // Worst model error under 0.08 of the leap path.
            Check(worstWay < 0.08f, $"the leaping model is where its clip frame puts it (worst {worstWay:0.00} of the way off)");
            // Starts at 1 and keeps the smallest landing share, so one late hitbox decides the
            // result.
            float landed = 1f;
            foreach (var l in HitboxAtLanding) landed = Mathf.Min(landed, l);
            float worstGap = 0f;
            foreach (var g in HitboxGaps) worstGap = Mathf.Max(worstGap, g);
            // Worst hitbox-to-model gap of 0.3 of the way or less, over at least 8 shots.
            Check(HitboxGaps.Count >= 8 && worstGap <= 0.3f, $"the hitbox keeps up with the model through every leap shot (worst {worstGap:0.00} of the way apart; round 46 was 0.46 early)");
            // Every measured landing must have the hitbox at 0.75 of the way or more, with at
            // least two leaps measured.
            Check(HitboxAtLanding.Count >= 2 && landed >= 0.75f, $"the hitbox lands with the model: at touch-down it is {landed:0.00} of the way ({HitboxAtLanding.Count} leaps; round 45 was 0.45)");
        }
        finally
        {
            Slow(false);
            // A timescale left at 0 by an interrupted frozen shot is put back to 1. Any other
            // value stays as it is.
            Time.timeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
            HopDriver.TestHold = false;
            CloseUpOff();
        }
    }

    /// <summary>
    /// Waits for the frog to sit (phase below 0.05), then takes a frozen shot at each of six hop
    /// phases. One deadline `limit` seconds away covers all waits. Once it passes, the remaining
    /// shots are taken at whatever phase the clip shows. Labels use the target in hundredths, so
    /// 0.25 gives "sync-hop-normal-25".
    /// </summary>
    private static IEnumerable HopShots(Transform frog, string tag, float limit)
    {
        // -1 when FrogMotion no longer knows the frog, which also ends each wait.
        float Phase() => FrogMotion.Info(frog, out _, out _, out var hopPhase, out _, out _, out _, out _, out _, out _) ? hopPhase : -1f;

        float until = Time.realtimeSinceStartup + limit;
        // Start from a sitting frog.
        yield return new Func<bool>(() => Phase() < 0.05f || Time.realtimeSinceStartup > until);
        foreach (float target in new[] { 0.1f, 0.25f, 0.4f, 0.55f, 0.7f, 0.9f })
        {
            yield return new Func<bool>(() => Phase() >= target || Phase() < 0f || Time.realtimeSinceStartup > until);
            foreach (var w in FrozenShot(frog, $"sync-hop-{tag}-{(int)(target * 100f):00}")) yield return w;
        }
    }

    /// <summary>
    /// Needs the close-up camera. With game time stopped on a fresh frog, it runs three probe
    /// series: the main clip at fps 0 and offsets 0, 7, 14 and 21, a set of hit-flash settings, and
    /// six fixed leap frames, each logged and photographed. A second fresh frog is then made to
    /// leap and filmed in frozen shots at 17 points of the leap. The finally blocks end probes,
    /// restore the timescale, release the hold, switch the flash back on and drop the close-up.
    /// </summary>
    private static IEnumerator LeapPoses()
    {
        var me = LocalPlayer();
        if (me == null) throw new InvalidOperationException("no local player");
        if (Api?.GetMethod("CloseUpFollow") == null)
        {
            Mark("leap poses skipped: no close-up camera");
            yield break;
        }
        Quiet(true);
        Api?.GetMethod("HideLootBeams")?.Invoke(null, new object[] { true });
        HopDriver.TestHold = true;
        Transform frog = null;
        float until = 0f;
        // -2 when the frog is missing or FrogMotion fails, so negative means no leap is playing or
        // there is no frog at all.
        float LeapU() => FrogMotion.Info(frog, out _, out _, out _, out var u, out _, out _, out _, out _, out _) ? u : -2f;
        try
        {
            foreach (var w in NewFrog(me, 300f)) yield return w;
            frog = _syncFrog;
            if (!Check(frog != null, "leap poses: a test frog")) yield break;
            var enemy = frog.GetComponent<Enemy>();
            // The close-up follows the visuals root when the enemy has one, otherwise the frog's
            // transform.
            Follow(enemy != null && enemy.visualsRoot != null ? enemy.visualsRoot : frog, 3.5f);
            foreach (var w in WaitReal(0.8f)) yield return w;
            Mark("leap poses: " + FrogMotion.LeapMaterialInfo(frog) + "; shader clock " + ShaderClock.Describe);

            // Clip probes with game time stopped.
            float scale = Time.timeScale;
            Time.timeScale = 0f;
            try
            {
                // Reads Unity's built-in global _Time shader vector. Its y component is the shader
                // time in seconds, logged next to ShaderClock.Now for comparison.
                double time = Shader.GetGlobalVector("_Time").y;
                Mark($"leap-probe: global _Time.y {time:0.###}, ShaderClock.Now {ShaderClock.Now:0.###}");
                foreach (float offset in new[] { 0f, 7f, 14f, 21f })
                {
                    // Each probe call is followed by a short real-time wait before its mark and
                    // capture, then a longer one before the next probe.
                    string probe = FrogMotion.ProbeMain(frog, 0f, offset);
                    foreach (var w in WaitReal(0.15f)) yield return w;
                    Mark($"main-probe offset {offset:0} at fps 0 ({probe})");
                    Capture($"main-probe-off{offset:00}");
                    foreach (var w in WaitReal(0.3f)) yield return w;
                }
                FrogMotion.ProbeEnd(frog);

                Mark("flash-probe: " + FrogMotion.FlashInfo(frog));
                var red = new Color(1f, 0.3f, 0.15f, 1f);
                // Each entry is a name, a colour (null leaves it unset) and a flash value (-1
                // leaves it unset). The last one uses the shader time read above.
                foreach (var (name, color, flash) in new (string, Color?, float)[]
                         {
                             ("none", null, -1f), ("color-only", red, -1f), ("flash0", red, 0f), ("flash01", red, 0.1f),
                             ("flash03", red, 0.3f), ("flash06", red, 0.6f), ("flash1", red, 1f), ("flash-time", red, (float)time)
                         })
                {
                    FrogMotion.ProbeFlash(frog, color, flash);
                    foreach (var w in WaitReal(0.15f)) yield return w;
                    Mark($"flash-probe {name}: color {(color.HasValue ? "red" : "unset")}, _HitFlash {(flash >= 0f ? flash.ToString("0.###") : "unset")}");
                    Capture("flash-probe-" + name);
                    foreach (var w in WaitReal(0.3f)) yield return w;
                }
                FrogMotion.ProbeEnd(frog);

                foreach (float leapFrame in new[] { 0f, 12f, 22f, 30f, 36f, 46f })
                {
                    FrogMotion.ProbeLeapFrame(frog, leapFrame);
                    foreach (var w in WaitReal(0.15f)) yield return w;
                    Mark($"leap-fps frame {leapFrame:0}");
                    Capture($"leap-fps-f{leapFrame:00}");
                    foreach (var w in WaitReal(0.3f)) yield return w;
                }
            }
            finally
            {
                // Probes are ended here as well, so a stopped enumeration does not leave one
                // applied. A saved scale of 0 restores as 1.
                FrogMotion.ProbeEnd(frog);
                Time.timeScale = scale > 0f ? scale : 1f;
            }

            // A full jump, frame by frame.
            foreach (var w in NewFrog(me, 300f)) yield return w;
            frog = _syncFrog;
            if (frog == null) yield break;
            enemy = frog.GetComponent<Enemy>();
            Follow(enemy != null && enemy.visualsRoot != null ? enemy.visualsRoot : frog, 4.5f);
            foreach (var w in WaitReal(0.5f)) yield return w;
            // The leap is asked for before the 8 s deadline is set, and the wait below ends when u
            // turns non-negative or time runs out.
            HopDriver.LeapSoon();
            until = Time.realtimeSinceStartup + 8f;
            yield return new Func<bool>(() => LeapU() >= 0f || Time.realtimeSinceStartup > until);
            // Hold is set only after the leap has begun.
            HopDriver.TestHold = true;
            if (!Check(LeapU() >= 0f, "leap poses: the test frog leapt")) yield break;
            // All 17 targets share the same 8 s deadline as the leap wait above.
            foreach (float target in new[] { 0.02f, 0.08f, 0.12f, 0.16f, 0.2f, 0.24f, 0.28f, 0.32f, 0.36f, 0.4f, 0.43f, 0.5f, 0.58f, 0.66f, 0.74f, 0.82f, 0.9f })
            {
                yield return new Func<bool>(() => LeapU() >= target || LeapU() < 0f || Time.realtimeSinceStartup > until);
                // A negative u means the leap ended, so the remaining targets are skipped.
                if (LeapU() < 0f) break;
                foreach (var w in FrozenShot(frog, $"leap-pose-{(int)(target * 100f):00}")) yield return w;
            }
        }
        finally
        {
            HopDriver.TestHold = false;
            FrogMotion.FlashOn = true;
            CloseUpOff();
        }
    }

    /// <summary>
    /// Forces a leap on the tracked frog and waits up to 8 s for it, failing a check if none
    /// starts. It then holds and, if asked, slows the frog mid-leap. At six leap points it takes a
    /// frozen shot, logs the navigator offset and lock, and adds the model, frame, hitbox and
    /// landing errors to the shared lists. Finally it waits for the leap to end, so the next
    /// NewFrog doesn't clear the field mid-leap.
    /// </summary>
    private static IEnumerable LeapShots(Transform frog, string tag, bool slowMidLeap)
    {
        float LeapU() => FrogMotion.Info(frog, out _, out _, out _, out var u, out _, out _, out _, out _, out _) ? u : -2f;

        float until = Time.realtimeSinceStartup + 8f;
        HopDriver.LeapSoon();
        yield return new Func<bool>(() => LeapU() >= 0f || Time.realtimeSinceStartup > until);
        if (LeapU() < 0f)
        {
            Check(false, "sync-leap-" + tag + ": the test frog leapt");
            yield break;
        }
        HopDriver.TestHold = true;
        if (slowMidLeap)
        {
            Slow(true);
            Mark($"sync-leap-{tag}: slowed at leap u {LeapU():0.00} (game slow {(_syncNav?.CurrentSlowdown ?? 0f):0.00}, speed x{(_syncNav?.GetSpeedMultiplier() ?? 0f):0.00})");
        }
        // A fresh 8 s deadline for the six shots, separate from the one for starting the leap.
        until = Time.realtimeSinceStartup + 8f;
        foreach (float target in new[] { 0.2f, 0.42f, 0.5f, 0.6f, 0.72f, 0.84f })
        {
            yield return new Func<bool>(() => LeapU() >= target || LeapU() < 0f || Time.realtimeSinceStartup > until);
            if (LeapU() < 0f) break;
            foreach (var w in FrozenShot(frog, $"sync-leap-{tag}-{(int)(target * 100f):00}")) yield return w;
            if (_syncNav != null && !_syncNav.WasCollected)
            {
                // Flat distance between where the game's navigator is and where the hitbox is
                // drawn.
                var off = _syncNav.GetNavigatorPosition() - frog.position;
                off.y = 0f;
                Mark($"sync-leap-{tag}-{(int)(target * 100f):00}: navigator {off.magnitude:0.00} m from the drawn hitbox, movement {(_syncNav.IsMovementLocked() ? "locked" : "free")}, speed x{_syncNav.GetSpeedMultiplier():0.00}");
            }
            if (FrogMotion.Info(frog, out _, out _, out _, out var u, out var clipFrame, out var model, out var hitbox, out var from, out var to) && u >= 0f)
            {
                var way = to - from; way.y = 0f;
                var modelOff = model - from; modelOff.y = 0f;
                // On a path shorter than 0.5 m, the expected share is used in place of a measured
                // one, so that shot records zero model error. For example, with from (0,0,0), to
                // (8,0,0) and the model at (4.4,0,0) the share is 0.55. If Progress(u) is 0.5, the
                // error is 0.05.
                float modelShare = way.magnitude > 0.5f ? Vector3.Dot(modelOff, way.normalized) / way.magnitude : HopMotion.Leap.Progress(u);
                LeapErrors.Add(Mathf.Abs(modelShare - HopMotion.Leap.Progress(u)));
                // Compares the frame the clip shows with the frame u predicts on a clip of
                // HopMotion.LeapFrames frames.
                LeapFrameErrors.Add(Mathf.Abs(clipFrame - u * HopMotion.LeapFrames));
                // Hitbox gaps are only recorded when the path is long enough to measure a share.
                if (way.magnitude > 0.5f)
                {
                    var hitboxOff = hitbox - from; hitboxOff.y = 0f;
                    HitboxGaps.Add(Mathf.Abs(Vector3.Dot(hitboxOff, way.normalized) / way.magnitude - modelShare));
                }
                // Only the last target, 0.84, records where the hitbox stands at touch-down.
                if (target >= 0.84f && way.magnitude > 0.5f)
                {
                    var landedOff = hitbox - from; landedOff.y = 0f;
                    HitboxAtLanding.Add(Vector3.Dot(landedOff, way.normalized) / way.magnitude);
                }
            }
        }
        // The same deadline applies, so a stuck leap ends this wait within 8 s of the leap start.
        yield return new Func<bool>(() => LeapU() < 0f || Time.realtimeSinceStartup > until);
    }

    // Clears the field and spawns one tracked Leapling on open ground, with the close-up camera on it.
    private static IEnumerable NewFrog(Transform me, float preferredYaw)
    {
        // Cleared first, so callers see null whenever the new frog could not be found.
        _syncFrog = null;
        _syncNav = null;
        CloseUpOff();
        ClearEnemies();
        foreach (var w in WaitReal(0.5f)) yield return w;
        var before = Existing();
        // The spawn direction is chosen for open ground and a clear camera view before the tough
        // spawn at 9 m.
        float yaw = OpenYaw(me.position, preferredYaw, 9f);
        SpawnTough(me.position, (Monsters.Leapling, yaw, 9f));
        Transform frog = null;
        float until = Time.realtimeSinceStartup + 3f;
        // The assignment inside the condition keeps the last frog found. The wait ends once that
        // frog is also known to FrogMotion, or after 3 real seconds.
        yield return new Func<bool>(() =>
            (frog = Newest(Monsters.Leapling, me.position, before)) != null
            && FrogMotion.Info(frog, out _, out _, out _, out _, out _, out _, out _, out _, out _)
            || Time.realtimeSinceStartup > until);
        // On failure the close-up is not aimed and the shared fields stay null.
        if (frog == null || !FrogMotion.Info(frog, out _, out _, out _, out _, out _, out _, out _, out _, out _)) yield break;
        var enemy = frog.GetComponent<Enemy>();
        Follow(enemy != null && enemy.visualsRoot != null ? enemy.visualsRoot : frog, 5f);
        _syncFrog = frog;
        _syncNav = frog.GetComponent<EnemyNavigationController>();
        // A short real-time settle before the caller starts filming.
        foreach (var w in WaitReal(0.4f)) yield return w;
    }

    /// <summary>
    /// Needs the close-up camera. It first places and photographs Fx probe objects, then films one
    /// monster at a time in an open direction. The order is Shellsnail, Spine Urchin, a leaping
    /// Leapling, a walking Sporecap, and finally a normal-health Sporecap killed beside the player
    /// together with its spore cloud. Each section clears the field afterwards. A subject that
    /// can't be found gives a failed check, and the showcase moves on.
    /// </summary>
    private static IEnumerator Showcase()
    {
        var me = LocalPlayer();
        if (me == null) throw new InvalidOperationException("no local player");
        if (Api?.GetMethod("CloseUpFollow") == null)
        {
            Mark("showcase skipped: this test kit has no close-up camera (0.3.8+)");
            yield break;
        }
        Quiet(true);
        Api?.GetMethod("HideLootBeams")?.Invoke(null, new object[] { true });
        // The count of cleared enemies is kept for the final mark.
        int cleared = ClearEnemies();
        yield return 1f;

        {
            // Fx.Probe returns the objects it placed and a description. The objects are destroyed
            // here after their capture.
            var (probes, info) = Fx.Probe(me.position);
            Mark("fx probe: " + info);
            Follow(me, 8f);
            yield return 0.6f;
            Mark("fx probe: " + Fx.VisibilityOf(probes));
            Capture("closeup-fx-probe");
            yield return 0.2f;
            foreach (var go in probes)
                if (go != null) Object.Destroy(go);
        }

        // Shellsnail
        float yaw = OpenYaw(me.position, 90f, 10f);
        var before = Existing();
        SpawnTough(me.position, (Monsters.Shellsnail, yaw, 10f));
        yield return 0.3f;
        // Searched near the intended spawn point rather than the player, skipping enemies that
        // existed before.
        var snail = Newest(Monsters.Shellsnail, Around(me.position, yaw, 10f), before);
        if (snail != null)
        {
            Follow(snail, 5f);
            yield return 2.5f;
            FramedCapture("closeup-snail-walking", SubjectPoint(snail), snail);
            yield return 0.1f;
            // Another 2 s pass so the trail behind the snail has time to fade before the second
            // shot.
            yield return 2f;
            FramedCapture("closeup-snail-trail-fading", SubjectPoint(snail), snail);
            yield return 0.1f;
        }
        else Check(false, "showcase: the new Shellsnail was found");
        ClearEnemies();
        yield return 0.5f;

        // Spine Urchin
        yaw = OpenYaw(me.position, 200f, 7f);
        before = Existing();
        SpawnTough(me.position, (Monsters.Urchin, yaw, 7f));
        yield return 0.3f;
        var urchin = Newest(Monsters.Urchin, Around(me.position, yaw, 7f), before);
        if (urchin != null)
        {
            Follow(urchin, 6f);
            float until = Time.realtimeSinceStartup + 8f;
            int w0 = UrchinSpines.WindUps;
            // Waits up to 8 s for any urchin wind-up. The capture follows 0.05 s later to catch
            // the recoil.
            yield return new Func<bool>(() => UrchinSpines.WindUps > w0 || Time.realtimeSinceStartup > until);
            yield return 0.05f;
            FramedCapture("closeup-urchin-recoil", SubjectPoint(urchin), urchin);
            yield return 0.1f;
            yield return 0.2f;
            Quiet(true);
            int sp0 = UrchinSpines.Splits;
            int shards0 = UrchinSpines.Shards;
            float splitUntil = Time.realtimeSinceStartup + 7f;
            // Up to 7 s for a split. The following check compares all shards since the baseline
            // with the configured shard count.
            yield return new Func<bool>(() => UrchinSpines.Splits > sp0 || Time.realtimeSinceStartup > splitUntil);
            yield return 0.1f;
            Mark($"closeup urchin: {UrchinSpines.Splits - sp0} split(s) in the window, {UrchinSpines.Fired} set up so far, {UrchinSpines.Dropped} stopped so far, {UrchinSpines.InFlight()} spike/shard objects in flight");
            Check(UrchinSpines.Shards - shards0 >= ModConfig.UrchinShards.Value, $"closeup-urchin-split: the spike burst into shards ({UrchinSpines.Shards - shards0} made, {UrchinSpines.InFlight()} still in flight)");
            FramedCapture("closeup-urchin-split", SubjectPoint(urchin), urchin);
            yield return 0.1f;
            Quiet(false);
        }
        else Check(false, "showcase: the new Spine Urchin was found");
        ClearEnemies();
        yield return 0.5f;

        // Leapling
        yaw = OpenYaw(me.position, 330f, 9f);
        // Not filtered through Existing: the frog filmed is whichever one FrogMotion reports as
        // leaping.
        SpawnTough(me.position, (Monsters.Leapling, yaw, 9f));
        yield return 0.3f;
        HopDriver.LeapSoon();
        int begun = FrogMotion.LeapsBegun;
        float leapUntil = Time.realtimeSinceStartup + 6f;
        yield return new Func<bool>(() => FrogMotion.LeapsBegun > begun || Time.realtimeSinceStartup > leapUntil);
        var leaper = FrogMotion.PlayingVisual();
        var target = FrogMotion.PlayingTarget();
        // The camera aims halfway between the frog and its landing target. For example, a frog at
        // (0,0,0) with a target at (6,0,2) gives (3,0,1). It shoots from 8 m, so take-off and
        // landing can both be in view.
        Vector3? middle = leaper != null && target.HasValue ? (leaper.position + target.Value) * 0.5f : null;
        if (middle.HasValue) Api?.GetMethod("CloseUp")?.Invoke(null, new object[] { middle.Value, 8f });
        else Check(false, "showcase: a leaping frog was found");
        foreach (var (phase, label) in new[] { (0.25f, "closeup-leap-crouch"), (0.62f, "closeup-leap-air"), (0.86f, "closeup-leap-touch-down") })
        {
            // Each wait ends at the phase, when the frog's phase turns negative, or at the 6 s
            // leap deadline.
            yield return new Func<bool>(() => FrogMotion.PhaseOf(leaper) >= phase || FrogMotion.PhaseOf(leaper) < 0f || Time.realtimeSinceStartup > leapUntil);
            if (label == "closeup-leap-air")
                Mark($"closeup-leap-air: the filmed frog is at leap phase {FrogMotion.PhaseOf(leaper):0.00}, its own warnings {FrogMotion.WarningsOf(leaper)}");
            // The framing point is the fixed midpoint, and the body checked for renderers is the
            // parent of the leaping visual.
            FramedCapture(label, middle, leaper != null && !leaper.WasCollected ? leaper.parent : null);
            if (label == "closeup-leap-air" && target.HasValue)
            {
                var cam = Camera.main;
                var v = cam != null ? cam.WorldToViewportPoint(target.Value) : Vector3.zero;
                // The landing spot only has to be inside the inner 90% of the viewport and in
                // front of the camera.
                Check(v.z > 0f && v.x > 0.05f && v.x < 0.95f && v.y > 0.05f && v.y < 0.95f, $"closeup-leap-air: the landing spot is in the shot (viewport {v.x:0.00}, {v.y:0.00})");
                Check(Fx.VisibleDecals() > 0, $"closeup-leap-air: ground markers on screen ({Fx.VisibleDecals()})");
                Check(Fx.VisibleShapes() + DangerCircle.Visible() > 0, $"closeup-leap-air: landing warning circle on screen (game {DangerCircle.Visible()}, own {Fx.VisibleShapes()})");
            }
            yield return 0.1f;
        }
        // Hold is set after the leap shots so no further leaps start while the field is cleared.
        HopDriver.TestHold = true;
        ClearEnemies();
        yield return 0.5f;

        // Sporecap
        yaw = OpenYaw(me.position, 140f, 6f);
        before = Existing();
        SpawnTough(me.position, (Monsters.Sporecap, yaw, 6f));
        yield return 0.3f;
        var cap = Newest(Monsters.Sporecap, Around(me.position, yaw, 6f), before);
        if (cap != null)
        {
            Follow(cap, 5f);
            yield return 1.2f;
            FramedCapture("closeup-sporecap-walking", SubjectPoint(cap), cap);
            yield return 0.1f;
        }
        else Check(false, "showcase: the new Sporecap was found");

        // A Sporecap with normal health next to the player, killed and filmed as it bursts.
        ClearEnemies();
        // Spawned 3 m out with normal health, so it can die from a direct kill or from the
        // player's spells.
        yaw = OpenYaw(me.position, 60f, 3f);
        before = Existing();
        SpawnAt(Monsters.Sporecap, me.position, yaw, 3f);
        yield return 0.3f;
        var victim = Newest(Monsters.Sporecap, Around(me.position, yaw, 3f), before);
        if (victim != null) Follow(victim, 8f);
        int bursts0 = SporeCloud.Bursts;
        // Starts as the intended spawn point and follows the victim while it lives, so the cloud
        // is looked for where it died.
        var lastSeen = Around(me.position, yaw, 3f);
        yield return 0.8f;
        if (victim != null && !victim.WasCollected) lastSeen = victim.position;
        var hc = victim != null && !victim.WasCollected ? victim.GetComponent<EnemyHealthContainer>() : null;
        // Without a health container there is no direct kill. Quiet is lifted so the player's
        // spells can finish it.
        if (hc != null) hc.HealthDepleted(false);
        else Quiet(false);
        Mark("showcase: Sporecap killed through " + (hc != null ? "HealthDepleted" : "the player's spells"));
        bool Alive() => victim != null && !victim.WasCollected && victim.gameObject.activeInHierarchy;
        float cloudUntil = Time.realtimeSinceStartup + 12f;
        // Records the victim's position on every poll until it is gone, or until 12 real seconds
        // have passed.
        yield return new Func<bool>(() =>
        {
            if (Alive()) lastSeen = victim.position;
            return !Alive() || Time.realtimeSinceStartup > cloudUntil;
        });
        float burstUntil = Time.realtimeSinceStartup + 1.5f;
        // Then up to 1.5 s for SporeCloud.Bursts to rise past its count from before the kill.
        yield return new Func<bool>(() => SporeCloud.Bursts > bursts0 || Time.realtimeSinceStartup > burstUntil);
        Check(SporeCloud.Bursts > bursts0, $"closeup-spore-burst: the Sporecap died and its cloud was marked (dead {!Alive()}, bursts {SporeCloud.Bursts - bursts0})");
        Quiet(true);
        Api?.GetMethod("CloseUp")?.Invoke(null, new object[] { lastSeen, 8f });
        yield return 0.2f;
        FramedCapture("closeup-spore-burst", lastSeen, null);
        yield return 0.1f;
        yield return 1f;
        int clouds = 0;
        // Counts zones whose name starts with SporeCloud.Name within 3 m of the last seen spot. 9
        // is 3 squared.
        foreach (var zone in Object.FindObjectsOfType<StinkbugDamageZone>())
            if (zone != null && zone.gameObject.name.StartsWith(SporeCloud.Name)
                && (zone.transform.position - lastSeen).sqrMagnitude < 9f)
                clouds++;
        // Distance to the nearest spore zone anywhere, or -1 when there is none, for the message
        // only.
        float nearest = -1f;
        foreach (var zone in Object.FindObjectsOfType<StinkbugDamageZone>())
        {
            if (zone == null || !zone.gameObject.name.StartsWith(SporeCloud.Name)) continue;
            float d = Vector3.Distance(zone.transform.position, lastSeen);
            if (nearest < 0f || d < nearest) nearest = d;
        }
        Check(clouds > 0, $"closeup-spore-cloud: a spore cloud is out at the filmed spot ({clouds} within 3 m; nearest {nearest:0.0} m, last burst at {SporeCloud.LastBurstAt})");
        FramedCapture("closeup-spore-cloud", lastSeen, null);
        yield return 0.1f;

        CloseUpOff();
        Quiet(false);
        HopDriver.TestHold = false;
        Mark($"showcase: cleared {cleared} enemies first; wind-ups {UrchinSpines.WindUps}, spore bursts {SporeCloud.Bursts}, decals {Fx.Spawned}");
    }

    /// <summary>
    /// Skipped when the burst is off in the config. First, a tough Sporecap 6 m from the player is
    /// left alive: it must wind up, show its warning circle, burst, and leave a cloud whose ring
    /// appears within 0.5 s of the blast. Then a second one is killed 0.2 s into its wind-up: the
    /// cancel counter must rise and the burst counter must not. The close-up is dropped in finally
    /// when it was used.
    /// </summary>
    private static IEnumerator SporecapBurstStep()
    {
        var me = LocalPlayer();
        if (me == null) throw new InvalidOperationException("no local player");
        if (!ModConfig.BurstEnabled.Value)
        {
            Mark("sporecap burst: switched off in the config");
            yield break;
        }
        Quiet(true);
        Api?.GetMethod("HideLootBeams")?.Invoke(null, new object[] { true });
        // The CloseUp method is looked up once. The finally block only turns the close-up off when
        // it could have been turned on.
        bool closeUp = Api?.GetMethod("CloseUp") != null;
        try
        {
            ClearEnemies();
            foreach (var w in WaitReal(0.5f)) yield return w;

            // Left alive next to the player: wind-up, blast, cloud.
            int wind0 = SporecapBurst.WindUps, bursts0 = SporecapBurst.Bursts, clouds0 = SporeCloud.Bursts;
            float yaw = OpenYaw(me.position, 60f, 6f);
            var before = Existing();
            SpawnTough(me.position, (Monsters.Sporecap, yaw, 6f));
            Transform cap = null;
            float until = Time.realtimeSinceStartup + 3f;
            // The wait ends on the first Sporecap found that was not in the snapshot, or after 3
            // s.
            yield return new Func<bool>(() => (cap = Newest(Monsters.Sporecap, me.position, before)) != null || Time.realtimeSinceStartup > until);
            if (!Check(cap != null, "sporecap burst: the test Sporecap spawned")) yield break;
            // The camera aims halfway between player and Sporecap, so both the blast and the
            // player are in the shot.
            if (closeUp) Api.GetMethod("CloseUp").Invoke(null, new object[] { (me.position + cap.position) * 0.5f, 7f });
            until = Time.realtimeSinceStartup + 15f;
            yield return new Func<bool>(() => SporecapBurst.WindUps > wind0 || Time.realtimeSinceStartup > until);
            Check(SporecapBurst.WindUps > wind0, "a Sporecap next to the player starts its wind-up");
            foreach (var w in WaitReal(0.45f)) yield return w;
            // 0.45 s into the wind-up, a danger circle named Sporecap_BurstWarning must be drawn
            // on screen.
            Check(DangerCircle.Visible("Sporecap_BurstWarning") > 0, $"its blast warning circle is on screen ({DangerCircle.Visible("Sporecap_BurstWarning")})");
            Capture("sporecap-burst-windup");
            until = Time.realtimeSinceStartup + 3f;
            yield return new Func<bool>(() => SporecapBurst.Bursts > bursts0 || Time.realtimeSinceStartup > until);
            // One more frame passes after the burst counter rises, before the blast is
            // photographed.
            yield return null;
            Capture("sporecap-burst-blast");
            Check(SporecapBurst.Bursts > bursts0, $"it bursts ({SporecapBurst.Bursts - bursts0})");
            float blastAt = Time.realtimeSinceStartup;
            until = blastAt + 3f;
            yield return new Func<bool>(() => SporeCloud.Bursts > clouds0 || Time.realtimeSinceStartup > until);
            Check(SporeCloud.Bursts > clouds0, "the burst leaves its spore cloud");
            float after = Time.realtimeSinceStartup - blastAt;
            // The spore ring must be counted no more than 0.5 s after the blast was seen.
            Check(SporeCloud.Bursts > clouds0 && after <= 0.5f, $"the spore ring bursts with the cloud ({after:0.00} s after the blast)");
            foreach (var w in WaitReal(0.6f)) yield return w;
            Capture("sporecap-burst-cloud");

            // Killed during its wind-up: no burst.
            ClearEnemies();
            foreach (var w in WaitReal(0.5f)) yield return w;
            int cancelled0 = SporecapBurst.Cancelled;
            wind0 = SporecapBurst.WindUps;
            bursts0 = SporecapBurst.Bursts;
            before = Existing();
            // The second Sporecap goes in an open direction around yaw 240, away from the first
            // test's spot.
            SpawnTough(me.position, (Monsters.Sporecap, OpenYaw(me.position, 240f, 6f), 6f));
            until = Time.realtimeSinceStartup + 3f;
            yield return new Func<bool>(() => (cap = Newest(Monsters.Sporecap, me.position, before)) != null || Time.realtimeSinceStartup > until);
            until = Time.realtimeSinceStartup + 15f;
            yield return new Func<bool>(() => SporecapBurst.WindUps > wind0 || Time.realtimeSinceStartup > until);
            foreach (var w in WaitReal(0.2f)) yield return w;
            // If no new Sporecap was found or it is gone, nothing is killed and the check below
            // fails, because no cancel is counted.
            var hc = cap != null && !cap.WasCollected ? cap.GetComponent<EnemyHealthContainer>() : null;
            if (hc != null) hc.HealthDepleted(false);
            foreach (var w in WaitReal(1.5f)) yield return w;
            // Passes only when a wind-up was cancelled and the burst count did not change during
            // the 1.5 s after the kill.
            Check(SporecapBurst.Cancelled > cancelled0 && SporecapBurst.Bursts == bursts0, $"killed during its wind-up it does not burst (cancelled {SporecapBurst.Cancelled - cancelled0}, bursts {SporecapBurst.Bursts - bursts0})");
        }
        finally
        {
            if (closeUp) CloseUpOff();
        }
    }

    /// <summary>
    /// Per-frog accumulator for Hop, keyed there by the frog's native pointer.
    /// </summary>
    private sealed class Track
    {
        public Vector3 LastModel;
        public Vector3 LastRoot;
        /// <summary>
        /// Number of completed buckets of at least 0.05 s, not rendered frames.
        /// </summary>
        public int Frames;
        /// <summary>
        /// Buckets in which the model's flat speed stayed under 0.1 m/s.
        /// </summary>
        public int Still;
        public float RootTravel;
        /// <summary>
        /// Largest flat model-to-root distance seen.
        /// </summary>
        public float MaxGap;
        public Vector3 BucketModel;
        /// <summary>
        /// -1 means no bucket baseline yet: the first bucket boundary only records BucketModel and
        /// BucketAt.
        /// </summary>
        public float BucketAt = -1f;
    }
}
