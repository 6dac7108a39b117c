/*
 * Describes where packed texts sit in the data segment, as tables of (offset, maximum length)
 * slots for month names, variable names and values, first names, surnames and key phrases. The
 * slots within each table are laid end to end, so each offset equals the previous offset plus the
 * previous maximum length. The tables are private, so only members of this class can read them.
 * The public Layout is built once from Build when the class is first initialized.
 */
using CovertAction.Core.Electronics;
using CovertAction.Persistence.Layout;

namespace CovertAction.Persistence.Dgroup;

/// <summary>
/// Data-segment packed-text table layout. Holds the fixed offsets and maximum
/// lengths of the month names, variable names, first names, surnames, key
/// phrases and variable values, and exposes the resulting state layout.
/// </summary>
public static partial class BugDgroup
{
    /// <summary>
    /// Scratch byte ranges (start, end).
    /// </summary>
    public static IReadOnlyList<(int Start, int End)> Scratch { get; } = [
        (12020, 12022),
        (14862, 14878),
        (14846, 14862),
        (30622, 30636),
    ];

    /// <summary>
    /// Twelve four-byte slots, one per month, running from 6538 through 6585 (6582 + 4 - 1).
    /// </summary>
    private static readonly (int Offset, int MaxLength)[] MonthTexts = [
        (6538, 4), (6542, 4), (6546, 4), (6550, 4),
        (6554, 4), (6558, 4), (6562, 4), (6566, 4),
        (6570, 4), (6574, 4), (6578, 4), (6582, 4),
    ];

    /// <summary>
    /// Seven eight-byte slots ending at 8740 (8732 + 8), which is exactly where the first value
    /// slot in VariableValueTexts begins.
    /// </summary>
    private static readonly (int Offset, int MaxLength)[] VariableNameTexts = [
        (8684, 8),
        (8692, 8),
        (8700, 8),
        (8708, 8),
        (8716, 8),
        (8724, 8),
        (8732, 8),
    ];

    /// <summary>
    /// 128 slots of four to nine bytes. The widths vary per entry, so each offset must be the
    /// previous offset plus its width: 9311 + 9 = 9320, then 9320 + 7 = 9327. The last slot ends at
    /// 10153 (10147 + 6), the first surname offset.
    /// </summary>
    private static readonly (int Offset, int MaxLength)[] FirstNameTexts = [
        (9311, 9), (9320, 7), (9327, 6), (9333, 8),
        (9341, 6), (9347, 7), (9354, 8), (9362, 6),
        (9368, 8), (9376, 9), (9385, 5), (9390, 9),
        (9399, 9), (9408, 9), (9417, 5), (9422, 6),
        (9428, 6), (9434, 4), (9438, 6), (9444, 7),
        (9451, 6), (9457, 7), (9464, 6), (9470, 5),
        (9475, 8), (9483, 7), (9490, 5), (9495, 6),
        (9501, 4), (9505, 5), (9510, 8), (9518, 5),
        (9523, 6), (9529, 7), (9536, 7), (9543, 6),
        (9549, 7), (9556, 6), (9562, 7), (9569, 6),
        (9575, 7), (9582, 8), (9590, 6), (9596, 7),
        (9603, 8), (9611, 7), (9618, 9), (9627, 5),
        (9632, 9), (9641, 7), (9648, 8), (9656, 7),
        (9663, 6), (9669, 6), (9675, 8), (9683, 7),
        (9690, 7), (9697, 6), (9703, 6), (9709, 6),
        (9715, 7), (9722, 6), (9728, 8), (9736, 8),
        (9744, 7), (9751, 7), (9758, 5), (9763, 7),
        (9770, 7), (9777, 7), (9784, 7), (9791, 5),
        (9796, 6), (9802, 8), (9810, 8), (9818, 6),
        (9824, 7), (9831, 7), (9838, 9), (9847, 8),
        (9855, 5), (9860, 4), (9864, 5), (9869, 4),
        (9873, 4), (9877, 5), (9882, 5), (9887, 6),
        (9893, 8), (9901, 9), (9910, 5), (9915, 7),
        (9922, 6), (9928, 7), (9935, 7), (9942, 7),
        (9949, 5), (9954, 4), (9958, 6), (9964, 6),
        (9970, 5), (9975, 4), (9979, 6), (9985, 6),
        (9991, 7), (9998, 8), (10006, 6), (10012, 7),
        (10019, 8), (10027, 8), (10035, 9), (10044, 6),
        (10050, 7), (10057, 5), (10062, 7), (10069, 6),
        (10075, 5), (10080, 6), (10086, 5), (10091, 6),
        (10097, 8), (10105, 8), (10113, 7), (10120, 6),
        (10126, 7), (10133, 7), (10140, 7), (10147, 6),
    ];

    /// <summary>
    /// 64 slots of five to ten bytes, continuing directly after the first names and ending at 10599
    /// (10590 + 9). Changing any width shifts every later offset in this table.
    /// </summary>
    private static readonly (int Offset, int MaxLength)[] SurnameTexts = [
        (10153, 7), (10160, 6), (10166, 8), (10174, 9), (10183, 8),
        (10191, 7), (10198, 7), (10205, 8), (10213, 8), (10221, 8),
        (10229, 6), (10235, 7), (10242, 7), (10249, 8), (10257, 10),
        (10267, 9), (10276, 7), (10283, 5), (10288, 7), (10295, 6),
        (10301, 6), (10307, 6), (10313, 7), (10320, 7), (10327, 5),
        (10332, 7), (10339, 7), (10346, 6), (10352, 8), (10360, 8),
        (10368, 6), (10374, 7), (10381, 6), (10387, 5), (10392, 6),
        (10398, 7), (10405, 6), (10411, 7), (10418, 7), (10425, 7),
        (10432, 5), (10437, 6), (10443, 6), (10449, 7), (10456, 8),
        (10464, 8), (10472, 5), (10477, 7), (10484, 6), (10490, 5),
        (10495, 6), (10501, 6), (10507, 8), (10515, 8), (10523, 7),
        (10530, 6), (10536, 7), (10543, 6), (10549, 8), (10557, 7),
        (10564, 9), (10573, 9), (10582, 8), (10590, 9),
    ];

    /// <summary>
    /// 64 slots in three runs. The first run has 40 slots of six to nineteen bytes ending at 7812
    /// (7802 + 10). The second has 16 two-byte slots from 7812 to 7844. The third has 8 wider slots
    /// ending at 7971 (7951 + 20).
    /// </summary>
    private static readonly (int Offset, int MaxLength)[] KeyPhraseTexts = [
        (7353, 14), (7367, 13), (7380, 16), (7396, 10), (7406, 12),
        (7418, 14), (7432, 9), (7441, 11), (7452, 14), (7466, 19),
        (7485, 15), (7500, 15), (7515, 18), (7533, 12), (7545, 10),
        (7555, 13), (7568, 13), (7581, 13), (7594, 10), (7604, 12),
        (7616, 14), (7630, 13), (7643, 14), (7657, 12), (7669, 8),
        (7677, 9), (7686, 9), (7695, 12), (7707, 8), (7715, 6),
        (7721, 11), (7732, 7), (7739, 10), (7749, 6), (7755, 8),
        (7763, 8), (7771, 11), (7782, 10), (7792, 10), (7802, 10),
        (7812, 2), (7814, 2), (7816, 2), (7818, 2), (7820, 2),
        (7822, 2), (7824, 2), (7826, 2), (7828, 2), (7830, 2),
        (7832, 2), (7834, 2), (7836, 2), (7838, 2), (7840, 2),
        (7842, 2),
        (7844, 17), (7861, 13), (7874, 20), (7894, 12), (7906, 19),
        (7925, 13), (7938, 13), (7951, 20),
    ];

    /// <summary>
    /// Seven value slots that mirror the seven variable names. The first and last are 52 bytes and
    /// the middle five are 26, so the table spans 8740 to 8974.
    /// </summary>
    private static readonly (int Offset, int MaxLength)[] VariableValueTexts = [
        (8740, 52),
        (8792, 26),
        (8818, 26),
        (8844, 26),
        (8870, 26),
        (8896, 26),
        (8922, 52),
    ];

    /// <summary>
    /// Initialized once and shared, so every read returns the same layout instance.
    /// </summary>
    public static StateLayout<ElectronicsState> Layout { get; } = Build();
}
