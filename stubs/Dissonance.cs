// Stand-in for Dissonance VoIP and its Netcode (NFGO) integration: not Dissonance itself. Plain settings,
// players, an Opus encoder that only keeps its settings, and a client that records what it sends through
// the host relay and what it is handed. Members marked "host" are called by the example or tests, playing
// the parts of Dissonance that react to the network and the microphone.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dissonance.Audio.Capture;
using Dissonance.Audio.Codecs.Opus;
using Dissonance.Audio.Playback;
using Dissonance.Config;
using Dissonance.Integrations.Unity_NFGO;
using UnityEngine;

namespace Dissonance
{
    public enum AudioQuality { Low, Medium, High }

    public enum FrameSize { Tiny, Small, Medium, Large }

    public enum LogCategory { Core, Recording, Network, Playback }

    public enum LogLevel { Trace, Debug, Info, Warn, Error }

    public static class Logs
    {
        private static readonly Dictionary<LogCategory, LogLevel> Levels = new Dictionary<LogCategory, LogLevel>();

        public static void SetLogLevel(LogCategory category, LogLevel level) => Levels[category] = level;

        public static LogLevel GetLogLevel(LogCategory category) => Levels.TryGetValue(category, out var level) ? level : LogLevel.Info;
    }

    public interface IDissonancePlayer
    {
        string PlayerId { get; }
    }

    public sealed class VoicePlayerState
    {
        public VoicePlayerState(string name, bool isLocalPlayer, IVoicePlayback playback)
        {
            Name = name;
            IsLocalPlayer = isLocalPlayer;
            Playback = playback;
        }

        public string Name { get; }
        public bool IsLocalPlayer { get; }
        public IVoicePlayback Playback { get; }

        /// <summary>Measured by Dissonance from the player's packets; here the host sets them.</summary>
        public float? PacketLoss { get; set; }
        public float? Jitter { get; set; }
    }

    public sealed class DissonanceComms : MonoBehaviour
    {
        private readonly FrameSkipDetector _frameSkipDetector = new FrameSkipDetector();

        /// <summary>Host: the local player's Dissonance id.</summary>
        public string LocalPlayerName { get; set; } = "local";
        public List<VoicePlayerState> Players { get; } = new List<VoicePlayerState>();
        public NfgoClient Client { get; private set; }
        public OpusEncoder Encoder { get; private set; }

        /// <summary>How often the microphone capture was reset after a skipped frame.</summary>
        public int CaptureResets { get; private set; }

        private void Start()
        {
            var loader = new CodecSettingsLoader();
            loader.Start();
            Encoder = loader.CreateEncoder();
            Players.Add(new VoicePlayerState(LocalPlayerName, true, null));
            Client = new NfgoClient();
            Client.Connect();
        }

        private void Update()
        {
            if (_frameSkipDetector.IsFrameSkip(Time.deltaTime)) CaptureResets++;
        }

        private void OnDestroy() => Client?.Disconnect();

        public VoicePlayerState FindPlayer(string playerId) => Players.FirstOrDefault(p => p.Name == playerId);

        /// <summary>A remote player joined; host: hands the playback object made from the game's voice prefab.</summary>
        public void Net_PlayerJoined(string playerId, VoicePlayback playback)
        {
            playback.PlayerName = playerId;
            Players.Add(new VoicePlayerState(playerId, false, playback));
        }
    }

    public sealed class CodecSettingsLoader
    {
        private AudioQuality _quality;
        private FrameSize _frameSize;
        private bool _fec;

        public void Start()
        {
            var settings = VoiceSettings.Instance;
            _quality = settings.Quality;
            _frameSize = settings.FrameSize;
            _fec = settings.ForwardErrorCorrection;
        }

        public OpusEncoder CreateEncoder() => new OpusEncoder(_quality, _frameSize, _fec);
    }

    public sealed class FrameSkipDetector
    {
        /// <summary>A frame longer than this counts as skipped.</summary>
        public const float MaxFrameTime = 0.25f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsFrameSkip(float deltaTime) => deltaTime > MaxFrameTime;
    }

    public sealed class FaderSettings
    {
        public TimeSpan FadeOut { get; set; } = TimeSpan.FromMilliseconds(150);
    }

    public sealed class VoiceBroadcastTrigger : MonoBehaviour
    {
        public FaderSettings ActivationFader { get; } = new FaderSettings();

        // The real trigger opens and fades the channel from voice activation here; nothing is captured.
        private void Update() { }
    }
}

namespace Dissonance.Config
{
    public sealed class VoiceSettings
    {
        public static VoiceSettings Instance { get; } = new VoiceSettings();

        public AudioQuality Quality { get; set; } = AudioQuality.Medium;
        public FrameSize FrameSize { get; set; } = FrameSize.Medium;
        public bool ForwardErrorCorrection { get; set; } = true;
        public NoiseSuppressionLevels DenoiseAmount { get; set; } = NoiseSuppressionLevels.High;
        public VadSensitivityLevels VadSensitivity { get; set; } = VadSensitivityLevels.MediumSensitivity;
        public bool BackgroundSoundRemovalEnabled { get; set; }
        public float BackgroundSoundRemovalAmount { get; set; }
    }
}

namespace Dissonance.Audio.Capture
{
    public enum NoiseSuppressionLevels { Disabled, Low, Moderate, High, VeryHigh }

    public enum VadSensitivityLevels { LowSensitivity, MediumSensitivity, HighSensitivity }
}

namespace Dissonance.Audio.Codecs.Opus
{
    /// <summary>What the native Opus encoder was told; nothing is encoded.</summary>
    public sealed class OpusNativeEncoder
    {
        public int Bitrate { get; set; }
        public float PacketLoss { get; set; }
        public bool EnableForwardErrorCorrection { get; set; }
    }

    public sealed class OpusEncoder
    {
        private readonly OpusNativeEncoder _encoder;

        public OpusEncoder(AudioQuality quality, FrameSize frameSize, bool fec)
        {
            FrameSize = frameSize;
            _encoder = new OpusNativeEncoder { Bitrate = GetTargetBitrate(quality), EnableForwardErrorCorrection = fec };
        }

        public FrameSize FrameSize { get; }

        /// <summary>Host: Dissonance sets it from the loss its listeners report.</summary>
        public float PacketLoss
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _encoder.PacketLoss = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int GetTargetBitrate(AudioQuality quality) => quality switch
        {
            AudioQuality.Low => 10000,
            AudioQuality.Medium => 17000,
            _ => 24000,
        };
    }
}

namespace Dissonance.Audio.Playback
{
    public interface IVoicePlayback
    {
        string PlayerName { get; }
    }

    public sealed class VoicePlayback : MonoBehaviour, IVoicePlayback
    {
        public string PlayerName { get; internal set; }

        /// <summary>Voice frames waiting to be played.</summary>
        public List<byte[]> Queued { get; } = new List<byte[]>();

        public void ForceReset() => Queued.Clear();
    }

    public sealed class SpeechSession
    {
        private readonly TimeSpan _bufferedDelay;

        /// <summary>Host: a session whose jitter buffer currently holds this much.</summary>
        public SpeechSession(TimeSpan bufferedDelay) => _bufferedDelay = bufferedDelay;

        public TimeSpan Delay
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _bufferedDelay;
        }
    }
}

namespace Dissonance.Networking
{
    public sealed class ClientInfo<TPeer>
    {
        public ClientInfo(string playerName, ushort playerId, TPeer connection)
        {
            PlayerName = playerName;
            PlayerId = playerId;
            Connection = connection;
        }

        public string PlayerName { get; }
        public ushort PlayerId { get; }
        public TPeer Connection { get; }
    }

    public abstract class BaseClient<TServer, TClient, TPeer> where TPeer : struct
    {
        public uint SessionId { get; private set; }
        public ushort LocalPlayerId { get; private set; }

        /// <summary>Every send through the host relay: the destinations' ids and the packet.</summary>
        public List<(ushort[] Destinations, byte[] Packet, bool Reliable)> RelaySends { get; } = new List<(ushort[], byte[], bool)>();

        /// <summary>Every packet handed to the client from the network.</summary>
        public List<byte[]> ReceivedPackets { get; } = new List<byte[]>();

        /// <summary>Host: the server's answer to the handshake.</summary>
        public void OnServerAssignedSessionId(uint session, ushort id)
        {
            SessionId = session;
            LocalPlayerId = id;
        }

        /// <summary>Host: Dissonance's voice sender calls these for each encoded packet.</summary>
        public void SendUnreliableP2P(List<ClientInfo<TPeer?>> destinations, ArraySegment<byte> packet) => SendViaRelay(destinations, packet, false);

        public void SendReliableP2P(List<ClientInfo<TPeer?>> destinations, ArraySegment<byte> packet) => SendViaRelay(destinations, packet, true);

        public void NetworkReceivedPacket(ArraySegment<byte> data) => ReceivedPackets.Add(data.ToArray());

        private void SendViaRelay(List<ClientInfo<TPeer?>> destinations, ArraySegment<byte> packet, bool reliable) =>
            RelaySends.Add((destinations.Select(d => d.PlayerId).ToArray(), packet.ToArray(), reliable));
    }
}

namespace Dissonance.Integrations.Unity_NFGO
{
    using Dissonance.Networking;

    public struct NfgoConn
    {
        public ulong ClientId;
    }

    public sealed class NfgoServer { }

    public sealed class NfgoClient : BaseClient<NfgoServer, NfgoClient, NfgoConn>
    {
        public bool IsConnected { get; private set; }

        public void Connect() => IsConnected = true;

        public void Disconnect() => IsConnected = false;
    }

    public sealed class NfgoPlayer : MonoBehaviour, IDissonancePlayer
    {
        public string PlayerId { get; private set; }

        /// <summary>Dissonance starts tracking this player once it knows the player's id.</summary>
        public void StartTracking(string playerId) => PlayerId = playerId;
    }
}
