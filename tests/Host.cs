/*
 * Test harness shared by every test. Host loads the plugin once, drives frames, presses menu
 * buttons and swaps config values for a single test. TestLobby builds and tears down the game and
 * Dissonance objects of a lobby. Tests touch Host.LoadLog or build a TestLobby first, so loading
 * always happens before anything it patches runs. All of this is global Unity, Steam and console
 * state, which is why the assembly runs tests one at a time.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BetterVoice;
using BetterVoice.Networking;
using Dissonance;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using LethalConfig;
using LethalConfig.ConfigItems;
using Steamworks;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Plays the host: loads the plugin once per run through the chainloader, as BepInEx does, with a
/// .cfg that turns LogP2PEvents on, and runs frames the way the game does.
/// </summary>
internal static class Host
{
    /// <summary>
    /// The local id is lower than both remote ids, so the plugin dials both members instead of
    /// waiting for them to dial in.
    /// </summary>
    internal const ulong LocalSteamId = 1001, PeerSteamId = 1002, VanillaSteamId = 1003;
    /// <summary>
    /// One frame at 60 frames per second.
    /// </summary>
    internal const float Frame = 1f / 60f;

    /// <summary>
    /// Lazy, so the plugin loads once per run whichever test comes first. The config path points at
    /// a fresh temp folder holding a .cfg with LogP2PEvents on, and Steam logs on as the local
    /// player before loading.
    /// </summary>
    private static readonly Lazy<string> LoadOutput = new(() =>
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "BetterVoice.cfg"), "[4. Steam P2P Voice]\nLogP2PEvents = true\n");
        SteamClient.LogOn(LocalSteamId);
        return Capture(() => Chainloader.LoadPlugins(typeof(LethalConfigPlugin), typeof(Plugin)));
    });

    internal static string LoadLog => LoadOutput.Value;

    internal static ModMenu Menu => LethalConfigManager.Mods[typeof(Plugin).Assembly];

    /// <summary>
    /// Redirects the process-wide Console.Out while the action runs and returns what was written.
    /// The old writer is restored even if the action throws; the exception then propagates and the
    /// captured output is dropped.
    /// </summary>
    internal static string Capture(Action action)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    internal static void Run(float seconds, float frameTime = Frame)
    {
        // The frame count is seconds / frameTime, rounded, with a minimum of 1: Run(0.6f) runs 36
        // frames and Run(0.5f, 0.5f) runs one half-second frame.
        for (var i = Math.Max(1, (int)Math.Round(seconds / frameTime)); i > 0; i--)
        {
            // Steam callbacks are pumped before each frame, so that frame's update sees the
            // connection events.
            SteamClient.RunCallbacks();
            Scene.RunFrame(frameTime);
        }
    }

    /// <summary>
    /// Single throws if no button, or more than one, has that name.
    /// </summary>
    internal static void Press(string button) =>
        Menu.Items.OfType<GenericButtonConfigItem>().Single(b => b.Name == button).ButtonHandler();

    /// <summary>Sets a config entry for one test and puts the old value back afterwards.</summary>
    internal static IDisposable Setting<T>(ConfigEntry<T> entry, T value)
    {
        // The returned object is meant for a using block; nested settings undo in reverse order.
        var old = entry.Value;
        entry.Value = value;
        return new Restore(() => entry.Value = old);
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}

/// <summary>
/// A lobby as the game sets it up: the local player in slot 0, one player per further Steam id,
/// Dissonance started. Disposing it leaves and clears the scene.
/// </summary>
internal sealed class TestLobby : IDisposable
{
    public readonly GameNetworkManager Game;
    public readonly StartOfRound Round;
    public readonly DissonanceComms Comms;
    public readonly PlayerControllerB[] Players;

    /// <summary>
    /// Slot i gets steamIds[i], with the local player first. Every player gets NfgoPlayerModified
    /// but is not tracked until Track is called.
    /// </summary>
    public TestLobby(params ulong[] remoteSteamIds)
    {
        _ = Host.LoadLog;
        SteamClient.LogOn(Host.LocalSteamId);
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        new GameObject("SoundManager").AddComponent<SoundManager>();
        var steamIds = new[] { Host.LocalSteamId }.Concat(remoteSteamIds).ToArray();
        Game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        Game.currentLobby = new Steamworks.Data.Lobby(4242, steamIds.Select(id => (SteamId)id).ToArray());
        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Round.audioListener = new GameObject("AudioListener").AddComponent<AudioListener>();
        Players = steamIds.Select((id, slot) =>
        {
            var player = new GameObject("Player " + slot).AddComponent<PlayerControllerB>();
            player.gameObject.AddComponent<NfgoPlayerModified>();
            player.playerClientId = (ulong)slot;
            player.playerSteamId = id;
            player.isPlayerControlled = true;
            return player;
        }).ToArray();
        Round.allPlayerScripts = Players;
        Game.localPlayerController = Players[0];
        Comms = new GameObject("DissonanceComms").AddComponent<DissonanceComms>();
        // Names follow "voice-" + slot, the pattern Join and Track also use, so Dissonance names
        // map to slots.
        Comms.LocalPlayerName = "voice-0";
        // One frame lets Dissonance start and the plugin apply its start-time settings.
        Host.Run(Host.Frame);
    }

    /// <summary>The player's voice playback object, as the game's prefab has it, joins Dissonance.</summary>
    public VoicePlayback Join(int slot)
    {
        // The playback carries the AudioSource and PlayerVoiceIngameSettings that binding hands to
        // the player.
        var playback = new GameObject("Voice " + slot).AddComponent<VoicePlayback>();
        playback.gameObject.AddComponent<AudioSource>();
        playback.gameObject.AddComponent<PlayerVoiceIngameSettings>();
        Comms.Net_PlayerJoined("voice-" + slot, playback);
        return playback;
    }

    public void Track(int slot) => Players[slot].GetComponent<NfgoPlayerModified>().StartTracking("voice-" + slot);

    public void Dispose()
    {
        Game.Disconnect();
        // Destroys everything, inactive objects included, except the plugin and P2P manager
        // objects, which live across tests.
        foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>(true))
        {
            if (t.GetComponent<BaseUnityPlugin>() == null && t.GetComponent<SteamP2PVoiceManager>() == null)
                UnityEngine.Object.Destroy(t.gameObject);
        }
        // A frame lets Unity's deferred destroys and the disconnect take effect before the next
        // test.
        Host.Run(Host.Frame);
    }
}
