/*
 * Mutable holder for four strings and two 16-bit values, all starting empty or zero; it implements
 * IHandOffCursor.
 */
namespace CovertAction.Core.Shared;

public sealed class HandOffState : IHandOffCursor
{
    public string StrEnvSve { get; set; } = "";
    public string StrEnvSveRead { get; set; } = "";

    public string StrFileError { get; set; } = "";

    public string StrFileErrorEnd { get; set; } = "";

    public short StateHandle { get; set; } = new short();

    public short SharedCursor { get; set; } = new short();
}
