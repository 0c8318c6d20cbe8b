using System;
using System.Reflection;
using HarmonyLib;

namespace BetterVoice.Patches;

internal static class CapturePatches
{
    /// <summary>
    /// Resolved by name. If it is absent, the hitch patch is skipped with a warning.
    /// </summary>
    private static readonly Type FrameSkipDetectorType =
        AccessTools.TypeByName("Dissonance.FrameSkipDetector");
    internal static void ApplyPatches(Harmony harmony)
    {
        if (FrameSkipDetectorType is null)
        {
            Plugin.Logger.LogWarning("Could not find Dissonance.FrameSkipDetector; hitch mic-reset patch skipped.");
            return;
        }

        // Only the IsFrameSkip(float) overload is patched. If it is not found, nothing is patched
        // and no warning is logged.
        MethodInfo isFrameSkip = AccessTools.Method(FrameSkipDetectorType, "IsFrameSkip", new[] { typeof(float) });
        if (isFrameSkip is not null)
        {
            harmony.Patch(
                original: isFrameSkip,
                prefix: new HarmonyMethod(typeof(CapturePatches), nameof(IsFrameSkipPrefix)));
        }
    }

    /// <summary>
    /// Reports no frame skip for stalls shorter than two seconds, so FPS hitches and level
    /// loading do not make Dissonance reset the microphone capture. Returning false skips the
    /// original detector; longer stalls (deltaTime >= 2s) still run it.
    /// </summary>
    private static bool IsFrameSkipPrefix(float deltaTime, ref bool __result)
    {
        if (Plugin.PreventHitchMicReset.Value && deltaTime < 2.0f)
        {
            __result = false;
            return false;
        }

        return true;
    }
}
