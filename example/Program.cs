// The start: plays the host (the game under BepInEx, with Steam, Netcode and Dissonance) for the plugin,
// on the stand-ins in stubs/. Config folder: the first argument, else BETTERVOICE_CONFIG_DIR, else ./config.
using BepInEx;
using BepInEx.Bootstrap;
using Dissonance;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using LethalConfig;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;

const ulong LocalSteamId = 76561198000000001, GuestSteamId = 76561198000000002;
const float FrameTime = 1f / 60f;

var configDir = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("BETTERVOICE_CONFIG_DIR");
if (!string.IsNullOrEmpty(configDir)) Paths.ConfigPath = configDir;

SteamClient.LogOn(LocalSteamId);
Chainloader.LoadPlugins(typeof(LethalConfigPlugin), typeof(BetterVoice.Plugin));

// A lobby of two, hosted here; the guest does not run the plugin.
new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
var game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
game.currentLobby = new Lobby(109775240000000001, LocalSteamId, GuestSteamId);
new GameObject("SoundManager").AddComponent<SoundManager>();
var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
round.audioListener = new GameObject("AudioListener").AddComponent<AudioListener>();
var host = Player(0, "Host", LocalSteamId);
var guest = Player(1, "Guest", GuestSteamId);
round.allPlayerScripts = new[] { host, guest };
game.localPlayerController = host;
var comms = new GameObject("DissonanceComms").AddComponent<DissonanceComms>();
comms.LocalPlayerName = "host-voice";
new GameObject("VoiceBroadcastTrigger").AddComponent<VoiceBroadcastTrigger>();

for (var frame = 0; frame < 10 * 60; frame++)
{
    SteamClient.RunCallbacks();
    Scene.RunFrame(FrameTime);
    if (frame == 0)
    {
        // Dissonance has started: the server assigns the session, the guest's voice joins and both are tracked.
        comms.Client.OnServerAssignedSessionId(4711, 0);
        var playback = new GameObject("Guest voice").AddComponent<VoicePlayback>();
        playback.gameObject.AddComponent<AudioSource>();
        playback.gameObject.AddComponent<AudioLowPassFilter>();
        playback.gameObject.AddComponent<OccludeAudio>();
        playback.gameObject.AddComponent<PlayerVoiceIngameSettings>();
        comms.Net_PlayerJoined("guest-voice", playback);
        host.GetComponent<NfgoPlayerModified>().StartTracking("host-voice");
        guest.GetComponent<NfgoPlayerModified>().StartTracking("guest-voice");
    }
}

game.StartDisconnect();
SteamClient.RunCallbacks();
Scene.RunFrame(FrameTime);
Console.WriteLine($"Left the lobby after {Time.unscaledTime:0.0} s; guest bound to '{guest.voicePlayerState?.Name}'.");

PlayerControllerB Player(ulong clientId, string name, ulong steamId)
{
    var player = new GameObject(name).AddComponent<PlayerControllerB>();
    player.gameObject.AddComponent<NfgoPlayerModified>();
    player.playerClientId = clientId;
    player.playerUsername = name;
    player.playerSteamId = steamId;
    player.isPlayerControlled = true;
    return player;
}
