using CovertAction.Core.Raid;
using CovertAction.Persistence.Layout;
using CovertAction.Persistence.Sections;

namespace CovertAction.Persistence.Dgroup;

/// <summary>The map image: the room containers, how large each one is and what it
/// holds, the doors, objects and enemies, and grenades.</summary>
public static partial class TacDgroup
{
    /// <summary>
    /// Seven packed 8-long slots from 11502; value texts begin at 11558, exactly where these end.
    /// </summary>
    private static readonly (int Start, int Length)[] VariableNameTexts =
    {
        (11502, 8), (11510, 8), (11518, 8), (11526, 8),
        (11534, 8), (11542, 8), (11550, 8),
    };

    /// <summary>
    /// Seven packed slots, 52 for the first and last and 26 between, from 11558 to 11792.
    /// </summary>
    private static readonly (int Start, int Length)[] VariableValueTexts =
    {
        (11558, 52), (11610, 26), (11636, 26), (11662, 26),
        (11688, 26), (11714, 26), (11740, 52),
    };

    /// <summary>The whole raid-state layout.</summary>
    public static StateLayout<RaidState> Layout { get; } = Build();
}
