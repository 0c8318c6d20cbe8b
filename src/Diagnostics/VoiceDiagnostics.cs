/*
 * Picks one Dissonance log level for every category from a config flag, and writes voice health
 * reports to the plugin logger. Tick keeps the last seen interval and the next due time in two
 * static fields across frames, and calls DumpSnapshot when that time passes. DumpSnapshot reports
 * the P2P manager and its connected peers, then the live Opus encoder count. It then writes one
 * line per active or dead player, matching each remote player to P2P peer stats by Steam id or
 * Dissonance id.
 */
using System;
using BetterVoice.Networking;
using BetterVoice.Patches;
using Dissonance;
using UnityEngine;

namespace BetterVoice.Diagnostics
{
    /// <summary>
    /// Sets Dissonance's log levels from the config and logs voice health snapshots, on demand and
    /// every PeriodicVoiceStatsIntervalSec seconds.
    /// </summary>
    internal static class VoiceDiagnostics
    {
        /// <summary>
        /// Starts at 0, so a configured interval of 0 never reschedules. Any other value, or a
        /// later change, restarts the countdown from the current time.
        /// </summary>
        private static int _periodicIntervalSec;
        private static float _nextPeriodicSnapshotTime;

        /// <summary>
        /// Warnings when EnableDissonanceWarnings is on, errors only otherwise, for every category.
        /// </summary>
        internal static void ApplyDissonanceLogLevels()
        {
            var level = Plugin.EnableDissonanceWarnings.Value ? LogLevel.Warn : LogLevel.Error;
            foreach (LogCategory category in Enum.GetValues(typeof(LogCategory)))
            {
                Logs.SetLogLevel(category, level);
            }
        }

        /// <summary>
        /// Called every frame by the P2P manager. The first snapshot comes one interval after the
        /// interval is set; 0 turns them off.
        /// </summary>
        internal static void Tick()
        {
            int interval = Plugin.PeriodicVoiceStatsIntervalSec.Value;
            // A new interval restarts the wait. Switching to 30 at unscaledTime 100 gives the
            // first snapshot at 130, not at once.
            if (interval != _periodicIntervalSec)
            {
                _periodicIntervalSec = interval;
                _nextPeriodicSnapshotTime = Time.unscaledTime + interval;
            }

            // Negative intervals turn snapshots off just as 0 does.
            if (interval <= 0 || Time.unscaledTime < _nextPeriodicSnapshotTime)
                return;

            // The next deadline counts from now, not from the missed one, so a late frame shifts
            // every later snapshot: due at 130, run at 130.4, next due at 160.4.
            _nextPeriodicSnapshotTime = Time.unscaledTime + interval;
            DumpSnapshot("Periodic");
        }

        internal static void DumpSnapshot(string label)
        {
            var log = Plugin.Logger;
            var p2p = SteamP2PVoiceManager.Instance;
            log.LogInfo($"=== Voice diagnostics: {label} ===");

            if (p2p == null)
            {
                log.LogInfo("P2P: manager not running");
            }
            else
            {
                log.LogInfo($"P2P: port={p2p.ActivePort}, session={(p2p.HasDissonanceSession ? p2p.CurrentSessionId.ToString() : "none")}, localId={p2p.CurrentLocalId}, boundPeers={p2p.BoundPeerCount}, relayFallbackPackets={p2p.TotalRelayFallbackPackets}");
                foreach (var peer in p2p.GetAllConnectedPeerDiagnostics())
                {
                    log.LogInfo($"  Peer {peer.SteamId} (ConnId={peer.ConnId}): bound={peer.IsBound}, {Describe(peer)}");
                }
            }

            log.LogInfo($"Opus encoders live: {AudioQualityPatches.GetActiveEncoderCount()}");

            var round = StartOfRound.Instance;
            // With no round or no player list, the snapshot ends after the P2P and encoder lines.
            if (round == null || round.allPlayerScripts == null)
                return;

            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                var player = round.allPlayerScripts[i];
                if (player == null || !(player.isPlayerControlled || player.isPlayerDead))
                    continue;

                // Null when no IDissonancePlayer is on the player or its children; it is then
                // printed as none.
                string dissonanceId = player.gameObject.GetComponentInChildren<IDissonancePlayer>()?.PlayerId;
                var state = player.voicePlayerState;
                bool isLocal = GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == player;
                bool bound = state != null && player.currentVoiceChatAudioSource != null && player.currentVoiceChatIngameSettings != null;

                // A peer counts as P2P only while its connection is bound to the Dissonance session.
                P2PPeerDiagnostics peerDiag = default;
                // The local player is never looked up. The Steam id is tried first, and the
                // Dissonance id only when that fails and it parses as a ushort, so a null or
                // non-numeric id skips the second lookup.
                bool hasPeer = p2p != null && !isLocal
                    && (p2p.TryGetPeerDiagnosticsBySteamId(player.playerSteamId, out peerDiag)
                        || ushort.TryParse(dissonanceId, out var numericId) && p2p.TryGetPeerDiagnosticsByDissonanceId(numericId, out peerDiag));
                // A peer that is found but not bound still has its ping and counters printed, yet
                // its route reads HostRelay.
                string route = isLocal ? "Local" : hasPeer && peerDiag.IsBound ? "P2P" : "HostRelay";

                var audio = player.currentVoiceChatAudioSource;
                // Loss is scaled to a percentage with one decimal (0.034 gives 3.4%), and jitter
                // is multiplied by 1000 and shown as whole milliseconds (0.012 gives 12ms). A
                // missing state or value prints n/a.
                log.LogInfo(
                    $"  Player {i} '{player.playerUsername}' (client {player.playerClientId}, steam {player.playerSteamId}, dissonance {dissonanceId ?? "none"}): "
                    + $"binding={(isLocal ? "local" : bound ? "bound" : "UNBOUND")}, route={route}, "
                    + (hasPeer ? Describe(peerDiag) : "ping=n/a") + ", "
                    + $"loss={(state?.PacketLoss is float loss ? (loss * 100f).ToString("0.0") + "%" : "n/a")}, "
                    + $"jitter={(state?.Jitter is float jitter ? (jitter * 1000f).ToString("0") + "ms" : "n/a")}, "
                    + (audio == null ? "audio=none" : $"audio=playing:{audio.isPlaying} muted:{audio.mute} volume:{audio.volume:0.00}"));
            }
        }

        /// <summary>
        /// Shared by the peer list and the player lines, so both show the same fields in the same
        /// order.
        /// </summary>
        private static string Describe(P2PPeerDiagnostics d)
        {
            return $"ping={d.PingMs}ms, quality={d.QualityLocal:0.00}/{d.QualityRemote:0.00}, "
                + $"packets sent={d.SentPackets} received={d.ReceivedPackets} errors={d.SendErrors}, "
                + $"pps out/in={d.OutPacketsPerSec:0.0}/{d.InPacketsPerSec:0.0}, pendingUnreliable={d.PendingUnreliableBytes}B";
        }
    }
}
