// Stand-in for the optional test kit plug-in: other mods register self-test steps with it, and once the run has
// started it runs them in order as coroutines (null waits a frame, a float that many seconds of game time, a
// Func<bool> until it is true), records and prints their checks, aims the camera for close-ups, and at the end
// prints each step's outcome and the closing line "N passed, M failed" (checks), then ends the run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using Unity.Netcode;
using UnityEngine;

namespace SpellBrigadeTestKit;

[BepInPlugin("com.zalrifen.spellbrigadetestkit", "SpellBrigadeTestKit", "0.3.8")]
public class KitPlugin : BasePlugin
{
    public override void Load()
    {
        SelfTestApi.Log = Log;
        ClassInjector.RegisterTypeInIl2Cpp<KitRunner>();
        AddComponent<KitRunner>();
        Log.LogInfo("Self-test kit ready: steps run once the run has started.");
    }
}

public static class SelfTestApi
{
    internal static ManualLogSource Log;
    internal static readonly List<(string mod, string name, int order, Func<IEnumerator> run)> Steps = new();
    internal static int Passed, Failed, StepChecksFailed;
    internal static Transform Followed;
    internal static Vector3? Point;
    internal static float Distance = 5f;

    /// <summary>True while the steps run.</summary>
    public static bool Active { get; internal set; }

    public static void AddStep(string mod, string name, int order, Func<IEnumerator> step) => Steps.Add((mod, name, order, step));

    /// <summary>Records a verdict and returns it.</summary>
    public static bool Check(string mod, bool ok, string what)
    {
        if (ok) Passed++; else { Failed++; StepChecksFailed++; }
        Log.LogInfo($"[{mod}] CHECK {(ok ? "PASS" : "FAIL")}: {what}");
        return ok;
    }

    public static void Mark(string mod, string text) => Log.LogInfo($"[{mod}] {text}");

    /// <summary>There is no renderer here: a capture is its label.</summary>
    public static void Capture(string mod, string label) => Log.LogInfo($"[{mod}] capture {label}");

    /// <summary>Stops (or restarts) the player's spells.</summary>
    public static void Quiet(bool on) => GameplayPlayer.SpellsOn = !on;

    public static void HideLootBeams(bool on) { }

    /// <summary>Despawns every enemy; returns how many.</summary>
    public static int ClearEnemies()
    {
        int n = 0;
        foreach (var e in Enemy.AllEnemies.ToList())
        {
            var no = e != null ? e.GetComponent<NetworkObject>() : null;
            if (no == null || !no.IsSpawned) continue;
            no.Despawn();
            n++;
        }
        return n;
    }

    public static void CloseUpFollow(Transform target, float distance) { Followed = target; Point = null; Distance = distance; Aim(); }
    public static void CloseUp(Vector3 at, float distance) { Followed = null; Point = at; Distance = distance; Aim(); }
    public static void CloseUpOff() { Followed = null; Point = null; }

    /// <summary>The main camera looks at the point (or half a metre above the followed transform) from the distance.</summary>
    internal static void Aim()
    {
        var cam = Camera.main;
        Vector3? at = Followed != null ? Followed.position + Vector3.up * 0.5f : Point;
        if (cam == null || at == null) return;
        cam.transform.position = at.Value + new Vector3(0f, 0.6f, -0.8f) * Distance;
        cam.transform.LookAt(at.Value);
    }
}

/// <summary>Runs the registered steps, one after another, as coroutines.</summary>
public class KitRunner : MonoBehaviour
{
    public KitRunner(IntPtr ptr) : base(ptr) { }

    private readonly Queue<(string mod, string name, int order, Func<IEnumerator> run)> _todo = new();
    private readonly List<string> _outcomes = new();
    private (string mod, string name, int order, Func<IEnumerator> run) _step;
    private IEnumerator _current;
    private object _wait;
    private float _waitUntil;
    private bool _started, _done;

    private static bool RunStarted()
    {
        var m = GameplayPlayerManager.Instance;
        return NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening && m != null && m.AlivePlayers.Count > 0 && Time.timeSinceLevelLoad > 1f;
    }

    public void Update()
    {
        if (_done) return;
        if (!_started)
        {
            if (!RunStarted()) return;
            _started = true;
            foreach (var s in SelfTestApi.Steps.OrderBy(s => s.order)) _todo.Enqueue(s);
            SelfTestApi.Active = true;
            SelfTestApi.Log.LogInfo($"Self-test: {_todo.Count} step(s).");
        }
        if (_wait is Func<bool> until && !until()) return;
        if (_wait is float && Time.time < _waitUntil) return;
        _wait = null;
        if (_current == null)
        {
            if (_todo.Count == 0) { Finish(); return; }
            _step = _todo.Dequeue();
            SelfTestApi.StepChecksFailed = 0;
            SelfTestApi.Log.LogInfo($"Step {_step.order} [{_step.mod}] {_step.name}: start");
            try { _current = _step.run(); }
            catch (Exception e) { End("failed: " + e.Message); return; }
        }
        try
        {
            if (!_current.MoveNext()) { End(SelfTestApi.StepChecksFailed == 0 ? "passed" : $"{SelfTestApi.StepChecksFailed} check(s) failed"); return; }
            _wait = _current.Current;
            if (_wait is float f) _waitUntil = Time.time + f;
            else if (_wait is double d) { _waitUntil = Time.time + (float)d; _wait = (float)d; }
        }
        catch (Exception e) { End("failed: " + (e.InnerException ?? e).Message); }
    }

    public void LateUpdate() => SelfTestApi.Aim();

    private void End(string outcome)
    {
        string line = $"Step {_step.order} [{_step.mod}] {_step.name}: {outcome}";
        SelfTestApi.Log.LogInfo(line);
        _outcomes.Add(line);
        _current = null;
        _wait = null;
    }

    private void Finish()
    {
        _done = true;
        SelfTestApi.Active = false;
        SelfTestApi.Log.LogInfo("Self-test finished:");
        foreach (var o in _outcomes) SelfTestApi.Log.LogInfo("  " + o);
        StandIn.Engine.Log($"{SelfTestApi.Passed} passed, {SelfTestApi.Failed} failed");
        StandIn.Engine.EndRequested = true;
    }
}
