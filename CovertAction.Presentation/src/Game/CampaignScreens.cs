/*
 * Builds the shared library parts for output, input, text, screens, pictures, animation and menus
 * around one CampaignState and Boundaries, and exposes them as properties for the rest of the
 * campaign code. The constructor order matters: Output and Input come first because Text, Screens,
 * Animation and Menus are built from them, and Menus gets DrawPlaceClock as its callback for
 * refreshing the animation area. The class also draws campaign screens itself: the place-and-clock
 * panel, the activity report, the plane flight across the map, map city labels, pan pictures and
 * the clue screen with its related clues. InitSpriteSheets cuts the face and icon sheets into
 * fixed state.Sprite slots that these screens draw from. Dossiers is built lazily on first use.
 */
using CovertAction.Core.Campaign;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;

namespace CovertAction.Presentation.Game;

/// <summary>
/// Composes the shared presentation screen and input parts with campaign-specific world state.
/// </summary>
public sealed class CampaignScreens
{
    private const int ScreenWidth = 320;
    private const int ScreenHeight = 200;
    private const int PanelColour = 5;
    private const int Shadow = 8;
    private const int Light = 7;
    private const int Lettering = 10;
    private const int White = 15;
    private const short StatusBarBottom = 174;
    private const int PlayerAgency = 1;

    private readonly CampaignState state;
    private readonly Boundaries world;
    private readonly CovertAction.Core.OriginalBehaviour behaviour;
    /// <summary>
    /// Stays null until the Dossiers property is first read.
    /// </summary>
    private Library.LibraryDossiers? _dossiers;

    /// <summary>
    /// A non-null behaviour is also written into state.Behaviour, so it affects everything that
    /// reads the state. A null behaviour falls back to Faithful for this class only and leaves
    /// state.Behaviour unchanged.
    /// </summary>
    public CampaignScreens(CampaignState state, Boundaries world, SharedState? shared = null, CovertAction.Core.OriginalBehaviour? behaviour = null)
    {
        this.state = state;
        this.world = world;
        Output = new Library.LibraryOutput(state, world);
        Input = new Library.LibraryInput(state, world);
        this.behaviour = behaviour ?? CovertAction.Core.OriginalBehaviour.Faithful;
        if (behaviour != null) state.Behaviour = behaviour;
        // Text needs Output and the resolved behaviour. Screens, Clues and Messages need Text, so
        // they must follow it.
        Text = new Library.LibraryText(state, state, world, Output, state.Random, this.behaviour);
        Screens = new Library.LibraryScreens(state, state, world, Output, Input, Text);
        Pictures = new Library.LibraryPictures(world);
        Clues = new ClueTexts(state, Text);
        DataFiles = new DataFileScreens(state, this);
        Messages = new CodedMessages(state, this, this.behaviour);
        ClueLists = new ClueScreens(state, world, this);
        Animation = new Library.LibraryAnimation(state, state.Pan, world, Output, Input, Pictures, behaviour);
        // A fresh SharedState is used when none is passed. Menus refreshes its animation area by
        // redrawing the place-and-clock panel.
        Menus = new Library.LibraryMenus(state, shared ?? new SharedState(), world, Output, Input, doSound: null, readKey: null,
            refreshAnimationArea: DrawPlaceClock, player: Animation, drawBackdropFace: Screens.DrawFace);
    }

    public Library.LibraryOutput Output { get; }
    public Library.LibraryInput Input { get; }
    public Library.LibraryPictures Pictures { get; }
    public Library.LibraryAnimation Animation { get; }
    public Library.LibraryText Text { get; }
    public ClueTexts Clues { get; }
    public DataFileScreens DataFiles { get; }
    public ClueScreens ClueLists { get; }
    public CodedMessages Messages { get; }
    public Library.LibraryScreens Screens { get; }
    public Library.LibraryMenus Menus { get; }
    /// <summary>
    /// Built on first access with the dossier texts in the state, then reused.
    /// </summary>
    public Library.LibraryDossiers Dossiers => _dossiers ??= new Library.LibraryDossiers(state, state, state, state.DossierTexts,
        Output, Text, Screens, state, state.Random);

    /// <summary>
    /// Dossiers does the listing. Times are formatted as game time, and each entry is described
    /// through DescribeEvent, which fills the text buffer and variables.
    /// </summary>
    public void ShowChronology(bool chronology) => Dossiers.ShowChronology(
        chronology,
        minutes => CampaignTexts.FormatGameTime(state, minutes),
        DescribeEvent);

    /// <summary>
    /// Any clue revealed is recorded and shown through AddClue.
    /// </summary>
    public bool AddRandomClue(int member, int org, int city) => Dossiers.RevealCastClue(
        member,
        org,
        city,
        AddClue);

    /// <summary>
    /// Draws a 160-by-26 bevelled panel at state.StatusBarY on the left half of the screen. It
    /// holds the current city name and the game time in two inset fields. The plate colour map is
    /// used while drawing, then colour maps A/B are restored. StatusBarY is reset to 174
    /// afterwards, so a caller that wants another position must set it again before each call.
    /// </summary>
    public void DrawPlaceClock()
    {
        var y = state.StatusBarY;
        world.Graphics.SetColorMaps(state.PlateColorMap, state.PlateColorMap);
        world.Graphics.FillRect(state.Rp1, 0, y, ScreenWidth / 2, 26, Shadow);

        // Bevel: light top and left edges, panel-coloured right and bottom edges.
        Output.DrawLine(1, y + 1, 1, y + 24, PanelColour);
        Output.DrawLine(2, y + 2, 2, y + 24, Light);
        Output.DrawLine(2, y + 1, 158, y + 1, Light);
        Output.DrawLine(158, y + 2, 158, y + 24, PanelColour);
        Output.DrawLine(2, y + 24, 158, y + 24, PanelColour);
        // Inset field for the place line, 150 pixels wide starting at x 5.
        world.Graphics.FillRect(state.Rp1, 5, y + 3, 150, 9, PanelColour);
        Output.DrawLine(3, y + 3, 5, y + 3, PanelColour);
        Output.DrawLine(6, y + 4, 6, y + 11, Light);
        Output.DrawLine(156, y + 3, 156, y + 11, PanelColour);

        var city = state.Ct[state.InCity];
        // Centred on x 80, the middle of the 160-pixel panel.
        Text.DrawTextCentered(city.Name + state.StrPlaceSeparator + city.Name2, 80, y + 4, Lettering);
        // Narrower inset field (x 15 to 145) for the clock line.
        world.Graphics.FillRect(state.Rp1, 15, y + 14, 130, 9, PanelColour);
        Output.DrawLine(13, y + 14, 15, y + 14, PanelColour);
        Output.DrawLine(16, y + 15, 16, y + 22, Light);
        Output.DrawLine(146, y + 14, 146, y + 22, PanelColour);
        Text.DrawTextCentered(CampaignTexts.FormatGameTime(state, state.Gtime), 80, y + 15, Lettering);
        world.Graphics.SetColorMaps(state.ColorMapA, state.ColorMapB);
        state.StatusBarY = StatusBarBottom;
    }

    /// <summary>
    /// If the key ends in '0', the variant is added to that character to pick a numbered key. For
    /// example, '0' with variant 3 becomes '3'. The byte addition wraps at 256. With
    /// FixCaptureCommentVariant set, only the local string changes. Otherwise the byte is written
    /// into key.Bytes and key.Text is reread, so the key itself carries the variant afterwards.
    /// </summary>
    public void LoadProseText(TextBuffer key, int width, string replacement, int variant)
    {
        var length = key.Length - 1;
        var text = key.Text;
        if (key[length] == '0')
        {
            var value = (byte)(key.Bytes[length] + variant);
            if (behaviour.FixCaptureCommentVariant)
            {
                text = text[..length] + (char)value;
            }
            else
            {
                key.Bytes[length] = value;
                text = key.Text;
            }
        }
        // The text is read into the shared text buffer. Tokens are then replaced in this order:
        // replacement string, hero name, current city, organisation at the current location, and
        // the player's agency (organisation 1).
        Text.ReadClearedText(state.ProseFileName, text, state.VariableNames, state.VariableValues, 1, 0);
        CampaignTexts.ReplaceInTextBuffer(state, state.ProseReplacementToken, replacement);
        CampaignTexts.ReplaceInTextBuffer(state, state.ProseNameToken, state.HeroName);
        CampaignTexts.ReplaceInTextBuffer(state, state.ProseCityToken, state.Ct[state.InCity].Name);
        CampaignTexts.ReplaceInTextBuffer(state, state.ProseOrgToken, state.Orgs[state.AtLoc].Name);
        CampaignTexts.ReplaceInTextBuffer(state, state.ProseAgencyToken, state.Orgs[PlayerAgency].Name);
        // Wrapping comes last so line breaks reflect the substituted names.
        LibraryTexts.WrapTextBuffer(state.Txt, width, state.LineEnd);
    }

    public void ClearScreen()
    {
        // The back pen is set to match, so later text drawn with a background blends into the
        // cleared screen.
        state.Rp1.BPen = PanelColour;
        world.Graphics.FillRect(state.Rp1, 0, 0, ScreenWidth, ScreenHeight, PanelColour);
    }

    /// <summary>
    /// Variable slots 0 and 6 are set on every call. Slots 1 and 3 are set only when there is a
    /// victim, so for a negative happening they keep earlier values. The victim is found by
    /// following the event to its action, then the action's person.
    /// </summary>
    public void DescribeEvent(int happening)
    {
        state.VariableValues[0] = state.Pl.Object.Text;
        state.VariableValues[6] = state.Pl.Object2.Text;
        // A negative number is a message with no event, and so with no victim.
        var victim = happening >= 0 ? state.Ps[state.Ac[state.Ev[happening].Act].Who] : null;
        if (victim is not null)
        {
            state.VariableValues[1] = state.Orgs[victim.Org].Name;
            state.VariableValues[3] = state.Ct[victim.Loc].Name;
        }
        // For a negative happening, the value itself replaces the event's Synch, and no entries
        // are skipped when reading.
        LibraryTexts.LoadMessageText(state.MessageTag, state.MessageTemplate, state.TheCrime,
            happening >= 0 ? state.Ev[happening].Synch : happening);
        Text.ReadTextWithVars(state.TextFileName, state.MessageTag.Text, happening >= 0
            ? LibraryTexts.EntriesBeforeEventText(state.Ev, state.NEVENT, happening, behaviour) : 0);
        // Bit 0 of the victim organisation's Clues is set after the text is read.
        if (victim is not null) state.Orgs[victim.Org].Clues |= 1;
    }

    /// <summary>
    /// Two bar charts over a full-screen frame. Each bar is 160 pixels times its share of the
    /// 16-entry total. For example, 5 active of a total of 20 gives a 40-pixel bar.
    /// </summary>
    public void ShowActivityReport()
    {
        Output.DrawFramedBox(0, 0, 319, 199, 1);

        var activeTotal = 0;
        var organisationTotal = 0;
        for (var city = 0; city < 16; city++)
        {
            activeTotal += state.Active[city];
            organisationTotal += state.OrgCounters[city];
        }

        Output.DrawText(state.StrActivityReportTitle, 96, 6, White);
        var row = 20;
        for (var city = 0; city < 16; city++)
        {
            // City names use colour 15 on CGA and colour 3 otherwise.
            Output.DrawText(state.Ct[city].Name, 2, row, state.CGA ? White : 3);
            world.Graphics.FillRect(state.Rp1, 82, row + 1, (int)C16.Div(C16.Int(160 * state.Active[city]), C16.Int(activeTotal)), 6, 11);
            // Organisation 0 gets no bar. Organisation n is drawn 8 pixels higher, so it sits on
            // the row of city n-1.
            if (city != 0)
            {
                Output.DrawText(state.Orgs[city].Sname, 162, row - 8, 12);
                world.Graphics.FillRect(state.Rp1, 242, row - 7, (int)C16.Div(C16.Int(160 * state.OrgCounters[city]), C16.Int(organisationTotal)), 6, 14);
            }
            row += 8;
        }
        Screens.WaitForKey();
    }

    /// <summary>
    /// Copies the left 192-by-200 map area to RpBack so the background behind the plane can be
    /// restored each frame. The plane steps one table step per frame toward the target. The loop
    /// ends only when the position equals the target exactly. Returns the number of frames drawn.
    /// </summary>
    public int AnimateTravel(int fromCity, int toCity)
    {
        world.Graphics.CopyRect(state.Rp1, 0, 0, 192, 200, state.RpBack, 0, 0);
        int startX = state.Ct[fromCity].GeoX;
        int startY = state.Ct[fromCity].GeoY;
        var endX = state.Ct[toCity].GeoX;
        var endY = state.Ct[toCity].GeoY;
        const int Bounces = 8;
        // The result is discarded. The only effect is advancing state.Random by one draw, which
        // shifts every later random value.
        GameLibrary.RandomBelow(state.Random, Bounces);
        var maximumJump = 0;
        var parity = 0;
        var deltaX = endX - startX;
        var deltaY = endY - startY;
        var heading = HeadingTowards(deltaX, deltaY);

        Output.DoSound(35);
        var previousLevel = 0;
        do
        {
            // Turns at most one of eight headings per frame, taking the shorter way. For example,
            // heading 7 toward 1 gives a turn of -6, and -6 & 7 = 2 < 4, so the heading goes 7, 0,
            // 1.
            var turn = HeadingTowards(deltaX, deltaY) - heading;
            if (turn != 0) heading = ((turn & 0b111) < 4) ? (heading + 1) & 0b111 : (heading - 1) & 0b111;

            // The height rises by 1 every second frame and is capped at half the remaining
            // Manhattan distance and at 8. The plane therefore climbs, then sinks as it nears the
            // target. With 3 distance left, the height is at most 1.
            var remaining = (Math.Abs(deltaX) + Math.Abs(deltaY)) / 2;
            maximumJump = (GameLibrary.Clamp((parity++ & 1) + maximumJump, 0, remaining));
            if (maximumJump > 8) maximumJump = 8;
            // Sound 36 plays the first time the height drops. A previousLevel of -1 then stops all
            // further tracking, so it plays only once per flight.
            if (maximumJump < previousLevel)
            {
                Output.DoSound(36);
                previousLevel = -1;
            }
            if (previousLevel != -1) previousLevel = maximumJump;
            // The step tables hold bytes; the sbyte casts turn them into signed steps.
            startX += (sbyte)state.PlaneStepX[heading];
            startY += (sbyte)state.PlaneStepY[heading];
            // The left edge is clamped at 0 for cities near the screen edge.
            var left = GameLibrary.Clamp(startX - 5, 0, 999);
            // Restores a 10-pixel-wide strip tall enough to cover both sprites at the current
            // height.
            world.Graphics.CopyRect(state.RpBack, left, startY - maximumJump - 6, 10, maximumJump + 12, state.Rp1, left, startY - maximumJump - 6);
            // Sprite 88+heading is drawn at ground level. Sprite 80+heading is drawn raised by the
            // current height.
            Output.DrawImage(state.Sprite, heading + 88, left + 1, startY - 4);
            Output.DrawImage(state.Sprite, heading + 80, left + 1, startY - maximumJump - 4);
            Output.WaitVsync(10);
            deltaX = endX - startX;
            deltaY = endY - startY;
        }
        while (deltaX != 0 || deltaY != 0);
        return parity;
    }

    public void DrawMapCity(int city, int color)
    {
        var x = state.Ct[city].GeoX;
        var y = state.Ct[city].GeoY;
        // The 3-by-3 dot is overwritten in colour 11 straight after the width is measured.
        world.Graphics.FillRect(state.Rp1, x - 1, y - 1, 3, 3, 3);
        var width = Text.TextWidth(state.Ct[city].Name);
        world.Graphics.FillRect(state.Rp1, x - 1, y - 1, 3, 3, 11);
        // The label goes right of the dot unless it would pass x 189; then it goes left. For
        // example, width 40 at x 150 fails 149 > 150, so the label starts at x 107. A width above
        // 189 wraps the ushort large, which keeps the label on the right.
        if ((ushort)(189 - width) > x)
        {
            Output.DrawTextFlag0(state.Ct[city].Name, x + 3, y - 3, color);
        }
        else
        {
            Output.DrawTextFlag0(state.Ct[city].Name, x - width - 3, y - 3, color);
        }
    }

    public void PlayPanPicture(string name, int x, int y)
    {
        // When animation is off or disk 4 is not available, the area right of x is filled with the
        // panel colour instead, and the default disk is requested again.
        if (!state.Status.HasFlag(Options.Animation) || Menus.CheckForDisk(4, 0) == 0)
        {
            world.Graphics.SetColorMaps(state.ColorMapA, state.ColorMapB);
            world.Graphics.FillRect(state.Rp1, x, 0, ScreenWidth - x, ScreenHeight, PanelColour);
            Menus.CheckForDisk(state.Disk.DefaultDisk, 1);
            return;
        }

        world.Graphics.CopyRect(state.Rp1, 0, 0, ScreenWidth, ScreenHeight, state.RpBack, 0, 0);
        state.SceneName.Text = name;
        // The back pen is saved around playback and put back afterwards.
        var colour = state.Rp1.BPen;
        Animation.PlayPanFile(state.SceneName.Text, -1, x, y);
        state.Rp1.BPen = colour;
        state.CachedCity = -1;
        Menus.CheckForDisk(state.Disk.DefaultDisk, 1);
        // After playback, the default disk, palette and colour maps are restored and page 0 is
        // shown.
        world.Graphics.SetPalette(state.EgaPalette);
        world.Graphics.SetColorMaps(state.ColorMapA, state.ColorMapB);
        world.Graphics.ShowPage(0);
    }

    public void InitSpriteSheets()
    {
        world.Graphics.BeginImageCuts();
        CutFaceSprites();
        // The icons come from a grid of 8 columns at y 175 on the sheet page. That page still
        // holds the second face sheet loaded last by CutFaceSprites. Icon 9 is cut at x 9, y 184.
        for (var index = 0; index < IconCount; index++) state.Sprite[Icons + index] = world.Graphics.CutImage(SheetPage, (index % 8) * 9, 175 + (index / 8) * 9, 8, 8);
        world.Graphics.EndImageCuts();
        state.Picface = -1;
    }

    /// <summary>
    /// Sprite slots: faces 0-39 and 40-79, icons 80-95, strips 96-102, second-sheet tags 104-107,
    /// single images 108-111, first-sheet tags 112-115.
    /// </summary>
    private const int FirstFaces = 0;
    private const int SecondFaces = 40;
    private const int Icons = 80;
    private const int FaceStrips = 96;
    private const int SecondSheetTags = 104;
    private const int SecondSheetSingles = 108;
    private const int FirstSheetTags = 112;
    private const int FacesPerSheet = 40;
    private const int StripCount = 7;
    private const int TagCount = 4;
    private const int IconCount = 16;
    private const int SheetPage = 2;

    public void CutFaceSprites()
    {
        Pictures.LoadPicture(SheetPage, state.FaceSheetName);
        // The first sheet's faces and tags must be cut before the second sheet is loaded onto the
        // same page.
        CutFaces(FirstFaces);
        CutTags(FirstSheetTags);
        Pictures.LoadPicture(SheetPage, state.FaceSheet2Name);
        CutFaces(SecondFaces);
        for (var index = 0; index < StripCount; index++)
            state.Sprite[FaceStrips + index] = world.Graphics.CutImage(SheetPage, (index << 5) + FaceStrips, 174, 32, 26);
        CutTags(SecondSheetTags);
        state.Sprite[SecondSheetSingles] = world.Graphics.CutImage(SheetPage, 73, 175, 21, 22);
        state.Sprite[109] = world.Graphics.CutImage(SheetPage, 307, 0, 11, 8);
        state.Sprite[110] = world.Graphics.CutImage(SheetPage, 307, 9, 12, 8);
        state.Sprite[111] = world.Graphics.CutImage(SheetPage, 257, 160, 26, 14);
    }

    private void CutFaces(int first)
    {
        // Faces sit in 8 columns 32 pixels apart and rows 35 pixels apart, with a 1-pixel border.
        // For example, face 9 is cut at x 33, y 36.
        for (var index = 0; index < FacesPerSheet; index++)
            state.Sprite[first + index] = world.Graphics.CutImage(SheetPage, (index % 8) * 32 + 1, (index / 8) * 35 + 1, 30, 33);
    }

    private void CutTags(int first)
    {
        for (var index = 0; index < TagCount; index++)
            state.Sprite[first + index] = world.Graphics.CutImage(SheetPage, 257, 20 * index, 44, 18);
    }

    public static void EmptyStub()
    {
    }

    /// <summary>
    /// Indexes a 3-by-3 table by the signs of dx and dy. Index 4 is no movement; for example, dx
    /// &gt; 0 and dy &lt; 0 gives 4 + 3 - 1 = 6.
    /// </summary>
    private int HeadingTowards(int dx, int dy) => (sbyte)state.PlaneHeadings[4 + (3 * GameLibrary.Sign(dx)) + GameLibrary.Sign(dy)];

    public void AddClue(int org, int city, int member, int method)
    {
        // A member gets at most one clue per method bit. If all clue slots are in use, the clue is
        // dropped without a screen. Methods above 31 are checked and stored in the low bits, e.g.
        // 64 becomes 2.
        if (method > 31) method >>= 5;
        if ((state.Ac[member].Clued & method) != 0) return;
        // A slot is free when its Act is -1.
        var clue = Array.FindIndex(state.Cl, clue => clue.Act == -1);
        if (clue == -1) return;

        var record = state.Cl[clue];
        record.Sorg = (sbyte)org; record.Sloc = (sbyte)city; record.Act = (short)member;
        // The high byte of Info1 acts as a kind code later: 16 selects activity-clue text, and 1
        // adds a portrait.
        record.Info1 = (short)ClueRules.MakeClueSubject(state, clue, method);
        record.Key1 = (short)Clues.CastClueCode(member, false);
        state.Ac[member].Clued |= (short)method;

        Screens.DrawScreenFrame(state.StrClueTitle, 9);
        state.Rp1.BPen = White;
        state.Txt.Text = state.StrClueSource;
        state.Txt.Text += state.Orgs[record.Sorg].Name;
        state.Txt.Text += state.StrClueSlash;
        state.Txt.Text += state.Ct[record.Sloc].Name;
        state.Txt.Text += state.StrClueSourceEnd;
        CampaignLibrary.ActivityClueText(state.Cl, clue, Clues.AppendClueText);
        // For sources beyond organisation 1, the phrase follows LastHint. Otherwise the previous
        // CluePhraseIndex is kept.
        if (record.Sorg > 1) state.CluePhraseIndex = (short)(state.LastHint == 1 ? 1 : 0);
        state.Txt.Text += state.StrClueMethod;
        state.Txt.Text += state.ClueSources[state.CluePhraseIndex];
        Text.DrawWrappedText(31, 16, 17, PanelColour);
        // Method 1 shows the current face with sprite 108. Other methods show face strip 96 +
        // phrase index.
        if (method == 1) { Screens.DrawPortrait(state.Picface, 264, 18); Output.DrawImage(state.Sprite, SecondSheetSingles, 299, 46); }
        else Output.DrawImage(state.Sprite, state.CluePhraseIndex + 96, 272, 16);

        Output.DrawTextFlag0(state.StrRelatedClues, 16, 66, PanelColour);
        var row = 76;
        var portraitRow = 73;
        var related = false;
        // Pass 0 lists clues with the same Key1, and pass 1 lists clues with the same Info1. A
        // clue matching both is listed twice.
        for (var pass = 0; pass < 2; pass++)
        {
            for (var index = 0; index < 80; index++)
            {
                var candidate = state.Cl[index];
                if (candidate.Act == -1 || index == clue) continue;
                // Once the rows pass 180, each pass stops at its next live clue.
                if (row > 180) break;
                if (pass != 0 ? candidate.Info1 != record.Info1 : candidate.Key1 != record.Key1) continue;
                state.Txt.Text = "";
                // Random indent of 4 to 15 pixels. This draws from state.Random for every related
                // clue shown.
                var indent = GameLibrary.RandomBelow(state.Random, 12) + 4;
                Screens.DrawPanel(indent, row - 2);
                if (candidate.Info1 >> 8 == 16) CampaignLibrary.ActivityClueText(state.Cl, index, Clues.AppendClueText);
                else CampaignLibrary.AppendActivityText(state.Txt, state.Cl, state.ActivityPhrases, state.StrCluePeriod, index,
                    key => CampaignTexts.AppendClueLabel(state, key), (clueIndex, subject) => CampaignTexts.AppendClueSubject(state, clueIndex, subject));
                state.Txt.Text += state.StrRelatedClueEnd;
                related = true;
                // DrawWrappedText returns the row after the text. It is padded by 4.
                row = Text.DrawWrappedText(32, indent + 8, row, 0) + 4;
                if (candidate.Info1 >> 8 != 1) continue;
                // Portraits are stacked 40 pixels apart and clamped so they stay on screen.
                Screens.DrawPortrait(state.Ps[state.Ac[candidate.Act].Who].Face, 264, GameLibrary.Clamp(portraitRow, 0, 150));
                Output.DrawImage(state.Sprite, SecondSheetSingles, 299, GameLibrary.Clamp(portraitRow + 24, 0, 176));
                portraitRow += 40;
            }
        }
        if (!related) Output.DrawTextFlag0(state.StrNoRelatedClues, 16, 72, PanelColour);
        Screens.WaitForKey();
        state.Picface = -1;
    }
}
