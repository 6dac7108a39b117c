using System;
using System.Collections.Generic;
using System.Text;
using CovertAction.Content;
using CovertAction.Core.Graphics;
using CovertAction.Core.Shared;
using CovertAction.Msc;
using CovertAction.Platform;

namespace CovertAction.Presentation.Library;

/// <summary>
/// The library's picture and face resources. Resources are read from the
/// opened archive when it holds them, otherwise from a file of their own;
/// every resource open goes through <see cref="OpenResource"/>.
/// </summary>
public sealed partial class LibraryPictures
{
	private readonly Boundaries world;
	private const int NoArchive = -1; // ArchiveHandle when no archive opened
	private const int BlockSize = 512;
	private const int ArchiveEntrySize = 24;
	private const int ArchiveNameSize = 12;
	private const int McgaWidth = 320;
	/// <summary>
	/// The buffer is one byte longer than a screen line. A picture wider than 321 pixels throws in
	/// CopyTo.
	/// </summary>
	private readonly byte[] _lineBuffer = new byte[McgaWidth + 1];

	// Where the face sheets are cut: part cells, clothes, strips, single
	// pieces and small tiles, and the sprite slots they fill.
	private const int FacesPage = 2;
	private const int FaceParts = 40, FacePartsPerRow = 8;
	private const int FacePartCellWidth = 32, FacePartCellHeight = 35;
	private const int FacePartWidth = 30, FacePartHeight = 33;
	private const int Clothes = 4, ClothesX = 257, ClothesRowHeight = 20;
	private const int ClothesWidth = 44, ClothesHeight = 18;
	private const int Strips = 7;
	private const int StripsX = 96;
	private const int StripsY = 174;
	private const int StripWidth = 32, StripHeight = 26;
	private const int WomenParts = 0, MenParts = 40, FirstStrip = 96, MenClothes = 104;
	private const int FirstSingle = 108, WomenClothes = 112;
	private const int SmallTiles = 16, SmallTilesPerRow = 8;
	private const int SmallTileStep = 9, SmallTilesY = 175, SmallTileSize = 8;
	private const int FirstSmallTile = 80;
	private const short NoFace = -1; // State.BackdropCode's empty value
	private const int FileFailed = 99;

	public LibraryPictures(Boundaries world)
	{
		this.world = world;
		this.ArchiveHandle = NoArchive;
	}

	/// <summary>
	/// The handle of the opened archive, or <c>NoArchive</c>.
	/// </summary>
	public int ArchiveHandle { get; set; }


	/// <summary>
	/// Opens the archive and keeps its handle; false when it cannot be
	/// opened.
	/// </summary>
	public bool OpenArchive(string name)
	{
		// A nonzero DosOpen result means failure, and the earlier handle is then kept.
		if (this.world.Files.DosOpen(name, 0, out int handle) != 0) return false;
		this.ArchiveHandle = handle;
		return true;
	}


	/// <summary>
	/// Opens a resource: seeks to its entry in the archive when the archive
	/// holds it, otherwise opens the file with the given mode. Returns the
	/// handle to read it through; a failure ends the run through
	/// <see cref="FatalError"/>.
	/// </summary>
	public int OpenResource(string name, int mode)
	{
		// Archive resources share one handle and its position, so one must be fully read before
		// the next is opened. The mode is not used for them.
		if (this.FindInArchive(name) is int offset)
		{
			if (this.world.Files.DosSeek(this.ArchiveHandle, offset) != 0) this.FatalError(name);
			return this.ArchiveHandle;
		}

		if (this.world.Files.DosOpen(name, mode, out int handle) != 0) this.FatalError(name);
		return handle;
	}

	/// <summary>
	/// Closes a resource; the archive stays open.
	/// </summary>
	public void CloseResource(int handle)
	{
		// The archive handle is never closed here. A failed close ends the run with an empty name.
		if (handle != this.ArchiveHandle && this.world.Files.DosClose(handle) != 0) this.FatalError("");
	}

	/// <summary>
	/// Reads a picture and puts it line by line onto the page, using its
	/// four-colour table when it has one and a replacement picture when
	/// one is registered.
	/// </summary>
	public void LoadPicture(int page, string name)
	{
		int handle = this.OpenResource(name, 0);
		PictureFile picture = PictureFile.Read(this.ReadToEnd(handle));
		byte[]? fourColors = picture.FourColourTable;
		// A four-colour table is passed as the second colour map.
		if (fourColors != null) this.world.Graphics.SetColorMaps(default, fourColors);
		// A replacement is looked up by name and size, and its pixels are used when one is found.
		// They must hold Width × Height bytes.
		byte[]? source = this.world.PictureReplacements?.Find(name, picture.Width, picture.Height)?.Pixels ?? picture.Pixels;
		for (int y = 0; y < picture.Height; y++)
		{
			source.AsSpan(y * picture.Width, picture.Width).CopyTo(this._lineBuffer);
			this.world.Graphics.PutPicLine(this._lineBuffer, page, y, 0, picture.Width);
		}
		this.CloseResource(handle);
	}


	/// <summary>
	/// Loads a face sheet; the same as <see cref="LoadPicture"/>.
	/// </summary>
	public void LoadPictureSwapped(string name, int page)
	{
		// This is the same load with the arguments in the other order.
		this.LoadPicture(page, name);
	}

	/// <summary>
	/// Reads a picture resource into a pixel buffer.
	/// </summary>
	public byte[] LoadPictureSurface(string name)
	{
		int handle = this.OpenResource(name, 0);
		byte[] surface = PictureFile.ReadBlock(this.ReadToEnd(handle));
		this.CloseResource(handle);
		return surface;
	}


	/// <summary>
	/// Loads the two face sheets and cuts them into face parts, clothes,
	/// strips and single pieces.
	/// </summary>
	public void LoadFacesPic(IList<Image> sprite, string womenSheet, string menSheet)
	{
		// Both sheets land on page 2, so the women's parts and clothes must be cut before the
		// men's sheet replaces them.
		this.LoadPicture(FacesPage, womenSheet);
		this.CutFaceParts(sprite, WomenParts);
		this.CutClothes(sprite, WomenClothes);
		this.LoadPicture(FacesPage, menSheet);
		this.CutFaceParts(sprite, MenParts);
		// The strips, the clothes from slot 104 and the single pieces all come from the men's
		// sheet.
		for (int i = 0; i < Strips; i++)
		{
			sprite[FirstStrip + i] = this.world.Graphics.CutImage(FacesPage, StripsX + i * StripWidth, StripsY, StripWidth, StripHeight);
		}
		this.CutClothes(sprite, MenClothes);
		sprite[FirstSingle] = this.world.Graphics.CutImage(FacesPage, 73, SmallTilesY, 21, 22);
		sprite[109] = this.world.Graphics.CutImage(FacesPage, 307, 0, 11, 8);
		sprite[110] = this.world.Graphics.CutImage(FacesPage, 307, 9, 12, 8);
		sprite[111] = this.world.Graphics.CutImage(FacesPage, 257, 160, 26, 14);
	}

	/// <summary>
	/// Loads the face sheets and cuts the small tiles, then clears the
	/// backdrop code.
	/// </summary>
	public void LoadPictures(ILibraryState state, IList<Image> sprite, string womenSheet, string menSheet)
	{
		// The small tiles are cut from the men's sheet, still on page 2, inside the same cut
		// session.
		this.world.Graphics.BeginImageCuts();
		this.LoadFacesPic(sprite, womenSheet, menSheet);
		for (int i = 0; i < SmallTiles; i++)
		{
			// For example, tile 9 gives x = 1 * 9 = 9 and y = 1 * 9 + 175 = 184. The 16 tiles fill
			// slots 80 to 95.
			int tileX = i % SmallTilesPerRow * SmallTileStep;
			int tileY = i / SmallTilesPerRow * SmallTileStep + SmallTilesY;
			sprite[FirstSmallTile + i] = this.world.Graphics.CutImage(FacesPage, tileX, tileY, SmallTileSize, SmallTileSize);
		}
		this.world.Graphics.EndImageCuts();
		// NoFace makes the next box draw no backdrop face.
		state.Animation.BackdropCode = NoFace;
	}

	// Face parts are cut from 32x35 cells, eight to a row, each part
	// 30x33 and one pixel in from the cell's corner.
	private void CutFaceParts(IList<Image> sprite, int first)
	{
		for (int i = 0; i < FaceParts; i++)
		{
			// For example, part 10 gives x = 2 * 32 + 1 = 65 and y = 1 * 35 + 1 = 36. Forty parts
			// fill five rows; women use slots 0 to 39 and men 40 to 79.
			int partX = i % FacePartsPerRow * FacePartCellWidth + 1;
			int partY = i / FacePartsPerRow * FacePartCellHeight + 1;
			sprite[first + i] = this.world.Graphics.CutImage(FacesPage, partX, partY, FacePartWidth, FacePartHeight);
		}
	}

	private void CutClothes(IList<Image> sprite, int first)
	{
		for (int i = 0; i < Clothes; i++)
		{
			// Four clothes sit in a column at x 257, with tops at 0, 20, 40 and 60.
			sprite[first + i] = this.world.Graphics.CutImage(FacesPage, ClothesX, ClothesRowHeight * i, ClothesWidth, ClothesHeight);
		}
	}

	/// <summary>
	/// Reads the handle to the end of the file, a block at a time.
	/// </summary>
	public byte[] ReadToEnd(int handle)
	{
		List<byte> result = new();
		byte[] block = new byte[BlockSize];
		// A failed read ends the loop like end of file and returns what was read so far.
		while (this.world.Files.DosRead(handle, block, out int read) == 0 && read > 0)
		{
			result.AddRange(block.AsSpan(0, read));
		}
		return result.ToArray();
	}

	/// <summary>
	/// Writes the resource name to stderr and ends the run.
	/// </summary>
	public void FatalError(string name)
	{
		// The name is written as Latin-1 bytes, and the run ends with code 99.
		this.world.Files.Write(2, Encoding.Latin1.GetBytes(name));
		throw new ProgramExitException(FileFailed);
	}
}
