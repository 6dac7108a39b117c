/*
 * Holds one grenade's position, direction, time and type, with named constants for its type
 * numbers and for special short values such as Free, RemoteTrap, BoobyTrap and Burst.
 */
namespace CovertAction.Core.Raid;

/// <summary>In-flight grenade (<c>ny_gran</c>).</summary>
public sealed class Grenade
{
    public const short Free = -1;
    public const short ThrownByGuard = 128;
    public const int Fragmentation = 0;
    public const int Gas = 1;
    public const int Stun = 2;
    public const short RemoteTrap = -9999;
    public const short BoobyTrap = -9998;
    public const short Burst = -63;

    public short Px { get; set; }
    public short Py { get; set; }
    public short Dir { get; set; }
    public short Time { get; set; }
    public short Type { get; set; }
}
