using Netcode.Transports.Facepunch;
using Steamworks.Data;
using Unity.Netcode;
using HarmonyLib;

namespace BetterVoice.Patches
{
    /// <summary>
    /// Forces NoNagle sends for unreliable deliveries so small frame-by-frame
    /// Dissonance packets are not delayed by Nagle coalescing inside Steam's socket.
    /// </summary>
    internal static class TransportPatches
    {
        internal static void ApplyPatches(Harmony harmony)
        {
            var conversion = AccessTools.Method(
                typeof(FacepunchTransport), "NetworkDeliveryToSendType", new[] { typeof(NetworkDelivery) });
            if (conversion != null)
            {
                harmony.Patch(conversion,
                    postfix: new HarmonyMethod(typeof(TransportPatches), nameof(NetworkDeliveryToSendTypePostfix)));
                // Return here so the warning is logged only when the lookup failed.
                return;
            }

            Plugin.Logger.LogWarning("Could not find FacepunchTransport.NetworkDeliveryToSendType; NoNagle patch skipped.");
        }

        // Runs on every NetworkDelivery -> SendType conversion, not just voice; only the
        // unreliable deliveries are changed, so reliable traffic keeps its send type.
        private static void NetworkDeliveryToSendTypePostfix(NetworkDelivery delivery, ref SendType __result)
        {
            // Read on each call, so toggling the setting affects the next conversion without
            // repatching.
            if (!Plugin.DisableTransportNagle.Value)
                return;

            // Both unreliable kinds are mapped to NoNagle. All other deliveries keep the
            // transport's result.
            if (delivery == NetworkDelivery.Unreliable || delivery == NetworkDelivery.UnreliableSequenced)
            {
                __result = SendType.NoNagle;
            }
        }
    }
}
