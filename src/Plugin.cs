/*
 * BepInEx entry point: it binds every setting, links config changes to live updates and installs
 * the Harmony patch groups. Awake runs in a fixed order. The logger is published first because
 * other classes log through Plugin.Logger. Settings are bound next, before anything reads them,
 * and config-menu registration follows only when that plugin is loaded. Diagnostics and the Steam
 * P2P manager are set up before the patch groups are applied. The static ConfigEntry properties
 * are the state every patch class reads, and each is assigned once in BindConfig.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dissonance;
using Dissonance.Audio.Capture;
using Dissonance.Audio.Codecs;
using Dissonance.Audio.Playback;
using Dissonance.Config;
using Dissonance.Networking;
using HarmonyLib;
using UnityEngine;

namespace BetterVoice;

/// <summary>
/// A soft dependency lets this plugin load with or without the config-menu plugin, while making
/// BepInEx load that plugin first when it is present.
/// </summary>
[BepInPlugin("BetterVoice", "BetterVoice", "1.1.1")]
[BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Shared by the dependency attribute and the runtime presence check in Awake, so the two
    /// cannot drift apart.
    /// </summary>
    internal const string LethalConfigGuid = "ainavt.lc.lethalconfig";

    /// <summary>
    /// Every patch group receives this instance, and Awake later counts the methods it patched.
    /// </summary>
    private Harmony _harmony;

    /// <summary>
    /// Static so that patch classes, which hold no plugin instance, can log. It stays null until
    /// Awake assigns it.
    /// </summary>
    internal static ManualLogSource Logger { get; private set; }
    /// <summary>
    /// All of these stay null until BindConfig assigns them, so no patch or handler may read them
    /// before Awake has run.
    /// </summary>
    internal static ConfigEntry<int> OpusBitrateKbps { get; private set; }
    internal static ConfigEntry<VoiceFrameSizeOption> FrameSize { get; private set; }
    internal static ConfigEntry<bool> ForwardErrorCorrection { get; private set; }
    internal static ConfigEntry<int> OpusFecPacketLossFloorPercent { get; private set; }
    internal static ConfigEntry<NoiseSuppressionLevels> NoiseSuppression { get; private set; }
    internal static ConfigEntry<VadSensitivityLevels> VadSensitivity { get; private set; }
    internal static ConfigEntry<int> VoiceActivationHangTimeMs { get; private set; }
    internal static ConfigEntry<bool> BackgroundNoiseRemovalRNNoise { get; private set; }
    internal static ConfigEntry<float> BackgroundNoiseRemovalStrength { get; private set; }

    internal static ConfigEntry<float> ClearVoiceHighCutoffHz { get; private set; }
    internal static ConfigEntry<float> WallOcclusionIntensity { get; private set; }
    internal static ConfigEntry<bool> DisableFacilityVoiceReverb { get; private set; }

    internal static ConfigEntry<bool> FixVoiceBindingAndRejoin { get; private set; }
    internal static ConfigEntry<bool> PreventHitchMicReset { get; private set; }
    internal static ConfigEntry<bool> DisableTransportNagle { get; private set; }
    internal static ConfigEntry<int> MinJitterBufferMs { get; private set; }

    internal static ConfigEntry<bool> EnableSteamP2PVoice { get; private set; }
    internal static ConfigEntry<int> P2PVirtualPort { get; private set; }
    internal static ConfigEntry<bool> P2PImmediateSend { get; private set; }
    internal static ConfigEntry<bool> LogP2PEvents { get; private set; }

    internal static ConfigEntry<bool> EnableDissonanceWarnings { get; private set; }
    internal static ConfigEntry<int> PeriodicVoiceStatsIntervalSec { get; private set; }

    private void Awake()
    {
        Logger = base.Logger;

        BindConfig();

        // Checked first so LethalConfigCompat is only touched when the optional plugin is
        // installed. A failure there is logged and does not stop loading.
        if (Chainloader.PluginInfos.ContainsKey(LethalConfigGuid))
        {
            try
            {
                LethalConfigCompat.Register();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to register LethalConfig entries: " + ex.Message);
            }
        }

        Diagnostics.VoiceDiagnostics.ApplyDissonanceLogLevels();
        Networking.SteamP2PVoiceManager.EnsureInitialized();

        _harmony = new Harmony("BetterVoice");
        // The audio quality, filter and capture groups look up their targets by name and skip any
        // they cannot find, so one missing target does not block the other groups.
        Patches.AudioQualityPatches.ApplyPatches(_harmony);
        Patches.PlaybackPatches.ApplyPatches(_harmony);
        Patches.AudioFilterPatches.ApplyPatches(_harmony);
        Patches.CapturePatches.ApplyPatches(_harmony);
        Patches.TransportPatches.ApplyPatches(_harmony);
        Patches.VoiceBindingPatches.ApplyPatches(_harmony);
        Patches.DissonanceP2PPatches.ApplyPatches(_harmony);

        // The count covers every group, so a lower number than usual shows that some targets were
        // not found and skipped.
        int patchCount = 0;
        foreach (MethodBase m in _harmony.GetPatchedMethods())
        {
            patchCount++;
            Logger.LogDebug("Patched: " + m.DeclaringType?.Name + "." + m.Name);
        }

        Logger.LogInfo($"BetterVoice v1.1.1 loaded ({patchCount} patched methods).");
    }

    /// <summary>
    /// Section names carry numeric prefixes so the sections sort in the intended order.
    /// </summary>
    private void BindConfig()
    {
        // AcceptableValueRange makes BepInEx clamp out-of-range values, so readers of
        // OpusBitrateKbps can rely on 16–96.
        OpusBitrateKbps = Config.Bind(
            "1. Audio Quality",
            "OpusBitrateKbps",
            48,
            new ConfigDescription(
                "Outgoing Opus voice bitrate in kbps (Vanilla Medium = 17, High = 24). Takes effect immediately and is compatible with vanilla players.",
                new AcceptableValueRange<int>(16, 96)));

        FrameSize = Config.Bind(
            "1. Audio Quality",
            "FrameSize",
            VoiceFrameSizeOption.Small_20ms,
            "Opus frame duration. Smaller frames (20ms) reduce voice latency compared to vanilla (40ms). Applies when joining or hosting a lobby.");

        ForwardErrorCorrection = Config.Bind(
            "1. Audio Quality",
            "ForwardErrorCorrection",
            true,
            "Enables Opus in-band Forward Error Correction (FEC) to reconstruct lost voice packets without audible holes.");

        // Stored as a percent. GetEffectivePacketLoss divides it by 100 and caps it at 0.5, so the
        // default of 15 becomes a 0.15 loss floor.
        OpusFecPacketLossFloorPercent = Config.Bind(
            "1. Audio Quality",
            "OpusFecPacketLossFloorPercent",
            15,
            new ConfigDescription(
                "Minimum expected packet loss (%) passed to Opus so in-band FEC stays active even when your own incoming loss is 0%. Helps eliminate holes for listeners on lossy Wi-Fi/relays.",
                new AcceptableValueRange<int>(0, 50)));

        NoiseSuppression = Config.Bind(
            "1. Audio Quality",
            "NoiseSuppression",
            NoiseSuppressionLevels.Low,
            "WebRTC microphone noise suppression level. Lower or disable if your voice sounds robotic.");

        VadSensitivity = Config.Bind(
            "1. Audio Quality",
            "VadSensitivity",
            VadSensitivityLevels.MediumSensitivity,
            "Voice Activity Detection aggressiveness. Lower keeps the mic open more easily for quiet voices; higher rejects more background noise.");

        VoiceActivationHangTimeMs = Config.Bind(
            "1. Audio Quality",
            "VoiceActivationHangTimeMs",
            350,
            new ConfigDescription(
                "How long (ms) Voice Activation stays open after speech pauses before closing the channel (Vanilla = 150ms). Higher prevents words/sentences from getting chopped.",
                new AcceptableValueRange<int>(150, 1000)));

        BackgroundNoiseRemovalRNNoise = Config.Bind(
            "1. Audio Quality",
            "BackgroundNoiseRemovalRNNoise",
            false,
            "Enables Dissonance's built-in RNNoise neural background sound suppression (fans, keyboard noise).");

        BackgroundNoiseRemovalStrength = Config.Bind(
            "1. Audio Quality",
            "BackgroundNoiseRemovalStrength",
            0.65f,
            new ConfigDescription(
                "Wet mix for RNNoise background removal when enabled (0 = bypass, 1 = full suppression).",
                new AcceptableValueRange<float>(0f, 1f)));

        // AudioFilterPatches applies this to unoccluded voices only when it is above 10001 Hz, so
        // a setting of 10000 keeps Update's own cutoff there. It is still the clear end of the
        // occluded blend.
        ClearVoiceHighCutoffHz = Config.Bind(
            "2. Filters & Immersion",
            "ClearVoiceHighCutoffHz",
            20000f,
            new ConfigDescription(
                "Low-pass filter cutoff frequency (Hz) for unoccluded nearby player voices (Vanilla = 10000 Hz).",
                new AcceptableValueRange<float>(10000f, 22000f)));

        // Used as the Lerp weight between the clear cutoff and the distance-based muffle. At 0.999
        // or more, the occluded cutoff from Update is left untouched.
        WallOcclusionIntensity = Config.Bind(
            "2. Filters & Immersion",
            "WallOcclusionIntensity",
            0.75f,
            new ConfigDescription(
                "How strongly walls/geometry muffle voices (1.0 = vanilla occlusion, 0.0 = no wall muffling).",
                new AcceptableValueRange<float>(0f, 1f)));

        DisableFacilityVoiceReverb = Config.Bind(
            "2. Filters & Immersion",
            "DisableFacilityVoiceReverb",
            false,
            "Disables the indoor AudioReverbFilter on player voices inside the facility.");

        FixVoiceBindingAndRejoin = Config.Bind(
            "3. Stability & Binding Fixes",
            "FixVoiceBindingAndRejoin",
            true,
            "Fixes StartOfRound's 12-second voice delay, playback object linking skip bug, and stale disconnect references that leave random players unheard.");

        PreventHitchMicReset = Config.Bind(
            "3. Stability & Binding Fixes",
            "PreventHitchMicReset",
            true,
            "Prevents Dissonance's FrameSkipDetector from resetting your microphone capture during FPS hitches or level loading (< 2s stalls).");

        DisableTransportNagle = Config.Bind(
            "3. Stability & Binding Fixes",
            "DisableTransportNagle",
            true,
            "Forces FacepunchTransport to flush unreliable Netcode/voice packets with SendType.NoNagle instead of buffering them.");

        MinJitterBufferMs = Config.Bind(
            "3. Stability & Binding Fixes",
            "MinJitterBufferMs",
            80,
            new ConfigDescription(
                "Minimum playback jitter buffer (ms) before playing a remote speaker's stream. Prevents brief network/FPS jitter from causing audio holes and gives Opus FEC room to recover lost packets.",
                new AcceptableValueRange<int>(30, 250)));

        EnableSteamP2PVoice = Config.Bind(
            "4. Steam P2P Voice",
            "EnableSteamP2PVoice",
            true,
            "Uses Valve's Steam Datagram Relay (SteamNetworkingSockets) to send voice directly between modded peers in the lobby (no external server). Automatically falls back to the vanilla host relay for unmodded players.");

        P2PVirtualPort = Config.Bind(
            "4. Steam P2P Voice",
            "P2PVirtualPort",
            77,
            new ConfigDescription(
                "SteamNetworkingSockets virtual port for direct P2P voice (vanilla Netcode uses 0). Modded peers must match.",
                new AcceptableValueRange<int>(1, 255)));

        P2PImmediateSend = Config.Bind(
            "4. Steam P2P Voice",
            "P2PImmediateSend",
            false,
            "Adds SendType.NoDelay on top of NoNagle for P2P voice. Leave FALSE for best stability (NoDelay drops packets during Steam SDR relay handoffs).");

        LogP2PEvents = Config.Bind(
            "4. Steam P2P Voice",
            "LogP2PEvents",
            false,
            "Logs Steam P2P peer connections, handshakes, and fallback status to the BepInEx console.");

        EnableDissonanceWarnings = Config.Bind(
            "5. Diagnostics",
            "EnableDissonanceWarnings",
            false,
            "Enables Dissonance's internal warnings (late packets, playback desync, oversized buffers, mic stops) in BepInEx LogOutput.log.");

        // 0 turns the periodic snapshot off, and BepInEx clamps anything above 60.
        PeriodicVoiceStatsIntervalSec = Config.Bind(
            "5. Diagnostics",
            "PeriodicVoiceStatsIntervalSec",
            0,
            new ConfigDescription(
                "Logs a per-player voice health snapshot (P2P ping/quality, packet loss, jitter, binding state) every N seconds (0 = disabled).",
                new AcceptableValueRange<int>(0, 60)));

        // Each audio setting re-runs ApplyLiveVoiceSettings, which rewrites VoiceSettings and then
        // pushes bitrate, FEC and loss to the tracked encoders.
        OpusBitrateKbps.SettingChanged += (_, _) => Patches.AudioQualityPatches.ApplyLiveVoiceSettings();
        FrameSize.SettingChanged += (_, _) => Patches.AudioQualityPatches.ApplyLiveVoiceSettings();
        ForwardErrorCorrection.SettingChanged += (_, _) => Patches.AudioQualityPatches.ApplyLiveVoiceSettings();
        OpusFecPacketLossFloorPercent.SettingChanged += (_, _) => Patches.AudioQualityPatches.ApplyLiveVoiceSettings();
        NoiseSuppression.SettingChanged += (_, _) => Patches.AudioQualityPatches.ApplyLiveVoiceSettings();
        VadSensitivity.SettingChanged += (_, _) => Patches.AudioQualityPatches.ApplyLiveVoiceSettings();
        BackgroundNoiseRemovalRNNoise.SettingChanged += (_, _) => Patches.AudioQualityPatches.ApplyLiveVoiceSettings();
        BackgroundNoiseRemovalStrength.SettingChanged += (_, _) => Patches.AudioQualityPatches.ApplyLiveVoiceSettings();

        // Instance can be null before the P2P manager exists, and the null-conditional call turns
        // such early changes into no-ops.
        EnableSteamP2PVoice.SettingChanged += (_, _) =>
            Networking.SteamP2PVoiceManager.Instance?.OnConfigChanged();
        P2PVirtualPort.SettingChanged += (_, _) =>
            Networking.SteamP2PVoiceManager.Instance?.OnPortChanged();
        EnableDissonanceWarnings.SettingChanged += (_, _) =>
            Diagnostics.VoiceDiagnostics.ApplyDissonanceLogLevels();
    }

    /// <summary>
    /// Any value outside the four named options falls back to Small, the 20 ms size that is also
    /// the config default.
    /// </summary>
    internal static FrameSize ToDissonanceFrameSize(VoiceFrameSizeOption option)
    {
        return option switch
        {
            VoiceFrameSizeOption.Tiny_10ms => Dissonance.FrameSize.Tiny,
            VoiceFrameSizeOption.Small_20ms => Dissonance.FrameSize.Small,
            VoiceFrameSizeOption.Medium_40ms_Vanilla => Dissonance.FrameSize.Medium,
            VoiceFrameSizeOption.Large_60ms => Dissonance.FrameSize.Large,
            _ => Dissonance.FrameSize.Small,
        };
    }
}
