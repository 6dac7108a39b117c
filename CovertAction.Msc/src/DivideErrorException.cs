namespace CovertAction.Msc;

/// Interrupt type 0.
public sealed class DivideErrorException(string message) : Exception(message);
