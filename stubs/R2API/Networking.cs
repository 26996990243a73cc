// Replacement of R2API's networking (R2API cannot be had from a registry here): a message type is registered,
// and sending a message writes it with a NetworkWriter, reads it back into a new instance of its type and calls
// that instance's OnReceived. The host is the server and the only client, so the receiver is always here: a
// message goes once to each destination named. Delivered keeps each delivered message, for a host to print.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        internal static readonly HashSet<Type> messageTypes = new HashSet<Type>();
        internal static readonly ManualLogSource log = new ManualLogSource("R2API.Networking");
        /// <summary>Each message delivered to its receiver, in order (the replacement's record a host can print).</summary>
        public static readonly List<INetMessage> Delivered = new List<INetMessage>();

        /// <summary>Returns false when the type was registered already.</summary>
        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => messageTypes.Add(typeof(TMessage));
    }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            foreach (var to in new[] { NetworkDestination.Clients, NetworkDestination.Server })
                if ((destination & to) != 0) Deliver(message);
        }

        static void Deliver(INetMessage message)
        {
            Type type = message.GetType();
            if (!NetworkingAPI.messageTypes.Contains(type))
            {
                NetworkingAPI.log.LogError("Received a message of unregistered type " + type.FullName + ": dropped.");
                return;
            }
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var received = (INetMessage)Activator.CreateInstance(type);
            received.Deserialize(new NetworkReader(writer.ToArray()));
            NetworkingAPI.Delivered.Add(received);
            received.OnReceived();
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }
}
