namespace CovertAction.Core.Final;

/// <summary>C-string helpers over NUL-terminated character tables.</summary>
public static class CharTable
{
    /// <summary>Copies <paramref name="text"/> to <paramref name="table"/> at <paramref name="at"/> and writes the
    /// terminating <c>'\0'</c> after it.</summary>
    public static void Put(char[] table, int at, string text)
    {
        // strcpy
        text.CopyTo(0, table, at, text.Length);
        // The table needs room for the text plus the terminator. TextOf requires a NUL; with none,
        // IndexOf returns -1 and the string constructor throws.
        table[at + text.Length] = '\0';
    }

    /// <summary>The text of a NUL-terminated character table, up to but not including the terminator.</summary>
    public static string TextOf(char[] table) => new(table, 0, Array.IndexOf(table, '\0'));
}
