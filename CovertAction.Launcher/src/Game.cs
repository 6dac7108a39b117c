using System;
using System.IO;
using CovertAction.Audio;
using CovertAction.Core;
using CovertAction.Core.Campaign;
using CovertAction.Core.Chase;
using CovertAction.Core.Crypto;
using CovertAction.Core.Electronics;
using CovertAction.Core.Final;
using CovertAction.Core.Intro;
using CovertAction.Core.Raid;
using CovertAction.Core.Shared;
using CovertAction.Content;
using CovertAction.Drivers;
using CovertAction.Msc;
using CovertAction.Persistence.Dgroup;
using CovertAction.Platform;
using CovertAction.Audio.Amiga;
using CovertAction.Presentation;
using CovertAction.Presentation.Chase;
using CovertAction.Presentation.Crypto;
using CovertAction.Presentation.Electronics;
using CovertAction.Presentation.Final;
using CovertAction.Presentation.Game;
using CovertAction.Presentation.Intro;
using CovertAction.Presentation.Library;
using CovertAction.Presentation.Raid;

namespace CovertAction.Launcher;

/// <summary>One game assembled from a host and a game folder: the world it runs in and the driver a game part is given.</summary>
public sealed class Game
{
    // The programs each game part's data segment is read from.
    private const string CryptoProgram = "CODE.EXE";
    private const string ChaseProgram = "CHASE.EXE";
    private const string MenusProgram = "FINAL.EXE";
    private const string CampaignProgram = "GAME.EXE";
    private const string RaidProgram = "TAC.EXE";
    private const string ElectronicsProgram = "BUG.EXE";
    private const string IntroProgram = "INTRO.EXE";

    // The part codes a module hands on through NextModule.
    private const sbyte Campaign = 0, FollowCar = 3, VariantChase = 5, Followed = 6, PracticeChase = 14, Cryptography = 15;
    /// <summary>
    /// The menus are entered under three codes. MenusFresh is the one Main starts with.
    /// </summary>
    private const sbyte MenusFresh = 11, MenusBack = 17, MenusAfterCase = 9;
    private const sbyte BreakInRaid = 1, EscapeRaid = 7, JailbreakRaid = 8, AmbushRaid = 10, PracticeRaid = 13;
    private const sbyte DecodeMessage = 2, Wiretap = 4, CarTracerTap = 12, PracticeWiretap = 16;
    private const string GraphicsDriverFile = "MGRAPHIC.EXE";
    private const string FontFile = "FONTS.CV";

    /// <summary>The letter that selects the MCGA graphics driver.</summary>
    private const char McgaLetter = 'M';

    /// <summary>The letter that selects no sound.</summary>
    private const char NoSoundLetter = 'N';

    // The part code that leaves the dispatch loop.
    private const sbyte LeaveGame = -1;

    private readonly GameFolder _folder;
    private readonly IHost _host;
    private readonly HostLink _link;
    private readonly Boundaries _world;
    private readonly GameFolderFiles _files;
    private readonly SoundDriverChoice _sound;
    private readonly GameOptions _options;
    private readonly CovertAction.Core.OriginalBehaviour _behaviour;
    private readonly KeyboardDriver _keyboard;

    /// <summary>
    /// This is set by the menus part and read once by the next chase part.
    /// </summary>
    private bool _standaloneChase;

    /// <summary>The chase state the car-chase part last left behind — for a scenario's assertions; null
    /// until the chase part has been played once. <see cref="LastChaseStandalone"/> tells a standalone
    /// chase from a campaign chase.</summary>
    internal ChaseState? LastChase { get; private set; }

    /// <summary>
    /// This is false both when no chase has been played and when the last chase was a campaign
    /// chase.
    /// </summary>
    internal bool LastChaseStandalone
        => this.LastChase is { CampaignMode: false } ? true : false;

    /// <summary>Assembles a game with the default options.</summary>
    public Game(GameFolder folder, IHost host, string? savesFolder = null)
        : this(folder, host, savesFolder, new GameOptions('A', true, null, false, false, null, null, false, null,
            false, false, false, false, false, false, false, false, false, false, false))
    {
    }

    /// <summary>
    /// <paramref name="options"/> is what the host's command line said.
    /// </summary>
    public Game(GameFolder folder, IHost host, string? savesFolder, GameOptions options)
    {
        this._options = options;
        this._behaviour = options.Behaviour;
        this._folder = folder;
        FontSet fonts = new FontSet(folder.Read(FontFile));
        // The graphics driver's palette and modes live in its own file.
        McgaDriverFile driverFile = McgaDriverFile.Read(folder.Read(GraphicsDriverFile));
        this.Graphics = new McgaGraphicsDriver(fonts, driverFile.DefaultColours)
        {
            Traits = driverFile.Traits,
        };
        HostLink link = new HostLink(this.Graphics, host);
        // The link is built on the graphics driver, and each frame the driver shows then waits on
        // that link.
        this.Graphics.FrameShown = link.WaitForFrame;
        this._sound = new SoundDriverChoice(folder, host, null, options.Mt32RomFolder,
            options.MusicLetter, options.EffectsLetter, options.AmigaFolder,
            options.AmigaOnlyWhereOriginal, options.FixOriginalBugs);
        this._files = new GameFolderFiles(folder, savesFolder);
        // --amiga-pictures: the Amiga's pictures and animations, beneath the game folder's own overrides.
        AmigaPictureSource? pictures = this.AmigaPictures = options.AmigaPictures
            ? AmigaPictureSource.Open(this.Graphics.PictureColours, options.AmigaFolder, folder.Path, null)
            : null;
        // The keyboard is kept in a field as well as in the world, because the raid changes its
        // arrow-key setting.
        this._world = new Boundaries(this.Graphics, this._sound, this._keyboard = new KeyboardDriver(link),
            MouseDriver(host, options), new GameTimer(link), this._files, pictures,
            MouseInChase(host, options), pictures);
        this._host = host;
        this._link = link;
    }

    /// <summary>The 320x200 graphics driver — the game part wires its screen buffers, sprites and color
    /// scheme through this.</summary>
    public McgaGraphicsDriver Graphics { get; }

    /// <summary>The <c>--amiga-pictures</c> source, or null to read pictures as the PC files ship them.</summary>
    public AmigaPictureSource? AmigaPictures { get; }

    /// <summary>The mouse the world was built with — NoMouseDriver when the host has no
    /// pointer or the mouse is turned off.</summary>
    internal IMouseDriver Mouse => this._world.Mouse;

    /// <summary>The host's pointer when the mouse is turned on and the host has one, otherwise no mouse.</summary>
    private static IMouseDriver MouseDriver(IHost host, GameOptions options)
        => options.Mouse && host.Input.Pointer is { } pointer
            ? new HostMouseDriver(pointer) : new NoMouseDriver();

    /// <summary>Whether the chase is steered with the mouse.</summary>
    private static bool MouseInChase(IHost host, GameOptions options)
        => options.MouseChase && options.Mouse && (host.Input.Pointer is not null);

    /// <summary>The text page the host link currently shows.</summary>
    public TextScreen TextPage => this._link.TextPage!;

    /// <summary>The sound requests the sound driver passes on.</summary>
    public event Action<int[]> SoundRequested
    {
        // Subscriptions are kept on the sound driver choice, not on this object.
        add => this._sound.Requested += value;
        remove => this._sound.Requested -= value;
    }

    /// <summary>The writes the sound driver makes to its sound device, for the music sidecars.</summary>
    public event Action<SoundDeviceEvent> SoundDeviceWritten
    {
        add => this._sound.DeviceEvent += value;
        remove => this._sound.DeviceEvent -= value;
    }

    /// <summary>Fired once as each game part is brought up, with the part's code
    /// (<see cref="SharedState.NextModule"/>).</summary>
    public event Action<sbyte>? PartStarting;

    /// <summary>
    /// Plays the game: the opening, then each part the previous one named, until a part answers -1
    /// or the host asks to quit.
    /// </summary>
    public void Main()
        => this.Main(new SharedState());

    /// <summary>Same as <see cref="Main()"/> but runs against a session the host conducts — so the host
    /// may read the part it is about to run (<see cref="PartStarting"/>) and pre-set the shared state a
    /// specific part reads.</summary>
    public void Main(SharedState shared)
    {
        // Any ProgramExitException during the opening ends the game, whatever its code, and no
        // part is run.
        try
        {
            this.RunIntro(shared);
        }
        catch (ProgramExitException)
        {
            // The program exited during the opening; the game ends there.
            return;
        }
        // This runs after the opening because the hardware setup is what writes SndDriver.
        this._sound.Choose((char)shared.SndDriver); // the driver the setup chose, made the active one
        // Every game starts in the menus under the fresh-start code, with Entered reset.
        shared.NextModule = MenusFresh;
        shared.Entered = 0;
        try
        {
            // The menus always run at least once. The loop checks the -1 code and the host's quit
            // request only between parts, never while a part runs.
            do
            {
                this.PartStarting?.Invoke(shared.NextModule);
                RunPart(shared);
            }
            while (shared.NextModule is not LeaveGame && !this._host.Input.QuitRequested);
        }
        catch (Exception exception) when (exception is UninitialisedReadException or MemoryOverrunException or DivideErrorException)
        {
            // Only these three exception types are rewrapped here. A part's non-zero exit is
            // already wrapped by PartFailed, and its zero exit is swallowed inside the part, so
            // neither reaches this point as a ProgramExitException.
            throw new InvalidDataException("the game stopped where the original's behaviour is undefined (is a game file missing or damaged?): " + exception.Message,
                exception);
        }
    }

    /// <summary>The short part at the start of the game: the title and the hardware setup. The shared
    /// session carries its outputs onward (the chosen sound and joystick).</summary>
    private void RunIntro(SharedState shared)
    {
        var state = new IntroState();
        // Each run of a part loads fresh state from its program's data segment, so nothing carries
        // over from an earlier run except what SharedState holds. The same applies to every Play
        // method below.
        IntroDgroup.Layout.Load(Executable.Read(this._folder.Read(IntroProgram)).DataSegment(), state);
        this._link.TextPage = new TextScreen();
        try
        {
            HardwareSetup setup = new HardwareSetup(state, shared, this._world, this._link.TextPage);
            if (this._options.AskSetUpQuestions)
                setup.HardwareSetupMenu();
            else
            {
                // Only the title, with the settings the command line gave.
                setup.ShowTitle(this._options.SoundLetter, this._options.Joystick);
                // A joystick chosen on the command line is dropped when the host reads none, so
                // later parts see no joystick.
                if (shared.Joystick != 0 && this._host.Input.ReadJoystick() == JoystickReading.None)
                    shared.Joystick = 0;
            }
        }
        finally
        {
            // The text page is cleared, and the graphics call below is made, on every way out of
            // the opening, failure included.
            this._link.TextPage = null;
            this.Graphics.ResetScreen(0);
        }
    }

    /// <summary>
    /// The cryptography practice: whether the message was solved (PckdVar.Value) and the game minutes spent.
    /// </summary>
    public PracticeResult PlayCryptoPractice(int level)
    {
        SharedState shared = this.Practice(PracticeSkill.Cryptography, level);
        // Any non-zero Value counts as solved.
        return new PracticeResult(shared.Value is not 0, Minutes: shared.Elapsed);
    }

    /// <summary>
    /// The driving practice: the result mirrors PckdVar.Value, PckdVar.Result and the game minutes spent.
    /// </summary>
    public ChaseResult PlayChasePractice(int level)
    {
        SharedState shared = this.Practice(PracticeSkill.Driving, level);
        return new ChaseResult(shared.Value, shared.Result, Minutes: shared.Elapsed);
    }

    /// <summary>
    /// Runs the part the shared session's NextModule names, with its sound bank selected. On return the
    /// shared session carries what the part left behind, its next module included.
    /// </summary>
    public void RunPart(SharedState shared)
    {
        // The keypad works as cursor keys while a part runs.
        this._world.Input.SetNumLock(false);
        // Drops console output left over from before the part.
        this._files.TakeConsoleOutput();

        // The console output taken above is dropped, so a failure message from PartFailed names
        // only what this part printed.
        switch (shared.NextModule)
        {
            case Campaign:
                this._sound.AmigaBank = AmigaBank.Game;
                this.PlayCampaign(shared);
                break;
            case FollowCar or VariantChase or Followed or PracticeChase:
                this._sound.AmigaBank = AmigaBank.Chase;
                this.PlayChase(shared);
                break;
            case DecodeMessage or Cryptography:
                this._sound.AmigaBank = AmigaBank.Code;
                this.PlayCrypto(shared);
                break;
            case MenusFresh or MenusBack or MenusAfterCase:
                // The menus have no Amiga sound bank of their own.
                this._sound.AmigaBank = null;
                this.PlayMenus(shared);
                break;
            case BreakInRaid or EscapeRaid or JailbreakRaid or AmbushRaid or PracticeRaid:
                this._sound.AmigaBank = AmigaBank.Tac;
                this.PlayRaid(shared);
                break;
            case Wiretap or CarTracerTap or PracticeWiretap:
                this._sound.AmigaBank = AmigaBank.Bug;
                this.PlayElectronics(shared);
                break;
            default:
                // Any code not listed above lands here, including the -1 code when it is passed to
                // RunPart directly rather than through Main.
                throw new NotSupportedException($"the part of the game with the code {shared.NextModule} is not in the rewrite yet");
        }
    }

    /// <summary>The breaking-in practice.</summary>
    public void PlayRaidPractice(int level)
    {
        this.Practice(PracticeSkill.BreakingIn, level);
    }

    /// <summary>The electronics practice.</summary>
    public void PlayElectronicsPractice(int level)
    {
        this.Practice(PracticeSkill.Electronics, level);
    }

    /// <summary>The failure a part ends with when it exits with a non-zero code — naming the file the
    /// part's console output last mentioned, when there is one.</summary>
    private InvalidDataException PartFailed(string part, ProgramExitException exit)
    {
        // The part's console output is trimmed. If it is empty, the message says "one of its
        // files". If it names no file the folder can find, the message adds a "No such file or
        // directory" note to the name.
        string pending = this._files.TakeConsoleOutput().Trim();
        string entry = pending.Length == 0
            ? "one of its files"
            : this._folder.Find(pending) == null
                ? pending + ": No such file or directory"
                : pending;
        return new InvalidDataException($"{part} stopped on a file it could not read ({entry}); the original ends there too (exit code {exit.Code})", exit);
    }

    /// <summary>
    /// The menus module's state, read from its program's data segment.
    /// </summary>
    private FinalState LoadMenus()
    {
        var state = new FinalState();
        FinalDgroup.Layout.Load(Executable.Read(this._folder.Read(MenusProgram)).DataSegment(), state);
        return state;
    }

    /// <summary>The campaign's game module loop; it returns with the shared session's next module naming
    /// where the game goes on.</summary>
    private void PlayCampaign(SharedState shared)
    {
        try
        {
            // The campaign state is not needed here, because the shared session carries what the
            // campaign leaves behind.
            this.OpenCampaign(shared, out _).GameMain();
        }
        catch (ProgramExitException exit) when (exit.Code == 0)
        {
            // The campaign ended normally.
        }
        catch (ProgramExitException exit)
        {
            throw this.PartFailed("the campaign", exit);
        }
    }

    /// <summary>The campaign part's construction, its state handed out — the host pokes
    /// conditions through the returned driver.</summary>
    internal CampaignPart OpenCampaign(SharedState shared, out CampaignState state)
    {
        state = new CampaignState();
        GameDgroup.Layout.Load(Executable.Read(this._folder.Read(CampaignProgram)).DataSegment(),
            state);
        return new CampaignPart(state, shared, this._world, this._behaviour);
    }

    /// <summary>
    /// The cryptography workstation; returns whether the message was solved (PckdVar.Value).
    /// </summary>
    private bool PlayCrypto(SharedState shared)
    {
        var state = new CryptoState();
        CodeDgroup.Layout.Load(Executable.Read(this._folder.Read(CryptoProgram)).DataSegment(),
            state);
        try
        {
            new CryptoWorkstation(state, shared, this._world).DoCode();
        }
        catch (ProgramExitException exit) when (exit.Code == 0)
        {
            // The workstation ended normally; the module answers NextModule.
        }
        catch (ProgramExitException exit)
        {
            throw this.PartFailed("the cryptography workstation", exit);
        }
        return shared.Value is not 0;
    }

    /// <summary>
    /// The building raid. NextModule says how it ended; the result itself lives in the shared session.
    /// </summary>
    private void PlayRaid(SharedState shared)
    {
        var state = new RaidState();
        TacDgroup.Layout.Load(Executable.Read(this._folder.Read(RaidProgram)).DataSegment(),
            state);
        // Arrow-key walking and the key-repeat setting apply only for the length of the raid.
        this._keyboard.ArrowKeysWalk = this._options.ArrowKeysWalk;
        this._host.Input.SetTypematic(this._behaviour.FixRaidKeyRepeat);
        try
        {
            new BuildingRaid(state, shared, this._world, this._behaviour).TacInit();
        }
        catch (ProgramExitException exit) when (exit.Code == 0)
        {
            // The raid finished; the module answers NextModule and the part loop applies it.
        }
        catch (ProgramExitException exit)
        {
            throw this.PartFailed("the building raid", exit);
        }
        finally
        {
            // Both raid-only keyboard settings are put back even when the raid fails, so no other
            // part inherits the arrow-key walking or the changed key repeat.
            this._keyboard.ArrowKeysWalk = false;
            this._host.Input.SetTypematic(false);
        }
    }

    /// <summary>
    /// The electronics workbench: decoding a message, the electronics practice or a wiretap.
    /// NextModule says where the game goes on.
    /// </summary>
    private void PlayElectronics(SharedState shared)
    {
        var state = new ElectronicsState();
        BugDgroup.Layout.Load(Executable.Read(this._folder.Read(ElectronicsProgram)).DataSegment(),
            state);
        try
        {
            new ElectronicsWorkbench(state, shared, this._world, this._behaviour).BugInit();
        }
        catch (ProgramExitException exit) when (exit.Code == 0)
        {
            // Normal completion; the module answers NextModule.
        }
        catch (ProgramExitException exit)
        {
            throw this.PartFailed("the electronics workbench", exit);
        }
    }

    /// <summary>
    /// The car chase — a campaign chase, the practice, or a standalone chase the menus asked for.
    /// <see cref="LastChase"/> holds the module's state after the call, for a scenario's assertions.
    /// </summary>
    private void PlayChase(SharedState shared)
    {
        var state = new ChaseState();
        ChaseDgroup.Layout.Load(Executable.Read(this._folder.Read(ChaseProgram)).DataSegment(),
            state);
        try
        {
            // The flag is read and then cleared before the chase runs, so only the chase that
            // comes straight after the menus that asked for it is standalone; any later chase is
            // played with the flag false.
            bool standalone = this._standaloneChase;
            // LastChase is set before Main runs, so a scenario still sees the chase state when the
            // chase ends by a failed exit.
            this.LastChase = state;
            this._standaloneChase = false;
            new CarChase(state, shared, this._world, this._behaviour) { Standalone = standalone }.Main();
        }
        catch (ProgramExitException exit) when (exit.Code == 0)
        {
        }
        catch (ProgramExitException exit)
        {
            throw this.PartFailed("the car chase", exit);
        }
    }

    /// <summary>
    /// The game's menus module, run to its exit choice.
    /// </summary>
    private void PlayMenus(SharedState shared)
    {
        var state = this.LoadMenus();
        try
        {
            Headquarters module = new(state, shared, this._world, this._behaviour);
            try
            {
                // The menus end by throwing ProgramExitException, the normal way out included, so
                // their standalone-chase choice is recorded in the finally block rather than after
                // this call.
                module.TitleStartup();
            }
            finally
            {
                // Whether the menus asked for a standalone chase.
                this._standaloneChase = module.StandaloneChase;
            }
        }
        catch (ProgramExitException exit) when (exit.Code == 0)
        {
            // The menus ended normally.
        }
        catch (ProgramExitException exit)
        {
            throw this.PartFailed("the menus part", exit);
        }
    }

    /// <summary>The skill a practice session trains.</summary>
    private enum PracticeSkill
    {
        BreakingIn,
        Driving,
        Cryptography,
        Electronics,
    }

    /// <summary>
    /// One practice session: the menus module starts the practice part for the skill at the given level,
    /// and that part is run; returns the shared session it left behind.
    /// </summary>
    private SharedState Practice(PracticeSkill skill, int level)
    {
        // A practice session always uses the MCGA driver and no sound, whatever the opening chose,
        // because it never runs the opening.
        var shared = new SharedState
        {
            GfxDriver = (sbyte)McgaLetter,
            SndDriver = (sbyte)NoSoundLetter,
        };
        FinalState state = this.LoadMenus();
        state.GMode = (sbyte)McgaLetter;
        // The level goes in unchecked, narrowed to a short.
        state.Diff = (short)level;
        // The menus' random generator is seeded from the world's timer, so two practice sessions
        // at the same level need not play alike.
        state.TheSeed = CovertAction.Presentation.Library.LibraryRandom.SeedRandom(state.Random,
            this._world.Timer);
        Headquarters module = new(state, shared, this._world, this._behaviour);
        // The menus module only names the practice part in NextModule, and RunPart then runs that
        // single part. Whatever NextModule the part leaves behind is not followed, and
        // PartStarting is not fired.
        module.StartPracticeModule((int)skill);
        this.RunPart(shared);
        return shared;
    }
}

/// <summary>The driving practice's outcome.</summary>
/// <param name="Outcome">PckdVar.Value.</param>
/// <param name="Suspicion">PckdVar.Result.</param>
/// <param name="Minutes">Game minutes spent (ElapsedTime).</param>
public readonly record struct ChaseResult(int Outcome, int Suspicion, int Minutes);


/// <summary>The cryptography practice's outcome.</summary>
/// <param name="Solved">Whether PckdVar.Value was set.</param>
/// <param name="Minutes">Game minutes spent (ElapsedTime).</param>
public readonly record struct PracticeResult(bool Solved, int Minutes);
