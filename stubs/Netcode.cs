// Stand-in for Unity Netcode for GameObjects and its Facepunch (Steam) transport: not the real packages.
// The network manager keeps only its listening/server/client state; the transport maps deliveries to send types.
using Steamworks.Data;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }

        private void Awake() => Singleton = this;

        public bool StartHost()
        {
            IsListening = IsServer = IsConnectedClient = true;
            return true;
        }

        public void Shutdown() => IsListening = IsServer = IsConnectedClient = false;
    }
}

namespace Netcode.Transports.Facepunch
{
    using System.Runtime.CompilerServices;
    using Unity.Netcode;

    public sealed class FacepunchTransport : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SendType NetworkDeliveryToSendType(NetworkDelivery delivery) => delivery switch
        {
            NetworkDelivery.Unreliable or NetworkDelivery.UnreliableSequenced => SendType.Unreliable,
            _ => SendType.Reliable,
        };
    }
}
