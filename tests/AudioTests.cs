/*
 * Checks the plugin's audio changes against live Dissonance, Unity and transport objects: the Opus
 * bitrate, the FEC loss floor, voice settings applied at start, the jitter floor, trigger hang
 * time, voice occlusion filters, the hitch guard on mic resets and Nagle on unreliable sends.
 * Tests change config entries through Host.Setting inside using blocks, so the old value comes
 * back even when an assert fails. Most tests run Host frames so that per-frame patches get a
 * chance to act. Encoder values are read from the native encoder, since that is where they take
 * effect.
 */
using BetterVoice;
using Dissonance;
using Dissonance.Audio.Capture;
using Dissonance.Audio.Codecs.Opus;
using Dissonance.Audio.Playback;
using Dissonance.Config;
using HarmonyLib;
using Netcode.Transports.Facepunch;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tests;

public class AudioTests
{
    /// <summary>
    /// Reads the private native encoder inside OpusEncoder by reflection, so the asserts see the
    /// values actually applied to it rather than what the wrapper holds.
    /// </summary>
    private static OpusNativeEncoder Native(OpusEncoder encoder) =>
        (OpusNativeEncoder)AccessTools.Field(typeof(OpusEncoder), "_encoder").GetValue(encoder);

    [Fact]
    public void OpusBitrate_IsConfiguredRateForAnyQualityAndReachesLiveEncoders()
    {
        // Touching LoadLog makes sure the plugin is loaded and patched before the encoder is
        // built.
        _ = Host.LoadLog;
        var encoder = new OpusEncoder(AudioQuality.Medium, Dissonance.FrameSize.Small, true);
        // 48000 is the 48 kbps default (checked in LoadTests) times 1000, and it applies whatever
        // quality the encoder was built with.
        Assert.Equal(48000, Native(encoder).Bitrate);

        // The change must reach an encoder that already exists, not only new ones; the old value
        // is restored when the using block ends.
        using (Host.Setting(Plugin.OpusBitrateKbps, 64))
        {
            Assert.Equal(64000, Native(encoder).Bitrate);
        }
    }

    [Fact]
    public void FecLossFloor_RaisesLowLossOnlyWhileFecIsOn_AndFecSwitchReachesLiveEncoders()
    {
        _ = Host.LoadLog;
        var encoder = new OpusEncoder(AudioQuality.High, Dissonance.FrameSize.Small, true);
        // With FEC on, a 2% loss is below the floor, so the native encoder is told 15%; 30% is
        // above the floor and passes unchanged.
        encoder.PacketLoss = 0.02f;
        Assert.Equal(0.15f, Native(encoder).PacketLoss, 0.0001f);
        encoder.PacketLoss = 0.30f;
        Assert.Equal(0.30f, Native(encoder).PacketLoss, 0.0001f);

        // Switching FEC off turns it off on the live encoder and lifts the floor, so 2% reaches
        // the encoder as it is. Leaving the block turns FEC back on.
        using (Host.Setting(Plugin.ForwardErrorCorrection, false))
        {
            Assert.False(Native(encoder).EnableForwardErrorCorrection);
            encoder.PacketLoss = 0.02f;
            Assert.Equal(0.02f, Native(encoder).PacketLoss, 0.0001f);
        }
        Assert.True(Native(encoder).EnableForwardErrorCorrection);
    }

    [Fact]
    public void VoiceSettings_AreSetWhenDissonanceStartsAndWhenAnAudioEntryChanges()
    {
        // Every setting starts away from what the plugin wants, so the asserts below can only pass
        // if starting Dissonance rewrote them.
        var settings = VoiceSettings.Instance;
        settings.Quality = AudioQuality.Medium;
        settings.FrameSize = Dissonance.FrameSize.Medium;
        settings.ForwardErrorCorrection = false;
        settings.DenoiseAmount = NoiseSuppressionLevels.High;
        settings.VadSensitivity = VadSensitivityLevels.HighSensitivity;
        settings.BackgroundSoundRemovalEnabled = true;

        // Building the lobby starts Dissonance and runs one frame, which is when the plugin
        // applies its voice settings.
        using var lobby = new TestLobby();
        Assert.Equal(AudioQuality.High, settings.Quality);
        Assert.Equal(Dissonance.FrameSize.Small, settings.FrameSize);
        Assert.True(settings.ForwardErrorCorrection);
        Assert.Equal(NoiseSuppressionLevels.Low, settings.DenoiseAmount);
        Assert.Equal(VadSensitivityLevels.MediumSensitivity, settings.VadSensitivity);
        Assert.False(settings.BackgroundSoundRemovalEnabled);
        Assert.Equal(0.65f, settings.BackgroundSoundRemovalAmount);
        // Checks the running encoder as well as the stored setting, so frame size and FEC must
        // reach the capture pipeline too.
        Assert.Equal(Dissonance.FrameSize.Small, lobby.Comms.Encoder.FrameSize);
        Assert.True(Native(lobby.Comms.Encoder).EnableForwardErrorCorrection);

        // A change to the frame-size entry after start applies at once; Tiny_10ms maps to
        // Dissonance's Tiny frame size.
        using (Host.Setting(Plugin.FrameSize, VoiceFrameSizeOption.Tiny_10ms))
        {
            Assert.Equal(Dissonance.FrameSize.Tiny, settings.FrameSize);
        }
    }

    [Fact]
    public void JitterFloor_RaisesShortDelaysToMinimumAndLeavesLongerOnes()
    {
        _ = Host.LoadLog;
        // A 20 ms delay is raised to the 80 ms floor; 120 ms is already above the floor and is
        // kept.
        Assert.Equal(80, new SpeechSession(TimeSpan.FromMilliseconds(20)).Delay.TotalMilliseconds);
        Assert.Equal(120, new SpeechSession(TimeSpan.FromMilliseconds(120)).Delay.TotalMilliseconds);
    }

    [Fact]
    public void HangTime_EveryFrameSetsTriggerFadeOut()
    {
        using var lobby = new TestLobby();
        var trigger = new GameObject("Trigger").AddComponent<VoiceBroadcastTrigger>();
        // One frame is enough: the hang time is written onto triggers each frame, including a
        // trigger created after Dissonance started.
        Host.Run(Host.Frame);
        Assert.Equal(TimeSpan.FromMilliseconds(350), trigger.ActivationFader.FadeOut);
    }

    /// <summary>
    /// Builds a voice source whose low-pass cutoff starts at 10000 Hz, so one frame's blend toward
    /// a target can be measured. Only sources with PlayerVoiceIngameSettings count as player
    /// voices.
    /// </summary>
    private static OccludeAudio VoiceSource(bool playerVoice, bool occluded)
    {
        var go = new GameObject("Source");
        go.transform.position = new Vector3(10f, 0f, 0f); // range 1: half the source's max distance
        go.AddComponent<AudioSource>().maxDistance = 20f;
        go.AddComponent<AudioLowPassFilter>().cutoffFrequency = 10000f;
        go.AddComponent<AudioReverbFilter>();
        if (playerVoice) go.AddComponent<PlayerVoiceIngameSettings>();
        var occlude = go.AddComponent<OccludeAudio>();
        occlude.occluded = occluded;
        occlude.useReverb = true;
        return occlude;
    }

    [Fact]
    public void VoiceFilters_BlendPlayerVoicesOnlyAndDisableReverbWhenAsked()
    {
        using var lobby = new TestLobby();
        using var noReverb = Host.Setting(Plugin.DisableFacilityVoiceReverb, true);
        var clear = VoiceSource(playerVoice: true, occluded: false);
        var walled = VoiceSource(playerVoice: true, occluded: true);
        var other = VoiceSource(playerVoice: false, occluded: true);

        Host.Run(Host.Frame);
        // Each frame the filter moves Frame × 8 of the gap, about 0.133. The clear voice goes from
        // 10000 toward 20000 and lands near 11333 Hz; the walled voice goes toward 6875 and lands
        // near 9583 Hz.
        var step = Host.Frame * 8f;
        Assert.Equal(10000f + (20000f - 10000f) * step, clear.GetComponent<AudioLowPassFilter>().cutoffFrequency, 0.5f);
        Assert.Equal(10000f + (6875f - 10000f) * step, walled.GetComponent<AudioLowPassFilter>().cutoffFrequency, 0.5f);
        // The non-player source is not blended: it sits at 2500 Hz after one frame and keeps its
        // reverb, because the reverb switch touches player voices only.
        Assert.Equal(2500f, other.GetComponent<AudioLowPassFilter>().cutoffFrequency);
        Assert.False(clear.GetComponent<AudioReverbFilter>().enabled);
        Assert.True(other.GetComponent<AudioReverbFilter>().enabled);

        // At full wall intensity the walled voice reaches 2500 Hz within a single frame instead of
        // blending.
        using (Host.Setting(Plugin.WallOcclusionIntensity, 1f))
        {
            Host.Run(Host.Frame);
            Assert.Equal(2500f, walled.GetComponent<AudioLowPassFilter>().cutoffFrequency);
        }
    }

    [Fact]
    public void HitchGuard_ShortStallsNeverResetTheMicWhileOn()
    {
        using var lobby = new TestLobby();
        var resets = lobby.Comms.CaptureResets;
        // Run(0.5f, 0.5f) is one frame lasting half a second, and Run(3f, 3f) is one 3-second
        // frame. The guard lets the short stall pass but not the long one.
        Host.Run(0.5f, 0.5f);
        Assert.Equal(resets, lobby.Comms.CaptureResets);
        Host.Run(3f, 3f);
        Assert.Equal(resets + 1, lobby.Comms.CaptureResets);

        // With the guard off, the same half-second stall causes one more microphone reset.
        using (Host.Setting(Plugin.PreventHitchMicReset, false))
        {
            Host.Run(0.5f, 0.5f);
            Assert.Equal(resets + 2, lobby.Comms.CaptureResets);
        }
    }

    [Fact]
    public void Transport_UnreliableDeliveriesGoAsNoNagleWhileOn()
    {
        using var lobby = new TestLobby();
        var transport = new GameObject("Transport").AddComponent<FacepunchTransport>();
        // Both unreliable kinds go out as NoNagle while the entry is on; reliable delivery is left
        // as Reliable.
        Assert.Equal(SendType.NoNagle, transport.NetworkDeliveryToSendType(NetworkDelivery.Unreliable));
        Assert.Equal(SendType.NoNagle, transport.NetworkDeliveryToSendType(NetworkDelivery.UnreliableSequenced));
        Assert.Equal(SendType.Reliable, transport.NetworkDeliveryToSendType(NetworkDelivery.Reliable));

        using (Host.Setting(Plugin.DisableTransportNagle, false))
        {
            Assert.Equal(SendType.Unreliable, transport.NetworkDeliveryToSendType(NetworkDelivery.Unreliable));
        }
    }
}
