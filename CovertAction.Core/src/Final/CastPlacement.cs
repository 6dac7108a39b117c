namespace CovertAction.Core.Final;

/// <summary>
/// Who a cast member of the case works <i>for</i> — CA.S's
/// <c>DESCRIBE_CRIME</c> payloads, and the two defaults it names: the man's own
/// org (<c>BIG_ORG</c>) and the city it opens in (<c>BIG_LOC</c>).
/// </summary>
[Flags]
public enum CastPlacement : short
{
    /// <summary><c>NONE</c>.</summary>
    None = 0,

    /// <summary>
    /// Bits 0 and 1. Bits 2 and 3 are unused, and values combine: Org1 | City1 is 160.
    /// </summary>
    OrgF = 0b000_0001,

    CityF = 0b000_0010,

    /// <summary><c>CITY_2</c>.</summary>
    City2 = 16,

    /// <summary><c>CITY_1</c>.</summary>
    City1 = 32,

    /// <summary><c>ORG_2</c>.</summary>
    Org2 = 64,

    /// <summary><c>ORG_1</c>.</summary>
    Org1 = 128,

    /// <summary>
    /// <c>IS_SPECIAL</c> — the mastermind.
    /// </summary>
    Mastermind = 256,

    /// <summary><c>IS_FEMALE</c>.</summary>
    Female = 512,
}
