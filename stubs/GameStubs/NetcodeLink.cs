// Stand-in for the network library's transport: the link between a host and its clients, over loopback TCP
// (127.0.0.1), one line a message. A joining client sends its network prefab hashes and the host refuses it when
// they differ; then the host sends the spawns, despawns and positions of its network objects and its named
// messages, and ends each frame with a mark, so a client plays the host's frames one by one. Without a link, a
// host plays alone.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed partial class NetworkManager
    {
        /// <summary>The transport (stand-in only); null plays alone.</summary>
        public NetworkLink Link { get; set; }
    }

    public class NetworkLink
    {
        public virtual void Listen(NetworkManager nm) { }
        public virtual bool Join(NetworkManager nm, out ulong clientId) { clientId = 0; return false; }
        public virtual void Close() { }
        public virtual void Spawned(NetworkObject no) { }
        public virtual void Despawned(NetworkObject no) { }
        public virtual void Named(string name, byte[] payload) { }
    }

    public sealed class LoopbackLink : NetworkLink
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly int _port;
        private NetworkManager _nm;
        private TcpListener _listener;
        private readonly List<(ulong id, StreamWriter w)> _clients = new();
        private readonly ConcurrentQueue<(TcpClient c, string line)> _inbox = new();
        private TcpClient _socket;
        private StreamReader _in;
        private StreamWriter _out;
        private ulong _nextClient = 1;

        /// <summary>Clients welcomed so far (host), and join attempts answered.</summary>
        public readonly List<ulong> Joined = new();
        public int Answered { get; private set; }

        public LoopbackLink(int port) { _port = port; }

        private static string Hashes(NetworkManager nm) => string.Join(",", nm.NetworkConfig.Prefabs.All().Select(p => p.GetComponent<NetworkObject>().GlobalObjectIdHash).Distinct().OrderBy(h => h));
        private static string F(float v) => v.ToString("R", Inv);
        private static float P(string s) => float.Parse(s, Inv);

        public override void Listen(NetworkManager nm)
        {
            _nm = nm;
            _listener = new TcpListener(IPAddress.Loopback, _port);
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var c = _listener.AcceptTcpClient();
                        new Thread(() =>
                        {
                            using var r = new StreamReader(c.GetStream());
                            try { for (string l; (l = r.ReadLine()) != null;) _inbox.Enqueue((c, l)); } catch (IOException) { }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Host: answers join requests (call once a frame).</summary>
        public void Poll()
        {
            while (_inbox.TryDequeue(out var m))
            {
                var f = m.line.Split('|');
                if (f[0] != "HELLO") continue;
                var w = new StreamWriter(m.c.GetStream()) { AutoFlush = true, NewLine = "\n" };
                string mine = Hashes(_nm);
                var theirs = f.Length > 1 && f[1].Length > 0 ? f[1].Split(',') : Array.Empty<string>();
                var ours = mine.Split(',');
                int lack = ours.Except(theirs).Count(), extra = theirs.Except(ours).Count();
                Answered++;
                if (lack > 0 || extra > 0)
                {
                    string why = $"the network prefab lists differ ({lack} prefab(s) the host has and the client lacks, {extra} the other way)";
                    Debug.LogWarning($"Netcode: refused a client: {why}.");
                    w.WriteLine("REFUSE|" + why);
                    m.c.Close();
                    continue;
                }
                ulong id = _nextClient++;
                w.WriteLine("WELCOME|" + id);
                lock (_clients) _clients.Add((id, w));
                foreach (var no in _nm.Spawned.Values.ToList()) Send(w, SpawnLine(no));
                Joined.Add(id);
                Debug.Log($"Netcode: client {id} joined.");
            }
        }

        private static void Send(StreamWriter w, string line) { try { w.WriteLine(line); } catch (IOException) { } catch (ObjectDisposedException) { } }

        private void ToAll(string line)
        {
            lock (_clients) foreach (var (_, w) in _clients) Send(w, line);
        }

        private static string SpawnLine(NetworkObject no)
        {
            var t = no.transform;
            return $"SPAWN|{no.GlobalObjectIdHash}|{no.NetworkObjectId}|{no.OwnerClientId}|{Pose(t)}";
        }

        private static string Pose(Transform t)
            => $"{F(t.position.x)}|{F(t.position.y)}|{F(t.position.z)}|{F(t.rotation.x)}|{F(t.rotation.y)}|{F(t.rotation.z)}|{F(t.rotation.w)}";

        public override void Spawned(NetworkObject no) => ToAll(SpawnLine(no));

        public override void Despawned(NetworkObject no)
        {
            var hc = no.GetComponent<HealthContainer>();
            ToAll($"DESPAWN|{no.NetworkObjectId}|{(hc != null && hc.CurrentHealth <= 0f ? 1 : 0)}");
        }

        /// <summary>
        /// Named messages go only from the host to every client. On a client, _clients stays empty,
        /// so anything it sends this way reaches no one, whereas the real library lets a client
        /// send named messages to the server.
        /// </summary>
        public override void Named(string name, byte[] payload) => ToAll($"MSG|{name}|{NetworkManager.ServerClientId}|{Convert.ToBase64String(payload)}");

        /// <summary>Host: the frame's positions, then its end mark.</summary>
        public void EndFrame()
        {
            if (_clients.Count == 0) return;
            // Each frame sends the pose of every spawned object to all clients. The real library
            // moves nothing after spawn unless a component such as NetworkTransform syncs it.
            foreach (var no in _nm.Spawned.Values.ToList()) if (no != null) ToAll($"POS|{no.NetworkObjectId}|{Pose(no.transform)}");
            ToAll("FRAME");
        }

        public override bool Join(NetworkManager nm, out ulong clientId)
        {
            clientId = 0;
            _nm = nm;
            try
            {
                // Connect attempts go on for ten seconds, as the transport's do.
                for (var until = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(100))
                {
                    try { _socket = new TcpClient(); _socket.Connect(IPAddress.Loopback, _port); break; }
                    catch (SocketException) when (DateTime.UtcNow < until) { _socket.Dispose(); }
                }
                _in = new StreamReader(_socket.GetStream());
                _out = new StreamWriter(_socket.GetStream()) { AutoFlush = true, NewLine = "\n" };
                _out.WriteLine("HELLO|" + Hashes(nm));
                var f = (_in.ReadLine() ?? "REFUSE|the host closed the connection").Split('|');
                if (f[0] == "WELCOME") { clientId = ulong.Parse(f[1], Inv); return true; }
                Debug.LogWarning("Netcode: the host refused the join: " + f[1] + ".");
            }
            catch (SocketException e) { Debug.LogWarning("Netcode: could not reach the host: " + e.Message); }
            return false;
        }

        /// <summary>Client: applies what the host sent up to its next frame mark; false once the host has gone.</summary>
        public bool NextFrame()
        {
            for (string line; (line = _in.ReadLine()) != null;)
            {
                var f = line.Split('|');
                switch (f[0])
                {
                    case "FRAME": return true;
                    case "SPAWN":
                    {
                        var prefab = _nm.NetworkConfig.Prefabs.ByHash(uint.Parse(f[1], Inv));
                        if (prefab == null) { Debug.LogError($"Netcode: no prefab with hash {f[1]}."); break; }
                        var go = UnityEngine.Object.Instantiate(prefab, new Vector3(P(f[4]), P(f[5]), P(f[6])), new Quaternion(P(f[7]), P(f[8]), P(f[9]), P(f[10])));
                        go.name = prefab.name;
                        go.SetActive(true);
                        var no = go.GetComponent<NetworkObject>();
                        no.OwnerClientId = ulong.Parse(f[3], Inv);
                        no.SpawnAs(ulong.Parse(f[2], Inv), _nm);
                        break;
                    }
                    case "DESPAWN":
                        if (_nm.Spawned.TryGetValue(ulong.Parse(f[1], Inv), out var gone))
                        {
                            if (f[2] == "1") EnemyHealthContainer.DeathEffects(gone.gameObject);
                            gone.DespawnLocal(_nm);
                            StandIn.Engine.DestroyNow(gone.gameObject);
                        }
                        break;
                    case "POS":
                        if (_nm.Spawned.TryGetValue(ulong.Parse(f[1], Inv), out var moved) && moved != null)
                            moved.transform.SetPositionAndRotation(new Vector3(P(f[2]), P(f[3]), P(f[4])), new Quaternion(P(f[5]), P(f[6]), P(f[7]), P(f[8])));
                        break;
                    case "MSG":
                        _nm.CustomMessagingManager?.Deliver(ulong.Parse(f[2], Inv), f[1], Convert.FromBase64String(f[3]));
                        break;
                }
            }
            return false;
        }

        public override void Close()
        {
            _listener?.Stop();
            lock (_clients) foreach (var (_, w) in _clients) try { w.Dispose(); } catch (IOException) { }
            _socket?.Close();
        }
    }
}
