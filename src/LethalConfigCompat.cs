/*
 * Registers the plugin's BepInEx config entries and three action buttons with LethalConfig's
 * in-game settings menu. Register sets the mod description, then wraps each entry from Plugin in a
 * slider, dropdown or checkbox item and passes it to AddConfigItem together with the plugin's
 * assembly. The buttons hook the menu to voice rebinding, the Steam P2P manager and the
 * diagnostics dump. Nothing else in the file runs, so nothing shows in the menu until something
 * calls Register.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;

namespace BetterVoice
{
    /// <summary>
    /// Every LethalConfig type this class uses is referenced only inside Register.
    /// </summary>
    internal static class LethalConfigCompat
    {
        /// <summary>
        /// NoInlining keeps the method body from being inlined into its caller. The JIT then has to
        /// resolve LethalConfig types only when Register itself is compiled, not when the calling
        /// method is.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            // Read once and passed to every AddConfigItem call, so each item is tied explicitly to
            // this plugin's assembly.
            var pluginAssembly = typeof(Plugin).Assembly;

            // Text shown for the mod in the LethalConfig menu.
            LethalConfig.LethalConfigManager.SetModDescription(
                "Fixes Lethal Company voice chat quality, audio holes (Opus FEC & jitter buffer), delayed/missing player binding, hitch mic resets, transport Nagle buffering, and routes voice directly over Steam SDR P2P between modded peers."
            );

            // Min and Max set the slider's range in the menu, here 16 to 96 kbps. RequiresRestart
            // = false, used on every item here, means the menu does not mark the setting as
            // needing a restart.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.IntSliderConfigItem(
                    Plugin.OpusBitrateKbps,
                    new LethalConfig.ConfigItems.Options.IntSliderOptions { Min = 16, Max = 96, RequiresRestart = false }
                ),
                pluginAssembly
            );
            // The generic argument fills the dropdown, so it lists whatever members
            // VoiceFrameSizeOption declares.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.EnumDropDownConfigItem<VoiceFrameSizeOption>(
                    Plugin.FrameSize,
                    new LethalConfig.ConfigItems.Options.EnumDropDownOptions { RequiresRestart = false }
                ),
                pluginAssembly
            );
            // A checkbox bound directly to the boolean ConfigEntry.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.BoolCheckBoxConfigItem(
                    Plugin.ForwardErrorCorrection,
                    new LethalConfig.ConfigItems.Options.BoolCheckBoxOptions { RequiresRestart = false }
                ),
                pluginAssembly
            );
            // The slider runs from 0 to 50, so a 0 percent floor can be chosen.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.IntSliderConfigItem(
                    Plugin.OpusFecPacketLossFloorPercent,
                    new LethalConfig.ConfigItems.Options.IntSliderOptions { Min = 0, Max = 50, RequiresRestart = false }
                ),
                pluginAssembly
            );
            // This dropdown and the next both use Dissonance's own capture enums as their types,
            // so their options follow those enums' members.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.EnumDropDownConfigItem<Dissonance.Audio.Capture.NoiseSuppressionLevels>(
                    Plugin.NoiseSuppression,
                    new LethalConfig.ConfigItems.Options.EnumDropDownOptions { RequiresRestart = false }
                ),
                pluginAssembly
            );
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.EnumDropDownConfigItem<Dissonance.Audio.Capture.VadSensitivityLevels>(
                    Plugin.VadSensitivity,
                    new LethalConfig.ConfigItems.Options.EnumDropDownOptions { RequiresRestart = false }
                ),
                pluginAssembly
            );
            // Hang time slider, from 150 to 1000 ms.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.IntSliderConfigItem(
                    Plugin.VoiceActivationHangTimeMs,
                    new LethalConfig.ConfigItems.Options.IntSliderOptions { Min = 150, Max = 1000, RequiresRestart = false }
                ),
                pluginAssembly
            );
            // The checkbox and strength items are separate. The strength slider stays editable
            // whatever the checkbox holds.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.BoolCheckBoxConfigItem(Plugin.BackgroundNoiseRemovalRNNoise, new LethalConfig.ConfigItems.Options.BoolCheckBoxOptions { RequiresRestart = false }),
                pluginAssembly
            );
            // The slider covers 0 to 1 for the strength value.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.FloatSliderConfigItem(Plugin.BackgroundNoiseRemovalStrength, new LethalConfig.ConfigItems.Options.FloatSliderOptions { Min = 0f, Max = 1f, RequiresRestart = false }),
                pluginAssembly
            );
            // Cutoff slider, from 10000 to 22000 Hz.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.FloatSliderConfigItem(Plugin.ClearVoiceHighCutoffHz, new LethalConfig.ConfigItems.Options.FloatSliderOptions { Min = 10000f, Max = 22000f, RequiresRestart = false }),
                pluginAssembly
            );
            // The slider covers 0 to 1 for the intensity value.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.FloatSliderConfigItem(Plugin.WallOcclusionIntensity, new LethalConfig.ConfigItems.Options.FloatSliderOptions { Min = 0f, Max = 1f, RequiresRestart = false }),
                pluginAssembly
            );
            // A checkbox bound to the reverb entry.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.BoolCheckBoxConfigItem(Plugin.DisableFacilityVoiceReverb, new LethalConfig.ConfigItems.Options.BoolCheckBoxOptions { RequiresRestart = false }),
                pluginAssembly
            );

            // This checkbox and the two below are the binding and transport fixes, each bound to
            // its own boolean entry.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.BoolCheckBoxConfigItem(Plugin.FixVoiceBindingAndRejoin, new LethalConfig.ConfigItems.Options.BoolCheckBoxOptions { RequiresRestart = false }),
                pluginAssembly
            );
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.BoolCheckBoxConfigItem(Plugin.PreventHitchMicReset, new LethalConfig.ConfigItems.Options.BoolCheckBoxOptions { RequiresRestart = false }),
                pluginAssembly
            );
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.BoolCheckBoxConfigItem(Plugin.DisableTransportNagle, new LethalConfig.ConfigItems.Options.BoolCheckBoxOptions { RequiresRestart = false }),
                pluginAssembly
            );
            // Jitter buffer slider, from 30 to 250 ms.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.IntSliderConfigItem(
                    Plugin.MinJitterBufferMs,
                    new LethalConfig.ConfigItems.Options.IntSliderOptions { Min = 30, Max = 250, RequiresRestart = false }
                ),
                pluginAssembly
            );
            // The button's section, name, description and label are literal strings here, not
            // taken from any config entry. On a press, the method group runs
            // ForceRebindAndResetAllVoices directly.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.GenericButtonConfigItem(
                    "3. Stability & Binding Fixes",
                    "Force Rebind & Reset Voices",
                    "Rebinds all player voice objects, resets stuck playback streams, and re-syncs P2P handshakes without leaving the lobby.",
                    "Reset Voices",
                    BetterVoice.Patches.VoiceBindingPatches.ForceRebindAndResetAllVoices
                ),
                pluginAssembly
            );

            // A checkbox that enables or disables the Steam P2P voice route.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.BoolCheckBoxConfigItem(Plugin.EnableSteamP2PVoice, new LethalConfig.ConfigItems.Options.BoolCheckBoxOptions { RequiresRestart = false }),
                pluginAssembly
            );
            // The slider runs from 1 to 255, so port 0 cannot be picked in the menu.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.IntSliderConfigItem(
                    Plugin.P2PVirtualPort,
                    new LethalConfig.ConfigItems.Options.IntSliderOptions { Min = 1, Max = 255, RequiresRestart = false }
                ),
                pluginAssembly
            );
            // A checkbox bound to the immediate-send entry.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.BoolCheckBoxConfigItem(Plugin.P2PImmediateSend, new LethalConfig.ConfigItems.Options.BoolCheckBoxOptions { RequiresRestart = false }),
                pluginAssembly
            );
            // A checkbox bound to the P2P event logging entry.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.BoolCheckBoxConfigItem(Plugin.LogP2PEvents, new LethalConfig.ConfigItems.Options.BoolCheckBoxOptions { RequiresRestart = false }),
                pluginAssembly
            );
            // The lambda reads Instance at the moment of the press, not at registration. Because
            // of the null-conditional, a press does nothing while no manager instance exists.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.GenericButtonConfigItem(
                    "4. Steam P2P Voice",
                    "Reconnect P2P Peers",
                    "Re-scans the current Steam lobby and refreshes direct P2P voice tunnels.",
                    "Reconnect",
                    () => Networking.SteamP2PVoiceManager.Instance?.ForceRefreshConnections()
                ),
                pluginAssembly
            );

            // This checkbox and the slider below are the diagnostics settings.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.BoolCheckBoxConfigItem(Plugin.EnableDissonanceWarnings, new LethalConfig.ConfigItems.Options.BoolCheckBoxOptions { RequiresRestart = false }),
                pluginAssembly
            );
            // The interval slider runs from 0 to 60 seconds, and 0 is one of its values.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.IntSliderConfigItem(
                    Plugin.PeriodicVoiceStatsIntervalSec,
                    new LethalConfig.ConfigItems.Options.IntSliderOptions { Min = 0, Max = 60, RequiresRestart = false }
                ),
                pluginAssembly
            );
            // On a press, DumpSnapshot runs with the literal "Manual Button" as its argument, so
            // this dump can be told apart from calls that pass other strings.
            LethalConfig.LethalConfigManager.AddConfigItem(
                new LethalConfig.ConfigItems.GenericButtonConfigItem(
                    "5. Diagnostics",
                    "Dump Voice Diagnostics Now",
                    "Logs a full snapshot of every player's voice binding, route (P2P vs HostRelay), ping, packet loss, jitter, and audio state to LogOutput.log.",
                    "Dump Stats",
                    () => Diagnostics.VoiceDiagnostics.DumpSnapshot("Manual Button")
                ),
                pluginAssembly
            );
        }
    }
}
