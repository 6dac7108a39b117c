using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CovertAction.Content;

/// <summary>
/// Runs an animation's program.
/// </summary>
public sealed class PanPlayer
{
    /// <summary>
    /// Sprites are numbered 1 to 50. The array has 51 slots, but slot 0 is never handed out or made
    /// active.
    /// </summary>
    private const int Sprites = 50;
    private const int Registers = 51;
    /// <summary>
    /// Push throws once 256 values are held; Calls, data and return addresses share this one stack.
    /// </summary>
    private const int StackDepth = 256;
    /// <summary>
    /// A sprite's Repeats may nest at most ten deep.
    /// </summary>
    private const int LoopDepth = 10;

    /// <summary>
    /// The image of a sprite that shows none.
    /// </summary>
    private const int NoImage = 255;

    /// <summary>
    /// What no sprite is a child of.
    /// </summary>
    private const int NoParent = -1;

    /// <summary>
    /// The credit a sprite spends on a step.
    /// </summary>
    private const int StepCost = 255;

    private readonly PanFile _file;
    private readonly byte[] _background;

    // The covered part of every row this frame, which is copied back from the
    // background before the next frame is drawn.
    private readonly int[] _coveredFrom, _coveredTo;
    /// <summary>
    /// Sprites, stack, registers, the program pointer and the wait all carry over from frame to
    /// frame.
    /// </summary>
    private Sprite[] _sprites = new Sprite[Sprites + 1];
    private Stack<short> _stack = new();
    private short[] _registers = new short[Registers];
    private int _pc;
    /// <summary>
    /// The frames still to skip before the frame program runs again.
    /// </summary>
    private short _wait;

    /// <summary>
    /// Starts an animation.
    /// </summary>
    /// <param name="file">The animation.</param>
    public PanPlayer(PanFile file)
    {
        _file = file;
        // Two copies: stamped sprites are drawn into _background, and Frame is the one redrawn.
        // Neither is file.Background.
        _background = (byte[])file.Background.Clone();
        Frame = (byte[])file.Background.Clone();
        _coveredFrom = new int[file.Height];
        _coveredTo = new int[file.Height];
        // A row with from = Width and to = -1 has nothing covered, since from > to. Each covered
        // column lowers from or raises to.
        Array.Fill(_coveredFrom, file.Width);
        Array.Fill(_coveredTo, -1);
        // Every slot holds an idle sprite, so no entry is ever null.
        for (var s = 0; s < _sprites.Length; s++) _sprites[s] = new Sprite();
    }

    /// <summary>
    /// Sets a variable of the program.
    /// </summary>
    /// <param name="variable">The variable.</param>
    /// <param name="value">Its value.</param>
    public void SetVariable(int variable, int value) => _registers[Checked(variable, Registers, "variable")] = (short)value;

    /// <summary>
    /// The frame, the animation's width by its height, being redrawn.
    /// </summary>
    public byte[] Frame { get; }

    /// <summary>
    /// Whether the program has ended the animation.
    /// </summary>
    public bool Ended { get; private set; }

    /// <summary>
    /// The animation's FX codes, so far: a sound itself is the caller's to make.
    /// </summary>
    public int SoundRequests { get; private set; }

    /// <summary>
    /// Runs one frame: the program, then every running sprite's motion, and the
    /// frame is redrawn.
    /// </summary>
    /// <returns>Whether the animation is still running.</returns>
    public bool Tick()
    {
        if (Ended) return false;
        // Stamping lasts one frame: the mark is cleared before the program can set it again.
        foreach (Sprite sprite in _sprites) sprite.Stamped = false;
        RunProgram();
        if (Ended) return false;
        // Every sprite steps before any is drawn, so a child is placed by its parent's new
        // position.
        foreach (Sprite sprite in _sprites.Where(s => s.Active)) Step(sprite);
        // The sprites that are stamped into the background go in first of all.
        foreach (Sprite sprite in _sprites.Where(s => s.Active && s.Stamped)) Draw(sprite, _background);
        // This puts back what last frame's sprites and this frame's stamps covered. Stamps were
        // drawn into _background first so that this copy carries them into Frame; the sprites
        // drawn after it are marked for the next frame.
        RestoreCoveredRows();
        // Higher-numbered sprites are drawn over lower ones.
        foreach (Sprite sprite in _sprites.Where(s => s.Active && !s.Stamped))
            Draw(sprite, Frame);
        return true;
    }

    /// <summary>
    /// Runs the frame program, until a wait or the end.
    /// </summary>
    private void RunProgram()
    {
        // A budget, so that a program that never ends its frame is reported
        // rather than hanging.
        const int instructionBudget = 10000;
        for (var run = 0; run < instructionBudget; run++)
        {
            // A Wait of 3 ends this frame at once and skips the program in the next two frames; a
            // Wait of 0 carries straight on.
            if (_wait != 0)
            {
                _wait--;
                return;
            }
            var op = (Op)NextByte();
            switch (op)
            {
                case Op.StartSprite:
                    StartSprite();
                    continue;
                case Op.StopSprite:
                    // Numbers outside 1 to 50 are ignored without a complaint.
                    Sprite ended = SpriteNumbered(Pop());
                    if (ended is not null) ended.Active = false;
                    continue;
                case Op.Wait:
                    _wait = Pop();
                    continue;
                case Op.Sound:
                    // The sound's code is popped and only counted.
                    Pop();
                    SoundRequests++;
                    continue;
                case Op.Stamp:
                    Sprite stamped = SpriteNumbered(Pop());
                    if (stamped is not null) stamped.Stamped = true;
                    continue;
                case Op.Push:
                    // A flag byte, then a word: a register number, checked, or a value pushed as
                    // it is.
                    bool isRegister = NextByte() != 0;
                    short value = (short)Word();
                    Push(isRegister ? _registers[Checked(value, Registers, "register")] : value);
                    continue;
                case Op.Store:
                    short register = (short)Word();
                    short stored = Pop();
                    // A store to a register outside 0 to 50 is dropped, though its value is still
                    // popped.
                    if (register >= 0 && register < Registers) _registers[register] = stored;
                    continue;
                case Op.Duplicate:
                    if (_stack.Count == 0) throw Damaged("an empty stack");
                    Push(_stack.Peek());
                    continue;
                // This range depends on the order of Op, whose places are also the instructions'
                // byte codes.
                case >= Op.Equal and <= Op.Divide:
                {
                    // The value pushed last is the right operand: push 7, push 2, Subtract leaves
                    // 5.
                    short right = Pop(), left = Pop();
                    Push(Calculate(op, left, right));
                    continue;
                }
                case Op.JumpIf:
                {
                    int target = Word();
                    // The target is read before the condition is popped, and any non-zero value
                    // jumps.
                    if (Pop() != 0) _pc = target;
                    continue;
                }
                case Op.Jump:
                    _pc = Word();
                    continue;
                case Op.Rest:
                    // The pointer stays on Rest, so every later frame ends here at once while the
                    // sprites keep moving.
                    _pc--;
                    return;
                case Op.End:
                    Ended = true;
                    return;
                case Op.Return:
                    // Addresses travel as shorts, so the cast brings back those above 32 767.
                    _pc = (ushort)Pop();
                    continue;
                case Op.Call:
                {
                    int target = Word();
                    // The return address is the byte after the Call's target word.
                    Push(_pc);
                    _pc = target;
                    continue;
                }
                default:
                    throw Damaged($"an unknown instruction {(int)op}");
            }
        }
        throw Damaged("a program that never ends its frame");
    }

    /// <summary>
    /// Starts a sprite from seven values on the stack: whether it is untracked, its
    /// speed, where it is, its parent, its number and where its program starts.
    /// </summary>
    private void StartSprite()
    {
        // Values are popped in the reverse of their push order, so the program pushes the start
        // first and the untracked flag last.
        int untracked = Pop(), speed = Pop(), y = Pop(), x = Pop(), parent = Pop(), number = Pop();
        ushort start = (ushort)Pop();
        if (number == -1)
            number = Enumerable.Range(1, Sprites).FirstOrDefault(n => !_sprites[n].Active, Sprites);
        // Any other number outside 1 to 50 drops the start, its values already popped.
        if (number < 1 || number > Sprites) return;
        // A child starts at 0 and keeps its x and y as an offset from its parent, which Draw adds.
        bool ownCoordinates = parent == NoParent;
        // Credit starts at StepCost, so any positive speed steps on the first frame.
        _sprites[number] = new Sprite
        {
            Active = true,
            Parent = parent,
            Untracked = untracked != 0,
            X = (short)(ownCoordinates ? x : 0),
            Y = (short)(ownCoordinates ? y : 0),
            HomeX = (short)x,
            HomeY = (short)y,
            Speed = (short)speed,
            StartSpeed = (short)speed,
            Credit = StepCost,
            Pc = start,
            Start = start,
        };
    }

    /// <summary>
    /// One of the calculations the program makes, between two stack values.
    /// </summary>
    private short Calculate(Op op, int left, int right) => (short)(op switch
    {
        Op.Equal => left == right ? 1 : 0,
        Op.NotEqual => left == right ? 0 : 1,
        Op.Greater => left > right ? 1 : 0,
        Op.Less => left < right ? 1 : 0,
        Op.GreaterOrEqual => left >= right ? 1 : 0,
        Op.LessOrEqual => left <= right ? 1 : 0,
        Op.Add => left + right,
        Op.Subtract => left - right,
        Op.Multiply => left * right,
        _ => right == 0 ? throw Damaged("a division by 0") : left / right,
    });

    /// <summary>
    /// Runs one sprite's program until it shows an image, when its speed lets it
    /// step this frame.
    /// </summary>
    private void Step(Sprite sprite)
    {
        // A paused sprite neither steps nor gains credit.
        if (sprite.Paused) return;
        // The speed is added to the sprite's credit each frame; it steps once that
        // passes 255.
        sprite.Credit += sprite.Speed;
        // At most one step a frame. Speed 128 steps on frames 1, 2, 4, 6 and so on; a speed of 0
        // or less never steps.
        if (sprite.Credit <= StepCost) return;
        sprite.Credit -= StepCost;
        const int instructionBudget = 10000;
        for (var run = 0; run < instructionBudget; run++)
        {
            var op = (SpriteOp)NextByte(sprite);
            switch (op)
            {
                case SpriteOp.Show:
                    // Showing an image ends the sprite's step for this frame.
                    sprite.Image = NextByte(sprite);
                    return;
                case SpriteOp.MoveTo:
                    sprite.X = (short)Word(sprite);
                    sprite.Y = (short)Word(sprite);
                    continue;
                case SpriteOp.MoveBy:
                    sprite.X += (short)Word(sprite);
                    sprite.Y += (short)Word(sprite);
                    continue;
                case SpriteOp.SetSpeed:
                    sprite.Speed = (short)Word(sprite);
                    continue;
                case SpriteOp.ChangeSpeed:
                    sprite.Speed += (short)Word(sprite);
                    continue;
                case SpriteOp.Repeat:
                    if (sprite.Loops.Count == LoopDepth) throw Damaged("loops nested too deep");
                    sprite.Loops.Push((short)Word(sprite));
                    continue;
                case SpriteOp.Loop:
                    // The target is read before the check, so the pointer is already past it.
                    int repeatFrom = Word(sprite);
                    if (sprite.Loops.Count == 0) throw Damaged("a loop's end without its start");
                    // A count of 3 runs the body three times: Loop jumps back twice and falls
                    // through on the third.
                    var left = (short)(sprite.Loops.Pop() - 1);
                    if (left != 0)
                    {
                        sprite.Loops.Push(left);
                        sprite.Pc = (ushort)repeatFrom;
                    }
                    continue;
                case SpriteOp.StartOver:
                    // Back to where the sprite was put down, at the speed it started
                    // with, and to the start of its program.
                    bool ownCoordinates = sprite.Parent == NoParent;
                    sprite.X = ownCoordinates ? sprite.HomeX : (short)0;
                    sprite.Y = ownCoordinates ? sprite.HomeY : (short)0;
                    sprite.Speed = sprite.StartSpeed;
                    sprite.Credit = StepCost;
                    sprite.Pc = sprite.Start;
                    sprite.Loops.Clear();
                    continue;
                case SpriteOp.Rewind:
                    // Unlike StartOver, this keeps the position, speed and credit.
                    sprite.Pc = sprite.Start;
                    sprite.Loops.Clear();
                    continue;
                case SpriteOp.Pause:
                    sprite.Paused = true;
                    return;
                case SpriteOp.Stop:
                    sprite.Active = false;
                    return;
                default:
                    throw Damaged($"an unknown sprite instruction {(int)op}");
            }
        }
        throw Damaged("a sprite program that never shows an image");
    }

    /// <summary>
    /// Stamps a sprite's image into a page, all but its pixels of colour zero.
    /// </summary>
    private void Draw(Sprite sprite, byte[] page)
    {
        if (sprite.Image == NoImage) return;
        // An image number the file lacks stops the whole animation with an exception.
        PictureFile picture = sprite.Image < PanFile.ImagePlaces
            ? _file.Images[sprite.Image] ?? throw Damaged($"image {sprite.Image}, which the file does not have")
            : throw Damaged($"image {sprite.Image}, which the file does not have");
        int x = sprite.X, y = sprite.Y;
        if (sprite.Parent != NoParent)
        {
            // A child stamps onto the parent's image, at its own offset from it.
            Sprite parent = SpriteNumbered(sprite.Parent);
            // A child whose parent is not running is not drawn at all.
            if (parent is null || !parent.Active) return;
            // Own position, plus offset, plus the parent's position: parent at 100, offset 10,
            // moved 5 gives 115. A parent that is itself a child adds only its X, not its offset.
            x += sprite.HomeX + parent.X;
            y += sprite.HomeY + parent.Y;
        }
        // An untracked sprite drawn into Frame leaves no mark, so it stays in the frame until
        // something is drawn over it.
        bool tracksCoveredRows = page == _background || !sprite.Untracked;
        for (var dy = 0; dy < picture.Height; dy++)
        {
            int pageY = y + dy;
            if (pageY < 0 || pageY >= _file.Height) continue;
            // The rows it covers are repainted from the background before the next
            // frame, unless it is an untracked sprite drawn into the frame.
            if (tracksCoveredRows)
            {
                int from = Math.Max(x, 0);
                int to = Math.Min(x + picture.Width - 1, _file.Width - 1);
                if (from <= to)
                {
                    _coveredFrom[pageY] = Math.Min(_coveredFrom[pageY], from);
                    _coveredTo[pageY] = Math.Max(_coveredTo[pageY], to);
                }
            }
            for (var dx = 0; dx < picture.Width; dx++)
            {
                int pageX = x + dx;
                byte colour = picture.Pixels[dy * picture.Width + dx];
                // Colour 0 is transparent, and columns off the page are skipped.
                if (colour != 0 && pageX >= 0 && pageX < _file.Width)
                    page[pageY * _file.Width + pageX] = colour;
            }
        }
    }

    /// <summary>
    /// Puts the covered part of every row back as the background has it, for the
    /// next frame to start from.
    /// </summary>
    private void RestoreCoveredRows()
    {
        for (var y = 0; y < _file.Height; y++)
        {
            if (_coveredFrom[y] <= _coveredTo[y])
            {
                int start = y * _file.Width + _coveredFrom[y];
                Array.Copy(_background, start, Frame, start, _coveredTo[y] - _coveredFrom[y] + 1);
            }
            // The row is marked empty again for the frame being drawn next.
            _coveredFrom[y] = _file.Width;
            _coveredTo[y] = -1;
        }
    }

    /// <summary>
    /// The sprite with a number, whether or not it is running, or none for a
    /// number that is not one.
    /// </summary>
    private Sprite SpriteNumbered(int number) => number is < 1 or > Sprites ? null : _sprites[number];

    /// <summary>
    /// One byte of a sprite's program, moving its pointer past it.
    /// </summary>
    private int NextByte(Sprite sprite)
    {
        // Sprite programs read the same bytes as the frame program, each with a pointer of its
        // own.
        if (sprite.Pc >= _file.Program.Length) throw Damaged("a program that runs past its end");
        return _file.Program[sprite.Pc++];
    }

    /// <summary>
    /// A little-endian word, like <see cref="Word()"/> but for a sprite's own program.
    /// </summary>
    private int Word(Sprite sprite) => NextByte(sprite) | (NextByte(sprite) << 8);

    /// <summary>
    /// One byte of the frame program, moving on past it.
    /// </summary>
    private int NextByte()
    {
        if (_pc >= _file.Program.Length) throw Damaged("a program that runs past its end");
        return _file.Program[_pc++];
    }

    /// <summary>
    /// A little-endian word at the pointer, moving on past it.
    /// </summary>
    private int Word() => NextByte() | (NextByte() << 8);

    /// <summary>
    /// The stack's top value.
    /// </summary>
    private short Pop()
    {
        if (_stack.Count == 0) throw Damaged("an empty stack");
        return _stack.Pop();
    }

    /// <summary>
    /// A value onto the stack.
    /// </summary>
    private void Push(int value)
    {
        if (_stack.Count == StackDepth) throw Damaged("a full stack");
        _stack.Push((short)value);
    }

    /// <summary>
    /// <paramref name="value"/>, or a complaint that a program named a thing that is
    /// not there.
    /// </summary>
    private static int Checked(int value, int count, string what)
    {
        if (value < 0 || value >= count) throw Damaged($"{what} {value}");
        return value;
    }

    /// <summary>
    /// The complaint about a damaged program.
    /// </summary>
    private static InvalidDataException Damaged(string what) =>
        new("the animation's program is damaged: " + what);

    /// <summary>
    /// The frame program's instructions.
    /// </summary>
    private enum Op
    {
        /// <summary>
        /// An instruction's place is its byte code: StartSprite is 0 and Call is 23.
        /// </summary>
        StartSprite, StopSprite, Wait, Sound, Stamp,
        Push, Store, Duplicate,
        Equal, NotEqual, Greater, Less, GreaterOrEqual, LessOrEqual, Add, Subtract, Multiply, Divide,
        JumpIf, Jump, Rest, End, Return, Call,
    }

    /// <summary>
    /// The instructions a sprite's own loop is made out of.
    /// </summary>
    private enum SpriteOp
    {
        Show, MoveTo, MoveBy, SetSpeed, ChangeSpeed, Repeat, Loop, StartOver, Rewind, Pause, Stop,
    }

    /// <summary>
    /// One sprite, of the fifty that a program has rooms for.
    /// </summary>
    private sealed class Sprite
    {
        public bool Active, Paused, Stamped, Untracked;
        /// <summary>
        /// A new sprite shows nothing until its program's first Show.
        /// </summary>
        public int Image = NoImage, Parent = NoParent;
        public short X, Y, HomeX, HomeY, Speed, StartSpeed, Credit;
        public int Pc, Start;
        public readonly Stack<short> Loops = new();
    }
}
