namespace CovertAction.Core.Chase;

/// <summary>
/// How a chase resolves (CA.C's <c>LOST</c>=0 / <c>NOTICED</c>=1 / <c>ARRESTED</c>=2 in
/// <c>character_catch_observers</c>).
/// </summary>
public enum ChaseOutcome : short
{
    Lost = 0,
    /// <summary>
    /// The values match CA.C's codes, but the names differ. Map by number: Spotted is NOTICED and
    /// Arrest is ARRESTED.
    /// </summary>
    Spotted = 1,
    Arrest = 2,
}

/// <summary>
/// The mode the observer is running (CA.C's <c>TAIL</c>=0 / <c>FOLLOW</c>=1 / <c>FLY</c>=2 in
/// <c>person_stop_following</c>).
/// </summary>
public enum ChaseMode : short
{
    Tail = 0,
    /// <summary>
    /// Variant carries FOLLOW's value 1 and Flee carries FLY's value 2.
    /// </summary>
    Variant = 1,
    Flee = 2,
}

/// <summary>
/// Directions, hub grid 0-3 (<c>DIR.H</c>):
/// 0 up, 1 right, 2 down, 3 left.
/// </summary>
public static class Directions
{
    public const int None = -1;
    public const int Up = 0;
    public const int Right = 1;
    public const int Down = 2;
    public const int Left = 3;
}
