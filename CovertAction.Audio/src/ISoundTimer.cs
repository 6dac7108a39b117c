namespace CovertAction.Audio;

/// <summary>
/// The interrupt-timer clock — on real hardware the PIT (8253, base clock
/// 1.193180 MHz over channels 0-2) in front of the port gateway, or an
/// equivalent timer on a modern host that has no PIT. Its divisor runs the
/// program timer's 70 Hz interrupt. Spec: SOUND.md.
/// </summary>
public interface ISoundTimer
{
    /// <summary>
    /// Program channel 0 in square-wave mode with a 16-bit counter. 0 is
    /// the maximum divisor, 65536. The original 70 Hz interrupt uses a
    /// divisor of 17045.
    /// </summary>
    void SetInterruptDivisor(int divisor);
}
