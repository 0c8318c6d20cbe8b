// Stand-in for Steamworks (Facepunch.Steamworks): not Steam itself. An in-process relay: sockets listen on
// (Steam id, virtual port), connections carry messages between their two ends, and connection state
// changes arrive when the host runs SteamClient.RunCallbacks. SteamClient.LogOn and the Lobby
// constructor are stand-in only, for the host.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public override string ToString() => Value.ToString();
    }

    public enum Result { None = 0, OK = 1, Fail = 2, NoConnection = 3, InvalidParam = 8 }

    public struct Friend
    {
        public SteamId Id;
    }

    public static class SteamClient
    {
        public static bool IsValid { get; private set; }
        public static SteamId SteamId { get; private set; }

        /// <summary>Stand-in only: sockets and connections made after this belong to this Steam id.</summary>
        public static void LogOn(SteamId steamId)
        {
            SteamId = steamId;
            IsValid = steamId.Value != 0;
        }

        /// <summary>Delivers the connection state changes posted since the last call.</summary>
        public static void RunCallbacks()
        {
            for (var n = Relay.Callbacks.Count; n > 0; n--) Relay.Callbacks.Dequeue()();
        }
    }

    public sealed class ISteamNetworkingSockets
    {
        public bool GetQuickConnectionStatus(Connection hConn, ref SteamNetworkingQuickConnectionStatus pStats)
        {
            if (!Relay.Ends.TryGetValue(hConn.Id, out var end) || end.State != ConnectionState.Connected) return false;
            // Packet rates here are averages over the end's whole life, with a divisor of at least
            // one second, unlike Steam's estimate of the current rate. For example, 10 messages
            // sent in the first half second give 10 per second.
            var seconds = Math.Max(1.0, end.Clock.Elapsed.TotalSeconds);
            pStats.Ping = 0; // loopback relay
            // Both qualities are fixed at 1 and ping at 0 in this stub, unlike Steam, which
            // measures them.
            pStats.ConnectionQualityLocal = 1f;
            pStats.ConnectionQualityRemote = 1f;
            pStats.OutPacketsPerSec = (float)(end.Sent / seconds);
            pStats.InPacketsPerSec = (float)(end.Received / seconds);
            // This counts unreliable bytes queued at the other end and not yet received, unlike
            // Steam, where it is local unreliable data still waiting to be sent.
            pStats.CbPendingUnreliable = end.Peer?.Inbox.Where(m => !m.Reliable).Sum(m => m.Data.Length) ?? 0;
            return true;
        }
    }

    public static class SteamNetworkingSockets
    {
        public static ISteamNetworkingSockets Internal { get; } = new ISteamNetworkingSockets();

        public static T CreateRelaySocket<T>(int virtualport = 0) where T : SocketManager, new()
        {
            var key = (SteamClient.SteamId.Value, virtualport);
            if (Relay.Listeners.ContainsKey(key)) throw new InvalidOperationException($"Virtual port {virtualport} is already listening.");
            var socket = new T { Owner = SteamClient.SteamId, Port = virtualport };
            Relay.Listeners[key] = socket;
            return socket;
        }

        public static T ConnectRelay<T>(SteamId serverId, int virtualport = 0) where T : ConnectionManager, new()
        {
            var local = Relay.NewEnd(SteamClient.SteamId, serverId);
            var manager = new T { Connection = new Connection { Id = local.Id }, Connecting = true };
            local.Manager = manager;
            if (Relay.Listeners.TryGetValue((serverId.Value, virtualport), out var socket))
            {
                var remote = Relay.NewEnd(serverId, SteamClient.SteamId);
                remote.Socket = socket;
                remote.Peer = local;
                local.Peer = remote;
                Relay.Post(remote);
            }
            else
            {
                local.State = ConnectionState.ProblemDetectedLocally;
                local.EndReason = NetConnectionEnd.Misc_Timeout;
                local.EndDebug = "Nobody listens on that virtual port";
                Relay.Post(local);
            }
            return manager;
        }
    }

    public class SocketManager
    {
        public List<Connection> Connecting = new List<Connection>();
        public List<Connection> Connected = new List<Connection>();

        internal SteamId Owner;
        internal int Port;

        public virtual void OnConnecting(Connection connection, ConnectionInfo info)
        {
            connection.Accept();
            Connecting.Add(connection);
        }

        public virtual void OnConnected(Connection connection, ConnectionInfo info)
        {
            Connecting.Remove(connection);
            Connected.Add(connection);
        }

        public virtual void OnDisconnected(Connection connection, ConnectionInfo info)
        {
            Connecting.Remove(connection);
            Connected.Remove(connection);
            connection.Close();
        }

        public virtual void OnMessage(Connection connection, NetIdentity identity, IntPtr data, int size, long messageNum, long recvTime, int channel) { }

        public void Receive(int bufferSize = 32)
        {
            foreach (var end in Relay.Ends.Values.Where(e => e.Socket == this).ToList())
            {
                var connection = new Connection { Id = end.Id };
                var identity = new NetIdentity { steamid = end.Remote };
                Relay.Receive(end, bufferSize, (data, size, num, time) => OnMessage(connection, identity, data, size, num, time, 0));
            }
        }

        public void Close()
        {
            foreach (var end in Relay.Ends.Values.Where(e => e.Socket == this).ToList()) new Connection { Id = end.Id }.Close();
            Relay.Listeners.Remove((Owner.Value, Port));
        }
    }

    public class ConnectionManager
    {
        public Connection Connection;
        public bool Connected;
        public bool Connecting;

        public ConnectionInfo ConnectionInfo => Relay.Ends.TryGetValue(Connection.Id, out var end) ? end.Info : default;

        public virtual void OnConnected(ConnectionInfo info)
        {
            Connected = true;
            Connecting = false;
        }

        public virtual void OnDisconnected(ConnectionInfo info)
        {
            Connected = false;
            Connecting = false;
            Connection.Close();
        }

        public virtual void OnMessage(IntPtr data, int size, long messageNum, long recvTime, int channel) { }

        public void Receive(int bufferSize = 32)
        {
            if (Relay.Ends.TryGetValue(Connection.Id, out var end))
            {
                Relay.Receive(end, bufferSize, (data, size, num, time) => OnMessage(data, size, num, time, 0));
            }
        }
    }

    /// <summary>The in-process relay's state: listeners, connection ends and pending callbacks.</summary>
    internal static class Relay
    {
        internal sealed class Message
        {
            public byte[] Data;
            public bool Reliable;
        }

        internal sealed class End
        {
            public uint Id;
            public SteamId Owner;
            public SteamId Remote;
            public End Peer;
            public ConnectionState State = ConnectionState.Connecting;
            public NetConnectionEnd EndReason;
            public string EndDebug = "";
            public SocketManager Socket;
            public ConnectionManager Manager;
            public readonly Queue<Message> Inbox = new Queue<Message>();
            public readonly Stopwatch Clock = Stopwatch.StartNew();
            public long Sent;
            public long Received;

            public ConnectionInfo Info => new ConnectionInfo
            {
                identity = new NetIdentity { steamid = Remote },
                state = State,
                endReason = EndReason,
                endDebug = EndDebug,
            };
        }

        internal static readonly Dictionary<(ulong, int), SocketManager> Listeners = new Dictionary<(ulong, int), SocketManager>();
        internal static readonly Dictionary<uint, End> Ends = new Dictionary<uint, End>();
        internal static readonly Queue<Action> Callbacks = new Queue<Action>();
        private static uint _nextId;

        internal static End NewEnd(SteamId owner, SteamId remote)
        {
            var end = new End { Id = ++_nextId, Owner = owner, Remote = remote };
            Ends[end.Id] = end;
            return end;
        }

        /// <summary>Queues the end's current state for its owner, delivered by RunCallbacks.</summary>
        internal static void Post(End end)
        {
            var info = end.Info;
            var connection = new Connection { Id = end.Id };
            Callbacks.Enqueue(() =>
            {
                if (!Ends.ContainsKey(end.Id)) return;
                var closed = info.State == ConnectionState.ClosedByPeer || info.State == ConnectionState.ProblemDetectedLocally;
                if (end.Socket != null)
                {
                    if (info.State == ConnectionState.Connecting) end.Socket.OnConnecting(connection, info);
                    else if (info.State == ConnectionState.Connected) end.Socket.OnConnected(connection, info);
                    else if (closed) end.Socket.OnDisconnected(connection, info);
                }
                else if (end.Manager != null)
                {
                    if (info.State == ConnectionState.Connected) end.Manager.OnConnected(info);
                    else if (closed) end.Manager.OnDisconnected(info);
                }
            });
        }

        internal static void Receive(End end, int max, Action<IntPtr, int, long, long> handler)
        {
            for (var i = 0; i < max && end.Inbox.Count > 0; i++)
            {
                var message = end.Inbox.Dequeue();
                end.Received++;
                var data = Marshal.AllocHGlobal(message.Data.Length);
                try
                {
                    Marshal.Copy(message.Data, 0, data, message.Data.Length);
                    // The receive time passed on is Stopwatch ticks since the end was made, unlike
                    // Steam, which gives a microsecond timestamp. The message number is the count
                    // received so far on this end.
                    handler(data, message.Data.Length, end.Received, end.Clock.ElapsedTicks);
                }
                finally
                {
                    Marshal.FreeHGlobal(data);
                }
            }
        }
    }
}

namespace Steamworks.Data
{
    [Flags]
    public enum SendType { Unreliable = 0, NoNagle = 1, NoDelay = 4, Reliable = 8 }

    public enum ConnectionState { None = 0, Connecting = 1, FindingRoute = 2, Connected = 3, ClosedByPeer = 4, ProblemDetectedLocally = 5 }

    public enum NetConnectionEnd { Invalid = 0, App_Generic = 1000, Misc_Timeout = 5001 }

    public struct NetIdentity
    {
        internal SteamId steamid;
        public SteamId SteamId => steamid;
    }

    public struct ConnectionInfo
    {
        internal NetIdentity identity;
        internal ConnectionState state;
        internal NetConnectionEnd endReason;
        internal string endDebug;

        public NetIdentity Identity => identity;
        public ConnectionState State => state;
        public NetConnectionEnd EndReason => endReason;
    }

    public struct SteamNetworkingQuickConnectionStatus
    {
        public int Ping;
        public float ConnectionQualityLocal;
        public float ConnectionQualityRemote;
        public float OutPacketsPerSec;
        public float InPacketsPerSec;
        public int CbPendingUnreliable;
    }

    public struct Connection
    {
        public uint Id;

        public Result Accept()
        {
            if (!Relay.Ends.TryGetValue(Id, out var end) || end.State != ConnectionState.Connecting || end.Peer == null) return Result.InvalidParam;
            end.State = end.Peer.State = ConnectionState.Connected;
            Relay.Post(end);
            Relay.Post(end.Peer);
            return Result.OK;
        }

        /// <summary>Frees this end; the other end, if still live, learns that its peer closed.</summary>
        public bool Close(bool linger = false, int reasonCode = 0, string debugString = "Closing Connection")
        {
            if (!Relay.Ends.TryGetValue(Id, out var end)) return false;
            Relay.Ends.Remove(Id);
            var peer = end.Peer;
            if (peer != null && (peer.State == ConnectionState.Connecting || peer.State == ConnectionState.Connected))
            {
                peer.State = ConnectionState.ClosedByPeer;
                peer.EndReason = (NetConnectionEnd)reasonCode;
                peer.EndDebug = debugString;
                Relay.Post(peer);
            }
            return true;
        }

        public Result SendMessage(byte[] data, SendType sendType = SendType.Reliable) => SendMessage(data, 0, data.Length, sendType);

        public Result SendMessage(byte[] data, int offset, int length, SendType sendType = SendType.Reliable)
        {
            if (!Relay.Ends.TryGetValue(Id, out var end) || end.State != ConnectionState.Connected
                || end.Peer == null || end.Peer.State != ConnectionState.Connected)
            {
                return Result.NoConnection;
            }
            var copy = new byte[length];
            Buffer.BlockCopy(data, offset, copy, 0, length);
            // Every message is delivered, in order, whatever the send type. Unreliable ones are
            // never dropped, and NoNagle and NoDelay have no effect, unlike Steam.
            end.Peer.Inbox.Enqueue(new Relay.Message { Data = copy, Reliable = (sendType & SendType.Reliable) != 0 });
            end.Sent++;
            return Result.OK;
        }
    }

    public struct Lobby
    {
        private readonly SteamId[] _members;

        /// <summary>Stand-in only: a lobby with the given members, as Steam would list them.</summary>
        public Lobby(SteamId id, params SteamId[] members)
        {
            Id = id;
            _members = members;
        }

        public SteamId Id { get; }
        public IEnumerable<Friend> Members => _members.Select(m => new Friend { Id = m });
    }
}
