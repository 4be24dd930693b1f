/*
 * Entry point that BepInEx calls through Load. It starts logging, binds the config, and registers
 * MonstersRunner with the IL2CPP runtime so it can be added as a component later. It applies each
 * Harmony patch class separately so one failing group is logged without stopping the rest, then
 * adds the runner and the test-kit hook. The STEP lines before each stage show in the log file
 * where a crash stopped loading.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using SpellBrigadeMonsters.Core;
using SpellBrigadeMonsters.Game;
using System.Linq;

namespace SpellBrigadeMonsters;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.zalrifen.spellbrigadetestkit", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BasePlugin
{
    public const string Guid = "com.zalrifen.spellbrigademonsters";
    public const string Name = "SpellBrigadeMonsters";
    public const string Version = "0.1.3";

    public override void Load()
    {
        // Logging goes first so the steps below can be recorded.
        ModLog.Init(Log);
        ModLog.Step("Load: config");
        ModConfig.Init(Config);
        ModLog.Step("Load: registering MonstersRunner");
        ClassInjector.RegisterTypeInIl2Cpp<MonstersRunner>();

        var harmony = new Harmony(Guid);
        foreach (var t in new[] { typeof(SpawnPatches), typeof(NetworkPatches), typeof(HopDriver), typeof(SnailTrail), typeof(FrogMotion), typeof(Upright), typeof(UrchinSpines), typeof(SporecapBurst), typeof(SporeCloud) })
        {
            ModLog.Step("Load: patching " + t.Name);
            try { harmony.CreateClassProcessor(t).Patch(); }
            catch (System.Exception ex) { ModLog.Error("Patch group " + t.Name + " failed: " + ex.Message); }
        }

        AddComponent<MonstersRunner>();
        KitSelfTest.Register();
        ModLog.Step("Load: done");
        ModLog.Info($"{Name} {Version} loaded: {string.Join(", ", Monsters.All.Select(m => $"{m.Name} (EnemyType {m.EnemyType})"))}. " +
                    "Every player in a co-op lobby needs this mod: the game refuses joins between players with different prefab lists.");
    }
}
