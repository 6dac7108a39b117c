using System.Text;
using CovertAction.Msc;
using CovertAction.Platform;

namespace CovertAction.Presentation.Library;

// A buffered text file in the manner of the C runtime's stream functions: lines and words are
// scanned the way fscanf does, and seeking keeps the buffer when the target lies within it.
internal sealed class TextStream
{
    private const int BufferSize = 512;
    private const int Permission = 420;
    public const int EndOfFile = -1;
    private const int LineCapacity = 256;

    private const int FromStart = 0;
    private const int FromCurrent = 1;
    private const int FromEnd = 2;

    private readonly IFiles _files;
    private readonly int _handle;
    private readonly byte[] _buffer = new byte[BufferSize];
    private int _count;
    private int _position;
    private bool _gaveBack;
    private bool _behindEnd;

    private TextStream(IFiles files, int handle)
    {
        _files = files;
        _handle = handle;
    }

    // Opens the file in text mode, or gives null where it cannot be opened.
    public static TextStream? Open(IFiles files, string name)
    {
        // Open returns -1 for a file it cannot open, which becomes null here.
        int handle = files.Open(name, OpenMode.Text, Permission);
        return handle != -1 ? new TextStream(files, handle) : null;
    }

    // Reads the rest of the line and skips the white space behind it; an empty line leaves the
    // given text as it was and gives 0.
    public int ScanLine(ref string line)
    {
        int next = Getc();
        if (next == EndOfFile)
            return EndOfFile;

        StringBuilder text = new();
        while (next != EndOfFile && next != '\n')
        {
            text.Append((char)next);
            next = Getc();
        }
        // An empty line also uses up its line feed.
        if (text.Length == 0)
            return 0;

        // The line feed is given back and then skipped along with all white space after it, so
        // blank lines and leading blanks of the next line are never seen.
        Ungetc(next);
        // At most 255 characters fit, leaving room for the end mark in a 256-byte line.
        if (text.Length >= LineCapacity)
            throw new MemoryOverrunException(
                $"a line of {text.Length} characters into a buffer of {LineCapacity} bytes");
        line = text.ToString();
        if (next == EndOfFile)
            return 1;

        SkipSpace();
        return 1;
    }

    // Reads the next word of at most the given width, skipping the white space in front of it.
    public int ScanWord(int width, ref string word)
    {
        int next;
        do
        {
            next = Getc();
        } while (next != EndOfFile && IsSpace(next));
        if (next == EndOfFile)
            return EndOfFile;

        StringBuilder text = new();
        while (true)
        {
            text.Append((char)next);
            // Reading stops after width characters; the rest of the word is left for the next
            // call.
            if (text.Length == width)
                break;
            next = Getc();
            if (next == EndOfFile || IsSpace(next))
            {
                // The blank that ended the word is given back, so the next scan starts on it.
                Ungetc(next);
                break;
            }
        }
        word = text.ToString();
        return 1;
    }

    // Moves to the given offset from the start of the file; in text mode the carriage returns the
    // runtime dropped are counted back in.
    public int Seek(int offset)
    {
        // A character given back since the last fill leaves the buffer unreliable as a view of the
        // file, so it is not reused after that.
        bool gaveBack = _gaveBack;
        _gaveBack = false;

        int current = _files.Seek(_handle, 0, FromCurrent);
        if (current == -1)
            return -1;

        // The end of the file is looked up only when seeking forward or when already behind the
        // end. The file position is then restored to where it was.
        if (_behindEnd || offset > current)
        {
            int end = _files.Seek(_handle, 0, FromEnd);
            _files.Seek(_handle, current, FromStart);
            _behindEnd = offset > end;
        }
        if (offset < 0)
            return -1;

        // A target behind the end empties the buffer and moves the file position there.
        if (_behindEnd)
        {
            _count = _position = 0;
            return _files.Seek(_handle, offset, FromStart) != -1 ? 0 : -1;
        }

        int within = offset % BufferSize;
        int blockStart = offset - within;
        // The buffer is kept only if it still has unread bytes and holds the same 512-byte block
        // as the target.
        bool bufferHolds = _count != _position && !gaveBack
                           && (current - 1) / BufferSize * BufferSize == blockStart;
        if (!bufferHolds)
        {
            if (_files.Seek(_handle, blockStart, FromStart) == -1)
                return -1;
            _count = _files.Read(_handle, _buffer);
            if (_count == -1)
            {
                _count = 0;
                return -1;
            }
        }

        // When the read began with a line feed, one more byte is counted in.
        if (_files.ReadBeganWithLineFeed(_handle) && within != 0)
            within++;

        _position = 0;
        // Each line feed counts two offset bytes, for the carriage return the text mode dropped.
        // For example, offset 5 in "ab\r\ncd" is reached after "ab\nc", leaving position 4 on "d".
        while (within > 0)
        {
            if (_buffer[_position] == '\n')
                within--;
            within--;
            _position++;
        }
        return 0;
    }

    public void Close()
    {
        _files.Close(_handle);
    }

    private void SkipSpace()
    {
        int next;
        do
        {
            next = Getc();
        } while (next != EndOfFile && IsSpace(next));
        Ungetc(next);
    }

    private int Getc()
    {
        if (_position < _count)
            return _buffer[_position++];

        _position = 0;
        // A fresh fill replaces the byte that was given back.
        _gaveBack = false;
        _count = _files.Read(_handle, _buffer);
        // A read error is treated the same as the end of the file.
        if (_count <= 0)
        {
            _count = 0;
            return EndOfFile;
        }
        return _buffer[_position++];
    }

    private void Ungetc(int character)
    {
        if (character == EndOfFile)
            return;
        // This only steps back one byte, which is always the byte Getc just returned.
        _position--;
        _gaveBack = true;
    }

    private static bool IsSpace(int character)
        => character is >= 9 and <= 13 or ' ';
}
