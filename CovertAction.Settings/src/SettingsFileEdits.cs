using System.Text.Json;
using System.Text.Json.Nodes;

namespace CovertAction.Settings;

/// <summary>
/// Edits settings files while keeping their comments and layout, which rewriting the whole file through
/// the serializer would destroy.
/// </summary>
internal static class SettingsFileEdits
{
    /// <summary>The folder with forward slashes where the platform separates directories with backslashes.</summary>
    internal static string Written(string folder, char directorySeparator) =>
        directorySeparator == '\\' ? folder.Replace('\\', '/') : folder;

    /// <summary>
    /// Sets the values at the paths in the file, keeping its comments and layout, and tells in the message
    /// what happened.
    /// </summary>
    public static bool TrySet(string path, IEnumerable<KeyValuePair<string, JsonNode?>> values, out string message)
    {
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { message = "cannot read " + path + ": " + error.Message; return false; }
        string result;
        try { result = Set(text, values); }
        catch (FormatException error) { message = "cannot update " + path + ": " + error.Message; return false; }
        // The file is written as UTF-8 without a byte order mark.
        try { File.WriteAllText(path, result, new System.Text.UTF8Encoding(false)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { message = "cannot update " + path + ": " + error.Message; return false; }
        message = "saved the settings into " + path;
        return true;
    }

    /// <summary>
    /// Sets the values at the paths, replacing values that exist and adding the rest in object literals
    /// as deep as the path needs.
    /// </summary>
    public static string Set(string text, IEnumerable<KeyValuePair<string, JsonNode?>> values)
    {
        foreach (var (path, node) in values)
        {
            // A null node is written as the JSON literal null.
            var serialized = node?.ToJsonString() ?? "null";
            // The text is read again for every path, because each edit shifts the offsets that the
            // earlier spans point to.
            var members = JsoncMembers.Read(text);
            if (members.Values.TryGetValue(path, out var value))
            {
                // Only the value's characters are replaced, so comments and whitespace around it
                // stay.
                text = text[..value.Start] + serialized + text[value.End..];
                continue;
            }
            // The existing part of the path's object decides where the value goes, and the rest is built
            // under it as nested objects.
            var names = path.Split('.');
            var existing = names.Length - 1;
            while (existing > 0 && !members.Objects.ContainsKey(string.Join('.', names[..existing]))) existing--;
            // The top-level object is always recorded under the empty path, so the lookup finds at
            // least that.
            var span = members.Objects[string.Join('.', names[..existing])];
            var fragment = serialized;
            // For "a.b.c" set to 5 when only "a" exists, existing is 1, the fragment becomes {
            // "c": 5 } and the fields become "b": { "c": 5 }.
            for (int i = names.Length - 1; i > existing; i--)
                fragment = "{ " + JsonSerializer.Serialize(names[i]) + ": " + fragment + " }";
            var fields = JsonSerializer.Serialize(names[existing]) + ": " + fragment;
            // Right after the object's last value, so that comments after it stay where they were, or right
            // inside the brace of an empty object.
            text = span.LastValueEnd is { } end
                ? text[..end] + ",\n" + span.Indent + fields + text[end..]
                : text[..(span.Open + 1)] + "\n" + span.Indent + fields + "\n" + span.OuterIndent + text[(span.Open + 1)..];
        }
        return text;
    }
}

/// <summary>
/// The spans of the members of the JSONC settings file, by the dotted path of each member from the
/// top-level object, so that one member's span is the whole right-hand value of that member.
/// </summary>
internal sealed class JsoncMembers
{
    private readonly string _text;
    private int _at;
    // Members of objects inside arrays have no dotted path, so they are not recorded.
    private int _arrayDepth;

    /// <summary>The spans of the values, from the first character of the value to just after it.</summary>
    public Dictionary<string, (int Start, int End)> Values { get; } = new(StringComparer.Ordinal);
    /// <summary>The places of the objects, by the dotted path of each.</summary>
    public Dictionary<string, ObjectSpan> Objects { get; } = new(StringComparer.Ordinal);

    /// <summary>An object's place in the file: its opening brace, the end of its last value, and the indents of its members and of itself.</summary>
    public sealed record ObjectSpan(int Open, int? LastValueEnd, string Indent, string OuterIndent);

    private JsoncMembers(string text) => _text = text;

    /// <summary>Reads the members of the object that the JSONC text has.</summary>
    public static JsoncMembers Read(string text)
    {
        var members = new JsoncMembers(text);
        members.Skip();
        // Empty text peeks as '\0' and fails here too.
        if (members.Peek() != '{')
            throw new FormatException("the settings are not a JSON object");
        members.Object("");
        return members;
    }

    /// <summary>The character at the read head, or <c>\0</c> at the end.</summary>
    private char Peek() => _at < _text.Length ? _text[_at] : '\0';

    /// <summary>Reads the object whose opening brace is at the read head, under the given path.</summary>
    private void Object(string path)
    {
        var open = _at++;
        int? lastValueEnd = null;
        string? indent = null;
        while (true)
        {
            Skip();
            var next = Peek();
            if (next == '}')
            {
                _at++;
                break;
            }
            // Commas are skipped wherever they stand, so trailing commas are accepted.
            if (next == ',')
            {
                _at++;
                continue;
            }
            if (next != '"')
                throw new FormatException($"unexpected '{next}' at {_at} where a key should be");
            // Members take the indent of the line the first key is on.
            indent ??= LineIndent(_at);
            // The start of the range is taken before StringEnd moves the read head, so the slice
            // runs from the opening quote to just past the closing one, and Deserialize unescapes
            // the key.
            var key = JsonSerializer.Deserialize<string>(_text[_at..StringEnd()])!;
            Skip();
            if (Peek() != ':')
                throw new FormatException($"':' expected after \"{key}\" at {_at}");
            _at++;
            Skip();
            var member = path.Length == 0 ? key : path + "." + key;
            var start = _at;
            Value(member);
            // The span is recorded after the value has been read, so an object member's span runs
            // from its brace to just past its closing brace.
            if (_arrayDepth == 0) Values[member] = (start, _at);
            lastValueEnd = _at;
        }
        var ownerIndent = LineIndent(open);
        // An empty object gets its own line's indent plus two spaces for the members that are
        // added into it.
        if (_arrayDepth == 0) Objects[path] = new ObjectSpan(open, lastValueEnd, indent ?? ownerIndent + "  ", ownerIndent);
    }

    /// <summary>Reads the value that starts at the read head, recording the spans of the values inside it.</summary>
    private void Value(string path)
    {
        switch (Peek())
        {
            case '{':
                Object(path);
                break;
            case '[':
                Array();
                break;
            case '"':
                StringEnd();
                break;
            default:
                // Bare literals such as numbers, true, false and null end at whitespace, a comma,
                // the slash of a comment or a closing bracket.
                while (_at < _text.Length && !char.IsWhiteSpace(_text[_at]) && _text[_at] is not (',' or '/' or ']' or '}'))
                    _at++;
                break;
        }
    }

    /// <summary>Reads the array whose opening bracket is at the read head.</summary>
    private void Array()
    {
        _at++;
        _arrayDepth++;
        while (true)
        {
            Skip();
            var next = Peek();
            if (next == '\0') throw new FormatException("unterminated array");
            if (next == ']')
            {
                _at++;
                _arrayDepth--;
                break;
            }
            if (next == ',')
            {
                _at++;
                continue;
            }
            var before = _at;
            Value("");
            if (_at == before)
                throw new FormatException($"unexpected '{next}' at {_at} in an array");
        }
    }

    /// <summary>Moves the read head past the string it is at the beginning of and returns the position after the closing quote.</summary>
    private int StringEnd()
    {
        _at++;
        while (_at < _text.Length && _text[_at] != '"')
            _at += _text[_at] == '\\' ? 2 : 1;
        if (_at >= _text.Length)
            throw new FormatException("unterminated string");
        return ++_at;
    }

    /// <summary>Moves the read head past any whitespace and comments.</summary>
    private void Skip()
    {
        while (_at < _text.Length)
        {
            if (char.IsWhiteSpace(_text[_at]))
            {
                _at++;
            }
            else if (_text.AsSpan(_at).StartsWith("//"))
            {
                var end = _text.IndexOf('\n', _at);
                _at = end < 0 ? _text.Length : end + 1;
            }
            else if (_text.AsSpan(_at).StartsWith("/*"))
            {
                // An unterminated block comment runs to the end of the text.
                var end = _text.IndexOf("*/", _at + 2, StringComparison.Ordinal);
                _at = end < 0 ? _text.Length : end + 2;
            }
            else
            {
                break;
            }
        }
    }

    /// <summary>The whitespace of the line the given character is on, before it.</summary>
    private string LineIndent(int index)
    {
        // Math.Max keeps the search start from going negative at index 0; with no newline before
        // it, the line starts at 0.
        var start = _text.LastIndexOf('\n', Math.Max(0, index - 1)) + 1;
        var end = start;
        while (end < index && _text[end] is '\t' or ' ') end++;
        return _text[start..end];
    }
}
