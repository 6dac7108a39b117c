using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;

namespace CovertAction.Core.Final;

/// <summary>Post-mortem review of a case: the final debriefing's record of the mission.</summary>
public static class CaseReview
{
    /// <summary>
    /// -32768 is 0x8000 as a short, so ORing it into a Status sets only the top bit and keeps the
    /// other flags.
    /// </summary>
    private const short Revealed = -32768;
    private const short AllMessageDetails = 15;
    private const short EverythingKnown = -1;
    private const short EmptyPlace = -1;

    /// <summary>The hidden truth of a finished case, as revealed to the player when time is up.</summary>
    public static void RevealCaseState(FinalState state)
    {
        // a character is fully known once met
        for (int i = 0; i < state.Nperson; ++i)
        {
            // Face 0 marks an unused slot, as ClearPersons leaves it and FindOrCreatePerson treats
            // it, so only this case's characters become fully known.
            if (state.Ps[i].Face != 0)
            {
                // -1 sets all 16 clue bits.
                state.Ps[i].Clues = EverythingKnown;
            }
        }

        // and every activity is fully known
        for (int j = 0; j < state.NACTIVITY; ++j)
        {
            Activity a = state.Ac[j];
            a.Status |= Revealed;
            // Bit j of the doer's Rknown marks activity j as known.
            state.Ps[a.Who].Rknown |= C16.Shl((short)1, j);
        }

        for (int j = 0; j < state.NextSyn; ++j)
        {
            state.Sn[j].Clues |= AllMessageDetails;
        }

        for (int j = 0; j < state.NEVENT; ++j)
        {
            state.Ev[j].Status |= Revealed;
        }
    }

    /// <summary>Clears the recent-scores table.</summary>
    public static void ClearFameTable(FinalState state)
    {
        foreach (FameEntry se in state.FameTable)
        {
            se.Score = -1;
        }
    }

    /// <summary>Writes a clock reading in minutes into the clock text (hour, minute, A/P, month and day) and
    /// returns that text.</summary>
    public static string FormatGameTime(FinalState state, int minutes, OriginalBehaviour behaviour)
    {
        char[] ct = state.ClockText;
        short t = C16.Int(minutes);
        // Worked example: 1505 minutes gives minute 5, 25 hours, GameHour 1 and GameDay 2, read as
        // "01:05 A".
        state.GameMinute = C16.Rem(t, (short)60);
        ct[3] = Digit(state.GameMinute / 10);
        ct[4] = Digit(state.GameMinute % 10);
        int hours = t / 60;
        state.GameHour = (short)(hours % 24);
        // Without the option, hour 0 gives (0 - 1) % 12 + 1 = 0 in C#, shown as "00"; with it,
        // midnight shows as 12. Hour 13 gives 1.
        int twelve = behaviour.FixReportClockAtMidnight && state.GameHour == 0
            ? 12
            : (state.GameHour - 1) % 12 + 1;
        ct[0] = Digit(twelve / 10);
        ct[1] = Digit(twelve % 10);
        ct[6] = state.GameHour > 11 ? 'P' : 'A';
        // The month comes from the case number modulo 12, not from the clock.
        string month = state.MonthNames[state.Pl.Ncase % FinalState.MonthCount];
        CharTable.Put(ct, 9, month + state.ClockDayText);
        // Days count from 1, so minutes 0..1439 are day 1.
        state.GameDay = (short)(hours / 24 + 1);
        ct[13] = Digit(state.GameDay / 10);
        ct[14] = Digit(state.GameDay % 10);
        return CharTable.TextOf(ct);
    }

    /// <summary>C <c>'0' + i</c> for a single decimal digit (0..9).</summary>
    private static char Digit(int value) => (char)C16.UChar(value + '0');
}
