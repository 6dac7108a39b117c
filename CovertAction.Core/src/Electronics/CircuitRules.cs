using System;
using System.Linq;
using CovertAction.Core.Shared;

namespace CovertAction.Core.Electronics;

/// <summary>
/// The circuit rules from BUG.CPP.
/// </summary>
public static class CircuitRules
{
    /// <summary>
    /// Chip types, and the lowest type allowed in the last chip column.
    /// </summary>
    private const int HighestChipType = 11;
    private const int LastColumn = 6;
    private const int LowestTypeOfLastColumn = 4;

    /// <summary>
    /// Each chip occupies four wire cells.
    /// </summary>
    private const int CellsPerChip = 4;
    private const int FirstOutputCellColumn = 7;
    private const int FirstOutputCellRow = 1;

    /// <summary>
    /// The combination used for a horizontal wire.
    /// </summary>
    private const Wire Straight = Wire.West | Wire.East;

    /// <summary>The highest board difficulty before the bonus level.</summary>
    public const int HighestBoardDifficulty = 3;
    public const int DormantBoardDifficulty = 4;

    /// <summary>
    /// BUG_Init resets signals to their entry state.
    /// </summary>
    public static void ResetSignals(ElectronicsState state)
    {
        // Each pin column has ten lines: two per chip row, five rows.
        for (int line = 0; line < ElectronicsState.Lines; line++)
        {
            foreach (short[] column in state.Pin)
            {
                // Every pin column, the input column included, starts at -1 before column zero is
                // filled in.
                column[line] = ElectronicsState.NoSignal;
            }

            state.Pin[0][line] = line % 4 is 0 or 3 ? (short)1 : (short)0;
        }
    }

    /// <summary>
    /// BUG_Difficulty.
    /// </summary>
    public static short BoardDifficulty(int level, int rating, OriginalBehaviour behaviour = null)
    {
        int maximum = behaviour?.CutContent.HardestCircuit == true ? DormantBoardDifficulty : HighestBoardDifficulty;
        // Level 5 with rating 3 gives 3. Level 2 with rating 4 gives -1, which is clamped to 0.
        // The cap is 4 only when HardestCircuit is set.
        return (short)GameLibrary.Clamp(level - rating + 1, 0, maximum);
    }

    /// <summary>
    /// BUG_LayOutWires.
    ///
    /// Each column is a row of links between the pins of one chip column.
    /// The finished board must have between four times the difficulty and
    /// four more crossovers.
    /// </summary>
    public static void LayOutWires(ElectronicsState state)
    {
        int crossovers;

        do
        {
            crossovers = 0;

            // The whole board is redrawn until crossovers fall between 4*Diff and 4*Diff+4, so
            // Diff 2 needs 8 to 12. Each column allows at most four, 24 over six columns.
            for (int column = 0; column < LastColumn; column++)
            {
                bool crossed = false;

                for (int row = 0; row < ElectronicsState.Rows; row++)
                {
                    (int x, int y) = OutputCell(column, row, 0);
                    int top = 2 * row;
                    int bottom = top + 1;
                    short[] links = state.Connect[column];

                    // Two rows in three get straight wires.
                    if (GameLibrary.RandomBelow(state.Random, 3) < 2)
                    {
                        SetCells(state, x, y, Straight, Straight, Straight, Straight);
                        links[top] = (short)top;
                        links[bottom] = (short)bottom;

                        // A crossover needs the row above in the same column to be straight too.
                        // The crossed flag resets at each column.
                        if (crossed)
                        {
                            crossovers++;

                            // Crossing wire.
                            SetCells(state, x, y, (Wire)0x41, (Wire)5, null, null);
                            // Cells north of it.
                            SetCells(state, x, y - 1, (Wire)18, (Wire)144, null, null);
                            SetCells(state, x, y - 2, (Wire)9, (Wire)33, null, null);
                            SetCells(state, x, y - 3, (Wire)80, (Wire)20, null, null);

                            // Swaps this row's top line with the bottom line of the row above,
                            // replacing the straight link set there.
                            links[top] = (short)(top - 1);
                            links[top - 1] = (short)top;
                        }

                        crossed = true;
                    }
                    else
                    {
                        SetCells(state, x, y, Wire.SouthEast | Wire.West, Wire.East | Wire.SouthWest, (Wire)66, (Wire)132);
                        // The two lines of this row cross over each other.
                        links[top] = (short)bottom;
                        links[bottom] = (short)top;
                        crossed = false;
                    }
                }
            }
        }
        while (crossovers < 4 * state.Diff || crossovers > 4 * state.Diff + 4);

        // This must follow the retry loop, because each pass rewrites these bottom cells of row
        // four and would drop bit 16. Column zero is not marked.
        for (int column = 1; column < LastColumn; column++)
        {
            (int x, int y) = OutputCell(column, 4, 1);
            state.Board[x][y] |= 16;
            state.Board[x + 1][y] |= 16;
        }
    }

    /// <summary>
    /// BUG_InitChip.
    /// </summary>
    public static short RandomChipType(ElectronicsState state)
    {
        // The type is Diff plus a draw below Diff + 6, capped at 11. At Diff 4, draws of 7 and up
        // all become 11.
        return (short)GameLibrary.Clamp(GameLibrary.RandomBelow(state.Random, state.Diff + 6) + state.Diff, 0, HighestChipType);
    }

    /// <summary>
    /// The chip type placements from BUG_Init.
    /// </summary>
    public static void PlaceRandomChips(ElectronicsState state)
    {
        for (int column = 0; column < ElectronicsState.Columns; column++)
        {
            for (int row = 0; row < ElectronicsState.Rows; row++)
            {
                short type;

                do
                {
                    // The last column is redrawn until its type is at least 4, which uses up extra
                    // random draws.
                    type = state.BUGchip[column][row] = RandomChipType(state);
                }
                while (column == LastColumn && type < LowestTypeOfLastColumn);
            }
        }
    }

    /// <summary>
    /// BUG_PropagateSignals. Change notifications carry the cell position
    /// and the new signal.
    /// </summary>
    public static void PropagateSignals(ElectronicsState state, Action<int, int, int> changed)
    {
        // Columns must run left to right, because column c reads Pin[2c], which column c - 1
        // filled.
        for (int column = 0; column < ElectronicsState.Columns; column++)
        {
            short[] outputColumn = state.Pin[(2 * column) + 1];

            for (int row = 0; row < ElectronicsState.Rows; row++)
            {
                for (int line = 0; line < 2; line++)
                {
                    int index = (2 * row) + line;
                    short old = outputColumn[index];
                    outputColumn[index] = ChipOutput(state, column, row, line);

                    // Only changed values are reported. After ResetSignals every output is -1, so
                    // the first pass reports each one whose new value differs from -1.
                    if (changed != null && old != outputColumn[index])
                    {
                        (int x, int y) = OutputCell(column, row, line);
                        changed(x, y, outputColumn[index]);
                    }

                    // The last column has no successor, so its outputs stay in Pin[13].
                    if (column < LastColumn)
                    {
                        state.Pin[(2 * column) + 2][state.Connect[column][index]] = outputColumn[index];
                    }
                }
            }
        }
    }

    /// <summary>
    /// The output signal of one line of a chip, from its truth table.
    /// </summary>
    private static short ChipOutput(ElectronicsState state, int column, int row, int line)
    {
        // Masks off the 0x40 lock flag and the 0x80 reveal flag.
        int type = state.BUGchip[column][row] & ElectronicsState.ChipTypeMask;
        short[] input = state.Pin[2 * column];
        short left = input[2 * row];
        short right = input[(2 * row) + 1];

        return state.TruthTables[type][2 * ((2 * right) + left) + line];
    }

    /// <summary>
    /// BUG_AssignTerminals, returning whether the board is usable: the sum of
    /// the output signals must match the phone tap target, and there may be
    /// no more full crossovers than the difficulty allows.
    /// </summary>
    public static bool AssignTerminals(ElectronicsState state)
    {
        short[] outputColumn = state.Pin[2 * LastColumn + 1];
        int total = 0;
        int crossovers = 0;

        for (int line = 0; line < ElectronicsState.Lines; line++)
        {
            total += outputColumn[line];
            state.TerminalFlags[line] = outputColumn[line] == 0;

            // Both lines of a row share one pair index, so a row with both lines on is counted
            // twice. That is why the count is halved below.
            int pair = line & ~1;
            if (outputColumn[pair] != 0 && outputColumn[pair + 1] != 0)
            {
                crossovers++;
            }
        }

        int fullCrossovers = crossovers / 2;

        // PhoneTapTarget is 6 at Diff 0 or 1, 5 at Diff 2 or 3, and 4 at Diff 4.
        return total == PhoneTapTarget(state) && (crossovers == 0 || fullCrossovers <= 4 - state.Diff);
    }

    /// <summary>
    /// BUG_RevealChips.
    /// </summary>
    public static void RevealChips(ElectronicsState state)
    {
        for (int column = 0; column < ElectronicsState.Columns; column++)
        {
            for (int row = 0; row < ElectronicsState.Rows; row++)
            {
                // The roll is 1 to 3, so Diff 0 or 1 reveals every chip and Diff 4 reveals none.
                // Column 6 is always revealed.
                if (GameLibrary.RandomBelow(state.Random, 3) + 1 >= state.Diff || column == LastColumn)
                {
                    state.BUGchip[column][row] |= ElectronicsState.ChipShown;
                }
            }
        }
    }

    /// <summary>
    /// BUG_LockChips.
    /// </summary>
    public static void LockChips(ElectronicsState state)
    {
        int locked = 0;

        // Only columns 0 to 5 are picked. Diff 0 locks nothing, and Diff 3 locks six chips.
        while (locked < 2 * state.Diff)
        {
            int column = GameLibrary.RandomBelow(state.Random, 6);
            int row = GameLibrary.RandomBelow(state.Random, 5);
            short chip = state.BUGchip[column][row];

            // Chip types of three and below are not lockable; the sixth
            // column is only locked on the bonus level.
            if (chip > 3 && (chip & ElectronicsState.ChipFixed) == 0 && (column != 5 || state.Diff == DormantBoardDifficulty))
            {
                // The ChipFixed check above keeps a chip from being counted twice. On the bonus level
                // locked chips stay hidden; otherwise locking also reveals them.
                chip |= ElectronicsState.ChipFixed;

                if (state.Diff != DormantBoardDifficulty)
                {
                    chip |= ElectronicsState.ChipShown;
                }

                state.BUGchip[column][row] = chip;
                locked++;
            }
        }
    }

    /// <summary>
    /// The columns and rows on the Board of the output cells.
    /// </summary>
    public static (int X, int Y) OutputCell(int column, int row, int line)
    {
        return (CellsPerChip * column + FirstOutputCellColumn, CellsPerChip * row + FirstOutputCellRow + line);
    }

    /// <summary>
    /// The number of signals needed to tap the phone.
    /// </summary>
    public static int PhoneTarget(ElectronicsState state) =>
        state.Mode != 0 ? 5 : PhoneTapTarget(state);

    /// <summary>
    /// The tap target derived from the difficulty. See CircuitSolver.CanBeWon.
    /// </summary>
    private static int PhoneTapTarget(ElectronicsState state) => -(state.Diff / 2 - 6);

    /// <summary>
    /// Sets the cells of a chip column at a position. The bottom cells are
    /// optional.
    /// </summary>
    private static void SetCells(
        ElectronicsState state, int x, int y,
        Wire left, Wire right, Wire? belowLeft = null, Wire? belowRight = null)
    {
        state.Board[x][y] = (short)left;
        state.Board[x + 1][y] = (short)right;

        // Both bottom values are needed; one alone is ignored.
        if (belowLeft.HasValue && belowRight.HasValue)
        {
            state.Board[x][y + 1] = (short)belowLeft.Value;
            state.Board[x + 1][y + 1] = (short)belowRight.Value;
        }
    }
}
