using System.Text;
using CovertAction.Msc;

namespace CovertAction.Core.Shared;

// A fixed-size text buffer: Latin-1 characters ended by a zero byte.
public sealed class TextBuffer(int capacity)
{
	/// <summary>
	/// The capacity includes the end mark.
	/// </summary>
	public byte[] Bytes { get; } = new byte[capacity];

	/// <summary>
	/// Recomputed on every read by scanning for the zero byte, so a loop that tests Length rescans
	/// each time.
	/// </summary>
	public int Length => Array.IndexOf(Bytes, (byte)0) is >= 0 and var length ? length
		// A buffer without an end mark throws rather than letting a caller walk past it.
		: throw new MemoryOverrunException($"a text of {Bytes.Length} bytes has no end mark");

	public char this[int index]
	{
		get => (char)Bytes[index];
		// Only the low byte of the character is stored.
		set => Bytes[index] = (byte)value;
	}

	public string Text
	{
		get => Encoding.Latin1.GetString(Bytes, 0, Length);
		set
		{
			if (value.Length >= Bytes.Length)
				throw new MemoryOverrunException($"a text of {value.Length} characters into a buffer of {Bytes.Length} bytes");
			Encoding.Latin1.GetBytes(value, Bytes);
			Bytes[value.Length] = 0;
		}
	}

	/// <summary>
	/// Copies every byte, including those past the end mark; the other buffer must not be longer
	/// than this one.
	/// </summary>
	public void CopyFrom(TextBuffer other) => other.Bytes.CopyTo(Bytes, 0);

	/// <summary>
	/// The count includes the end mark, so it moves left along with the text.
	/// </summary>
	public void RemoveAt(int index) => Array.Copy(Bytes, index + 1, Bytes, index, Length - index);
	/// <summary>
	/// Bytes after the new end mark are left as they were.
	/// </summary>
	public void Truncate(int length) => Bytes[length] = 0;

	public void UpperCase()
	{
		// Only the ASCII lower-case letters are raised; other characters keep their form.
		for (int i = Length - 1; i >= 0; i--)
		{
			byte b = Bytes[i];
			if (b >= 'a' && b <= 'z') Bytes[i] = (byte)(b - 32);
		}
	}
}
