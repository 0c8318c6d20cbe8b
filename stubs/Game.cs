// Stand-in for the game (Lethal Company's Assembly-CSharp): not the game. Plain players, the round's voice
// refresh timing, the lobby, the voice mixers and the occlusion low-pass, as the plugin's patches see them.
using Dissonance;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public sealed class PlayerControllerB : MonoBehaviour
    {
        public string playerUsername;
        public ulong playerClientId;
        public ulong playerSteamId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool voiceMuffledByEnemy;
        public VoicePlayerState voicePlayerState;
        public AudioSource currentVoiceChatAudioSource;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
    }
}

public sealed class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts;
    public AudioListener audioListener;

    private float updatePlayerVoiceInterval;

    /// <summary>When the delayed voice update is due (the game runs it as a coroutine); -1 when none is.</summary>
    private float _delayedVoiceUpdateAt = -1f;

    private void Awake() => Instance = this;

    private void LateUpdate()
    {
        if (_delayedVoiceUpdateAt >= 0f && Time.unscaledTime >= _delayedVoiceUpdateAt)
        {
            _delayedVoiceUpdateAt = -1f;
            RefreshPlayerVoicePlaybackObjects();
            UpdatePlayerVoiceEffects();
        }

        updatePlayerVoiceInterval += Time.deltaTime;
        if (updatePlayerVoiceInterval > 5f)
        {
            updatePlayerVoiceInterval = 0f;
            RefreshPlayerVoicePlaybackObjects();
            UpdatePlayerVoiceEffects();
        }
    }

    // The game's own matching of players to playback objects is not rebuilt here.
    public void RefreshPlayerVoicePlaybackObjects() { }

    // The game's per-player volume and muffling is not rebuilt here.
    public void UpdatePlayerVoiceEffects() { }

    public void UpdatePlayerVoiceEffectsOnDelay() => _delayedVoiceUpdateAt = Time.unscaledTime + 12f;

    public void OnPlayerDC(int playerObjectNumber, ulong clientId) => allPlayerScripts[playerObjectNumber].isPlayerControlled = false;
}

public sealed class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public bool disableSteam;
    public Lobby? currentLobby;
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;

    public void StartDisconnect() => Disconnect();

    public void Disconnect()
    {
        currentLobby = null;
        NetworkManager.Singleton?.Shutdown();
    }
}

public sealed class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }

    /// <summary>One voice mixer group per player client id.</summary>
    public AudioMixerGroup[] playerVoiceMixers;

    private void Awake()
    {
        Instance = this;
        playerVoiceMixers = new AudioMixerGroup[4];
        for (var i = 0; i < playerVoiceMixers.Length; i++) playerVoiceMixers[i] = new AudioMixerGroup { name = "VoicePlayer" + i };
    }
}

public sealed class OccludeAudio : MonoBehaviour
{
    public bool useReverb;
    public bool overridingLowPass;

    /// <summary>Set by the host; the game finds it by casting rays to the listener.</summary>
    public bool occluded;

    private AudioLowPassFilter lowPassFilter;
    private AudioReverbFilter reverbFilter;
    private AudioSource thisAudio;

    private void Start()
    {
        lowPassFilter = GetComponent<AudioLowPassFilter>();
        reverbFilter = GetComponent<AudioReverbFilter>();
        thisAudio = GetComponent<AudioSource>();
    }

    private void Update()
    {
        if (lowPassFilter == null || overridingLowPass) return;
        if (!occluded)
        {
            lowPassFilter.cutoffFrequency = 10000f;
            return;
        }

        var listener = StartOfRound.Instance?.audioListener;
        var range = listener == null || thisAudio == null
            ? 1f
            : Vector3.Distance(listener.transform.position, transform.position) / Mathf.Max(0.01f, thisAudio.maxDistance / 2f);
        lowPassFilter.cutoffFrequency = range > 0.0001f ? Mathf.Clamp(2500f / range, 900f, 4000f) : 4000f;
    }
}

public sealed class PlayerVoiceIngameSettings : MonoBehaviour
{
    public VoicePlayerState _playerState;
    public AudioSource voiceAudio;

    public void FindPlayerIfNull()
    {
        if (_playerState != null) return;
        var playback = GetComponent<VoicePlayback>();
        var comms = FindObjectOfType<DissonanceComms>();
        if (playback != null && comms != null) _playerState = comms.FindPlayer(playback.PlayerName);
    }

    public void InitializeComponents() => voiceAudio = GetComponent<AudioSource>();
}

public sealed class NfgoPlayerModified : MonoBehaviour, IDissonancePlayer
{
    public string PlayerId { get; private set; }

    /// <summary>Dissonance starts tracking this player once it knows the player's id.</summary>
    public void StartTracking(string playerId) => PlayerId = playerId;
}
