/*
 * Shows the case board and lets the player open a suspect's detail page. ShowClues repeats a
 * cycle: DrawClueList lists each member that has at least one clue, PickRow takes a choice, and
 * ShowClueDetail shows the chosen member. DrawClueList fills Mitem and Mindex, and PickRow reads
 * them together with ClueListSelection, so PickRow depends on the list having just been drawn. The
 * same maths places a row when it is drawn (DrawClueList) and when it is hit-tested (ClueRowArea).
 */
namespace CovertAction.Presentation.Game;

using CovertAction.Core.Campaign;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Presentation.Library;

/// <summary>
/// The case board: every suspect some clue has been found on, and the detail page for
/// one of them.
///
/// The list puts one row per suspect, alternating between two columns, each on a
/// coloured stripe and carrying the clue label and an «Arrested» or «Turned» note
/// where that applies. Picking a row opens that suspect's page.
/// </summary>
public sealed class ClueScreens
{
    private readonly CampaignState state;
    private readonly Boundaries world;
    private readonly CampaignScreens screens;

    private const int Black = 0;
    private const int BlueGrey = 5;
    private const int Grey = 7;
    private const int DarkGrey = 8;
    private const int Red = 12;
    private const int White = 15;
    /// <summary>
    /// Status bit meaning "already given a row" during one DrawClueList pass, so a member with
    /// several clues appears once.
    /// </summary>
    private const int Listed = 0x4000;

    public ClueScreens(CampaignState state, Boundaries world, CampaignScreens screens)
    {
        this.state = state;
        this.world = world;
        this.screens = screens;
    }

    /// <summary>
    /// The parameter is never read. After each detail page the list is redrawn from scratch,
    /// because that page has covered it.
    /// </summary>
    public void ShowClues(int unused)
    {
        while (true)
        {
            DrawClueList();
            if (!PickRow())
            {
                return;
            }

            // Mitem maps a row index to a member index, and ClueListSelection is always below
            // Mindex, so this reads a filled slot.
            ShowClueDetail(state.Mitem[state.ClueListSelection]);
        }
    }

    // ----------------------------------------------------------------------
    //  The list
    // ----------------------------------------------------------------------

    private void DrawClueList()
    {
        world.Graphics.FillRect(state.Rp1, 0, 0, 320, 20, DarkGrey);
        for (int member = 0; member < state.NACTIVITY; member++)
        {
            // Clears the marks left by the previous pass; otherwise every member listed last time
            // would be skipped.
            state.Ac[member].Status &= ~Listed;
        }

        state.Mindex = 0;
        int top = 6;
        // Rows follow the order of each member's first clue among the 80 slots. An Act of -1 marks
        // an empty slot.
        for (int clue = 0; clue < 80; clue++)
        {
            int member2 = state.Cl[clue].Act;
            if (member2 == -1 || (state.Ac[member2].Status & Listed) != 0)
            {
                continue;
            }

            state.Ac[member2].Status |= Listed;
            state.Mitem[state.Mindex++] = (short)member2;
            short alert = state.Ps[state.Ac[member2].Who].Alert;
            // An Alert of -1 gets the arrested note and -3 the turned note; any other value leaves
            // the note empty.
            string note = alert == -1 ? state.StrCluesArrested : alert == -3 ? state.StrCluesTurned : "";
            state.Txt.Text = "";
            CampaignTexts.AppendClueLabel(state, state.Cl[clue].Key1);
            // Mindex has already been incremented here, so the first row takes RowColours[1]. On
            // CGA every stripe is colour 2.
            int stripe = !state.CGA ? state.RowColours[state.Mindex & 3] : 2;
            world.Graphics.FillRect(state.Rp1, 0, top + 8, 320, 8, stripe);
            // After the increment, odd counts go right. Row 0 (Mindex 1) starts at x 160 and row 1
            // at x 0, which matches ClueRowArea.
            int left = (state.Mindex & 1) != 0 ? 160 : 0;
            screens.Screens.DrawTitleBar(left, top, stripe);
            world.Graphics.FillRect(state.Rp1, left + 12, top + 1, 134, 9, Grey);
            screens.Text.DrawTextCentered(state.Txt.Text, left + 80, top + 2, Black);
            screens.Text.DrawTextCentered(note, left + 80, top + 6, Red);
            // Each row sits 6 pixels below the previous one but in the other column, so rows
            // within one column are 12 apart.
            top += 6;
        }

        // Fills from top+10 down to y 200, since top+10 plus a height of 190-top gives 200.
        world.Graphics.FillRect(state.Rp1, 0, top + 10, 320, 190 - top, DarkGrey);
        state.Txt.Text = state.StrCluesHeading;
        screens.Output.DrawTextFlag0(state.Txt.Text, 144, top + 16, White);
        screens.Output.DrawRectOutline(142, top + 14, screens.Text.TextWidth(state.Txt.Text) + 4, 10, Grey);
        screens.Output.DrawRectOutline(16, top + 12, 288, 24, Black);
    }

    private bool PickRow()
    {
        int result = 0;
        screens.Input.BeginPointer();
        do
        {
            HitArea selected = ClueRowArea(state.ClueListSelection);
            world.Graphics.RecolorRect(state.Rp1, selected.X, selected.Y, selected.Width, selected.Height, Grey, White);
            screens.Output.WaitVsync(20);
            int key;
            PointerEvent pointer = PointerEvent.Nothing;
            // Polls the joystick first and asks the pointer only when the joystick has no key. The
            // loop ends on any key, pointer action or waiting keyboard key.
            do
            {
                key = screens.Input.PollJoystickKey();
                if (key == -1)
                {
                    pointer = screens.Input.ReadPointer(ClueRowAt);
                }
            }
            while (key == -1 && pointer.Action == PointerAction.None && world.Input.NoKeyWaiting());

            // The keyboard is read only when the pointer produced nothing, so a pointer action is
            // never mixed with a keyboard key.
            if (pointer.Action == PointerAction.None && !world.Input.NoKeyWaiting())
            {
                key = screens.Input.ReadKey();
            }

            switch (pointer.Action)
            {
                case PointerAction.Point:
                    state.ClueListSelection = (short)pointer.Choice;
                    break;
                case PointerAction.Accept:
                    // An accept outside every row (Choice below 0) is ignored. Inside a row it
                    // selects that row and acts as Enter.
                    if (pointer.Choice >= 0)
                    {
                        state.ClueListSelection = (short)pointer.Choice;
                        key = 13;
                    }
                    break;
                case PointerAction.Cancel:
                    key = 27;
                    break;
            }

            switch (key)
            {
                // Moves the selection down or up one row, clamped to 0..Mindex-1. For example,
                // with 3 rows the selection stops at 2.
                case 0x5000:
                    if (state.Mindex - 1 > state.ClueListSelection)
                    {
                        state.ClueListSelection++;
                    }
                    break;
                case 0x4800:
                    if (state.ClueListSelection > 0)
                    {
                        state.ClueListSelection--;
                    }
                    break;
                case 13:
                case 32:
                    result = 1;
                    break;
                case 27:
                    result = -1;
                    break;
            }

            world.Graphics.RecolorRect(state.Rp1, selected.X, selected.Y, selected.Width, selected.Height, White, Grey);
        }
        while (result == 0);

        screens.Input.FlushInput();
        // Returns true when a row is accepted (Enter or Space) and false on Escape or cancel.
        return result != -1;
    }

    private static HitArea ClueRowArea(int row)
    {
        // Worked example: row 3 is odd, so it lands in the left column at x 12, y 25, matching the
        // box drawn at left+12, top+1.
        return new HitArea((row & 1) != 0 ? 12 : 160 + 12, 6 * row + 7, 136, 9);
    }

    private int ClueRowAt(int x, int y)
    {
        // Rebuilt on every pointer read from the current Mindex, so the hit areas always match the
        // rows drawn.
        var areas = new HitArea[state.Mindex];
        for (int row = 0; row < areas.Length; row++)
        {
            areas[row] = ClueRowArea(row);
        }

        return PointerHit.Area(x, y, areas);
    }

    // ----------------------------------------------------------------------
    //  The detail pages
    // ----------------------------------------------------------------------

    /// <summary>
    /// Shows one suspect's case: each clue on that suspect with its source organisation
    /// and city, in panels of random shade, then for every clue that shows a face the
    /// portrait and whether the suspect has been arrested, is in hiding or was turned.
    /// </summary>
    public void ShowClueDetail(int member)
    {
        screens.Screens.DrawScreenFrame(state.StrClueDetailTitle, 14);
        int top = 16;
        for (int clue = 0; clue < 80; clue++)
        {
            Clue entry = state.Cl[clue];
            if (entry.Act != member)
            {
                continue;
            }

            // Random value from 4 to 15. The first clue on the page gets no panel, because top is
            // still 16.
            int panel = GameLibrary.RandomBelow(state.Random, 12) + 4;
            if (top != 16)
            {
                screens.Screens.DrawPanel(panel, top - 2);
            }

            state.Rp1.BPen = White;
            state.Txt.Text = state.StrClueDetailSource;
            state.Txt.Text += state.Orgs[entry.Sorg].Name;
            state.Txt.Text += state.StrClueDetailSlash;
            state.Txt.Text += state.Ct[entry.Sloc].Name;
            state.Txt.Text += state.StrClueDetailSourceEnd;
            CampaignLibrary.ActivityClueText(state.Cl, clue, screens.Clues.AppendClueText);
            state.Txt.Text += state.StrClueDetailEnd;
            // Takes the returned y plus 4 as the next top; the next panel is drawn 2 pixels above
            // that.
            top = screens.Text.DrawWrappedText(32, panel + 8, top, BlueGrey) + 4;
        }

        top = 16;
        for (int clue = 0; clue < 80; clue++)
        {
            Clue entry = state.Cl[clue];
            // Only clues whose Info1 has a high byte of 1 get this second pass.
            if (entry.Act != member || (entry.Info1 >> 8) != 1)
            {
                continue;
            }

            state.Txt.Text = "";
            CampaignLibrary.AppendActivityText(
                state.Txt,
                state.Cl,
                state.ActivityPhrases,
                state.StrCluePeriod,
                clue,
                key => CampaignTexts.AppendClueLabel(state, key),
                (c, subject) => CampaignTexts.AppendClueSubject(state, c, subject));
            screens.Screens.DrawPortrait(state.Picface, 88 + 176, 8 + 8);
            screens.Output.DrawImage(state.Sprite, 108, 88 + 211, 40);
            // Alert -1, -2 and -3 each print their own red status line; any other value prints
            // none.
            short alert = state.Ps[state.Ac[entry.Act].Who].Alert;
            if (alert == -1)
            {
                screens.Output.DrawTextFlag0(state.StrClueDetailArrested, 88 + 170, 8 + 44, Red);
            }

            if (alert == -2)
            {
                screens.Output.DrawTextFlag0(state.StrClueDetailInHiding, 88 + 170, 8 + 44, Red);
            }

            if (alert == -3)
            {
                screens.Output.DrawTextFlag0(state.StrClueDetailTurned, 88 + 170, 8 + 44, Red);
            }

            // Starting from 16 and adding 64 per clue, top passes 144 after the third clue, so at
            // most three clues are handled here.
            top += 64;
            if (top > 144)
            {
                break;
            }
        }

        // Holds the page until a key is pressed; ShowClues then redraws the list.
        screens.Screens.WaitForKey();
    }
}
