/*
 * Covers how remote players get bound to their Dissonance voice playback: on join, when tracking
 * starts, through LateUpdate's scheduled refresh, on disconnect and through the force-rebind
 * button, plus the case where the fix is off. Each test builds a TestLobby, where Track starts
 * tracking a slot and Join creates that slot's playback. AssertBound and Unbind read and clear the
 * player fields that binding fills.
 */
using BetterVoice;
using Dissonance.Audio.Playback;
using Dissonance.Integrations.Unity_NFGO;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests;

public class BindingTests
{
    /// <summary>
    /// Reads StartOfRound's private voice update interval; a value above 5 shows that a voice
    /// refresh was scheduled.
    /// </summary>
    private static readonly AccessTools.FieldRef<StartOfRound, float> VoiceInterval =
        AccessTools.FieldRefAccess<StartOfRound, float>("updatePlayerVoiceInterval");

    /// <summary>
    /// A player counts as bound when its voice state, audio source and in-game settings all come
    /// from this playback, and the source feeds the player's own mixer group, indexed by client id.
    /// </summary>
    private static void AssertBound(PlayerControllerB player, VoicePlayback playback)
    {
        Assert.Equal(playback.PlayerName, player.voicePlayerState?.Name);
        Assert.Same(playback.GetComponent<AudioSource>(), player.currentVoiceChatAudioSource);
        Assert.Same(playback.GetComponent<PlayerVoiceIngameSettings>(), player.currentVoiceChatIngameSettings);
        Assert.Same(SoundManager.Instance.playerVoiceMixers[player.playerClientId], player.currentVoiceChatAudioSource.outputAudioMixerGroup);
    }

    /// <summary>
    /// Clears the three fields binding fills, so a test can check that the plugin fills them again.
    /// </summary>
    private static void Unbind(PlayerControllerB player)
    {
        player.voicePlayerState = null;
        player.currentVoiceChatAudioSource = null;
        player.currentVoiceChatIngameSettings = null;
    }

    [Fact]
    public void Binding_EachPlayerGetsOwnPlaybackOnJoin_EmptySlotSkipped_DisconnectClears()
    {
        // Three remote ids give four slots, 0 to 3; slot 3 is marked not controlled so it stands
        // for an empty slot.
        using var lobby = new TestLobby(2001, 2002, 2003);
        lobby.Players[3].isPlayerControlled = false;
        for (var slot = 0; slot < 4; slot++) lobby.Track(slot);
        // Joining in reverse order checks that each player is matched by name, not by join order.
        var third = lobby.Join(3);
        var second = lobby.Join(2);
        var first = lobby.Join(1);

        AssertBound(lobby.Players[1], first);
        AssertBound(lobby.Players[2], second);
        Assert.Null(lobby.Players[3].voicePlayerState);
        // The empty slot's playback never gets a mixer group.
        Assert.Null(third.GetComponent<AudioSource>().outputAudioMixerGroup);

        lobby.Round.OnPlayerDC(1, 1);
        Assert.Null(lobby.Players[1].voicePlayerState);
        Assert.Null(lobby.Players[1].currentVoiceChatAudioSource);
        Assert.Null(lobby.Players[1].currentVoiceChatIngameSettings);
        AssertBound(lobby.Players[2], second);
    }

    [Fact]
    public void Binding_UnboundRemotePlayerMakesLateUpdateScheduleTheRefresh()
    {
        using var lobby = new TestLobby(2001);
        lobby.Track(1);
        var playback = lobby.Join(1);
        // 0.6 s, or 36 frames, passes before unbinding, so the refresh seen next comes from the
        // missing binding.
        Host.Run(0.6f);
        Unbind(lobby.Players[1]);

        // The first frame only schedules the refresh; the binding returns on the frame after.
        Host.Run(Host.Frame);
        Assert.True(VoiceInterval(lobby.Round) > 5f);
        Assert.Null(lobby.Players[1].voicePlayerState);
        Host.Run(Host.Frame);
        AssertBound(lobby.Players[1], playback);
    }

    [Fact]
    public void Binding_TrackingEitherPlayerClassAndTheDelayedUpdateRebindAtOnce()
    {
        using var lobby = new TestLobby(2001, 2002);
        // These players join before they are tracked, so no binding exists yet; tracking then
        // binds at once.
        var first = lobby.Join(1);
        var second = lobby.Join(2);
        Assert.Null(lobby.Players[1].voicePlayerState);

        lobby.Track(1);
        AssertBound(lobby.Players[1], first);

        // Swapping in the plain NfgoPlayer shows that this tracking class also triggers the
        // rebind.
        UnityEngine.Object.Destroy(lobby.Players[2].GetComponent<NfgoPlayerModified>());
        lobby.Players[2].gameObject.AddComponent<NfgoPlayer>().StartTracking("voice-2");
        AssertBound(lobby.Players[2], second);

        Unbind(lobby.Players[1]);
        // Calling the game's delayed update rebinds at once rather than after its delay.
        lobby.Round.UpdatePlayerVoiceEffectsOnDelay();
        AssertBound(lobby.Players[1], first);
    }

    [Fact]
    public void Binding_NothingHappensWhileFixIsOff()
    {
        using var lobby = new TestLobby(2001, 2002);
        lobby.Track(1);
        var first = lobby.Join(1);
        Host.Run(0.6f);
        // The entry goes off only after player 1 is bound, so the disconnect below must leave that
        // binding in place.
        using var off = Host.Setting(Plugin.FixVoiceBindingAndRejoin, false);

        lobby.Track(2);
        lobby.Join(2);
        Host.Run(Host.Frame);
        Assert.Null(lobby.Players[2].voicePlayerState);
        Assert.True(VoiceInterval(lobby.Round) < 5f);

        lobby.Round.OnPlayerDC(1, 1);
        AssertBound(lobby.Players[1], first);
    }

    [Fact]
    public void ForceRebindButton_ResetsRemotePlaybacksRebindsAndLogsCount()
    {
        using var lobby = new TestLobby(2001, 2002);
        lobby.Track(1);
        lobby.Track(2);
        var first = lobby.Join(1);
        var second = lobby.Join(2);
        // Each playback gets one queued packet, so the reset can be seen emptying both.
        first.Queued.Add(new byte[] { 1 });
        second.Queued.Add(new byte[] { 2 });
        Unbind(lobby.Players[2]);

        var log = Host.Capture(() => Host.Press("Force Rebind & Reset Voices"));

        Assert.Empty(first.Queued);
        Assert.Empty(second.Queued);
        AssertBound(lobby.Players[2], second);
        // Both remote playbacks are reset, so the logged count is 2.
        Assert.Contains("Forced voice rebind and reset (2 playback stream(s) reset).", log);
    }
}
