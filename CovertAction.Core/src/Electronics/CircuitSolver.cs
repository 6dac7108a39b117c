using System;
using System.Collections.Generic;
using System.Linq;

namespace CovertAction.Core.Electronics;

/// <summary>
/// BUG_SolutionFound, as a best-first search over swaps of the carried
/// chip with the chips on the board. Nodes which are reachable twice in
/// different orders are counted once.
/// </summary>
public static class CircuitSolver
{
    /// <summary>
    /// The search stops exploring after this many nodes, and reports the
    /// board as not winnable unless the target is zero or below.
    /// </summary>
    public const int NodeLimit = 4000;

    /// <summary>
    /// Only the first six columns take part, since Evaluate reads column 6 from the board.
    /// </summary>
    private const int Slots = 6 * 5;

    public static bool CanBeWon(ElectronicsState state, int nodeLimit = NodeLimit)
    {
        int target = CircuitRules.PhoneTarget(state);

        // A chip is flippable when it's not locked.
        // Chips are stored column by column.
        var flippable = new bool[Slots];
        var start = new byte[Slots];
        for (int column = 0; column < 6; column++)
        {
            for (int row = 0; row < ElectronicsState.Rows; row++)
            {
                short chip = state.BUGchip[column][row];
                int slot = column * 5 + row;
                start[slot] = (byte)(chip & ElectronicsState.ChipTypeMask);
                // Locked chips keep their type in every node.
                flippable[slot] = (chip & ElectronicsState.ChipFixed) == 0;
            }
        }

        var queue = new PriorityQueue<Node, int>();
        var seen = new HashSet<(ulong, ulong)>();
        var first = new Node(start, (byte)(state.CarriedChip & ElectronicsState.ChipTypeMask));
        seen.Add(Key(first));
        // Nodes with the fewest lit non-terminal lines are dequeued first.
        queue.Enqueue(first, 0);

        int explored = 0;
        // This counts dequeues, not generated children, so more than nodeLimit nodes can be
        // created.
        while (queue.Count > 0 && explored++ < nodeLimit)
        {
            Node node = queue.Dequeue();

            for (int slot = 0; slot < Slots; slot++)
            {
                // Swapping in the same type would repeat the parent board.
                if (!flippable[slot] || node.Chips[slot] == node.Carried)
                {
                    continue;
                }

                // The array is cloned so the parent's chips stay intact for the remaining slots.
                var chips = (byte[])node.Chips.Clone();
                chips[slot] = node.Carried;
                var child = new Node(chips, node.Chips[slot]);

                // Nodes are keyed on packed values because record equality compares the Chips
                // array by reference.
                if (!seen.Add(Key(child)))
                {
                    continue;
                }

                (int undecided, int on, int pending) = Evaluate(state, child);

                // A board that lights any terminal line is dropped and never expanded.
                if (pending == 0)
                {
                    // The board is won once at least target non-terminal lines carry no signal.
                    if (undecided >= target)
                    {
                        return true;
                    }

                    queue.Enqueue(child, on);
                }
            }
        }

        return target <= 0;
    }

    /// <summary>
    /// Simulates the board from the input pins. <c>undecided</c> counts
    /// non-terminal output lines without a signal, <c>on</c> those with one,
    /// and <c>pending</c> the terminal lines with a signal.
    /// </summary>
    private static (int Undecided, int On, int Pending) Evaluate(ElectronicsState state, Node node)
    {
        Span<short> pin = stackalloc short[ElectronicsState.Lines];
        Span<short> next = stackalloc short[ElectronicsState.Lines];
        for (int line = 0; line < ElectronicsState.Lines; line++)
        {
            pin[line] = state.Pin[0][line];
        }

        for (int column = 0; column < ElectronicsState.Columns; column++)
        {
            for (int row = 0; row < ElectronicsState.Rows; row++)
            {
                int type = column < 6 ? node.Chips[column * 5 + row] : state.BUGchip[column][row] & ElectronicsState.ChipTypeMask;
                short[] table = state.TruthTables[type];
                int index = 2 * (2 * pin[2 * row + 1] + pin[2 * row]);

                for (int line = 0; line < 2; line++)
                {
                    short signal = table[index + line];

                    // Each output is relayed to its linked input.
                    if (column < 6)
                    {
                        // Connect from LayOutWires is a permutation of 0 to 9, so every entry of
                        // next is rewritten before the copy.
                        next[state.Connect[column][2 * row + line]] = signal;
                    }
                    else
                    {
                        next[2 * row + line] = signal;
                    }
                }
            }

            next.CopyTo(pin);
        }

        int on = 0, undecided = 0, pending = 0;
        for (int line = 0; line < ElectronicsState.Lines; line++)
        {
            if (state.TerminalFlags[line])
            {
                pending += pin[line] != 0 ? 1 : 0;
            }
            else if (pin[line] != 0)
            {
                on++;
            }
            else
            {
                undecided++;
            }
        }

        return (undecided, on, pending);
    }

    /// <summary>
    /// Four bits per slot; slots zero to 14 follow the carried chip in the
    /// first half, the rest fill the second.
    /// </summary>
    private static (ulong, ulong) Key(Node node)
    {
        // The carried chip plus 15 slots fill all 64 bits of low. Chip types up to 11 fit in four
        // bits.
        ulong low = node.Carried, high = 0;

        for (int slot = 0; slot < Slots; slot++)
        {
            if (slot < 15)
            {
                low = (low << 4) | node.Chips[slot];
            }
            else
            {
                high = (high << 4) | node.Chips[slot];
            }
        }

        return (low, high);
    }

    /// <summary>
    /// The chips of the first six columns and the chip a player is carrying.
    /// </summary>
    private sealed record Node(byte[] Chips, byte Carried);
}
