namespace CovertAction.Platform;

/// <summary>
/// The host's source of video, audio, input, and time. Game code takes this — never a graphics or
/// audio library — so the game builds against collections and nothing that touches the OS, and the
/// host swaps in a software, headless, or test implementation without the game noticing.
/// </summary>
public interface IHost
{
    /// <summary>
    /// Game code reaches the display only through this, so a headless host can stand in.
    /// </summary>
    IVideo Video { get; }

    IInput Input { get; }

    IPcmOutput Audio { get; }

    IClock Clock { get; }
}
