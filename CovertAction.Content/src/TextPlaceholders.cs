using System;
using System.Collections.Generic;

namespace CovertAction.Content;

/// <summary>Fills placeholders in a line of text; each placeholder is
/// replaced at its first occurrence.</summary>
public static class TextPlaceholders
{
    public static string FillIn(string line, IEnumerable<(string Placeholder, string Value)> values)
    {
        foreach ((string placeholder, string value) in values)
        {
            // Pairs are applied in order, so a value containing a later placeholder gets filled by
            // that later pair. The match is ordinal.
            int at = line.IndexOf(placeholder, StringComparison.Ordinal);
            if (at >= 0)
            {
                line = line[..at] + value + line[(at + placeholder.Length)..];
            }
        }
        return line;
    }
}
