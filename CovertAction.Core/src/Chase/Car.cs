/*
 * Holds one car's chase position, heading and driving values as settable shorts, with Attr packing
 * bit fields that the two computed properties decode.
 */
namespace CovertAction.Core.Chase;
public sealed class Car
{
    public const short SpeedClassMask=0x03,Tracker=0x04,Handling=0x08,ConspicuousnessMask=0x30;
    public const int ConspicuousnessShift=4;
    public short X{get;set;}
    public short Y{get;set;}
    public short Dir{get;set;}
    public bool Flag{get;set;}
    public short MarkX{get;set;}
    public short MarkY{get;set;}
    public short Turn{get;set;}
    public short Alert{get;set;}
    public short Gear{get;set;}
    public short Attr{get;set;}
    /// <summary>
    /// Attr 0x13 gives top gear 3+2=5.
    /// </summary>
    public int TopGear=>(Attr&SpeedClassMask)+2;
    public int Conspicuousness=>(Attr&ConspicuousnessMask)>>ConspicuousnessShift;
}
