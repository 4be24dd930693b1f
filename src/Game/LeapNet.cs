using System;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using SpellBrigadeMonsters.Core;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SpellBrigadeMonsters.Game;

/// <summary>
/// The network leg of <see cref="FrogMotion"/>. It is one named message that carries <see cref="LeapOrder"/>s
/// and spore-pod explosions from the host to every client. The message goes over Unity Netcode and is delivered
/// reliably and in order.
///
/// <para>A payload that <see cref="SporecapBurst"/> recognises is applied there. Everything else is decoded as a
/// leap order for <see cref="FrogMotion"/>.</para>
///
/// <para>The registration is redone whenever the live <c>CustomMessagingManager</c> isn't the one the handler
/// was registered on. This way a restarted host's new manager gets the handler too.</para>
/// </summary>
internal static class LeapNet
{
    /// <summary>The one custom message this mod uses for every leap order and pod explosion.</summary>
    public const string MessageName = "SpellBrigadeMonsters.Leap";

    /// <summary>
    /// Kept in a static field so one converted delegate is reused for every registration and stays
    /// referenced.
    /// </summary>
    private static CustomMessagingManager.HandleNamedMessageDelegate? _handler;

    /// <summary>The manager the handler is currently registered on; the null pointer means none yet.</summary>
    private static nint _registeredOn;

    private static bool Connected(NetworkManager? nm) =>
        nm != null && nm.IsListening && nm.CustomMessagingManager != null;

    /// <summary>
    /// Ensure the handler is registered on the live networking. This is a no-op while the same manager is up.
    /// It is a (re)registration on a brand new one, and a forget while there's no network at all. It is safe
    /// to call every frame.
    /// </summary>
    public static void EnsureHandler()
    {
        var nm = NetworkManager.Singleton;
        if (!Connected(nm))
        {
            // Forgetting the manager here forces a fresh registration once a network comes back
            // up.
            _registeredOn = IntPtr.Zero;
            return;
        }

        var mgr = nm!.CustomMessagingManager!;
        if (_registeredOn == mgr.Pointer) return;

        _handler ??= DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
            (Action<ulong, FastBufferReader>)OnReceived);
        mgr.RegisterNamedMessageHandler(MessageName, _handler);
        _registeredOn = mgr.Pointer;
        ModLog.Info("Leap messages: listening (" + (nm.IsServer ? "host" : "client") + ").");
    }

    /// <summary>Send a leap order to every client. Host only; a quiet no-op otherwise or before the network is up.</summary>
    public static void Broadcast(LeapOrder order) => Broadcast(order.Encode());

    /// <summary>Send a raw payload to every client. Host only.</summary>
    public static void Broadcast(string payload)
    {
        var nm = NetworkManager.Singleton;
        if (!Connected(nm) || !nm!.IsServer) return;
        // Capacity is twice the character count plus 64 spare bytes, so a 100-character payload
        // reserves 264 bytes.
        var writer = new FastBufferWriter(payload.Length * 2 + 64, Allocator.Temp);
        // The Temp writer is disposed in the finally, even when sending throws.
        try
        {
            writer.WriteValueSafe(payload);
            nm.CustomMessagingManager!.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.ReliableSequenced);
        }
        catch (Exception e) { ModLog.ErrorThrottled("leap-send", e, Time.realtimeSinceStartup, 10f); }
        finally { writer.Dispose(); }
    }

    private static void OnReceived(ulong sender, FastBufferReader reader)
    {
        try
        {
            var nm = NetworkManager.Singleton;
            // Only clients apply messages. The host has already acted on whatever it broadcast, so
            // it ignores its own copy.
            if (nm == null || nm.IsServer) return;
            if (sender != NetworkManager.ServerClientId) return; // a client can't impersonate the host

            reader.ReadValueSafe(out string payload);
            // Pod explosions are checked before leap decoding, so a pod payload is never logged as
            // an unknown leap message.
            if (SporecapBurst.TryHandle(payload))
                return; // a spore-pod explosion, applied
            if (LeapOrder.TryDecode(payload, out var order))
                FrogMotion.Order(order, local: false);
            else
                ModLog.WarnOnce("leap-bad", "Ignored a leap message this version doesn't understand: '" + payload + "'.");
        }
        catch (Exception e) { ModLog.ErrorThrottled("leap-receive", e, Time.realtimeSinceStartup, 10f); }
    }
}
