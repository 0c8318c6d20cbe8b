/*
 * Routes Dissonance voice traffic over a Steam P2P path by attaching Harmony hooks to the NFGO
 * client and the game's network manager. The Connect and session-assignment postfixes create the
 * SteamP2PVoiceManager and give it the client and its session values. The disconnect prefix and
 * the lobby-leave postfixes tell the manager to tear down. The two send prefixes offer each
 * outgoing packet to the manager first, and let Dissonance's own send run only when the manager
 * declines or does not exist. A hook whose target method cannot be found is skipped silently, and
 * the other hooks still apply.
 */
using System;
using System.Collections.Generic;
using BetterVoice.Networking;
using Dissonance;
using Dissonance.Integrations.Unity_NFGO;
using Dissonance.Networking;
using HarmonyLib;
using UnityEngine;

namespace BetterVoice.Patches
{
    /// <summary>
    /// Hooks Dissonance's NFGO client transport lifecycle and prepends the Steam P2P mesh path onto
    /// its existing unreliable/reliable send dispatch.
    /// All patching here is prefix/postfix only, never transpiler-based.
    /// </summary>
    internal static class DissonanceP2PPatches
    {
        /// <summary>
        /// Closed generic base of NfgoClient; the session and send methods are looked up on it,
        /// which is why their patch methods receive __instance as object and type-check it.
        /// </summary>
        private static readonly Type BaseClientType = typeof(BaseClient<NfgoServer, NfgoClient, NfgoConn>);

        internal static void ApplyPatches(Harmony harmony)
        {
            var connectMethod = AccessTools.Method(typeof(NfgoClient), nameof(NfgoClient.Connect));
            if (connectMethod != null)
            {
                harmony.Patch(connectMethod,
                    postfix: new HarmonyMethod(typeof(DissonanceP2PPatches), nameof(NfgoClientConnectPostfix)));
            }

            var disconnectMethod = AccessTools.Method(typeof(NfgoClient), nameof(NfgoClient.Disconnect));
            if (disconnectMethod != null)
            {
                harmony.Patch(disconnectMethod,
                    prefix: new HarmonyMethod(typeof(DissonanceP2PPatches), nameof(NfgoClientDisconnectPrefix)));
            }

            // Looked up by exact parameter types, so if the signature differs the lookup returns
            // null and this hook is simply not applied.
            var sessionIdMethod = AccessTools.Method(
                BaseClientType, "OnServerAssignedSessionId", new Type[] { typeof(uint), typeof(ushort) });
            if (sessionIdMethod != null)
            {
                harmony.Patch(sessionIdMethod,
                    postfix: new HarmonyMethod(typeof(DissonanceP2PPatches), nameof(OnServerAssignedSessionIdPostfix)));
            }

            var sendUnreliableMethod = AccessTools.Method(
                BaseClientType, "SendUnreliableP2P", new Type[] { typeof(List<ClientInfo<NfgoConn?>>), typeof(ArraySegment<byte>) });
            if (sendUnreliableMethod != null)
            {
                harmony.Patch(sendUnreliableMethod,
                    prefix: new HarmonyMethod(typeof(DissonanceP2PPatches), nameof(SendUnreliableP2PPrefix)));
            }

            var sendReliableMethod = AccessTools.Method(
                BaseClientType, "SendReliableP2P", new Type[] { typeof(List<ClientInfo<NfgoConn?>>), typeof(ArraySegment<byte>) });
            if (sendReliableMethod != null)
            {
                harmony.Patch(sendReliableMethod,
                    prefix: new HarmonyMethod(typeof(DissonanceP2PPatches), nameof(SendReliableP2PPrefix)));
            }

            var startDisconnectMethod = AccessTools.Method(typeof(GameNetworkManager), nameof(GameNetworkManager.StartDisconnect));
            if (startDisconnectMethod != null)
            {
                harmony.Patch(startDisconnectMethod,
                    postfix: new HarmonyMethod(typeof(DissonanceP2PPatches), nameof(StartDisconnectPostfix)));
            }

            var disconnectManagerMethod = AccessTools.Method(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect));
            if (disconnectManagerMethod != null)
            {
                harmony.Patch(disconnectManagerMethod,
                    postfix: new HarmonyMethod(typeof(DissonanceP2PPatches), nameof(StartDisconnectPostfix)));
            }
        }

        private static void NfgoClientConnectPostfix(NfgoClient __instance)
        {
            SteamP2PVoiceManager.EnsureInitialized();
            SteamP2PVoiceManager.Instance?.OnClientConnected(__instance);
        }

        /// <summary>
        /// A prefix, so the manager is notified before the body of NfgoClient.Disconnect runs.
        /// </summary>
        private static void NfgoClientDisconnectPrefix(NfgoClient __instance)
        {
            SteamP2PVoiceManager.Instance?.OnClientDisconnected(__instance);
        }

        private static void OnServerAssignedSessionIdPostfix(object __instance, uint session, ushort id)
        {
            if (__instance is not NfgoClient client)
                return;

            // EnsureInitialized is called here too, so the session can be recorded even when the
            // Connect postfix has not created the manager.
            SteamP2PVoiceManager.EnsureInitialized();
            SteamP2PVoiceManager.Instance?.SetDissonanceSession(client, session, id);
        }

        private static bool SendUnreliableP2PPrefix(object __instance, List<ClientInfo<NfgoConn?>> destinations, ArraySegment<byte> packet)
        {
            if (__instance is not NfgoClient client)
                return true;

            var p2p = SteamP2PVoiceManager.Instance;
            // Harmony skips the original when a prefix returns false, so the NFGO unreliable send
            // runs only if there is no manager or TrySendP2P returns false. A packet that
            // TrySendP2P reports as sent is not also passed to the original send.
            return p2p == null || !p2p.TrySendP2P(client, destinations, packet, reliable: false);
        }

        private static bool SendReliableP2PPrefix(object __instance, List<ClientInfo<NfgoConn?>> destinations, ArraySegment<byte> packet)
        {
            if (__instance is not NfgoClient client)
                return true;

            var p2p = SteamP2PVoiceManager.Instance;
            // Same rule as the unreliable path, with reliable: true passed through to the manager.
            return p2p == null || !p2p.TrySendP2P(client, destinations, packet, reliable: true);
        }

        /// <summary>
        /// Shared postfix for both GameNetworkManager.StartDisconnect and Disconnect, so a session
        /// that goes through both calls notifies the manager once per call.
        /// </summary>
        private static void StartDisconnectPostfix()
        {
            SteamP2PVoiceManager.Instance?.OnLobbyLeftOrDisconnected();
        }
    }
}
