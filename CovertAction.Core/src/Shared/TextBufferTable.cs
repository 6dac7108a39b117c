/*
 * Presents a fixed set of text buffers as a list of strings. The constructor makes one buffer per
 * capacity given, and the count never changes afterwards. Reads decode a buffer's text, and writes
 * encode into it, throwing when a string does not fit.
 */
using System.Collections;

namespace CovertAction.Core.Shared;

// A table of text buffers, each of its own capacity, set and read as strings.
public sealed class TextBufferTable : IList<string>, IReadOnlyList<string>
{
	public TextBufferTable(params int[] capacities) => Buffers = capacities.Select(size => new TextBuffer(size)).ToArray();

	public TextBuffer[] Buffers { get; }
	public string this[int index] { get => Buffers[index].Text; set => Buffers[index].Text = value; }
	public int Count => Buffers.Length;
	public bool IsReadOnly => false;

	/// <summary>
	/// Returns the first buffer whose text matches ordinally, or -1 when none does.
	/// </summary>
	public int IndexOf(string item) => Array.FindIndex(Buffers, buffer => buffer.Text == item);
	public bool Contains(string item) => IndexOf(item) >= 0;
	/// <summary>
	/// The destination needs room for Count strings from arrayIndex on; otherwise the array indexer
	/// throws partway through.
	/// </summary>
	public void CopyTo(string[] array, int arrayIndex) { for (int i = 0; i < Buffers.Length; i++) array[arrayIndex + i] = Buffers[i].Text; }
	/// <summary>
	/// Decodes each text only as enumeration reaches it.
	/// </summary>
	public IEnumerator<string> GetEnumerator() => Buffers.Select(buffer => buffer.Text).GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	/// <summary>
	/// Every member that would change the size throws, because the buffer array is fixed.
	/// </summary>
	public void Add(string item) => throw new NotSupportedException("the table of texts has a fixed length");
	public void Clear() => throw new NotSupportedException("the table of texts has a fixed length");
	public void Insert(int index, string item) => throw new NotSupportedException("the table of texts has a fixed length");
	public bool Remove(string item) => throw new NotSupportedException("the table of texts has a fixed length");
	public void RemoveAt(int index) => throw new NotSupportedException("the table of texts has a fixed length");
}
