/*
 * An immutable cell decoded from one four-byte pattern entry.
 */
namespace CovertAction.Audio.Amiga;

public readonly record struct GmcCell(
    int Period,
    int Sample,
    int Command,
    int Parameter,
    bool IsNoteCut);
