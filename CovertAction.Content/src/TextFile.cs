using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CovertAction.Content;

/// <summary>A text file of tagged entries. Lines starting with an asterisk
/// are tags; an entry is the run of non-tag lines after its tag. Text ends
/// at the first 0x1A byte, blank lines are dropped and text is
/// latin1.</summary>
public sealed class TextFile
{
    private readonly List<string> _lines = [];

    public TextFile(ReadOnlySpan<byte> file)
    {
        // 0x1A ends the text, and anything after it is ignored.
        int end = file.IndexOf((byte)0x1a);
        string text = Encoding.Latin1.GetString(end < 0 ? file : file[..end]);
        foreach (string raw in text.Split('\n'))
        {
            // Trimming makes whitespace-only lines empty so they are dropped, and lets an indented
            // tag still count. The trailing '\r' is removed for CRLF files.
            string line = raw.TrimStart().TrimEnd('\r');
            if (line.Length > 0)
            {
                this._lines.Add(line);
            }
        }
    }

    /// <summary>The entry <paramref name="tag"/> asks for, or nothing when
    /// the file has no such line.</summary>
    public IReadOnlyList<string> Entry(string tag)
    {
        // The tag must match a whole line exactly and case-sensitively, and only its first
        // occurrence is used.
        int at = this._lines.IndexOf(tag);
        if (at < 0)
        {
            return [];
        }
        // Tag lines straight after the tag are skipped, so back-to-back tags share the entry that
        // follows them.
        int first = this._lines.FindIndex(at + 1, line => !IsTag(line));
        return first < 0 ? [] : this._lines.Skip(first).TakeWhile(line => !IsTag(line)).ToList();
    }

    private static bool IsTag(string line) => line.StartsWith('*');
}
