/*
 * Maps fixed-address tables into a RaidState layout. TextTable pairs each entry's pointer slot
 * with the text it points to, and Records attaches one sub-layout per fixed-size record. Each
 * accessor reaches into the element of a RaidState array chosen by the table delegate. The
 * pointer/length arrays below feed TextTable, and within every one of them each entry starts
 * exactly where the previous one ends.
 */
using System;
using CovertAction.Core.Raid;
using CovertAction.Persistence.Layout;

namespace CovertAction.Persistence.Dgroup;

public static partial class TacDgroup
{
    /// <summary>
    /// Pointer slots are 2 bytes apart, starting at offset. Each text is registered at the address
    /// the slot holds, with its fixed length. The array returned by table must have at least
    /// texts.Length entries, because the getter and setter index it directly.
    /// </summary>
    private static void TextTable(
        StateLayout<RaidState> layout, int offset, string name, (int pointer, int length)[] texts, Func<RaidState, string[]> table)
    {
        for (int i = 0; i < texts.Length; ++i)
        {
            // The copy is needed because a C# for loop shares one variable across iterations.
            // Capturing i would leave every accessor indexing past the last element.
            int index = i;
            var (pointer, length) = texts[index];
            // For example, offset 0x100 with index 3 gives the slot at 0x106 and the label
            // "name[3]". The following Text call uses the same pointer value, so slot and text
            // stay tied together.
            layout.FixedPointer(offset + 2 * index, $"{name}[{index}]", pointer)
                .Text(pointer, length, $"{name}[{index}] text", s => table(s)[index], (s, v) => table(s)[index] = v);
        }
    }

    /// <summary>
    /// Records are laid out back to back at offset + size * index, for count records. Each one
    /// reuses the same recordLayout, bound to the matching element of the array returned by table.
    /// </summary>
    private static void Records<TRecord>(StateLayout<RaidState> layout, int offset, int size, int count, string name, StateLayout<TRecord> recordLayout, Func<RaidState, TRecord[]> table) where TRecord : class
    {
        for (int i = 0; i < count; ++i)
        {
            // The per-iteration copy keeps each accessor on its own element rather than on the
            // final loop value.
            int index = i;
            // For example, offset 0x2000, size 16 and index 2 give 0x2020, labelled "DS:2020
            // name[2]" using four lowercase hex digits.
            int o = offset + size * index;
            layout.Part(o, $"DS:{o:x4} {name}[{index}]", recordLayout, s => table(s)[index]);
        }
    }

    /// <summary>
    /// Expression-bodied, so every read builds a fresh array. Entries are evenly spaced: 9356 + 4 =
    /// 9360.
    /// </summary>
    private static (int pointer, int length)[] MonthNamesTexts =>
    [
        (9356, 4), (9360, 4), (9364, 4), (9368, 4), (9372, 4), (9376, 4), (9380, 4), (9384, 4), (9388, 4), (9392, 4), (9396, 4), (9400, 4)
    ];

    private static (int pointer, int length)[] RankNamesTexts =>
    [
        (10060, 8), (10068, 10), (10078, 11), (10089, 6), (10095, 10), (10105, 14), (10119, 13), (10132, 11)
    ];

    private static (int pointer, int length)[] ClueMethodsTexts =>
    [
        (10950, 18), (10968, 19), (10987, 20), (11007, 19), (11026, 16), (11042, 19), (11061, 18)
    ];

    /// <summary>
    /// Contiguous from 8812 to 9356, where the first entry above begins.
    /// </summary>
    private static (int pointer, int length)[] ActivityPhrasesTexts =>
    [
        (8812, 10), (8822, 16), (8838, 14), (8852, 15), (8867, 16), (8883, 10), (8893, 16), (8909, 12),
        (8921, 16), (8937, 16), (8953, 10), (8963, 12), (8975, 16), (8991, 8), (8999, 12), (9011, 15),
        (9026, 15), (9041, 12), (9053, 15), (9068, 12), (9080, 14), (9094, 16), (9110, 12), (9122, 10),
        (9132, 12), (9144, 15), (9159, 15), (9174, 10), (9184, 17), (9201, 16), (9217, 15), (9232, 15),
        (9247, 10), (9257, 17), (9274, 16), (9290, 14), (9304, 14), (9318, 14), (9332, 10), (9342, 14)
    ];

    /// <summary>
    /// 11150 + 5 = 11155, and each later entry follows the same way.
    /// </summary>
    private static (int pointer, int length)[] ClueTokensTexts =>
    [
        (11150, 5), (11155, 6), (11161, 5), (11166, 6), (11172, 6)
    ];

    /// <summary>
    /// Begins at 12971, exactly where FirstNames1Texts ends (12965 + 6).
    /// </summary>
    private static (int pointer, int length)[] SurnamesTexts =>
    [
        (12971, 7), (12978, 6), (12984, 8), (12992, 9), (13001, 8), (13009, 7),
        (13016, 7), (13023, 8), (13031, 8), (13039, 8), (13047, 6), (13053, 7),
        (13060, 7), (13067, 8), (13075, 10), (13085, 9), (13094, 7), (13101, 5),
        (13106, 7), (13113, 6), (13119, 6), (13125, 6), (13131, 7), (13138, 7),
        (13145, 5), (13150, 7), (13157, 7), (13164, 6), (13170, 8), (13178, 8),
        (13186, 6), (13192, 7), (13199, 6), (13205, 5), (13210, 6), (13216, 7),
        (13223, 6), (13229, 7), (13236, 7), (13243, 7), (13250, 5), (13255, 6),
        (13261, 6), (13267, 7), (13274, 8), (13282, 8), (13290, 5), (13295, 7),
        (13302, 6), (13308, 5), (13313, 6), (13319, 6), (13325, 8), (13333, 8),
        (13341, 7), (13348, 6), (13354, 7), (13361, 6), (13367, 8), (13375, 7),
        (13382, 9), (13391, 9), (13400, 8), (13408, 9)
    ];

    /// <summary>
    /// FirstNames0Texts, FirstNames1Texts and SurnamesTexts form one unbroken run. This one ends at
    /// 12554 + 8 = 12562, the start of FirstNames1Texts.
    /// </summary>
    private static (int pointer, int length)[] FirstNames0Texts =>
    [
        (12129, 9), (12138, 7), (12145, 6), (12151, 8), (12159, 6), (12165, 7), (12172, 8), (12180, 6),
        (12186, 8), (12194, 9), (12203, 5), (12208, 9), (12217, 9), (12226, 9), (12235, 5), (12240, 6),
        (12246, 6), (12252, 4), (12256, 6), (12262, 7), (12269, 6), (12275, 7), (12282, 6), (12288, 5),
        (12293, 8), (12301, 7), (12308, 5), (12313, 6), (12319, 4), (12323, 5), (12328, 8), (12336, 5),
        (12341, 6), (12347, 7), (12354, 7), (12361, 6), (12367, 7), (12374, 6), (12380, 7), (12387, 6),
        (12393, 7), (12400, 8), (12408, 6), (12414, 7), (12421, 8), (12429, 7), (12436, 9), (12445, 5),
        (12450, 9), (12459, 7), (12466, 8), (12474, 7), (12481, 6), (12487, 6), (12493, 8), (12501, 7),
        (12508, 7), (12515, 6), (12521, 6), (12527, 6), (12533, 7), (12540, 6), (12546, 8), (12554, 8)
    ];

    private static (int pointer, int length)[] FirstNames1Texts =>
    [
        (12562, 7), (12569, 7), (12576, 5), (12581, 7), (12588, 7), (12595, 7), (12602, 7), (12609, 5), (12614, 6),
        (12620, 8), (12628, 8), (12636, 6), (12642, 7), (12649, 7), (12656, 9), (12665, 8), (12673, 5), (12678, 4),
        (12682, 5), (12687, 4), (12691, 4), (12695, 5), (12700, 5), (12705, 6), (12711, 8), (12719, 9), (12728, 5),
        (12733, 7), (12740, 6), (12746, 7), (12753, 7), (12760, 7), (12767, 5), (12772, 4), (12776, 6), (12782, 6),
        (12788, 5), (12793, 4), (12797, 6), (12803, 6), (12809, 7), (12816, 8), (12824, 6), (12830, 7), (12837, 8),
        (12845, 8), (12853, 9), (12862, 6), (12868, 7), (12875, 5), (12880, 7), (12887, 6), (12893, 5), (12898, 6),
        (12904, 5), (12909, 6), (12915, 8), (12923, 8), (12931, 7), (12938, 6), (12944, 7), (12951, 7), (12958, 7), (12965, 6)
    ];

    /// <summary>
    /// ClueLabels0Texts through ClueLabels7Texts are one unbroken run from 10171 to 10789. For
    /// example, this table ends at 10259 + 11 = 10270, where ClueLabels1Texts starts.
    /// </summary>
    private static (int pointer, int length)[] ClueLabels0Texts =>
    [
        (10171, 14), (10185, 13), (10198, 16), (10214, 10), (10224, 12), (10236, 14), (10250, 9), (10259, 11)
    ];

    private static (int pointer, int length)[] ClueLabels1Texts =>
    [
        (10270, 14), (10284, 19), (10303, 15), (10318, 15), (10333, 18), (10351, 12), (10363, 10), (10373, 13)
    ];

    private static (int pointer, int length)[] ClueLabels2Texts =>
    [
        (10386, 13), (10399, 13), (10412, 10), (10422, 12), (10434, 14), (10448, 13), (10461, 14), (10475, 12)
    ];

    private static (int pointer, int length)[] ClueLabels3Texts =>
    [
        (10487, 8), (10495, 9), (10504, 9), (10513, 12), (10525, 8), (10533, 6), (10539, 11), (10550, 7)
    ];

    private static (int pointer, int length)[] ClueLabels4Texts =>
    [
        (10557, 10), (10567, 6), (10573, 8), (10581, 8), (10589, 11), (10600, 10), (10610, 10), (10620, 10)
    ];

    /// <summary>
    /// Every entry here and in ClueLabels6Texts is 2 bytes long, so the pointers step by 2.
    /// </summary>
    private static (int pointer, int length)[] ClueLabels5Texts =>
    [
        (10630, 2), (10632, 2), (10634, 2), (10636, 2), (10638, 2), (10640, 2), (10642, 2), (10644, 2)
    ];

    private static (int pointer, int length)[] ClueLabels6Texts =>
    [
        (10646, 2), (10648, 2), (10650, 2), (10652, 2), (10654, 2), (10656, 2), (10658, 2), (10660, 2)
    ];

    /// <summary>
    /// Starts at 10662, right after ClueLabels6Texts' last entry (10660 + 2).
    /// </summary>
    private static (int pointer, int length)[] ClueLabels7Texts =>
    [
        (10662, 17), (10679, 13), (10692, 20), (10712, 12), (10724, 19), (10743, 13), (10756, 13), (10769, 20)
    ];
}
