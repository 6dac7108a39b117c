namespace CovertAction.Audio.Synthesis;

/// <summary>Assembles the bytes of a standard MIDI stream into messages, for a digital MIDI voice.</summary>
/// <remarks>Running status, system exclusive, and real-time bytes are all handled here, so a synthesizer only
/// ever sees whole messages.</remarks>
public sealed class MidiStream(IMidiSynth synth)
{
    /// <summary>
    /// Holds one system exclusive message from its 0xF0 to its 0xF7; the list is reused and cleared
    /// only when the next one starts.
    /// </summary>
    private readonly List<byte> _sysex = [];

    private int _status;
    /// <summary>
    /// The data bytes the current status takes, and how many have arrived.
    /// </summary>
    private int _needed;
    private int _count;
    /// <summary>
    /// The message as packed: the status in the low byte, each data byte eight bits above the last.
    /// </summary>
    private uint _message;
    private bool _inSysex;

    /// <summary>Watches every byte this stream receives, in order — channel messages, system exclusive and
    /// all.</summary>
    public Action<byte>? ByteSent { get; set; }

    /// <summary>Feeds one more byte of the stream.</summary>
    public void Add(byte value)
    {
        ByteSent?.Invoke(value);

        // A real-time byte may arrive in the middle of any other message, so it must not disturb the one being
        // assembled.
        if (value >= 0xF8)
        {
            synth.PlayShortMessage(value);
            return;
        }

        if (_inSysex)
        {
            if (value < 0x80)
            {
                _sysex.Add(value);
                return;
            }
            // Any status byte ends a system exclusive message; only 0xF7 plays it, and any other
            // drops it and is then taken below as a status of its own.
            _inSysex = false;
            if (value == 0xF7)
            {
                _sysex.Add(value);
                synth.PlaySysex(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_sysex));
                return;
            }
        }

        if (value == 0xF0)
        {
            _inSysex = true;
            // System exclusive cancels running status, so stray data bytes after it are dropped.
            _status = 0;
            _sysex.Clear();
            _sysex.Add(value);
            return;
        }

        if (value >= 0x80)
        {
            // A status byte replaces the running status and restarts the message.
            _status = value;
            _count = 0;
            _message = value;
            _needed = value switch
            {
                < 0xC0 => 2,
                < 0xE0 => 1,
                < 0xF0 => 2,
                0xF1 or 0xF3 => 1,
                0xF2 => 2,
                _ => 0,
            };
            if (_needed == 0)
            {   // An undefined or single-byte status carries no data; it is played at once.
                synth.PlayShortMessage(value);
                _status = 0;
            }
            return;
        }

        if (_status == 0)
            return;   // A data byte with no status to belong to: most likely the tail end of something dropped.

        // For example 0x90, 0x3C, 0x64 packs to 0x643C90.
        _message |= (uint)value << 8 * ++_count;
        if (_count < _needed)
            return;

        synth.PlayShortMessage(_message);

        // Running status keeps the last *channel* message in force; a system status cancels it, but its data (a
        // song position, say) is never a second message.
        if (_status >= 0xF0)
            _status = 0;
        _count = 0;
        // Under running status the next data byte starts a new message with the same status; after
        // a system message the status is zero, so it is dropped instead.
        _message = (uint)_status;
    }
}
