// Stand-in for the Unity engine's networking layer (UnityEngine.Networking): the engine cannot be had here.
// The host is both the server and its only client, so NetworkServer.active and NetworkClient.active are
// true and nothing is sent anywhere. A NetworkIdentity gets a netId when it wakes or is spawned, and
// FindLocalObject finds its object by that id. NetworkWriter and NetworkReader really write to and read
// back from a byte buffer, since the mod's messages pass through them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public bool IsEmpty() => Value == 0;
        public bool Equals(NetworkInstanceId o) => Value == o.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override string ToString() => Value.ToString();
    }

    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint lastId;
        internal static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        /// <summary>The id given when the object woke or was spawned; empty before that (a prefab's).</summary>
        public NetworkInstanceId netId { get; private set; }

        internal void Assign()
        {
            if (!netId.IsEmpty()) return;
            netId = new NetworkInstanceId(++lastId);
            spawned[netId.Value] = this;
        }
        void Awake() => Assign();
        void OnDestroy() => spawned.Remove(netId.Value);
    }

    /// <summary>A script on a networked object; on the host it is server and client, with authority.</summary>
    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity identity;
        NetworkIdentity Identity => identity ? identity : identity = GetComponent<NetworkIdentity>();
        public NetworkInstanceId netId => Identity ? Identity.netId : default;
    }

    public static class NetworkServer
    {
        public static bool active => true;
        /// <summary>Registers the object under its netId, so clients (the host) can find it.</summary>
        public static void Spawn(GameObject obj) { var id = obj ? obj.GetComponent<NetworkIdentity>() : null; if (id) id.Assign(); }
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            NetworkIdentity.spawned.TryGetValue(netId.Value, out var id) && id ? id.gameObject : null;
    }

    public static class NetworkClient
    {
        public static bool active => true;
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }

    /// <summary>Writes values in order into a growing byte buffer.</summary>
    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream, Encoding.UTF8); }
        public byte[] ToArray() => stream.ToArray();
        public void Write(int v) => w.Write(v);
        public void Write(uint v) => w.Write(v);
        public void Write(float v) => w.Write(v);
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public void Write(NetworkInstanceId id) => w.Write(id.Value);
    }

    /// <summary>Reads back, in the same order, what a NetworkWriter wrote.</summary>
    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer ?? new byte[0]), Encoding.UTF8); }
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public float ReadSingle() => r.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(r.ReadUInt32());
    }
}
