namespace CovertAction.Msc;

/// A fault made here in place of an uncontrolled act by the original.
public sealed class UninitialisedReadException(string what)
    : Exception($"the original reads an uninitialised variable here: {what}");
