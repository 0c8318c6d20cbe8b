/*
 * Steers Dissonance's Opus voice encoding toward the configured bitrate, frame size, FEC and
 * packet-loss values. Harmony patches cover four points: the encoder's target-bitrate lookup, its
 * constructor, its PacketLoss setter and the codec settings loader's Start. Each constructed
 * encoder is tracked by weak reference, so later config changes, through ApplyLiveVoiceSettings,
 * can push bitrate, FEC and loss straight into the native encoder by reflection. Every Dissonance
 * type and member is found by name, and a missing one only disables the patches that need it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Dissonance;
using Dissonance.Audio.Capture;
using Dissonance.Config;
using HarmonyLib;

namespace BetterVoice.Patches;

internal static class AudioQualityPatches
{
    private static readonly Type OpusEncoderType =
        AccessTools.TypeByName("Dissonance.Audio.Codecs.Opus.OpusEncoder");

    private static readonly Type CodecSettingsLoaderType =
        AccessTools.TypeByName("Dissonance.CodecSettingsLoader");

    private static readonly FieldInfo OpusNativeEncoderField =
        OpusEncoderType is not null ? AccessTools.Field(OpusEncoderType, "_encoder") : null;

    /// <summary>
    /// The native encoder type is taken from the declared type of the _encoder field. If that field
    /// is missing, all three property lookups stay null and UpdateActiveOpusEncoders returns at
    /// once.
    /// </summary>
    private static readonly PropertyInfo NativeBitrateProperty =
        OpusNativeEncoderField is not null
            ? AccessTools.Property(OpusNativeEncoderField.FieldType, "Bitrate")
            : null;

    private static readonly PropertyInfo NativePacketLossProperty =
        OpusNativeEncoderField is not null
            ? AccessTools.Property(OpusNativeEncoderField.FieldType, "PacketLoss")
            : null;

    private static readonly PropertyInfo NativeFecProperty =
        OpusNativeEncoderField is not null
            ? AccessTools.Property(OpusNativeEncoderField.FieldType, "EnableForwardErrorCorrection")
            : null;

    /// <summary>
    /// Weak references let finished encoders be collected. The list is locked on every access, and
    /// dead entries are pruned while iterating.
    /// </summary>
    private static readonly List<WeakReference<object>> ActiveEncoders = new();
    internal static void ApplyPatches(Harmony harmony)
    {
        if (OpusEncoderType is not null)
        {
            MethodInfo getTargetBitrate = AccessTools.Method(
                OpusEncoderType,
                "GetTargetBitrate",
                new[] { typeof(AudioQuality) });

            if (getTargetBitrate is not null)
            {
                harmony.Patch(
                    original: getTargetBitrate,
                    postfix: new HarmonyMethod(typeof(AudioQualityPatches), nameof(GetTargetBitratePostfix)));
            }

            // Hooking this constructor overload is how new encoders get registered for live
            // updates.
            ConstructorInfo ctor = AccessTools.Constructor(
                OpusEncoderType,
                new[] { typeof(AudioQuality), typeof(FrameSize), typeof(bool) });

            if (ctor is not null)
            {
                harmony.Patch(
                    original: ctor,
                    postfix: new HarmonyMethod(typeof(AudioQualityPatches), nameof(OpusEncoderCtorPostfix)));
            }

            MethodInfo packetLossSetter = AccessTools.PropertySetter(OpusEncoderType, "PacketLoss");
            if (packetLossSetter is not null)
            {
                harmony.Patch(
                    original: packetLossSetter,
                    prefix: new HarmonyMethod(typeof(AudioQualityPatches), nameof(SetPacketLossPrefix)));
            }
        }
        else
        {
            Plugin.Logger.LogWarning("Could not find Dissonance OpusEncoder type; bitrate/FEC patch skipped.");
        }

        if (CodecSettingsLoaderType is not null)
        {
            MethodInfo loaderStart = AccessTools.Method(CodecSettingsLoaderType, "Start");
            if (loaderStart is not null)
            {
                harmony.Patch(
                    original: loaderStart,
                    prefix: new HarmonyMethod(typeof(AudioQualityPatches), nameof(CodecSettingsLoaderStartPrefix)));
            }
        }
        else
        {
            Plugin.Logger.LogWarning("Could not find Dissonance CodecSettingsLoader type; frame size/FEC patch skipped.");
        }
    }

    /// <summary>
    /// Clamps the reported loss to 0–1. With FEC on, it then raises the loss to the floor percent,
    /// capped at 50%. With a 15% floor, 0.05 becomes 0.15, 0.30 stays 0.30 and −0.2 becomes 0.15.
    /// With FEC off, the clamped value is returned as is.
    /// </summary>
    internal static float GetEffectivePacketLoss(float measuredLoss)
    {
        float effectiveLoss = Math.Max(0f, Math.Min(1f, measuredLoss));

        if (!Plugin.ForwardErrorCorrection.Value)
        {
            return effectiveLoss;
        }

        float floor = Math.Max(0f, Math.Min(0.5f, Plugin.OpusFecPacketLossFloorPercent.Value / 100f));
        return Math.Max(effectiveLoss, floor);
    }

    /// <summary>
    /// Quality is always forced to High, and the GetTargetBitrate postfix replaces the bitrate that
    /// High maps to. If writing VoiceSettings fails, the failure is logged and tracked encoders are
    /// still updated.
    /// </summary>
    internal static void ApplyLiveVoiceSettings()
    {
        try
        {
            VoiceSettings settings = VoiceSettings.Instance;
            settings.Quality = AudioQuality.High;
            settings.FrameSize = Plugin.ToDissonanceFrameSize(Plugin.FrameSize.Value);
            settings.ForwardErrorCorrection = Plugin.ForwardErrorCorrection.Value;
            settings.DenoiseAmount = Plugin.NoiseSuppression.Value;
            settings.VadSensitivity = Plugin.VadSensitivity.Value;
            settings.BackgroundSoundRemovalEnabled = Plugin.BackgroundNoiseRemovalRNNoise.Value;
            settings.BackgroundSoundRemovalAmount = Plugin.BackgroundNoiseRemovalStrength.Value;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning("Failed to apply VoiceSettings: " + ex.Message);
        }

        UpdateActiveOpusEncoders();
    }

    internal static int GetActiveEncoderCount()
    {
        int count = 0;

        lock (ActiveEncoders)
        {
            // Walking backwards lets RemoveAt drop dead entries without skipping the next one.
            for (int i = ActiveEncoders.Count - 1; i >= 0; i--)
            {
                if (ActiveEncoders[i].TryGetTarget(out object encoder) && encoder is not null)
                {
                    count++;
                }
                else
                {
                    ActiveEncoders.RemoveAt(i);
                }
            }
        }

        return count;
    }

    private static void UpdateActiveOpusEncoders()
    {
        if (OpusNativeEncoderField is null)
            return;

        // The config value is in kbps and Opus expects bits per second, so 48 becomes 48000.
        int bitrateBps = Plugin.OpusBitrateKbps.Value * 1000;
        bool fec = Plugin.ForwardErrorCorrection.Value;
        // Passing 0 means the loss pushed here is just the FEC floor, or 0 when FEC is off.
        float packetLoss = GetEffectivePacketLoss(0f);

        lock (ActiveEncoders)
        {
            for (int i = ActiveEncoders.Count - 1; i >= 0; i--)
            {
                if (!ActiveEncoders[i].TryGetTarget(out object encoder) || encoder is null)
                {
                    ActiveEncoders.RemoveAt(i);
                    continue;
                }

                // An encoder whose native fields can no longer be read or written is dropped from
                // the list instead of being retried on every update.
                try
                {
                    object native = OpusNativeEncoderField.GetValue(encoder);
                    if (native is null)
                        continue;

                    NativeBitrateProperty?.SetValue(native, bitrateBps);
                    NativeFecProperty?.SetValue(native, fec);
                    NativePacketLossProperty?.SetValue(native, packetLoss);
                }
                catch
                {
                    ActiveEncoders.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Puts the configured values into VoiceSettings before the loader's own Start runs.
    /// </summary>
    private static void CodecSettingsLoaderStartPrefix()
    {
        ApplyLiveVoiceSettings();
    }

    private static void GetTargetBitratePostfix(ref int __result)
    {
        // Overrides whatever Dissonance picked for the quality level, so the AudioQuality argument
        // has no effect on the result.
        __result = Plugin.OpusBitrateKbps.Value * 1000;
    }

    private static void SetPacketLossPrefix(ref float value)
    {
        // Rewrites the argument in place, so while FEC is enabled the setter never receives less
        // than the floor.
        value = GetEffectivePacketLoss(value);
    }

    private static void OpusEncoderCtorPostfix(object __instance)
    {
        if (__instance is null)
            return;

        lock (ActiveEncoders)
        {
            ActiveEncoders.Add(new WeakReference<object>(__instance));
        }

        // A new encoder gets the current settings at once instead of waiting for a config change.
        // The same pass also refreshes every other tracked encoder.
        UpdateActiveOpusEncoders();
    }
}
