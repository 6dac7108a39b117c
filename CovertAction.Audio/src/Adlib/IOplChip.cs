namespace CovertAction.Audio.Adlib;

/// <summary>
/// An OPL2/YM3812 FM chip. The driver writes it through its address/data
/// ports; a host implementation drives a software OPL.
/// </summary>
public interface IOplChip
{
    /// <summary>Write a register (the driver's address-then-data pair in one step).</summary>
    void Write(int register, byte value);

    /// <summary>
    /// Status register: bits 5-7 (0xE0) report the timer and interrupt flags.
    /// </summary>
    byte ReadStatus();
}
