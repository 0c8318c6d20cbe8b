namespace BetterVoice;

/// <summary>
/// The FrameSize config values, mapped to Dissonance's frame sizes by Plugin.ToDissonanceFrameSize.
/// </summary>
public enum VoiceFrameSizeOption
{
    Tiny_10ms,
    Small_20ms,
    Medium_40ms_Vanilla,
    Large_60ms,
}
