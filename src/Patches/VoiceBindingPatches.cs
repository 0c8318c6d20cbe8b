/*
 * Rebinds each player's voice playback objects to the matching remote voice by comparing
 * Dissonance player IDs, and keeps retrying until every remote player is bound. With
 * FixVoiceBindingAndRejoin on, a prefix replaces the game's RefreshPlayerVoicePlaybackObjects and
 * does the matching itself. Postfixes on Dissonance join and NFGO tracking start, plus a prefix on
 * the delayed effects update, call that refresh and then UpdatePlayerVoiceEffects. A disconnect
 * postfix clears the departed slot's bindings. A LateUpdate postfix watches for unbound remote
 * players and changes the game's voice-update interval to request another pass. With the config
 * off, each hook returns without acting.
 */
using Dissonance;
using Dissonance.Audio.Playback;
using Dissonance.Integrations.Unity_NFGO;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BetterVoice.Patches
{
    internal static class VoiceBindingPatches
    {
        internal static void ApplyPatches(Harmony harmony)
        {
            TryPatchPrefix(harmony, typeof(StartOfRound), nameof(StartOfRound.RefreshPlayerVoicePlaybackObjects), nameof(RefreshPlayerVoicePlaybackObjectsPrefix));
            TryPatchPostfix(harmony, typeof(StartOfRound), nameof(StartOfRound.OnPlayerDC), nameof(OnPlayerDCPostfix));
            TryPatchPostfix(harmony, typeof(StartOfRound), "LateUpdate", nameof(StartOfRoundLateUpdatePostfix));
            TryPatchPrefix(harmony, typeof(StartOfRound), "UpdatePlayerVoiceEffectsOnDelay", nameof(UpdateEffectsOnDelayPrefix));
            TryPatchPostfix(harmony, typeof(NfgoPlayer), "StartTracking", nameof(NfgoPlayerStartTrackingPostfix));
            TryPatchPostfix(harmony, typeof(NfgoPlayerModified), "StartTracking", nameof(NfgoPlayerStartTrackingPostfix));
            TryPatchPostfix(harmony, typeof(DissonanceComms), "Net_PlayerJoined", nameof(DissonancePlayerJoinedPostfix));
        }

        /// <summary>
        /// Unlike PlaybackPatches, a method that cannot be found is skipped here without a log
        /// entry.
        /// </summary>
        private static void TryPatchPrefix(Harmony harmony, System.Type type, string methodName, string patchName)
        {
            var method = AccessTools.Method(type, methodName);
            if (method != null)
            {
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(VoiceBindingPatches), patchName));
            }
        }

        private static void TryPatchPostfix(Harmony harmony, System.Type type, string methodName, string patchName)
        {
            var method = AccessTools.Method(type, methodName);
            if (method != null)
            {
                harmony.Patch(method,
                    postfix: new HarmonyMethod(typeof(VoiceBindingPatches), patchName));
            }
        }

        /// <summary>
        /// Cached accessor for StartOfRound's updatePlayerVoiceInterval field; the LateUpdate
        /// postfix both reads and writes it through this reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<StartOfRound, float> UpdateVoiceIntervalRef =
            AccessTools.FieldRefAccess<StartOfRound, float>("updatePlayerVoiceInterval");

        /// <summary>
        /// Unscaled-time timestamp before which the LateUpdate postfix will not request another
        /// refresh; it is static, so every StartOfRound instance shares it.
        /// </summary>
        private static float _nextUnboundRefreshTime;

        /// <summary>
        /// Returns false in every enabled case, so the game's own refresh never runs while the fix
        /// is on. This includes the case with no local player yet, where nothing is bound.
        /// </summary>
        private static bool RefreshPlayerVoicePlaybackObjectsPrefix(StartOfRound __instance)
        {
            if (!Plugin.FixVoiceBindingAndRejoin.Value)
                return true;

            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null)
                return false;

            // Found once per refresh and scanned for every player; the search includes inactive
            // objects, but the isActiveAndEnabled check below drops them.
            var voiceSettingsPool = Object.FindObjectsOfType<PlayerVoiceIngameSettings>(true);

            foreach (var player in __instance.allPlayerScripts)
            {
                // Only controlled or dead slots are bound; other slots keep whatever they held.
                if (player == null || !(player.isPlayerControlled || player.isPlayerDead))
                    continue;

                string playerId = player.gameObject.GetComponentInChildren<Dissonance.IDissonancePlayer>()?.PlayerId;
                if (string.IsNullOrEmpty(playerId))
                    continue;

                for (int i = 0; i < voiceSettingsPool.Length; i++)
                {
                    var settings = voiceSettingsPool[i];
                    if (settings == null || !settings.isActiveAndEnabled)
                        continue;

                    // Resolves the settings' player state lazily before its Name is compared with
                    // the player's Dissonance ID.
                    if (settings._playerState == null)
                        settings.FindPlayerIfNull();
                    if (settings._playerState == null || settings._playerState.Name != playerId)
                        continue;

                    if (settings.voiceAudio == null)
                        settings.InitializeComponents();

                    player.voicePlayerState = settings._playerState;
                    player.currentVoiceChatAudioSource = settings.voiceAudio;
                    player.currentVoiceChatIngameSettings = settings;

                    // The mixer is indexed by playerClientId, so it is set only when that ID falls
                    // inside the array. With four mixers, client 3 gets mixer 3, and client 4
                    // keeps its current group.
                    if (settings.voiceAudio != null && SoundManager.Instance != null
                        && SoundManager.Instance.playerVoiceMixers != null
                        && player.playerClientId < (ulong)SoundManager.Instance.playerVoiceMixers.Length)
                    {
                        settings.voiceAudio.outputAudioMixerGroup = SoundManager.Instance.playerVoiceMixers[player.playerClientId];
                    }
                    // The first matching settings object wins, and any later one with the same ID
                    // is ignored.
                    break;
                }
            }

            return false;
        }

        private static void OnPlayerDCPostfix(StartOfRound __instance, int playerObjectNumber)
        {
            if (!Plugin.FixVoiceBindingAndRejoin.Value || __instance.allPlayerScripts == null)
                return;

            if (playerObjectNumber < 0 || playerObjectNumber >= __instance.allPlayerScripts.Length)
                return;

            var player = __instance.allPlayerScripts[playerObjectNumber];
            if (player != null)
            {
                // Nulling these marks the slot as unbound, which the LateUpdate postfix treats as
                // needing a refresh if the slot becomes controlled again.
                player.voicePlayerState = null;
                player.currentVoiceChatAudioSource = null;
                player.currentVoiceChatIngameSettings = null;
                player.voiceMuffledByEnemy = false;
            }
        }

        private static void StartOfRoundLateUpdatePostfix(StartOfRound __instance)
        {
            if (!Plugin.FixVoiceBindingAndRejoin.Value)
                return;

            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null)
                return;

            if (__instance.allPlayerScripts == null)
                return;

            float currentValue = UpdateVoiceIntervalRef(__instance);
            // Skips while the interval is above 5, the level this postfix sets below, or until the
            // throttle time has passed.
            if (currentValue > 5f || Time.unscaledTime < _nextUnboundRefreshTime)
                return;

            var localPlayer = GameNetworkManager.Instance.localPlayerController;
            for (int i = 0; i < __instance.allPlayerScripts.Length; i++)
            {
                var player = __instance.allPlayerScripts[i];
                // The local player has no remote voice to bind, so it is excluded.
                if (player == null || player == localPlayer || !(player.isPlayerControlled || player.isPlayerDead))
                    continue;

                if (player.voicePlayerState == null || player.currentVoiceChatAudioSource == null ||
                    player.currentVoiceChatIngameSettings == null || player.currentVoiceChatIngameSettings._playerState == null)
                {
                    // Try again no sooner than ~0.5s later.
                    _nextUnboundRefreshTime = Time.unscaledTime + 0.5f;
                    // 5.01 is just above the 5 checked earlier, so later frames skip this scan
                    // while the field keeps that value. The loop stops at the first unbound
                    // player, because one request is enough.
                    UpdateVoiceIntervalRef(__instance) = 5.01f;
                    break;
                }
            }
        }

        private static void UpdateEffectsOnDelayPrefix(StartOfRound __instance)
        {
            if (!Plugin.FixVoiceBindingAndRejoin.Value || __instance == null)
                return;

            // A void prefix, so the game's delayed update still runs afterwards. This refresh call
            // goes through the patched method and so uses the ID-matching prefix.
            __instance.RefreshPlayerVoicePlaybackObjects();
            __instance.UpdatePlayerVoiceEffects();
        }

        /// <summary>
        /// Shared by the NfgoPlayer and NfgoPlayerModified StartTracking hooks, so a newly tracked
        /// player triggers a full rebind.
        /// </summary>
        private static void NfgoPlayerStartTrackingPostfix()
        {
            if (!Plugin.FixVoiceBindingAndRejoin.Value || StartOfRound.Instance == null)
                return;

            StartOfRound.Instance.RefreshPlayerVoicePlaybackObjects();
            StartOfRound.Instance.UpdatePlayerVoiceEffects();
        }

        private static void DissonancePlayerJoinedPostfix()
        {
            if (!Plugin.FixVoiceBindingAndRejoin.Value || StartOfRound.Instance == null)
                return;

            StartOfRound.Instance.RefreshPlayerVoicePlaybackObjects();
            StartOfRound.Instance.UpdatePlayerVoiceEffects();
        }

        /// <summary>
        /// Force-resets every remote voice playback stream, rebinds all players to their
        /// voice AudioSources, and re-announces this peer's hello.
        /// </summary>
        internal static void ForceRebindAndResetAllVoices()
        {
            // Counts only playbacks that are VoicePlayback instances, for the log line at the end.
            int reset = 0;
            var comms = Object.FindObjectOfType<DissonanceComms>();
            if (comms != null)
            {
                foreach (var remote in comms.Players)
                {
                    // The local player has no incoming stream to reset.
                    if (remote == null || remote.IsLocalPlayer)
                        continue;
                    if (remote.Playback is VoicePlayback playback)
                    {
                        playback.ForceReset();
                        reset++;
                    }
                }
            }

            if (StartOfRound.Instance != null)
            {
                // Runs after the resets. When the fix is enabled, this call goes through the
                // ID-matching prefix; otherwise it runs the game's own refresh.
                StartOfRound.Instance.RefreshPlayerVoicePlaybackObjects();
                StartOfRound.Instance.UpdatePlayerVoiceEffects();
            }

            // Skipped when no P2P manager exists; the resets and rebind still happen and are
            // logged.
            BetterVoice.Networking.SteamP2PVoiceManager.Instance?.BroadcastHelloNow();
            Plugin.Logger.LogInfo($"Forced voice rebind and reset ({reset} playback stream(s) reset).");
        }
    }
}
