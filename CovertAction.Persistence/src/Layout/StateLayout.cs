using System.Buffers.Binary;
using System.Text;
using CovertAction.Core.Graphics;
using CovertAction.Msc;

namespace CovertAction.Persistence.Layout;

/// <summary>
/// The description of a version of the internal state: 
/// which field goes where
/// and how it is changed back and forth with the bytes of the state.
/// The image of a state
/// is mostly a succession of little-endian words (two bytes each),
/// each maybe a singular variable,
/// maybe a fragment of an array
/// (<see cref="Bytes" />, <see cref="Int16Array" />, <see cref="ImageArray" />),
/// maybe a flag (0 false, everything different from zero true),
/// maybe a pointer to one of several targets
/// (<see cref="Pointer" />),
/// maybe a pointer to one constant address or zero
/// (<see cref="PointerFlag" />),
/// maybe a pointer into the string pool (<see cref="TextPointer" />),
/// even not a pointer but only as reference
/// (<see cref="FixedPointer" />).
/// The texts inside the state are zero-terminated strings
/// (<see cref="Text" />).
/// The pointers are relative to the beginning of the image.
/// The layout of a part
/// can be inserted at an arbitrary offset with <see cref="Part" />. 
/// The entries must not overlap. Their parameters may be closures
/// over the current state.
/// </summary>
public sealed class StateLayout<TState>
{
    private delegate void Loader(
        ReadOnlySpan<byte> field,
        TState state);
    private delegate void Storer(
        TState state,
        Span<byte> field);
    private delegate string? Checker(
        ReadOnlySpan<byte> field);
    private delegate void ImageLoader(
        ReadOnlySpan<byte> field,
        ReadOnlySpan<byte> image,
        TState state);

    public StateLayout(
        string name)
    {
        Name = name;
    }
    
    public string Name { get; }
    
    /// <summary>
    /// The memory map with the offsets, lengths and names of all fields.
    /// </summary>
    public IEnumerable<LayoutField> Fields =>
        _entries.Select(e => e.Field);

    /// <summary>
    /// The exclusive end of the state: it has at least this many bytes.
    /// </summary>
    public int End =>
        _entries.Count == 0
            ? 0
            : _entries.Max(e => e.Field.Offset + e.Field.Length);

    // Variable.

    /// <summary>
    /// An short signed integer,
    /// that can be negative.
    /// </summary>
    public StateLayout<TState> Int16(
        int offset,
        string name,
        Func<TState, short> get,
        Action<TState, short> set)
    {
        return Add(
            offset,
            2,
            name,
            (field, state) => set(state, BinaryPrimitives.ReadInt16LittleEndian(field)),
            (state, field) => BinaryPrimitives.WriteInt16LittleEndian(field, get(state)));
    }

    /// <summary>
    /// A Boolean flag.
    /// Zero is false, every other value is true.
    /// In our code it is always false or true.
    /// </summary>
    public StateLayout<TState> Flag(
        int offset,
        string name,
        Func<TState, bool> get,
        Action<TState, bool> set)
    {
        return Add(
            offset,
            2,
            name,
            (field, state) => set(state, BinaryPrimitives.ReadInt16LittleEndian(field) != 0),
            (state, field) => StoreFlag(
                field,
                get(state)));
    }

    /// <summary>
    /// An array of Boolean flags
    /// (the same way as in <see cref="Flag" />).
    /// </summary>
    public StateLayout<TState> FlagArray(
        int offset,
        int count,
        string name,
        Func<TState, bool[]> array)
    {
        return Add(
            offset,
            2 * count,
            name,
            (field, state) =>
            {
                // The array is read from the state on every load and filled in place.
                bool[] values = Sized(array(state), count, name);
                for (int i = 0; i < count; i++)
                {
                    // The read takes only the first two bytes of the remaining slice.
                    values[i] = BinaryPrimitives.ReadInt16LittleEndian(field[(2 * i)..]) != 0;
                }
            },
            (state, field) =>
            {
                bool[] values = Sized(array(state), count, name);
                for (int i = 0; i < count; i++)
                {
                    StoreFlag(
                        field.Slice(2 * i, 2),
                        values[i]);
                }
            });
    }

    /// <summary>
    /// Leaves the word untouched
    /// if its truth value does not differ from the new one.
    /// </summary>
    private static void StoreFlag(Span<byte> word, bool value)
    {
        // Rewriting only on a changed truth value keeps a nonzero word such as 0xFFFF intact, so
        // loading and storing an unchanged state gives back the same bytes.
        if ((BinaryPrimitives.ReadInt16LittleEndian(word) != 0) != value)
        {
            BinaryPrimitives.WriteInt16LittleEndian(word, (short)(value ? 1 : 0));
        }
    }

    /// <summary>
    /// An signed character:
    /// only in a single byte.
    /// </summary>
    public StateLayout<TState> Char(
        int offset,
        string name,
        Func<TState, sbyte> get,
        Action<TState, sbyte> set)
    {
        return Add(
            offset,
            1,
            name,
            (field, state) => set(state, (sbyte)field[0]),
            (state, field) => field[0] = (byte)get(state));
    }

    /// <summary>
    /// An unsigned integer of four bytes.
    /// </summary>
    public StateLayout<TState> UInt32(
        int offset,
        string name,
        Func<TState, uint> get,
        Action<TState, uint> set)
    {
        return Add(
            offset,
            4,
            name,
            (field, state) => set(state, BinaryPrimitives.ReadUInt32LittleEndian(field)),
            (state, field) => BinaryPrimitives.WriteUInt32LittleEndian(field, get(state)));
    }

    /// <summary>
    /// An array of bytes.
    /// </summary>
    public StateLayout<TState> Bytes(
        int offset,
        int length,
        string name,
        Func<TState, byte[]> buffer)
    {
        return Add(
            offset,
            length,
            name,
            (field, state) => field.CopyTo(Sized(buffer(state), length, name)),
            (state, field) => Sized(buffer(state), length, name).CopyTo(field),
            buffer);
    }

    /// <summary>
    /// A character table, one byte per character.
    /// Each byte is transcribed literally into a code point
    /// instead of being decoded with UTF-8 or UTF-16.
    /// </summary>
    public StateLayout<TState> Chars(
        int offset,
        int length,
        string name,
        Func<TState, char[]> table)
    {
        return Add(
            offset,
            length,
            name,
            (field, state) => Encoding.Latin1.GetChars(field, Sized(table(state), length, name)),
            (state, field) => Encoding.Latin1.GetBytes(Sized(table(state), length, name), field));
    }

    /// <summary>
    /// A zero-terminated text with utmost <paramref name="length" /> bytes.
    /// </summary>
    public StateLayout<TState> Text(
        int offset,
        int length,
        string name,
        Func<TState, string> get,
        Action<TState, string> set)
    {
        return Add(
            offset,
            length,
            name,
            (field, state) =>
            {
                // Without a terminator the whole field is read as the text; OutsideModel reports
                // such a field.
                int terminal = field.IndexOf((byte)0);
                set(
                    state,
                    Encoding.Latin1.GetString(terminal < 0 ? field : field[..terminal]));
            },
            (state, field) =>
            {
                string text = get(state);
                // One byte is reserved for the terminator, so a field of 8 bytes takes at most 7
                // characters.
                if (text.Length >= length)
                {
                    throw new MemoryOverrunException(
                        $"{Name}: {name}: " +
                        $"a text of {text.Length} characters into a buffer of {length} bytes");
                }
                Encoding.Latin1.GetBytes(text.AsSpan(), field);
                // Bytes after the terminator keep their previous contents.
                field[text.Length] = 0;
            },
            check: field =>
                field.IndexOf((byte)0) < 0
                    ? $"{name} has no end mark"
                    : null);
    }
    
    // Pointer.

    /// <summary>
    /// An array of variables containing image indices.
    /// Each index is the <see cref="ImageRegister.NameOf">name</see> of one
    /// of the <see cref="ImageRegister" />.
    /// </summary>
    public StateLayout<TState> ImageArray(
        int offset,
        int count,
        string name,
        Func<TState, Image[]> images,
        Func<TState, ImageRegister> register)
    {
        return Add(
            offset,
            2 * count,
            name,
            (field, state) =>
            {
                Image[] values = Sized(images(state), count, name);
                for (int i = 0; i < count; i++)
                {
                    // register(state) is called again for each element.
                    values[i] = register(state).For(BinaryPrimitives.ReadUInt16LittleEndian(field[(2 * i)..]));
                }
            },
            (state, field) =>
            {
                Image[] values = Sized(images(state), count, name);
                for (int i = 0; i < count; i++)
                {
                    // The slice runs to the end of the field, and the write uses only its first
                    // two bytes.
                    BinaryPrimitives.WriteUInt16LittleEndian(
                        field.Slice(2 * i),
                        (ushort)register(state).NameOf(values[i]));
                }
            });
    }

    /// <summary>
    /// An array of short integer values.
    /// </summary>
    public StateLayout<TState> Int16Array(
        int offset,
        int count,
        string name,
        Func<TState, short[]> array)
    {
        return Add(
            offset,
            2 * count,
            name,
            (field, state) =>
            {
                short[] values = Sized(array(state), count, name);
                for (int i = 0; i < count; i++)
                {
                    values[i] = BinaryPrimitives.ReadInt16LittleEndian(field[(2 * i)..]);
                }
            },
            (state, field) =>
            {
                short[] values = Sized(array(state), count, name);
                for (int i = 0; i < count; i++)
                {
                    BinaryPrimitives.WriteInt16LittleEndian(field.Slice(2 * i), values[i]);
                }
            });
    }

    /// <summary>
    /// A pointer to one of the <paramref name="targets" />.
    /// </summary>
    public StateLayout<TState> Pointer<TTarget>(
        int offset,
        string name,
        Func<TState, TTarget> get,
        Action<TState, TTarget> set,
        params (int Address, Func<TState, TTarget> Target)[] targets)
        where TTarget : class
    {
        return Add(
            offset,
            2,
            name,
            (field, state) =>
            {
                // Read unsigned, so an address of 0x8000 or above compares as a positive int with
                // the candidates.
                int address = BinaryPrimitives.ReadUInt16LittleEndian(field);
                // There is no break, so if two targets share an address, the last one wins.
                foreach ((int candidate, Func<TState, TTarget> target) in targets)
                {
                    if (candidate == address)
                    {
                        set(state, target(state));
                    }
                }
                // Any other address leaves the value as it is.
            },
            (state, field) =>
            {
                TTarget target = get(state);
                // Targets are matched by reference. If the current value is none of them, First
                // throws InvalidOperationException and the store stops at this field.
                int address = targets.First(t => ReferenceEquals(t.Target(state), target)).Address;
                BinaryPrimitives.WriteUInt16LittleEndian(field, (ushort)address);
            },
            check: field => PointsAt(field, name, targets.Select(t => t.Address).ToArray()));
    }

    // A pointer with only two possible values.
    public StateLayout<TState> PointerFlag(
        int offset,
        string name,
        int address,
        Func<TState, bool> get,
        Action<TState, bool> set)
    {
        return Add(
            offset,
            2,
            name,
            (field, state) =>
                set(
                    state,
                    BinaryPrimitives.ReadUInt16LittleEndian(field) == address),
            (state, field) =>
                BinaryPrimitives.WriteUInt16LittleEndian(field, (ushort)(get(state) ? address : 0)),
            check: field => PointsAt(field, name, [ 0, address ]));
    }

    // A fixed reference.
    public StateLayout<TState> FixedPointer(
        int offset,
        string name,
        int address)
    {
        // Nothing is loaded or stored: the word keeps its value from the image, and only
        // OutsideModel verifies it.
        return Add(
            offset,
            2,
            name,
            (_, _) => {},
            (_, _) => {},
            check: field => PointsAt(field, name, [ address ]));
    }

    /// <summary>
    /// Pointer to a cell in the global string pool.
    /// Loaded optimistically with the text
    /// of the image (when there is one) but not stored back to it.
    /// </summary>
    public StateLayout<TState> TextPointer(
        int offset,
        string name,
        Action<TState, string> set)
    {
        // Bypasses Add because the entry needs the whole image. Store does nothing, so the word
        // keeps whatever the image already held.
        _entries.Add(new Entry(
            Field: NonOverlappingField(offset, 2, name),
            Load: (_, _) => {},
            Store: (_, _) => {},
            LoadFromImage: (field, image, state) =>
            {
                int target = BinaryPrimitives.ReadUInt16LittleEndian(field);
                // An address at or past the end of the image loads as an empty text instead of
                // throwing.
                ReadOnlySpan<byte> text =
                    target >= image.Length
                        ? []
                        : image[target..];
                int terminal = text.IndexOf((byte)0);
                set(
                    state,
                    Encoding.Latin1.GetString(terminal < 0 ? text : text[..terminal]));
            }));
        return this;
    }
    
    private static string? PointsAt(
        ReadOnlySpan<byte> field,
        string name,
        int[] allowed)
    {
        int address = BinaryPrimitives.ReadUInt16LittleEndian(field);
        return allowed.Contains(address)
            ? null
            : $"{name} points at 0x{address:x4}, not at an object of the model";
    }
    
    // Parts. 
    public StateLayout<TState> Part<TPart>(
        int offset,
        string name,
        StateLayout<TPart> layout,
        Func<TState, TPart> part)
        where TPart : class
    {
        // The part's entries are copied as they are now. Entries added to the part layout later
        // are not included, and each copied field is checked for overlap against this layout.
        foreach (StateLayout<TPart>.Entry entry in layout._entries)
        {
            int fieldOffset = offset + entry.Field.Offset;
            int fieldLength = entry.Field.Length;
            string fieldName = $"{name}.{entry.Field.Name}";
            Add(
                fieldOffset,
                fieldLength,
                fieldName,
                load: (field, state) => entry.Load(field, part(state)),
                store: (state, field) => entry.Store(part(state), field),
                buffer: entry.Buffer is { } mappedBuffer
                    ? (state => mappedBuffer(part(state)))
                    : null,
                check: entry.Check is { } check
                    ? (field => check(field))
                    : null);
            // Add cannot take an image loader, so it is put onto the entry just added. The record
            // is immutable, so the entry is replaced with a changed copy.
            if (entry.LoadFromImage is { } fromImage)
            {
                _entries[^1] = _entries[^1] with
                {
                    LoadFromImage = (field, image, state) =>
                        fromImage(field, image, part(state))
                };
            }
        }
        // Only this level's part is recorded, not the parts nested inside it, so AddressOf finds
        // only parts inserted directly. TPart being a class allows the covariant conversion to
        // Func<TState, object>.
        _parts.Add((offset, part));
        return this;
    }
    
    // Mapping.

    public void Load(
        ReadOnlySpan<byte> image,
        TState state)
    {
        // Checked before any slicing, so an image that is too short is rejected before any field
        // is touched.
        CheckSize(image.Length);
        // Fields load in declaration order, so parameters that are closures over the state see the
        // fields loaded before them.
        foreach (Entry entry in _entries)
        {
            ReadOnlySpan<byte> field = image.Slice(entry.Field.Offset, entry.Field.Length);
            // An image loader takes precedence over Load, since its target lies elsewhere in the
            // image.
            if (entry.LoadFromImage is { } fromImage)
            {
                fromImage(field, image, state);
            }
            else
            {
                entry.Load(field, state);
            }
        }
    }

    public void Store(
        TState state,
        Span<byte> image)
    {
        // Only the bytes of declared fields are written, and gaps keep their contents. The buffer
        // should therefore hold an image, not zeros, if gaps matter.
        CheckSize(image.Length);
        foreach (Entry entry in _entries)
        {
            entry.Store(
                state,
                image.Slice(entry.Field.Offset, entry.Field.Length));
        }
    }

    /// <summary>
    /// The fields of the image whose values lie outside of the model,
    /// one message each.
    /// An empty list means that the model covers the image completely.
    /// </summary>
    public IReadOnlyList<string> OutsideModel(
        ReadOnlySpan<byte> image)
    {
        CheckSize(image.Length);
        List<string> outside = [ ];
        foreach (Entry entry in _entries)
        {
            // Fields without a checker are never reported.
            string? problem = entry.Check?.Invoke(
                image.Slice(entry.Field.Offset, entry.Field.Length));
            if (problem is not null)
            {
                outside.Add(problem);
            }
        }
        return outside;
    }

    // Lookup.

    public int? AddressOf(
        TState state,
        object record)
    {
        foreach ((int offset, Func<TState, object> part) in _parts)
        {
            // The first part whose current object is the record gives its offset.
            if (ReferenceEquals(part(state), record))
            {
                return offset;
            }
        }
        return null;
    }

    /// <summary>
    /// The offset of the field that maps the given array buffer
    /// (see <see cref="Bytes" />).
    /// </summary>
    public int? AddressOf(
        TState state,
        byte[] buffer)
    {
        foreach (Entry entry in _entries)
        {
            // Arrays are compared by reference. Only Bytes entries, and their copies made by Part,
            // carry a buffer.
            if (entry.Buffer?.Invoke(state) == buffer)
            {
                return entry.Field.Offset;
            }
        }
        return null;
    }

    public LayoutField? FieldAt(
        int offset)
    {
        foreach (Entry entry in _entries)
        {
            // Ranges are half-open and never overlap, so at most one field matches.
            if (offset >= entry.Field.Offset &&
                offset < entry.Field.Offset + entry.Field.Length)
            {
                return entry.Field;
            }
        }
        return null;
    }
    
    // Services.

    private StateLayout<TState> Add(
        int offset,
        int length,
        string name,
        Loader load,
        Storer store,
        Func<TState, byte[]>? buffer = null,
        Checker? check = null)
    {
        _entries.Add(new Entry(
            NonOverlappingField(offset, length, name),
            load,
            store,
            buffer,
            check));
        return this;
    }

    private LayoutField NonOverlappingField(
        int offset,
        int length,
        string name)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        // Half-open ranges: a field at 0x10 of length 2 ends where a field at 0x12 begins, and the
        // two do not overlap.
        Entry? overlap = _entries.FirstOrDefault(
            e =>
                offset < e.Field.Offset + e.Field.Length &&
                e.Field.Offset < offset + length);
        if (overlap is not null)
        {
            throw new InvalidOperationException(
                $"{Name}: {name} at 0x{offset:x} overlaps " +
                $"{overlap.Field.Name} at 0x{overlap.Field.Offset:x}");
        }
        return new LayoutField(offset, length, name);
    }

    private void CheckSize(
        int imageLength)
    {
        if (imageLength < End)
        {
            throw new ArgumentException(
                $"{Name}: the image has {imageLength} bytes, " +
                $"the layout needs {End}"); 
        }
    }

    /// <summary>
    /// Arrays are filled in place, never replaced, so the state must own arrays of exactly the
    /// declared length on both load and store.
    /// </summary>
    private T[] Sized<T>(
        T[] array,
        int length,
        string name)
    {
        if (array.Length != length)
        {
            throw new InvalidOperationException(
                $"{Name}: {name} must have {length} elements, " +
                $"the state's has {array.Length}");
        }
        return array;
    }
    
    private readonly List<Entry> _entries = [ ];
    private readonly List<(int Offset, Func<TState, object> Part)> _parts = [ ];
    
    /// <summary>
    /// Offset, length and name, with the converters. Load uses LoadFromImage instead of Load when
    /// it is present.
    /// </summary>
    private sealed record Entry(
        LayoutField Field,
        Loader Load,
        Storer Store,
        Func<TState, byte[]>? Buffer = null,
        Checker? Check = null,
        ImageLoader? LoadFromImage = null);
}
