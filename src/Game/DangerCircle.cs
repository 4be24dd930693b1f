using Unity.Netcode;
using UnityEngine;

namespace SpellBrigadeMonsters.Game;

/// <summary>
/// The game's own landing warning (a <c>CircleDangerIndicator</c>), reused to mark where a
/// Leapling will land.
/// </summary>
internal static class DangerCircle
{
    private static CircleDangerIndicator? _prefab;
    private static bool _searched;
    private static int _logged;
    private static bool _gaveUp; // set once the networked prefab lists were scanned
    private static bool _listed;

    /// <summary>How many landing warnings were shown.</summary>
    public static int Shown { get; private set; }

    private static CircleDangerIndicator? Prefab()
    {
        // WasCollected means the native object behind the cached wrapper is gone, so a destroyed
        // prefab is not handed out.
        if (_prefab != null && !_prefab.WasCollected) return _prefab;
        // Once the prefab lists have been scanned, later calls never search again, even if nothing
        // suitable was found.
        if (_gaveUp) return null;
        // a failed search is retried only every 600 frames, not every frame
        if (_searched && Time.frameCount % 600 != 0) return null;
        _searched = true;
        try
        {
            var nm = NetworkManager.Singleton;
            var lists = nm != null ? nm.NetworkConfig?.Prefabs?.NetworkPrefabsLists : null;
            CircleDangerIndicator? dive = null;
            string diveSource = "";
            // Returning before _gaveUp is set keeps the search retrying until the NetworkManager
            // has its prefab lists.
            if (lists == null) return null;
            _gaveUp = true;
            foreach (var list in lists)
            {
                var l = list?.List;
                if (l == null) continue;
                foreach (var np in l)
                {
                    if (np?.Prefab == null) continue;
                    // the projectile a dying enemy throws is an ArcingProjectile with its own
                    // danger indicator for the landing spot
                    var dying = np.Prefab.GetComponentInChildren<EnemyShootProjectileOnDeath>(true);
                    var arc = dying != null && dying.projectilePrefab != null ? dying.projectilePrefab.GetComponent<ArcingProjectile>() : null;
                    // Preference order: the first death projectile's indicator in list order, then
                    // any loaded ArcingProjectile asset, then the first dive indicator, then any
                    // loaded CircleDangerIndicator asset.
                    if (arc != null && arc.dangerIndicatorPrefab != null && _prefab == null)
                    {
                        _prefab = arc.dangerIndicatorPrefab;
                        Source = np.Prefab.name + "'s death projectile (" + _prefab.name + ")";
                    }
                    // the dive attack's indicator, as a fallback
                    var diver = np.Prefab.GetComponentInChildren<DiveBehaviour>(true);
                    var diveIndicator = diver != null ? diver.circleDangerIndicatorPrefab : null;
                    var ind = diveIndicator != null ? diveIndicator.GetComponent<CircleDangerIndicator>() : null;
                    if (ind != null && dive == null)
                    {
                        dive = ind;
                        diveSource = np.Prefab.name + "'s dive attack (" + diveIndicator!.name + ")";
                    }
                }
            }
            if (_prefab == null)
            {
                foreach (var arc in Resources.FindObjectsOfTypeAll<ArcingProjectile>())
                {
                    if (arc != null && arc.dangerIndicatorPrefab != null && !arc.gameObject.scene.IsValid())
                    {
                        _prefab = arc.dangerIndicatorPrefab;
                        Source = $"arcing projectile {arc.name} ({_prefab.name})";
                        break;
                    }
                }
            }
            if (_prefab == null && dive != null) { _prefab = dive; Source = diveSource; }
            // list all of them once, for diagnostics
            if (!_listed)
            {
                // Runs once per session, on the first search that finds the prefab lists.
                _listed = true;
                var names = new System.Text.StringBuilder();
                foreach (var ind in Resources.FindObjectsOfTypeAll<CircleDangerIndicator>())
                {
                    if (ind == null || ind.gameObject.scene.IsValid()) continue;
                    names.Append(ind.name).Append(" [");
                    foreach (var r in ind.GetComponentsInChildren<Renderer>(true))
                    {
                        var m = r.sharedMaterial;
                        names.Append(m != null ? m.name : "-");
                        if (m != null && m.HasProperty("_Color")) names.Append(' ').Append(m.color);
                        if (m != null && m.HasProperty("_BaseColor")) names.Append(' ').Append(m.GetColor("_BaseColor"));
                        names.Append("; ");
                    }
                    names.Append("] ");
                }
                ModLog.Info($"Danger circles in the game: {names}");
            }
            if (_prefab == null)
            {
                foreach (var ind in Resources.FindObjectsOfTypeAll<CircleDangerIndicator>())
                {
                    if (ind == null) continue;
                    if (ind.gameObject.scene.IsValid()) continue; // a scene instance, not an asset
                    _prefab = ind;
                    Source = "loaded asset " + ind.name;
                    break;
                }
            }
            if (_prefab != null)
            {
                // a networked prefab is not instantiated locally; then our own ring is used
                bool networked = _prefab.GetComponent<NetworkObject>() != null;
                var rs = _prefab.GetComponentsInChildren<Renderer>(true);
                ModLog.Info($"Leapling landing warning: the game's CircleDangerIndicator from {Source}; {rs.Length} renderer(s), " +
                            $"build-up {CircleDangerIndicator.BuildUpAnimationDuration:0.00} s, prefab scale {_prefab.transform.localScale}{(networked ? ", NETWORKED (not used)" : "")}.");
                // A rejected networked prefab leaves _prefab null, so Show returns null just as
                // when nothing was found, and the not-found warning is not logged.
                if (networked) _prefab = null;
            }
            else
            {
                ModLog.WarnOnce("danger-circle", "Leapling landing warning: the game's CircleDangerIndicator was not found; using our own ring.");
            }
        }
        catch (System.Exception ex) { ModLog.ErrorThrottled("danger-circle", ex, Time.realtimeSinceStartup); }
        // Null here can also follow the catch above; that error is logged at most once every 10 s
        // per key.
        return _prefab;
    }

    /// <summary>Warns of a landing of <paramref name="radius"/> m at <paramref name="at"/> for <paramref name="seconds"/>; null if the game's object was not found.</summary>
    public static GameObject? Show(Vector3 at, float radius, float seconds, string name = "Leapling_LandingWarning")
    {
        var prefab = Prefab();
        if (prefab == null) return null;
        try
        {
            var go = Object.Instantiate(prefab, at + Vector3.up * 0.02f, prefab.transform.rotation);
            go.gameObject.name = name;
            go.Trigger(seconds, radius);
            Shown++;
            // Only the first two warnings are measured and logged; later ones are only counted in
            // Shown.
            if (_logged++ < 2)
            {
                // log the drawn size of the first warnings
                var b = new Bounds(at, Vector3.zero);
                // The box starts at the landing point with zero size, so the logged size also
                // covers that point.
                foreach (var r in go.GetComponentsInChildren<Renderer>(true)) b.Encapsulate(r.bounds);
                ModLog.Info($"Leapling landing warning shown: radius {radius:0.00} m for {seconds:0.00} s; scale after Trigger {go.transform.localScale}, drawn bounds {b.size}.");
            }
            return go.gameObject;
        }
        catch (System.Exception ex)
        {
            ModLog.ErrorThrottled("danger-circle-show", ex, Time.realtimeSinceStartup);
            return null;
        }
    }

    /// <summary>How many of our warnings are currently drawn on screen (a renderer that is visible).</summary>
    public static int Visible() => Visible("Leapling_LandingWarning");

    /// <summary>How many of the given warnings are currently drawn on screen (a renderer that is visible).</summary>
    public static int Visible(string name)
    {
        int n = 0;
        // FindObjectsOfType returns only active objects and scans the whole scene on each call.
        foreach (var ind in Object.FindObjectsOfType<CircleDangerIndicator>())
        {
            if (ind == null || ind.gameObject.name != name) continue;
            foreach (var r in ind.GetComponentsInChildren<Renderer>())
            {
                if (!r.isVisible) continue;
                n++;
                // One visible renderer is enough, so each indicator counts once however many of
                // its renderers show.
                break;
            }
        }
        return n;
    }

    /// <summary>Where the prefab came from (diagnostics).</summary>
    public static string Source { get; private set; } = "not searched";
}
