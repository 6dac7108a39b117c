/*
 * Helpers that map fixed-size tables of ElectronicsState onto a StateLayout by registering one
 * layout entry per row, each reading its own element of the state's array. Records places record
 * rows, TextTable places pointer slots plus the text each points at, and Rows places Int16 arrays;
 * the tuple tables supply pointer and size for the text rows.
 */
using System;
using CovertAction.Core.Electronics;
using CovertAction.Persistence.Layout;

namespace CovertAction.Persistence.Dgroup;

public static partial class BugDgroup
{
    private static void Records<TRecord>(StateLayout<ElectronicsState> layout, int offset, string name, int size, int count, StateLayout<TRecord> record, Func<ElectronicsState, TRecord[]> table) where TRecord : class
    {
        for (int index = 0; index < count; index++)
        {
            // The copy gives each lambda its own row; capturing the for variable directly would
            // leave every lambda reading the final index, count.
            var row = index;

            // Row r starts at offset + size*r, so with size 12 row 3 starts at offset + 36.
            layout.Part(offset + size * row, $"{name}[{row}]", record, s => table(s)[row]);
        }
    }

    private static void TextTable(StateLayout<ElectronicsState> layout, int offset, string name, (int pointer, int size)[] texts, Func<ElectronicsState, string[]> table)
    {
        for (int index = 0; index < texts.Length; index++)
        {
            var row = index;
            var address = texts[row];

            // Pointer slots are 2 apart from offset, and each one also registers its text at the
            // pointer's address with a getter and a setter into the string array.
            layout.FixedPointer(offset + 2 * row, $"{name}[{row}]", address.pointer).Text(address.pointer, address.size, $"{name}[{row}] text", s => table(s)[row], (s, v) => table(s)[row] = v);
        }
    }

    private static void Rows(StateLayout<ElectronicsState> layout, int offset, string name, int outer, int inner, Func<ElectronicsState, short[][]> table)
    {
        for (int index = 0; index < outer; index++)
        {
            var row = index;

            // Each row spans 2*inner units, so with inner 4 row 3 starts at offset + 24.
            layout.Int16Array(offset + 2 * inner * row, inner, $"{name}[{row}]", s => table(s)[row]);
        }
    }

    /// <summary>
    /// Texts are packed back to back, each pointer being the previous one plus its size: 7242 + 8 =
    /// 7250.
    /// </summary>
    static (int pointer, int size)[] RankNamesTexts => [(7242, 8), (7250, 10), (7260, 11), (7271, 6), (7277, 10), (7287, 14), (7301, 13), (7314, 11)];

    static (int pointer, int size)[] ClueMethodsTexts => [(8132, 18), (8150, 19), (8169, 20), (8189, 19), (8208, 16), (8224, 19), (8243, 18)];

    static (int pointer, int size)[] ActivityPhrasesTexts => [(5994, 10), (6004, 16), (6020, 14), (6034, 15), (6049, 16), (6065, 10), (6075, 16), (6091, 12), (6103, 16), (6119, 16), (6135, 10), (6145, 12), (6157, 16), (6173, 8), (6181, 12), (6193, 15), (6208, 15), (6223, 12), (6235, 15), (6250, 12), (6262, 14), (6276, 16), (6292, 12), (6304, 10), (6314, 12), (6326, 15), (6341, 15), (6356, 10), (6366, 17), (6383, 16), (6399, 15), (6414, 15), (6429, 10), (6439, 17), (6456, 16), (6472, 14), (6486, 14), (6500, 14), (6514, 10), (6524, 14)];

    static (int pointer, int size)[] ClueTokensTexts => [(8332, 5), (8337, 6), (8343, 5), (8348, 6), (8354, 6)];
}
