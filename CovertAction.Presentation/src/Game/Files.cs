/*
 * Shows the campaign's data files: the master plan, each organization's personnel file, a single
 * person's dossier and the menus that lead to them. Both classes build text in the shared
 * `_state.Txt` buffer and then pass it to a draw call or to `_plot.PopupMenuOnCleanScreen`. Most
 * menus fill `_state.Mitem` from index 1 and keep `BackOut` in slot 0, then read `Mitem[result +
 * 1]`, so a cancelled menu (-1) resolves to `BackOut`. `ShowMasterPlan` and `ShowActionTeam` set
 * bits in `_state.InterPol`, and `DocumentsMenu` later lists one document for each set bit.
 * `DataFilesMenu` is the top loop that dispatches to the other screens.
 */
using System;
using System.Collections.Generic;
using CovertAction.Core.Campaign;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;

namespace CovertAction.Presentation.Game;

public sealed class DataFileScreens
{
    /// <summary>
    /// Organization index 0 stands for the master plan, not a real organization.
    /// </summary>
    private const int MasterPlan = 0;
    private const int DocumentFrame = 9;
    private const int PanelColour = 5;
    private const int Yellow = 14;
    private const int Red = 12;
    /// <summary>
    /// Negative `Alert` values mark a person's fate; any other value draws no fate text.
    /// </summary>
    private const int Arrested = -1;
    private const int InHiding = -2;
    private const int Turned = -3;
    private const int PhotoKnown = 0b0000_0001;
    /// <summary>
    /// A portrait is hidden only when this bit is set and `PhotoKnown` is clear.
    /// </summary>
    private const int PhotoForgotten = 0b1000_0000;
    /// <summary>
    /// 14 sets clue bits 2, 4 and 8, so it reveals `OrgKnown` and `CityKnown` together with bit 2.
    /// </summary>
    private const short IdentityKnown = 14;
    private const int CityKnown = 0b0000_0000_0000_1000;
    /// <summary>
    /// The low 15 bits of `Role`; a person with none of them set holds no active role.
    /// </summary>
    private const int ActiveRoles = 0x7FFF;
    private const int OrgKnown = 0b0100;
    /// <summary>
    /// The five lowest clue bits; all five must be known before a person can be called not
    /// involved.
    /// </summary>
    private const int AllBasics = 31;
    private const int RankKnown = 0b0001_0000_0000;
    private const int RecruitedWhereKnown = 0b0010_0000_0000;
    private const int RecruitedByWhomKnown = 0b0100_0000_0000;
    /// <summary>
    /// Top bit of a synopsis clue word, set once the message is decoded.
    /// </summary>
    private const int MessageDecoded = unchecked((int)0x8000);
    /// <summary>
    /// Bits 8 to 11 of an event's status give its kind, compared against the four values below.
    /// </summary>
    private const int EventKind = 0xF00;
    private const int Sent = 0x200;
    private const int Received = 0x300;
    private const int Meeting = 0x800;
    private const int Trip = 0x900;
    private const int Label = 7;
    private const int Grey = 4;
    private const int Lettering = 12;
    private const int PortraitFrameImage = 108;

    private readonly CampaignState _state;
    private readonly CampaignScreens _screens;

    public DataFileScreens(CampaignState state, CampaignScreens screens)
    {
        _state = state;
        _screens = screens;
    }

    /// <summary>
    /// Draws one document and then blocks until a key is pressed; `org` 0 selects the master plan.
    /// </summary>
    public void ShowPersonnelFile(int org, bool markKnown)
    {
        if (org == MasterPlan) ShowMasterPlan();
        else ShowActionTeam(org, markKnown);
        _screens.Screens.WaitForKey();
    }

    private void ShowMasterPlan()
    {
        // Bit 0 of `InterPol` records that the master plan has been seen, so `DocumentsMenu` can
        // offer it again.
        _state.InterPol |= 1;
        _screens.Screens.DrawScreenFrame(_state.StrMasterPlan, DocumentFrame);
        _state.Txt.Text = "";
        // Five copies of the secret marking form one banner, drawn at the top (y 16) and bottom (y
        // 188) of the page.
        for (int i = 0; i < 5; i++) _state.Txt.Text += _state.StrSecret;
        _screens.Output.DrawTextFlag0(_state.Txt.Text, 12, 16, Yellow);
        _screens.Output.DrawTextFlag0(_state.Txt.Text, 12, 188, Yellow);
        int y = 32;
        // Higher difficulty shows fewer activities: each `Diff` step drops the last four entries
        // from the plan.
        for (int i = 0; i < _state.NACTIVITY - _state.Diff * 4; i++)
        {
            // An activity whose status has the 0x100 bit set is left off the chart.
            if ((_state.Ac[i].Status & RankKnown) != 0) continue;
            // Four columns at x 28, 100, 172 and 244, chosen by the low two bits of the index.
            int x = (i & 3) * 72 + 28;
            if (i == 4) y += 80;
            Person who = _state.Ps[_state.Ac[i].Who];
            // The portrait is drawn unless the photo has been forgotten without ever being known.
            if ((who.Clues & (PhotoKnown | PhotoForgotten)) != PhotoForgotten) _screens.Screens.DrawPortrait(who.Face, x, y);
            _state.Txt.Text = "";
            if (who.Alert == Arrested) _state.Txt.Text = _state.StrArrested;
            if (who.Alert == InHiding) _state.Txt.Text = _state.StrInHiding;
            if (who.Alert == Turned) _state.Txt.Text = _state.StrTurned;
            // The fate label is drawn twice, one pixel apart, in the panel colour and then red,
            // for a shadowed look; it is empty when the person has no fate.
            _screens.Output.DrawTextFlag0(_state.Txt.Text, x - 1, y + 16, PanelColour);
            _screens.Output.DrawTextFlag0(_state.Txt.Text, x - 2, y + 16, Red);
            _state.Txt.Text = _state.Ac[i].Name;
            _screens.Text.DrawTextCentered(_state.Txt.Text, x + 25, y + 56, Red);
            // Alternates y between two rows 8 pixels apart (32, 40, 32, …), so adjacent names do
            // not collide; skipped activities do not toggle it.
            y ^= 8;
        }
    }

    private void ShowActionTeam(int org, bool markKnown)
    {
        // Marks this organization's personnel file as seen, for `DocumentsMenu`; `org` must be
        // below 16 to fit the short mask.
        _state.InterPol |= (short)(1 << org);
        _screens.Screens.DrawScreenFrame(_state.StrPersonnelFile, DocumentFrame);
        _state.Txt.Text = _state.Orgs[org].Name;
        _state.Txt.Text += _state.StrActionTeam;
        _screens.Output.DrawTextFlag0(_state.Txt.Text, 80, 16, PanelColour);
        int y = 32;
        // `any` stays true until a member is listed, so true here means the team list is empty.
        bool any = true;
        // Person 0 is never listed.
        for (int i = 1; i < _state.Nperson; i++)
        {
            Person who = _state.Ps[i];
            // Lists only members of this organization who hold at least one active role.
            if (who.Org != org || (who.Role & ActiveRoles) == 0) continue;
            // When `markKnown` is set, viewing the file reveals each listed member's organization
            // and city.
            if (markKnown) who.Clues |= IdentityKnown;
            _state.Txt.Text = "";
            CampaignTexts.AppendPersonName(_state, i);
            if ((who.Clues & CityKnown) != 0)
            {
                _state.Txt.Text += _state.StrNameCitySeparator;
                _state.Txt.Text += _state.Ct[who.Loc].Name;
            }
            _screens.Output.DrawTextFlag0(_state.Txt.Text, 80, y, 12);
            y += 8;
            any = false;
        }
        if (any) _screens.Output.DrawTextFlag0(_state.StrNoActivity, 80, y, Lettering);
    }

    public void DrawPersonDossier(int person, int x, int y)
    {
        bool inline = y != 0;
        int top = y;
        Person who = _state.Ps[person];
        if (inline) x += 4; else
        {
            DrawTitledScreen(person);
            y = 18;
            x += 10;
        }
        y += 2;
        _state.Txt.Text = _state.Dossier.Name;
        CampaignTexts.AppendPersonName(_state, person);
        _screens.Output.DrawTextFlag0(_state.Txt.Text, x, y, Label);
        if ((who.Clues & RankKnown) != 0)
        {
            y += 8;
            DrawLabelled(_state.Dossier.Rank, _state.Dossier.RankNames[RankOf(person)], x, y);
        }
        if ((who.Clues & OrgKnown) != 0)
        {
            // Showing a person's organization also marks that organization itself as known (bit
            // 0).
            _state.Orgs[who.Org].Clues |= 1;
            y += 8;
            DrawLabelled(_state.Dossier.Org, _state.Orgs[who.Org].Name, x, y);
        }
        if ((who.Clues & CityKnown) != 0)
        {
            y += 8;
            DrawLabelled(_state.Dossier.City, _state.Ct[who.Loc].Name, x, y);
        }
        _state.Txt.Text = _state.Dossier.Recruited;
        if ((who.Clues & RecruitedByWhomKnown) != 0) AppendRecruiter(person);
        if ((who.Clues & RecruitedWhereKnown) != 0) AppendRecruitingCity(who.Loc);
        // The recruitment line is drawn only in the full-screen form, and only when the label has
        // grown past 12 characters.
        if (_state.Txt.Length > 12 && !inline)
        {
            _state.Txt.Text += _state.Dossier.FullStop;
            y += 8;
            _screens.Output.DrawTextFlag0(_state.Txt.Text, x, y, Label);
        }
        if ((who.Clues & PhotoKnown) != 0 && !inline)
        {
            // The photo sits in the top right corner, with its frame sprite drawn over it.
            _screens.Screens.DrawPortrait(who.Face, 264, 8);
            _screens.Output.DrawImage(_state.Sprite, PortraitFrameImage, 299, 40);
        }
        y += 10;
        _screens.Output.DrawLine(x, y - 2, x + 128, y - 2, 12);
        y = DrawRoles(person, x, y);
        y = DrawFate(who.Alert, x, y);
        _screens.Output.DrawLine(x, y + 8, x + 128, y + 8, 12);
        y += 2;
        // Keeps the message list below the photo and no lower than row 99. Example: full screen
        // (`top` 0), photo known, y 40 gives 48, which is raised to 54.
        y = GameLibrary.Clamp(y + 8, (who.Clues & PhotoKnown) != 0 ? top + 54 : 0, 99);
        if (!inline) DrawMessagesOf(person, x, y);
    }

    /// <summary>
    /// Clears to a document frame titled with the person's name; it is also used to start each new
    /// page of messages.
    /// </summary>
    private void DrawTitledScreen(int person)
    {
        _state.Txt.Text = "";
        CampaignTexts.AppendPersonName(_state, person);
        _screens.Screens.DrawScreenFrame(_state.Txt.Text, 3);
    }

    private void DrawLabelled(string label, string value, int x, int y)
    {
        _state.Txt.Text = label;
        _state.Txt.Text += value;
        _screens.Output.DrawTextFlag0(_state.Txt.Text, x, y, Label);
    }

    /// <summary>
    /// The default rank comes from bits 2 to 4 of the face value: face 22 gives (22 &gt;&gt; 2)
    /// &amp; 7 = 5. It is replaced by the rank of the last activity this person holds.
    /// </summary>
    private int RankOf(int person)
    {
        int rank = (_state.Ps[person].Face >> 2) & 7;
        for (int a = 0; a < _state.NACTIVITY; a++) if (_state.Ac[a].Who == person) rank = _state.Ac[a].Rank;
        return rank;
    }

    /// <summary>
    /// Treats the holder of the first activity in the person's organization as the recruiter. When
    /// that holder is the person, nothing is appended, and the search stops at that first match
    /// either way.
    /// </summary>
    private void AppendRecruiter(int person)
    {
        for (int a = 0; a < _state.NACTIVITY; a++)
        {
            short who = _state.Ac[a].Who;
            if (_state.Ps[person].Org != _state.Ps[who].Org) continue;
            if (person != who)
            {
                _state.Txt.Text += _state.Dossier.By;
                CampaignTexts.AppendFullName(_state, who);
            }
            return;
        }
    }

    /// <summary>
    /// Appends the city nearest to `home` among cities 0 to 15. The strict comparison keeps the
    /// lower index on a tie, and nothing is appended when no city is closer than 999.
    /// </summary>
    private void AppendRecruitingCity(int home)
    {
        int best = -1, distance = 999;
        for (int c = 0; c < 16; c++)
        {
            if (c == home || GameLibrary.CityDistance(_state.Ct, c, home) >= distance) continue;
            best = c;
            distance = GameLibrary.CityDistance(_state.Ct, c, home);
        }
        if (best != -1)
        {
            _state.Txt.Text += _state.Dossier.In;
            _state.Txt.Text += _state.Ct[best].Name;
        }
    }

    /// <summary>
    /// Draws one role line for each activity bit set in `Rknown` and returns the y of the last line
    /// drawn. `y` advances only between roles, so the caller's next step supplies its own spacing.
    /// </summary>
    private int DrawRoles(int person, int x, int y)
    {
        Person who = _state.Ps[person];
        bool any = false;
        for (int a = 0; a < _state.NACTIVITY; a++)
        {
            if ((who.Rknown & (1 << a)) == 0) continue;
            if (any) y += 8;
            DrawLabelled(_state.Dossier.Role, _state.Ac[a].Name, x, y);
            any = true;
        }
        if (!any)
        {
            // A person is called not involved only when all five basic clues are known and no
            // active role bit is set; otherwise the role stays unknown.
            _state.Txt.Text = (who.Clues & AllBasics) == AllBasics && (who.Role & ActiveRoles) == 0
                ? _state.Dossier.RoleNotInvolved
                : _state.Dossier.RoleUnknown;
            _screens.Output.DrawTextFlag0(_state.Txt.Text, x, y, Label);
        }
        return y;
    }

    /// <summary>
    /// `alert` holds a single value, so at most one fate line is drawn, 8 pixels below `y`. With no
    /// fate, `y` is returned unchanged.
    /// </summary>
    private int DrawFate(int alert, int x, int y)
    {
        var labels = new[] { (Arrested, _state.Dossier.UnderArrest), (InHiding, _state.Dossier.InHiding), (Turned, _state.Dossier.Turned) };
        foreach ((int fate, string label) in labels)
        {
            if (alert != fate) continue;
            _state.Txt.Text = label;
            y += 8;
            _screens.Output.DrawTextFlag0(_state.Txt.Text, x, y, PanelColour);
        }
        return y;
    }

    /// <summary>
    /// Draws every message about `person`: first its synopsis line, then either the quoted decoded
    /// event or a partial view of the undecoded one. When a page fills, it waits for a key and
    /// starts a fresh page.
    /// </summary>
    private void DrawMessagesOf(int person, int x, int y)
    {
        int synopsis = NextMessageOf(person, 0);
        while (synopsis != -1)
        {
            _state.Txt.Text = "";
            CampaignTexts.AppendMessageText(_state, synopsis);
            y = _screens.Text.DrawWrappedText(37, x, y, PanelColour);
            // For a message, `Data` indexes the event it reports.
            short eventIndex = _state.Sn[synopsis].Data;
            if ((_state.Sn[synopsis].Clues & MessageDecoded) != 0)
            {
                _state.Txt.Text = _state.Dossier.OpenQuote;
                _screens.DescribeEvent(eventIndex);
                _state.Txt.Text += _state.Dossier.CloseQuote;
                y = _screens.Text.DrawWrappedText(36, x + 4, y, 12);
            }
            else
            {
                // An undecoded sent or received message only shows a placeholder, while a meeting
                // or trip shows its event text cut down to the words its clue bits allow.
                // Negative data is a message with no event.
                int kind = eventIndex >= 0 ? _state.Ev[eventIndex].Status & EventKind : Sent;
                if (kind is Sent or Received)
                {
                    _screens.Output.DrawText(_state.Dossier.MessageNotDecoded, x + 4, y, Grey);
                    y += 8;
                }
                if (kind is Meeting or Trip)
                {
                    _state.Txt.Text = "";
                    _screens.DescribeEvent(eventIndex);
                    // Keeps only the words of the event text that the synopsis clue bits mark as
                    // known, and puts the ellipsis text in place of the rest.
                    LibraryTexts.KeepMarkedWords(_state.Txt, _state.Sn[synopsis].Clues, 5, _state.StrEllipsis);
                    y = _screens.Text.DrawWrappedText(36, x + 4, y, 12);
                }
            }
            // On overflow `synopsis` is not advanced, so the message that crossed row 192 is drawn
            // again at the top of the new page.
            if (y >= 192)
            {
                _screens.Output.DrawText(_state.Dossier.More, 256, 192, 12);
                _screens.Screens.WaitForKey();
                DrawTitledScreen(person);
                y = 16;
            }
            else synopsis = NextMessageOf(person, synopsis + 1);
        }
    }

    /// <summary>
    /// Linear scan from `from` for the next synopsis about `person` that has any clue; returns -1
    /// when none remain below `NextSyn`.
    /// </summary>
    private int NextMessageOf(int person, int from)
    {
        for (int i = from; i < _state.NextSyn; i++) if (_state.Sn[i].Who == person && _state.Sn[i].Clues != 0) return i;
        return -1;
    }
}

public sealed class DataFilesMenus
{
    /// <summary>
    /// The order must match the item order of the data files popup, because the menu result is cast
    /// straight to this enum.
    /// </summary>
    private enum DataFile
    {
        Clues,
        Suspects,
        InsideInformation,
        NewsBulletins,
        OrganizationSummaries,
        CitySummaries,
        ActivityReports
    }

    /// <summary>
    /// Returned by `PopupMenuOnCleanScreen` when the menu is dismissed, and also stored in `Mitem`
    /// slots to mean leave.
    /// </summary>
    private const int BackOut = -1;
    private const int OrgKnown = 0b0000_0100;
    private const int CityKnown = 0b0000_0000_0000_1000;
    /// <summary>
    /// A bit in a link's clues, not in a person's clues, even though it shares the value 4 with
    /// `OrgKnown`.
    /// </summary>
    private const int BuildingKnown = 0b100;

    private readonly CampaignState _state;
    private readonly CampaignScreens _screens;
    private readonly PlotEngine _plot;
    private readonly CovertAction.Core.Shared.SharedState _shared;

    public DataFilesMenus(CampaignState state, CampaignScreens screens, PlotEngine plot, CovertAction.Core.Shared.SharedState shared)
    {
        _state = state;
        _screens = screens;
        _plot = plot;
        _shared = shared;
    }

    /// <summary>
    /// Repeats until the player backs out, clearing the screen before and after each menu so that
    /// every sub-screen starts blank.
    /// </summary>
    public void DataFilesMenu()
    {
        int choice;
        do
        {
            _screens.ClearScreen();
            _screens.Output.DrawImage(_state.Sprite, 101, 64, 4);
            _state.Txt.Text = _state.CityWords.DataFilesMenuStart;
            _state.Txt.Text += _state.CityWords.DataFilesMenuEnd;
            choice = _plot.PopupMenuOnCleanScreen(_state.Txt.Text, 20, 31);
            _screens.ClearScreen();
            switch ((DataFile)choice)
            {
                case DataFile.Clues: _screens.ClueLists.ShowClues(-1); break;
                case DataFile.Suspects: SuspectsMenu(); break;
                case DataFile.InsideInformation: DocumentsMenu(); break;
                case DataFile.NewsBulletins: _screens.ShowChronology(false); break;
                case DataFile.OrganizationSummaries: OrganizationSummary(); break;
                case DataFile.CitySummaries: CityFilesMenu(); break;
                case DataFile.ActivityReports: _screens.ShowActivityReport(); break;
            }
        } while (choice != BackOut);
    }

    /// <summary>
    /// Mindex starts at 0 here, so the popup result indexes `Mitem` directly with no +1 offset.
    /// After an organization is picked, three panels follow: allies, known buildings and
    /// associates. The loop then asks again.
    /// </summary>
    public void OrganizationSummary()
    {
        for (; ; )
        {
            _state.Txt.Text = _state.StrWhichOrganization;
            _state.Mindex = 0;
            CampaignTexts.ListKnownOrganizations(_state);
            _screens.Menus.ClearAnimationArea();
            int choice = _plot.PopupMenuOnCleanScreen(_state.Txt.Text, 16, 21);
            if (choice == BackOut) return;
            int org = _state.Mitem[choice];
            _screens.Screens.DrawScreenFrame(_state.Orgs[org].Name, 12);
            _screens.Text.DrawTextCentered(_state.Orgs[org].Name, 160, 16, 5);
            _state.Txt.Text = _state.StrAllies;
            // Allies are organizations whose climates lie less than 8 apart on the map.
            AppendOrgsAtDistance(org, 0, 8);
            _state.Txt.Text += _state.StrNone;
            _state.Menu.MenuPauseMode = true;
            _plot.PopupMenuOnCleanScreen(_state.Txt.Text, 20, 23);
            _state.Txt.Text = _state.StrKnownLocations;
            AppendKnownBuildings(org);
            _state.Menu.MenuPauseMode = true;
            _plot.PopupMenuOnCleanScreen(_state.Txt.Text, 144, 23);
            _screens.Output.DrawLine(24, 25, 295, 25, 4);
            _state.Txt.Text = _state.StrAssociates;
            // Associates are organizations at a map distance of 8 to 11; anything farther is left
            // out.
            AppendOrgsAtDistance(org, 8, 12);
            _state.Txt.Text += _state.StrNone;
            _state.Menu.NoHi = true;
            _plot.PopupMenuOnCleanScreen(_state.Txt.Text, 20, 103);
        }
    }

    /// <summary>
    /// Checks organizations 1 to 15 and appends those whose map distance from `org` falls in [from,
    /// below), skipping `org` itself. Example: distance 5 counts as an ally, 9 as an associate.
    /// </summary>
    private void AppendOrgsAtDistance(int org, int from, int below)
    {
        for (int i = 1; i < 16; i++)
        {
            int distance = WorldRules.MapDistance(_state.Orgs[org].Climate, _state.Orgs[i].Climate);
            if (distance < from || distance >= below || i == org) continue;
            _state.Txt.Text += _state.Orgs[i].Name;
            _state.Txt.Text += _state.StrOrgListLine;
        }
    }

    /// <summary>
    /// A building is listed only when the organization is present in the city, the city has its
    /// clue bit for that organization, and the link to that city has `BuildingKnown` set.
    /// </summary>
    private void AppendKnownBuildings(int org)
    {
        for (int i = 0; i < 16; i++)
        {
            if (WorldRules.OrgPresence(_state, i, org) == 0 || (_state.Ct[i].OrgClues & (1 << org)) == 0) continue;
            var building = BuildingGlue.LinkClues(_state, CampaignLibrary.AddLink(_state.Lc, _state.Ct, _state.Nloc, org, i, 0, out _));
            if ((building & BuildingKnown) == 0) continue;
            CampaignLibrary.AppendBuildingType(_state.Txt, _state.BuildingKinds, (c, o) => WorldRules.OrgPresence(_state, c, o), i, org);
            _state.Txt.Text += _state.StrBuildingIn;
            _state.Txt.Text += _state.Ct[i].Name;
            _state.Txt.Text += _state.StrBuildingLine;
        }
    }

    /// <summary>
    /// Lists one document for each bit set in `InterPol`, with organization 0 shown as the master
    /// plan. It repeats until the player backs out.
    /// </summary>
    public void DocumentsMenu()
    {
        int choice;
        do
        {
            _screens.Screens.DrawScreenFrame(_state.StrDocuments, 7);
            _state.Txt.Text = _state.StrSelectDocument;
            _state.Mitem[0] = BackOut;
            _state.Mindex = 1;
            for (int org = 0; org < 16; org++)
            {
                if ((_state.InterPol & (1 << org)) == 0) continue;
                _state.Mitem[_state.Mindex++] = (short)org;
                if (org != 0)
                {
                    _state.Txt.Text += _state.Orgs[org].Name;
                    _state.Txt.Text += _state.StrPersonnelFileLine;
                }
                else _state.Txt.Text += _state.StrMasterPlanLine;
            }
            // With nothing to list, slot 1 also holds `BackOut`, so picking the lone no-documents
            // line leaves the menu.
            if (_state.Mindex == 1)
            {
                _state.Txt.Text += _state.StrNoDocuments;
                _state.Mitem[1] = BackOut;
            }
            // The +1 offset skips the `BackOut` slot 0, so a cancel (-1) reads `Mitem[0]`.
            choice = _state.Mitem[_plot.PopupMenuOnCleanScreen(_state.Txt.Text, 20, 23) + 1];
            if (choice != BackOut) _screens.DataFiles.ShowPersonnelFile(choice, false);
        } while (choice != BackOut);
    }

    /// <summary>
    /// Each chosen suspect opens a full-screen dossier (`y` 0); after a key press the list is shown
    /// again.
    /// </summary>
    public void SuspectsMenu()
    {
        for (; ; )
        {
            _screens.Screens.DrawScreenFrame(_state.StrSuspectFiles, 7);
            _state.Mindex = 1;
            _state.Mitem[0] = BackOut;
            int choice = ClueListMenu();
            if (choice == BackOut) return;
            _screens.DataFiles.DrawPersonDossier(choice, 0, 0);
            _screens.Screens.WaitForKey();
        }
    }

    /// <summary>
    /// The caller must first set `Mindex` to 1 and `Mitem[0]` to `BackOut`. Each person with any
    /// clue gets one line. A second line is added when roles or a fate are known, and its `Mitem`
    /// slot repeats the person index so that both lines select the same person. Returns a person
    /// index or `BackOut`.
    /// </summary>
    public int ClueListMenu()
    {
        _state.Txt.Text = _state.StrSuspectListStart;
        for (int i = 0; i < _state.Nperson; i++)
        {
            Person person = _state.Ps[i];
            if (person.Clues == 0) continue;
            CampaignTexts.AppendPersonName(_state, i);
            if ((person.Clues & OrgKnown) != 0)
            {
                _state.Txt.Text += _state.StrSuspectOfThe;
                _state.Txt.Text += _state.Orgs[person.Org].Sname;
            }
            if ((person.Clues & CityKnown) != 0)
            {
                _state.Txt.Text += _state.StrSuspectIn;
                _state.Txt.Text += _state.Ct[person.Loc].Name;
            }
            _state.Txt.Text += _state.StrSuspectLineEnd;
            bool known = false;
            for (int r = 0; r < 15; r++)
            {
                if ((person.Rknown & (1 << r)) == 0) continue;
                _state.Txt.Text += _state.StrSuspectRoleStart;
                _state.Txt.Text += _state.Ac[r].Name;
                _state.Txt.Text += _state.StrSuspectRoleEnd;
                known = true;
            }
            // Unlike the dossier, this list also reports a fourth state, -4.
            var alerts = new[] { (-1, _state.StrSuspectArrested), (-2, _state.StrSuspectHiding), (-3, _state.StrSuspectTurned), (-4, _state.StrSuspectInCustody) };
            foreach ((int alert, string text) in alerts)
            {
                if (person.Alert != alert) continue;
                _state.Txt.Text += text;
                known = true;
            }
            _state.Mitem[_state.Mindex++] = (short)i;
            if (!known) continue;
            _state.Txt.Text += _state.StrSuspectNotesEnd;
            _state.Mitem[_state.Mindex++] = (short)i;
        }
        if (_state.Mindex == 1)
        {
            _state.Txt.Text += _state.StrNoSuspects;
            _state.Mitem[_state.Mindex] = BackOut;
        }
        return _state.Mitem[_plot.PopupMenuOnCleanScreen(_state.Txt.Text, 10, 17) + 1];
    }

    /// <summary>
    /// Lists every coded message that is still undecoded; after a choice, it passes that choice and
    /// the composed text to the shared state. When `EntryMode` is nonzero, it only builds the list
    /// text and `Mitem` and returns without a menu.
    /// </summary>
    public void CodedMessagesMenu()
    {
        _screens.Screens.DrawScreenFrame(_state.StrCodedMessages, 7);
        _state.Mindex = 1;
        _state.Mitem[0] = BackOut;
        _state.Txt.Text = _state.StrCodedListStart;
        for (int synopsis = 0; synopsis < _state.NextSyn; synopsis++)
        {
            Synopsis notice = _state.Sn[synopsis];
            if (!IsCodedMessage(notice)) continue;
            CampaignTexts.AppendPersonName(_state, notice.Who);
            _state.Txt.Text += _state.StrCodedAfterName;
            // Keeps the first 11 characters of the message text in place. The rest is cut one
            // character at a time until it fits in 292 pixels, then put back after the ellipsis
            // text.
            int lengthBeforeText = _state.Txt.Length;
            CampaignTexts.AppendMessageText(_state, synopsis);
            var account = new CovertAction.Core.Shared.TextBuffer(64) { Text = _state.Txt.Text[(lengthBeforeText + 11)..] };
            while (_screens.Text.TextWidth(account.Text) > 292) account.Truncate(account.Length - 1);
            _state.Txt.Truncate(lengthBeforeText + 11);
            _state.Txt.Text += _state.StrCodedEllipsis;
            _state.Txt.Text += account.Text;
            _state.Txt.Text += _state.StrCodedLineEnd;
            // Both slots hold the synopsis index, so either of the two menu items for a message
            // resolves to that message.
            _state.Mitem[_state.Mindex++] = (short)synopsis;
            _state.Mitem[_state.Mindex++] = (short)synopsis;
        }
        if (_state.EntryMode != 0) return;
        if (_state.Mindex == 1)
        {
            _state.Txt.Text += _state.StrNoCodedMessages;
            _state.Mitem[_state.Mindex] = BackOut;
        }
        int choice = _state.Mitem[_plot.PopupMenuOnCleanScreen(_state.Txt.Text, 10, 15) + 1];
        if (choice == BackOut) return;
        // The chosen synopsis index is stored, narrowed to a signed byte, as the shared `Person`
        // value.
        _shared.Person = (sbyte)choice;
        _screens.Messages.ComposeMessageText(choice);
        // Copies the start of the campaign text buffer, as many bytes as the shared buffer holds,
        // into the shared text buffer.
        _state.Txt.Bytes.AsSpan(0, _shared.Text.Bytes.Length).CopyTo(_shared.Text.Bytes);
    }

    /// <summary>
    /// A coded message has type 0, some clue, no decoded bit and a valid event whose kind is sent
    /// (0x200) or received (0x300).
    /// </summary>
    private bool IsCodedMessage(Synopsis message) =>
        message.Type == 0 && message.Clues != 0 && (message.Clues & 0x8000) == 0 &&
        message.Data >= 0 &&
        ((_state.Ev[message.Data].Status & 0xF00) is 0x200 or 0x300);

    /// <summary>
    /// Lists each location whose tap value is above 1, as the organization, the city and the value
    /// as a decimal percentage (for example 45 becomes "45" plus the percent text). Values 0 and 1
    /// are not listed.
    /// </summary>
    public void ShowWiretaps()
    {
        _screens.Screens.DrawScreenFrame(_state.StrWireTaps, 7);
        _state.Txt.Text = "";
        bool any = false;
        for (int l = 0; l < _state.Nloc; l++)
        {
            if (_state.Lc[l].Tapped <= 1) continue;
            _state.Txt.Text += _state.Orgs[_state.Lc[l].Org].Name;
            _state.Txt.Text += _state.StrTapSlash;
            _state.Txt.Text += _state.Ct[_state.Lc[l].Loc].Name;
            _state.Txt.Text += _state.StrTapDots;
            CovertAction.Msc.CStr.Itoa(_state.Lc[l].Tapped, _state.PercentText.Bytes, 10);
            _state.Txt.Text += _state.PercentText.Text;
            _state.Txt.Text += _state.StrTapPercent;
            any = true;
        }
        if (!any) _state.Txt.Text += _state.StrNoWireTaps;
        _plot.PopupMenuOnCleanScreen(_state.Txt.Text, 50, 21);
    }

    /// <summary>
    /// After a city is picked, three panels follow: organization locations, suspects and city
    /// clues. The loop then asks for a city again until the player backs out.
    /// </summary>
    public void CityFilesMenu()
    {
        for (; ; )
        {
            _screens.Menus.ClearAnimationArea();
            _state.Txt.Text = _state.StrWhichCity;
            _state.Mindex = 0;
            CampaignTexts.ListCities(_state);
            int choice = _plot.PopupMenuOnCleanScreen(_state.Txt.Text, 20, 21);
            if (choice == BackOut) return;
            int city = _state.Mitem[choice];
            _screens.Screens.DrawScreenFrame(_state.Ct[city].Name, 2);
            _screens.Text.DrawTextCentered(_state.Ct[city].Name, 160, 15, 5);
            _state.Txt.Text = _state.StrCityKnownLocations;
            bool any = false;
            for (int o = 1; o < 16; o++)
            {
                if (WorldRules.OrgPresence(_state, city, o) == 0) continue;
                int l = CampaignLibrary.AddLink(_state.Lc, _state.Ct, _state.Nloc, o, city, 0, out _);
                // Organizations present in the city but with no link entry (-1) are skipped.
                if (l == -1) continue;
                if ((_state.Lc[l].Clues & BuildingKnown) != 0)
                {
                    _state.Txt.Text += _state.Orgs[o].Name;
                    CampaignLibrary.AppendBuildingType(_state.Txt, _state.BuildingKinds, (c, org) => WorldRules.OrgPresence(_state, c, org), city, o);
                }
                else _state.Txt.Text += _state.StrUnknownBuilding;
                _state.Txt.Text += _state.StrCityListLine;
                any = true;
            }
            EndList(any);
            _state.Menu.MenuPauseMode = true;
            _plot.PopupMenuOnCleanScreen(_state.Txt.Text, 160, 25);
            _state.Txt.Text = _state.StrCitySuspects;
            any = false;
            // Scans people 0 to 63 and lists those whose city is known to be this one, with their
            // organization and any known roles.
            for (int p = 0; p < 64; p++)
            {
                Person person = _state.Ps[p];
                if ((person.Clues & CityKnown) == 0 || person.Loc != city) continue;
                CampaignTexts.AppendPersonName(_state, p);
                if ((person.Clues & OrgKnown) != 0)
                {
                    _state.Txt.Text += _state.StrCitySuspectSlash;
                    _state.Txt.Text += _state.Orgs[person.Org].Sname;
                }
                for (int a = 0; a < _state.NACTIVITY; a++) if ((person.Rknown & (1 << a)) != 0) { _state.Txt.Text += _state.StrCitySuspectRole; _state.Txt.Text += _state.Ac[a].Name; }
                _state.Txt.Text += _state.StrCitySuspectLineEnd;
                any = true;
            }
            EndList(any);
            _state.Menu.MenuPauseMode = true;
            _plot.PopupMenuOnCleanScreen(_state.Txt.Text, 20, 25);
            _screens.Output.DrawLine(24, 25, 295, 25, 10);
            _state.Txt.Text = _state.StrCityClues;
            any = false;
            for (int c = 0; c < 80; c++)
            {
                short identity = _state.Cl[c].Info1;
                // The high byte of `Info1` names the kind of subject and the low byte its index.
                // Example: `(SubjectCity << 8) | 3` matches city 3.
                if (identity >> 8 != ClueRules.SubjectCity || (identity & 255) != city) continue;
                _state.Txt.Text += _state.StrCityClueStart;
                AppendActivityText(c);
                _state.Txt.Text += _state.StrCityClueEnd;
                any = true;
            }
            EndList(any);
            LibraryTexts.WrapTextBuffer(_state.Txt, 16, _state.LineEnd);
            _plot.PopupMenuOnCleanScreen(_state.Txt.Text, 20, 113);
            _screens.Menus.ClearAnimationArea();
        }
    }

    /// <summary>
    /// Appends the none text only when the list just built is empty.
    /// </summary>
    private void EndList(bool any)
    {
        if (!any) _state.Txt.Text += _state.StrCityNone;
    }

    /// <summary>
    /// Adapts the library routine to this campaign by passing lambdas that append clue labels and
    /// subjects from `_state`.
    /// </summary>
    private void AppendActivityText(int clue)
    {
        CampaignLibrary.AppendActivityText(_state.Txt, _state.Cl, _state.ActivityPhrases, _state.StrCluePeriod, clue, key => CampaignTexts.AppendClueLabel(_state, key), (c, subject) => CampaignTexts.AppendClueSubject(_state, c, subject));
    }
}
