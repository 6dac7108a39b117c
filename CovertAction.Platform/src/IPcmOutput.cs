namespace CovertAction.Platform;

/// <summary>
/// A 16-bit PCM output stream, the Sound Blaster's job: the driver asks for interleaved stereo frames
/// — exactly <c>_NiceInterleaveSound</c>'s shape — and the transport renders them. Feeding it speech,
/// music, and effects in turn is the whole sound-mixing loop.
/// </summary>
public interface IPcmOutput : IDisposable
{
    // Hz.
    int SampleRate { get; }

    // A source is whatever renders frames — speech voices, music channels, queued effects — mixed
    // and played as one stream.
    void Start(IPcmSource source);

    // Total frames the hardware has played so far.
    long FramesPlayed { get; }

    // The buffer's latency in frames: the driver asks the source to run this far ahead of the
    // audible position.
    int LatencyFrames { get; }
}

/// <summary>
/// Renders interleaved stereo (left, right) frames from whatever is queued and sounding right then.
/// Render fully writes the span, silence included, since audio transports feed a recycled buffer.
/// </summary>
public interface IPcmSource
{
    /// <summary>
    /// The span holds two shorts per frame, left then right, so 1024 shorts carry 512 frames. Every
    /// element is written each call, zero where nothing sounds.
    /// </summary>
    void Render(Span<short> interleavedStereo);
}
