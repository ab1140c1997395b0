// Stand-in for FishNet (FishNet.Broadcast and the broadcasts FishNet's own managers send), plus this
// stand-in's framing: a broadcast travels as a 16-bit key naming its type, then its GenericWriter bytes.
using System;
using System.Collections.Generic;
using System.IO;
using FishNet.Serializing;

namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}

namespace FishNet.Managing.Scened
{
    // Sent to a new client when the server has no start scenes to load.
    public struct EmptyStartScenesBroadcast : FishNet.Broadcast.IBroadcast { }
}

namespace FishNet.Managing.Server
{
    // Tells clients that another client joined or left.
    public struct ClientConnectionChangeBroadcast : FishNet.Broadcast.IBroadcast
    {
        public bool Connected;
        public int Id;
    }

    // Tells a new client every client id present.
    public struct ConnectedClientsBroadcast : FishNet.Broadcast.IBroadcast
    {
        public List<int> Values;
    }
}

namespace FishNet.Managing
{
    internal static class Framing
    {
        // Key 0 is no type: it carries the client's own id, sent once when it is authenticated.
        internal const ushort AuthenticatedKey = 0;

        private static readonly Dictionary<ushort, Type> Keys = new Dictionary<ushort, Type>();

        // FNV-1a of the type's full name, folded to 16 bits; the same on every peer.
        internal static ushort KeyOf(Type type)
        {
            uint h = 2166136261;
            foreach (char c in type.FullName) h = (h ^ c) * 16777619;
            ushort key = (ushort)(h ^ (h >> 16));
            if (key == AuthenticatedKey) key = 1;
            lock (Keys)
            {
                if (Keys.TryGetValue(key, out var other) && other != type)
                    throw new InvalidOperationException("FishNet: broadcast types " + other.FullName + " and " + type.FullName + " share key " + key + ".");
                Keys[key] = type;
            }
            return key;
        }

        internal static ArraySegment<byte> Frame<T>(T message)
        {
            var w = new Writer();
            w.WriteUInt16(BroadcastKey<T>.Value);
            w.Write(message);
            return w.GetArraySegment();
        }

        internal static ArraySegment<byte> AuthenticatedFrame(int clientId)
        {
            var w = new Writer();
            w.WriteUInt16(AuthenticatedKey);
            w.WriteInt32(clientId);
            return w.GetArraySegment();
        }

        // False when the data runs short: such a message is dropped.
        internal static bool TryRead<T>(Func<T> read, out T value)
        {
            try { value = read(); return true; }
            catch (EndOfStreamException) { value = default; return false; }
        }
    }

    internal static class BroadcastKey<T>
    {
        internal static readonly ushort Value = Framing.KeyOf(typeof(T));
    }
}
