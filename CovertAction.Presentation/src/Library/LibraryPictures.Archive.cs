using System;
using System.Buffers.Binary;
using System.Text;
using CovertAction.Platform;

namespace CovertAction.Presentation.Library;

public sealed partial class LibraryPictures
{
	private const int ArchiveOffsetAt = 20;

	/// <summary>
	/// Where a resource starts in the opened archive, read from the archive's directory: a count,
	/// then one entry per resource with its name, its size and its offset. Null when no archive is
	/// open or its directory doesn't list the name.
	/// </summary>
	private int? FindInArchive(string name)
	{
		if (this.ArchiveHandle == NoArchive) return null;
		IFiles files = this.world.Files;
		Span<byte> count = stackalloc byte[2];
		// The directory is read from the archive's start; a failed or short read finds nothing.
		if (files.DosSeek(this.ArchiveHandle, 0) != 0
			|| files.DosRead(this.ArchiveHandle, count, out int read) != 0 || read != count.Length) return null;
		byte[] directory = new byte[BinaryPrimitives.ReadUInt16LittleEndian(count) * ArchiveEntrySize];
		if (files.DosRead(this.ArchiveHandle, directory, out read) != 0 || read != directory.Length) return null;
		for (int at = 0; at < directory.Length; at += ArchiveEntrySize)
		{
			// A name is padded with noughts to its twelve bytes; as in DOS, case doesn't matter and
			// the first entry of a name wins.
			ReadOnlySpan<byte> entry = directory.AsSpan(at, ArchiveEntrySize);
			ReadOnlySpan<byte> entryName = entry[..ArchiveNameSize];
			int end = entryName.IndexOf((byte)0);
			if (string.Equals(Encoding.Latin1.GetString(end < 0 ? entryName : entryName[..end]), name, StringComparison.OrdinalIgnoreCase))
				return BinaryPrimitives.ReadInt32LittleEndian(entry[ArchiveOffsetAt..]);
		}
		return null;
	}
}
