using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using SpellBrigadeMonsters.Core;
using static SpellBrigadeMonsters.Core.Monsters;
using Unity.Netcode;
using UnityEngine;

namespace SpellBrigadeMonsters.Game;

/// <summary>Makes the Leapling actually hop, and land where it meant to.</summary>
[HarmonyPatch]
internal static class FrogMotion {
    static readonly int OffsetId = Shader.PropertyToID("_AnimationOffset");
    static readonly int FramesId = Shader.PropertyToID("_Frames");
    static readonly int FramerateId = Shader.PropertyToID("_Framerate");
    static readonly float Lead = 0.18f;
    /// <summary>
    /// Keyed by the controller's native pointer; ById holds the same frogs by network id.
    /// </summary>
    static readonly Dictionary<IntPtr, Frog> Frogs = new();
    static readonly Dictionary<ulong, Frog> ById = new();
    static readonly List<IntPtr> Gone = new();
    public static bool FlashOn = true;
    static readonly int HitFlashId = Shader.PropertyToID("_HitFlash");
    static readonly int HitColorId = Shader.PropertyToID("_HitColor");
    static readonly Color ChargeColor = new(1f, 0.3f, 0.15f, 1f);
    static readonly StringBuilder Trace = new();
    /// <summary>
    /// One scratch block shared by every renderer. Each use first reads the target renderer's block
    /// into it.
    /// </summary>
    static MaterialPropertyBlock _mpb;
    static Frog _traceFrog;
    static bool _traceNext;
    public static float MovedInAir, MovedSitting;

    sealed class Frog {
        public EnemyNavigationController Nav;
        public ulong NetId;
        public Transform Root, VisRoot, Visual, LeapVisual;
        public MeshRenderer MainRenderer, LeapRenderer;
        public Vector3 BaseLocal;
        public Quaternion BaseLocalRot;
        public Vector3 Offset, LastSample;
        public bool HasSample;
        public float LastPhase;
        public bool Pending, Playing;
        public double Start;
        public Vector3 From, To;
        public bool DustDone;
        public float LeapU;
        public Quaternion Facing;
        public float HoldUntil;
        public Quaternion TurnFrom;
        public float TurnStart = -10f;
        public Vector3 Drawn;
        public bool HasDrawn;
        public readonly RootTrack Track = new();
        public HealthContainer Health;
        public float CheckAt = -1f, LeapEndedAt = -10f;
        public bool AbortChecked;
        public readonly List<GameObject> Warnings = new();
        public float OffsetReadAt = -10f;
        public float BaseFps = HopMotion.Framerate;
        public float AnimOffset;
        public double Frame, PrevFrame;
        public bool HasFrame;
        public double Clip;
        public float Fps, Phase;
        public double LeapClip0;
        public float PendingSince;
        public bool Pin;
        public bool Probing;
        public GameObject RootGo;
        public Vector3 PinAt;
        public float PinUntil;
    }

    /// <summary>
    /// Reads the main model's clip framerate and offset and advances the frog's own clip clock
    /// and phase from them.
    /// </summary>
    static void ReadClip(Frog f, double t) {
        _mpb ??= new MaterialPropertyBlock();
        f.MainRenderer.GetPropertyBlock(_mpb);
        float framerate = _mpb.HasFloat(FramerateId) ? _mpb.GetFloat(FramerateId) : f.BaseFps;
        float offset = _mpb.HasFloat(OffsetId) ? _mpb.GetFloat(OffsetId) : 0f;
        // A negative framerate is treated as frozen.
        if (framerate < 0f) framerate = 0f;
        double frame = t * framerate;
        if (f.HasFrame) {
            double step = frame - f.Frame;
            // A backwards or oversized step is a clock jump: advance by this frame's time instead.
            if (step < 0f || step > 8f) {
                step = Mathf.Max(0f, Time.deltaTime) * framerate;
                ClockJumps++;
            }
            // The clip clock counts seconds of normal-speed clip at 40 frames per second, so it
            // slows with the shader. For example, at 20 fps, 0.1 s adds 2 frames, which moves the
            // clock on by 0.05.
            f.Clip += step / HopMotion.Framerate;
        }
        // Only the first six speed changes are logged.
        if (Mathf.Abs(framerate - f.Fps) > 0.5f && _speedLogs++ < 6) {
            ModLog.Info($"Leapling clip speed {framerate:0.#} fps (normal {f.BaseFps:0.#}): "
                + $"{(framerate < 0.5f ? "frozen" : framerate < f.BaseFps - 0.5f ? "slowed" : "normal")}; "
                + "its hop and leap follow the clip.");
        }
        // On the first read PrevFrame equals Frame, so no boundary crossing is seen.
        f.PrevFrame = f.HasFrame ? f.Frame : frame;
        f.Frame = frame;
        f.HasFrame = true;
        f.Fps = framerate;
        f.AnimOffset = offset;
        // The hop cycle is 28 frames. For example, frame 70 gives cycle 2.5 and phase 0.5.
        double cycle = frame / HopMotion.HopFrames;
        f.Phase = (float)(cycle - Math.Floor(cycle));
    }

    static int _speedLogs, _deathLogs;
    /// <summary>How often the clip clock went backwards or jumped ahead by more than 8 frames.</summary>
    public static int ClockJumps { get; private set; }

    const float MaxOffset = 1.5f, HoldSeconds = 0.4f, CatchUpSpeed = 9f, TurnSeconds = 0.25f;
    static int _seen;

    [HarmonyPostfix, HarmonyPatch(typeof(EnemyNavigationController), nameof(EnemyNavigationController.OnNetworkSpawn))]
    static void OnSpawn(EnemyNavigationController __instance) {
        try {
            var enemy = __instance.GetComponent<Enemy>();
            // Only Leaplings with a visuals root are tracked.
            if (enemy == null || (int)enemy.enemyType != Leapling.EnemyType || enemy.visualsRoot == null) return;
            var visual = enemy.visualsRoot.Find(Leapling.Name + "_Visual");
            var leap = enemy.visualsRoot.Find(MonsterFactory.LeapVisualName);
            if (visual == null || leap == null) {
                ModLog.WarnOnce("frog-parts", "Leapling: model parts not found; it hops in place and does not leap.");
                return;
            }
            var f = new Frog {
                Nav = __instance,
                NetId = __instance.NetworkObjectId,
                Root = __instance.transform,
                RootGo = __instance.gameObject,
                VisRoot = enemy.visualsRoot,
                Visual = visual,
                LeapVisual = leap,
                MainRenderer = visual.GetComponent<MeshRenderer>(),
                LeapRenderer = leap.GetComponent<MeshRenderer>(),
                BaseLocal = Vector3.zero,
                BaseLocalRot = visual.localRotation
            };
            f.Health = __instance.GetComponent<HealthContainer>();
            var mat = f.MainRenderer != null ? f.MainRenderer.sharedMaterial : null;
            // BaseFps comes from the material only when above 1; otherwise it stays 40.
            if (mat != null && mat.HasProperty(FramerateId) && mat.GetFloat(FramerateId) > 1f)
                f.BaseFps = mat.GetFloat(FramerateId);
            Reset(f);
            Frogs[__instance.Pointer] = f;
            ById[f.NetId] = f;
        } catch (Exception ex) {
            ModLog.ErrorThrottled("frog-spawn", ex, Time.realtimeSinceStartup);
        }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(EnemyNavigationController), nameof(EnemyNavigationController.OnNetworkDespawn))]
    static void OnDespawn(EnemyNavigationController __instance) {
        if (!Frogs.TryGetValue(__instance.Pointer, out var f)) return;
        Frogs.Remove(__instance.Pointer);
        // The entry is removed only if it is still this frog, because a later spawn with the same
        // id may have replaced it.
        if (ById.TryGetValue(f.NetId, out var g) && ReferenceEquals(g, f)) ById.Remove(f.NetId);
        try { Reset(f); } catch (Exception ex) { ModLog.ErrorThrottled("frog-despawn", ex, Time.realtimeSinceStartup); }
    }

    static void Reset(Frog f) {
        if (f.Warnings.Count > 0) WarningsCleared++;
        ClearWarnings(f);
        f.Pending = f.Playing = false;
        f.Offset = Vector3.zero;
        f.HasSample = f.HasDrawn = f.HasFrame = false;
        f.Pin = false;
        f.Track.Clear();
        f.HoldUntil = 0f;
        f.TurnStart = -10f;
        if (f.Visual != null && !f.Visual.WasCollected) {
            f.Visual.localPosition = f.BaseLocal;
            f.Visual.localRotation = f.BaseLocalRot;
        }
        if (f.MainRenderer != null && !f.MainRenderer.WasCollected) f.MainRenderer.enabled = true;
        if (f.LeapRenderer != null && !f.LeapRenderer.WasCollected) f.LeapRenderer.enabled = false;
    }

    /// <summary>Called when a leap order names the frog: never two leaps at once, and none while its clip is frozen.</summary>
    public static bool Order(LeapOrder order, bool local)
        => Order(order, local, out _);

    /// <summary>The time when the frog's clip reaches its next cycle boundary, where a leap can start; -1 when it cannot.</summary>
    public static double PlanStart(ulong networkObjectId) {
        // -1 for an unknown frog, one already leaping or wound up, or one whose clip has not been
        // read yet.
        if (!ById.TryGetValue(networkObjectId, out var f) || f.Playing || f.Pending || !f.HasFrame) return -1;
        // A frozen clip reaches no boundary; keep asking.
        if (f.Fps < 1f) return -1;
        // Seconds until the cycle ends. For example, phase 0.75 at 40 fps gives 0.25 × 28 / 40 =
        // 0.175 s.
        double boundary = (1.0 - f.Phase) * HopMotion.HopFrames / f.Fps;
        return ShaderClock.Now + boundary;
    }

    /// <summary>Progress of the leap's clip for the indicator's fill.</summary>
    /// <remarks>-1 while the wind-up runs, 0 to 1 while it leaps, 2 once the frog is not leaping.</remarks>
    public static float LeapProgress(ulong networkObjectId) {
        // 2 for a frog not tracked.
        if (!ById.TryGetValue(networkObjectId, out var f)) return 2f;
        if (f.Pending) return -1f;
        if (!f.Playing) return 2f;
        return Mathf.Clamp01(f.LeapU);
    }

    /// <summary>The current clip's speed relative to normal.</summary>
    public static float ClipSpeed(ulong networkObjectId) {
        // 1 when the frog or its clip is unknown.
        if (!ById.TryGetValue(networkObjectId, out var f) || !f.HasFrame || f.BaseFps <= 0f) return 1f;
        return f.Fps / f.BaseFps;
    }

    /// <summary>Drops a wound-up leap that has not started yet.</summary>
    public static void Cancel(ulong networkObjectId) {
        if (!ById.TryGetValue(networkObjectId, out var f) || !f.Pending) return;
        f.Pending = false;
        MainBlink(f, false);
    }

    public static bool Order(LeapOrder order, bool local, out double start) {
        start = PlanStart(order.NetworkObjectId);
        if (start < 0) return false;
        if (!ById.TryGetValue(order.NetworkObjectId, out var f)) return false;
        f.Start = start;
        f.To = new Vector3(order.X, order.Y, order.Z);
        f.Pending = true;
        f.PendingSince = Time.time;
        return true;
    }

    public static void Tick() {
        if (Frogs.Count == 0) return;
        double now = ShaderClock.Now;
        float time = Time.time;
        foreach (var kv in Frogs) {
            var f = kv.Value;
            // Frogs with collected parts are removed after the loop, since the dictionary cannot
            // change during foreach.
            if (f.Root == null || f.Root.WasCollected || f.Visual == null || f.Visual.WasCollected
                || f.LeapVisual == null || f.LeapVisual.WasCollected) { Gone.Add(kv.Key); continue; }
            // A disabled or dead frog drops its warning and any leap at once.
            if (!f.RootGo.activeInHierarchy || (f.Health != null && !f.Health.WasCollected && f.Health.CurrentHealth <= 0f)) {
                if (f.Warnings.Count > 0 || f.Pending || f.Playing) {
                    WarningsCleared++;
                    if (_deathLogs++ < 3) ModLog.Info("Leapling died " + (f.Playing ? "mid-leap" : f.Pending ? "before its leap started" : "just after landing")
                        + ": its landing warning is removed.");
                    ClearWarnings(f);
                    // A frog that dies mid-leap ends the leap at its model's home point.
                    if (f.Playing) EndLeap(f, f.VisRoot.TransformPoint(f.BaseLocal), time);
                    f.Pin = false;
                    f.Pending = false;
                    MainBlink(f, false);
                }
                continue;
            }
            ReadClip(f, now);
            float phase = f.Phase;
            float progress = HopMotion.Hop.Progress(phase);
            var rootPos = f.Root.position;
            f.Track.Add(f.Clip, rootPos);
            var home = f.VisRoot.TransformPoint(f.BaseLocal);
            Vector3 modelOffset = home - rootPos;

            // A wound-up leap starts when the clip crosses a cycle boundary; a wait of over 3 s
            // gives up.
            if (f.Pending) {
                // A leap starts only when this frame's cycle index is above last frame's.
                if (Math.Floor(f.Frame / HopMotion.HopFrames) > Math.Floor(f.PrevFrame / HopMotion.HopFrames)) {
                    MainBlink(f, false);
                    BeginLeap(f, modelOffset);
                } else if (time - f.PendingSince > 3f) {
                    // A wait of over 3 s drops the leap.
                    f.Pending = false;
                    MainBlink(f, false);
                } else {
                    // Wound up and waiting: the model blinks.
                    MainBlink(f, FlashOn && (time - f.PendingSince) * 4f % 1f < 0.35f);
                }
            }

            if (f.Playing) {
                // Clip seconds since the leap began, turned back into 40 fps frames. The leap clip
                // is 56 frames, so u runs 0 to 1.
                float frame = (float)((f.Clip - f.LeapClip0) * HopMotion.Framerate);
                float u = frame / HopMotion.LeapFrames;
                f.LeapU = u;
                // Capped below 56 so the last frame does not wrap to frame 0.
                SetLeapFrame(f, Mathf.Min(frame, 55.99f));
                // Dust at the landing spot as it comes down.
                if (!f.DustDone && u >= HopMotion.Leap.AirEnd) {
                    f.DustDone = true;
                    ClearWarnings(f);
                    Fx.Spawn("Leapling_LandingDust", Fx.Transparent("dust", Fx.RingTex),
                        f.To, new Color(0.96f, 0.88f, 0.74f, 0.9f), 0.45f,
                        0.5f * f.Visual.localScale.x, 2.4f * f.Visual.localScale.x, 0.02f, 0.3f);
                }
                // Halfway through the air, a hitbox that has not followed the leap (held by the
                // game) calls the leap off where the frog stands.
                if (!f.AbortChecked && u >= (HopMotion.Leap.AirStart + HopMotion.Leap.AirEnd) * 0.5f) {
                    f.AbortChecked = true;
                    Vector3 moved = f.Root.position - f.From, ahead = f.To - f.From;
                    ahead.y = 0f;
                    moved.y = 0f;
                    // Only leaps longer than MaxOffset are checked. The leap is called off when
                    // the hitbox covered less than a tenth of the way, for example under 0.5 m of
                    // a 5 m leap.
                    if (ahead.magnitude > MaxOffset && Vector3.Dot(moved, ahead.normalized) < 0.1f * ahead.magnitude) {
                        Aborted++;
                        if (Aborted <= 3) ModLog.Info($"Leapling leap called off mid-air: its hitbox moved "
                            + $"{Vector3.Dot(moved, ahead.normalized):0.00} of {ahead.magnitude:0.00} m (the game held it: frozen, stunned or knocked back); warning removed.");
                        ClearWarnings(f);
                        // The landing spot becomes where the model stands now, so the ease-back
                        // after EndLeap starts from there.
                        f.To = rootPos + modelOffset;
                        EndLeap(f, rootPos + modelOffset, time);
                        // Skips the hop-follow code for this frame.
                        continue;
                    }
                }
                if (u < 1f) {
                    // In the air the model follows the leap's arc and the hitbox is pinned under it.
                    float p = HopMotion.Leap.Progress(u);
                    Vector3 onArc = Vector3.Lerp(f.From, f.To, p);
                    // The trace records the shown frame, arc progress, and the share of the leap
                    // the hitbox has covered.
                    if (ReferenceEquals(_traceFrog, f)) {
                        _mpb ??= new MaterialPropertyBlock();
                        f.LeapRenderer.GetPropertyBlock(_mpb);
                        int shown = (int)Math.Floor(ShownLeapFrame(f));
                        Vector3 moved = f.Root.position - f.From;
                        moved.y = 0f;
                        Vector3 ahead = f.To - f.From;
                        ahead.y = 0f;
                        Trace.Append($"{shown}:{p:0.00}:{(ahead.magnitude > 0.01f ? Vector3.Dot(moved, ahead.normalized) / ahead.magnitude : 0f):0.00} ");
                    }
                    f.Pin = true;
                    // The hitbox is pinned under the drawn model. LateTick writes PinAt after the
                    // game's own update.
                    f.PinAt = onArc - modelOffset;
                    f.Visual.SetPositionAndRotation(onArc, f.Facing);
                    f.Drawn = onArc;
                    f.HasDrawn = true;
                    float charge = Charge(u);
                    Vector3 wobble = charge > 0f
                        ? f.Facing * Vector3.right * (0.07f * charge * f.Visual.localScale.x
                            * Mathf.Sin(69.11504f * u * HopMotion.LeapFrames / HopMotion.Framerate))
                        : Vector3.zero;
                    f.LeapVisual.SetPositionAndRotation(onArc + wobble, f.Facing);
                    f.LeapVisual.localScale = Vector3.Scale(f.Visual.localScale, ChargeScale(u));
                    continue;
                }
                EndLeap(f, rootPos + modelOffset, time);
            }

            // During a probe the model is left where the probe put it.
            if (f.Probing) continue;

            // The leap copy is hidden whenever the frog is not in the air.
            if (f.LeapRenderer.enabled) f.LeapRenderer.enabled = false;

            // The model follows the hitbox's recorded path a little behind, its offset easing
            // away over the hop.
            float delay = (phase - progress + Lead) * HopMotion.Period;
            // The recorded hitbox position, moved by the model's current offset from the hitbox.
            Vector3 predicted = f.Track.At(f.Clip - delay) + (home - rootPos);
            if (!f.HasSample) { f.LastSample = predicted; f.HasSample = true; }
            Vector3 drift = predicted - f.LastSample;
            drift.y = 0f;
            f.LastSample = predicted;

            // A phase lower than last frame's means a new cycle began, so progress counts from 0.
            float last = phase < f.LastPhase ? 0f : HopMotion.Hop.Progress(f.LastPhase);
            f.LastPhase = phase;
            float remaining = 1f - last;
            // Share of the remaining hop progress covered this frame, so the offset reaches zero
            // when the hop's progress reaches 1. For example, with last 0.4 and progress 0.7,
            // remaining is 0.6, share is 0.5 and the offset halves.
            float share = remaining > 0.0001f ? Mathf.Clamp01((progress - last) / remaining) : 0f;

            // Held while wound up and for HoldSeconds after landing.
            bool hold = f.Pending || time < f.HoldUntil;
            // While held, a large walk-off is cancelled so the model stays put; otherwise the
            // offset eases away with the hop.
            if (hold && (drift.magnitude > 2f || f.Offset.magnitude > 0.5f)) {
                f.Offset -= drift;
            } else {
                f.Offset *= 1f - share;
            }
            f.Offset.y = 0f;
            Vector3 pos = predicted + f.Offset;
            Vector3 delta = pos - home;
            delta.y = 0f;
            // Up to 12 m from the hitbox while held, otherwise MaxOffset.
            float limit = hold ? 12f : MaxOffset;
            if (delta.magnitude > limit) pos = home + delta.normalized * limit;
            // The model stays at its home height.
            pos.y = home.y;

            var aim = f.VisRoot.rotation * f.BaseLocalRot;
            float turnU = (time - f.TurnStart) / TurnSeconds;
            // Smoothstep turn from the leap's facing back to the aim over TurnSeconds. TurnStart
            // of -10 means no turn is running.
            Quaternion rot = turnU < 1f
                ? Quaternion.Slerp(f.TurnFrom, aim, turnU * turnU * (3f - 2f * turnU))
                : aim;
            // Never move the model faster than the catch-up speed in one frame.
            if (f.HasDrawn) {
                Vector3 step = pos - f.Drawn;
                step.y = 0f;
                // 9 m/s times the frame time, about 0.15 m at 60 fps. The floor keeps the cap
                // above zero when the frame time is 0.
                float cap = CatchUpSpeed * Mathf.Max(Time.deltaTime, 1e-4f);
                if (step.magnitude > cap) {
                    if (step.magnitude > 0.3f) {
                        Slides++;
                        if (Slides <= 6) ModLog.Info($"Leapling model would have jumped {step.magnitude:0.00} m in one frame "
                            + (time - f.LeapEndedAt < 2f ? $"({time - f.LeapEndedAt:0.00} s after a leap" : "(while hopping")
                            + $", model {(pos - home).magnitude:0.00} m from its hitbox); it slides there instead.");
                    }
                    Vector3 capped = f.Drawn + step.normalized * cap;
                    pos = new Vector3(capped.x, pos.y, capped.z);
                    // The capped move is folded back into Offset. Otherwise the next frame would
                    // aim at the uncapped spot again.
                    Vector3 corrected = pos - (predicted + f.Offset);
                    corrected.y = 0f;
                    f.Offset += corrected;
                }
            }
            // Distance the model moved while not held, in the air and sitting.
            if (f.HasDrawn && !hold) {
                Vector3 moved = pos - f.Drawn;
                moved.y = 0f;
                // Phases 0.18 to 0.84 count as in the air.
                if (phase >= 0.18f && phase <= 0.84f) MovedInAir += moved.magnitude;
                else MovedSitting += moved.magnitude;
            }
            f.Drawn = pos;
            f.HasDrawn = true;
            f.Visual.SetPositionAndRotation(pos, rot);
            // Set only after the first three leaps.
            if (f.CheckAt > 0f && time >= f.CheckAt) {
                f.CheckAt = -1f;
                Vector3 hit = f.Root.position - f.To, mod = f.Visual.position - f.To;
                mod.y = 0f;
                hit.y = 0f;
                ModLog.Info($"Leap seen: 0.5 s after landing the Leapling (hitbox) is {hit.magnitude:0.00} m "
                    + $"and its model {mod.magnitude:0.00} m from the landing spot.");
            }
        }
        foreach (var k in Gone) {
            // Same check as on despawn: a newer frog under this id is kept.
            if (Frogs.TryGetValue(k, out var f) && ById.TryGetValue(f.NetId, out var g) && g == f) ById.Remove(f.NetId);
            Frogs.Remove(k);
        }
        Gone.Clear();
    }

    /// <summary>Shows the given frame of the leap clip on the leap copy, with its charge sparks.</summary>
    static void SetLeapFrame(Frog f, float frame) {
        _mpb ??= new MaterialPropertyBlock();
        f.LeapRenderer.GetPropertyBlock(_mpb);
        float clamped = Mathf.Clamp(frame, 0f, 55.99f);
        double t = ShaderClock.Now;
        // The shader shows frame = time × _Framerate with the offset at 0, so setting the
        // framerate to frame / now holds the copy on that frame at this moment. For example, frame
        // 14 at clock 100 s gives 0.14. Before 0.05 s the speed is 0, which shows frame 0.
        float speed = t > 0.05 ? (float)(clamped / t) : 0f;
        _mpb.SetFloat(FramerateId, speed);
        _mpb.SetFloat(FramesId, HopMotion.LeapFrames);
        _mpb.SetFloat(OffsetId, 0f);
        float intensity = Charge(clamped / HopMotion.LeapFrames);
        // Flicker while charged, speeding up over the wind-up.
        float sparks = 0f;
        if (intensity > 0.15f) {
            float s = clamped / HopMotion.Framerate;
            // The pulse count grows with the square of time, so the flicker speeds up. Each pulse
            // is lit for its first 35%.
            float pulse = 5f * s + 4.5f * s * s / 0.55f;
            sparks = pulse - Mathf.Floor(pulse) < 0.35f ? 1f : 0f;
        }
        if (FlashOn) {
            _mpb.SetColor(HitColorId, ChargeColor);
            _mpb.SetFloat(HitFlashId, sparks);
        }
        f.LeapRenderer.SetPropertyBlock(_mpb);
    }

    /// <summary>
    /// Blinks the model with its shader's hit flash during the wind-up; switching it off restores
    /// the material's own hit colour.
    /// </summary>
    static void MainBlink(Frog f, bool on) {
        _mpb ??= new MaterialPropertyBlock();
        f.MainRenderer.GetPropertyBlock(_mpb);
        // Switching off does nothing when no flash is set.
        if (!on && !(_mpb.HasFloat(HitFlashId) && _mpb.GetFloat(HitFlashId) != 0f)) return; // nothing to switch off
        var ownMat = f.MainRenderer.sharedMaterial;
        // The charge colour is used when on, or when the material has no hit colour of its own.
        _mpb.SetColor(HitColorId, on || ownMat == null || !ownMat.HasProperty(HitColorId) ? ChargeColor : ownMat.GetColor(HitColorId));
        _mpb.SetFloat(HitFlashId, on ? 1f : 0f);
        f.MainRenderer.SetPropertyBlock(_mpb);
    }

    // ---- In-game probes ------------------------------------------------

    /// <summary>Shows the leap copy frozen in place of the model with the given hit colour and flash, so the shader can be tuned on the spot.</summary>
    public static bool ProbeFlash(Transform root, Color? color, float flash) {
        var f = ByRoot(root);
        if (f == null) return false;
        f.LeapVisual.SetPositionAndRotation(f.Visual.position, f.Visual.rotation);
        f.LeapVisual.localScale = f.Visual.localScale;
        _mpb ??= new MaterialPropertyBlock();
        // Cleared rather than read, so only the values set here reach the leap copy.
        _mpb.Clear();
        _mpb.SetFloat(FramerateId, 0f);
        _mpb.SetFloat(FramesId, HopMotion.LeapFrames);
        if (color.HasValue) _mpb.SetColor(HitColorId, color.Value);
        if (flash >= 0f) _mpb.SetFloat(HitFlashId, flash);
        f.LeapRenderer.SetPropertyBlock(_mpb);
        f.LeapRenderer.enabled = true;
        f.MainRenderer.enabled = false;
        f.Probing = true;
        return true;
    }

    public static string FlashInfo(Transform root) {
        var f = ByRoot(root);
        if (f == null) return "no frog";
        var m = f.LeapRenderer.sharedMaterial;
        string P(string n) => m != null && m.HasProperty(n) ? (n.Contains("Color") ? m.GetColor(n).ToString() : m.GetFloat(n).ToString("0.###")) : "-";
        return $"leap material _HitFlash {P("_HitFlash")}, _HitColor {P("_HitColor")}, _EmissionColor {P("_EmissionColor")}";
    }

    /// <summary>Charge strength over the leap: rises from 0.03 to 0.36 of it and falls away from 0.38 to 0.42.</summary>
    static float Charge(float u) {
        // Smoothstep from a to b.
        float S(float a, float b, float x) { x = Mathf.Clamp01((x - a) / (b - a)); return x * x * (3f - 2f * x); }
        return S(0.03f, 0.36f, u) * (1f - S(0.38f, 0.42f, u));
    }

    /// <summary>The leap clip frame the shader currently shows on the leap copy.</summary>
    static float ShownLeapFrame(Frog f) {
        _mpb ??= new MaterialPropertyBlock();
        f.LeapRenderer.GetPropertyBlock(_mpb);
        double speed = _mpb.HasFloat(FramerateId) ? _mpb.GetFloat(FramerateId) : HopMotion.Framerate;
        double frame = ShaderClock.Now * speed;
        // Frame within the 56-frame clip.
        return (float)(frame - Math.Floor(frame / HopMotion.LeapFrames) * HopMotion.LeapFrames);
    }

    /// <summary>The leap copy's stretch while it charges, with a wobble along its length.</summary>
    static Vector3 ChargeScale(float u) {
        float c = Charge(u);
        if (c <= 0f) return Vector3.one;
        float frame = u * HopMotion.LeapFrames / HopMotion.Framerate;
        float wobble = 0.06f * c * Mathf.Sin(81.68141f * frame);
        // Charge widens x and z by up to 0.3 and flattens y by 0.25. For example, full charge
        // gives 1.3, 0.75, 1.3 before the wobble, which moves in opposite directions on x and z.
        return new Vector3(1f + 0.3f * c + wobble, 1f - 0.25f * c, 1f + 0.3f * c - wobble);
    }

    /// <summary>Shows the given leap clip frame on the leap copy in place of the model.</summary>
    public static bool ProbeLeapFrame(Transform root, float frame) {
        var f = ByRoot(root);
        if (f == null) return false;
        f.LeapVisual.SetPositionAndRotation(f.Visual.position, f.Visual.rotation);
        f.LeapVisual.localScale = f.Visual.localScale;
        SetLeapFrame(f, frame);
        f.LeapRenderer.enabled = true;
        f.MainRenderer.enabled = false;
        f.Probing = true;
        return true;
    }

    /// <summary>Drives the model's own clip with the given framerate and offset; the game's values are kept for ProbeEnd.</summary>
    public static string ProbeMain(Transform root, float framerate, float offset) {
        var f = ByRoot(root);
        if (f == null) return "no frog";
        _mpb ??= new MaterialPropertyBlock();
        f.MainRenderer.GetPropertyBlock(_mpb);
        // The game's values are saved only on the first probe, so later probes do not save probe
        // values.
        if (!_mainSaved) {
            _mainSaved = true;
            _mainFps = _mpb.HasFloat(FramerateId) ? _mpb.GetFloat(FramerateId) : f.BaseFps;
            _mainOff = _mpb.HasFloat(OffsetId) ? _mpb.GetFloat(OffsetId) : 0f;
        }
        string had = "game had _Framerate " + (_mpb.HasFloat(FramerateId) ? _mpb.GetFloat(FramerateId).ToString("0.###") : "-")
            + ", _AnimationOffset " + (_mpb.HasFloat(OffsetId) ? _mpb.GetFloat(OffsetId).ToString("0.###") : "-");
        _mpb.SetFloat(FramerateId, framerate);
        _mpb.SetFloat(OffsetId, offset);
        f.MainRenderer.SetPropertyBlock(_mpb);
        f.LeapRenderer.enabled = false;
        f.MainRenderer.enabled = true;
        f.Probing = true;
        return had;
    }

    /// <summary>Starts the leap: the leap copy takes over from the model, facing the landing spot, at the clip's place in its cycle.</summary>
    static void BeginLeap(Frog f, Vector3 modelOffset) {
        f.Pending = false;
        f.Playing = true;
        f.From = f.Visual.position;
        // The order names a hitbox point. Adding the model's offset from the hitbox turns it into
        // the point where the model lands. EndLeap subtracts that offset again to pin the hitbox.
        f.To += modelOffset;
        Vector3 dir = f.To - f.From;
        dir.y = 0f;
        Quaternion local = Quaternion.Inverse(f.Root.rotation) * f.Visual.rotation;
        // The leap's heading plus the model's tilt relative to the root. A leap of near zero
        // length keeps the current rotation.
        f.Facing = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized, Vector3.up) * local : f.Visual.rotation;
        f.LeapVisual.SetPositionAndRotation(f.From, f.Facing);
        f.LeapVisual.localScale = f.Visual.localScale;
        // Frames already played into the current 28-frame cycle. LeapClip0 is set back by the same
        // amount so the leap clip starts where the hop left off. For example, Frame 30.5 gives
        // into 2.5, LeapClip0 = Clip − 0.0625 and LeapU = 2.5 / 56.
        double into = f.Frame - Math.Floor(f.Frame / HopMotion.HopFrames) * HopMotion.HopFrames;
        f.LeapClip0 = f.Clip - into / HopMotion.Framerate;
        f.LeapU = (float)(into / HopMotion.LeapFrames);
        SetLeapFrame(f, (float)into);
        f.LeapRenderer.enabled = true;
        f.MainRenderer.enabled = false;
        f.AbortChecked = false;
        LeapsBegun++;
        LeapEffects(f);
        if (_traceNext) {
            _traceNext = false;
            _traceFrog = f;
        }
        if (++_seen <= 3) ModLog.Info($"Leap seen {_seen}: charge-up starts, {dir.magnitude:0.0} m to the landing spot.");
    }

    /// <summary>The landing warning (the game's danger circle, or rings when it has none) and the shadow that follows the leap.</summary>
    static void LeapEffects(Frog f) {
        f.DustDone = false;
        f.LeapU = 0f;
        float scale = f.Visual.localScale.x;
        // A slowed clip stretches the effects, clamped to 1–4 times. For example, base 40 at 20
        // fps gives 2. A clip at or below 1 fps counts as normal.
        float slow = f.Fps > 1f ? Mathf.Clamp(f.BaseFps / f.Fps, 1f, 4f) : 1f;
        // 1.4 s is the 56-frame leap clip at 40 fps.
        float untilLand = HopMotion.Leap.AirEnd * HopMotion.LeapSeconds * slow;
        float size = Mathf.Max(1.4f, MaxOffset * scale);
        float leapStart = Time.time;
        ClearWarnings(f);
        var circle = DangerCircle.Show(f.To, size * 0.5f, untilLand, "Leapling_LandingWarning");
        bool shown = circle != null;
        if (shown) f.Warnings.Add(circle);
        if (!shown) {
            Keep(f, Fx.Ring("Leapling_LandingWarning", f.To, new Color(1f, 0.32f, 0.05f, 1f), untilLand,
                size * 1.35f, size, 0.12f, 0.1f, 0.06f, null, 0.01f)?.Go);
            Keep(f, Fx.Ring("Leapling_LandingFill", f.To, new Color(1f, 0.22f, 0.04f, 0.3f), untilLand,
                0f, size - 0.2f, 0f, 0.05f, 0.06f, () => {
                    // The fill grows with the square of the time until landing.
                    float k = Mathf.Clamp01((Time.time - leapStart) / untilLand);
                    return k * k;
                }, 0f)?.Go);
        }
        var shadow = Fx.Spawn("Leapling_BlobShadow", Fx.Transparent("shadow", Fx.DiscTex), f.From,
            new Color(0f, 0f, 0f, 0.5f), HopMotion.LeapSeconds * HopMotion.Leap.SlideEnd * slow,
            0.95f * scale, 0.95f * scale, 0.1f, 0.1f, 0f,
            () => {
                Vector3 at = f.LeapVisual != null && !f.LeapVisual.WasCollected ? f.LeapVisual.position : f.To;
                float p = HopMotion.Leap.Progress(Mathf.Clamp01(f.LeapU));
                // The shadow follows the copy sideways but its height follows the ground line
                // between the two spots.
                at.y = Mathf.Lerp(f.From.y, f.To.y, p);
                return at;
            },
            () => {
                float k = Mathf.Clamp01((f.LeapU - HopMotion.Leap.AirStart) / (HopMotion.Leap.AirEnd - HopMotion.Leap.AirStart));
                // Full at take-off and landing and half in mid-air: k = 0.5 gives 1 − 0.5 = 0.5.
                return 1f - 2f * k * (1f - k);
            });
        if (shadow != null) f.Warnings.Add(shadow.Go);
    }

    static void Keep(Frog f, GameObject go) {
        if (go != null) f.Warnings.Add(go);
    }

    static void ClearWarnings(Frog f) {
        foreach (var g in f.Warnings)
            if (g != null && !g.WasCollected) UnityEngine.Object.Destroy(g);
        f.Warnings.Clear();
    }

    public static int LiveWarnings() {
        int n = 0;
        foreach (var f in Frogs.Values) n += LiveWarnings(f);
        return n;
    }

    static int LiveWarnings(Frog f) {
        int n = 0;
        foreach (var g in f.Warnings)
            if (g != null && !g.WasCollected) n++;
        return n;
    }

    public static int WarningsCleared { get; private set; }

    /// <summary>Leaps called off mid-air because the hitbox did not follow.</summary>
    public static int Aborted { get; private set; }
    static float _mainFps, _mainOff;
    static bool _mainSaved;

    static void EndLeap(Frog f, Vector3 home, float now) {
        f.Playing = false;
        f.MainRenderer.enabled = true;
        f.LeapRenderer.enabled = false;
        ClearWarnings(f);
        // A pinned hitbox moves to the point under the landing spot for up to 1 s.
        if (f.Pin) { f.PinAt = f.To - (f.VisRoot.TransformPoint(f.BaseLocal) - f.Root.position); f.PinUntil = now + 1f; }
        float phase = f.Phase;
        float progress = HopMotion.Hop.Progress(phase);
        float delay = (phase - progress + Lead) * HopMotion.Period;
        Vector3 predicted = f.Track.At(f.Clip - delay) + (home - f.Root.position);
        // The model starts at the landing spot and its offset then eases away onto the hitbox's
        // path.
        f.Offset = f.To - predicted;
        f.Offset.y = 0f;
        f.LastSample = predicted;
        f.HasSample = true;
        f.LastPhase = phase;
        f.HoldUntil = now + HoldSeconds;
        f.LeapEndedAt = now;
        f.TurnFrom = f.Facing;
        f.TurnStart = now;
        if (_seen <= 3) f.CheckAt = now + 0.5f;
    }

    /// <summary>Holds a pinned hitbox at its pin after the game's own update; released once the game settles there or the pin runs out.</summary>
    public static void LateTick() {
        if (Frogs.Count == 0) return;
        float time = Time.time;
        foreach (var f in Frogs.Values) {
            if (!f.Pin) continue;
            if (f.Root == null || f.Root.WasCollected || !f.RootGo.activeInHierarchy) { f.Pin = false; continue; }
            var at = f.Root.position;
            if (!f.Playing) {
                Vector3 pull = at - f.PinAt;
                pull.y = 0f;
                // The pin is released when its time runs out, or when, after 0.1 s, the game
                // itself holds the hitbox within 1 cm of the pin.
                if (time >= f.PinUntil || (time - f.LeapEndedAt > 0.1f && pull.magnitude < 0.01f)) {
                    f.Pin = false;
                    PinsReleased++;
                    if (PinsReleased <= 3) ModLog.Info($"Leapling hitbox released {time - f.LeapEndedAt:0.00} s after landing (game pull {pull.magnitude:0.000} m/frame).");
                    continue;
                }
            }
            // Height is left to the game; only x and z are pinned.
            f.Root.position = new Vector3(f.PinAt.x, at.y, f.PinAt.z);
        }
    }

    /// <summary>How many times a landed frog's hitbox pin was released.</summary>
    public static int PinsReleased { get; private set; }

    static Frog ByRoot(Transform root) {
        if (root == null || root.WasCollected) return null;
        foreach (var f in Frogs.Values)
            if (f.Root != null && !f.Root.WasCollected && f.Root.Pointer == root.Pointer) return f;
        return null;
    }

    /// <summary>The frog's clip and leap as it last read them; false for a root it does not track.</summary>
    /// <remarks>leapU is negative when no leap plays; model is the drawn model's position and hitbox the root's.</remarks>
    public static bool Info(Transform root, out float fps, out float baseFps, out float hopPhase, out float leapU, out float leapFrame,
            out Vector3 model, out Vector3 hitbox, out Vector3 from, out Vector3 to) {
        var f = ByRoot(root);
        if (f == null || f.Visual == null || f.Visual.WasCollected) {
            fps = baseFps = hopPhase = leapFrame = 0f;
            leapU = -1f;
            model = hitbox = from = to = Vector3.zero;
            return false;
        }
        fps = f.Fps;
        baseFps = f.BaseFps;
        hopPhase = f.Phase;
        leapU = f.Playing ? f.LeapU : -1f;
        leapFrame = ShownLeapFrame(f);
        model = f.Visual.position;
        hitbox = f.Root.position;
        from = f.From;
        to = f.To;
        return true;
    }

    /// <summary>Live warnings of the frog whose leap copy this is; 0 for none.</summary>
    public static int WarningsOf(Transform leapVisual) {
        if (leapVisual == null || leapVisual.WasCollected) return 0;
        foreach (var f in Frogs.Values) {
            if (f.LeapVisual != null && !f.LeapVisual.WasCollected && f.LeapVisual.Pointer == leapVisual.Pointer) return LiveWarnings(f);
        }
        return 0;
    }

    /// <summary>Runs the leap copy in place of the model with the given framerate and offset.</summary>
    public static bool ProbeLeap(Transform root, float framerate, float offset) {
        var f = ByRoot(root);
        if (f == null) return false;
        f.LeapVisual.SetPositionAndRotation(f.Visual.position, f.Visual.rotation);
        f.LeapVisual.localScale = f.Visual.localScale;
        _mpb ??= new MaterialPropertyBlock();
        f.LeapRenderer.GetPropertyBlock(_mpb);
        _mpb.SetFloat(FramerateId, framerate);
        _mpb.SetFloat(FramesId, HopMotion.LeapFrames);
        _mpb.SetFloat(OffsetId, offset);
        f.LeapRenderer.SetPropertyBlock(_mpb);
        f.LeapRenderer.enabled = true;
        f.MainRenderer.enabled = false;
        f.Probing = true;
        return true;
    }

    /// <summary>Ends a probe: the model's saved clip values come back and the model shows again.</summary>
    public static void ProbeEnd(Transform root) {
        var f = ByRoot(root);
        if (f == null) return;
        f.Probing = false;
        if (_mainSaved) {
            _mainSaved = false;
            _mpb ??= new MaterialPropertyBlock();
            f.MainRenderer.GetPropertyBlock(_mpb);
            _mpb.SetFloat(FramerateId, _mainFps);
            _mpb.SetFloat(OffsetId, _mainOff);
            f.MainRenderer.SetPropertyBlock(_mpb);
        }
        f.LeapRenderer.enabled = false;
        f.MainRenderer.enabled = true;
    }

    public static string LeapMaterialInfo(Transform root) {
        var f = ByRoot(root);
        if (f == null) return "frog not found";
        var m = f.LeapRenderer.sharedMaterial;
        if (m == null) return "no material";
        string P(string n) => m.HasProperty(n) ? m.GetFloat(n).ToString("0.###") : "-";
        return $"leap material '{m.name}' shader '{m.shader?.name}': _Frames {P("_Frames")}, _Framerate {P("_Framerate")}, "
            + $"_AnimationOffset {P("_AnimationOffset")}, _VertexCount {P("_VertexCount")}; main '{f.MainRenderer.sharedMaterial?.name}'";
    }

    public static void TraceNextLeap() {
        _traceNext = true;
        _traceFrog = null;
        Trace.Clear();
    }

    public static string TakeTrace() => Trace.ToString();

    public static float PlayingPhase() {
        foreach (var f in Frogs.Values) if (f.Playing) return f.LeapU;
        return -1f;
    }
    /// <summary>The leap progress of the frog that owns this leap copy; -1 when it is not leaping.</summary>
    public static float PhaseOf(Transform leapVisual) {
        if (leapVisual == null || leapVisual.WasCollected) return -1f;
        foreach (var f in Frogs.Values)
            if (f.LeapVisual != null && !f.LeapVisual.WasCollected && f.LeapVisual.Pointer == leapVisual.Pointer)
                return f.Playing ? f.LeapU : -1f;
        return -1f;
    }

    /// <summary>The leap copy of a frog that is in the air.</summary>
    public static Transform PlayingVisual() {
        foreach (var f in Frogs.Values)
            if (f.Playing && f.LeapVisual != null && !f.LeapVisual.WasCollected) return f.LeapVisual;
        return null;
    }

    public static Vector3? PlayingTarget() {
        foreach (var f in Frogs.Values) if (f.Playing) return f.To;
        return null;
    }

    public static bool AnyLeap() {
        foreach (var f in Frogs.Values) if (f.Playing || f.Pending) return true;
        return false;
    }

    public static int Count => Frogs.Count;
    /// <summary>How many times the model would have jumped more than 0.3 m in one rendered frame and slid there instead.</summary>
    public static int Slides { get; private set; }
    /// <summary>How many leaps this client showed, the first three logged.</summary>
    public static int LeapsBegun { get; private set; }
    /// <summary>Model and hitbox positions of every Leapling alive on this machine.</summary>
    public static void All(List<(IntPtr id, Vector3 visual, Vector3 body)> into) {
        into.Clear();
        foreach (var kv in Frogs) {
            var f = kv.Value;
            if (f.Visual != null && !f.Visual.WasCollected && f.Root != null && !f.Root.WasCollected) into.Add((kv.Key, f.Visual.position, f.Root.position));
        }
    }

    public static bool First(out Vector3 model, out Vector3 root) {
        foreach (var f in Frogs.Values) {
            if (f.Visual != null && !f.Visual.WasCollected && f.Root != null && !f.Root.WasCollected) {
                model = f.Visual.position; root = f.Root.position; return true;
            }
        }
        model = root = Vector3.zero;
        return false;
    }

    public static void Clear() { Frogs.Clear(); ById.Clear(); }
}
