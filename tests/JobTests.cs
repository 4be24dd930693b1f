/*
 * Tests each job of the mod end to end through HostRun: a test sets config lines, runs the host
 * with timed events such as spawns, kills and key presses, and then checks the printed lines, the
 * mod's log or the rewritten config file. The mod's messages serve as the evidence, so the
 * asserted text must match what the mod prints word for word. Most runs pass --waves 0 and
 * --quiet, so only the spawned enemies act and no spell kills them. The co-op test runs a hosting
 * process and a joining one at the same time over a loopback port.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SpellBrigadeMonsters.Tests;

/// <summary>One test a job of the mod, each through the host program, then the branches the jobs rest on.</summary>
public class JobTests
{
    /// <summary>
    /// The search text is escaped, so dots and brackets in it are counted literally.
    /// </summary>
    private static int Count(string text, string what) => Regex.Matches(text, Regex.Escape(what)).Count;

    [Fact]
    public void Load_BindsSettings_PatchesEveryGroup_AndSaysLoaded()
    {
        var h = new HostRun();
        string o = h.Run("--seconds 1");
        Assert.Contains("SpellBrigadeMonsters 0.1.3 loaded: Shellsnail (EnemyType 1000), Leapling (EnemyType 1001), Urchin (EnemyType 1002), Sporecap (EnemyType 1003).", o);
        Assert.DoesNotContain("Patch group", o);
        Assert.Contains("STEP  Load: patching SporeCloud", h.Log);
        Assert.Contains("STEP  Load: done", h.Log);
        Assert.Contains("Spawner knows the monsters: 4 added to its prefab table.", o);
        string cfg = File.ReadAllText(h.ConfigFile);
        Assert.Contains("[Urchin]", cfg);
        Assert.Contains("ClusterShards = 6", cfg);
        Assert.Contains("Hotkey = false", cfg);
    }

    [Fact]
    public void LogFile_ReportsAKilledRun_AndAfterACleanOneDoesNot()
    {
        var h = new HostRun();
        // Killing the run after the session starts leaves a log with no clean exit, which the next
        // run reports and keeps as the previous log. A third run after that clean second one
        // reports nothing, and its previous log ends with the clean-exit step.
        h.RunAndKillAfter("--seconds 100000", "Host: network session started");
        h.Run("--seconds 1");
        Assert.Matches("Previous session did not exit cleanly; its last step was: .+ \\(log kept as SpellBrigadeMonsters.prev.log\\)", h.Log);
        Assert.DoesNotContain("clean exit", File.ReadAllText(Path.Combine(h.Game, "BepInEx/SpellBrigadeMonsters.prev.log")));
        h.Run("--seconds 1");
        Assert.DoesNotContain("did not exit cleanly", h.Log);
        Assert.EndsWith("STEP  clean exit", File.ReadAllText(Path.Combine(h.Game, "BepInEx/SpellBrigadeMonsters.prev.log")).TrimEnd());
    }

    [Fact]
    public void Settings_FileValuesWin_AndOutOfRangeValuesAreClamped()
    {
        // ClusterShards 20 is clamped to 12 and SpawnShare 0.9 to 0.5, and both are written back
        // clamped; HealthMultiplier 2 on the 40 HP donor gives 80.
        var h = new HostRun().Settings("Urchin.ClusterShards = 20", "Shellsnail.HealthMultiplier = 2", "Leapling.SpawnShare = 0.9");
        string o = h.Run("--seconds 1");
        Assert.Contains("now one cluster spike that splits into 12.", o);
        Assert.Contains("Shellsnail (EnemyType 1000) built from Enemy_Snipjaw: base HP 80,", o);
        string cfg = File.ReadAllText(h.ConfigFile);
        Assert.Contains("ClusterShards = 12", cfg);
        Assert.Contains("SpawnShare = 0.5", cfg);
        // One VisualScale line for each of the four monster sections shows that every section is
        // written out.
        Assert.Equal(4, Count(cfg, "VisualScale = "));
    }

    [Fact]
    public void Monsters_AreBuiltFromTheirDonors_AndRegisteredBeforeTheSessionListens()
    {
        string o = new HostRun().Run("--seconds 1");
        // Snipjaw: 40 HP, 12 damage, 2.4 m/s, 2 XP; the Shellsnail's defaults are x3, x1.5, x0.6, x2.5.
        Assert.Contains("Shellsnail (EnemyType 1000) built from Enemy_Snipjaw: base HP 120, contact damage 18, speed 1.44 m/s, XP 5, hitbox r 0.26 m, scale 0.75.", o);
        Assert.Contains("Leapling: leap clip ready (56 frames, 1.40 s).", o);
        foreach (var name in new[] { "Shellsnail", "Leapling", "Urchin", "Sporecap" })
            Assert.Matches(name + @" registered with Netcode \(before StartHost\), GlobalObjectIdHash \d+\.", o);
        // The registration lines must come before the session starts, since the prefab lists are
        // compared when a client joins.
        Assert.True(o.IndexOf("registered with Netcode") < o.IndexOf("Host: network session started"));
    }

    [Fact]
    public void Monsters_AMissingFileOrDonorLeavesOnlyThatMonsterOut()
    {
        var h = new HostRun();
        File.Delete(h.PluginFile("Sporecap.sbm"));
        // Deleting the Sporecap file and leaving out the Urchin's donor, Spitter, drops those two
        // monsters only; the other two still register and reach the spawner.
        string o = h.Run("--seconds 1 --without Spitter");
        Assert.Contains("Sporecap.sbm not found next to the DLL", o);
        Assert.Contains("Donor Spitter for the Urchin was not found among the game's network prefabs; it is not added.", o);
        Assert.Contains("Shellsnail registered with Netcode", o);
        Assert.Contains("Leapling registered with Netcode", o);
        Assert.DoesNotContain("Urchin registered", o);
        Assert.DoesNotContain("Sporecap registered", o);
        Assert.Contains("Spawner knows the monsters: 2 added", o);
    }

    [Fact]
    public void Monsters_ATakenPrefabHashIsMovedToAFreeOne()
    {
        uint taken = Core.Monsters.Shellsnail.PrefabHash;
        // Giving Crabling the Shellsnail's hash makes that hash taken, so the Shellsnail moves to
        // the FNV-1a of its seed plus "#1", as in PickFreeHash.
        string o = new HostRun().Run($"--seconds 1 --hash Crabling={taken}");
        Assert.Contains($"Shellsnail: prefab hash {taken} is taken; using {Core.Ids.Fnv1a(Core.Monsters.Shellsnail.HashSeed + "#1")}.", o);
        Assert.DoesNotContain("Could not register", o);
    }

    [Fact]
    public void Waves_KnowTheMonsters_WeightedBySpawnShare_FromTheirWave()
    {
        // The Shellsnail and Sporecap start at wave 20 and the Urchin is off, so only the
        // Leapling, from wave 2, joins the two waves; with PackSize 1, each pick is one Leapling.
        var h = new HostRun().Settings("Leapling.SpawnShare = 0.5", "Leapling.FromWave = 2", "Leapling.PackSize = 1",
            "Urchin.SpawnShare = 0.5", "Urchin.FromWave = 1", "Urchin.Enabled = false", "Shellsnail.FromWave = 20", "Sporecap.FromWave = 20");
        // 40 s with 20 s waves runs exactly waves 1 and 2.
        string o = h.Run("--seconds 40 --waves 2 --wave-seconds 20");
        string wave1 = Regex.Match(o, "Wave 1 spawned: (.*)").Groups[1].Value, wave2 = Regex.Match(o, "Wave 2 spawned: (.*)").Groups[1].Value;
        Assert.DoesNotContain("Leapling", wave1);
        int leaplings = int.Parse(Regex.Match(wave2, @"Leapling (\d+)").Groups[1].Value);
        // Share 0.5 of about 16 picks.
        Assert.InRange(leaplings, 4, 13);
        Assert.DoesNotContain("Urchin", wave1 + wave2);
        Assert.DoesNotContain("Shellsnail", wave1 + wave2);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(3)]
    [InlineData(12)]
    public void Packs_OnePickSpawnsPackSizeLeaplings(int size)
    {
        // A 100 s wave keeps wave 1 going for the whole run. The spawned Leapling at 1 s is one
        // pick, and the wave summary must count PackSize Leaplings for it.
        string o = new HostRun().Settings($"Leapling.PackSize = {size}").Run("--seconds 2 --waves 1 --wave-seconds 100 --spawn 1:Leapling@8");
        Assert.Contains($"Leapling {size}", Regex.Match(o, "Wave 1 spawned: (.*)").Groups[1].Value);
    }

    [Fact]
    public void DeathAnalytics_SkippedForAModdedKiller_KeptForAVanillaOne()
    {
        // With 1 health and no spells, a Shellsnail spawned 1.5 m away kills the player, and 1000
        // is its EnemyType from the load message.
        string snail = new HostRun().Run("--seconds 4 --waves 0 --quiet --health 1 --spawn 0.5:Shellsnail@1.5");
        Assert.Contains("Player 0 died (killed by 1000).", snail);
        Assert.DoesNotContain("Analytics:", snail);
        string crab = new HostRun().Run("--seconds 4 --waves 0 --quiet --health 1 --spawn 0.5:Crabling@1.5");
        Assert.Contains("Analytics: player death event sent (enemy Crabling).", crab);
    }

    [Fact]
    public void Hop_FollowsTheClip_SlowedWhenTheGameSlowsIt()
    {
        // Slowing by 0.5 at 2 s halves the clip from 40 to 20 fps; leaping is off so that only the
        // hop is measured.
        string o = new HostRun().Settings("Leapling.Leap = false", "Leapling.PackSize = 1").Run("--seconds 4 --waves 0 --quiet --spawn 0.5:Leapling@9 --slow 2:Leapling=0.5");
        Assert.Contains("Leapling clip speed 40 fps (normal 40): normal", o);
        Assert.Contains("Leapling clip speed 20 fps (normal 40): slowed; its hop and leap follow the clip.", o);
    }

    [Fact]
    public void Leap_AfterItsCooldown_WarnsLandsAndFreesTheLeapling_OrNotWhenSwitchedOff()
    {
        const string run = "--seconds 6 --waves 0 --quiet --spawn 0.5:Leapling@9";
        // A 1 s cooldown lets the Leapling leap well within the 6 s run; it spawns 9 m away,
        // inside its leap range.
        string o = new HostRun().Settings("Leapling.LeapCooldown = 1", "Leapling.PackSize = 1").Run(run);
        Assert.Matches(@"Leap 1: a Leapling charges up to leap \d+\.\d m", o);
        Assert.Contains("Leapling landing warning shown", o);
        Assert.Contains("Leap seen 1: charge-up starts", o);
        Assert.Matches(@"Leap 1 check: 0\.5 s after landing the pathfinding agent is 0\.\d\d m and the Leapling 0\.\d\d m from the landing spot; movement free\.", o);
        string off = new HostRun().Settings("Leapling.LeapCooldown = 1", "Leapling.PackSize = 1", "Leapling.Leap = false").Run(run);
        Assert.DoesNotContain("charges up", off);
    }

    [Fact]
    public void Trail_IsPlacedAndFades_OrNotWhenSwitchedOff()
    {
        const string run = "--seconds 6 --waves 0 --quiet --spawn 0.5:Shellsnail@9";
        // A 2 s trail placed during a 6 s run has time both to be placed and to fade.
        string o = new HostRun().Settings("Shellsnail.TrailSeconds = 2").Run(run);
        Assert.Contains("Snail trail: no jellyfish segment pool on this map; made one (registered).", o);
        Assert.Contains("Snail trail: first segment placed (lasts 2 s, size x0.6).", o);
        Assert.Contains("Snail trail: first segment faded after 2 s.", o);
        string off = new HostRun().Settings("Shellsnail.Trail = false").Run(run);
        Assert.DoesNotContain("Snail trail", off);
    }

    private static float SplitDistance(string o)
    {
        // Only x and z are captured; the player stands at the origin, so their root is the
        // horizontal distance of the split from the player.
        var m = Regex.Match(o, @"first cluster spike split into \d+ at \((-?[\d.]+), [\d.]+, (-?[\d.]+)\)");
        Assert.True(m.Success, "no split");
        float x = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), z = float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        return (float)System.Math.Sqrt(x * x + z * z);
    }

    [Fact]
    public void Urchin_SpikeSplitsIntoClusterShardsAfterSplitAfterSeconds()
    {
        string o = new HostRun().Settings("Urchin.ClusterShards = 4", "Urchin.SplitAfterSeconds = 0.3").Run("--seconds 4 --waves 0 --quiet --health 1000 --spawn 0.5:Urchin@9");
        Assert.Contains("Urchin: first recoil puff on a volley.", o);
        Assert.Contains("Urchin: first cluster spike split into 4", o);
        // Shot from 6 m (where it stops) at 8 m/s, it splits 2.4 m out.
        Assert.InRange(SplitDistance(o), 3.3f, 3.9f);
        Assert.Contains("Urchin: a shard hit Player (Player)", o);
    }

    [Fact]
    public void Urchin_ASpikeThatHitsFirstDoesNotSplit()
    {
        // Spawned 1 m away, the Urchin's spike reaches the player before the split delay runs out.
        string o = new HostRun().Run("--seconds 4 --waves 0 --quiet --health 1000 --spawn 0.5:Urchin@1");
        Assert.Contains("Urchin: a cluster spike hit Player (Player)", o);
        Assert.DoesNotContain("split into", o);
    }

    [Fact]
    public void Urchin_KilledRightAfterItsShot_ItsSpikeFliesOnAndSplits()
    {
        // The kill at 2.6 s falls right after the shot, so the spike is still flying; it must go
        // on and split after the game removes it.
        string o = new HostRun().Run("--seconds 5 --quiet --health 1000 --spawn 1:Urchin@9 --kill 2.6:Urchin");
        Assert.Contains("its urchin died; a cluster spike keeps flying (game's fast destroy skipped).", o);
        Assert.Contains("its urchin died and the game removed the spike; it carries on", o);
        Assert.True(o.IndexOf("carries on") < o.IndexOf("first cluster spike split into 6"));
    }

    [Fact]
    public void SporeCloud_ADeadSporecapLeavesAMarkedPurpleCloud()
    {
        // The Sporecap is spawned 9 m away, too far for a burst, so its cloud comes only from
        // dying.
        string o = new HostRun().Run("--seconds 4 --waves 0 --quiet --spawn 0.5:Sporecap@9 --kill 2:Sporecap");
        Assert.Contains("Sporecap: spore cloud ready (1 particle systems and 2 materials recoloured; radius 2.5 m, 5.0 s).", o);
        Assert.Contains("Sporecap: first spore burst marked at", o);
        Assert.DoesNotContain("winds up", o);
    }

    [Fact]
    public void Burst_NearAPlayerItWindsUpAndBursts_OrNotWhenSwitchedOff()
    {
        // At 3 m the Sporecap is near enough to wind up, and 1000 health keeps the player alive
        // through the burst.
        const string run = "--seconds 5 --waves 0 --quiet --health 1000 --spawn 0.5:Sporecap@3";
        string o = new HostRun().Settings("Sporecap.BurstDamageMultiplier = 2").Run(run);
        Assert.Contains("Sporecap winds up to burst (0.80 s, blast radius 2.5 m).", o);
        Assert.Contains("Sporecap burst 1 at", o);
        Assert.Contains("Sporecap: first spore burst marked", o);
        // The tick's 30 on players, doubled.
        Assert.Contains("Explosion: 60 damage on players within 2.5 m.", o);
        string off = new HostRun().Settings("Sporecap.Burst = false").Run(run);
        Assert.DoesNotContain("winds up", off);
    }

    [Fact]
    public void Upright_ATiltedModelIsSetUpright_AndLoggedOnce()
    {
        // Two tilts a second apart must log only once, though the model is set upright each time.
        string o = new HostRun().Run("--seconds 3 --waves 0 --quiet --spawn 0.5:Shellsnail@9 --tilt 1:Shellsnail --tilt 2:Shellsnail");
        Assert.Equal(1, Count(o, "Shellsnail model tilted"));
        Assert.Matches(@"Shellsnail model tilted \d+ deg; set upright again\. Transforms: Shellsnail_Visual", o);
    }

    [Fact]
    public void DebugHotkey_SpawnsOneOfEach_OnlyWhenSwitchedOn()
    {
        // ctrl+shift+m at 1 s spawns all four; shift+m at 2 s, without ctrl, must spawn none, so
        // the count stays 4.
        string o = new HostRun().Settings("Debug.Hotkey = true").Run("--seconds 3 --waves 0 --quiet --keys 1:ctrl+shift+m --keys 2:shift+m");
        Assert.Equal(4, Count(o, "Debug spawn: "));
        foreach (var name in new[] { "Shellsnail", "Leapling", "Urchin", "Sporecap" }) Assert.Contains("Debug spawn: " + name + " at", o);
        string off = new HostRun().Run("--seconds 3 --waves 0 --quiet --keys 1:ctrl+shift+m");
        Assert.DoesNotContain("Debug spawn", off);
    }

    [Fact]
    public async System.Threading.Tasks.Task CoOp_AClientShowsTheHostsLeapsAndWindUps_AndOneWithoutTheModIsRefused()
    {
        // Binding port 0 lets the OS pick a free loopback port, which is released again for the
        // host to listen on.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var host = new HostRun().Settings("Leapling.LeapCooldown = 1", "Leapling.PackSize = 1");
        // The host waits in its lobby for up to 30 s for the client; the client's --seconds 100
        // does not matter, because a client stops when the host's frames end.
        var hosting = host.RunAsync($"--host {port} --seconds 6 --waves 0 --quiet --health 10000 --spawn 0.5:Leapling@9 --spawn 0.5:Sporecap@3");
        string client = new HostRun().Settings("Debug.Hotkey = true").Run($"--join {port} --seconds 100 --keys 2:ctrl+shift+m");
        await hosting;
        Assert.Contains("Netcode: client 1 joined.", host.Output);
        Assert.Contains("Leap messages: listening (client).", client);
        Assert.Contains("Leap seen 1: charge-up starts", client);
        Assert.Contains("Sporecap winds up to burst", client);
        Assert.Contains("Sporecap: first spore burst marked", client);
        // The client has the hotkey on, but it is not the host, so its key press is refused.
        Assert.Contains("Debug spawn: only the host can spawn, during a run.", client);

        var lone = new HostRun();
        hosting = lone.RunAsync($"--host {port} --seconds 1 --waves 0");
        var without = new HostRun();
        // Without the plug-in DLL, the client lacks the four monster prefabs, so the host refuses
        // the join.
        File.Delete(without.PluginFile("SpellBrigadeMonsters.dll"));
        string refused = without.Run($"--join {port}");
        await hosting;
        Assert.Contains("Netcode: the host refused the join: the network prefab lists differ (4 prefab(s) the host has and the client lacks, 0 the other way).", refused);
        Assert.Contains("Netcode: refused a client: the network prefab lists differ", lone.Output);
    }

    [Fact]
    public void KitSelfTest_RunsItsTenStepsAndEveryCheckPasses()
    {
        // 600 s and a million health give the kit's self-test time to finish without the player
        // dying.
        string o = new HostRun(kit: true).Run("--kit --seconds 600 --health 1000000");
        Assert.Contains("Test Kit found: Monsters self-test steps added", o);
        // Multiline anchors count only whole lines from the test kit's logger that report a
        // Monsters step as passed.
        Assert.Equal(10, Regex.Matches(o, @"^\[Info   :SpellBrigadeTestKit\]   Step \d+ \[Monsters\] .*: passed$", RegexOptions.Multiline).Count);
        Assert.Matches(@"(?m)^\d+ passed, 0 failed$", o);
    }
}
