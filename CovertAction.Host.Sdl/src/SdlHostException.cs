/*
 * An internal exception type that carries only a message and no inner exception.
 */
namespace CovertAction.Host.Sdl;

internal sealed class SdlHostException : Exception
{
    internal SdlHostException(string message) : base(message) { }
}
