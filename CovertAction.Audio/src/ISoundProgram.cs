namespace CovertAction.Audio;

/// <summary>
/// Plays one compiled sound program. One instance owns a
/// program's playback state (current command stream, Markov chains, timer
/// divisor, speaker note, aux word) — all of it driven from the program
/// timer interrupt. The runtime creates one for the SDS program (music)
/// and another for the VOC program (sound effects). Spec: SOUND.md.
/// </summary>
public interface ISoundProgram
{
    /// <summary>Begin playback at the program start and hook the timer interrupt.</summary>
    void Start();

    /// <summary>Silence the hardware and unhook the timer interrupt. Idempotent.</summary>
    void Stop();

    /// <summary>
    /// Start a stateful effect in this program (start_sound; parameter is the
    /// interrupt-table index, offset by <c>variant &lt;&lt; 4</c> on a VOC
    /// start). Returns false when none of the program's streams started.
    /// </summary>
    bool Play(int command, int parameter, int variant);

    /// <summary>True while no stream is active and the hardware is silenced.</summary>
    bool IsQuiet { get; }

    /// <summary>
    /// Service one timer interrupt — advance every stream, write the OPL
    /// chip. Tests drive this directly; on real hardware it is also the
    /// installed interrupt-vector handler.
    /// </summary>
    void TimerInterrupt();
}
