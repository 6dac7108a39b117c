/*
 * Defines integer key codes; Esc, Return and Space equal their ASCII codes, and the rest are
 * multiples of 256.
 */
namespace CovertAction.Presentation;

public static class Keys {
    public const int
        Esc =   27,
        Return = 13,
        Space = 32,
        F1 =    15104,
        F10 =   17408,

        AltQ =  4096,
        AltP =  6400,
        AltA =  7680,
        AltS =  7936,
        AltJ =  9216,

        Up =    18432,
        Down =  20480;
    } //Keys
