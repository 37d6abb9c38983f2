// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections' Allocator: a network
// session with its custom named messages. The host program starts and leaves sessions, delivers messages
// arriving from other players, and watches what is sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2,
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        ReliableSequenced = 2,
    }

    /// <summary>The running session; null outside one.</summary>
    public class NetworkManager : Il2CppSystem.Object
    {
        public static NetworkManager Singleton { get; private set; }

        private NetworkManager(bool isServer, ulong localClientId)
        {
            IsServer = isServer;
            LocalClientId = localClientId;
            CustomMessagingManager = new CustomMessagingManager();
        }

        public bool IsServer { get; }
        /// <summary>Every player, the host included, is a client.</summary>
        public bool IsClient => true;
        public ulong LocalClientId { get; }
        public CustomMessagingManager CustomMessagingManager { get; }

        /// <summary>Host only: starts a session, as its host (client 0) or as the client with this id.</summary>
        public static NetworkManager StartSession(bool asHost, ulong localClientId)
        {
            Singleton = new NetworkManager(asHost, asHost ? 0UL : localClientId);
            return Singleton;
        }

        /// <summary>Host only: leaves the session.</summary>
        public static void LeaveSession() => Singleton = null;
    }

    /// <summary>Named messages: handlers by name, and sends to a client.</summary>
    public class CustomMessagingManager : Il2CppSystem.Object
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();

        /// <summary>Host only: every SendNamedMessage, as (message name, client id, payload).</summary>
        public static event Action<string, ulong, string> Sent;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
            => Sent?.Invoke(messageName, clientId, messageStream.Text());

        /// <summary>Host only: a message from another player reaches every registered handler; how many got it.</summary>
        public int Deliver(ulong senderClientId, string payload)
        {
            var handlers = new List<HandleNamedMessageDelegate>(_handlers.Values);
            foreach (var handler in handlers)
            {
                var writer = new FastBufferWriter(payload.Length * 2 + 64, Unity.Collections.Allocator.Temp);
                writer.WriteValueSafe(payload);
                handler(senderClientId, new FastBufferReader(writer.Bytes()));
            }
            return handlers.Count;
        }
    }

    /// <summary>A message being written: a length-prefixed UTF-16 string per WriteValueSafe.</summary>
    public class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _data = new();

        public FastBufferWriter(int size, Unity.Collections.Allocator allocator) { }

        public void WriteValueSafe(string s)
        {
            var bytes = Encoding.Unicode.GetBytes(s);
            _data.Write(BitConverter.GetBytes(s.Length));
            _data.Write(bytes);
        }

        internal byte[] Bytes() => _data.ToArray();

        /// <summary>The written strings, for the host's printout.</summary>
        internal string Text()
        {
            var reader = new FastBufferReader(Bytes());
            var parts = new List<string>();
            while (!reader.AtEnd)
            {
                reader.ReadValueSafe(out string s);
                parts.Add(s);
            }
            return string.Join(" ", parts);
        }

        public void Dispose() => _data.Dispose();
    }

    /// <summary>A message being read, in the order it was written.</summary>
    public class FastBufferReader
    {
        private readonly byte[] _data;
        private int _position;

        internal FastBufferReader(byte[] data) => _data = data;

        internal bool AtEnd => _position >= _data.Length;

        public void ReadValueSafe(out string s)
        {
            int length = _position + 4 <= _data.Length ? BitConverter.ToInt32(_data, _position) : -1;
            if (length < 0 || _position + 4 + length * 2 > _data.Length) throw new OverflowException("Reading past the end of the buffer");
            s = Encoding.Unicode.GetString(_data, _position + 4, length * 2);
            _position += 4 + length * 2;
        }
    }
}
