/*
 * Carries Dissonance voice packets directly between Steam peers over relay-routed Steam networking
 * sockets, handing a packet back to the normal host relay path wherever no direct link is bound.
 * Update runs once per frame. It opens a listen socket on the configured virtual port, pumps
 * received messages, and every 1.5 seconds reconciles the connection set against the lobby and
 * player list; only the peer with the lower SteamId dials, and the other peer accepts. Each
 * connected side sends a seven-byte Hello with its Dissonance session id and local id, and a Hello
 * with a matching session id binds that Dissonance id to the connection. TrySendP2P then sends
 * outgoing packets on those bindings and narrows the destination list to the peers that still need
 * the relay, while received packets of type 0x02 are stripped of their tag byte and passed to the
 * active NfgoClient. The dictionaries keyed by connection id must be cleaned together, which
 * RemoveConnectionMappings and ShutdownP2P do.
 */
using BetterVoice.Diagnostics;
using Dissonance.Integrations.Unity_NFGO;
using Dissonance.Networking;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Unity.Netcode;
using UnityEngine;

namespace BetterVoice.Networking
{
    /// <summary>
    /// Singleton component that owns the listen socket, the outgoing dial state per peer, and every
    /// mapping from SteamId, connection id and Dissonance id to a live connection.
    /// </summary>
    internal sealed class SteamP2PVoiceManager : MonoBehaviour
    {
        /// <summary>
        /// The first byte of every message is its type tag. A Hello is followed by a four-byte
        /// session id and a two-byte local id, both little-endian.
        /// </summary>
        private const byte PacketTypeHello = 0x01;
        /// <summary>
        /// A Dissonance packet is followed by the raw Dissonance payload. The tag adds one byte to
        /// each packet sent.
        /// </summary>
        private const byte PacketTypeDissonance = 0x02;

        private const float LobbyScanIntervalSeconds = 1.5f;
        private const float HelloHeartbeatIntervalSeconds = 10f;
        /// <summary>
        /// Each entry is the wait after the attempt with that index. Attempt 1 waits 6 s and
        /// attempt 2 waits 15 s. After five attempts EnsureOutgoingConnection stops dialing that
        /// peer until its state is removed or a connection succeeds.
        /// </summary>
        private static readonly float[] RetryBackoffScheduleSeconds = new float[] { 6f, 15f, 30f, 60f, 60f };
        /// <summary>
        /// Ten failed sends in a row on one connection drop its Dissonance binding even if each
        /// failure looked recoverable. The binding returns when the next matching Hello arrives.
        /// </summary>
        private const int MaxConsecutiveSendFailuresBeforeDrop = 10;

        /// <summary>
        /// Private ConnectionInfo fields read by reflection. Each is null when the field is absent,
        /// and the code that uses them then falls back to public members or an empty string.
        /// </summary>
        private static readonly FieldInfo? ConnectionInfoIdentityField = AccessTools.Field(typeof(ConnectionInfo), "identity");
        private static readonly FieldInfo? ConnectionInfoEndDebugField = AccessTools.Field(typeof(ConnectionInfo), "endDebug");

        // Reflection handles for per-connection transport metrics. Resolved once; each can be null if the
        // installed Steamworks revision changes the layout, in which case we degrade gracefully.
        private static readonly PropertyInfo? SocketsInternalProp = AccessTools.Property(typeof(Steamworks.SteamNetworkingSockets), "Internal");
        /// <summary>
        /// The status type is looked up by name in the Steamworks assembly, so it stays null if no
        /// such type exists there.
        /// </summary>
        private static readonly Type? QuickStatusType = typeof(Steamworks.Data.Connection).Assembly.GetType("Steamworks.Data.SteamNetworkingQuickConnectionStatus");
        /// <summary>
        /// Resolved only when both the Internal property and the status type exist. The second
        /// parameter is by-ref, so the call writes its result back into the argument array.
        /// </summary>
        private static readonly MethodInfo? GetQuickStatusMethod = SocketsInternalProp != null && QuickStatusType != null
            ? AccessTools.Method(SocketsInternalProp.PropertyType, "GetQuickConnectionStatus", new Type[] { typeof(Steamworks.Data.Connection), QuickStatusType.MakeByRefType() })
            : null;
        /// <summary>
        /// Each status field is read by name and may be null on its own. TryReadQuickStatus skips
        /// any field it cannot resolve.
        /// </summary>
        private static readonly FieldInfo? QuickPingField = QuickStatusType != null ? AccessTools.Field(QuickStatusType, "Ping") : null;
        private static readonly FieldInfo? QuickQualLocalField = QuickStatusType != null ? AccessTools.Field(QuickStatusType, "ConnectionQualityLocal") : null;
        private static readonly FieldInfo? QuickQualRemoteField = QuickStatusType != null ? AccessTools.Field(QuickStatusType, "ConnectionQualityRemote") : null;
        private static readonly FieldInfo? QuickOutPpsField = QuickStatusType != null ? AccessTools.Field(QuickStatusType, "OutPacketsPerSec") : null;
        private static readonly FieldInfo? QuickInPpsField = QuickStatusType != null ? AccessTools.Field(QuickStatusType, "InPacketsPerSec") : null;
        private static readonly FieldInfo? QuickPendingUnrelField = QuickStatusType != null ? AccessTools.Field(QuickStatusType, "CbPendingUnreliable") : null;

        /// <summary>
        /// Dial state kept per remote SteamId for the peers this side is responsible for calling.
        /// It stays in the dictionary across failed attempts, so the backoff count survives until
        /// the peer leaves the session.
        /// </summary>
        private sealed class OutgoingPeerState
        {
            public SteamId SteamId;

            public VoiceConnectionManager? Manager;

            /// <summary>
            /// Counts attempts made since the last successful connection. It indexes
            /// RetryBackoffScheduleSeconds and is reset to 0 in OnOutgoingConnected.
            /// </summary>
            public int Attempts;

            /// <summary>
            /// Time.unscaledTime before which no new dial is started, set when each attempt begins.
            /// </summary>
            public float NextAttemptTime;

            public bool IsConnected => Manager != null && Manager.Connected;

            /// <summary>
            /// True only while a dial is in progress and not yet connected, which keeps
            /// EnsureOutgoingConnection from starting a second dial.
            /// </summary>
            public bool IsConnecting => Manager != null && Manager.Connecting && !Manager.Connected;
        }

        /// <summary>
        /// Listen-side socket manager: screens incoming connections against the current session and
        /// forwards connect, close and message events to the singleton.
        /// </summary>
        private sealed class VoiceSocketManager : SocketManager
        {
            public override void OnConnecting(Connection connection, ConnectionInfo info)
            {
                // The SteamId comes from the connection's own identity, not from anything the peer
                // sends, so only Steam-reported members of the lobby or player list get through.
                var remoteSteamId = GetRealRemoteSteamId(info);
                if (!IsSteamIdInCurrentSession(remoteSteamId))
                {
                    if (Plugin.LogP2PEvents.Value)
                    {
                        Plugin.Logger.LogWarning($"Rejected P2P voice connection from {remoteSteamId} (not in current lobby/session).");
                    }
                    connection.Close(false, 0, "Not in session");
                    return;
                }

                connection.Accept();
                // The Contains check keeps a connection from being added twice if the accept path
                // runs again for the same connection.
                if (!Connecting.Contains(connection)) Connecting.Add(connection);
            }

            public override void OnConnected(Connection connection, ConnectionInfo info)
            {
                // Base handling runs first, then the singleton records the connection. Instance
                // may be null after the component is destroyed, and the event is then dropped.
                base.OnConnected(connection, info);
                Instance?.OnIncomingConnected(connection, GetRealRemoteSteamId(info));
            }

            public override void OnDisconnected(Connection connection, ConnectionInfo info)
            {
                base.OnDisconnected(connection, info);
                Instance?.OnConnectionClosed(
                    connection.Id,
                    GetRealRemoteSteamId(info),
                    false,
                    info.EndReason,
                    GetEndDebug(info));
            }

            public override void OnMessage(Connection connection, NetIdentity identity, nint data, int size, long messageNum, long recvTime, int channel)
            {
                Instance?.HandleRawMessage(connection, identity.SteamId, data, size);
            }
        }

        /// <summary>
        /// Dial-side connection manager. It prefers the SteamId it was asked to dial over the
        /// identity reported by the connection, so events are filed under the same key as
        /// _outgoingBySteamId.
        /// </summary>
        private sealed class VoiceConnectionManager : ConnectionManager
        {
            public SteamId TargetSteamId;

            /// <summary>
            /// Ensures OnConnectionClosed runs once per connection even if the disconnect callback
            /// fires more than once. A later successful connect clears it again.
            /// </summary>
            private bool _disconnectNotified;

            public override void OnConnected(ConnectionInfo info)
            {
                base.OnConnected(info);
                _disconnectNotified = false;
                var observed = GetRealRemoteSteamId(info);
                // TargetSteamId is 0 only if it was never assigned. In that case the observed
                // identity is used as the key.
                var announced = TargetSteamId.Value != 0 ? TargetSteamId : observed;
                Instance?.OnOutgoingConnected(Connection, announced);
            }

            public override void OnDisconnected(ConnectionInfo info)
            {
                base.OnDisconnected(info);
                if (_disconnectNotified) return;
                _disconnectNotified = true;
                var observed = GetRealRemoteSteamId(info);
                var announced = TargetSteamId.Value != 0 ? TargetSteamId : observed;
                Instance?.OnConnectionClosed(
                    Connection.Id,
                    announced,
                    true,
                    info.EndReason,
                    GetEndDebug(info));
            }

            public override void OnMessage(nint data, int size, long messageNum, long recvTime, int channel)
            {
                // Messages on the dial side are attributed to the dialed SteamId, so a Hello
                // received here records the peer this side asked for.
                var announced = TargetSteamId.Value != 0 ? TargetSteamId : GetRealRemoteSteamId(ConnectionInfo);
                Instance?.HandleRawMessage(Connection, announced, data, size);
            }
        }

        internal static SteamP2PVoiceManager? Instance { get; private set; }

        private VoiceSocketManager? _listenSocket;
        /// <summary>
        /// -1 means no listen socket is open. Update compares it with the configured port to detect
        /// a port change.
        /// </summary>
        private int _activePort = -1;
        /// <summary>
        /// 0 means no lobby is recorded. A change between two non-zero lobby ids triggers a full
        /// restart in Update.
        /// </summary>
        private ulong _activeLobbyId = 0;

        /// <summary>
        /// Keyed by the remote SteamId value. A peer may appear here or in _incomingBySteamId, and
        /// EnsureOutgoingConnection avoids dialing a peer that already has an incoming link.
        /// </summary>
        private readonly Dictionary<ulong, OutgoingPeerState> _outgoingBySteamId = new Dictionary<ulong, OutgoingPeerState>();
        private readonly Dictionary<ulong, Connection> _incomingBySteamId = new Dictionary<ulong, Connection>();

        /// <summary>
        /// Last Hello received on a connection. It is kept even when its session does not match, so
        /// the binding can be made later once the local session is known.
        /// </summary>
        private struct HelloInfo
        {
            public SteamId SteamId;
            public uint SessionId;
            public ushort DissonanceId;
        }

        // Per-connection runtime counters surfaced to the diagnostics.
        private sealed class ConnCounters
        {
            public long SentPackets;
            public long SendErrors;
            public long ReceivedPackets;
            public int ConsecutiveSendFailures;
        }

        /// <summary>
        /// Keyed by Connection.Id. It is filled only by HandleRawMessage and emptied through
        /// RemoveConnectionMappings or ShutdownP2P.
        /// </summary>
        private readonly Dictionary<uint, HelloInfo> _helloByConnId = new Dictionary<uint, HelloInfo>();
        private readonly Dictionary<uint, ConnCounters> _countersByConnId = new Dictionary<uint, ConnCounters>();

        /// <summary>
        /// The routing table used by TrySendP2P. It maps a Dissonance player id to the connection
        /// whose Hello carried that id with the current session id.
        /// </summary>
        private readonly Dictionary<ushort, Connection> _dissonanceIdToConn = new Dictionary<ushort, Connection>();

        /// <summary>
        /// Reused on every send to collect the destinations that still need the relay, which avoids
        /// an allocation per packet.
        /// </summary>
        private readonly List<ClientInfo<NfgoConn?>> _relayFallbackScratch = new List<ClientInfo<NfgoConn?>>();

        internal bool HasDissonanceSession => _hasDissonanceSession;
        internal uint CurrentSessionId => _currentSessionId;
        internal ushort CurrentLocalId => _currentLocalId;
        internal int ActivePort => _activePort;
        internal int BoundPeerCount => _dissonanceIdToConn.Count;
        /// <summary>
        /// Counts packets that were not fully delivered over P2P, once per packet rather than once
        /// per destination.
        /// </summary>
        internal long TotalRelayFallbackPackets { get; private set; }

        private float _nextLobbyScanTime;
        private float _nextHelloHeartbeatTime;

        private NfgoClient? _activeClient;
        private bool _hasDissonanceSession;
        private uint _currentSessionId;
        private ushort _currentLocalId;

        /// <summary>
        /// Scratch buffers that start at 2048 bytes and grow by doubling when a packet needs more
        /// room. They are reused across calls.
        /// </summary>
        private byte[] _sendScratch = new byte[2048];
        private byte[] _recvScratch = new byte[2048];

        private void Awake()
        {
            // A second component created by other means destroys its own object, so only one
            // manager ever serves the static Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            // Closing all connections before clearing Instance means socket callbacks raised
            // during shutdown still reach this object.
            ShutdownP2P();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        internal static void EnsureInitialized()
        {
            if (Instance != null) return;
            var go = new GameObject("BetterVoice_SteamP2PManager");
            // Hidden and kept across scene loads, so the manager survives level changes. Instance
            // is also set here, before Awake on a later call could race with a second creation.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<SteamP2PVoiceManager>();
        }

        internal void OnConfigChanged()
        {
            if (!Plugin.EnableSteamP2PVoice.Value)
            {
                ShutdownP2P();
                return;
            }
            // Setting the scan time to 0 makes the next Update reconcile peers at once instead of
            // waiting up to 1.5 s.
            _nextLobbyScanTime = 0f;
        }

        internal void OnPortChanged()
        {
            // The socket is bound to a virtual port, so a port change needs a full teardown.
            // Update then reopens the socket on the new port.
            ShutdownP2P();
            _nextLobbyScanTime = 0f;
        }

        internal void ForceRefreshConnections()
        {
            // Teardown also discards backoff state, because _outgoingBySteamId is cleared. Every
            // peer therefore gets a fresh set of five attempts.
            ShutdownP2P();
            _nextLobbyScanTime = 0f;
            if (Plugin.LogP2PEvents.Value)
            {
                Plugin.Logger.LogInfo("P2P peer refresh requested.");
            }
        }

        internal void BroadcastHelloNow()
        {
            BroadcastHelloToAllConnected();
        }

        internal void OnClientConnected(NfgoClient client)
        {
            _activeClient = client;
            _nextLobbyScanTime = 0f;
        }

        internal void OnClientDisconnected(NfgoClient client)
        {
            if (_activeClient == client)
            {
                ClearDissonanceSession();
                _activeClient = null;
            }
        }

        /// <summary>
        /// Records the local Dissonance identity, rebinds peers from Hellos that arrived earlier,
        /// and then announces itself. Rebinding first means cached Hellos with the new session id
        /// are bound before any new Hello exchange starts.
        /// </summary>
        internal void SetDissonanceSession(NfgoClient client, uint sessionId, ushort localId)
        {
            _activeClient = client;
            _currentSessionId = sessionId;
            _currentLocalId = localId;
            _hasDissonanceSession = true;
            // The first heartbeat is scheduled a full interval ahead, since a Hello is broadcast
            // immediately below.
            _nextHelloHeartbeatTime = Time.unscaledTime + HelloHeartbeatIntervalSeconds;

            RebuildDissonanceBindingsFromHellos();
            BroadcastHelloToAllConnected();

            if (Plugin.LogP2PEvents.Value)
            {
                Plugin.Logger.LogInfo($"Dissonance session ready: Session={sessionId}, LocalId={localId}");
            }
        }

        internal void ClearDissonanceSession()
        {
            _hasDissonanceSession = false;
            _currentSessionId = 0;
            _currentLocalId = 0;
            // Only the routing table is dropped. Cached Hellos and connections stay, so a later
            // SetDissonanceSession can rebind without reconnecting.
            _dissonanceIdToConn.Clear();
        }

        internal void OnLobbyLeftOrDisconnected()
        {
            ClearDissonanceSession();
            _activeClient = null;
            ShutdownP2P();
        }

        internal bool TryGetPeerDiagnosticsBySteamId(ulong steamId, out P2PPeerDiagnostics diag)
        {
            diag = default;
            Connection conn = default;
            var found = false;

            // An incoming connection takes precedence. Id 0 marks a default Connection value and
            // is treated as absent.
            if (_incomingBySteamId.TryGetValue(steamId, out var inConn) && inConn.Id != 0)
            {
                conn = inConn;
                found = true;
            }
            else if (_outgoingBySteamId.TryGetValue(steamId, out var outState) && outState.IsConnected)
            {
                conn = outState.Manager!.Connection;
                found = true;
            }

            if (!found) return false;

            return PopulateDiagnostics(conn, steamId, out diag);
        }

        internal bool TryGetPeerDiagnosticsByDissonanceId(ushort dissonanceId, out P2PPeerDiagnostics diag)
        {
            diag = default;
            // The SteamId comes from the cached Hello on that connection, and 0 is reported if no
            // Hello was stored.
            if (!_dissonanceIdToConn.TryGetValue(dissonanceId, out var conn) || conn.Id == 0) return false;
            var steamId = _helloByConnId.TryGetValue(conn.Id, out var h) ? h.SteamId.Value : 0UL;
            return PopulateDiagnostics(conn, steamId, out diag);
        }

        internal List<P2PPeerDiagnostics> GetAllConnectedPeerDiagnostics()
        {
            var result = new List<P2PPeerDiagnostics>();
            // A connection id can appear in both maps, so the set keeps each connection from being
            // reported twice.
            var seen = new HashSet<uint>();

            foreach (var kvp in _incomingBySteamId)
            {
                if (kvp.Value.Id == 0) continue;
                if (!seen.Add(kvp.Value.Id)) continue;
                if (PopulateDiagnostics(kvp.Value, kvp.Key, out var d))
                {
                    result.Add(d);
                }
            }
            foreach (var kvp in _outgoingBySteamId)
            {
                var manager = kvp.Value.Manager;
                if (manager == null || !manager.Connected) continue;
                var conn = manager.Connection;
                if (!seen.Add(conn.Id)) continue;
                if (PopulateDiagnostics(conn, kvp.Key, out var d))
                {
                    result.Add(d);
                }
            }
            return result;
        }

        /// <summary>
        /// Fills the counters and the bound flag from local state, then adds Steam transport
        /// metrics when available. It always returns true; missing data leaves the defaults of -1
        /// for ping and quality.
        /// </summary>
        private bool PopulateDiagnostics(Connection conn, ulong steamId, out P2PPeerDiagnostics diag)
        {
            diag = new P2PPeerDiagnostics
            {
                SteamId = steamId,
                ConnId = conn.Id,
                PingMs = -1,
                QualityLocal = -1f,
                QualityRemote = -1f,
            };

            // Bound flag: authenticated + accepted as active for the current session.
            if (_helloByConnId.TryGetValue(conn.Id, out var hello)
                && _hasDissonanceSession
                && hello.SessionId == _currentSessionId
                && _dissonanceIdToConn.TryGetValue(hello.DissonanceId, out var boundConn)
                && boundConn.Id == conn.Id)
            {
                diag.IsBound = true;
            }

            if (_countersByConnId.TryGetValue(conn.Id, out var counters))
            {
                diag.SentPackets = counters.SentPackets;
                diag.SendErrors = counters.SendErrors;
                diag.ReceivedPackets = counters.ReceivedPackets;
            }

            TryReadQuickStatus(conn, ref diag);
            return true;
        }

        // Reads the quick connection status via reflection to keep coupling loose to the installed Steamworks
        // revision. Tolerates every miss so these fields simply keep their defaults instead of throwing.
        private static void TryReadQuickStatus(Connection conn, ref P2PPeerDiagnostics diag)
        {
            if (!SteamClient.IsValid) return;
            if (conn.Id == 0) return;
            if (SocketsInternalProp == null || GetQuickStatusMethod == null || QuickStatusType == null) return;

            try
            {
                var sockets = SocketsInternalProp.GetValue(null);
                if (sockets == null) return;

                // A boxed status instance goes into the argument array. Because the parameter is
                // by-ref, reflection writes the result back into args[1], which is why the fields
                // are read from args[1] and not from statusBox.
                var statusBox = Activator.CreateInstance(QuickStatusType);
                var args = new object?[] { conn, statusBox };
                var okObj = GetQuickStatusMethod.Invoke(sockets, args);
                // A non-bool or false result means Steam had no status for this connection, and
                // all metric fields keep their defaults.
                var ok = okObj is bool b && b;
                if (!ok || args[1] == null) return;

                var status = args[1];
                // Type patterns skip any field whose runtime type differs from what is expected,
                // instead of throwing on a cast.
                if (QuickPingField?.GetValue(status) is int ping) diag.PingMs = ping;
                if (QuickQualLocalField?.GetValue(status) is float qLocal) diag.QualityLocal = qLocal;
                if (QuickQualRemoteField?.GetValue(status) is float qRemote) diag.QualityRemote = qRemote;
                if (QuickOutPpsField?.GetValue(status) is float outPps) diag.OutPacketsPerSec = outPps;
                if (QuickInPpsField?.GetValue(status) is float inPps) diag.InPacketsPerSec = inPps;
                if (QuickPendingUnrelField?.GetValue(status) is int pendingUnrel) diag.PendingUnreliableBytes = pendingUnrel;
            }
            catch
            {
            }
        }

        private void Update()
        {
            VoiceDiagnostics.Tick();

            // P2P is torn down when the feature is off or no session exists. The counts are
            // checked first, so the teardown does not run again on every idle frame.
            if (!Plugin.EnableSteamP2PVoice.Value || !IsMultiplayerSessionActive(out var currentLobbyId))
            {
                if (_listenSocket != null || _outgoingBySteamId.Count > 0 || _incomingBySteamId.Count > 0)
                {
                    ShutdownP2P();
                }
                return;
            }

            // Because && binds tighter than ||, this reads as a change between two known lobby
            // ids, or a change of the configured port while a socket is open. A current lobby id
            // of 0 never counts as a lobby change, so a session without a lobby keeps its
            // connections.
            if (currentLobbyId != 0 && _activeLobbyId != 0 && _activeLobbyId != currentLobbyId || (_activePort != -1 && _activePort != Plugin.P2PVirtualPort.Value))
            {
                ShutdownP2P();
                // The new lobby id is recorded after ShutdownP2P, since ShutdownP2P resets it to
                // 0.
                _activeLobbyId = currentLobbyId;
                StartListenSocket();
                _nextLobbyScanTime = 0f;
            }
            else
            {
                if (currentLobbyId != 0)
                {
                    _activeLobbyId = currentLobbyId;
                }
                if (_listenSocket == null)
                {
                    // This also retries opening the socket on every frame after an earlier
                    // failure, for as long as the session is active.
                    StartListenSocket();
                }
            }

            // Messages are drained before the peer scan, so Hellos and close events already
            // received are applied before connections are reconciled.
            PollMessages();

            if (Time.unscaledTime >= _nextLobbyScanTime)
            {
                _nextLobbyScanTime = Time.unscaledTime + LobbyScanIntervalSeconds;
                SyncSessionPeers();
            }

            // The periodic Hello re-establishes bindings that TrySendP2P dropped after send
            // failures, and binds peers whose earlier Hello arrived with a different session id.
            if (_hasDissonanceSession && Time.unscaledTime >= _nextHelloHeartbeatTime)
            {
                _nextHelloHeartbeatTime = Time.unscaledTime + HelloHeartbeatIntervalSeconds;
                BroadcastHelloToAllConnected();
            }
        }

        private void StartListenSocket()
        {
            if (!SteamClient.IsValid) return;

            var port = Plugin.P2PVirtualPort.Value;
            try
            {
                // On failure the socket field and port are reset, so Update tries again on the
                // next frame.
                _listenSocket = SteamNetworkingSockets.CreateRelaySocket<VoiceSocketManager>(port);
                _activePort = port;

                if (Plugin.LogP2PEvents.Value)
                {
                    Plugin.Logger.LogInfo($"Opened Steam SDR P2P voice socket on virtual port {port}.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"Failed to open Steam SDR P2P voice socket on port {port}: {ex.Message}");
                _listenSocket = null;
                _activePort = -1;
            }
        }

        private void OnIncomingConnected(Connection conn, SteamId peerId)
        {
            if (peerId.Value != 0)
            {
                // A new incoming connection from a SteamId that already has one replaces it. The
                // old connection's mappings are removed before it is closed, so no binding points
                // at the closed connection.
                if (_incomingBySteamId.TryGetValue(peerId.Value, out var existingIncoming) && existingIncoming.Id != conn.Id)
                {
                    RemoveConnectionMappings(existingIncoming.Id);
                    TryCloseConnection(existingIncoming);
                }

                _incomingBySteamId[peerId.Value] = conn;
            }

            // Counters start fresh for every new connection id.
            _countersByConnId[conn.Id] = new ConnCounters();

            // The Hello goes out at once if a session exists. Otherwise SetDissonanceSession
            // broadcasts it later to every connected peer.
            if (_hasDissonanceSession)
            {
                SendHello(conn);
            }

            if (Plugin.LogP2PEvents.Value)
            {
                Plugin.Logger.LogInfo($"Accepted incoming P2P voice connection from {peerId} (ConnId={conn.Id}).");
            }
        }

        private void OnOutgoingConnected(Connection conn, SteamId peerId)
        {
            if (_outgoingBySteamId.TryGetValue(peerId.Value, out var state))
            {
                // Reset only on success, so the next loss of this peer starts again from the 6 s
                // slot.
                state.Attempts = 0; // Reset backoff schedule upon successful connection
            }

            _countersByConnId[conn.Id] = new ConnCounters();

            if (_hasDissonanceSession)
            {
                SendHello(conn);
            }

            if (Plugin.LogP2PEvents.Value)
            {
                Plugin.Logger.LogInfo($"Established outgoing P2P voice connection to {peerId} (ConnId={conn.Id}).");
            }
        }

        private void OnConnectionClosed(uint connId, SteamId peerId, bool isOutgoing, NetConnectionEnd endReason, string endDebug)
        {
            // Mappings are removed for the closed id whether or not the connection is still the
            // current one for that peer.
            RemoveConnectionMappings(connId);

            var removed = false;
            if (isOutgoing)
            {
                // The id comparison ignores a close report for a connection that has already been
                // replaced. The state entry stays, so a later scan can dial this peer again.
                if (_outgoingBySteamId.TryGetValue(peerId.Value, out var state) && state.Manager != null && state.Manager.Connection.Id == connId)
                {
                    var conn = state.Manager.Connection;
                    state.Manager = null;
                    TryCloseConnection(conn);
                    removed = true;
                }
            }
            else
            {
                // An incoming entry is removed only if it still holds this connection, so closing
                // a replaced connection leaves its successor in place.
                if (peerId.Value != 0 && _incomingBySteamId.TryGetValue(peerId.Value, out var current) && current.Id == connId)
                {
                    _incomingBySteamId.Remove(peerId.Value);
                    removed = true;
                }
            }

            if (removed && Plugin.LogP2PEvents.Value)
            {
                Plugin.Logger.LogInfo($"Closed P2P voice connection (SteamId={peerId}, ConnId={connId}, Reason={endReason} {endDebug}).");
            }
        }

        /// <summary>
        /// Removes the counters and the cached Hello for a connection id. The Dissonance binding is
        /// removed only if it still points at this connection, so a Dissonance id already rebound
        /// to another connection is kept.
        /// </summary>
        private void RemoveConnectionMappings(uint connId)
        {
            _countersByConnId.Remove(connId);
            if (_helloByConnId.TryGetValue(connId, out var h))
            {
                if (_dissonanceIdToConn.TryGetValue(h.DissonanceId, out var mappedConn) && mappedConn.Id == connId)
                {
                    _dissonanceIdToConn.Remove(h.DissonanceId);
                }
                _helloByConnId.Remove(connId);
            }
        }

        // Hello protocol

        private void BroadcastHelloToAllConnected()
        {
            // Without a session there is no local id to announce, so nothing is sent.
            if (!_hasDissonanceSession) return;

            foreach (var kvp in _incomingBySteamId)
            {
                SendHello(kvp.Value);
            }
            foreach (var kvp in _outgoingBySteamId)
            {
                if (kvp.Value.IsConnected)
                {
                    SendHello(kvp.Value.Manager!.Connection);
                }
            }
        }

        private void SendHello(Connection conn)
        {
            if (!SteamClient.IsValid || conn.Id == 0) return;

            // Example: session 0x12345678 and local id 513 (0x0201) give the bytes 01 78 56 34 12
            // 01 02, least significant byte first, which matches the decoding in HandleRawMessage.
            var pkt = new byte[7];
            pkt[0] = PacketTypeHello;
            var sid = _currentSessionId;
            pkt[1] = (byte)(sid & 0xFF);
            pkt[2] = (byte)((sid >> 8) & 0xFF);
            pkt[3] = (byte)((sid >> 16) & 0xFF);
            pkt[4] = (byte)((sid >> 24) & 0xFF);

            var lid = _currentLocalId;
            pkt[5] = (byte)(lid & 0xFF);
            pkt[6] = (byte)((lid >> 8) & 0xFF);

            try
            {
                // Hellos are sent reliably because a lost Hello would leave a peer unbound until
                // the next 10 s heartbeat.
                conn.SendMessage(pkt, SendType.Reliable);
            }
            catch (Exception ex)
            {
                if (Plugin.LogP2PEvents.Value)
                {
                    Plugin.Logger.LogWarning($"Failed to send P2P Hello on ConnId={conn.Id}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Handles a raw message from either socket side. data points at Steam-owned memory that is
        /// only read here, and Dissonance payloads are copied into _recvScratch before being passed
        /// on.
        /// </summary>
        private void HandleRawMessage(Connection conn, SteamId senderId, IntPtr data, int size)
        {
            // A message of one byte or less carries only a tag and is ignored.
            if (size <= 1 || data == IntPtr.Zero) return;

            unsafe
            {
                var buffer = (byte*)data.ToPointer();
                var packetType = buffer[0];

                if (packetType == PacketTypeHello)
                {
                    if (size < 7) return;

                    // Rebuilds the little-endian session id from bytes 1 to 4 and the local id
                    // from bytes 5 and 6, the reverse of SendHello.
                    var incomingSessionId = (uint)(buffer[1] | (buffer[2] << 8) | (buffer[3] << 16) | (buffer[4] << 24));
                    var incomingDissonanceId = (ushort)(buffer[5] | (buffer[6] << 8));

                    if (_helloByConnId.TryGetValue(conn.Id, out var existingHello))
                    {
                        // If the peer now announces a different Dissonance id, the old binding is
                        // released, but only if it still points at this connection.
                        if (existingHello.DissonanceId != incomingDissonanceId)
                        {
                            if (_dissonanceIdToConn.TryGetValue(existingHello.DissonanceId, out var existingConn) && existingConn.Id == conn.Id)
                            {
                                _dissonanceIdToConn.Remove(existingHello.DissonanceId);
                            }
                        }
                    }

                    // Evaluated before the binding is overwritten, so the log line below appears
                    // only when the mapping actually changes and not on every heartbeat.
                    var isNewMapping = !_dissonanceIdToConn.TryGetValue(incomingDissonanceId, out var currentMappedConn) || currentMappedConn.Id != conn.Id;

                    _helloByConnId[conn.Id] = new HelloInfo
                    {
                        SteamId = senderId,
                        SessionId = incomingSessionId,
                        DissonanceId = incomingDissonanceId
                    };

                    // A Hello from another session is cached but not bound, so packets are never
                    // routed to a peer with a stale or foreign session id.
                    if (_hasDissonanceSession && incomingSessionId == _currentSessionId)
                    {
                        _dissonanceIdToConn[incomingDissonanceId] = conn;
                        if (isNewMapping && Plugin.LogP2PEvents.Value)
                        {
                            Plugin.Logger.LogInfo($"Bound P2P voice peer: SteamId={senderId} <-> DissonanceId={incomingDissonanceId}");
                        }
                    }
                }
                else if (packetType == PacketTypeDissonance)
                {
                    // Payloads that arrive before a local session exists are dropped, as are
                    // payloads from connections with no Hello yet.
                    if (_activeClient == null || !_hasDissonanceSession) return;

                    if (_countersByConnId.TryGetValue(conn.Id, out var counters))
                    {
                        counters.ReceivedPackets++;
                    }

                    var payloadSize = size - 1;
                    // Example: a 3001-byte message has a payload of 3000 bytes, and a 2048-byte
                    // buffer grows to max(4096, 3000) = 4096.
                    if (_recvScratch.Length < payloadSize)
                    {
                        _recvScratch = new byte[Math.Max(_recvScratch.Length * 2, payloadSize)];
                    }

                    fixed (byte* targetPtr = _recvScratch)
                    {
                        Buffer.MemoryCopy(buffer + 1, targetPtr, _recvScratch.Length, payloadSize);
                    }

                    // The segment covers only the payload, and _recvScratch is overwritten by the
                    // next message received.
                    _activeClient.NetworkReceivedPacket(new ArraySegment<byte>(_recvScratch, 0, payloadSize));
                }
            }
        }

        private void RebuildDissonanceBindingsFromHellos()
        {
            // The table is cleared first, so bindings from a previous session never survive. It
            // stays empty if there is no current session.
            _dissonanceIdToConn.Clear();
            if (!_hasDissonanceSession) return;

            foreach (var kvp in _helloByConnId)
            {
                if (kvp.Value.SessionId == _currentSessionId)
                {
                    // Only Hellos whose connection is still in one of the peer maps are bound, and
                    // a connection that is still dialing is not counted.
                    if (TryFindActiveConnection(kvp.Key, out var conn))
                    {
                        _dissonanceIdToConn[kvp.Value.DissonanceId] = conn;
                        if (Plugin.LogP2PEvents.Value)
                        {
                            Plugin.Logger.LogInfo($"Bound P2P voice peer (from cached Hello): SteamId={kvp.Value.SteamId} <-> DissonanceId={kvp.Value.DissonanceId}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans incoming connections first, then connected outgoing managers. It is a linear
        /// search, since both maps are keyed by SteamId and not by connection id.
        /// </summary>
        private bool TryFindActiveConnection(uint connId, out Connection conn)
        {
            foreach (var kvp in _incomingBySteamId)
            {
                if (kvp.Value.Id == connId)
                {
                    conn = kvp.Value;
                    return true;
                }
            }
            foreach (var kvp in _outgoingBySteamId)
            {
                if (kvp.Value.IsConnected && kvp.Value.Manager!.Connection.Id == connId)
                {
                    conn = kvp.Value.Manager.Connection;
                    return true;
                }
            }
            conn = default;
            return false;
        }

        /// <summary>
        /// Returns true when every destination was reached over P2P. A false result with the list
        /// unchanged means no destination was served here. A false result with the list rewritten
        /// means destinations now holds only the peers still needing the relay.
        /// </summary>
        internal bool TrySendP2P(NfgoClient client, List<ClientInfo<NfgoConn?>>? destinations, ArraySegment<byte> packet, bool reliable)
        {
            // Any of these conditions sends the whole packet to the relay. The destination list is
            // left unchanged.
            if (!Plugin.EnableSteamP2PVoice.Value || !SteamClient.IsValid || client != _activeClient || !_hasDissonanceSession || destinations == null || destinations.Count == 0 || packet.Array == null || packet.Count <= 0 || _dissonanceIdToConn.Count == 0)
            {
                TotalRelayFallbackPackets++;
                return false;
            }

            // One extra byte is needed for the type tag placed before the payload.
            var requiredSize = packet.Count + 1;
            if (_sendScratch.Length < requiredSize)
            {
                _sendScratch = new byte[Math.Max(_sendScratch.Length * 2, requiredSize)];
            }

            _sendScratch[0] = PacketTypeDissonance;
            Buffer.BlockCopy(packet.Array, packet.Offset, _sendScratch, 1, packet.Count);

            // Reliable packets stay reliable. Other packets use NoDelay or Unreliable depending on
            // the P2PImmediateSend setting, with Nagle disabled so they are not held back for
            // batching.
            var baseType = reliable ? SendType.Reliable : (Plugin.P2PImmediateSend.Value ? SendType.NoDelay : SendType.Unreliable);
            var flags = reliable ? baseType : baseType | SendType.NoNagle;

            _relayFallbackScratch.Clear();
            var successCount = 0;

            for (var i = 0; i < destinations.Count; i++)
            {
                var dest = destinations[i];
                if (_dissonanceIdToConn.TryGetValue(dest.PlayerId, out var conn) && conn.Id != 0)
                {
                    // A connection bound before its counters existed gets them created here, so
                    // sends are always counted.
                    if (!_countersByConnId.TryGetValue(conn.Id, out var counters))
                    {
                        counters = new ConnCounters();
                        _countersByConnId[conn.Id] = counters;
                    }

                    try
                    {
                        var result = conn.SendMessage(_sendScratch, 0, requiredSize, flags);
                        if (result == Steamworks.Result.OK)
                        {
                            counters.SentPackets++;
                            counters.ConsecutiveSendFailures = 0;
                            successCount++;
                        }
                        else
                        {
                            counters.SendErrors++;
                            counters.ConsecutiveSendFailures++;

                            // NoConnection and InvalidParam drop the binding at once. Other
                            // failures drop it only on the tenth failure in a row. In both cases
                            // this packet goes to the relay for this destination.
                            var fatal = result is Steamworks.Result.NoConnection
                                or Steamworks.Result.InvalidParam
                                || counters.ConsecutiveSendFailures >= MaxConsecutiveSendFailuresBeforeDrop;

                            if (fatal)
                            {
                                if (Plugin.LogP2PEvents.Value)
                                {
                                    Plugin.Logger.LogWarning($"P2P send failed ({result}, consecutive={counters.ConsecutiveSendFailures}) for DissonanceId={dest.PlayerId}; dropping P2P binding and falling back to host relay.");
                                }
                                _dissonanceIdToConn.Remove(dest.PlayerId);
                                _relayFallbackScratch.Add(dest);
                            }
                            else
                            {
                                _relayFallbackScratch.Add(dest);
                            }
                        }
                    }
                    catch
                    {
                        counters.SendErrors++;
                        counters.ConsecutiveSendFailures++;
                        if (counters.ConsecutiveSendFailures >= MaxConsecutiveSendFailuresBeforeDrop)
                        {
                            _dissonanceIdToConn.Remove(dest.PlayerId);
                            _relayFallbackScratch.Add(dest);
                        }
                        else
                        {
                            successCount++;
                        }
                    }
                }
                else
                {
                    // A destination with no bound connection goes to the relay.
                    _relayFallbackScratch.Add(dest);
                }
            }

            // If nothing went out over P2P, the caller keeps its original list. Any entries left
            // in the scratch list are cleared at the start of the next call.
            if (successCount == 0)
            {
                TotalRelayFallbackPackets++;
                return false;
            }

            if (_relayFallbackScratch.Count == 0)
            {
                return true;
            }

            TotalRelayFallbackPackets++;
            // The caller's list is changed in place to hold only the remaining destinations, so a
            // peer already reached over P2P is not sent the packet again through the relay.
            destinations.Clear();
            destinations.AddRange(_relayFallbackScratch);
            _relayFallbackScratch.Clear();
            return false;
        }

        private void PollMessages()
        {
            try
            {
                // Each Receive call handles at most 64 messages, and any callbacks run inside this
                // call on the current thread.
                _listenSocket?.Receive(64);
            }
            catch (Exception ex)
            {
                if (Plugin.LogP2PEvents.Value)
                {
                    Plugin.Logger.LogWarning($"P2P listen socket Receive error: {ex.Message}");
                }
            }

            if (_outgoingBySteamId.Count == 0) return;

            // Only connected outgoing managers are drained. A manager that is still dialing gets
            // no Receive calls.
            foreach (var kvp in _outgoingBySteamId)
            {
                var manager = kvp.Value.Manager;
                if (manager != null && manager.Connected)
                {
                    try
                    {
                        manager.Receive(64);
                    }
                    catch (Exception ex)
                    {
                        if (Plugin.LogP2PEvents.Value)
                        {
                            Plugin.Logger.LogWarning($"P2P outgoing Receive error ({kvp.Key}): {ex.Message}");
                        }
                    }
                }
            }
        }

        private void SyncSessionPeers()
        {
            if (!SteamClient.IsValid)
            {
                return;
            }

            var localSteamId = SteamClient.SteamId.Value;
            // Built fresh on each scan from the lobby and the player list, so a peer that is in
            // neither source loses its connections.
            var activePeerSteamIds = new HashSet<ulong>();
            CollectActivePeerSteamIds(activePeerSteamIds, localSteamId);

            foreach (var steamId in activePeerSteamIds)
            {
                // Only the lower SteamId dials. For local 100 and peer 200, this side dials, while
                // peer 200 sees 200 < 100 as false and waits for the incoming call, so each pair
                // gets a single connection.
                if (localSteamId < steamId) EnsureOutgoingConnection(steamId);
            }

            // Peers to close are collected first, because entries cannot be removed from a
            // dictionary while it is being enumerated.
            var toCloseOutgoing = new List<ulong>();
            foreach (var kvp in _outgoingBySteamId)
            {
                if (!activePeerSteamIds.Contains(kvp.Key)) toCloseOutgoing.Add(kvp.Key);
            }
            foreach (var steamId in toCloseOutgoing)
            {
                CloseOutgoingPeer(steamId);
            }

            var toCloseIncoming = new List<ulong>();
            foreach (var kvp in _incomingBySteamId)
            {
                if (!activePeerSteamIds.Contains(kvp.Key)) toCloseIncoming.Add(kvp.Key);
            }
            foreach (var steamId in toCloseIncoming)
            {
                if (_incomingBySteamId.TryGetValue(steamId, out var conn))
                {
                    // Mappings are removed before the connection is closed, so later sends no
                    // longer route to it.
                    RemoveConnectionMappings(conn.Id);
                    TryCloseConnection(conn);
                    _incomingBySteamId.Remove(steamId);
                }
            }
        }

        private void EnsureOutgoingConnection(SteamId peerId)
        {
            // An existing incoming connection from this peer already serves it, so no outgoing
            // dial is made.
            if (_incomingBySteamId.ContainsKey(peerId.Value)) return;

            if (!_outgoingBySteamId.TryGetValue(peerId.Value, out var state))
            {
                state = new OutgoingPeerState { SteamId = peerId };
                _outgoingBySteamId[peerId.Value] = state;
            }

            if (state.IsConnected || state.IsConnecting) return;
            if (state.Attempts >= RetryBackoffScheduleSeconds.Length) return; // Exhausted backoff slots
            if (Time.unscaledTime < state.NextAttemptTime) return;

            try
            {
                var currentAttemptIdx = state.Attempts;
                // The attempt is counted and the next slot scheduled before ConnectRelay is
                // called. A dial that throws still uses up its slot and waits out the delay.
                state.Attempts++;
                // Example: the first attempt has index 0 and waits 6 s, and the fifth has index 4
                // and waits 60 s. The Min guard keeps the index in range.
                var delay = RetryBackoffScheduleSeconds[Math.Min(currentAttemptIdx, RetryBackoffScheduleSeconds.Length - 1)];
                state.NextAttemptTime = Time.unscaledTime + delay;

                var manager = SteamNetworkingSockets.ConnectRelay<VoiceConnectionManager>(peerId, _activePort);
                manager.TargetSteamId = peerId;
                state.Manager = manager;

                if (Plugin.LogP2PEvents.Value)
                {
                    Plugin.Logger.LogInfo($"Connecting Steam SDR P2P voice to {peerId} (attempt {state.Attempts}/{RetryBackoffScheduleSeconds.Length}).");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.LogP2PEvents.Value)
                {
                    Plugin.Logger.LogWarning($"ConnectRelay failed for {peerId}: {ex.Message}");
                }
                state.Manager = null;
            }
        }

        /// <summary>
        /// Removes the whole state entry, so the peer's backoff history is discarded as well.
        /// </summary>
        private void CloseOutgoingPeer(ulong steamId)
        {
            if (_outgoingBySteamId.TryGetValue(steamId, out var state))
            {
                if (state.Manager != null)
                {
                    RemoveConnectionMappings(state.Manager.Connection.Id);
                    TryCloseConnection(state.Manager.Connection);
                    state.Manager = null;
                }
                _outgoingBySteamId.Remove(steamId);
            }
        }

        private void ShutdownP2P()
        {
            // All mappings are dropped before the connections are closed, so close callbacks find
            // nothing left to clean up.
            _dissonanceIdToConn.Clear();
            _helloByConnId.Clear();
            _countersByConnId.Clear();

            foreach (var kvp in _outgoingBySteamId)
            {
                if (kvp.Value.Manager != null)
                {
                    TryCloseConnection(kvp.Value.Manager.Connection);
                    kvp.Value.Manager = null;
                }
            }
            _outgoingBySteamId.Clear();

            foreach (var kvp in _incomingBySteamId)
            {
                TryCloseConnection(kvp.Value);
            }
            _incomingBySteamId.Clear();

            if (_listenSocket != null)
            {
                try
                {
                    // Closing is skipped when the Steam client is no longer valid, though the
                    // reference is still released.
                    if (SteamClient.IsValid)
                    {
                        _listenSocket.Close();
                    }
                }
                catch
                {
                }
                _listenSocket = null;
            }

            _activePort = -1;
            _activeLobbyId = 0;
        }

        private static void TryCloseConnection(Connection conn)
        {
            // Default connections with id 0 and calls without a valid Steam client are ignored.
            // Errors on close are swallowed, since the connection is being discarded anyway.
            if (!SteamClient.IsValid || conn.Id == 0) return;
            try
            {
                conn.Close(false, 0, "BetterVoice closing");
            }
            catch
            {
            }
        }

        /// <summary>
        /// A session counts as active if a lobby exists or the network manager is running as server
        /// or as a connected client. currentLobbyId stays 0 when there is no lobby.
        /// </summary>
        private static bool IsMultiplayerSessionActive(out ulong currentLobbyId)
        {
            currentLobbyId = 0;
            if (!SteamClient.IsValid) return false;
            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.disableSteam) return false;

            bool hasLobby = GameNetworkManager.Instance.currentLobby.HasValue;
            if (hasLobby)
            {
                currentLobbyId = GameNetworkManager.Instance.currentLobby.Value.Id.Value;
            }

            bool inNetwork = false;
            var nm = NetworkManager.Singleton;
            if (nm != null)
            {
                inNetwork = nm.IsListening && !nm.ShutdownInProgress && (nm.IsServer || nm.IsConnectedClient);
            }

            return hasLobby || inNetwork;
        }

        /// <summary>
        /// Adds the union of lobby members and player slots to target, leaving out 0 and the local
        /// SteamId. An error while reading the lobby is swallowed, and the player list is still
        /// added.
        /// </summary>
        private static void CollectActivePeerSteamIds(HashSet<ulong> target, ulong localSteamId)
        {
            if (GameNetworkManager.Instance != null)
            {
                if (GameNetworkManager.Instance.currentLobby.HasValue)
                {
                    try
                    {
                        var lobby = GameNetworkManager.Instance.currentLobby.Value;
                        foreach (var member in lobby.Members)
                        {
                            var id = member.Id.Value;
                            if (id != 0 && id != localSteamId) target.Add(id);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            var startOfRound = StartOfRound.Instance;
            if (startOfRound != null && startOfRound.allPlayerScripts != null)
            {
                for (var i = 0; i < startOfRound.allPlayerScripts.Length; i++)
                {
                    var player = startOfRound.allPlayerScripts[i];
                    if (player == null) continue;
                    // A slot counts if it is player-controlled or dead, so dead players keep their
                    // voice connections.
                    if (!player.isPlayerControlled && !player.isPlayerDead) continue;

                    var steamId = player.playerSteamId;
                    if (steamId != 0 && steamId != localSteamId) target.Add(steamId);
                }
            }
        }

        /// <summary>
        /// Builds a new peer set on every call and is used to admit incoming connections. An id of
        /// 0 or no active session always rejects.
        /// </summary>
        private static bool IsSteamIdInCurrentSession(SteamId remoteId)
        {
            if (remoteId.Value == 0) return false;
            if (!IsMultiplayerSessionActive(out _)) return false;

            var localSteamId = SteamClient.IsValid ? SteamClient.SteamId.Value : 0UL;
            var set = new HashSet<ulong>();
            CollectActivePeerSteamIds(set, localSteamId);
            return set.Contains(remoteId.Value);
        }

        private static SteamId GetRealRemoteSteamId(in ConnectionInfo info)
        {
            if (ConnectionInfoIdentityField != null)
            {
                // FieldInfo.GetValue takes an object, so the struct is boxed as a copy before the
                // private field is read.
                var identityObject = ConnectionInfoIdentityField.GetValue(info);
                if (identityObject is NetIdentity id)
                {
                    if (id.SteamId.Value != 0) return id.SteamId;
                }
            }
            // Falls back to the public Identity when the private field is missing, has a different
            // type, or holds SteamId 0.
            return info.Identity.SteamId;
        }

        private static string GetEndDebug(in ConnectionInfo info)
        {
            try
            {
                // A missing field, a non-string value, or an exception all give an empty string,
                // so log lines still format.
                return ConnectionInfoEndDebugField?.GetValue(info) as string ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
