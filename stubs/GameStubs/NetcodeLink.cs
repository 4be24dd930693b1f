// Stand-in for the network library's transport: the link between a host and its clients. Until a loopback
// link is set, a host plays alone.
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
}
