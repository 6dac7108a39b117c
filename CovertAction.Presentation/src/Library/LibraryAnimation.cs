/*
 * Loads a pan animation file into the shared PanEngineState and plays it frame by frame until its
 * scene script ends, its frame budget runs out or the player skips it. LoadPanFile checks the
 * header, then reads the palette, the ports, the background, up to 250 images and the script
 * program. StartAnimation applies the request's overrides and resets the script and sprites, and
 * PlayAnimation calls AnimationStep until it returns nonzero. Each frame runs a stack-based scene
 * script that starts and stops sprites, queues sounds and waits; each active sprite then runs its
 * own small program as its speed credit allows, and stamped sprites are drawn into the work
 * background while the others go onto the page being shown. Reads outside the loaded program,
 * stack, variables, sound queue or image table throw MemoryOverrunException, and unknown opcodes
 * throw InvalidOperationException.
 */
using System;
using CovertAction.Content;
using CovertAction.Core;
using CovertAction.Core.Animation;
using CovertAction.Core.Graphics;
using CovertAction.Core.Shared;
using CovertAction.Msc;

namespace CovertAction.Presentation.Library;

/// <summary>
/// The animation engine.
/// </summary>
public sealed class LibraryAnimation
{
    /// <summary>
    /// Read only for its Status options, where the joystick flag decides whether the joystick
    /// button counts as a skip.
    /// </summary>
    private ILibraryState state;
    /// <summary>
    /// Holds every piece of mutable engine state (ports, sprites, script stack and variables,
    /// timing, page state), so the methods here talk to each other only through it and must run in
    /// the order PlayAnimation uses.
    /// </summary>
    private PanEngineState pan;
    /// <summary>
    /// Supplies the keyboard, the clock, the graphics calls and the optional table of animation
    /// replacements.
    /// </summary>
    private Boundaries world;
    private LibraryOutput output;
    private LibraryInput input;
    private LibraryPictures pictures;
    private readonly OriginalBehaviour behaviour; // what the original does in this pass — Faithful unless another is given

    /// <summary>
    /// Full-screen size, used only for the whole-screen copy made when page flipping is on.
    /// </summary>
    private const int ScreenWidth = 320;
    private const int ScreenHeight = 200;
    /// <summary>
    /// A sprite runs its program in a frame only when its credit exceeds this; each sprite also
    /// starts with this much credit.
    /// </summary>
    private const int StepCost = 255;
    /// <summary>
    /// Passed as the mode argument of OpenResource when LoadPanFile opens the file.
    /// </summary>
    private const int BinaryFile = 32768;

    /// <summary>
    /// The opening instructions of <c>captrd01.pan</c>'s program: push <c>-1</c>, store it in
    /// <c>PanScriptVars[0]</c>.
    /// </summary>
    private static readonly byte[] DossierFirstInstructions = [ 0x05, 0x00, 0xff, 0xff, 0x06, 0x00, 0x00 ];

    public LibraryAnimation
    (
        ILibraryState state, PanEngineState pan, Boundaries world, LibraryOutput output, LibraryInput input,
        LibraryPictures pictures, OriginalBehaviour? behaviourOrNull = null
    )
    {
        this.state = state;
        this.pan = pan;
        this.world = world;
        this.output = output;
        this.input = input;
        this.pictures = pictures;
        // With no behaviour given, the Faithful set is used, so later flag reads always have an
        // object.
        behaviour = behaviourOrNull ?? OriginalBehaviour.Faithful;
    }

    /// <summary>
    /// The whole of a pan animation, from opening the file to its last frame.
    /// </summary>
    public void PlayPanFile(string fileName, int speed, int x, int y)
    {
        var request = pan.PanParams;
        request.File = fileName;
        request.Speed = (short) speed;
        request.X = (short) x;
        request.Y = (short) y;
        // -1 tells StartAnimation to keep the frame length read from the file instead of
        // overriding it.
        request.FrameLength = -1;
        PlayAnimation(request);
    }

    /// <summary>
    /// Writes one of the <c>PanScriptVars</c>.
    /// </summary>
    public void SetScriptVar(int index, int value)
    {
        // The index is not range-checked here. Scripts read these values with Push's variable form
        // and write them with Store.
        pan.ScriptVars[index] = (short) value;
    }

    public void PlaySceneSound(int cue)
    {
        // The cue goes straight to output; script sounds reach here through PlayQueuedSounds at
        // the end of a frame.
        output.DoSound(cue);
    }

    /// <summary>
    /// The animation's own skip sense: from step 3 (<c>AnimationSteps</c> &gt;= 3) any key in the buffer
    /// and, with the joystick option on, the joystick's button.
    /// </summary>
    public bool AnimationSkipPressed()
    {
        // AnimationStep calls this before incrementing AnimationSteps, so the counts seen are 0, 1
        // and 2 on the first three calls and a skip can first succeed on the fourth call.
        bool requested = !world.Input.NoKeyWaiting()
                         || (state.Status.HasFlag(Options.Joystick) && input.JoystickButtonDown(0));
        if (!requested || (ushort)pan.AnimationSteps < 3)
        {
            return false;
        }

        // Faithful leaves the key unread in the buffer.
        if (behaviour.FixAnimationSkipKeyLeftInBuffer && !world.Input.NoKeyWaiting()) input.ReadKey();
        // IgnoreSkip swallows one skip: it is cleared and script variable 6 is set to -1, so the
        // scene script can react to the press while the animation keeps running.
        if (pan.IgnoreSkip != 0)
        {
            pan.IgnoreSkip = 0;
            pan.ScriptVars[6] = -1;
            return false;
        }

        return true;
    }

    public void PlayAnimation(AnimationParams request)
    {
        StartAnimation(request);
        // 0 means keep going, 1 means the script ended or the budget ran out, -1 means skipped;
        // each call is one shown frame.
        while (AnimationStep() == 0)
        {
            // One frame a wrapper call.
        }

        // Runs however the loop ended, so the page state is settled after a skip too.
        StopAnimation();
    }

    public bool StartAnimation(AnimationParams request)
    {
        // Steps are reset before loading so the skip sense counts from this animation's first
        // frame.
        pan.AnimationPtr = request;
        pan.AnimationSteps = 0;
        // On failure PanError says why and none of the settings below are applied.
        if (!LoadPanFile(request.File))
        {
            return false;
        }

        SetAnimationScreen(request.Screen);
        pan.AnimationScreen = request.Screen;
        // In each request field, -1 means keep the value the file or earlier state gave.
        if (request.FrameLength != -1)
        {
            pan.FrameLength = request.FrameLength;
        }

        if (request.X != -1)
        {
            // Both ports move together so the work port keeps the picture port's placement.
            pan.PanPort.XBgn = pan.PanWorkPort.XBgn = request.X;
        }

        if (request.Y != -1)
        {
            pan.PanPort.YBgn = pan.PanWorkPort.YBgn = request.Y;
        }

        if (request.Speed != -1)
        {
            // The budget is Speed × (FrameLength + 19) / FrameLength in 16-bit unsigned
            // arithmetic; for example, Speed 5 with FrameLength 5 gives 5 × 24 / 5 = 24 steps.
            // Products past 65535 wrap.
            pan.FrameBudget = (short) C16.UDiv((ushort) ((ushort) request.Speed * (pan.FrameLength + 19)),
                (ushort) pan.FrameLength);
        }
        else
        {
            // AnimationStep decrements the budget from -1 away from zero, so here only the
            // script's End or a skip ends the animation in practice.
            pan.FrameBudget = -1;
        }

        // The palette comes after the load because the file supplies it. The reset comes last
        // because it points the script at the program just loaded.
        ApplyPanPalette();
        ResetAnimationState();
        return true;
    }

    public int SetAnimationScreen(int screen)
    {
        return pan.AnimationScreen = (short) screen;
    }

    public void StopAnimation()
    {
        pan.AnimationScreen = 0;

        // Only when PageFlipActive reports nonzero and the picture port is on page 0: the saved
        // screen is copied, that page is shown and the page number toggled.
        if (world.Graphics.PageFlipActive(0) != 0 && pan.PanPort.PageNr == 0)
        {
            world.Graphics.CopyRect(pan.PanSavedScreen, 0, 0, ScreenWidth, ScreenHeight, pan.PanScreenCopy, 0, 0);
            world.Graphics.ShowPage(pan.PanPort.PageNr);
            pan.PanPort.PageNr ^= 1;
        }
    }

    public int AnimationStep()
    {
        // A skip returns -1 before a step is counted or a frame run.
        if (AnimationSkipPressed())
        {
            return -1;
        }

        pan.AnimationSteps++;
        // Each WaitFrameTick toggles FrameParity, so the two calls in a step take opposite
        // branches. With parity set on entry, the first call marks the deadline and the second
        // waits for it, which pads the frame's work out to at least FrameLength clock ticks.
        WaitFrameTick();
        int done = RunPanFrames(1);
        WaitFrameTick();
        // With a budget of 24, the 24th step brings it to 0 and returns 1, even if the script is
        // still running.
        pan.FrameBudget--;
        if (pan.FrameBudget == 0)
        {
            done = 1;
        }

        return done;
    }

    public int ResetAnimationState()
    {
        // The script restarts at byte 0 of the loaded program with an empty stack and sound queue,
        // and sprites 1 to 50 are marked inactive.
        InitScript(0);
        ClearSprites();
        world.Graphics.ClearSpanTracking();
        // PageState 2 makes the first EndOfFramePages copy the background in before anything is
        // drawn.
        pan.PageState = 2;
        pan.ScriptDone = false;
        pan.ScriptState = pan.FrameCounter = 0;

        // The first frame is drawn on page 1, the page the picture port was given on loading.
        pan.PanPort.PageNr = 1;
        return 0;
    }

    /// <summary>
    /// n frames.
    /// </summary>
    public int RunPanFrames(int n)
    {
        while (n-- != 0)
        {
            // Stamps last one frame: they are cleared before the script can set new ones.
            ClearSpriteFlags();
            // When the script ends, this returns 1 at once, so that call draws nothing, shows no
            // page and plays no sounds.
            if (RunSceneScript() != 0)
            {
                return 1;
            }

            // The script runs first, so sprites it starts this frame also step in it; stamped
            // sprites are then drawn into the work background.
            StepSprites();
            DrawFlaggedSprites();
            pan.FrameCounter++;
        }

        // After all n frames, the page is restored once, live sprites are drawn once and queued
        // sounds are played once.
        EndOfFramePages();
        DrawSprites();
        PlayQueuedSounds();

        // The frame is published on its back page, and the finished picture replaces the one on show.
        world.Graphics.ShowPage(pan.PanPort.PageNr);
        // Waits for one vertical retrace after showing the page.
        output.WaitVsync(1);

        // The page number toggles only with flipping active; otherwise every frame draws on the
        // same page.
        if (world.Graphics.PageFlipActive(0) != 0)
        {
            pan.PanPort.PageNr ^= 1;
        }

        return 0;
    }

    /// <summary>
    /// On one call sets <c>FrameDeadline</c> one frame length ahead, on the next waits for it;
    /// <c>FrameParity</c> says which.
    /// </summary>
    public void WaitFrameTick()
    {
        // Parity set: the deadline is now plus one frame length.
        if (pan.FrameParity != 0)
        {
            world.Timer.ClockTicks(out int clock);
            pan.FrameDeadline = clock + pan.FrameLength;
        }
        else
        {
            // Parity clear: spins reading the clock until the deadline passes, also stopping if
            // ClockTicks returns true.
            while (!world.Timer.ClockTicks(out int frameClock) && frameClock < pan.FrameDeadline)
            {
            }
        }

        pan.FrameParity ^= 1;
    }

    /// <summary>
    /// On <c>PanHasPalette</c> only.
    /// </summary>
    public void ApplyPanPalette()
    {
        if (pan.PanHasPalette != 0)
        {
            // Entry 0 is forced to 0 every time the palette is applied, whatever the file held
            // there.
            pan.PanPalette[0] = 0;
            world.Graphics.SetPalette(pan.PanPalette);
        }
    }

    public void SubFinal0100Af04()
    {
    }

    public void EndOfFramePages()
    {
        RasterPort picture = pan.PanPort;
        // Width1 and Length1 hold the size minus one, so adding 1 gives pixels; for example,
        // Width1 319 gives 320.
        int width = picture.Width1 + 1;
        int height = picture.Length1 + 1;
        switch (pan.PageState)
        {
            // PageState counts down 2, 1, 0 over the first frames and then stays at 0.
            case 2:
                // Fill the back buffer once at the start of the animation.
                pan.PageState--;
                world.Graphics.CopyRect(pan.PanBackground, 0, 0, width, height, picture, 0, 0);
                world.Graphics.CopyRect(picture, 0, 0, width, height, pan.PanWorkPort, 0, 0);
                break;
            // Second frame: with flipping active, the full screen and the work port are copied in;
            // without it, only the tracked spans are restored.
            case 1:
                pan.PageState--;
                if (world.Graphics.PageFlipActive(0) != 0)
                {
                    world.Graphics.CopyRect(pan.PanSavedScreen, 0, 0, ScreenWidth, ScreenHeight, pan.PanScreenCopy, 0, 0);
                    world.Graphics.CopyRect(pan.PanWorkPort, 0, 0, width, height, picture, 0, 0);
                }
                else
                {
                    world.Graphics.RestoreTrackedSpans(pan.PanWorkPort.PageNr, picture.PageNr);
                }

                break;
            // Every later frame restores the tracked spans from the work port's page onto the
            // picture's page.
            case 0:
                world.Graphics.RestoreTrackedSpans(pan.PanWorkPort.PageNr, picture.PageNr);
                break;
        }
    }

    public void PlayQueuedSounds()
    {
        // Plays from the last sound queued to the first and leaves the count at 0 for the next
        // frame.
        while (pan.SoundQueueCount != 0)
        {
            pan.SoundQueueCount--;
            PlaySceneSound(Queued(pan.SoundQueueCount));
        }
    }

    public int InitScript(int unused)
    {
        pan.ScriptSegment = pan.PanSegment;
        pan.ScriptPc = 0;
        // The chained assignment zeroes the stack pointer and the sound count and returns 0; the
        // parameter is not used.
        return (short) (pan.ScriptSp = (short) (pan.SoundQueueCount = 0));
    }

    /// <summary>
    /// One frame of the animation's script.
    /// </summary>
    public int RunSceneScript()
    {
        // Runs instructions until a Wait, a Rest or an End; one call is one frame of the script.
        while (!pan.ScriptDone)
        {
            // A Wait of n resumes n frames later. For n = 2 set in frame f: 2→1 returns in f, 1→0
            // returns in f+1, and in f+2 the count reads 0, so execution continues. A Wait of 0
            // continues at once.
            if (pan.ScriptState == 1)
            {
                if (pan.ScriptWait-- != 0)
                {
                    return 0;
                }

                pan.ScriptState = 0;
                continue;
            }

            // Any state other than 0 or 1 throws.
            if (pan.ScriptState != 0)
            {
                throw Hangs($"program state {pan.ScriptState}");
            }

            // The opcode is read as a signed byte, so bytes 0x80 to 0xFF become negative and reach
            // the default case.
            pan.ScriptOpcode = (sbyte) ScriptByte(0);
            switch ((Op) pan.ScriptOpcode)
            {
                // Seven stack values feed StartSprite: program offset (pushed first), sprite
                // number, parent, X offset, Y offset, speed and image set (on top). All seven are
                // popped afterwards, whether or not a sprite started.
                case Op.StartSprite:
                    StartSprite();
                    pan.ScriptSp -= 7;
                    pan.ScriptPc++;
                    break;
                case Op.StopSprite:
                    // The sprite number on top is read before it is popped; a number outside 1 to
                    // 50 is ignored but still popped.
                    if (IsSpriteNumber(Stack(-1)))
                    {
                        pan.Sprites[Stack(-1)].Active = false;
                    }

                    pan.ScriptSp--;
                    pan.ScriptPc++;
                    break;
                // The popped count goes into ScriptWait, and state 1 makes the loop's next pass
                // start counting it down in this same frame.
                case Op.Wait:
                    pan.ScriptSp--;
                    pan.ScriptWait = Stack(0);
                    pan.ScriptState = 1;
                    pan.ScriptPc++;
                    break;
                case Op.Sound:
                    pan.ScriptSp--;
                    // The count rises after the store, so a fifth sound in one frame throws in
                    // QueueIndex; PlayQueuedSounds brings the count back to 0.
                    Queue(pan.SoundQueueCount++, Stack(0));
                    pan.ScriptPc++;
                    break;
                case Op.Stamp:
                    if (IsSpriteNumber(Stack(-1)))
                    {
                        pan.Sprites[Stack(-1)].Stamp = true;
                    }

                    pan.ScriptSp--;
                    pan.ScriptPc++;
                    break;
                case Op.Push:
                    // Push is 4 bytes: opcode, a flag byte and a 16-bit word. A nonzero flag makes
                    // the word a variable index, read through ScriptVar. ScriptWait serves only as
                    // scratch here.
                    pan.ScriptWait = ScriptWord(2);
                    if (ScriptByte(1) != 0)
                    {
                        pan.ScriptWait = ScriptVar(pan.ScriptWait);
                    }

                    pan.ScriptSp++;
                    SetStack(-1, pan.ScriptWait);
                    pan.ScriptPc += 4;
                    break;
                // The value is popped and written to the variable named by the word after the
                // opcode; indices outside 0 to 50 drop the value, but the pop still happens.
                case Op.Store:
                    pan.ScriptSp--;
                    pan.ScriptWait = ScriptWord(1);
                    if (pan.ScriptWait is >= 0 and < 51)
                    {
                        pan.ScriptVars[pan.ScriptWait] = Stack(0);
                    }

                    pan.ScriptPc += 3;
                    break;
                // After ScriptSp++, the old top sits at -2, so this pushes a copy of it.
                case Op.Duplicate:
                    pan.ScriptSp++;
                    SetStack(-1, Stack(-2));
                    pan.ScriptPc++;
                    break;
                // The left operand is second from the top and the right is the top; the result
                // replaces both. For example, pushing 7 then 2 and running Subtract leaves 5.
                // Comparisons leave 1 or 0.
                case Op.Equal: case Op.NotEqual: case Op.Greater: case Op.Less: case Op.GreaterOrEqual:
                case Op.LessOrEqual: case Op.Add: case Op.Subtract: case Op.Multiply: case Op.Divide:
                    pan.ScriptSp--;
                    SetStack(-1, Calculate((Op) pan.ScriptOpcode, Stack(-1), Stack(0)));
                    pan.ScriptPc++;
                    break;
                // The condition is popped: nonzero jumps to the word target, zero steps past the
                // 3-byte instruction.
                case Op.JumpIf:
                    pan.ScriptSp--;
                    pan.ScriptPc = Stack(0) == 0 ? (ushort) (pan.ScriptPc + 3) : (ushort) ScriptWord(1);
                    break;
                case Op.Jump:
                    pan.ScriptPc = (ushort) ScriptWord(1);
                    break;
                // Rest returns without advancing ScriptPc, so every later frame stops here again.
                // Sprites keep running, and only the budget or a skip ends the animation.
                case Op.Rest:
                    return 0;
                // The loop then exits and returns 1. Later calls return 1 at once, because
                // ScriptDone stays set until ResetAnimationState.
                case Op.End:
                    pan.ScriptDone = true;
                    break;
                // Call pushes the address just past its 3-byte instruction, and Return pops it
                // back into ScriptPc. Calls share the value stack, so a subroutine must leave the
                // stack as it found it.
                case Op.Call:
                    pan.ScriptSp++;
                    SetStack(-1, (short) (pan.ScriptPc + 3));
                    pan.ScriptPc = (ushort) ScriptWord(1);
                    break;
                case Op.Return:
                    pan.ScriptSp--;
                    pan.ScriptPc = (ushort) Stack(0);
                    break;
                // Opcodes above 23 or below 0 throw.
                default:
                    throw Hangs($"instruction {pan.ScriptOpcode} of the animation's program");
            }
        }

        return 1;
    }

    /// <summary>
    /// Starting a sprite from the script (opcode 0). Its sprite number means "the lowest free one" on
    /// <c>-1</c>; any other number out of range fails silently.
    /// </summary>
    private void StartSprite()
    {
        // -1 is replaced in its stack slot by the lowest free sprite number, so InitSprite sees a
        // real number.
        if (Stack(-6) == -1)
        {
            SetStack(-6, (short) FindFreeSprite());
        }

        // Numbers outside 1 to 50 start nothing, and the caller still pops all seven values.
        if (IsSpriteNumber(Stack(-6)))
        {
            InitSprite(Stack(-6), Stack(-7), Stack(-5), Stack(-4), Stack(-3), Stack(-2), Stack(-1));
        }
    }

    /// <summary>
    /// A pan script's calculator instructions: comparisons and arithmetic.
    /// </summary>
    private static short Calculate(Op op, short left, short right)
    {
        // Add, Subtract and Multiply are truncated to 16 bits, so 30000 + 30000 gives -5536;
        // Divide goes through C16.Div.
        return op switch
        {
            Op.Equal => (short) (left == right ? 1 : 0),
            Op.NotEqual => (short) (left != right ? 1 : 0),
            Op.Greater => (short) (left > right ? 1 : 0),
            Op.Less => (short) (left < right ? 1 : 0),
            Op.GreaterOrEqual => (short) (left >= right ? 1 : 0),
            Op.LessOrEqual => (short) (left <= right ? 1 : 0),
            Op.Add => (short) (left + right),
            Op.Subtract => (short) (left - right),
            Op.Multiply => (short) (right * left),
            _ => C16.Div(left, right)
        };
    }

    private static bool IsSpriteNumber(int number)
    {
        // Scripts address sprites 1 to 50; array slot 0 is never reached through a script number.
        return number is > 0 and <= 50;
    }

    /// <summary>
    /// Ranges over <c>PanSprite[1..50]</c>; with none free it returns 50.
    /// </summary>
    public int FindFreeSprite()
    {
        for (int i = 1; i <= 50; i++)
        {
            if (!pan.Sprites[i].Active)
            {
                return i;
            }
        }

        // With all 50 active this returns 50, so a new sprite takes over sprite 50.
        return 50;
    }

    public void ClearSprites()
    {
        // Slot 0 is not touched.
        for (int i = 1; i <= 50; i++)
        {
            pan.Sprites[i].Active = false;
        }
    }

    public void InitSprite(int sprite, int programOffset, int parent, int offsetX, int offsetY, int speed, int imageSet)
    {
        PanSprite the = pan.Sprites[sprite];
        the.Active = true;
        the.Stamp = false;
        // The parent is stored minus one; SpriteScreenPos adds 1 back to index Sprites, so the
        // script's parent value is a sprite number.
        the.Parent = (short) (parent - 1);
        the.OffsetX = (short) offsetX;
        the.OffsetY = (short) offsetY;
        bool onStage = the.Parent == PanSprite.NoParent;

        // A sprite with its own position on the stage starts there; a child starts at its offset, which its
        // parent newly adds.
        the.X = onStage ? the.OffsetX : (short) 0;
        the.Y = onStage ? the.OffsetY : (short) 0;
        // StartSpeed is kept so StartOver can restore the speed.
        the.Speed = the.StartSpeed = (short) speed;
        // Starting at StepCost means any positive speed lets the sprite step in its first frame.
        the.Credit = StepCost;
        the.LoopDepth = 0;
        the.ProgramStart = (ushort) programOffset;
        // The image-set argument lands in Untracked; nonzero makes DrawSprite use
        // DrawImageUntracked.
        the.Untracked = (short) imageSet;
        the.Pc = the.ProgramStart;
        // Sprite programs are read from the same loaded program as the scene script.
        the.PcSegment = pan.PanSegment;
    }

    /// <summary>
    /// The animation's physics for one frame, in <c>PanSprite</c> order.
    /// </summary>
    public void StepSprites()
    {
        // Index i steps sprite i+1, so 0 to 49 covers sprites 1 to 50 in number order.
        for (int i = 0; i < 50; i++)
        {
            StepSprite(i);
        }
    }

    public void DrawFlaggedSprites()
    {
        // x and y persist across the loop, so a stamped child whose parent is inactive is drawn at
        // the previous stamped sprite's place; with none before it, Position throws.
        int? x = null;
        int? y = null;
        for (int i = 0; i < 50; i++)
        {
            PanSprite the = pan.Sprites[i + 1];
            if (!the.Active || !the.Stamp)
            {
                continue;
            }

            SpriteScreenPos(i, ref x, ref y);
            // Drawn into the work port, which later frames copy from, so a stamp stays in the
            // background.
            world.Graphics.DrawImageToBackground(pan.PanWorkPort, Position(x), Position(y), ImageOf(the));
        }
    }

    /// <summary>
    /// Index i is <c>PanSprite[i+1]</c>.
    /// </summary>
    public void DrawSprites()
    {
        for (int i = 0; i < 50; i++)
        {
            if (pan.Sprites[i + 1].Active)
            {
                DrawSprite(i);
            }
        }
    }

    public void DrawSprite(int i)
    {
        PanSprite the = pan.Sprites[i + 1];
        // Image 255 means nothing to show; stamped sprites were already drawn into the background.
        if (the.Image == 255 || the.Stamp)
        {
            return;
        }

        // These start null on each call, so a child whose parent is inactive throws in Position.
        int? x = null;
        int? y = null;
        SpriteScreenPos(i, ref x, ref y);
        if (the.Untracked != 0)
        {
            world.Graphics.DrawImageUntracked(pan.PanPort, Position(x), Position(y), ImageOf(the));
            return;
        }

        world.Graphics.DrawImageTracked(pan.PanPort, Position(x), Position(y), ImageOf(the));
    }

    public void ClearSpriteFlags()
    {
        for (int i = 1; i <= 50; i++)
        {
            PanSprite the = pan.Sprites[i];
            // Only active sprites lose their stamp here; InitSprite clears the stamp when a slot
            // is reused.
            if (the.Active && the.Stamp)
            {
                the.Stamp = false;
            }
        }
    }

    /// <summary>
    /// The absolute screen place of the sprite with array index <c>sprite</c> (<c>PanSprite[sprite+1]</c>).
    /// </summary>
    public void SpriteScreenPos(int sprite, ref int? x, ref int? y)
    {
        PanSprite the = pan.Sprites[sprite + 1];
        // A sprite without a parent uses its own X and Y as screen coordinates.
        if (the.Parent == PanSprite.NoParent)
        {
            x = the.X;
            y = the.Y;
        }
        else if (the.Parent + 1 > 0)
        {
            if (the.Parent >= 50)
            {
                throw new MemoryOverrunException(
                    $"a sprite's parent is number {the.Parent + 1}; the original reads what lies behind its {50} sprites");
            }

            PanSprite parent = pan.Sprites[the.Parent + 1];
            if (!parent.Active)
            {
                return; // x and y are left as they were
            }

            // A child is placed at parent X + own OffsetX + own X; for example, 100 + 10 + 5 gives
            // 115. The parent's own X is used, not its screen place, so a grandparent does not
            // move the child. The sum is truncated to 16 bits.
            x = (short) (parent.X + the.OffsetX + the.X);
            y = (short) (parent.Y + the.OffsetY + the.Y);
        }
    }

    /// <summary>
    /// The sprite's physics for one frame: its speed credit, the image it shows, and every instruction of
    /// its program up to its next pause or stop.
    /// </summary>
    public void StepSprite(int i)
    {
        PanSprite the = pan.Sprites[i + 1];
        if (!the.Active)
        {
            return;
        }

        // With speed 128, the credit goes 255→383, steps and leaves 128, then 256 steps and leaves
        // 1, then 129 does not step, so the sprite steps about every other frame. Speed 0 never
        // steps, and at most one step happens per frame.
        the.Credit += the.Speed;
        if (the.Credit <= StepCost)
        {
            return;
        }

        the.Credit -= StepCost;
        // Moves and speed changes run on within the same step; only Show, Pause or Stop end it.
        while (true)
        {
            var op = (SpriteOp) (sbyte) SpriteByte(the, 0);
            switch (op)
            {
                // Pause leaves Pc unchanged, so each later step stops here again and the sprite
                // keeps its place and image.
                case SpriteOp.Pause:
                    return;
                case SpriteOp.Stop:
                    the.Active = false;
                    return;
                // Show ends the step after setting the image, so a sprite changes image at most
                // once per step.
                case SpriteOp.Show:
                    the.Image = SpriteByte(the, 1);
                    the.Pc += 2;
                    return;
                case SpriteOp.MoveTo:
                    the.X = SpriteWord(the, 1);
                    the.Y = SpriteWord(the, 3);
                    the.Pc += 5;
                    break;
                case SpriteOp.MoveBy:
                    the.X += SpriteWord(the, 1);
                    the.Y += SpriteWord(the, 3);
                    the.Pc += 5;
                    break;
                case SpriteOp.SetSpeed:
                    the.Speed = SpriteWord(the, 1);
                    the.Pc += 3;
                    break;
                case SpriteOp.ChangeSpeed:
                    the.Speed += SpriteWord(the, 1);
                    the.Pc += 3;
                    break;
                case SpriteOp.Repeat:
                    // Up to 10 loops may be open at once; opening an eleventh throws.
                    if (the.LoopDepth is < 0 or >= 10)
                    {
                        throw new MemoryOverrunException(
                            $"a sprite's program opens loop {the.LoopDepth + 1}; the original has room for {10}");
                    }

                    the.LoopCounters[the.LoopDepth++] = SpriteWord(the, 1);
                    the.Pc += 3;
                    break;
                // The innermost counter is decremented: nonzero jumps back to the word target,
                // zero closes the loop. Repeat 3 runs its body 3 times (3→2 jump, 2→1 jump, 1→0
                // fall through).
                case SpriteOp.Loop when the.LoopDepth is >= 1 and <= 10:
                    if (--the.LoopCounters[the.LoopDepth - 1] != 0)
                    {
                        the.Pc = (ushort) SpriteWord(the, 1);
                    }
                    else
                    {
                        the.LoopDepth--;
                        the.Pc += 3;
                    }

                    break;
                // Reached only when no loop is open.
                case SpriteOp.Loop:
                    throw new MemoryOverrunException(
                        "a sprite's program ends a loop it has not opened; the original counts in the word before its loop counters");
                // Resets position, speed, credit and loops as InitSprite did; Rewind below keeps
                // position and speed.
                case SpriteOp.StartOver:
                    the.X = the.Parent == PanSprite.NoParent ? the.OffsetX : (short) 0;
                    the.Y = the.Parent == PanSprite.NoParent ? the.OffsetY : (short) 0;
                    the.Speed = the.StartSpeed;
                    the.Credit = StepCost;
                    the.LoopDepth = 0;
                    the.Pc = the.ProgramStart;
                    break;
                case SpriteOp.Rewind:
                    the.LoopDepth = 0;
                    the.Pc = the.ProgramStart;
                    break;
                default:
                    throw Hangs($"instruction {(int) op} of a sprite's program");
            }
        }
    }

    /// <summary>
    /// Returns like its Pascal self: <c>false</c> with <c>PanError</c> set, leaving it to
    /// <c>StartAnimation</c>'s caller to report.
    /// </summary>
    public bool LoadPanFile(string fileName)
    {
        // The handle lives in pan and is closed on every return path below.
        pan.PanHandle = (short) pictures.OpenResource(fileName, BinaryFile);
        byte[] file = pictures.ReadToEnd(pan.PanHandle);
        if (!ReadPanHeader(file))
        {
            pictures.CloseResource(pan.PanHandle);
            return false;
        }

        PanFile panFile = PanFile.Read(file);
        // A replacement found by file name may substitute the parsed file; the header checks above
        // ran on the bytes read from the file.
        panFile = world.AnimationReplacements?.Find(fileName, panFile) ?? panFile;
        ReadPanPaletteHeader(panFile);
        ReadPanPortRecord(panFile);
        ReadPanBackground(panFile);
        // Image or script failures leave PanError at 0.
        if (!ReadPanImages(panFile) || !ReadPanScript(panFile))
        {
            pictures.CloseResource(pan.PanHandle);
            return false;
        }

        pictures.CloseResource(pan.PanHandle);
        // The patch is applied to the freshly cloned program, so each load starts again from the
        // file's bytes.
        if (behaviour.CutContent.CapturedDossier)
        {
            FreeTheDossiersSexVariable(fileName);
        }

        return true;
    }

    /// <summary>
    /// In <c>captrd01.pan</c>, whose program opens by storing <c>-1</c> into
    /// <see cref="PanEngineState.ScriptVars"/>[<c>0</c>], makes it store <c>1</c> instead while that
    /// variable is already <c>1</c>.
    /// </summary>
    private void FreeTheDossiersSexVariable(string fileName)
    {
        // Only for a name ending in captrd01.pan whose loaded program begins with exactly these
        // bytes; any other program is left alone.
        if (!fileName.EndsWith("captrd01.pan", StringComparison.OrdinalIgnoreCase) || pan.PanSegment is not { } program ||
            program.Length < DossierFirstInstructions.Length ||
            !program.AsSpan(0, DossierFirstInstructions.Length).SequenceEqual(DossierFirstInstructions))
        {
            return;
        }

        // Only when variable 0 already holds 1; otherwise the program stores -1 as the file has
        // it.
        if (pan.ScriptVars[0] == 1)
        {
            // Bytes 2 and 3 are the low and high bytes of the word Push reads with ScriptWord(2),
            // so the pushed value becomes 1.
            program[2] = 1;
            program[3] = 0;
        }
    }

    /// <summary>
    /// Checks the file's magic and version; <c>PanError</c> says which one failed.
    /// </summary>
    public bool ReadPanHeader(ReadOnlySpan<byte> file)
    {
        // A file under six bytes throws instead of returning false.
        if (file.Length < 6)
        {
            throw new MemoryOverrunException(
                "the animation file ends inside its first six bytes; the original reads on with what its buffer held");
        }

        // Four bytes read as Latin-1 and cut at the first NUL, so a shorter magic padded with
        // zeros still compares equal.
        string magic = System.Text.Encoding.Latin1.GetString(file.Slice(0, 4));
        int end = magic.IndexOf('\0');
        pan.PanFileMagic = end < 0 ? magic : magic.Substring(0, end);
        // Byte 4 is the version and byte 5 the packed flag; the packed flag is stored but not
        // checked here.
        pan.PanFileVersion = file[4];
        pan.PanPacked = file[5];
        // The magic is checked first: PanError 1 for the magic, 2 for the version.
        if (pan.PanMagic != pan.PanFileMagic)
        {
            pan.PanError = 1;
            return false;
        }

        if (pan.PanFileVersion != pan.PanVersion)
        {
            pan.PanError = 2;
            return false;
        }

        return true;
    }

    public void ReadPanPaletteHeader(PanFile file)
    {
        // Only the low byte is replaced and the high byte kept; for example, 0x0100 with a palette
        // becomes 0x0101.
        pan.PanHasPalette = (short) ((pan.PanHasPalette & ~0xff) | (file.HasPalette ? 1 : 0));
        if (file.HasPalette)
        {
            pan.PanPaletteType = (short) ((pan.PanPaletteType & ~0xff) | file.PaletteKind);
            file.PaletteBlock.CopyTo(pan.PanPalette, 0);
        }
    }

    public void ReadPanPortRecord(PanFile file)
    {
        RasterPort picture = pan.PanPort;
        // The picture port uses page 1 and the work port page 2; the place comes from the file.
        picture.PageNr = 1;
        picture.XBgn = (short) file.X;
        picture.YBgn = (short) file.Y;
        // Sizes are stored minus one, as EndOfFramePages expects.
        picture.Width1 = (short) (file.Width - 1);
        picture.Length1 = (short) (file.Height - 1);
        // StartAnimation may override this afterwards when the request gives a frame length.
        pan.FrameLength = (short) file.FrameLength;

        // The work port takes the picture port's geometry, draw mode, pens and font, but its own
        // page.
        RasterPort work = pan.PanWorkPort;
        (work.XBgn, work.YBgn, work.Width1, work.Length1, work.DrawMode, work.APen, work.BPen, work.FontNr) =
        (
            picture.XBgn, picture.YBgn, picture.Width1, picture.Length1, picture.DrawMode, picture.APen, picture.BPen,
            picture.FontNr
        );
        work.PageNr = 2;
    }

    public void ReadPanBackground(PanFile file)
    {
        // Kind 1 writes a picture into the work page, kind 2 fills it with one colour, and any
        // other kind leaves the page untouched.
        switch (file.BackgroundKind)
        {
            case 1:
                ReadPanPictureToPage(file.BackgroundPicture, pan.PanWorkPort.PageNr);
                break;
            case 2:
                world.Graphics.FillPage(pan.PanWorkPort.PageNr, file.BackgroundColour);
                break;
        }
    }

    /// <summary>
    /// One image at a time into <c>SpriteImages[0..249]</c>.
    /// </summary>
    public bool ReadPanImages(PanFile file)
    {
        bool fits = true;
        // If image cutting cannot begin, this returns false without clearing any slot or calling
        // EndImageCuts.
        if (!world.Graphics.BeginImageCuts())
        {
            return false;
        }

        for (int i = 0; i < 250; i++)
        {
            // Each slot is cleared before loading, so images the file lacks stay null.
            pan.SpriteImages[i] = null;
            {
                if (file.Images[i] is { } picture)
                {
                    pan.SpriteImages[i] = ReadPanImage(picture);
                    // The first image that fails to build stops the loop; slots after it keep what
                    // they held.
                    if (pan.SpriteImages[i] is null)
                    {
                        pan.PanError = 0;
                        fits = false;
                        break;
                    }
                }
            }
        }

        // Runs after a full pass or a break alike.
        world.Graphics.EndImageCuts();
        return fits;
    }

    public bool ReadPanScript(PanFile file)
    {
        // Free image memory is compared with the program length divided by 16; for example, a
        // 4000-byte program needs 250. The free amount is read as unsigned 16-bit.
        if ((ushort) world.Graphics.ImageMemoryFree() < file.Program.Length / 16)
        {
            pan.PanError = 0;
            return false;
        }

        // The clone means patches to PanSegment leave the parsed file unchanged.
        pan.PanSegment = (byte[]) file.Program.Clone();
        return true;
    }

    public void ReadPanPictureToPage(PictureFile picture, int page)
    {
        // Pixels are row-major, Width bytes per row; each row goes through the buffer to the page
        // at column 0.
        byte[] row = new byte[picture.Width];
        for (int y = 0; y < picture.Height; y++)
        {
            picture.Pixels.AsSpan(y * picture.Width, picture.Width).CopyTo(row);
            world.Graphics.PutPicLine(row, page, y, 0, picture.Width);
        }
    }

    public Image ReadPanImage(PictureFile picture)
    {
        // Begin, then one AddImageRow per row, then Finish; ReadPanImages treats a null result as
        // failure.
        world.Graphics.BeginImageBuild(picture.Width, picture.Height);
        byte[] row = new byte[picture.Width];
        for (int y = 0; y < picture.Height; y++)
        {
            picture.Pixels.AsSpan(y * picture.Width, picture.Width).CopyTo(row);
            world.Graphics.AddImageRow(row);
        }

        return world.Graphics.FinishImageBuild();
    }

    private byte ScriptByte(int ahead)
    {
        // The address pc + ahead is truncated to 16 bits before the checked read.
        return ProgramByte(pan.ScriptSegment, (ushort) (pan.ScriptPc + ahead));
    }

    private short ScriptWord(int ahead)
    {
        // Little-endian: the low byte comes first, so bytes 0x34 then 0x12 give 0x1234.
        return (short) (ScriptByte(ahead) | (ScriptByte(ahead + 1) << 8));
    }

    private static byte SpriteByte(PanSprite sprite, int ahead)
    {
        return ProgramByte(sprite.PcSegment, (ushort) (sprite.Pc + ahead));
    }

    private static short SpriteWord(PanSprite sprite, int ahead)
    {
        return (short) (SpriteByte(sprite, ahead) | (SpriteByte(sprite, ahead + 1) << 8));
    }

    /// <summary>
    /// A checked read of a program's own bytes — past its end there is no program to read.
    /// </summary>
    private static byte ProgramByte(byte[] program, int at)
    {
        // A null program or an address past its end throws; the address cannot be negative, as
        // callers pass 16-bit unsigned values.
        if (program == null || at >= program.Length)
        {
            throw new MemoryOverrunException(
                $"the animation's program is read at byte {at}, outside what was loaded; the original reads whatever memory lies there");
        }

        return program[at];
    }

    /// <summary>
    /// <see cref="PanEngineState.ScriptStack"/> and its pointer, checked on every use: leaving the
    /// 1000-number stack stops the engine, where the original reads past its end.
    /// </summary>
    private short Stack(int fromTop)
    {
        // ScriptSp counts filled slots: the top is at fromTop -1, and a value just popped by
        // ScriptSp-- is read at 0.
        return pan.ScriptStack[StackIndex(fromTop)];
    }

    private void SetStack(int fromTop, short value)
    {
        pan.ScriptStack[StackIndex(fromTop)] = value;
    }

    private int StackIndex(int fromTop)
    {
        int at = pan.ScriptSp + fromTop;
        if (at is < 0 or >= 1000)
        {
            throw new MemoryOverrunException(
                $"the animation's program uses place {at} of its stack of {1000} numbers; the original reads and writes what lies beside the stack");
        }

        return at;
    }

    /// <summary>
    /// <c>PanScriptVars[index]</c>, checked: outside its 51 variables the original reads whatever lies next
    /// in memory, which this engine has no faithful copy of, so it stops instead.
    /// </summary>
    private short ScriptVar(int index)
    {
        if (index is < 0 or >= 51)
        {
            throw new MemoryOverrunException(
                $"the animation's program reads its variable {index}; the original has {51} and reads what lies beside them");
        }

        return pan.ScriptVars[index];
    }

    /// <summary>
    /// <see cref="PanEngineState.SoundQueue"/> likewise: the index is checked, and a fifth sound queued
    /// in a frame leaves the array.
    /// </summary>
    private short Queued(int index)
    {
        return pan.SoundQueue[QueueIndex(index)];
    }

    private void Queue(int index, short sound)
    {
        pan.SoundQueue[QueueIndex(index)] = sound;
    }

    private static int QueueIndex(int index)
    {
        // Four sounds fit in one frame, at indices 0 to 3.
        if (index is < 0 or >= 4)
        {
            throw new MemoryOverrunException(
                $"the animation's program asks for sound {index + 1} in one frame; the original has room for {4} and writes over the sprites behind them");
        }

        return index;
    }

    /// <summary>
    /// <c>PanSpriteImages[image]</c> at drawing — an image number of 250 or more names a thing that is not
    /// there.
    /// </summary>
    private Image ImageOf(PanSprite sprite)
    {
        // Images 250 to 254 throw here; 255 is filtered out earlier in DrawSprite but not in
        // DrawFlaggedSprites.
        if (sprite.Image >= 250)
        {
            throw new MemoryOverrunException(
                $"a sprite shows image {sprite.Image}; the original has {250} and takes what lies behind them for an image");
        }

        return pan.SpriteImages[sprite.Image];
    }

    private static int Position(int? place)
    {
        // A null place means no position was ever set for this draw.
        return place ?? throw new UninitialisedReadException(
            "the place of a sprite whose parent is not on the stage, before any sprite was placed in this pass");
    }

    /// <summary>
    /// Where the original animation engine hangs, this one stops with an exception.
    /// </summary>
    private static InvalidOperationException Hangs(string what)
    {
        // Only builds the exception; callers throw it.
        return new InvalidOperationException(
            $"the animation player meets {what}, on which the original hangs");
    }

    /// <summary>
    /// Values run from 0 in this order and equal the opcode bytes, from StartSprite 0 to Call 23.
    /// </summary>
    private enum Op
    {
        StartSprite, StopSprite, Wait, Sound, Stamp, Push, Store, Duplicate, Equal, NotEqual, Greater, Less,
        GreaterOrEqual, LessOrEqual, Add, Subtract, Multiply, Divide, JumpIf, Jump, Rest, End, Return, Call
    }

    /// <summary>
    /// Values run from Show 0 to Stop 10 and equal the sprite program's opcode bytes.
    /// </summary>
    private enum SpriteOp
    {
        Show, MoveTo, MoveBy, SetSpeed, ChangeSpeed, Repeat, Loop, StartOver, Rewind, Pause, Stop
    }
}
