namespace CovertAction.Msc;

/// A string routine went on to the end of its buffer with no end mark.
public sealed class MemoryOverrunException(string message) : Exception(message);
