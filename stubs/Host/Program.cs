// The start (stand-in for the plug-in host inside the game): it does the plug-in host's part (finds the plug-ins
// in its game folder's BepInEx/plugins, gives each its log and config file, calls Load) and the game's part (a
// moment of menu, then a hosted level with the network prefab lists, a local player, the spawner and its waves,
// and the frame loop), then quits the run as the game does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace StandIn.Host;

/// <summary>
/// Runs the whole session in one console process, where each Step hands Engine.Frame a fixed 1/60 s
/// and every key press, spawn, kill, tilt and slow comes from the command-line events; in the game,
/// Unity's frames follow real time with varying lengths and input comes from devices.
/// </summary>
internal static class Program
{
    private const string Usage = @"Usage: dotnet run --project stubs/Host -- [options]
  --game DIR            game folder holding BepInEx/plugins and BepInEx/config (default: game)
  --seconds S           how long the run lasts, in game seconds (default 60)
  --waves N             waves in the level (default 8), --wave-seconds S each (default 20)
  --health H            the player's health (default 100); --spell-damage D per spell (default 15)
  --quiet               the player casts no spells
  --walk V              the player walks a round of 8 m radius at V m/s (default 0: stands)
  --keys T:K+K          keys pressed at game second T, e.g. 5:ctrl+shift+m (repeatable)
  --spawn T:NAME@D      spawn an enemy (Crabling, Spitter, ..., or a monster such as Urchin) D m from the player at T
  --kill T:NAME         kill every living enemy of that name at T
  --tilt T:NAME         tilt the model of every enemy of that name at T
  --slow T:NAME=F       slow every enemy of that name by F (0-1) at T
  --without NAME        leave an enemy out of the network prefab lists
  --hash NAME=N         give an enemy prefab that GlobalObjectIdHash
  --seed N              random seed (default 1)
  --kit                 load the test kit from GAME/kit
  --host PORT | --join PORT   host a co-op run on 127.0.0.1:PORT, or join one";

    private sealed class Options
    {
        public string Game = "game";
        public float Seconds = 60f, WaveSeconds = 20f, Health = 100f, SpellDamage = 15f, Walk;
        public int Waves = 8, Seed = 1, Host = -1, Join = -1;
        public bool Quiet, Kit;
        public readonly List<(float at, string what, string arg)> Events = new();
        public readonly List<string> Without = new();
        public readonly Dictionary<string, uint> Hashes = new();
    }

    private static int Main(string[] args)
    {
        Options o;
        try { o = Parse(args); }
        catch (Exception e) { Console.Error.WriteLine(e.Message + Environment.NewLine + Usage); return 2; }
        if (o == null) { Console.WriteLine(Usage); return 0; }
        return new Session(o).Run();
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static Options Parse(string[] args)
    {
        var o = new Options();
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");
            (float, string) Timed(string v) { int c = v.IndexOf(':'); if (c < 0) throw new ArgumentException("expected T:..., got " + v); return (F(v[..c]), v[(c + 1)..]); }
            switch (args[i])
            {
                case "--help": case "-h": return null;
                case "--game": o.Game = Next(); break;
                case "--seconds": o.Seconds = F(Next()); break;
                case "--waves": o.Waves = int.Parse(Next()); break;
                case "--wave-seconds": o.WaveSeconds = F(Next()); break;
                case "--health": o.Health = F(Next()); break;
                case "--spell-damage": o.SpellDamage = F(Next()); break;
                case "--quiet": o.Quiet = true; break;
                case "--walk": o.Walk = F(Next()); break;
                case "--seed": o.Seed = int.Parse(Next()); break;
                case "--kit": o.Kit = true; break;
                case "--host": o.Host = int.Parse(Next()); break;
                case "--join": o.Join = int.Parse(Next()); break;
                case "--without": o.Without.Add(Next()); break;
                case "--hash": { var kv = Next().Split('='); o.Hashes[kv[0]] = uint.Parse(kv[1]); break; }
                case "--keys": case "--spawn": case "--kill": case "--tilt": case "--slow":
                    { var (t, a) = Timed(Next()); o.Events.Add((t, args[i - 1][2..], a)); break; }
                default: throw new ArgumentException("unknown option " + args[i]);
            }
        }
        return o;
    }

    private sealed class Session
    {
        private const float FrameSeconds = 1f / 60f;
        private readonly Options _o;
        private readonly List<(float at, string what, string arg)> _events;
        private GameplayPlayer _player;

        public Session(Options o) { _o = o; _events = o.Events.OrderBy(e => e.at).ToList(); }

        public int Run()
        {
            UnityEngine.Random.InitState(_o.Seed);
            // In Unity's Input System, Keyboard.current has a private setter and keyboards are
            // added through InputSystem.AddDevice; here the host assigns a new Keyboard directly.
            Keyboard.current = new Keyboard();
            GameplayPlayer.SpellsOn = !_o.Quiet;
            GameplayPlayer.SpellDamage = _o.SpellDamage;
            GameplayPlayer.WalkSpeed = _o.Walk;
            var camera = new GameObject("Main Camera").AddComponent<Camera>();
            camera.transform.position = new Vector3(0f, 14f, -12f);
            camera.transform.LookAt(Vector3.zero);

            Console.WriteLine($"Host: game folder {Path.GetFullPath(_o.Game)}");
            Chainloader.Start(_o.Game, _o.Kit ? new[] { Path.Combine(_o.Game, "kit") } : null);

            // A moment of menu: no network yet.
            for (int i = 0; i < 30; i++) Engine.Frame(FrameSeconds);

            var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            nm.NetworkConfig.Prefabs.NetworkPrefabsLists.Add(Content.PrefabList(_o.Without, _o.Hashes));
            LoopbackLink link = _o.Host >= 0 || _o.Join >= 0 ? new LoopbackLink(Math.Max(_o.Host, _o.Join)) : null;
            // Unity Netcode's NetworkManager has no Link member and carries traffic through the
            // transport in NetworkConfig.NetworkTransport; here a loopback link stands in, and it
            // is null when neither --host nor --join was given.
            nm.Link = link;
            bool started = _o.Join >= 0 ? nm.StartClient() : nm.StartHost();
            if (!started) { Console.WriteLine("Host: the network session did not start."); return 1; }
            Console.WriteLine($"Host: network session started as {(nm.IsServer ? "host" : "client")}.");
            if (_o.Host >= 0)
            {
                // The lobby: the run starts once a player has joined or been refused (or after 30 s).
                Console.WriteLine($"Host: waiting for a player to join on 127.0.0.1:{_o.Host}.");
                var until = DateTime.UtcNow.AddSeconds(30);
                while (link.Answered == 0 && DateTime.UtcNow < until) { link.Poll(); System.Threading.Thread.Sleep(10); }
            }

            Engine.LevelLoaded();
            new GameObject("GameplayPlayerManager").AddComponent<GameplayPlayerManager>();
            if (nm.IsServer)
            {
                var spawnerGo = new GameObject("EnemySpawner");
                spawnerGo.SetActive(false);
                var spawner = spawnerGo.AddComponent<EnemySpawner>();
                spawner.waves = Content.Waves(_o.Waves);
                spawner.waveSeconds = _o.WaveSeconds;
                spawnerGo.SetActive(true);
                // Netcode's NetworkPrefabs has no All method; here the prefabs are searched by
                // name, and First throws if none is named Player.
                var prefab = nm.NetworkConfig.Prefabs.All().First(p => p.name == "Player");
                var player = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
                player.name = "Player";
                player.GetComponent<PlayerHealthContainer>().maxHealth = _o.Health;
                player.GetComponent<NetworkObject>().Spawn();
                _player = player.GetComponent<GameplayPlayer>();
                foreach (var id in link?.Joined ?? new List<ulong>())
                {
                    var theirs = Object.Instantiate(prefab, new Vector3(2f, 0f, 2f), Quaternion.identity);
                    theirs.name = "Player";
                    theirs.GetComponent<PlayerHealthContainer>().maxHealth = _o.Health;
                    theirs.GetComponent<NetworkObject>().SpawnWithOwnership(id);
                }
            }
            else
            {
                // A client plays the host's frames as they come, until the host ends the run.
                while (link.NextFrame() && Time.timeSinceLevelLoad < _o.Seconds) Step();
                Engine.Quit();
                nm.Shutdown();
                Console.WriteLine($"Host: the client's run ended after {Time.timeSinceLevelLoad:0.0} s.");
                return 0;
            }

            while (Time.timeSinceLevelLoad < _o.Seconds && !Engine.EndRequested)
            {
                link?.Poll();
                Step();
                link?.EndFrame();
            }
            Object.FindObjectsOfType<EnemySpawner>().FirstOrDefault()?.EndWave();
            Engine.Quit();
            nm.Shutdown();
            Console.WriteLine($"Host: run ended after {Time.timeSinceLevelLoad:0.0} s; player health {(_player != null ? _player.Health.CurrentHealth : 0f):0}.");
            return 0;
        }

        private void Step()
        {
            while (_events.Count > 0 && _events[0].at <= Time.timeSinceLevelLoad) { Do(_events[0].what, _events[0].arg); _events.RemoveAt(0); }
            Engine.Frame(FrameSeconds);
        }

        private IEnumerable<Enemy> Named(string name)
            => Enemy.AllEnemies.ToList().Where(e => e != null && e.gameObject.name == "Enemy_" + name);

        private void Do(string what, string arg)
        {
            Console.WriteLine($"Host: at {Time.timeSinceLevelLoad:0.00} s, {what} {arg}");
            switch (what)
            {
                // Unity's Keyboard has no Press method; here the key names split at '+' are
                // pressed on the keyboard that Run assigned.
                case "keys": Keyboard.current.Press(arg.Split('+')); break;
                case "spawn":
                {
                    var parts = arg.Split('@');
                    var prefab = NetworkManager.Singleton.NetworkConfig.Prefabs.All().FirstOrDefault(p => p.name == "Enemy_" + parts[0]);
                    if (prefab == null) { Console.WriteLine($"Host: no network prefab Enemy_{parts[0]}."); return; }
                    float d = parts.Length > 1 ? F(parts[1]) : 6f;
                    Vector3 at = (_player != null ? _player.transform.position : Vector3.zero) + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * d;
                    EnemySpawner.Instance.SpawnEnemy(prefab.GetComponent<NetworkObject>(), at, EnemySpawnRotation.SpawnLookToPlayer);
                    break;
                }
                case "kill": foreach (var e in Named(arg)) e.GetComponent<EnemyHealthContainer>()?.HealthDepleted(true); break;
                case "tilt":
                    foreach (var e in Named(arg))
                        foreach (var r in e.visualsRoot.GetComponentsInChildren<MeshRenderer>())
                            r.transform.rotation = Quaternion.Euler(35f, 0f, 20f) * r.transform.rotation;
                    break;
                case "slow":
                {
                    var kv = arg.Split('=');
                    var source = new GameObject("Host_Slow");
                    foreach (var e in Named(kv[0])) e.GetComponent<EnemyNavigationController>()?.AddOrUpdateSlowDownStack(source, F(kv[1]));
                    break;
                }
            }
        }
    }
}
