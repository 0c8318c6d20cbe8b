/*
 * Wraps OccludeAudio.Update on player voice sources with a Harmony prefix and postfix. The prefix
 * saves the low-pass cutoff from before Update runs and hands it to the postfix through Harmony's
 * __state. Where the postfix acts, it eases from that saved value toward its own target: the
 * configured clear cutoff, or a blend with the vanilla wall muffle. Voice sources are identified
 * once per instance through a weak-keyed cache.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace BetterVoice.Patches;

internal static class AudioFilterPatches
{
    /// <summary>
    /// Keys are held weakly, so a cached flag goes away with its OccludeAudio, and GetComponent
    /// runs at most once per live instance.
    /// </summary>
    private static readonly ConditionalWeakTable<OccludeAudio, CachedVoiceFlags> VoiceCache = new();
    internal static void ApplyPatches(Harmony harmony)
    {
        MethodInfo update = AccessTools.Method(typeof(OccludeAudio), "Update");
        if (update != null)
        {
            harmony.Patch(
                original: update,
                prefix: new HarmonyMethod(typeof(AudioFilterPatches), nameof(OccludeAudioUpdatePrefix)),
                postfix: new HarmonyMethod(typeof(AudioFilterPatches), nameof(OccludeAudioUpdatePostfix)));
        }
    }

    private static bool IsPlayerVoice(OccludeAudio instance)
    {
        if (VoiceCache.TryGetValue(instance, out CachedVoiceFlags flags)) return flags.IsPlayerVoice;
        bool isVoice = instance.GetComponent<PlayerVoiceIngameSettings>() != null;
        VoiceCache.Add(instance, new CachedVoiceFlags { IsPlayerVoice = isVoice });
        return isVoice;
    }

    private static readonly AccessTools.FieldRef<OccludeAudio, AudioLowPassFilter> LowPassFilterRef = AccessTools.FieldRefAccess<OccludeAudio, AudioLowPassFilter>("lowPassFilter");
    private static readonly AccessTools.FieldRef<OccludeAudio, AudioReverbFilter> ReverbFilterRef = AccessTools.FieldRefAccess<OccludeAudio, AudioReverbFilter>("reverbFilter");
    private static readonly AccessTools.FieldRef<OccludeAudio, bool> OccludedRef = AccessTools.FieldRefAccess<OccludeAudio, bool>("occluded");
    private static readonly AccessTools.FieldRef<OccludeAudio, AudioSource> ThisAudioRef = AccessTools.FieldRefAccess<OccludeAudio, AudioSource>("thisAudio");

    /// <summary>
    /// __state stays -1 unless this is a player voice with a low-pass filter, and the postfix
    /// treats any negative value as "do nothing".
    /// </summary>
    private static void OccludeAudioUpdatePrefix(OccludeAudio __instance, out float __state)
    {
        __state = -1f;
        if (__instance == null || !IsPlayerVoice(__instance)) return;

        AudioLowPassFilter lpf = LowPassFilterRef(__instance);
        if (lpf != null) __state = lpf.cutoffFrequency;
    }

    private static void OccludeAudioUpdatePostfix(OccludeAudio __instance, float __state)
    {
        if (__instance == null || __state < 0f || !IsPlayerVoice(__instance)) return;

        AudioSource audioSource = ThisAudioRef(__instance);
        // Virtual sources are not being rendered by Unity's audio engine, so their filters are
        // left alone.
        if (audioSource != null && audioSource.isVirtual) return;

        if (Plugin.DisableFacilityVoiceReverb.Value && __instance.useReverb)
        {
            AudioReverbFilter reverb = ReverbFilterRef(__instance);
            if (reverb != null) reverb.enabled = false;
        }

        // Reverb is handled before this return, so DisableFacilityVoiceReverb still applies while
        // something else overrides the low-pass.
        if (__instance.overridingLowPass) return;

        AudioLowPassFilter lowPass = LowPassFilterRef(__instance);
        if (lowPass == null) return;

        float clearCutoff = Plugin.ClearVoiceHighCutoffHz.Value;

        // Unoccluded: restore to the configured clear cutoff (default full hi-fi 20kHz)
        if (!OccludedRef(__instance))
        {
            // At or below 10001 Hz, the cutoff Update set stays. Above it, each frame moves
            // Time.deltaTime × 8 of the way, about 13% at 60 fps.
            if (clearCutoff > 10001f)
            {
                lowPass.cutoffFrequency = Mathf.Lerp(__state, clearCutoff, Time.deltaTime * 8f);
            }
            return;
        }

        // Occluded by geometry: blend muffle strength toward WallOcclusionIntensity
        float intensity = Plugin.WallOcclusionIntensity.Value;
        // Intensity 1 means vanilla occlusion, so the cutoff Update computed is kept.
        if (intensity >= 0.999f) return;

        StartOfRound sor = StartOfRound.Instance;
        if (sor == null || sor.audioListener == null || audioSource == null) return;

        float range = Vector3.Distance(sor.audioListener.transform.position, __instance.transform.position)
            / Mathf.Max(0.01f, audioSource.maxDistance / 2f);

        // Example: maxDistance 50 and distance 30 give a range of 1.2, so the muffle is 2500 / 1.2
        // ≈ 2083 Hz, inside the 900–4000 clamp.
        float vanillaMuffle = range > 0.0001f
            ? Mathf.Clamp(2500f / range, 900f, 4000f)
            : 4000f;

        // With a clear cutoff of 20000, a muffle of 2083 and intensity 0.75, the target is 20000 −
        // 0.75 × 17917 ≈ 6562 Hz.
        float targetCutoff = Mathf.Lerp(clearCutoff, vanillaMuffle, intensity);
        lowPass.cutoffFrequency = Mathf.Lerp(__state, targetCutoff, Time.deltaTime * 8f);
    }

    private sealed class CachedVoiceFlags
    {
        public bool IsPlayerVoice;
    }
}
