namespace CovertAction.Content;

/// <summary>
/// Converts the pan program between its two forms and compares two programs. A program is the main
/// program followed directly by the sprite programs that its starts name.
/// </summary>
public static class AmigaPanProgram
{
    // The instructions of the Pan program, and of the sprite programs it starts.
    private const int Push = 5, Store = 6, JumpIf = 18, Jump = 19, Rest = 20, Call = 23;
    private const int StartSprite = 0;
    /// <summary>
    /// Sprite instruction numbers are counted apart from the main ones, so 0 is a start in the main
    /// program and a show in a sprite program. Numbers 7 to 9 take no operands and, like a stop,
    /// end a sprite program.
    /// </summary>
    private const int SpriteShow = 0, SpriteMoveTo = 1, SpriteMoveBy = 2,
                      SpriteSetSpeed = 3, SpriteChangeSpeed = 4, SpriteRepeat = 5,
                      SpriteLoop = 6, SpriteStop = 10;
    /// <summary>
    /// Any main number at or above MainOps is rejected. A start takes seven pushed values, and the
    /// seventh back holds its sprite program's address.
    /// </summary>
    private const int MainOps = 24, StartValues = 7;

    /// <summary>
    /// Translates the animation's program from the Amiga's form to the PC's. The changes are
    /// a little-endian word for a big-endian one of the same value, a byte for an instruction's
    /// number, a push's flag and an image, and every address moved to where its instruction
    /// now is.
    /// </summary>
    public static byte[] ToPcProgram(ReadOnlySpan<byte> amiga)
    {
        try
        {
            var (main, sprites) = Decode(amiga);
            // The first pass maps each instruction's Amiga address to its PC address. The second
            // pass writes in the same order, so every size used here must match what is written
            // there. For example, a push takes 6 bytes on the Amiga and 4 on the PC, so an
            // instruction after one push moves from 6 to 4.
            Dictionary<int, int> moved = new();
            int size = 0;
            foreach (var instruction in main) { moved[instruction.At] = size; size += MainSize(instruction.Op); }
            foreach (var instruction in sprites) { moved[instruction.At] = size; size += SpriteSize(instruction.Op); }
            // When a sprite program is started, the length is rounded up to 16 bytes, e.g. 37 to 48.
            // The zero padding then reads back as shows of image 0, which the decoder drops.
            var program = new byte[main.Any(instruction => instruction.Op == StartSprite) ? (size + 15) & ~15 : size];
            // The open pushes, for the addresses they tell of.
            List<int> pushes = new();
            int at = 0;
            foreach (var instruction in main)
            {
                program[at++] = (byte)instruction.Op;
                switch (instruction.Op)
                {
                    case Push:
                        // This records the flag's position, so the push's word starts one byte
                        // past it.
                        pushes.Add(at);
                        program[at++] = (byte)instruction.Flag;
                        PutWord(program, ref at, instruction.Value);
                        break;
                    case Store:
                        PutWord(program, ref at, instruction.Value);
                        break;
                    case JumpIf or Jump or Call:
                        PutWord(program, ref at, Moved(moved, instruction.Value));
                        break;
                    case StartSprite:
                        // The seventh push back has already been written with the Amiga address of
                        // the sprite's program. It is read back and replaced by that program's PC
                        // address. Decode has checked that seven pushes exist.
                        int starting = pushes[^StartValues];
                        short address = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(program.AsSpan(starting + 1));
                        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(program.AsSpan(starting + 1), (short)Moved(moved, address));
                        break;
                }
            }
            foreach (var instruction in sprites)
            {
                program[at++] = (byte)instruction.Op;
                switch (instruction.Op)
                {
                    case SpriteShow:
                        // The PC holds the image in a byte, so a larger one cannot be written.
                        if (instruction.First is < 0 or > 255) throw new InvalidDataException($"a sprite shows image {instruction.First}");
                        program[at++] = (byte)instruction.First; // one byte on the PC, a word on the Amiga
                        break;
                    case SpriteMoveTo or SpriteMoveBy:
                        PutWord(program, ref at, instruction.First);
                        PutWord(program, ref at, instruction.Second);
                        break;
                    case SpriteSetSpeed or SpriteChangeSpeed or SpriteRepeat:
                        PutWord(program, ref at, instruction.First);
                        break;
                    case SpriteLoop:
                        PutWord(program, ref at, Moved(moved, instruction.First));
                        break;
                }
            }
            return program;
        }
        catch (Exception exception) when (exception is IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            // Reading or writing past the end of a buffer shows up as an index or range error, and
            // is reported as bad data.
            throw new InvalidDataException("the animation's program ends inside an instruction", exception);
        }
    }

    /// <summary>
    /// Only an address where an instruction starts has a place in the PC form.
    /// </summary>
    private static int Moved(Dictionary<int, int> moved, int address) =>
        moved.TryGetValue(address, out int result)
            ? result
            : throw new InvalidDataException($"the address {address} of the animation's program is not the start of an instruction");

    private static void PutWord(byte[] program, ref int at, int value) { System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(program.AsSpan(at), (short)value); at += 2; }

    /// <summary>
    /// PC sizes are one byte for the number plus the operands, e.g. a push is 1 + 1 flag + 2 value
    /// = 4.
    /// </summary>
    private static int MainSize(int op) => op switch { Push => 4, Store or JumpIf or Jump or Call => 3, _ => 1 };

    private static int SpriteSize(int op) => op switch { SpriteShow => 2, SpriteSetSpeed or SpriteChangeSpeed or SpriteRepeat or SpriteLoop => 3, SpriteMoveTo or SpriteMoveBy => 5, _ => 1 };

    /// <summary>Why the two programs are not one program in two forms, or null when they are.</summary>
    public static string? SameInstructions(ReadOnlySpan<byte> amiga, ReadOnlySpan<byte> pc)
    {
        try
        {
            // Each program is decoded in its own form. Both are then compared in a form that does
            // not depend on addresses.
            var amigaInstructions = Normalised(Decode(amiga));
            var pcInstructions = Normalised(Decode(pc, amigaForm: false));
            // The common run is compared first, so a shorter program reports its first differing
            // instruction before the difference in count.
            int length = Math.Min(amigaInstructions.Count, pcInstructions.Count);
            for (int i = 0; i < length; i++)
                if (amigaInstructions[i] != pcInstructions[i])
                    return $"instruction {i} differs ({amigaInstructions[i]} and {pcInstructions[i]})";
            return amigaInstructions.Count == pcInstructions.Count ? null : $"it has {amigaInstructions.Count} instructions, the game's {pcInstructions.Count}";
        }
        catch (Exception exception) when (exception is InvalidDataException or IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            return "a program that cannot be read (" + exception.Message + ")";
        }
    }

    /// <summary>
    /// The instructions in a form that does not hang on where they are: the program an
    /// instruction is in, a jump's or a call's target as an instruction's number, a loop's
    /// target counted from its program's start, and the push of a started program's address
    /// as that program's number among the started ones.
    /// </summary>
    private static List<(string Program, int Op, int Flag, int Value, int Loads)> Normalised(Parts parts)
    {
        var (main, sprites) = parts;
        // Rests repeated at the end of the program, which nothing jumps to or calls, are one rest.
        while (main.Count > 1 && main[^1].Op == Rest && main[^2].Op == Rest
               && main.All(instruction => instruction.Op is not JumpIf and not Jump and not Call || instruction.Value != main[^1].At))
            main.RemoveAt(main.Count - 1);
        // Addresses only increase, so they are unique keys.
        Dictionary<int, int> mainIndexAt = main.Select((instruction, index) => (At: instruction.At, Index: index)).ToDictionary(pair => pair.At, pair => pair.Index);
        Dictionary<int, int> spriteIndexAt = sprites.Select((instruction, index) => (At: instruction.At, Index: index)).ToDictionary(pair => pair.At, pair => pair.Index);
        // The sprite programs in the order the starts first name them, which does not move
        // when an instruction is inserted or taken out.
        List<int> startings = new();
        Dictionary<int, int> controlled = new();
        List<MainInstruction> opening = new();
        foreach (var instruction in main)
        {
            if (instruction.Op is Push)
            {
                opening.Add(instruction);
                continue;
            }
            // This pass numbers sprite programs by the first start that names them, and a later
            // start of the same program reuses that number. startings holds the index of the
            // program's first instruction in sprites, or -1 when the address starts none.
            if (instruction.Op is StartSprite && opening.Count >= StartValues && !controlled.ContainsKey(opening[^StartValues].Value))
            {
                controlled[opening[^StartValues].Value] = startings.Count;
                startings.Add(spriteIndexAt.GetValueOrDefault(opening[^StartValues].Value, -1));
            }
        }
        List<(string Program, int Op, int Flag, int Value, int Loads)> result = new();
        List<int> opens = new(), told = new();
        foreach (var instruction in main)
        {
            int flag = instruction.Flag, value = instruction.Value;
            switch (instruction.Op)
            {
                case JumpIf or Jump or Call:
                    // A target that is not an instruction becomes -1, so two such targets compare
                    // equal whatever their addresses.
                    value = mainIndexAt.GetValueOrDefault(instruction.Value, -1);
                    flag = 0;
                    break;
                case Push:
                    opens.Add(result.Count);
                    told.Add(instruction.Value);
                    break;
                case StartSprite:
                    // The push of the started program's address tells that program's number.
                    var start = result[opens[^StartValues]];
                    // Loads 1 marks the value as a program number, so it cannot match a plain push
                    // of the same value.
                    result[opens[^StartValues]] = (start.Program, start.Op, start.Flag, controlled[told[^StartValues]], 1);
                    break;
            }
            result.Add(("main", instruction.Op, flag, value, 0));
        }
        // The sprites' programs in the order they are started, not in the order of their
        // addresses.
        for (int i = 0; i < startings.Count; i++)
            for (int position = startings[i]; position >= 0 && position < sprites.Count; position++)
            {
                var instruction = sprites[position];
                int value = instruction.Op is SpriteLoop ? spriteIndexAt.GetValueOrDefault(instruction.First, -1) - startings[i] : instruction.First;
                result.Add(($"sprites {i}", instruction.Op, value, instruction.Second, 0));
                // Numbers 7 to 10 end a program; a loop does not.
                if (instruction.Op is > SpriteLoop and <= SpriteStop) break;
            }
        return result;
    }

    private readonly record struct MainInstruction(int At, int Op, int Flag, int Value);
    private readonly record struct SpriteInstruction(int At, int Op, int First, int Second);

    private sealed record Parts(List<MainInstruction> Main, List<SpriteInstruction> Sprites);

    // The main program, up to where the first started sprite program begins, and the sprite
    // programs after it.
    private static Parts Decode(ReadOnlySpan<byte> program, bool amigaForm = true)
    {
        var reader = new Reader(program, amigaForm);
        var main = DecodeMain(reader, out int mainEnd);
        var sprites = DecodeSprites(reader, mainEnd);
        return new Parts(main, sprites);
    }

    private static List<MainInstruction> DecodeMain(Reader reader, out int mainEnd)
    {
        List<MainInstruction> result = new();
        List<int> pushes = new();
        // mainEnd starts at the whole length and shrinks to the lowest sprite program address that
        // any start names, so the loop stops there. With no starts, the whole buffer is the main
        // program.
        mainEnd = reader.Length;
        int at = 0;
        while (at < mainEnd)
        {
            int start = at, op = reader.Op(at, out int size);
            at += size;
            if (op >= MainOps) throw new InvalidDataException($"an unknown instruction {op} at {start} of the animation's program");
            int flag = 0, value = 0;
            switch (op)
            {
                case Push:
                    flag = reader.Flag(at, out size); at += size;
                    value = reader.Value(at); at += 2;
                    pushes.Add(result.Count);
                    break;
                case Store:
                    value = reader.Value(at); at += 2;
                    break;
                case JumpIf or Jump or Call:
                    value = reader.MainAddress(at); at += 2;
                    break;
                case StartSprite:
                    // The seventh push back holds the address of the sprite's program; the
                    // main program ends before the first of those programs.
                    if (pushes.Count < StartValues || result[pushes[^StartValues]].Flag != 0)
                        throw new InvalidDataException("a sprite is started without the address of its program among the seven values");
                    mainEnd = Math.Min(mainEnd, result[pushes[^StartValues]].Value);
                    break;
            }
            result.Add(new MainInstruction(start, op, flag, value));
        }
        // An instruction that runs past mainEnd, or a sprite address below code already read,
        // leaves at unequal to mainEnd.
        if (at != mainEnd) throw new InvalidDataException($"the main program ends at {at}, not where the first sprite's program starts ({mainEnd})");
        return result;
    }

    private static List<SpriteInstruction> DecodeSprites(Reader reader, int from)
    {
        List<SpriteInstruction> result = new();
        int at = from;
        // Reading stops at the end, at a number or image that no sprite instruction has, or at an
        // instruction cut off by the end. Nothing after that point is read.
        while (at < reader.Length)
        {
            try
            {
                int start = at, op = reader.Op(at, out int size);
                // A number above a stop's is no sprite instruction; the programs end there.
                if (op > SpriteStop) break;
                at += size;
                int first = 0, second = 0;
                switch (op)
                {
                    case SpriteShow:
                        first = reader.Image(at, out size); at += size;
                        break;
                    case SpriteMoveTo or SpriteMoveBy:
                        first = reader.Value(at); second = reader.Value(at + 2); at += 4;
                        break;
                    case SpriteSetSpeed or SpriteChangeSpeed or SpriteRepeat:
                        first = reader.Value(at); at += 2;
                        break;
                    case SpriteLoop:
                        // The target is read unsigned so that loop addresses above 32767 stay
                        // positive.
                        first = reader.Unsigned(at); at += 2;
                        break;
                }
                // Nor is an image above 255.
                if (op is SpriteShow && first > 255) break;
                result.Add(new SpriteInstruction(start, op, first, second));
            }
            catch (Exception exception) when (exception is IndexOutOfRangeException or ArgumentOutOfRangeException)
            {
                break;
            }
        }
        // Zeros at the end read as showing image 0; they are padding.
        while (result.Count > 0 && result[^1] is { Op: SpriteShow, First: 0 })
            result.RemoveAt(result.Count - 1);
        return result;
    }

    // Reads either form: the Amiga's, with big-endian words and an instruction's number, a
    // push's flag and an image in a word, and the PC's, with little-endian words and those in
    // a byte. The main program's addresses are little-endian in both.
    private readonly ref struct Reader
    {
        private readonly bool bigEndian;
        private readonly ReadOnlySpan<byte> _program;
        public Reader(ReadOnlySpan<byte> program, bool amigaForm) { bigEndian = amigaForm; _program = program; }
        public int Length => _program.Length;
        public int Op(int at, out int size) { size = bigEndian ? 2 : 1; return bigEndian ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(_program[at..]) : _program[at]; }
        public int Flag(int at, out int size) { size = bigEndian ? 2 : 1; return bigEndian ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(_program[at..]) : _program[at]; }
        public int Value(int at) => bigEndian ? System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(_program[at..]) : System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(_program[at..]);
        public int MainAddress(int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(_program[at..]);
        public int Unsigned(int at) => bigEndian ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(_program[at..]) : System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(_program[at..]);
        public int Image(int at, out int size) { size = bigEndian ? 2 : 1; return bigEndian ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(_program[at..]) : _program[at]; }
    }
}
