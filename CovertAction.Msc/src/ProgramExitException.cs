/*
 * Wraps a 16-bit exit code in an exception whose message names that code.
 */
namespace CovertAction.Msc;

/// Int 21h 4Ch.
public sealed class ProgramExitException(short code) : Exception($"exit code {code}")
{
    /// <summary>
    /// Returns the code given to the constructor, unchanged.
    /// </summary>
    public short Code => code;
}
