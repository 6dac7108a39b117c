/*
 * Turns markdown release notes into one topic per bullet. Detailed reads lines until a heading
 * that begins with an end-section word, keeps "- " and "* " bullets, and pairs each bullet's Short
 * summary with a detail clipped from the text after a leading bold span. Items keeps only the
 * summaries. Plain removes link targets and emphasis marks before any text is cut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CovertAction.Settings;

internal static partial class ReleaseNotes
{
    /// <summary>
    /// A heading that starts with any of these words, in any case, ends parsing, so bullets below
    /// it are dropped.
    /// </summary>
    private static readonly string[] EndSections = { "getting started", "files", "install" };

    /// <summary>One short topic per bullet, preserving release‑note order.</summary>
    public static IReadOnlyList<string> Items(string markdown)
    {
        IReadOnlyList<(string Summary, string Detail)> items = Detailed(markdown);
        var topics = new List<string>(items.Count);
        foreach ((string summary, _) in items) topics.Add(summary);
        return topics;
    }

    /// <summary>
    /// Each bulleted item's short summary and the detail that follows its bolded lead-in — the topic the turn actually
    /// reports, without the implementation tail. Items with no bolded lead-in carry no detail.
    /// </summary>
    public static IReadOnlyList<(string Summary, string Detail)> Detailed(string markdown)
    {
        var items = new List<(string Summary, string Detail)>();
        foreach (string raw in markdown.Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith('#') && EndSections.Any(e => line.TrimStart('#').Trim().StartsWith(
                    e, StringComparison.OrdinalIgnoreCase))) break;
            if (!(line.StartsWith("- ") || line.StartsWith("* "))) continue;

            string item = line[2..].Trim();
            Match lead = Bold().Match(item);
            // A bold span that is not at the very start of the item counts as no lead-in, so the
            // detail stays empty.
            if (!lead.Success || lead.Index != 0)
            {
                items.Add((Short(item), ""));
                continue;
            }

            string detail = Plain(item[lead.Length..]).Trim();
            Match sentence = Sentence().Match(detail);
            // Example: "**Saves** load faster. Uses cache." gives "load faster" once the text is
            // cut at the first sentence end.
            if (sentence.Success) detail = detail[..sentence.Index];
            int cut = detail.IndexOfAny(new[] { '(', ';', ':' });
            if (cut >= 0) detail = detail[..cut];
            items.Add((Short(item), detail.Trim().TrimEnd('.', ',')));
        }
        return items;
    }

    private static string Short(string item)
    {
        Match lead = Bold().Match(item);
        if (lead.Success && lead.Index == 0) return Plain(lead.Groups[1].Value).TrimEnd('.', ':');

        string text = Plain(item);
        Match sentence = Sentence().Match(text);
        // Adding one to the index keeps the closing punctuation mark in the summary.
        return sentence.Success ? text[..(sentence.Index + 1)] : text;
    }

    private static string Plain(string text) => Link().Replace(text, "$1")
        .Replace("**", "").Replace("`", "").Replace("__", "").Replace("*", "");

    [GeneratedRegex(@"\[([^\]]*)\]\([^)]*\)")] private static partial Regex Link();
    [GeneratedRegex(@"^\*\*(.+?)\*\*")] private static partial Regex Bold();
    /// <summary>
    /// A sentence ends only where whitespace and then a capital letter follow, so "v1.2" does not
    /// split.
    /// </summary>
    [GeneratedRegex(@"[.!?](?=\s+[A-Z])")] private static partial Regex Sentence();
}
