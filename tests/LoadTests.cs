/*
 * Checks the one-time plugin load: the logged version and patch count, no lookup or LethalConfig
 * failures, LogP2PEvents read from the test .cfg, the bitrate default, the menu, Error log levels
 * and the P2P manager.
 */
using BetterVoice;
using BetterVoice.Networking;
using Dissonance;
using Xunit;

namespace Tests;

public class LoadTests
{
    [Fact]
    public void Load_BindsConfigFromCfgRegistersMenuSetsLogLevelsAndAppliesAllPatches()
    {
        var log = Host.LoadLog;

        Assert.Contains("[Info:BetterVoice] BetterVoice v1.1.1 loaded (23 patched methods).", log);
        Assert.DoesNotContain("Could not find", log);
        Assert.DoesNotContain("Failed to register LethalConfig", log);
        Assert.True(Plugin.LogP2PEvents.Value);
        Assert.Equal(48, Plugin.OpusBitrateKbps.Value);
        Assert.NotEmpty(Host.Menu.Items);
        Assert.All(Enum.GetValues<LogCategory>(), c => Assert.Equal(LogLevel.Error, Logs.GetLogLevel(c)));
        Assert.NotNull(SteamP2PVoiceManager.Instance);
    }
}
