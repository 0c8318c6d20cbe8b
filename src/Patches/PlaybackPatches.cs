/*
 * Adjusts Dissonance playback timing through two Harmony hooks driven by plugin config values,
 * which are read on every call. A postfix raises the jitter-buffer delay that SpeechSession
 * reports. A prefix on VoiceBroadcastTrigger.Update rewrites its activation fader's fade-out each
 * frame, before Update runs. A missing target is logged as a warning, and that hook is skipped.
 */
using System;
using Dissonance;
using Dissonance.Audio.Playback;
using HarmonyLib;
using UnityEngine;

namespace BetterVoice.Patches
{
    /// <summary>
    /// Keeps Dissonance's adaptive jitter buffer from collapsing below a configured minimum:
    /// (a) a postfix floors SpeechSession.Delay's reported value at the configured minimum (capped at 750ms), and
    /// (b) a prefix pins the voice activation fade-out (hang time) of every broadcast trigger
    /// to the configured value.
    /// </summary>
    internal static class PlaybackPatches
    {
        internal static void ApplyPatches(Harmony harmony)
        {
            var delayGetter = AccessTools.PropertyGetter(typeof(SpeechSession), nameof(SpeechSession.Delay));
            if (delayGetter != null)
            {
                harmony.Patch(delayGetter,
                    postfix: new HarmonyMethod(typeof(PlaybackPatches), nameof(SpeechSessionDelayPostfix)));
            }
            else
            {
                Plugin.Logger.LogWarning("Could not find SpeechSession.Delay getter; jitter buffer floor patch skipped.");
            }

            var triggerUpdate = AccessTools.Method(typeof(VoiceBroadcastTrigger), "Update");
            if (triggerUpdate != null)
            {
                harmony.Patch(triggerUpdate,
                    prefix: new HarmonyMethod(typeof(PlaybackPatches), nameof(VoiceBroadcastTriggerUpdatePrefix)));
            }
            else
            {
                Plugin.Logger.LogWarning("Could not find VoiceBroadcastTrigger.Update; VAD hang-time patch skipped.");
            }
        }

        /// <summary>
        /// Example: a configured minimum of 100 and a reported delay of 40 ms gives 100 ms. A
        /// configured 1000 is clamped to 750, and a reported 900 ms is left as it is, because the
        /// floor only raises. A zero or negative setting disables the floor.
        /// </summary>
        private static void SpeechSessionDelayPostfix(ref TimeSpan __result)
        {
            int minimumMs = Plugin.MinJitterBufferMs.Value;
            if (minimumMs <= 0)
                return;

            double floorMs = Math.Min(750, minimumMs);
            if (__result.TotalMilliseconds < floorMs)
            {
                __result = TimeSpan.FromMilliseconds(floorMs);
            }
        }

        private static void VoiceBroadcastTriggerUpdatePrefix(VoiceBroadcastTrigger __instance)
        {
            if (__instance == null || __instance.ActivationFader == null)
                return;

            int hangTimeMs = Plugin.VoiceActivationHangTimeMs.Value;
            // Configured values under 150 ms leave the trigger's own fade-out untouched.
            if (hangTimeMs < 150)
                return;

            var desired = TimeSpan.FromMilliseconds(hangTimeMs);
            // Writes only on change, so a fader that already matches is not reassigned every
            // frame.
            if (__instance.ActivationFader.FadeOut != desired)
            {
                __instance.ActivationFader.FadeOut = desired;
            }
        }
    }
}
