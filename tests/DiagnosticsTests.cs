/*
 * Checks the diagnostics: Dissonance log levels driven by a config entry, the manual dump with one
 * row per player and its voice route, periodic snapshots, and the LethalConfig menu's layout and
 * live effect. Output is read by capturing the console around a button press or a frame run.
 */
using BetterVoice;
using Dissonance;
using Dissonance.Audio.Codecs.Opus;
using HarmonyLib;
using LethalConfig.ConfigItems;
using Xunit;

namespace Tests;

public class DiagnosticsTests
{
    [Fact]
    public void DissonanceWarnings_SetEveryCategoryToWarningsOrErrorsOnly()
    {
        _ = Host.LoadLog;
        using (Host.Setting(Plugin.EnableDissonanceWarnings, true))
        {
            // While warnings are on, every LogCategory is at Warn; once the block ends, every
            // category is back at Error.
            Assert.All(Enum.GetValues<LogCategory>(), c => Assert.Equal(LogLevel.Warn, Logs.GetLogLevel(c)));
        }
        Assert.All(Enum.GetValues<LogCategory>(), c => Assert.Equal(LogLevel.Error, Logs.GetLogLevel(c)));
    }

    [Fact]
    public void DumpButton_LogsP2PStateAndARowPerPlayerWithItsRoute()
    {
        // Slot 1 is the peer bound over P2P and slot 2 is the vanilla player.
        var (lobby, peer) = P2PTests.ModdedLobby();
        try
        {
            for (var slot = 0; slot < 3; slot++) lobby.Track(slot);
            lobby.Join(1);
            lobby.Join(2);
            // Loss 0.05 shows as 5.0% and jitter 0.012 s shows as 12ms in that player's row.
            lobby.Comms.FindPlayer("voice-1").PacketLoss = 0.05f;
            lobby.Comms.FindPlayer("voice-1").Jitter = 0.012f;

            var lines = Host.Capture(() => Host.Press("Dump Voice Diagnostics Now")).Split('\n');

            Assert.Contains(lines, l => l.Contains("=== Voice diagnostics: Manual Button ==="));
            // Port and session 77 and local id 1 are the values ModdedLobby sets up, with one
            // bound peer.
            Assert.Contains(lines, l => l.Contains("P2P: port=77, session=77, localId=1, boundPeers=1"));
            Assert.Contains(lines, l => l.Contains("Player 0 ") && l.Contains("binding=local, route=Local"));
            var modded = Assert.Single(lines, l => l.Contains("Player 1 "));
            Assert.Contains("binding=bound, route=P2P, ping=0ms, quality=1.00/1.00", modded);
            Assert.Contains("loss=5.0%, jitter=12ms", modded);
            var vanilla = Assert.Single(lines, l => l.Contains("Player 2 "));
            // The vanilla player has no P2P link, so its voice goes through the host relay and
            // there is no ping to show.
            Assert.Contains("binding=bound, route=HostRelay, ping=n/a", vanilla);
        }
        finally
        {
            P2PTests.Close(lobby, peer);
        }
    }

    /// <summary>
    /// With a 2 s interval, 5 s of frames logs snapshots at 2 s and 4 s; an interval of 0 turns
    /// them off.
    /// </summary>
    [Theory]
    [InlineData(2, 2)]
    [InlineData(0, 0)]
    public void PeriodicSnapshots_ComeEveryIntervalAndNeverAtZero(int intervalSec, int expected)
    {
        _ = Host.LoadLog;
        using var interval = Host.Setting(Plugin.PeriodicVoiceStatsIntervalSec, intervalSec);
        var log = Host.Capture(() => Host.Run(5f));
        Assert.Equal(expected, log.Split('\n').Count(l => l.Contains("=== Voice diagnostics: Periodic ===")));
    }

    [Fact]
    public void Menu_HoldsDescriptionEntriesAndButtons_AndItsChangesTakeEffect()
    {
        _ = Host.LoadLog;
        var menu = Host.Menu;
        Assert.StartsWith("Fixes Lethal Company voice chat quality", menu.Description);
        // The 25 items are the 22 distinct config entries plus the three buttons, which come in
        // the listed order.
        Assert.Equal(25, menu.Items.Count);
        var entries = menu.Items.OfType<BaseValueConfigItem>().ToList();
        Assert.Equal(22, entries.Select(i => i.Entry).Distinct().Count());
        Assert.Equal(
            new[] { "Force Rebind & Reset Voices", "Reconnect P2P Peers", "Dump Voice Diagnostics Now" },
            menu.Items.OfType<GenericButtonConfigItem>().Select(b => b.Name));

        var encoder = new OpusEncoder(AudioQuality.High, FrameSize.Small, true);
        var bitrate = entries.Single(i => i.Name == "OpusBitrateKbps").Entry;
        // A value set through the menu item must reach an encoder built before the change. The
        // finally block puts back the 48 kbps default so later tests see it.
        bitrate.BoxedValue = 64;
        try
        {
            var native = (OpusNativeEncoder)AccessTools.Field(typeof(OpusEncoder), "_encoder").GetValue(encoder);
            Assert.Equal(64000, native.Bitrate);
        }
        finally
        {
            bitrate.BoxedValue = 48;
        }
    }
}
