// A STAND-IN for the original game's files, which can't be had here: how a game part's data segment is made
// through the project's own 008 layout from a state that holds placeholder texts and the few names and numbers
// the part needs.
using System.Buffers.Binary;
using System.Text;
using CovertAction.Persistence.Layout;

namespace CovertAction.StandIn;

/// <summary>Data segments written through a part's <see cref="StateLayout{TState}"/>.</summary>
public static class Segments
{
    /// <summary>The size of a data segment.</summary>
    public const int Size = 0x10000;

    /// <summary>Where the texts that pointers name are put: past every field of the state.</summary>
    const int PoolAlignment = 16;

    /// <summary>Placeholder words are kept short, so that a line of them fits a box on the screen.</summary>
    const int LongestPlaceholder = 20;

    /// <summary>
    /// The data segment of a state: every text field holds placeholder words that fit it, <paramref name="set"/>
    /// then sets the names, texts and numbers the part needs, the layout stores the state, and the text pointers
    /// the layout does not store are pointed at their texts past the state's end.
    /// </summary>
    public static byte[] Write<TState>(StateLayout<TState> layout, TState state, Action<TState> set,
        params (int Pointer, string Text)[] pointers)
    {
        var image = new byte[Size];
        foreach (LayoutField field in TextFields(layout))
        {
            Encoding.Latin1.GetBytes(Placeholder(Math.Min(field.Length - 1, LongestPlaceholder)), image.AsSpan(field.Offset));
        }
        layout.Load(image, state);
        set(state);
        layout.Store(state, image);
        int pool = (layout.End + PoolAlignment - 1) / PoolAlignment * PoolAlignment;
        foreach ((int pointer, string text) in pointers)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(pointer), (ushort)pool);
            pool += Encoding.Latin1.GetBytes(text, image.AsSpan(pool)) + 1;
        }
        return image;
    }

    /// <summary>The layout's zero-terminated texts: the fields that report a missing end mark when every byte is set.</summary>
    static IEnumerable<LayoutField> TextFields<TState>(StateLayout<TState> layout)
    {
        const string NoEndMark = " has no end mark";
        var probe = new byte[Size];
        probe.AsSpan().Fill((byte)'x');
        // A text inside a part reports the name it has in the part's own layout, the end of its name here.
        var names = layout.OutsideModel(probe)
            .Where(problem => problem.EndsWith(NoEndMark, StringComparison.Ordinal))
            .Select(problem => problem[..^NoEndMark.Length])
            .ToHashSet();
        return layout.Fields.Where(field => names.Contains(field.Name) ||
            names.Contains(field.Name[(field.Name.LastIndexOf('.') + 1)..]));
    }

    /// <summary>Placeholder words, at most <paramref name="length"/> characters.</summary>
    public static string Placeholder(int length)
    {
        const string Words = "Stand-in text ";
        var text = new StringBuilder();
        while (text.Length < length)
        {
            text.Append(Words);
        }
        return text.ToString(0, Math.Max(0, length)).TrimEnd();
    }
}
