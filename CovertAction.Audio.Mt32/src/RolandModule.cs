namespace CovertAction.Audio.Mt32;

/// <summary>Which Roland LA hardware the emulator should model.</summary>
public enum RolandModule
{
    /// <summary>
    /// Mt32 takes every ROM whose name lacks cm32l and cm-32l.
    /// </summary>
    Mt32,
    Cm32l,
}
