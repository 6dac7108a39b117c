namespace CovertAction.Core.Raid
{
    ///<summary>Per-actor status bits, packed into <c>RActor.actorCode</c>.
    ///<para>Bit 7 (<c>ActorFlags.Active</c>) marks a live actor; the other bits
    ///describe what that actor is doing and how it is reacting to the player.</para></summary>
    ///<remarks>Bit flags — octal-named in the original source.</remarks>
    [System.Flags] public enum ActorFlags : short { None, Leaving, Hit, Sneak = 4, Alert = 8, Active = 1 << 7 }

    ///<summary>Bit positions and masks of the player's carried equipment, packed
    ///into the global <c>CarryBits</c>. A carry code ORs <c>1 &lt;&lt; bitIndex</c>
    ///per item; bit <c>GrenadeBit + i</c> is grenade kind <c>i</c>.</summary>
    ///<remarks>Bit flags — octal-named in the original source.</remarks>
    public static class Equipment
    {
        public const int Camera = 1 << 2;
        /// <summary>
        /// This is a bit index, not a mask like Camera and Uzi, so the item's carry bit is 1
        /// &lt;&lt; 3 = 8.
        /// </summary>
        public const int BugsBit = 03;
        public const int Uzi = 1 << 1;
        public const int GrenadeKinds = 8;
        /// <summary>
        /// C# has no octal literals, so 010 + 1 is ten plus one, which is 11.
        /// </summary>
        public const int SpareGrenades = 010 + 1;
        /// <summary>
        /// Bits 1 through 14 are set; bit 0 and bit 15 are left out of the mask.
        /// </summary>
        public const int ChosenMask = 0x7FFE;
        public const int Detector = 1 << 7;
        /// <summary>
        /// As an int this is -32768, with bits 15 to 31 set; cast to short it is 0x8000, bit 15
        /// only.
        /// </summary>
        public const int FloorPlan = -0x8000;
    }

    ///<summary>Per-room visit/event state, stored in <c>RFlags[].flags</c>. The low
    ///five bits (<c>removed..gas</c>) record what happened in the room.</summary>
    ///<remarks>
    ///Bit flags — octal-named in the original source.
    ///Cast to <c>short</c> at the assignment sites, since the body evaluates as
    ///<c>int</c> but the storage is <c>short</c>.
    ///</remarks>
    [System.Flags] public enum RoomStatus : short
    {
        None,
        ///<remarks>Bug detector found the room's bugs and removed them.</remarks>
        Removed = 0x01,
        ///<remarks>Player has entered the room at least once.</remarks>
        Visited = 0x02,
        ///<summary>Gunshot or used grenade has bugged the bodies in the room.</summary>
        Bugged = 04,
        ///<summary>A body was left here — alerts the guards.</summary>
        Bodies = 0x08,
        ///<summary>Tear gas was used here.</summary>
        Gas = 0x10,
    }

    ///<summary>Per-raid-tile properties read from <c>Icon[Ptxt[y 3:7, x 3:7]]</c>.
    ///Multi-bit values combine: eg <c>(int)Photo | Door</c> is a photo on a door.</summary>
    ///<remarks>Bit flags — octal-named in the original source.</remarks>
    [System.Flags]
    public enum TileFlags : short
    {
        None,
        Solid = 0x01,
        Openable = 0x02,
        Buggable = 0x04,
        Photo = 0x08,
        Door = 0x10,
        Tall = 0x20,
        Wide = 0x40,
        Unused80 = 0x80,
        /// <summary>
        /// AtWall and Terminal lie above bit 7, which is why the enum is stored as short rather
        /// than byte.
        /// </summary>
        AtWall = 0x100,
        Terminal = 0x200,
    }

    ///<summary>Outcome bits accumulated across a raid and read by the campaign.</summary>
    ///<remarks>Bit flags — octal-named in the original source.</remarks>
    [System.Flags] public enum RaidResults : byte
    {
        /// <summary>
        /// One raid can set several outcomes, so test single bits rather than comparing the whole
        /// value for equality.
        /// </summary>
        None,
        ///<summary>Recovered a marked document or other information objective.</summary>
        InformationFound = 1,
        ///<summary>Booked at the local police station — adds clearance stains.</summary>
        Arrested = 2,
        ///<summary>Caught by a fleeing crew — adds incrimination.</summary>
        Incriminated = 4,
    }
}
