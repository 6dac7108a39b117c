namespace CovertAction.Presentation.Library;

using System.Globalization;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;
using CovertAction.Persistence;
using CovertAction.Persistence.Layout;
using CovertAction.Platform;

// Load Game and Save Game - the two file dialogues: pick a drive, list the four campaign-file slots
// with a description each, pick one and act. Load hands the path to the load callback; Save hands it
// to the write callback and reports how the write went.
public sealed class LibrarySaves
{
    private readonly ILibrarySaveState state;
    private readonly Boundaries world;
    private readonly LibraryInput input;
    private readonly LibraryMenus menus;
    private readonly Action<string> loadGame;
    private readonly Func<TextBuffer, int, int, int> menuChoice;
    private readonly Func<string, bool> writeSaveGame;

    // The screen: drive/no-disk boxes, description list, report box.
    private const int ScreenWidth = 320, ScreenHeight = 200, ScreenBlack = 0, ScreenBackdrop = 5, DriveBoxX = 80, DriveBoxY = 80, NoDiskBoxX = 100, NoDiskBoxY = 80, ListBoxX = 4, ListBoxY = 16, LinesPerSlot = 3, ReportBoxX = 4, ReportBoxY = 128;

    // The clock read back off a saved game: 12 months a year, 1440 minutes a day, years counted
    // from 1990.
    private const int MonthsPerYear = 12, MinutesPerDay = 1440, FirstYear = 1990;

    private const int EscapeKey = 27, ReturnKey = 13;

    private const int CannotOpen = -1;

    // The DOS errors the save report turns into its sentences: permission denied, disk full.
    private const int DeniedError = 13, DiskFullError = 28;

    // Positions in the save-file path of the drive letter, the slot digit and the extension.
    private const int DriveLetterAt = 0, SlotDigitAt = 4, ExtensionAt = 6;

    public LibrarySaves(ILibrarySaveState state, Boundaries world, LibraryInput input, LibraryMenus menus, Action<string> loadGame, Func<TextBuffer, int, int, int> menuChoice, Func<string, bool> writeSaveGame)
    {
        this.state = state;
        this.world = world;
        this.input = input;
        this.menus = menus;
        this.loadGame = loadGame;
        this.menuChoice = menuChoice;
        this.writeSaveGame = writeSaveGame;
    }

    private SaveScreenState Saves => state.Saves;

    // The save-file screens' pieces of text.
    private string Text(SaveText text) => Saves.Texts[(int)text];

    // Ask which drive to save to / load from and punch its letter into the path. A drive that is
    // not ready gets its own box.
    public int AskSaveDrive()
    {
        IGraphicsDriver gr = world.Graphics;
        // CurrentDrive counts from 1 while the dialogue counts from 0, so drive 2 is shown as 'C'
        // and stamped into the path as 'c'.
        int drive = world.Files.CurrentDrive() - 1;

        gr.FillRect(state.Rp1, 0, 0, ScreenWidth, ScreenHeight, ScreenBlack);
        string line;
        int key;
        do
        {
            // The prompt is rebuilt every round, so a letter key shows the newly chosen drive; the
            // prompt's last character gives way to the drive letter.
            line = Text(Saves.Loading ? SaveText.DriveQuestionLoad : SaveText.DriveQuestionSave);
            state.MessageText.Text = line[..^1] + (char)('A' + drive) + Text(SaveText.DriveInstruction) + Text(SaveText.DriveCancel);
            state.Menu.MenuPauseMode = true;
            menuChoice(state.MessageText, DriveBoxX, DriveBoxY);
            key = input.ReadKey();
            switch (key)
            {
                // A letter only changes the drive. The dialogue keeps asking until Return confirms
                // it or Escape cancels.
                case 'A' or 'a' or 'B' or 'b' or 'C' or 'c' or 'D' or 'd':
                    drive = char.ToUpperInvariant((char)key) - 'A';
                    break;
                case EscapeKey:
                    // Escape ends the loop with drive -1, which skips the readiness check below.
                    drive = CannotOpen;
                    break;
            }
        }
        while (key != ReturnKey && key != EscapeKey);
        gr.FillRect(state.Rp1, 0, 0, ScreenWidth, ScreenHeight, ScreenBlack);

        if (drive != CannotOpen && !LibraryDisks.DriveReady(world.Files, drive))
        {
            string text = Text(SaveText.NoDisk);
            // Keeps the last two characters of the no-disk text and puts the drive letter in place
            // of the third from last.
            state.MessageText.Text = text[..^3] + (char)('A' + drive) + text[^2..];
            menuChoice(state.MessageText, NoDiskBoxX, NoDiskBoxY);
            return CannotOpen;
        }

        SetPathChar(DriveLetterAt, (char)('a' + drive));
        return drive;
    }

    // Pick a drive, describe the four slots and note which ones hold a whole campaign, let the
    // player choose one and load it. Returns the slot, or -1 when nothing was loaded.
    public int SelectLoadFile()
    {
        Saves.Loading = true;
        // Loading must be set before the drive prompt, which picks the load wording from it.
        if (AskSaveDrive() == CannotOpen)
        {
            return CannotOpen;
        }

        state.MessageText.Text = Text(SaveText.SelectLoadFile);
        // Only slots found whole in this listing may be loaded, so the mask starts empty.
        Saves.SlotExistsMask = 0;
        for (int slot = 0; slot < 4; slot++)
        {
            SetPathChar(SlotDigitAt, (char)('0' + slot));
            if (ListSaveSlot(true))
            {
                Saves.SlotExistsMask |= (short)(1 << slot);
            }
        }

        int picked = menuChoice(state.MessageText, ListBoxX, ListBoxY);
        Saves.SlotChoice = (short)(picked >= 0 ? picked / LinesPerSlot : picked);
        // A slot whose bit is clear, because it is missing or not whole, is refused.
        if ((Saves.SlotExistsMask & (1 << C16.Char(Saves.SlotChoice))) == 0)
        {
            Saves.SlotChoice = -1;
        }

        if (Saves.SlotChoice != -1)
        {
            // The listing loop left slot 3's digit in the path, so the chosen digit goes back in
            // before loading.
            SetPathChar(SlotDigitAt, (char)('0' + Saves.SlotChoice));
            if (!ListSaveSlot(false))
            {
                Saves.SlotChoice = -1;
            }
        }

        menus.CheckForDisk(1, 1);
        return Saves.SlotChoice;
    }

    // Replace the save-file path's extension.
    private void SetPathExtension(string extension) => Saves.SavePath = Saves.SavePath[..ExtensionAt] + extension;

    // With `describe`, append the slot's description (who, rank, city, start date and level) or the
    // cannot-open phrase to the message text and tell whether the file is whole; without it, hand
    // the path to the load callback.
    public bool ListSaveSlot(bool describe)
    {
        // Everything from position 6 on is replaced, so the extension is set again for both uses.
        SetPathExtension(Text(SaveText.ListExtension));
        if (!describe)
        {
            loadGame(Saves.SavePath);
            // A freshly loaded campaign must not keep the Cleared flag, so its next briefing asks the
            // faces test again.
            state.Status &= ~Options.Cleared;
            return true;
        }

        IFiles files = world.Files;
        // Open returns -1 when the file cannot be opened.
        Saves.SlotFileHandle = (short)files.Open(Saves.SavePath, OpenMode.Read);
        // HoldsWholeCampaign runs only on an open file and leaves that file at its start.
        bool whole = Saves.SlotFileHandle != -1 && HoldsWholeCampaign(Saves.SlotFileHandle);

        TextBuffer buffer = state.MessageText;
        if (whole)
        {
            // The plot record comes right after the 1008-byte first block that HoldsWholeCampaign
            // checked.
            files.Seek(Saves.SlotFileHandle, 1008, 0);
            files.Read(Saves.SlotFileHandle, Saves.SlotBlock);
            Plot plot = new();
            CampaignLayouts.Plot.Load(Saves.SlotBlock, plot);

            Span<byte> bytes = stackalloc byte[2];
            files.Seek(Saves.SlotFileHandle, 42, 0);
            files.Read(Saves.SlotFileHandle, bytes);
            // Two bytes at offset 42, low byte first: 02 00 gives level 2.
            Saves.SlotLevel = (short)(bytes[0] | (bytes[1] << 8));

            // Ncase counts months from 1990 and Date is in minutes, so Ncase 27 with Date 4320
            // reads as month index 3, day 4, 1992. A level outside 0-3 adds no word. Each Number
            // call overwrites the digits buffer, but its text is used at once.
            buffer.Text += Text(SaveText.SlotNameStart) + plot.Handle + Text(SaveText.SlotNameEnd) + Number(plot.Rank) + Text(SaveText.SlotRankEnd) + plot.City.Text + Text(SaveText.ColonSpace) + state.MonthNames[plot.Ncase % MonthsPerYear] + Text(SaveText.Space) + Number(plot.Date / MinutesPerDay + 1) + Text(SaveText.CommaSpace) + Number(plot.Ncase / MonthsPerYear + FirstYear) + Saves.SlotLevel switch { 0 => Text(SaveText.LevelLocal), 1 => Text(SaveText.LevelNational), 2 => Text(SaveText.LevelRegional), 3 => Text(SaveText.LevelGlobal), _ => "" } + Text(SaveText.SlotEnd);
        }
        else
        {
            buffer.Text += Text(SaveText.SlotEmpty);
        }

        files.Close(Saves.SlotFileHandle);
        return whole;
    }

    // Whether the open file holds a whole campaign: read its first block, measure its length and
    // seek back to the start.
    private bool HoldsWholeCampaign(int handle)
    {
        IFiles files = world.Files;
        // A file shorter than this block counts as not whole.
        byte[] block = new byte[1008];
        int read = files.Read(handle, block);
        long length = files.Seek(handle, 0, 2);
        // Measuring the length moved to the end, so the file is put back at its start.
        files.Seek(handle, 0, 0);
        return read == block.Length && SaveFileCodec.IsWhole(block, length);
    }

    // A number as decimal text, kept in the digits buffer.
    private string Number(int value) => Saves.Digits.Text = value.ToString(CultureInfo.InvariantCulture);

    // Stamp a drive letter or slot digit into the save-file path.
    private void SetPathChar(int at, char value)
    {
        // Strings are immutable, so the path is rebuilt around the one changed character.
        char[] path = Saves.SavePath.ToCharArray();
        path[at] = value;
        Saves.SavePath = new string(path);
    }

    // Pick a drive, describe the four slots with the last choice highlighted, write the picked one
    // and report the result (denied or disk full get their own sentence), then restore the backdrop
    // and re-check the game disk.
    public void SelectSaveFile()
    {
        // Loading is cleared so the drive prompt uses the save wording. SaveError is reset so the
        // report reflects only this write.
        Saves.Loading = false;
        Saves.SaveError = 0;
        if (AskSaveDrive() != CannotOpen)
        {
            state.MessageText.Text = Text(SaveText.SelectSaveFile);
            for (int slot = 0; slot < 4; slot++)
            {
                SetPathChar(SlotDigitAt, (char)('0' + slot));
                // Every slot may be written whether or not its file is whole, so the result is
                // ignored.
                ListSaveSlot(true);
            }

            // The menu opens on the slot chosen last time.
            state.Menu.MenuStartItem = Saves.SlotChoice;
            int picked = menuChoice(state.MessageText, ListBoxX, ListBoxY);
            if (picked >= 0)
            {
                picked /= LinesPerSlot;
            }

            // -1 means cancel; only a real slot becomes the new last choice.
            if (picked != -1)
            {
                Saves.SlotChoice = (short)picked;
                SetPathChar(SlotDigitAt, (char)('0' + picked));
                // The report appears only when the write callback returns true; WriteChecked
                // records any DOS error it hits.
                if (writeSaveGame(Saves.SavePath))
                {
                    // Any error gets the reporting lead-in. Only the denied and disk-full errors
                    // add a sentence of their own.
                    state.MessageText.Text = Saves.SaveError == 0 ? Text(SaveText.GameSaved) : Text(SaveText.GameNotSaved);
                    if (Saves.SaveError == DeniedError)
                    {
                        state.MessageText.Text += Text(SaveText.WriteDenied);
                    }

                    if (Saves.SaveError == DiskFullError)
                    {
                        state.MessageText.Text += Text(SaveText.DiskFull);
                    }

                    state.MessageText.Text += Text(SaveText.PressKey);
                    menuChoice(state.MessageText, ReportBoxX, ReportBoxY);
                }
            }
        }

        // Backdrop colour 5 goes back whether the save was written, cancelled or refused at the
        // drive.
        world.Graphics.FillRect(state.Rp1, 0, 0, ScreenWidth, ScreenHeight, ScreenBackdrop);
        menus.CheckForDisk(state.Disk.DefaultDisk, 1);
    }

    // Write one record; on failure record the given DOS error as the save error and return it.
    public int WriteChecked(int handle, ReadOnlySpan<byte> data, int dosError) => world.Files.Write(handle, data) == -1 ? Saves.SaveError = (short)dosError : 0;
}
