using System.Globalization;
using CovertAction.Core.Crypto;
using CovertAction.Core.Shared;
using CovertAction.Msc;
using CovertAction.Presentation.Library;

namespace CovertAction.Presentation.Crypto;

/// <summary>The crypto workstation: plays a substitution cipher, with hint letters, pausing and the guess
/// table. It draws through a <see cref="LibraryOutput"/>.</summary>
public sealed class CryptoWorkstation
{
    private const int ScreenWidth = 320;
    private const int ScreenHeight = 200;
    private const int GuessColumnX = 4;
    private const int LetterColumnX = 12;
    private const int CountColumnX = 20;
    private const int CountWidth = 12;
    private const int ColumnTop = 9;
    private const int ColumnRowHeight = 7;
    private const int TextLeft = 44;
    private const int TextTop = 16;
    private const int CellWidth = 6;
    private const int TextLineHeight = 16;
    private const int GuessBelowLetter = 7;
    private const int TextColumns = 42;
    private const int MaxMessageLength = 462;
    private const int MenuFont = 1;
    private const int SmallFont = 2;
    private const int CipherFont = 3;
    private const int Black = 0;
    private const int FrameColor = 2;
    private const int ScreenGreen = 10;
    private const int GuessColor = 11;
    private const int BlinkBackground = 14;
    private const int White = 15;
    private const int FramesPerTimerSecond = 10;
    private const int HintCostSeconds = 3600;
    private const sbyte CampaignPart = 0;
    private const sbyte MenusPart = 17;

    private readonly CryptoState _state;
    private readonly SharedState _shared;
    private readonly Boundaries _world;

    /// <summary>A crypto workstation reading <paramref name="state"/>, writing the fields other modules read
    /// off <paramref name="shared"/>, and drawing through <paramref name="world"/>.</summary>
    public CryptoWorkstation(CryptoState state, SharedState shared, Boundaries world)
    {
        _state = state;
        _shared = shared;
        _world = world;
        Output = new LibraryOutput(state, world);
        Input = new LibraryInput(state, world);
        Menus = new LibraryMenus(state, shared, world, Output, Input, null, null, null, null, null);
    }

    /// <summary>The screen presentation the workstation draws through.</summary>
    public LibraryOutput Output { get; }

    /// <summary>The workstation's keyboard and mouse, which its guess keys read through.</summary>
    public LibraryInput Input { get; }

    /// <summary>The workstation's own menu surface, which answers the confirmations the game asks of it.</summary>
    public LibraryMenus Menus { get; }

    /// <summary>Does a crypto codebook's readout: plays one round, then reports the result the mission reads
    /// off the shared state.</summary>
    public void DoCode()
    {
        // Stays -1 until the round ends and a next module is chosen.
        _shared.NextModule = -1;
        _world.Graphics.ResetScreen(0);
        _world.Graphics.SetColorMaps(_state.ColorMapStart, _state.ColorMapStart);

        // Talent is the two bits 4 and 5 of the skill bits, so 0 to 3.
        int talent = (_shared.SkillBits >> 4) & 3;
        // Difficulty is level minus talent plus one, kept in -3..5; for example level 2 with
        // talent 3 gives 0, which still gets a head start.
        _state.CODEdiff = (short)GameLibrary.Clamp(_shared.Level - talent + 1, -3, 5);
        _state.CODEstatus = _shared.Flags;
        _state.GfxLetter = _shared.GfxLetter;
        _state.Rp1.FontNr = MenuFont;
        _state.Rp1.BPen = White;
        _state.RandomSeed = LibraryRandom.SeedRandom(_state.Random, _world.Timer);

        CryptoRules.SetupCipher(_state, _shared);
        DrawCryptoScreen();
        Input.BeginPointer();
        do
            CryptoKeyStep();
        while (_state.CODEQuit == 0);

        // The option picks both the next module and the disk-check argument.
        bool delayed = _state.CODEstatus.HasFlag(Options.Practice);
        _shared.Value = _state.CODESuccess ? (sbyte)1 : (sbyte)0;
        _shared.Elapsed = (sbyte)_state.CODERtime;
        _shared.NextModule = delayed ? MenusPart : CampaignPart;

        CryptoRules.GoodBye(_shared, false);
        _state.Rp1.FontNr = MenuFont;
        Menus.CheckForDisk(delayed ? 1 : 2, 1);
    }

    /// <summary>Draws the cipher screen: the frame, the title, the letter column and the cipher text.</summary>
    public void DrawCryptoScreen()
    {
        // Each is read through Set, which throws when it was never assigned.
        int? mostFrequent = null, spareLetter = null, plainLetter = null;

        DrawFrame();
        DrawTitle();
        _state.Rp1.FontNr = CipherFont;
        // The counts must exist before the homophone pass and the letter column read them; the
        // letter column then zeroes them for the cipher text's recount.
        CountLetters(ref plainLetter);

        // At these levels the most frequent cipher letter is partly replaced by one that never occurs.
        if (_state.CODEdiff == 2 || _state.CODEdiff > 3)
            AddHomophones(ref mostFrequent, ref spareLetter, ref plainLetter);

        // The most frequent letter is taken again after the homophones have moved counts; on a tie
        // the lowest letter wins, and with no letters it stays unset, so the head start would
        // throw.
        DrawLetterColumn(ref mostFrequent);
        // 462 is 42 columns by 11 lines; the most frequent letter was found on the whole message,
        // but the counts shown come from the shortened one.
        if (_state.MessageText.Length > MaxMessageLength)
            _state.MessageText.Truncate(MaxMessageLength);

        DrawCipherText();

        // At zero and below the most frequent letter is given; GiveHeadStart adds one hint per
        // level below zero.
        if (_state.CODEdiff <= 0)
            GiveHeadStart(Set(mostFrequent, "the most frequent letter, when no letter occurs"));
    }

    /// <summary>Frames the workstation's 320x200 screen and fills its top bar.</summary>
    private void DrawFrame()
    {
        Output.FillRectCorners(0, 0, ScreenWidth, ScreenHeight, Black);
        Output.FillRectCorners(TextLeft - 10, ColumnTop - 9, ScreenWidth, 8, ScreenGreen);

        Output.DrawLine(1, 0, 31, 0, FrameColor);
        Output.DrawLine(1, 199, 31, 199, FrameColor);
        Output.DrawLine(0, 1, 0, 198, FrameColor);
        Output.DrawLine(32, 1, 32, 198, FrameColor);
        _world.Graphics.FillRect(_state.Rp1, 2, 2, 29, 4, FrameColor);
        _world.Graphics.FillRect(_state.Rp1, 2, 194, 29, 4, FrameColor);
    }

    /// <summary>Draws the title, whose last three characters are derived from the message.</summary>
    private void DrawTitle()
    {
        TextBuffer message = _state.MessageText;
        // The message needs at least 22 characters; each digit has 0..7 added to its base, so 'A'
        // (65, low bits 1) at index 13 gives '1'.
        string seeded = new string([
            (char)('0' + (message[13] & 7)),
            (char)('1' + (message[21] & 7)),
            (char)('2' + (message[7] & 7)),
        ]);
        // The title's last three characters are replaced, so it must be at least three long.
        string title = _state.StrCryptoTitle[..^seeded.Length] + seeded;

        _state.Rp1.FontNr = SmallFont;
        Output.DrawTextFlag0(title, TextLeft + 20, ColumnTop - 8, Black);
    }

    /// <summary>Counts how often each cipher letter occurs, noting the last character read.</summary>
    private void CountLetters(ref int? letter)
    {
        TextBuffer message = _state.MessageText;

        for (int i = 0; i < message.Length; i++)
        {
            letter = message[i];

            if (IsLetter(message[i]))
            {
                // Message letters are plain letters; the cipher alphabet maps each to its cipher
                // letter.
                char cipher = _state.CipherAlphabet[message[i] - 'A'];

                _state.LetterCount[cipher - 'A']++;
                letter = cipher;
            }
        }
    }

    /// <summary>Replaces every other instance of the most frequent cipher letter with one that never occurs,
    /// so the most frequent cipher letter is no longer the plain text's.</summary>
    private void AddHomophones(ref int? mostFrequent, ref int? spare, ref int? plainLetter)
    {
        TextBuffer message = _state.MessageText;

        // Repeats for every cipher letter with no occurrences; since counts move each pass, a
        // later pass may pick a different most frequent letter.
        for (int i = 0; i < _state.AlphabetLen; i++)
        {
            if (_state.LetterCount[i] != 0)
                continue;

            int highest = 0;

            for (int j = 0; j < _state.AlphabetLen; j++)
            {
                if (_state.LetterCount[j] > highest)
                {
                    mostFrequent = j;
                    highest = _state.LetterCount[j];
                }
            }

            if (FirstPositionOf(Set(mostFrequent, "the most frequent letter, when no letter occurs")) is int mostAt)
                plainLetter = _state.PlainAlphabet[mostAt];
            if (FirstPositionOf(i) is int spareAt)
                spare = spareAt;

            for (int p = 0; p < message.Length; p++)
            {
                // Only odd message positions are changed, so about half the instances move, not
                // strictly every other one; each moved letter shifts one count from the frequent
                // letter to the unused one.
                if ((p & 1) == 0 || message[p] != Set(plainLetter, "the plain letter, when the message is empty"))
                    continue;

                int free = Set(spare, "the spare position, when the cipher lacks a letter");
                message[p] = (char)('A' + free);
                _state.LetterCount[i]++;
                _state.LetterCount[mostFrequent!.Value]--;
                // The spare plain slot decodes back to the original letter, so the solution check
                // and the revealed solution still read the true text.
                _state.PlainAlphabet[free] = (char)plainLetter.Value;
            }
        }
    }

    /// <summary>Reads a nullable value, raising the uninitialised-read exception when it was never set.</summary>
    private static int Set(int? value, string what) => value ?? throw new UninitialisedReadException(what);

    /// <summary>The first plaintext position ciphered with <paramref name="cipher"/>, or null when the cipher
    /// never does.</summary>
    private int? FirstPositionOf(int cipher)
    {
        for (int plain = 0; plain < _state.AlphabetLen; plain++)
        {
            if (CryptoRules.CipherLetterOf(_state, plain) == cipher)
                return plain;
        }

        return null;
    }

    /// <summary>Draws the letter column with each letter's frequency, leaving the counts cleared for the
    /// cipher text's own tally.</summary>
    private void DrawLetterColumn(ref int? mostFrequent)
    {
        int highest = 0;

        for (int i = 0; i < _state.AlphabetLen; i++)
        {
            _state.Rp1.FontNr = CipherFont;
            Output.DrawTextFlag0(LetterText('A' + i), LetterColumnX, ColumnY(i), ScreenGreen);
            _state.Rp1.FontNr = SmallFont;
            Output.DrawTextFlag0(_state.StrZero, CountColumnX, ColumnY(i), ScreenGreen);

            if (_state.LetterCount[i] > highest)
            {
                highest = _state.LetterCount[i];
                mostFrequent = i;
            }

            _state.LetterCount[i] = 0;
        }
    }

    /// <summary>Draws the cipher text, in 42-column lines of two-row characters.</summary>
    private void DrawCipherText()
    {
        TextBuffer message = _state.MessageText;
        int column = 0, row = 0;

        for (int i = 0; i < message.Length; i++)
        {
            int character = message[i];

            // Table characters run 'A' to '\\', wider than letters, so the cipher alphabet needs
            // at least 28 entries.
            if (IsTableCharacter(message[i]))
            {
                character = _state.CipherAlphabet[character - 'A'];
                CountUp(character - 'A');
            }

            _state.Rp1.FontNr = CipherFont;
            Output.DrawTextFlag0(LetterText(character), CellX(column), CellY(row), ScreenGreen);

            column++;
            if (column >= TextColumns)
            {
                // A word broken across a line is hyphenated.
                if (IsLetter(message[i]) && IsLetter(message[i + 1]))
                    Output.DrawTextFlag0(_state.StrDash, CellX(column), CellY(row), ScreenGreen);

                column = 0;
                row++;
            }

            // Pauses two frames per character, so the text appears as it is drawn.
            Output.WaitVsync(2);
        }
    }

    /// <summary>Re-tallies one cipher letter into the letter column as the text is drawn.</summary>
    private void CountUp(int cipher)
    {
        _state.Rp1.FontNr = SmallFont;
        // Blacks out the old number before the new count is drawn.
        _world.Graphics.FillRect(_state.Rp1, CountColumnX, ColumnY(cipher), CountWidth, 7, Black);

        short count = ++_state.LetterCount[cipher];
        Output.DrawTextFlag0(count.ToString(CultureInfo.InvariantCulture),
            CountColumnX, ColumnY(cipher), ScreenGreen);
    }

    /// <summary>Reveals the plain letter of the most frequent cipher letter and, below level zero, one hint
    /// letter for each level.</summary>
    private void GiveHeadStart(int mostFrequent)
    {
        for (int i = 0; i < _state.AlphabetLen; i++)
        {
            if (CryptoRules.CipherLetterOf(_state, i) == mostFrequent)
            {
                _state.GuessTable[mostFrequent] = (char)('A' + i);
                _state.LetterRevealed[mostFrequent] = true;
            }
        }

        // Runs -CODEdiff times: difficulty -3 gives three hint letters.
        for (short hint = _state.CODEdiff; hint < 0; hint++)
            CryptoRules.RevealHintLetter(_state);

        RedrawGuesses();
    }

    /// <summary>Redraws random cipher characters of the text while a hint letter is being decided on.</summary>
    public void HintScanAnimation()
    {
        TextBuffer message = _state.MessageText;
        Output.DoSound(46);
        _state.Rp1.FontNr = CipherFont;

        // Draws 200 random cells; the message must not be empty.
        for (int drawn = 0; drawn < 200; drawn++)
        {
            int position = GameLibrary.RandomBelow(_state.Random, message.Length);
            int number = message[position];

            if (IsLetter(message[position]))
                number = _state.CipherAlphabet[number - 'A'];

            int x = CellX(position % TextColumns);
            int y = CellY(position / TextColumns);

            _world.Graphics.FillRect(_state.Rp1, x, y, CellWidth, CellWidth, Black);
            Output.WaitVsync(2);
            Output.DrawTextFlag0(LetterText(number), x, y, ScreenGreen);
        }

        _state.Rp1.FontNr = SmallFont;
    }

    /// <summary>Flashes the chosen cipher letter's place in the letter column until a key is read.</summary>
    public void BlinkSelectedLetter(int cipher)
    {
        string letter = LetterText('A' + cipher);

        do
        {
            // The clock keeps running while a letter is being chosen.
            _state.ElapsedSeconds++;
            DrawTimer();
            _state.Rp1.FontNr = CipherFont;
            _state.Rp1.BPen = BlinkBackground;
            _world.Graphics.FillRect(_state.Rp1, LetterColumnX, ColumnY(cipher), CellWidth, CellWidth, Black);
            Output.WaitVsync(5);
            Output.DrawTextFlag0(letter, LetterColumnX, ColumnY(cipher), ScreenGreen);
            _state.Rp1.FontNr = SmallFont;
            Output.WaitVsync(5);
        } while (!_world.Input.Kbhit());
    }

    /// <summary>Does one keypress: a guess, resetting the guesses, asking a hint letter, asking to quit,
    /// toggling the hint option, pausing.</summary>
    public void CryptoKeyStep()
    {
        int key = WaitForKey();

        switch (key)
        {
            // These two keys return before the solution check; everything below falls through to
            // it.
            case Keys.Esc: _state.CODEQuit = 1; return;
            case Keys.F10: CryptoRules.ResetGuesses(_state); RedrawGuesses(); return;
            // 3600 added to the frame count carries 60 into CODERtime, which is one minute on the
            // clock.
            case Keys.F1: HintScanAnimation(); CryptoRules.RevealHintLetter(_state); RedrawGuesses(); _state.ElapsedSeconds += HintCostSeconds; break;
            case Keys.AltQ: AskToQuit(); break;
            case Keys.AltS: _state.CODEstatus ^= Options.Sound; break;
            case Keys.AltP: Pause(); break;
            // 97 is 'a', so this is the letter index; PointerKey encodes a clicked cipher letter
            // the same way.
            default: GuessLetter(key - 97); break;
        }

        if (CryptoRules.CheckSolution(_state))
            ShowSolution();
    }

    /// <summary>Waits for a key, drawing the timer and reading the pointer, and returning only a guess
    /// letter, an accepted code column, or one of the screen's special keys.</summary>
    private int WaitForKey()
    {
        while (true)
        {
            // Each ten-frame wait counts one tick, the same pace BlinkSelectedLetter keeps with
            // its two five-frame waits.
            Output.WaitVsync(FramesPerTimerSecond);
            _state.ElapsedSeconds++;
            DrawTimer();

            if (!_world.Input.Kbhit())
            {
                if (!Input.PointerOn)
                    continue;

                if (PointerKey() is var pointer and not -1)
                    return pointer;

                continue;
            }

            int key = Input.ReadKey();
            bool special = key is Keys.Esc or Keys.AltQ or Keys.AltS or Keys.AltP or Keys.F1 or Keys.F10;
            int letter = key - 97;
            // Any other key is dropped here, so CryptoKeyStep only ever sees these values.
            if (special || (letter >= 0 && letter < _state.AlphabetLen))
                return key;
        }
    }

    /// <summary>Turns a pointer event into the keypress it stands for: a right click quits, a click on a code
    /// column guesses that cipher letter, and anything else is passed over.</summary>
    private int PointerKey()
    {
        PointerEvent pointer = Input.ReadPointer(CipherAt);

        switch (pointer.Action)
        {
            case PointerAction.Accept:
                if (pointer.Choice >= 0)
                    return 97 + pointer.Choice;
                break;
            case PointerAction.Cancel:
                return Keys.Esc;
        }

        return -1;
    }

    /// <summary>The cipher letter that a cell of the letter column or the cipher text stands for, or -1 for a
    /// cell that stands for neither.</summary>
    private int CipherAt(int x, int y)
    {
        // The cipher text is tried first, then the letter column's rows.
        if (PointerHit.Cell(x, y, new HitArea(TextLeft, TextTop, CellWidth, TextLineHeight),
            TextColumns, MaxMessageLength / TextColumns) is var (column, line))
        {
            return CipherOfMessageCell(line * TextColumns + column);
        }

        return PointerHit.Row(x, y, new HitArea(LetterColumnX, ColumnTop, CellWidth, ColumnRowHeight),
            ColumnRowHeight, _state.AlphabetLen);
    }

    /// <summary>The cipher letter the message cell at an index stands for, or -1 for a cell that stands for
    /// none (past the message's end, or anything besides a plain letter).</summary>
    private int CipherOfMessageCell(int index)
    {
        TextBuffer message = _state.MessageText;
        if (index >= message.Length || !IsTableCharacter(message[index]))
            return -1;

        int cipher = _state.CipherAlphabet[message[index] - 'A'] - 'A';
        // Table characters past 'Z' can cipher outside the alphabet, so those cells are not
        // offered as guesses.
        return cipher >= 0 && cipher < _state.AlphabetLen ? cipher : -1;
    }

    /// <summary>Guesses a plain letter for a cipher letter, blinking the cipher letter until a key is read;
    /// anything but a letter is the erase key, which clears the guess.</summary>
    private void GuessLetter(int cipher)
    {
        BlinkSelectedLetter(cipher);

        // The guess is a second key, read after the blink; any non-letter stores a space, clearing
        // the guess.
        int guess = Input.ReadKey() - 97;
        bool letter = guess >= 0 && guess < _state.AlphabetLen;

        _state.GuessTable[cipher] = letter ? (char)('A' + guess) : ' ';

        Output.DoSound(Sounds.LetterSet);
        RedrawGuesses();
    }

    /// <summary>Asks whether the cracking is to be given up, by putting the standing menu up over the
    /// workstation's screen.</summary>
    private void AskToQuit()
    {
        // The screen is saved to RpBack before the prompt and restored afterwards.
        _world.Graphics.CopyRect(_state.Rp1, 0, 0, ScreenWidth, ScreenHeight, _state.RpBack, 0, 0);

        if (Menus.QuitPrompt(_state.StrQuitConfirm2, 80, 80) == 1)
        {
            CryptoRules.GoodBye(_shared, true);
            // Leaving by exception skips DoCode's reporting; GoodBye runs first with its quit
            // argument set.
            throw new ProgramExitException(0);
        }

        _world.Graphics.CopyRect(_state.RpBack, 0, 0, ScreenWidth, ScreenHeight, _state.Rp1, 0, 0);
    }

    /// <summary>Pauses the cracking, with a screen-filling menu box, until a key is read.</summary>
    private void Pause()
    {
        _world.Graphics.CopyRect(_state.Rp1, 0, 0, ScreenWidth, ScreenHeight, _state.RpBack, 0, 0);
        _world.Graphics.FillRect(_state.Rp1, 0, 0, ScreenWidth, ScreenHeight, Black);
        _state.Menu.MenuPauseMode = true;

        Menus.QuitPrompt(_state.StrPaused, 128, 81);
        // The clock does not tick while waiting here.
        Input.ReadKey();

        _world.Graphics.CopyRect(_state.RpBack, 0, 0, ScreenWidth, ScreenHeight, _state.Rp1, 0, 0);
    }

    /// <summary>Shows the decoded text and reveals every guess, once the guesses solve it.</summary>
    private void ShowSolution()
    {
        // Ends DoCode's key loop.
        _state.CODEQuit = 1;
        _state.CODESuccess = true;

        // Overwrites the player's guesses with the true mapping.
        for (int i = 0; i < _state.AlphabetLen; i++)
            _state.GuessTable[CryptoRules.CipherLetterOf(_state, i)] = _state.PlainAlphabet[i];

        Output.DoSound(46);
        RedrawGuesses();
        Menus.QuitPrompt(_state.StrMessageDecoded, 100, 2);
    }

    /// <summary>Redraws the guesses over the cipher alphabet's row and under every cipher letter the message
    /// has, from the guess table.</summary>
    public void RedrawGuesses()
    {
        CovertAction.Core.Graphics.RasterPort port = _state.Rp1;
        TextBuffer message = _state.MessageText;

        port.BPen = Black;

        for (int i = 0; i < _state.AlphabetLen; i++)
            Output.DrawText(LetterText(_state.GuessTable[i]), GuessColumnX, ColumnY(i), GuessColor);

        int column = 0, row = 0;

        for (int i = 0; i < message.Length; i++)
        {
            // Characters outside the table are drawn as their own guess, so punctuation appears in
            // both rows.
            int character = message[i], guess = message[i];

            if (IsTableCharacter(message[i]))
            {
                character = _state.CipherAlphabet[message[i] - 'A'];
                guess = _state.GuessTable[character - 'A'];
            }

            port.FontNr = CipherFont;
            _world.Graphics.FillRect(port, CellX(column), CellY(row), CellWidth, CellWidth + 1, Black);
            Output.WaitVsync(0);
            Output.DrawTextFlag0(LetterText(character), CellX(column), CellY(row), ScreenGreen);
            port.FontNr = SmallFont;
            Output.DrawText(LetterText(guess), CellX(column), CellY(row) + GuessBelowLetter, GuessColor);

            if (++column >= TextColumns)
            {
                column = 0;
                row++;
            }
        }
    }

    /// <summary>Re-draws the elapsed-time clock in the top bar.</summary>
    public void DrawTimer()
    {
        // Carries whole sixties of the low field into CODERtime; for example 3605 adds 60 and
        // leaves 5.
        _state.CODERtime += (short)(_state.ElapsedSeconds / 60);
        _state.ElapsedSeconds %= 60;

        int minutes = _state.CODERtime / 60;
        int seconds = _state.CODERtime % 60;
        int frames = _state.ElapsedSeconds;

        // TimerText needs at least eight characters, with the separators at 2 and 5 left as they
        // are.
        char[] clock = _state.TimerText.ToCharArray();
        (clock[0], clock[1]) = (Digit(minutes / 10), Digit(minutes % 10));
        (clock[3], clock[4]) = (Digit(seconds / 10), Digit(seconds % 10));
        (clock[6], clock[7]) = (Digit(frames / 10), Digit(frames % 10));
        _state.TimerText = new string(clock);

        _state.Rp1.FontNr = SmallFont;
        _state.Rp1.BPen = ScreenGreen;
        Output.DrawText(_state.TimerText, 256, 1, FrameColor);
    }

    private static char Digit(int value) => (char)(byte)('0' + value);

    /// <summary>The one-character string for a character code.</summary>
    private static string LetterText(int character) => ((char)(byte)character).ToString();

    private static bool IsLetter(char character) => character is >= 'A' and <= 'Z';

    private static bool IsTableCharacter(char character) => character is >= 'A' and <= '\\';

    /// <summary>
    /// For example letter 3 sits at 9 + 7 × 3 = 30.
    /// </summary>
    private static int ColumnY(int cipher) => ColumnTop + ColumnRowHeight * cipher;

    private static int CellX(int column) => TextLeft + CellWidth * column;

    /// <summary>
    /// Each text line takes 16 pixels: the cipher letter, and its guess 7 below.
    /// </summary>
    private static int CellY(int line) => TextTop + TextLineHeight * line;
}
