namespace CovertAction.Settings;

/// <summary>The launcher's sound test: plays a short piece on the chosen cards until it ends or is stopped.</summary>
internal interface ISoundTest : IDisposable
{
    /// <summary>Whether the test is playing now.</summary>
    bool Playing { get; }

    /// <summary>The test's own status line, or null when it has none.</summary>
    string? Status { get; }

    void Play(SoundTestRequest request);

    void Stop();
}
