/*
 * Draws the launcher's settings screen and turns pointer, key and drop input into changes to a
 * LauncherModel. Each Render clears and rebuilds the hotspot list and the lists of drawn text
 * areas while it paints the background, the title, the release-notes card and the tabbed settings
 * panel. Handle hit-tests pointer events against the hotspots of the last Render, and turns keys
 * into focus moves, tab switches or activations. Activate and SetFolder are the only paths that
 * change the model; both clear the last message first and refuse rows that an overrides file
 * fixes. The focus, hover, pressed item, tab flags and message are the state that input writes and
 * drawing reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CovertAction.Settings.Drawing;

namespace CovertAction.Settings;

// The launcher's settings screen. The release notes' card sits beside a tabbed
// settings panel, both drawn on a canvas, along with the hotspots that the
// pointer and the keys act on.
internal sealed class LauncherScreen
{
    /// <summary>
    /// Every thing on the panel that input can reach. None is the enum's default, so a failed
    /// hit-test yields it. Items that share a row are told apart by role: GameFolder, Saves, Roms
    /// and AmigaFiles are the path fields, and each *Change item is the button beside its field.
    /// </summary>
    public enum Item
    {
        None, GameFolder, GameChange, Window, Fullscreen, Scaling, Sound,
        Test, Controls, Music, MixTest, Effects, Saves, SavesChange, Roms,
        RomsChange, AmigaFiles, AmigaChange, AmigaOriginalOnly, AmigaPictures,
        KeyRepeat, ArrowKeysWalk, Mouse, FixOriginalBugs, FixCampaignBugs,
        CutCapturedDossier, CutStandaloneChase, CutHardestCircuit,
        CutFillerTexts, CutChaseGrounds, CutHomeRooms, TabGeneral,
        TabAdvanced, TabCutContent, TabControls,
        // The keyboard remapping: choose a key of the original, then the keys
        // of your keyboard that send it.
        KeyPick, KeyBind, KeyClear, KeysReset,
        // The gamepad's buttons: choose one, then the original's key it sends.
        PadPick, PadKey, PadReset,
        Save, Play
    }

    /// <summary>
    /// Which part of a row a hotspot covers. Pressing on Previous steps a cycling row back by one,
    /// and pressing on Row or Next steps it forward. Row is 0, so a failed hit-test also reports
    /// Row.
    /// </summary>
    public enum Part
    {
        Row, Previous, Next
    }

    /// <summary>
    /// The layout's size in pixels. Every rectangle below is placed in these coordinates, and the
    /// folder picture's band is exactly this wide.
    /// </summary>
    public const int DesignWidth = 1280;
    public const int DesignHeight = 720;

    private const uint Desk = 0x0B1016;
    private const uint DeskLine = 0x121A24;
    private const uint Amber = 0xE8B04A;
    private const uint AmberDark = 0x8A6420;
    private const uint Shadow = 0x000000;

    // The release notes' card.
    private const uint Manila = 0xE4D3A2;
    private const uint ManilaEdge = 0xB59C62;
    private const uint ManilaTab = 0xD8C38C;
    private const uint Ink = 0x2A2318;
    private const uint InkSoft = 0x5E5038;
    private const uint InkRed = 0x8C2A18;

    // The settings panel.
    public static readonly Rect PanelFrame = new(600, 32, 648, 656);
    private const uint Slate = 0x141C26;
    private const uint SlateEdge = 0x30415A;
    private const uint SlateRow = 0x1E2A3A;
    private const uint SlateFocus = 0x263650;
    private const uint Text = 0xD9E0EA;
    private const uint TextSoft = 0x8A98AA;
    private const uint TextDim = 0x5C6A7C;
    private const uint Good = 0x86D494;
    private const uint Bad = 0xF08070;
    private const uint Note = 0xB8C4D2;

    private const uint FieldFill = 0x0C121A;
    private const uint ButtonFill = 0x2A3A50;
    private const uint ButtonLit = 0x3A5070;
    private const uint ButtonEdge = 0x5A7090;

    public static readonly Rect CardFrame = new(32, 150, 544, 538);

    private const int RowHeight = 26;
    private const int StatusHeight = 18;
    private const int SectionGap = 8;
    private const int HeadingHeight = 20;
    private const int ButtonWidth = 104;
    private const int ButtonHeight = 22;

    private readonly LauncherModel _model;
    private readonly LauncherContext _context;
    private readonly ILauncherSurface _surface;
    private readonly BitmapFont _font;

    private readonly IReadOnlyList<(string Summary, string Detail)> _notes;
    private uint[]? _picture;
    private string? _pictureFolder;

    /// <summary>
    /// The hovered item and part follow the last pointer move. _pressed holds a button between
    /// press and release, and it stays None for every other kind of row.
    /// </summary>
    private Item _hover;
    private Part _hoverPart;
    private Item _pressed;
    private Item _focus;
    /// <summary>
    /// The tab shown: at most one of these is true, and all false means General. ShowTab sets them
    /// directly; MoveFocus sets them from the disjoint OnAdvanced, OnCutContent and OnControls
    /// tests.
    /// </summary>
    private bool _advanced, _cut, _controls;
    /// <summary>
    /// True while KeyBind waits for a keypress. Handle sends every KeyPressed to Capture instead of
    /// Key until Esc, a successful bind, a press on the panel or a tab switch clears it.
    /// </summary>
    private bool _capturing;
    private string? _message;
    /// <summary>
    /// The colour of the message line. Activate and SetFolder reset it to Bad before they act, so
    /// any message that is not explicitly recoloured shows as a problem.
    /// </summary>
    private uint _messageColour = Bad;
    /// <summary>
    /// Rebuilt on every Render, so pointer input is always hit-tested against the layout of the
    /// frame drawn last. When areas overlap, the entry added later wins.
    /// </summary>
    private List<(Rect Area, Item Item, Part Part)> _hotspots = [];
    private List<(Rect Area, string What)> _blocks = [];
    private List<(Rect Area, string What)> _cardBlocks = [];

    // What the box at the foot of the panel shows now: the last message and the
    // help of the hovered or focused row.
    internal string DetailsShown { get; private set; } = "";

    /// <summary>
    /// The font and the parsed release notes are built once here. The first focus is PLAY when the
    /// game can already start, otherwise the game folder row. The opening message explains a failed
    /// start, or asks for the game folder when the launcher came up because the game was not found.
    /// </summary>
    public LauncherScreen(LauncherModel model, LauncherContext context, ILauncherSurface surface)
    {
        _model = model;
        _context = context;
        _surface = surface;
        _font = new BitmapFont(context.Font);
        _notes = ReleaseNotes.Detailed(context.ReleaseNotes);
        _focus = model.CanPlay ? Item.Play : Item.GameFolder;

        if (context.Reason == LauncherReason.StartFailed && context.Problem is { } problem)
        {
            _message = "The game could not start: " + problem;
        }
        else if (context.Reason == LauncherReason.GameNotFound && !model.CanPlay)
        {
            _message = "Covert Action was not found. Choose the folder of your copy of the game (Change…), or drop it on this window.";
        }
    }

    public Item Focus => _focus;
    public bool AdvancedShown => _advanced;
    public bool CutContentShown => _cut;
    public bool ControlsShown => _controls;
    public bool Capturing => _capturing;
    public string? Message => _message;

    /// <summary>
    /// Uses First, so it throws InvalidOperationException for an item or part that the last Render
    /// did not draw. Shown answers that question first.
    /// </summary>
    public Rect Area(Item item, Part part = Part.Row)
        => _hotspots.First(h => h.Item == item && h.Part == part).Area;

    public bool Shown(Item item) => _hotspots.Any(h => h.Item == item);

    // The inside of the settings panel, within its frame.
    internal static Rect SettingsPanel => PanelFrame.Inset(8);

    // The areas of the drawn texts, each with what it shows: the panel's, then the card's.
    internal IReadOnlyList<(Rect Area, string What)> Blocks => _blocks;
    internal IReadOnlyList<(Rect Area, string What)> CardBlocks => _cardBlocks;

    /// <summary>
    /// True exactly while the context's sound test reports that it is playing. While that holds,
    /// the Stop captions and the test's status line can change without any input.
    /// </summary>
    public bool Animating => _context.SoundTest is { Playing: true };

    /// <summary>
    /// Both tests rely on the enum's order. Each range spans a block of contiguous members: the six
    /// Cut* rows, KeyRepeat through Mouse, and KeyPick through PadReset.
    /// </summary>
    private static bool OnCutContent(Item item) => item is (>= Item.CutCapturedDossier and <= Item.CutHomeRooms);
    private static bool OnControls(Item item) => item is (>= Item.KeyRepeat and <= Item.Mouse) or (>= Item.KeyPick and <= Item.PadReset);

    // The rows of the Advanced tab:
    private bool OnAdvanced(Item item) => item is Item.Music or Item.MixTest or Item.Effects or Item.Roms or Item.RomsChange or Item.AmigaFiles or Item.AmigaChange or Item.AmigaOriginalOnly or Item.AmigaPictures or Item.FixOriginalBugs or Item.FixCampaignBugs;

    // All the panel's rows, in tab order.
    private IEnumerable<Item> Order => new[]
    {
        Item.GameFolder, Item.GameChange, Item.Window, Item.Fullscreen, Item.Scaling,
        Item.Sound, Item.Test, Item.Controls, Item.Saves, Item.SavesChange,
        Item.Roms, Item.RomsChange, Item.AmigaFiles, Item.AmigaChange, Item.AmigaOriginalOnly, Item.AmigaPictures, Item.Music, Item.MixTest, Item.Effects,
        Item.FixOriginalBugs, Item.FixCampaignBugs,
        Item.CutCapturedDossier, Item.CutStandaloneChase, Item.CutHardestCircuit,
        Item.CutFillerTexts, Item.CutChaseGrounds, Item.CutHomeRooms,
        Item.KeyRepeat, Item.ArrowKeysWalk, Item.Mouse,
        Item.KeyPick, Item.KeyBind, Item.KeyClear, Item.KeysReset,
        Item.PadPick, Item.PadKey, Item.PadReset,
        Item.Save, Item.Play
    }.Where(i => i is not (Item.Test or Item.MixTest) || _context.SoundTest is not null);

    /// <summary>
    /// Returns null to stay on the screen. Only closing the window, Escape, Save and a playable
    /// PLAY return a choice. Any input type not listed is ignored.
    /// </summary>
    public LauncherChoice? Handle(LauncherInput input) => input switch
    {
        CloseRequested => LauncherChoice.Quit,
        PointerMoved moved => Moved(moved),
        PointerPressed pressed => Pressed(pressed),
        PointerReleased released => Released(released),
        PathDropped dropped => Dropped(dropped.Path),
        KeyPressed key => _capturing ? Capture(key) : Key(key),
        _ => null,
    };

    /// <summary>
    /// Only records what lies under the pointer. The next Render uses it to light rows, buttons and
    /// tabs, and to pick whose help the details box shows.
    /// </summary>
    private LauncherChoice? Moved(PointerMoved moved)
    {
        var spot = HotspotAt(moved.X, moved.Y);
        _hover = spot.Item;
        _hoverPart = spot.Part;
        return null;
    }

    /// <summary>
    /// A press on empty space changes nothing. Any other press moves the focus there and ends key
    /// capture. Fields take the focus only, and their paths come from paste, drop or Change….
    /// Buttons wait for release. Cycling rows and tabs act at once: the ‹ arrow steps by -1, and
    /// the row or › steps by +1.
    /// </summary>
    private LauncherChoice? Pressed(PointerPressed pressed)
    {
        var spot = HotspotAt(pressed.X, pressed.Y);
        if (spot.Item == Item.None)
        {
            return null;
        }

        _focus = spot.Item;
        _capturing = false;
        if (spot.Item is Item.GameFolder or Item.Saves or Item.Roms or Item.AmigaFiles)
        {
            return null; // a field: pasted or dropped, not typed here
        }

        if (IsButton(spot.Item))
        {
            _pressed = spot.Item;
            return null;
        }

        return Activate(spot.Item, spot.Part switch { Part.Previous => -1, _ => 1 });
    }

    /// <summary>
    /// A button fires only when the pointer is released over the same item it was pressed on.
    /// Sliding off before release cancels it, and _pressed is cleared either way.
    /// </summary>
    private LauncherChoice? Released(PointerReleased released)
    {
        var item = _pressed;
        _pressed = Item.None;
        return item == Item.None || HotspotAt(released.X, released.Y).Item != item
            ? null
            : Activate(item);
    }

    /// <summary>
    /// LastOrDefault makes the most recently added area win. Picker adds its row, then its arrows,
    /// then its button, so a click on an arrow reports Previous or Next rather than Row. A miss
    /// returns the default tuple, whose Item is None.
    /// </summary>
    private (Rect Area, Item Item, Part Part) HotspotAt(int x, int y)
        => _hotspots.LastOrDefault(h => h.Area.Contains(x, y));

    /// <summary>
    /// The items that act on pointer release (see Released) rather than on press. KeyBind is one of
    /// them, so its whole row behaves as a button.
    /// </summary>
    private static bool IsButton(Item item) => item is Item.GameChange or Item.Test or Item.MixTest or Item.SavesChange or Item.RomsChange or Item.AmigaChange or Item.KeyBind or Item.KeyClear or Item.KeysReset or Item.PadReset or Item.Save or Item.Play;

    /// <summary>
    /// Rows whose value Left and Right step through in place. For any other focus, Left and Right
    /// just move the focus.
    /// </summary>
    private static bool IsSelect(Item item)
        => item is Item.Window or Item.Fullscreen or Item.Scaling or Item.Sound
            or Item.Controls or Item.Music or Item.Effects or Item.AmigaOriginalOnly or Item.AmigaPictures or Item.KeyRepeat or Item.ArrowKeysWalk or Item.Mouse or Item.FixOriginalBugs or Item.FixCampaignBugs
            or (>= Item.CutCapturedDossier and <= Item.CutHomeRooms)
            or Item.KeyPick or Item.PadPick or Item.PadKey;

    /// <summary>
    /// Ctrl+Tab computes the current tab's index (General 0, Advanced 1, Cut content 2, Controls 3)
    /// and moves to the next, wrapping: from Controls, (3 + 1) % 4 = 0 goes to General. Paste acts
    /// only when a folder field or its Change button has the focus. A clipboard that cleans to an
    /// empty string is ignored.
    /// </summary>
    private LauncherChoice? Key(KeyPressed key)
    {
        switch (key.Key)
        {
            case LauncherKey.Up: MoveFocus(-1); break;
            case LauncherKey.Down: MoveFocus(1); break;
            case LauncherKey.Tab:
                if (key.Control)
                {
                    ShowTab(((_controls ? 3 : _cut ? 2 : _advanced ? 1 : 0) + 1) % 4);
                }
                else
                {
                    MoveFocus(key.Shift ? -1 : 1);
                }

                break;
            case LauncherKey.Left or LauncherKey.Right:
                var step = key.Key == LauncherKey.Left ? -1 : 1;
                // GameFolder is not a select, but Left and Right on it step through the folders
                // found; see the cycle case in Activate.
                if (IsSelect(_focus) || _focus == Item.GameFolder)
                {
                    return Activate(_focus, step, cycle: true); // a row that cycles
                }

                MoveFocus(step); // arrows otherwise walk the rows
                break;
            case LauncherKey.Enter or LauncherKey.Space:
                return Activate(_focus);
            case LauncherKey.Escape: return LauncherChoice.Quit;
            case LauncherKey.Paste when _focus is Item.GameFolder or Item.GameChange or Item.Saves or Item.SavesChange or Item.Roms or Item.RomsChange or Item.AmigaFiles or Item.AmigaChange:
                var text = CleanPath(_surface.Clipboard());
                if (text.Length > 0)
                {
                    SetFolder(_focus, text);
                }

                break;
        }

        return null;
    }

    /// <summary>
    /// Walks one list that spans every tab, and the tab follows the focus. With 39 rows, PLAY at
    /// index 38 plus 1 gives (38 + 1 + 39) % 39 = 0, the game folder, and the game folder minus 1
    /// gives PLAY. A focus that is not in the list, such as a tab, restarts at index 0.
    /// </summary>
    private void MoveFocus(int step)
    {
        var rows = Order.ToList();
        var at = rows.IndexOf(_focus);
        _focus = rows[(at < 0 ? 0 : at + step + rows.Count) % rows.Count];
        // The Save and PLAY buttons keep the tab shown; any other row shows its own.
        if (_focus is not (Item.Save or Item.Play))
        {
            _advanced = OnAdvanced(_focus);
            _cut = OnCutContent(_focus);
            _controls = OnControls(_focus);
        }
    }

    // While a key is awaited: the pressed key comes to send the original's key
    // shown; Esc cancels, and keys that the model refuses are not bound.
    private LauncherChoice? Capture(KeyPressed key)
    {
        // A keypress with scancode 0 is ignored and the wait goes on. A refused bind keeps the
        // wait going as well, so the player can try another key without pressing Set... again.
        if (key.Key == LauncherKey.Escape)
        {
            _capturing = false;
            _message = "Nothing changed.";
            _messageColour = Note;
        }
        else if (key.Scancode > 0)
        {
            // The key is read before Bind so that the message names the original key that was just
            // bound.
            var wanted = _model.ShownKey;
            if (_model.Bind(wanted, key.Scancode))
            {
                _capturing = false;
                _message = $"{KeyBindings.ByScancode(key.Scancode).Label} now sends {wanted.Label}.";
                _messageColour = Good;
            }
            else
            {
                _message = "Shift, Ctrl, Alt and the Windows key cannot be remapped. Press another key, or Esc.";
            }
        }

        return null;
    }

    /// <summary>
    /// Also ends key capture, so a tab switch never leaves a Controls wait running. The focus lands
    /// on the first row of the new tab.
    /// </summary>
    private void ShowTab(int tab)
    {
        _capturing = false;
        _advanced = tab == 1;
        _cut = tab == 2;
        _controls = tab == 3;
        _focus = tab switch { 1 => Item.Roms, 2 => Item.CutCapturedDossier, 3 => Item.KeyRepeat, _ => Item.GameFolder };
    }

    // Whether an overrides file sets the row's setting for this run, and by what.
    // Mouse also depends on the chase's mouse setting, which is checked first.
    private bool IsFixed(Item item, out string by)
    {
        by = "";
        // The && binds tighter than ||. The chase setting is tried first for Mouse, and only if it
        // is not fixed is the row's own key asked. Items with no key, such as tabs, buttons and
        // KeyPick, are never fixed.
        return (item == Item.Mouse && _model.IsFixed("input.mouseChase", out by))
            || KeyOf(item) is { } key && _model.IsFixed(key, out by);
    }

    /// <summary>
    /// Each folder field and its Change button map to the same setting, so a fixed folder also
    /// blocks its button. Items that are missing here, such as Test, MixTest, the key and pad rows,
    /// and Save and Play, always return null.
    /// </summary>
    private static string? KeyOf(Item item) => item switch
    {
        Item.GameFolder or Item.GameChange => "gameFolder",
        Item.Window => "display.scale",
        Item.Fullscreen => "display.fullscreen",
        Item.Scaling => "display.scaling",
        Item.Sound => "sound.card",
        Item.Controls => "input.controls",
        Item.Saves or Item.SavesChange => "savesFolder",
        Item.Roms or Item.RomsChange => "sound.mt32Roms",
        Item.AmigaFiles or Item.AmigaChange => "sound.amigaFiles",
        Item.AmigaOriginalOnly => "sound.amigaOriginalOnly",
        Item.AmigaPictures => "graphics.amiga",
        Item.KeyRepeat => "input.keyRepeat",
        Item.ArrowKeysWalk => "input.arrowKeysWalk",
        Item.Music => "sound.music",
        Item.Effects => "sound.effects",
        Item.Mouse => "input.mouse",
        Item.CutCapturedDossier => "cutContent.capturedDossier",
        Item.CutStandaloneChase => "cutContent.standaloneChase",
        Item.CutHardestCircuit => "cutContent.hardestCircuit",
        Item.CutFillerTexts => "cutContent.fillerTexts",
        Item.CutChaseGrounds => "cutContent.chaseGrounds",
        Item.CutHomeRooms => "cutContent.homeRooms",
        Item.FixOriginalBugs => "fixes.originalBugs",
        Item.FixCampaignBugs => "fixes.campaignBugs",
        _ => null,
    };

    /// <summary>
    /// Tabs, Save and PLAY are handled before the overrides check, because they change no setting.
    /// Everything else is refused while an overrides file fixes it. step is -1 or +1 and only
    /// matters to the Cycle* calls. cycle is true only for Left and Right from Key, and only
    /// GameFolder reads it, to choose between stepping through found folders and opening the folder
    /// dialog.
    /// </summary>
    private LauncherChoice? Activate(Item item, int step = 1, bool cycle = false)
    {
        _message = null;
        _messageColour = Bad;
        switch (item)
        {
            case Item.TabGeneral: ShowTab(0); return null;
            case Item.TabAdvanced: ShowTab(1); return null;
            case Item.TabCutContent: ShowTab(2); return null;
            case Item.TabControls: ShowTab(3); return null;
            // Save returns the same choice as Escape and the window's close button.
            case Item.Save: return LauncherChoice.Quit;
            case Item.Play:
                if (_model.CanPlay)
                {
                    return LauncherChoice.Play;
                }

                // The General tab is shown, with the game folder focused, so that the next Enter
                // opens the folder dialog.
                _focus = Item.GameFolder;
                _advanced = false;
                _cut = false;
                _controls = false;
                _message = "Choose the folder of your copy of Covert Action first.";
                return null;
        }

        // An option an overrides file has set is not changed here: the file decides it.
        if (IsFixed(item, out var by))
        {
            _message = "Set by " + by + " for this run: change it there.";
            _messageColour = Note;
            return null;
        }

        switch (item)
        {
            case Item.GameFolder when cycle:
                _model.CycleFoundFolder(step);
                break;
            case Item.GameFolder or Item.GameChange:
                PickFolder(Item.GameFolder, "Choose the folder of your copy of Covert Action (the one with COVERT.EXE)", _model.GameFolder);
                break;
            case Item.Saves or Item.SavesChange:
                PickFolder(Item.Saves, "Choose the folder for your saved games", _model.SavesFolder ?? _context.DefaultSavesFolder);
                break;
            case Item.Roms or Item.RomsChange:
                PickFolder(Item.Roms, "Choose the folder with your MT-32 (or CM-32L) ROM files", _model.Roms.Folder);
                break;
            case Item.AmigaFiles or Item.AmigaChange:
                PickFolder(Item.AmigaFiles, "Choose the folder with your Amiga files (the disks' folders, or the music, sound and picture files)", _model.Amiga?.Folder);
                break;
            case Item.AmigaOriginalOnly:
                // This changes what the sound test plays: stop it, as the card rows do.
                _context.SoundTest?.Stop();
                _model.AmigaOriginalOnly = !_model.AmigaOriginalOnly;
                break;
            case Item.AmigaPictures:
                _model.AmigaPictures = !_model.AmigaPictures;
                break;
            case Item.Window:
                _model.CycleWindow(step);
                break;
            case Item.Fullscreen:
                _model.Fullscreen = !_model.Fullscreen;
                break;
            case Item.Scaling:
                _model.CycleScaling(step);
                break;
            case Item.Sound:
                _context.SoundTest?.Stop(); // a new card: the test's sound is over
                _model.CycleSoundCard(step);
                break;
            case Item.Controls:
                _model.CycleControls(step);
                break;
            case Item.KeyRepeat:
                _model.CycleKeyRepeat(step);
                break;
            case Item.ArrowKeysWalk:
                _model.ArrowKeysWalk = !_model.ArrowKeysWalk;
                break;
            case Item.Music:
                _context.SoundTest?.Stop();
                _model.CycleMusicCard(step);
                break;
            case Item.Effects:
                _context.SoundTest?.Stop();
                _model.CycleEffectsCard(step);
                break;
            case Item.MixTest:
                TestMix();
                break;
            case Item.Mouse:
                _model.CycleMouse();
                break;
            case Item.KeyPick:
                // Stepping the shown original key changes which key KeyBind and KeyClear act on
                // and what the Sent by row lists.
                _model.CycleKey(step);
                break;
            case Item.KeyBind:
                // Nothing binds here. The next KeyPressed goes to Capture, which binds it to the
                // original key shown now.
                _capturing = true;
                _message = $"Press the key of your keyboard that should send {_model.ShownKey.Label} (Esc: cancel).";
                _messageColour = Note;
                break;
            case Item.KeyClear:
                _model.ClearKey(_model.ShownKey);
                _message = $"{_model.ShownKey.Label} is sent by its own key only.";
                _messageColour = Note;
                break;
            case Item.KeysReset:
                _model.ResetKeys();
                _message = "Every key is the original's again.";
                _messageColour = Note;
                break;
            case Item.PadPick:
                _model.CyclePad(step);
                break;
            case Item.PadKey:
                _model.CyclePadKey(_model.ShownPad, step);
                break;
            case Item.PadReset:
                _model.ResetPad();
                _message = "The gamepad's buttons send no keys.";
                _messageColour = Note;
                break;
            case Item.CutCapturedDossier:
                _model.CutCapturedDossier = !_model.CutCapturedDossier;
                break;
            case Item.CutStandaloneChase:
                _model.CutStandaloneChase = !_model.CutStandaloneChase;
                break;
            case Item.CutHardestCircuit:
                _model.CutHardestCircuit = !_model.CutHardestCircuit;
                break;
            case Item.CutFillerTexts:
                _model.CutFillerTexts = !_model.CutFillerTexts;
                break;
            case Item.CutChaseGrounds:
                _model.CutChaseGrounds = !_model.CutChaseGrounds;
                break;
            case Item.CutHomeRooms:
                _model.CutHomeRooms = !_model.CutHomeRooms;
                break;
            case Item.FixOriginalBugs:
                _model.FixOriginalBugs = !_model.FixOriginalBugs;
                break;
            case Item.FixCampaignBugs:
                _model.FixCampaignBugs = !_model.FixCampaignBugs;
                break;
            case Item.Test:
                // One button both starts and stops the test. While a tune plays, any press stops
                // it, and none of the checks below are made.
                if (_context.SoundTest is { Playing: true } test)
                {
                    test.Stop(); // the tune is a loop: the button stops it too
                }
                else if (_model.GameFolderChecked is null)
                {
                    _message = "Choose the game folder first: the sound drivers are in it.";
                }
                else if (_model.SoundCard == "none")
                {
                    _message = "Choose a sound card to test: \"No sound\" plays nothing.";
                    _messageColour = Note;
                }
                else
                {
                    _context.SoundTest?.Play(new SoundTestRequest(_model.SoundCard, _model.GameFolderChecked, _model.Mt32Roms));
                }

                break;
        }

        return null;
    }

    // The mixed test plays the music on the music's card and the effects on the
    // effects' card. A second press stops it.
    private void TestMix()
    {
        // The card choices and the two Amiga flags are read before the stop check. amiga and
        // amigaEffects are used only to test whether any Amiga part takes part. When AmigaFiles is
        // null, both are null even with the flags on, so the plain two-card request is sent.
        var music = _model.CardOf(_model.MusicCard);
        var effects = _model.CardOf(_model.EffectsCard);
        var amiga = _model.AmigaMusic ? _model.AmigaFiles : null;
        var amigaEffects = _model.AmigaEffects ? _model.AmigaFiles : null;
        if (_context.SoundTest is { Playing: true } last)
        {
            last.Stop(); // a loop: a second press stops it, like Test's button
            return;
        }

        if (_model.GameFolderChecked is null)
        {
            _message = "Choose the game folder first: the sound drivers are in it.";
        }
        else if (music == "none" && effects == "none")
        {
            _message = "Nothing to test: neither the music nor the effects play on a card.";
            _messageColour = Note;
        }
        else
        {
            var request = new SoundTestRequest(music, _model.GameFolderChecked, _model.Mt32Roms, effects);
            // With an Amiga part, the request also carries the sound card, the Amiga
            // folder and the original-only choice.
            _context.SoundTest?.Play(amiga is null && amigaEffects is null ? request
                : request with { SoundCard = _model.SoundCard, AmigaFolder = _model.AmigaFiles, AmigaOriginalOnly = _model.AmigaOriginalOnly });
        }
    }

    /// <summary>
    /// Without a dialog on this surface the player is sent to drop or paste instead. The dialog
    /// opens at the current folder if it still exists, otherwise at the program's base directory. A
    /// cancelled dialog returns null and changes nothing. NotSupportedException from the picker
    /// becomes a message in the default Bad colour that Activate has just set.
    /// </summary>
    private void PickFolder(Item row, string title, string? current)
    {
        if (_surface.PickFolder is not { } picker)
        {
            _message = "Drop the folder on this window, or copy its path and press Ctrl+V.";
            _messageColour = Note;
            return;
        }

        try
        {
            var initial = CleanPath(current);
            var start = initial.Length > 0 && Directory.Exists(initial) ? initial : AppContext.BaseDirectory;
            if (picker(title, start) is { } folder)
            {
                SetFolder(row, folder);
            }
        }
        catch (NotSupportedException ex)
        {
            _message = "No folder dialog (" + ex.Message + "): drop the folder on this window, or paste its path (Ctrl+V).";
        }
    }

    /// <summary>
    /// row may be a field or its Change button. Only the game folder, saves, ROM and AmigaFiles
    /// rows are handled, and any other row only clears the message. Each branch stores the folder
    /// first and then reads the model's verdict on it, so an unusable folder is still kept and
    /// reported.
    /// </summary>
    private void SetFolder(Item row, string folder)
    {
        // Paste and drop reach here without going through Activate, so the last message is
        // cleared and the overrides check is repeated.
        _message = null;
        _messageColour = Bad;
        if (IsFixed(row, out var wasSetBy))
        {
            _message = "Set by " + wasSetBy + " for this run: change it there.";
            _messageColour = Note;
            return;
        }

        switch (row)
        {
            case Item.GameFolder or Item.GameChange:
                // The source "chosen" is what makes GameStatus show no source note after "Found".
                _model.SetGameFolder(folder, "chosen");
                if (!_model.CanPlay)
                {
                    _message = "No Covert Action in " + folder + ".";
                }

                break;
            case Item.Saves or Item.SavesChange:
                _model.SavesFolder = folder;
                break;
            case Item.Roms or Item.RomsChange:
                _model.Mt32Roms = folder;
                if (!_model.Roms.Found)
                {
                    _message = "No MT-32 or CM-32L ROM files in " + folder + ".";
                }

                break;
            case Item.AmigaFiles or Item.AmigaChange:
                // A folder with only the picture files passes without a message, because the check
                // needs both music and effects to be missing.
                _model.AmigaFiles = folder;
                // Neither the music nor the sound effects found there: say what is missing.
                if (_model.Amiga is { Found: false, EffectsFound: false } missing)
                {
                    _message = $"No Amiga files in {folder}: {AmigaMissing(missing)}; {AmigaEffectsMissing(missing)}.";
                }

                break;
        }
    }

    /// <summary>
    /// A dropped file stands for its folder, and a path with no parent is used as given. The checks
    /// run in a fixed order: saves focus first, then content that is recognised as a game, ROMs or
    /// AmigaFiles content, where a matching focus also counts, then game folder focus. A ROM folder
    /// dropped while the AmigaFiles row is focused therefore goes to the ROM setting.
    /// </summary>
    private LauncherChoice? Dropped(string path)
    {
        string folder = File.Exists(path) ? Path.GetDirectoryName(path) ?? path : path;
        // A drop on the saves row sets the saves folder; otherwise the folder's
        // content decides, and then the focused row.
        if (_focus is Item.Saves or Item.SavesChange)
        {
            SetFolder(Item.Saves, folder);
        }
        else if (_context.CheckGameFolder(folder) is not null)
        {
            SetFolder(Item.GameFolder, folder);
        }
        else if (_context.DescribeRoms(folder) is { Found: true } || _focus is Item.Roms or Item.RomsChange)
        {
            SetFolder(Item.Roms, folder);
        }
        else if (_context.DescribeAmiga?.Invoke(folder, null) is { } amiga && (amiga.Found || amiga.EffectsFound || amiga.PicturesFound)
            || _focus is Item.AmigaFiles or Item.AmigaChange)
        {
            SetFolder(Item.AmigaFiles, folder);
        }
        else if (_focus is Item.GameFolder or Item.GameChange)
        {
            SetFolder(Item.GameFolder, folder);
        }
        else
        {
            _message = $"{folder} holds none of Covert Action, MT-32 ROM files or Amiga files.";
            _messageColour = Bad;
        }

        return null;
    }

    // A pasted path without its surrounding spaces and quotes.
    internal static string CleanPath(string? text) => (text ?? "").Trim().Trim('"').Trim();

    // Drawing -----------------------------------------------------------

    public void Render(Canvas canvas)
    {
        // The hotspot and text lists are replaced before any drawing, so a row that is not drawn
        // this frame cannot be hit or found by Area. The order of the calls is the painting order,
        // back to front.
        _hotspots = [];
        _blocks = [];
        _cardBlocks = [];
        DrawBackground(canvas);
        DrawTitle(canvas);
        DrawCard(canvas);
        DrawSettings(canvas);
    }

    /// <summary>
    /// With background art the method returns at once, so the folder picture below is laid only
    /// over the drawn grid, and its cache is left as it was.
    /// </summary>
    private void DrawBackground(Canvas canvas)
    {
        // The background art, or a desk with a grid.
        if (Art.Get("background") is { } tabletop)
        {
            canvas.Image(tabletop, new Rect(0, 0, canvas.Width, canvas.Height));
            return;
        }
        else
        {
            canvas.Clear(Desk);
            for (var x = 0; x < canvas.Width; x += 32)
            {
                canvas.Fill(new Rect(x, 0, 1, canvas.Height), DeskLine);
            }

            for (var y = 0; y < canvas.Height; y += 32)
            {
                canvas.Fill(new Rect(0, y, canvas.Width, 1), DeskLine);
            }
        }

        // The game folder's picture, in the desk's tones and half transparent,
        // across the screen's width.
        if (_model.GameFolderChecked is { } folder && _context.Picture is { } picture)
        {
            // The picture is fetched once for each checked folder and held in _picture. It is
            // asked for again only when the checked folder changes, and dropped when there is no
            // folder or no picture provider.
            if (_pictureFolder != folder)
            {
                _pictureFolder = folder;
                _picture = picture(folder);
            }

            // Only a full 320×200 image, 64,000 pixels, is used. The band is 1280×800, an exact 4×
            // enlargement, centred vertically: on a 720 px canvas it starts at y = -40 and runs 40
            // px past the bottom. The duotone is recomputed for all pixels on every Render.
            if (_picture is { Length: 320 * 200 } pixels)
            {
                var halftone = pixels.Select(Duotone).ToArray();
                var sample = new Image(320, 200, halftone);
                var band = (new Rect(0, (canvas.Height - 800) / 2, DesignWidth, 800)) with { };
                canvas.Image(sample, band, 0.5);
            }
        }
        else
        {
            _pictureFolder = null;
            _picture = null;
        }
    }

    // A pixel's brightness, as a mix of the desk's colour and a blue.
    private static uint Duotone(uint rgb)
    {
        // Luma with weights 30, 59 and 11 per cent gives a brightness from 0 to 255. White gives
        // 255 and pure red gives 7650 / 100 = 76. That brightness is Colours.Mix's weight between
        // the desk colour and the blue. The top byte is set so the result is opaque.
        var brightness = (int)((((rgb >> 16) & 255) * 30 + ((rgb >> 8) & 255) * 59 + (rgb & 255) * 11) / 100);
        return 0xFF000000 | Colours.Mix(Desk, 0x3C6E9E, brightness);
    }

    private void DrawTitle(Canvas canvas)
    {
        // The title art, or the title drawn with its shadow, a rule and the version line.
        if (Art.Get("title") is { } banner)
        {
            canvas.Image(banner, new Rect(32, 24, 544, 96));
        }
        else
        {
            // The shadow is the same text drawn 4 px right and down, before the amber text. The
            // rule under it is as wide as the title measured at scale 4.
            _font.Draw(canvas, "COVERT ACTION", 36, 30, Shadow, 4, true);
            _font.Draw(canvas, "COVERT ACTION", 32, 26, Amber, 4, true);
            canvas.Fill(new Rect(32, 96, BitmapFont.Measure("COVERT ACTION", 4), 2), AmberDark);
            _font.Draw(canvas, "C# rewrite  ·  unofficial fan project  ·  version " + _context.Version, 32, 104, TextSoft);
        }
    }

    private void DrawCard(Canvas canvas)
    {
        // The shadow, the caption tab, then the page.
        var shadow = CardFrame with { X = CardFrame.X + 6, Y = CardFrame.Y + 6 };
        // The card's shadow, like the panel's, is the frame moved 6 px right and down and filled
        // before the page covers most of it.
        canvas.Fill(shadow, Shadow);

        var tab = new Rect(CardFrame.X, CardFrame.Y - StatusHeight, 200, 20);
        canvas.Fill(tab, ManilaTab);
        canvas.Frame(tab, 1, ManilaEdge);

        if (Art.Get("card") is { } page)
        {
            canvas.Image(page, CardFrame);
        }
        else
        {
            // A procedural paper grain: (x·7 + y·13) % 17 is between 0 and 16, and times 2.5 gives
            // a Mix weight between 0 and 40 that repeats in a diagonal pattern.
            canvas.Paint(CardFrame, (x, y) => Colours.Mix(Manila, ManilaEdge, (int)((x * 7 + y * 13) % 17 * 2.5)));
            canvas.Frame(CardFrame, 2, ManilaEdge);
        }

        _font.Draw(canvas, BitmapFont.Fit("CASE FILE " + _context.Version, tab.Width - 16), tab.X + 12, tab.Y + 2, InkSoft);

        var left = CardFrame.X + 24;
        var width = CardFrame.Width - 48;
        var y = CardFrame.Y + StatusHeight;
        var heading = "WHAT'S NEW IN " + _context.Version;
        _font.Draw(canvas, heading, left, y, InkRed, 2, true);
        CardLeaf(new Rect(left, y, BitmapFont.Measure(heading, 2), 32), "heading new");
        y += 40;

        var legal = BitmapFont.Wrap(
            "Covert Action © 1990 MicroProse Software, Inc. This program is an unofficial fan project: it is not affiliated "
            + "with, endorsed or supported by MicroProse or the game's rights holders. Free software under the GNU GPL v3: "
            + "see LICENSE and THIRD_PARTY_NOTICES.md beside the program.", width);
        var about = BitmapFont.Wrap(
            "A rewrite of Sid Meier's Covert Action (1990) in C#, made from the original's own code, part by part, to play "
            + "as it did. It reads your own copy of the game: none of the game's files come with it, and your copy is never changed.", width);

        // The footer's height, computed before the notes: the notes stop where it starts.
        var fy = CardFrame.Bottom - 16 - (legal.Count * 16);
        var ay = fy - 14 - (about.Count * 16);
        var heady = ay - 32;
        var lastY = heady - 12;
        var drawn = 0;
        // Each note takes 16 px per wrapped title or detail line, plus 6 px after it. The loop
        // stops at the first note that does not fit, and later notes are not tried even if
        // shorter. drawn counts the notes shown, for the "more" line.
        foreach (var (noteTitle, detail) in _notes)
        {
            var block = BitmapFont.Wrap(noteTitle, width - 16).ToList();
            var more = detail.Length == 0 ? [] : BitmapFont.Wrap(detail, width - 16).ToList();
            var height = (block.Count + more.Count) * 16 + 6;
            if (y + height > lastY)
            {
                break;
            }

            _font.Draw(canvas, "■", left, y, InkRed); // section bullet
            for (var i = 0; i < block.Count; i++)
            {
                _font.Draw(canvas, block[i], left + 16, y + (i * 16), Ink, 1, true);
            }

            for (var i = 0; i < more.Count; i++)
            {
                _font.Draw(canvas, more[i], left + 16, y + ((block.Count + i) * 16), InkSoft);
            }

            CardLeaf(new Rect(left, y, width, height - 6), "note " + noteTitle);

            y += height;
            drawn++;
        }

        if (_notes.Count == 0)
        {
            foreach (var line in BitmapFont.Wrap("The release notes (RELEASE_NOTES.md) are not beside the program.", width))
            {
                _font.Draw(canvas, line, left, y, InkSoft);
                y += 16;
            }

            CardLeaf(new Rect(left, y - 16, width, 16), "no notes");
        }
        else if (drawn < _notes.Count && y + 16 <= lastY)
        {
            _font.Draw(canvas, $"... and {_notes.Count - drawn} more in RELEASE_NOTES.md.", left + 16, y, InkSoft);
            CardLeaf(new Rect(left + 16, y, width - 16, 16), "more notes");
        }

        // The footer, at the card's bottom: its height is known ahead of the notes.
        canvas.Fill(new Rect(left, heady - 6, width, 1), ManilaEdge);
        _font.Draw(canvas, "ABOUT THIS PROJECT", left, heady, InkRed, 1, true);
        CardLeaf(new Rect(left, heady, BitmapFont.Measure("ABOUT THIS PROJECT", 1), 16), "heading about");
        for (var i = 0; i < about.Count; i++)
        {
            _font.Draw(canvas, about[i], left, ay + (i * 16), Ink);
        }

        CardLeaf(new Rect(left, ay, width, about.Count * 16), "about");

        for (var i = 0; i < legal.Count; i++)
        {
            _font.Draw(canvas, legal[i], left, fy + (i * 16), InkSoft);
        }

        CardLeaf(new Rect(left, fy, width, legal.Count * 16), "small print");
    }

    /// <summary>
    /// Columns are fixed from the panel's edges: labels 8 px in from x0, values at x0 + 192,
    /// buttons 104 px wide at the right edge, and values ending 12 px before them. The local
    /// functions below share these columns and the canvas. Each takes the row's top y and returns
    /// the next free y, so the calls stack rows downward.
    /// </summary>
    private void DrawSettings(Canvas canvas)
    {
        // The panel: its shadow, then the panel art or a slate box with an amber
        // line at its top.
        var panel = PanelFrame;
        canvas.Fill(panel with { X = panel.X + 6, Y = panel.Y + 6 }, Shadow);
        if (Art.Get("panel") is { } frame)
        {
            canvas.Image(frame, panel);
        }
        else
        {
            canvas.Fill(panel, Slate);
            canvas.Frame(panel, 1, SlateEdge);
            canvas.Fill(new Rect(panel.X, panel.Y, panel.Width, 3), Amber);
        }

        var x0 = panel.X + 24;
        var x1 = panel.Right - 24;
        var label = x0 + 8;
        var select = x0 + 192;
        var buttonX = x1 - ButtonWidth;
        var selectEnd = buttonX - 12;

        var y = panel.Y + 16;
        _font.Draw(canvas, "SETTINGS", x0, y, Text, 2, true);
        Leaf(new Rect(x0, y, BitmapFont.Measure("SETTINGS", 2), 32), "title");
        y += 40;
        y = Tabs(canvas, x0, x1, y);

        // _controls is tested before _cut, and General is shown only when all three flags are
        // false. This matches the tab strip's choice of the underlined tab.
        if (_controls)
        {
            y = Add("Keyboard and mouse", y);
            y = Picker(y, "Key repeat", LauncherModel.Label(LauncherModel.KeyRepeats, _model.KeyRepeat), Item.KeyRepeat, null, Item.None);
            y = Picker(y, "Arrow keys walk", _model.ArrowKeysWalk ? "Yes" : "No", Item.ArrowKeysWalk, null, Item.None);
            y = Picker(y, "Mouse", LauncherModel.Label(LauncherModel.MouseChoices, _model.MouseChoice), Item.Mouse, null, Item.None);
            y = Add("Keyboard: send the original's keys from other keys", y);
            y = Status(y, ("Not in the original. Empty by default: every key is the original's.", Note));
            var key = _model.ShownKey;
            y = Picker(y, "Original key", key.Label, Item.KeyPick, null, Item.None);
            var sent = string.Join(", ", _model.KeysSending(key).Select(k => k.Label));
            // The KeyBind row is its own button: both the row and Set... carry KeyBind, and arrows
            // are off because the row does not cycle.
            y = Picker(y, "Sent by", _capturing ? "Press a key..." : (sent.Length > 0 ? sent : "its own key only"), Item.KeyBind, "Set...", Item.KeyBind, arrows: false);
            ButtonRow(y,
            [
                ("Clear this key", Item.KeyClear),
                ("Reset all keys", Item.KeysReset)
            ]);
            y += RowHeight;
            // Each pair is shown as physical = original, using the labels found for both
            // scancodes.
            y = Status(y, (_model.KeyMap.Count == 0
                ? "No key remapped."
                : $"{_model.KeyMap.Count} key(s) remapped: {string.Join(", ", _model.KeyMap.Select(p => KeyBindings.Find(p.Original).Label + " = " + KeyBindings.Find(p.Physical).Label))}", Note));
            // The gamepad: the key each of its other buttons sends (the stick,
            // the directions and the face buttons stay the joystick).
            y = Add("Gamepad buttons", y);
            y = Status(y, ("The stick and face buttons are the joystick; the others can send keys.", Note));
            var button = _model.ShownPad;
            y = Picker(y, "Gamepad button", button.Label, Item.PadPick, null, Item.None);
            y = Picker(y, "Sends the key", _model.PadTarget(button)?.Label ?? "(nothing)", Item.PadKey, null, Item.None);
            ButtonRow(y,
            [
                ("Reset buttons", Item.PadReset)
            ]);
            y += RowHeight;
            y = Status(y, (_model.PadMap.Count == 0
                ? "No button sends a key."
                : $"{string.Join(", ", _model.PadMap.Select(p => KeyBindings.FindPad(p.Physical).Label + " = " + KeyBindings.Find(p.Key).Label))}", Note));
        }
        else if (_cut)
        {
            y = Add("The original's cut content", y);
            y = Status(y, ("Not in the original: kept in its files, never used. All off by default.", Note));

            y = Picker(y, "Captured dossier", _model.CutCapturedDossier ? "Yes" : "No", Item.CutCapturedDossier, null, Item.None);
            y = Picker(y, "Free car chase", _model.CutStandaloneChase ? "Yes" : "No", Item.CutStandaloneChase, null, Item.None);
            y = Picker(y, "Hardest circuit board", _model.CutHardestCircuit ? "Yes" : "No", Item.CutHardestCircuit, null, Item.None);
            y = Picker(y, "All filler sentences", _model.CutFillerTexts ? "Yes" : "No", Item.CutFillerTexts, null, Item.None);
            y = Picker(y, "All 20 chase grounds", _model.CutChaseGrounds ? "Yes" : "No", Item.CutChaseGrounds, null, Item.None);
            y = Picker(y, "Kitchens and bedrooms", _model.CutHomeRooms ? "Yes" : "No", Item.CutHomeRooms, null, Item.None);
        }
        else if (!_advanced)
        {
            y = Add("Game installation", y);
            y = Field(y, null, _model.GameFolder ?? "(not chosen)", Item.GameFolder, Item.GameChange);
            y = Status(y, GameStatus());

            y = Add("Display", y);
            y = Picker(y, "Window size", LauncherModel.SizeLabel(_model.Windows[_model.WindowIndex]), Item.Window, null, Item.None);
            y = Picker(y, "Fullscreen", _model.Fullscreen ? "Yes" : "No", Item.Fullscreen, null, Item.None);
            y = Picker(y, "Picture scaling", LauncherModel.Label(LauncherModel.Scalings, _model.Scaling), Item.Scaling, null, Item.None);

            y = Add("Sound and controls", y);
            var testing = _context.SoundTest is { Playing: true };
            y = Picker(y, "Sound card", LauncherModel.Label(LauncherModel.SoundCards, _model.SoundCard), Item.Sound, testing ? "Stop" : "Test sound", Item.Test);
            y = Status(y, SoundStatus());
            y = Picker(y, "Controls", LauncherModel.Label(LauncherModel.ControlChoices, _model.Controls), Item.Controls, null, Item.None);

            y = Add("Saved games", y);
            var saves = _model.SavesFolder ?? _context.DefaultSavesFolder;
            y = Field(y, "Saves folder", saves, Item.Saves, Item.SavesChange);
            // The note explains where the default comes from: a default inside the program's
            // folder, compared case-insensitively, counts as beside the program, and any other
            // default is the account's.
            y = Status(y, ((_model.SavesFolder is not null ? "Your own folder." : _context.DefaultSavesFolder.StartsWith(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase) ? "The default: beside the program." : "The default folder of your account (the program's folder is read-only).") + " The game folder is never written to.", Note));
        }
        else
        {
            // The MT-32's ROM files, the Amiga's files, the two-card mix and the
            // fixes of the original's bugs.
            y = Add("Roland MT-32", y);
            y = Field(y, "ROM folder", _model.Roms.Folder, Item.Roms, Item.RomsChange);
            y = Status(y, RomStatusLine());

            y = Add("Amiga music, effects and pictures", y);
            y = Field(y, "Amiga files", _model.Amiga?.Folder ?? _model.AmigaFiles ?? AmigaDefaultFolder, Item.AmigaFiles, Item.AmigaChange);
            y = Status(y, AmigaStatusLine());
            y = Picker(y, "Amiga's sounds only", _model.AmigaOriginalOnly ? "Yes" : "No", Item.AmigaOriginalOnly, null, Item.None);
            y = Picker(y, "Amiga graphics", _model.AmigaPictures ? "Yes" : "No", Item.AmigaPictures, null, Item.None);

            y = Add("Music and effects on two sound cards", y);
            var testing = _context.SoundTest is { Playing: true };
            y = Picker(y, "Music on", LauncherModel.Label(LauncherModel.MusicChoices, _model.MusicCard), Item.Music, testing ? "Stop" : "Test mix", Item.MixTest);
            y = Picker(y, "Effects on", LauncherModel.Label(LauncherModel.EffectsChoices, _model.EffectsCard), Item.Effects, null, Item.None);
            y = Status(y, MixStatus());

            y = Add("Fix the original's bugs", y);
            y = Picker(y, "Story-safe bugs", _model.FixOriginalBugs ? "Yes" : "No", Item.FixOriginalBugs, null, Item.None);
            y = Picker(y, "Campaign-logic bugs", _model.FixCampaignBugs ? "Yes" : "No", Item.FixCampaignBugs, null, Item.None);
        }

        // PLAY sits 20 px above the panel's bottom, and Save and quit is centred on it vertically
        // (6 + 32 + 6 = 44).
        var play = new Rect(x1 - 200, panel.Bottom - HeadingHeight - 44, 200, 44);
        Button(play, "PLAY", Item.Play, primary: true);
        Button(new Rect(x0 + 3, play.Y + 6, 184, 32), "Save and quit", Item.Save);

        // The details box sits between the last row and the buttons, at most 130 px tall (five
        // rows). It starts 12 px below the content, or higher when the content is short. If the
        // content ends 100 px above PLAY, the top is play.Y - 88 and the box is 72 px tall: 3 text
        // lines.
        var details = new Rect(x0, Math.Max(y + 12, play.Y - 16 - RowHeight * 5), x1 - x0, play.Y - 16 - Math.Max(y + 12, play.Y - 16 - RowHeight * 5));
        DrawDetails(canvas, details);

        // A heading row: the name in amber capitals, at x0.
        int Add(string name, int top)
        {
            // The 8 px gap is added before the heading, so each section costs 28 px in all. The
            // text is upper-cased, but its leaf area is measured on the name as given.
            top += SectionGap;
            var line = top + 2;
            _font.Draw(canvas, name.ToUpperInvariant(), x0, line, Amber, 1, true);
            Leaf(new Rect(x0, line, BitmapFont.Measure(name) + 1, 16), "heading " + name);
            return top + HeadingHeight;
        }

        // The status line under a row, marked √ or ! by its colour.
        int Status(int top, (string Text, uint Colour) status, bool fromEnd = false)
        {
            // The status colour decides the mark: Good gets "√ ", Bad gets "! ", and any other
            // colour, such as Note, gets none. The text is fitted to the width from the label to
            // the right edge. Leaf keeps a width of at least 1 so an empty line still has an area.
            var line = top + 1;
            var flag = status.Colour == Good ? "√ " : status.Colour == Bad ? "! " : "";
            var shown = BitmapFont.Fit(flag + status.Text, x1 - label, fromEnd && flag.Length == 0, 1);
            _font.Draw(canvas, shown, label, line, status.Colour);
            Leaf(new Rect(label, line, Math.Max(1, BitmapFont.Measure(shown)), 16), "status " + status.Text);
            return top + StatusHeight;
        }

        // A button: amber for the primary one (PLAY), slate for the others; lighter
        // when hovered or focused, shaded while pressed, framed when focused.
        void Button(Rect area, string text, Item item, bool primary = false)
        {
            // A focused button also counts as hovered, so keyboard focus lights it. Text at 40 px
            // or taller is drawn at scale 2, which PLAY at 44 px gets. Both fill and caption move
            // 1 px while pressed. PLAY's caption is dimmed while the game cannot start.
            var hovered = _hover == item || _focus == item;
            var pressed = _pressed == item;
            var fill = primary ? (hovered ? 0xF0BC5Cu : Amber) : (hovered ? ButtonLit : ButtonFill);
            if (pressed)
            {
                fill = Colours.Shade(fill, -0.25);
            }

            canvas.Fill(area, fill);
            canvas.Frame(area, 1, primary ? AmberDark : ButtonEdge);
            if (_focus == item)
            {
                canvas.Frame(area.Inset(-3), 1, primary ? Amber : Text);
            }

            var scale = area.Height >= 40 ? 2 : 1;
            var caption = BitmapFont.Fit(text, area.Width - 8, false, scale);
            var colour = primary ? _model.CanPlay ? 0x1A1206u : 0x5A4A30u : Text;
            _font.Draw(canvas, caption,
                area.X + (area.Width - BitmapFont.Measure(caption, scale)) / 2 + (pressed ? 1 : 0),
                area.Y + (area.Height - BitmapFont.LineHeight(scale)) / 2 + (pressed ? 1 : 0),
                colour, scale, scale == 1 && primary);
            Hot(area, item);
            Leaf(area.Inset(-3), "button " + text); // the focus frame's margin included
        }

        // A row's ground: lighter with an amber edge when focused, a shade lighter
        // when hovered.
        void RowBackground(Rect row, Item item)
        {
            // Focus takes precedence over hover. An unfocused, unhovered row draws nothing, so the
            // panel shows through.
            if (_focus == item)
            {
                canvas.Fill(row, SlateFocus);
                canvas.Fill(new Rect(row.X, row.Y, 2, row.Height), Amber);
            }
            else if (_hover == item)
            {
                canvas.Fill(row, SlateRow);
            }
        }

        // Buttons start at the label column, each 168 px wide, 184 px apart. The caller advances y
        // by one row height itself.
        void ButtonRow(int top, (string Text, Item Item)[] buttons)
        {
            var x = label;
            foreach (var (text, item) in buttons)
            {
                Button(new Rect(x, top + 2, 168, ButtonHeight), text, item);
                x += 184;
            }
        }

        // A row with its label, its value between arrows, and an optional button at
        // its end.
        int Picker(int top, string name, string value, Item item, string? button = null, Item buttonItem = Item.None, bool arrows = true)
        {
            // The row's hotspot is added before the arrows and the button, which then win in
            // HotspotAt. A fixed row shows soft text and has no arrow hotspots, so any press on it
            // reaches Activate, which only explains the override. The value is centred in the
            // space between the arrows.
            var row = new Rect(label - 8, top, selectEnd - label + 16, RowHeight);
            RowBackground(row, item);
            Hot(row, item);

            var line = top + 5;
            var isFixed = IsFixed(item, out _);
            var nameShown = BitmapFont.Fit(name, select - label - 8);
            _font.Draw(canvas, nameShown, label, line, isFixed ? TextSoft : Text);
            Leaf(new Rect(label, line, BitmapFont.Measure(nameShown), 16), "label " + name);

            var width = selectEnd - select - 32;
            var shown = BitmapFont.Fit(value, width);
            if (!isFixed && arrows)
            {
                _font.Draw(canvas, "‹", select, line, Amber);
                _font.Draw(canvas, "›", selectEnd - 8, line, Amber);
                Hot(new Rect(select - 6, top, ButtonHeight, RowHeight), item, Part.Previous);
                Hot(new Rect(selectEnd - 14, top, ButtonHeight, RowHeight), item, Part.Next);
            }

            _font.Draw(canvas, shown, select + 16 + ((width - BitmapFont.Measure(shown)) / 2), line, isFixed ? TextSoft : 0xFFFFFFu);
            Leaf(new Rect(select, line, selectEnd - select, 16), "value " + name);
            if (button is not null)
            {
                Button(new Rect(buttonX, top + 2, ButtonWidth, ButtonHeight), button, buttonItem);
            }

            return top + RowHeight;
        }

        // A folder row: its label (if any), the path in a field, cut from its start
        // to fit, and the Change… button.
        int Field(int top, string? name, string? path, Item item, Item change)
        {
            // The field row has no hotspot of its own, so only the path box and the Change… button
            // react to the pointer. A press on the box only moves the focus (see Pressed). Without
            // a name, as on the game folder row, the box starts at the label column. The frame
            // turns amber when the field is focused.
            var left = name is null ? label : select;
            var row = new Rect(label - 8, top, selectEnd - label + 16, RowHeight);
            RowBackground(row, item);
            if (name is not null)
            {
                var line = top + 5;
                _font.Draw(canvas, name, label, line, Text);
                Leaf(new Rect(label, line, BitmapFont.Measure(name), 16), "label " + name);
            }

            var box = new Rect(left, top + 2, selectEnd - left, ButtonHeight);
            canvas.Fill(box, FieldFill);
            canvas.Frame(box, 1, _focus == item ? Amber : SlateEdge);
            var isFixed = IsFixed(item, out _);
            var shown = BitmapFont.Fit(path, box.Width - 12, true, 1);
            _font.Draw(canvas, shown, box.X + 6, box.Y + (box.Height - 16) / 2, isFixed ? TextSoft : Text);
            Hot(box, item);
            Leaf(box, "field " + (name ?? "game folder"));
            Button(new Rect(buttonX, top + 2, ButtonWidth, ButtonHeight), "Change…", change);
            return top + RowHeight;
        }
    }

    /// <summary>
    /// Each tab is as wide as its name, with 32 px between tabs. The hotspot extends 8 px on each
    /// side, so neighbouring tabs' hotspots stay apart. Only inactive tabs light on hover, and the
    /// active one is drawn bold and underlined. The returned y is just below the separator line.
    /// </summary>
    private int Tabs(Canvas canvas, int x0, int x1, int y)
    {
        var x = x0;
        foreach (var (name, item, on) in new (string Name, Item Item, bool On)[]
        {
            ("General", Item.TabGeneral, !_advanced && !_cut && !_controls),
            ("Advanced", Item.TabAdvanced, _advanced),
            ("Cut content", Item.TabCutContent, _cut),
            ("Controls", Item.TabControls, _controls)
        })
        {
            var width = BitmapFont.Measure(name);
            if (!on && _hover == item)
            {
                canvas.Fill(new Rect(x - 6, y, width + 12, ButtonHeight), SlateRow);
            }

            _font.Draw(canvas, name, x, y + 3, on ? Text : TextSoft, 1, on);
            if (on)
            {
                canvas.Fill(new Rect(x - 2, y + 20, width + 4, 3), Amber);
            }

            Hot(new Rect(x - 8, y, width + 16, 24), item);
            Leaf(new Rect(x - 2, y + 2, width + 4, ButtonHeight), "tab " + name);
            x += width + 32;
        }

        canvas.Fill(new Rect(x0, y + 23, x1 - x0, 1), SlateEdge);
        return y + 24;
    }

    /// <summary>
    /// A box shorter than 36 px is skipped entirely, and DetailsShown then keeps the text of the
    /// last box drawn. The hovered row's help takes precedence over the focused row's, so moving
    /// the pointer off the panel falls back to the focus. The message, if any, always comes first.
    /// </summary>
    private void DrawDetails(Canvas canvas, Rect box)
    {
        // The last message and the help of the hovered (else the focused) row, in a
        // framed box.
        if (box.Height < 36)
        {
            return;
        }

        canvas.Fill(box, FieldFill);
        canvas.Frame(box, 1, SlateEdge);
        Leaf(box, "details");
        var shown = _hover != Item.None ? _hover : _focus;
        var lines = new List<(string Text, uint Colour)>();
        if (_message is not null)
        {
            lines.Add((_message, _messageColour));
        }

        var help = Help(shown);
        if (help is { Length: > 0 })
        {
            lines.Add((help, Note));
        }

        var rows = lines.SelectMany(p => BitmapFont.Wrap(p.Text, box.Width - 20).Select(l => (Text: l, p.Colour))).ToList();
        // Lines are 16 px with 6 px top and bottom margins: a 130 px box holds (130 - 12) / 16 = 7
        // lines.
        var room = (box.Height - 12) / 16;
        if (rows.Count > room)
        {
            rows = rows.Take(room).ToList(); // the help box does not scroll: the rest cut, with an end mark
            var last = rows[^1];
            // The last kept line is first fitted with " …" appended. Unless that result ends in
            // three ASCII dots, it is refitted 24 px narrower and "..." is appended instead.
            rows[^1] = (BitmapFont.Fit(last.Text + " …", box.Width - 20), last.Colour);
            if (!rows[^1].Text.EndsWith("...", StringComparison.Ordinal))
            {
                rows[^1] = (BitmapFont.Fit(last.Text, box.Width - 44) + "...", last.Colour);
            }
        }

        // Set to the lines actually drawn, after wrapping and cutting, one per line.
        DetailsShown = string.Join("\n", rows.Select(l => l.Text));
        for (var i = 0; i < rows.Count; i++)
        {
            _font.Draw(canvas, rows[i].Text, box.X + 10, box.Y + 6 + (i * 16), rows[i].Colour);
        }
    }

    private (string Text, uint Colour) GameStatus()
    {
        if (_model.GameFolderChecked is { } folder)
        {
            var source = _model.GameFolderSource;
            // No note for a chosen folder or an unknown source. A source starting "set by" is
            // joined with a semicolon, and any other source goes in parentheses. "Found" alone
            // means the checked folder is the one set. A different checked folder is named, for
            // example when the game was found in a folder other than the one set.
            var how = source is null or "chosen" ? "" : source.StartsWith("set by", StringComparison.Ordinal) ? "; " + source : " (" + source + ")";
            return (SameFolder(folder, _model.GameFolder) ? "Found" + how + "." : "Found in " + folder + how + ".", Good);
        }

        if (_model.GameFolder is null)
        {
            return ("Not found: press Change… or drop the game's folder on this window.", Bad);
        }

        var missing = GameFolderSearch.Missing(_model.GameFolder);
        // At most three missing names are listed. With five missing, three are shown, followed by
        // " …".
        return ("No Covert Action there (" + string.Join(", ", missing.Take(3)) + (missing.Count > 3 ? " …" : "") + " missing).", Bad);
    }

    private static bool SameFolder(string a, string? b)
    {
        try
        {
            // Both paths are made absolute and stripped of a trailing separator, then compared
            // ignoring case. A null second path, or a path that the path functions reject, counts
            // as different.
            return b is not null && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    // The sound test's own status while it has one, otherwise what the chosen card plays on.
    private (string Text, uint Colour) SoundStatus()
    {
        // While the test has a status line it replaces the card's line: green while playing, red
        // otherwise. Any sound card id not listed in the switch falls to the last line.
        if (_context.SoundTest?.Status is { } status)
        {
            return (status, _context.SoundTest.Playing ? Good : Bad);
        }

        return _model.SoundCard switch
        {
            "none" => ("No sound.", Note),
            "mt32" => RomStatusLine(),
            "speaker" => ("Plays on your game's PC speaker driver (ISOUND.CA).", Note),
            "tandy" => ("Plays on your game's Tandy driver (TSOUND.CA).", Note),
            _ => ("Plays on your game's AdLib driver (ASOUND.CA).", Note)
        };
    }

    // The mixed test's status: the test's own line while a mix row is focused,
    // otherwise what a start would play.
    private (string Text, uint Colour) MixStatus()
    {
        // The test's status is shared with the General tab's Test. It is shown here only while a
        // mix row has the focus, so a result from the other tab does not appear under the mix.
        if (_context.SoundTest?.Status is { } status && _focus is Item.Music or Item.MixTest or Item.Effects)
        {
            return (status, _context.SoundTest.Playing ? Good : Bad);
        }

        if (!_model.Mixing)
        {
            return ("Off: the sound card plays the music and the effects, as the original.", Note);
        }

        // The value "card" means "whatever the sound card is" and shows that card's label. Any
        // other value is labelled from the music choices, for the effects row too.
        string Card(string part) => part == "card"
            ? LauncherModel.Label(LauncherModel.SoundCards, _model.SoundCard)
            : LauncherModel.Label(LauncherModel.MusicChoices, part);
        // The tags listed depend on which Amiga parts are on: both, either one alone, or neither,
        // which gives the mix's own tag.
        var divergences = (_model.AmigaMusic, _model.AmigaEffects) switch { (true, true) => "D-640, D-641", (true, false) => "D-640", (false, true) => "D-641", _ => "D-620" };
        return ($"Music: {Card(_model.MusicCard)}; effects: {Card(_model.EffectsCard)}; mixed ({divergences}).", Note);
    }

    /// <summary>
    /// The path that the AmigaFiles field shows when the model has neither a status nor a setting.
    /// </summary>
    private static string AmigaDefaultFolder =>
        // amiga/files beside the program.
        Path.Combine(AppContext.BaseDirectory, "amiga", "files");

    // What the Amiga row shows under it: which of the music, sound effect and
    // picture files were found, and what plays or shows instead of those missing.
    private (string Text, uint Colour) AmigaStatusLine()
    {
        // Without a status the line only describes which files are wanted. With one, found kinds
        // are listed together and each missing kind gets its own clause. The line is red when a
        // missing kind is switched on, because something else plays or shows in its place. For
        // example, with only the music found and AmigaEffects on, the line says the effects are
        // missing and that the sound card's effects play instead.
        if (_model.Amiga is not { } found)
        {
            return ("Your Amiga files: the music from disk 1, the sound effects (*snd.dat) from disks 2 and 3, the pictures (*.pix) from all three.", Note);
        }

        var where = found.Source is { } source ? " (" + source + ")" : "";

        (string Kind, bool Found, bool On, string Missing, string Replaced)[] kinds =
        [
            ("music", found.Found, _model.AmigaMusic, AmigaMissing(found), "The sound card's music plays instead."),
            ("sound effect", found.EffectsFound, _model.AmigaEffects, AmigaEffectsMissing(found), "The sound card's effects play instead."),
            ("picture", found.PicturesFound, _model.AmigaPictures, AmigaPicturesMissing(found), "The PC's pictures show instead.")
        ];
        var have = kinds.Where(kind => kind.Found).Select(kind => kind.Kind).ToList();
        var lack = kinds.Where(kind => !kind.Found).ToList();
        var replaced = lack.Any(kind => kind.On);

        if (lack.Count == 0)
        {
            // Everything was found: green if any Amiga part is switched on, otherwise a neutral
            // note.
            return ("Amiga music, sound effect and picture files found" + where + ".", kinds.Any(kind => kind.On) ? Good : Note);
        }

        var text = have.Count > 0
            ? $"Amiga {string.Join(", ", have)} files found{where}; {string.Join("; ", lack.Select(kind => $"no {kind.Kind} files ({kind.Missing})"))}."
            : "No Amiga files there (" + string.Join("; ", lack.Select(kind => kind.Kind + "s: " + kind.Missing)) + ").";
        return (text + string.Concat(lack.Where(kind => kind.On).Select(kind => " " + kind.Replaced)), replaced ? Bad : Note);
    }

    // The first missing picture file, and how many more; "faces.pix missing" when
    // none is listed.
    private static string AmigaPicturesMissing(AmigaStatus amiga)
        => amiga.PicturesMissing is { Count: > 0 } missing
            ? missing.Count == 1 ? $"{missing[0]} missing" : $"{missing[0]} and {missing.Count - 1} more missing"
            : "faces.pix missing";

    // The missing sound effect files; "gamesnd.dat missing" when none is listed.
    private static string AmigaEffectsMissing(AmigaStatus amiga)
        => amiga.EffectsMissing is { Count: > 0 } missing ? string.Join(", ", missing) + " missing" : "gamesnd.dat missing";

    // The missing music files; "thememusic.dat missing" when none is listed.
    private static string AmigaMissing(AmigaStatus amiga)
        => amiga.Missing is { Count: > 0 } missing ? string.Join(", ", missing) + " missing" : "thememusic.dat missing";

    // The status line of the MT-32 ROMs.
    private (string Text, uint Colour) RomStatusLine()
    {
        // MT-32 ROMs take precedence, and CM-32L ROMs alone still count as found. The source, when
        // known, is appended in parentheses with the word "folder".
        var rom = _model.Roms;
        var where = rom.Source is { } source ? " (" + source + " folder)" : "";
        if (rom.Mt32)
        {
            return ("MT-32 ROMs found" + where + ".", Good);
        }

        return rom.Cm32l
            ? ("CM-32L ROMs found" + where + " (no MT-32's): the CM-32L plays.", Good)
            : ("No MT-32 ROMs there: the AdLib driver plays instead (D-20).", Bad);
    }

    // The help for a row, with a note when an overrides file sets it for this run.
    private string Help(Item item)
    {
        // The override note is appended only to the texts of rows that have a setting. Test,
        // MixTest, the key and pad rows, the tabs, Save and PLAY get none. Items without a text
        // return the empty string, which DrawDetails leaves out.
        var note = IsFixed(item, out var by) ? " Set by " + by + " for this run." : "";
        return item switch
        {
            Item.GameFolder or Item.GameChange => "Your copy of Sid Meier's Covert Action: the folder with COVERT.EXE, INTRO.EXE, FINAL.EXE, MGRAPHIC.EXE and FONTS.CV (or a folder above it). None of the game comes with this program, and nothing in that folder is changed. Change… opens a folder dialog; you can also drop the folder on this window or paste its path (Ctrl+V); ←/→ go through the folders found." + note,
            Item.Window => "The window's size when the game starts; the picture keeps the original's 4:3 shape. The window can still be resized while you play." + note,
            Item.Fullscreen => "Yes: the game fills the screen, the picture in its 4:3 shape with black bars beside it." + note,
            Item.Scaling => "How the 320x200 picture is enlarged. Pixel art: every game pixel the same size, only the edges between them blended (the default). Nearest: hard pixels, some a window pixel wider than others. Smooth: blurred." + note,
            Item.Sound => "The sound card the game plays on: the answer to the original's set-up question, which the game no longer asks (AdLib by default). The MT-32 is Munt's emulation with your own ROM files (Advanced tab)." + note,
            Item.Test => "Plays the theme tune for a few seconds on the chosen card, through your game's own sound driver.",
            Item.Controls => "Keyboard and joystick (the default): a joystick or gamepad works as the PC's joystick, and the game first asks you to hold it at its corners to calibrate it. Keyboard only: no calibration, the joystick is not read. The answer to the original's set-up question, which the game no longer asks." + note,
            Item.Saves or Item.SavesChange => "Where your saved games (CV0.SVE to CV3.SVE) and the Hall of Fame are written and read back; a save this folder does not hold is read from your game folder, so the saves you made with the original can be loaded. Default: " + _context.DefaultSavesFolder + " (Saves beside the program, or in your account when the program's folder cannot be written to)." + note,
            Item.Roms or Item.RomsChange => "The folder with your Roland MT-32 (or CM-32L) ROM files, for the Roland MT-32 sound card. None come with the program. Without them the AdLib driver plays instead (divergence D-20). Default: MT32_ROMS beside the program, else where they are found (next to the game, DOSBox's folders)." + note,
            Item.KeyRepeat => "PC keyboard: a held key repeats as on the PC of 1990 (after half a second, 10.9 times a second), so the agent stops when you let go. Windows: your Windows keyboard's delay and rate (faster: keys can pile up in a building)." + note,
            Item.ArrowKeysWalk => "Yes: in a building raid the grey arrow keys (and Home, End, PgUp, PgDn) walk the agent like the number keypad, and Shift with an arrow lunges. No (the default, as the original): the keypad walks and the grey arrows lunge. Divergence D-610; no other part of the game is changed." + note,
            Item.Music => "The tunes: the theme, the selection screens' tune, the vacations. The sound card (the default) plays all sound, as the original. Amiga: the Amiga version's music from your own Amiga files (D-640); without them the sound card plays. A card here plays the tunes while the effects play on the card below (D-620)." + note,
            Item.AmigaFiles or Item.AmigaChange => "The folder with your Amiga files, for the Amiga choices of the music, the effects and the pictures: the music (thememusic.dat, finalmusic.dat and spy6music.dat from the Amiga version's disk 1), the sound effects (gamesnd.dat, tacsnd.dat, codesnd.dat and bugsnd.dat from disk 2, chasesnd.dat from disk 3) and the pictures (the .pix files of the three disks). Give the folder with the disk folders (disk1, disk2, disk3) in it, or a folder with the files. None come with the program. Default: amiga/files beside the program, or beside the game." + note,
            Item.AmigaOriginalOnly => "Yes: the Amiga music and effects play only where the Amiga game had them. Music: the title, the menus and FINAL; the selection screens' and the vacations' tunes stay silent. Effects: the sounds the Amiga game has no twin for (the raid's gunfire, the car's engines, ...) stay silent. No (the default): the sound card plays those, and the music plays the Amiga's tunes there too." + note,
            Item.Effects => "The card the sound effects play on: the aeroplane, the cars, shots, doors. The sound card (the default) plays them. Amiga: the Amiga version's effects from your own Amiga files where it has them, the sound card's elsewhere (D-641). A card here plays them while the music plays on the card above (D-620); None plays none." + note,
            Item.MixTest => "Plays the theme on the music's card and a shot, the Uzi and a door on the effects' card, for a few seconds, through your game's own sound drivers.",
            Item.AmigaPictures => "Not in the original (D-642, D-681 to D-684). Yes: the Amiga version's faces, icons, maps, hotel, city and other pictures, in the Amiga's colours, and eleven of its animations, read from your own Amiga files (the .pix and .pan files; none come with the program); pictures and animations the Amiga made in another layout stay the PC's. No (the default): the PC's pictures, also when the files are missing." + note,
            Item.Mouse => "Not in the original. Menus: the mouse works in the menus, the lists, the maps and the building raid: point at a choice to highlight it, left click to take it, right click for Esc; a click also answers \"press a key\". Menus and car chase: also in the car chase, where a click stands for a key: on the map or the street view the arrow of that side of the car, the windscreen shifts up and the bonnet down, a right click the arrest key. The keys work as before. No: no mouse, as the original (the default)." + note,
            Item.FixOriginalBugs => "Not in the original. Yes: the original's bugs that do not change the story are fixed (a clue's text, a key left in the buffer, the Delete key of the name field, the chief's comment after a capture, the Tandy driver's second pause, and others the release notes list). A game saved this way loads in the original. No (the default): the original as it was played in 1990." + note,
            Item.FixCampaignBugs => "Not in the original. Yes: also the bugs of the campaign's logic are fixed; this changes the story's events. No (the default): as the original." + note,
            Item.CutCapturedDossier => "Not in the original (D-660). Yes: when a cast member is captured, the dossier page stamped CAPTURED that the game ships (CAPTRD01.PAN) is shown after the arrest, before the chief's comment, with the photograph of a man or of a woman. No (the default): as the original, which never plays it." + note,
            Item.CutStandaloneChase => "Not in the original (D-661). Yes: the practice menu has a fifth choice, \"Free Chase\": the car chase on its own, as the game's chase program still carries it: a new random map every time, the places labelled Loc1, Loc2 and so on, a random start and goal, and every place shown and open to enter with F2. It stays in practice: nothing is handed to a campaign. No (the default): the four practice skills of the original." + note,
            Item.CutHardestCircuit => "Not in the original (D-662). Yes: the wiretap's and the car tracer's circuit board has one difficulty more, the fourth that the game's own code carries and never uses: on the hardest level an agent of the lowest electronics rating gets a board that shows only its last column of chips and hides eight fixed ones. Every other level and rating is as before. No (the default): the hardest board is the third, as the original." + note,
            Item.CutFillerTexts => "Not in the original (D-663). Yes: the filler sentence of an intercepted coded message is one of all sixteen that the game's TEXT.DTA holds; the game's code asks for twelve, so four sentences (\"Extreme caution is advised ...\", \"Do not hesitate to act in a decisive manner\", \"Your request for promotion is being considered\", \"Further communications may follow\") are never shown. No (the default): the twelve, as the original." + note,
            Item.CutChaseGrounds => "Not in the original (D-664). Yes: the car chase's map draws its ground pictures from all twenty cells of CHASE.PIC; the game's generator asks for sixteen, so four (two copies of earlier grounds, a striped block and a court with a plaza) are never shown. No (the default): the sixteen, as the original." + note,
            Item.CutHomeRooms => "Not in the original (D-665). Yes: the medium rooms of a building may also be a Bed Room or a Kitchen, the two types the game's table switches off, with the furniture it has for them (bed, range, refrigerator, television); the drawers are left out. No (the default): as the original, which never builds them." + note,
            Item.KeyPick => "Not in the original (D-671). Choose a key of the original (the ones the game reads, as they are on the PC keyboard it was made for), then Set... and press the key of your keyboard that should send it. The key keeps working as before as well. Several keys can send the same one.",
            Item.KeyBind => "Not in the original (D-671). Set... (or Enter) waits for the key to use: it is then taken as the original's key before the game sees it, the scan code and the character of that key. Esc cancels; Shift, Ctrl and Alt cannot be remapped.",
            Item.KeyClear => "Takes away every key mapped to the key of the original shown.",
            Item.KeysReset => "Takes away all the key mappings: every key is the original's again.",
            Item.PadPick => "Not in the original (D-672). The gamepad's shoulders, triggers, Start, Back and stick clicks. The stick, the directional pad and the four face buttons stay the joystick's, as before (calibrated at the start when Controls is Keyboard and joystick).",
            Item.PadKey => "The key of the original the button types when pressed (once for each press, no repeat). (nothing): the button does nothing, as the original. Ideas: Start = Esc, Back = F1.",
            Item.PadReset => "Makes every gamepad button send nothing again.",
            Item.TabGeneral or Item.TabAdvanced or Item.TabCutContent or Item.TabControls => "General: the game, the display, the sound card, the controls and the saves. Advanced: the MT-32 ROMs, the Amiga files, the keyboard and the player options. Cut content: scenes and modes the original's files hold and its programs never reach. Controls: map keys of your keyboard and gamepad buttons to the original's keys. Everything of Advanced, Cut content and Controls is off by default and not in the original. Ctrl+Tab goes to the next tab.",
            Item.Save => _context.SettingsPath is { } path
                ? "Saves the settings into " + path + " and closes. Esc and the window's close button save too."
                : "Closes (no settings file can be written here: the changes are lost).",
            Item.Play => _model.CanPlay
                ? "Saves the settings and starts the game."
                : "Choose the folder of your copy of the game first.",
            _ => "",
        };
    }

    /// <summary>
    /// Order matters: HotspotAt takes the last area that contains the point, so areas added later
    /// cover earlier ones.
    /// </summary>
    private void Hot(Rect area, Item item, Part part = Part.Row) => _hotspots.Add((area, item, part));

    // A drawn text's area and what it shows, on the panel or on the card.
    private void Leaf(Rect area, string what) => _blocks.Add((area, what));
    /// <summary>
    /// Card texts go to a separate list from the panel's, so the two can be read apart through
    /// Blocks and CardBlocks.
    /// </summary>
    private void CardLeaf(Rect area, string what) => _cardBlocks.Add((area, what));
}
