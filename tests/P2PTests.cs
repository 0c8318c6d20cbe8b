/*
 * Exercises the plugin's Steam SDR P2P voice path with real Steam sockets. PeerSocket plays a
 * lobby member running the plugin, which listens and answers with a hello; the vanilla member
 * never listens. ModdedLobby leaves a lobby where the peer is bound over P2P and the vanilla
 * player goes through the Dissonance relay, and Close tears both down. Tests check voice both
 * ways, who may connect and who gets dialed, relay fallback after a failed send, dial backoff,
 * shutdown on leave, switch-off or port change, and the reconnect button.
 */
using System.Runtime.InteropServices;
using BetterVoice;
using BetterVoice.Networking;
using Dissonance.Integrations.Unity_NFGO;
using Dissonance.Networking;
using Steamworks;
using Steamworks.Data;
using Xunit;

namespace Tests;

/// <summary>The side of a lobby member who runs the plugin, played with Steam's own sockets.</summary>
internal sealed class PeerSocket : SocketManager
{
    public readonly List<byte[]> Messages = new();

    /// <summary>
    /// Creates the socket while logged on as the peer, so it belongs to that Steam id, then logs
    /// back on as the local player for the rest of the test.
    /// </summary>
    public static PeerSocket Listen(ulong steamId, int port = 77)
    {
        SteamClient.LogOn(steamId);
        var socket = SteamNetworkingSockets.CreateRelaySocket<PeerSocket>(port);
        SteamClient.LogOn(Host.LocalSteamId);
        return socket;
    }

    /// <summary>
    /// Copies each payload out of unmanaged memory so Messages keeps it for later asserts.
    /// </summary>
    public override void OnMessage(Connection connection, NetIdentity identity, IntPtr data, int size, long messageNum, long recvTime, int channel)
    {
        var bytes = new byte[size];
        Marshal.Copy(data, bytes, 0, size);
        Messages.Add(bytes);
    }

    /// <summary>The hello format of SteamP2PVoiceManager: type 1, session id, Dissonance id, little-endian.</summary>
    public void SendHello(uint session, ushort dissonanceId) =>
        Connected.Single().SendMessage(new byte[] { 1, (byte)session, (byte)(session >> 8), (byte)(session >> 16), (byte)(session >> 24), (byte)dissonanceId, (byte)(dissonanceId >> 8) });
}

public class P2PTests
{
    internal const uint Session = 77;
    internal const ushort LocalId = 1, PeerId = 5, VanillaId = 6;

    /// <summary>Local player, a peer running the plugin (bound over P2P) and one who doesn't.</summary>
    internal static (TestLobby Lobby, PeerSocket Peer) ModdedLobby()
    {
        // The peer listens before the lobby exists, so the plugin finds it on its first dial.
        var peer = PeerSocket.Listen(Host.PeerSteamId);
        var lobby = new TestLobby(Host.PeerSteamId, Host.VanillaSteamId);
        // Three frames let the plugin open its socket and dial the peer.
        Host.Run(3 * Host.Frame);
        lobby.Comms.Client.OnServerAssignedSessionId(Session, LocalId);
        // The peer's hello ties its connection to Dissonance id 5, after which the plugin counts
        // that peer as bound. The vanilla player never sends a hello and stays on the relay.
        peer.SendHello(Session, PeerId);
        Host.Run(Host.Frame);
        return (lobby, peer);
    }

    internal static void Close(TestLobby lobby, PeerSocket peer)
    {
        // The lobby goes first so the plugin closes its side, then the peer socket, then one frame
        // processes the closes.
        lobby.Dispose();
        peer.Close();
        Host.Run(Host.Frame);
    }

    /// <summary>
    /// Both remote Dissonance clients, the peer and the vanilla player, as destinations of one
    /// send.
    /// </summary>
    private static List<ClientInfo<NfgoConn?>> BothRemotes() =>
        new() { new("voice-1", PeerId, null), new("voice-2", VanillaId, null) };

    private static SteamP2PVoiceManager P2P => SteamP2PVoiceManager.Instance;

    [Fact]
    public void SteamP2P_ListensDialsBindsByHelloAndCarriesVoiceBothWays()
    {
        PeerSocket peer = null;
        TestLobby lobby = null;
        // The assignment runs inside Capture so the socket and dial log lines are kept.
        var log = Host.Capture(() => (lobby, peer) = ModdedLobby());
        try
        {
            Assert.Contains("Opened Steam SDR P2P voice socket on virtual port 77.", log);
            Assert.Contains($"Connecting Steam SDR P2P voice to {Host.PeerSteamId} (attempt 1/5).", log);
            peer.Receive();
            // The local hello: type 1, then session 77 as four little-endian bytes, then
            // Dissonance id 1 as two.
            Assert.Contains(peer.Messages, m => m.SequenceEqual(new byte[] { 1, 77, 0, 0, 0, 1, 0 }));
            Assert.Equal(1, P2P.BoundPeerCount);

            // Only bytes 7, 8, 9 are the payload. Over P2P they go with type byte 2 in front, and
            // only the vanilla id is left for the relay.
            lobby.Comms.Client.SendUnreliableP2P(BothRemotes(), new ArraySegment<byte>(new byte[] { 0, 7, 8, 9 }, 1, 3));
            peer.Receive();
            Assert.Equal(new byte[] { 2, 7, 8, 9 }, peer.Messages.Last());
            Assert.Equal(new ushort[] { VanillaId }, lobby.Comms.Client.RelaySends.Single().Destinations);

            // An incoming type-2 message has its type byte stripped before it reaches Dissonance.
            peer.Connected.Single().SendMessage(new byte[] { 2, 4, 5, 6 });
            Host.Run(Host.Frame);
            Assert.Equal(new byte[] { 4, 5, 6 }, lobby.Comms.Client.ReceivedPackets.Last());
        }
        finally
        {
            Close(lobby, peer);
        }
    }

    [Fact]
    public void SteamP2P_StrangersAreRefused_LowerIdMembersDialInAndAreNotDialed()
    {
        // Member 1000 is below the local 1001; Steam id 1999 is not in the lobby at all.
        using var lobby = new TestLobby(1000);
        var log = Host.Capture(() =>
        {
            // Each connection is made while logged on as its sender, and the local id is restored
            // before frames run.
            SteamClient.LogOn(1999);
            var stranger = SteamNetworkingSockets.ConnectRelay<ConnectionManager>(Host.LocalSteamId, 77);
            SteamClient.LogOn(1000);
            var member = SteamNetworkingSockets.ConnectRelay<ConnectionManager>(Host.LocalSteamId, 77);
            SteamClient.LogOn(Host.LocalSteamId);
            Host.Run(3 * Host.Frame);
            Assert.False(stranger.Connected);
            Assert.True(member.Connected);
            member.Connection.Close();
        });

        Assert.Contains("Rejected P2P voice connection from 1999", log);
        Assert.Contains("Accepted incoming P2P voice connection from 1000", log);
        // The lower-id member was accepted but never dialed.
        Assert.DoesNotContain("Connecting Steam SDR P2P voice to 1000", log);
    }

    [Fact]
    public void SteamP2P_FailedSendOnClosedConnectionDropsBindingAndFallsBackToRelay()
    {
        var (lobby, peer) = ModdedLobby();
        try
        {
            // Closing from the peer's side makes the next P2P send fail.
            peer.Connected.Single().Close();
            lobby.Comms.Client.SendReliableP2P(BothRemotes(), new ArraySegment<byte>(new byte[] { 3 }));

            Assert.Equal(0, P2P.BoundPeerCount);
            var relay = lobby.Comms.Client.RelaySends.Single();
            // The failed peer is unbound, and its id joins the vanilla one in a single relay send
            // that stays reliable.
            Assert.Equal(new ushort[] { PeerId, VanillaId }, relay.Destinations);
            Assert.True(relay.Reliable);
        }
        finally
        {
            Close(lobby, peer);
        }
    }

    [Fact]
    public void SteamP2P_UnansweredDialIsRetriedOnlyAfterItsBackoff()
    {
        var dial = $"Connecting Steam SDR P2P voice to {Host.VanillaSteamId}";
        TestLobby lobby = null;
        var first = Host.Capture(() =>
        {
            lobby = new TestLobby(Host.VanillaSteamId);
            // Steam id 1003 never listens, so the dial goes unanswered and is closed within 5.5 s,
            // with only one attempt logged.
            Host.Run(5.5f);
        });
        using (lobby)
        {
            Assert.Single(first.Split('\n'), l => l.Contains(dial));
            Assert.Contains($"Closed P2P voice connection (SteamId={Host.VanillaSteamId}", first);
            // The second attempt only comes in the following second, after the backoff.
            var second = Host.Capture(() => Host.Run(1f));
            Assert.Contains(dial + " (attempt 2/5).", second);
        }
    }

    [Fact]
    public void SteamP2P_LeavingSwitchingOffAndChangingPortCloseEverything()
    {
        var (lobby, peer) = ModdedLobby();
        try
        {
            // Switching off closes the socket (port -1) and every connection, as seen from both
            // sides.
            using (Host.Setting(Plugin.EnableSteamP2PVoice, false))
            {
                Host.Run(Host.Frame);
                Assert.Equal(-1, P2P.ActivePort);
                Assert.Equal(0, P2P.BoundPeerCount);
                Assert.Empty(peer.Connected);
            }

            // Once back on, three frames are enough to reconnect the peer.
            Host.Run(3 * Host.Frame);
            Assert.Single(peer.Connected);
            // The peer still listens on port 77, so moving to 78 drops it.
            using (Host.Setting(Plugin.P2PVirtualPort, 78))
            {
                Host.Run(3 * Host.Frame);
                Assert.Equal(78, P2P.ActivePort);
                Assert.Empty(peer.Connected);
            }

            Host.Run(3 * Host.Frame);
            Assert.Single(peer.Connected);
            // Leaving the lobby closes the socket and clears all peer diagnostics.
            lobby.Game.StartDisconnect();
            Host.Run(Host.Frame);
            Assert.Equal(-1, P2P.ActivePort);
            Assert.Empty(P2P.GetAllConnectedPeerDiagnostics());
            Assert.Empty(peer.Connected);
        }
        finally
        {
            Close(lobby, peer);
        }
    }

    [Fact]
    public void ReconnectButton_ClosesTunnelsAndTheNextScanDialsAgain()
    {
        var (lobby, peer) = ModdedLobby();
        try
        {
            // The button closes the tunnels at once; the next scan dials again, starting from
            // attempt 1.
            Host.Press("Reconnect P2P Peers");
            Assert.Empty(P2P.GetAllConnectedPeerDiagnostics());

            var log = Host.Capture(() => Host.Run(3 * Host.Frame));
            Assert.Contains($"Connecting Steam SDR P2P voice to {Host.PeerSteamId} (attempt 1/5).", log);
            Assert.Single(P2P.GetAllConnectedPeerDiagnostics());
            Assert.Single(peer.Connected);
        }
        finally
        {
            Close(lobby, peer);
        }
    }
}
