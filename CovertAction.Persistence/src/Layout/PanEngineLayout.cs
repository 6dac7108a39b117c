/*
 * Maps the engine state reached through a PanEngineState onto fixed data-segment offsets, using
 * one of two address tables: AddFinal picks the Final table and AddGame picks the Game table. Add
 * registers each field with a StateLayout under a name from FieldName, reaching the PanEngineState
 * inside any TState through the pan delegate. LoadFarData and StoreFarData copy a separate far
 * block to and from that state: a script stack, a four-entry sound queue and 51 sprite records.
 * Places gives each table's segment offsets and its scratch byte ranges.
 */
using System.Buffers.Binary;
using CovertAction.Core.Animation;
using CovertAction.Core.Graphics;

namespace CovertAction.Persistence.Layout;

public static class PanEngineLayout
{
	/// <summary>
	/// Params maps offsets 2 through 13, so its last Int16 at offset 12 ends at 14; offsets 0 and 1
	/// are not mapped.
	/// </summary>
	public const int ParamsSize = 14;

	private const int RowBufferBytes = 320;

	private const int SpanTrackerBytes = 1616;

	/// <summary>
	/// The values are positional and follow the Addresses parameter order. For example, PanParams
	/// 24114 plus ParamsSize 14 gives 24128, which is FrameDeadline, whose four bytes end at 24132,
	/// which is ScriptOpcode.
	/// </summary>
	private static readonly Addresses Final = new(19160, 19178, 19196, 19198, 19200, 19218, 19236, 19254, 19256, 19258, 19260, 19262, 19264, 23482, 24096, 24098, 24100, 24102, 24104, 24106, 24108, 24110, 24112, 24114, 24128, 24132, 24134, 24136, 24138, 24140, 24142, 24148, 38612, 38622, 39138, 40576, 40580, 40862, 42408, 43518, 44020, 44592, 45834, 45838, 20506);

	private static readonly Addresses Game = new(16968, 16986, 17004, 17006, 17008, 17026, 17044, 17062, 17064, 17066, 17068, 17070, 17072, 21454, 21974, 21976, 21978, 21980, 21982, 21984, 21986, 21988, 21990, 21992, 22006, 22010, 22012, 22014, 22016, 22018, 22020, 22026, 36562, 36576, 37092, 38528, 38532, 38814, 40358, 41460, 41962, 42530, 43504, 43506, 18480);

	/// <summary>
	/// Every member is an int, so swapping two arguments in Final or Game still compiles but
	/// silently moves fields to the wrong offsets.
	/// </summary>
	private sealed record Addresses(int PanPortX, int PanWorkPortX, int PanPort, int PanWorkPort, int PanScreenCopyX, int PanSavedScreenX, int PanBackgroundX, int PanScreenCopy, int PanSavedScreen, int PanBackground, int AnimationScreen, int FrameParity, int PanMagic, int PanVersion, int FrameBudget, int PageState, int ScriptState, int AnimationPtr, int ScriptPc, int ScriptSegment, int ScriptSp, int AnimationSteps, int SoundQueueCount, int PanParams, int FrameDeadline, int ScriptOpcode, int ScriptWait, int PanHandle, int PanFileVersion, int PanPacked, int PanFileMagic, int PanRowBuffer, int FrameLength, int PanHasPalette, int PanPalette, int PanSegment, int FrameCounter, int PanError, int ScriptDone, int SpriteImages, int FileNamePointer, int IgnoreSkip, int PanPaletteType, int ScriptVars, int SpanTracker);

	public sealed record Places(int PanSegment, int ScriptSegment, int PanParams, int AnimationPtr,
		int FarSegmentFrame, IReadOnlyList<(int, int)> Scratch);

	public static StateLayout<AnimationParams> Params { get; } = new StateLayout<AnimationParams>("anim_params").Int16(2, "+0x02", p => p.U02, (p, v) => p.U02 = v).Int16(4, "+0x04 screen", p => p.Screen, (p, v) => p.Screen = v).Int16(6, "+0x06 speed", p => p.Speed, (p, v) => p.Speed = v).Int16(8, "+0x08 x", p => p.X, (p, v) => p.X = v).Int16(10, "+0x0a y", p => p.Y, (p, v) => p.Y = v).Int16(12, "+0x0c frame_length", p => p.FrameLength, (p, v) => p.FrameLength = v);

	/// <summary>
	/// Static initializers run in text order, so Final and Game must stay declared above this line;
	/// otherwise PlacesOf would receive null.
	/// </summary>
	public static Places FinalPlaces { get; } = PlacesOf(Final);

	public static Places GamePlaces { get; } = PlacesOf(Game);

	/// <summary>
	/// Records compare by value, and Final and Game differ, so the test picks the far frame for the
	/// table passed in. Each scratch pair is start and start plus length; for Final the row buffer
	/// gives (24148, 24468).
	/// </summary>
	private static Places PlacesOf(Addresses at) => new(at.PanSegment, at.ScriptSegment, at.PanParams,
		at.AnimationPtr, (at == Final) ? FinalFarFrame : GameFarFrame,
		[ (at.PanRowBuffer, at.PanRowBuffer + RowBufferBytes), (at.FileNamePointer, at.FileNamePointer + 2),
			(at.SpanTracker, at.SpanTracker + SpanTrackerBytes) ]);

	public static StateLayout<TState> AddFinal<TState>(StateLayout<TState> layout, Func<TState, PanEngineState> pan)
		=> Add(layout, Final, pan);

		private const int FinalFarFrame = 4020, GameFarFrame = 4322;

		/// <summary>
		/// The far block is 1000 stack words (bytes 0 to 1999), four queue words (2000 to 2007),
		/// then 51 sprite records of 52 bytes from 2008: 2008 + 51 × 52 = 4660.
		/// </summary>
		public const int FarDataSize = 4660;
		private const int SoundQueueAt = 2000;
		private const int SpritesAt = 2008;
		private const int SpriteSize = 52;

		public static StateLayout<TState> AddGame<TState>(StateLayout<TState> layout, Func<TState, PanEngineState> pan)
		=> Add(layout, Game, pan);

		/// <summary>
		/// far must hold at least FarDataSize bytes, or a slice throws ArgumentOutOfRangeException.
		/// ScriptStack, SoundQueue and Sprites must have at least 1000, 4 and 51 entries. The loop
		/// runs for index 0 through 50, which is 51 records.
		/// </summary>
		public static void LoadFarData(ReadOnlySpan<byte> far, PanEngineState state, int programSegment, byte[] program)
		{
			for (int i = 0; i < 1000; i++) state.ScriptStack[i] = BinaryPrimitives.ReadInt16LittleEndian(far[(2 * i)..]);
			for (int i = 0; i < 4; i++) state.SoundQueue[i] = BinaryPrimitives.ReadInt16LittleEndian(far[(SoundQueueAt + 2 * i)..]);
			for (int index = 0; index <= 50; index++)
			{
				var record = far.Slice(SpritesAt + index * SpriteSize, SpriteSize);
				var sprite = state.Sprites[index];
				sprite.Active = Word(record, 0) != 0;
				sprite.Stamp = Word(record, 2) != 0;
				sprite.Parent = Word(record, 4);
				sprite.OffsetX = Word(record, 6);
				sprite.OffsetY = Word(record, 8);
				sprite.X = Word(record, 10);
				sprite.Y = Word(record, 12);
				sprite.StartSpeed = Word(record, 14);
				sprite.Speed = Word(record, 16);
				sprite.Credit = Word(record, 18);
				for (int i = 0; i < 10; i++) sprite.LoopCounters[i] = Word(record, 20 + 2 * i);
				sprite.LoopDepth = Word(record, 40);
				sprite.ProgramStart = (ushort)Word(record, 42);
				sprite.Untracked = Word(record, 44);
				sprite.Pc = (ushort)Word(record, 46);
				// The cast to ushort lets segments above 0x7FFF match: the word 0x9000 reads as
				// -28672 but compares as 36864. Any other segment leaves PcSegment null.
				sprite.PcSegment = (ushort)Word(record, 48) == programSegment ? program : null;
				// Only byte 50 is read, so byte 51 of each record is ignored.
				sprite.Image = record[50];
			}
		}

		/// <summary>
		/// Writes into far in place. Bytes that are not written, such as byte 51 and some segment
		/// words, keep their previous contents, so passing the block that was loaded keeps them
		/// unchanged.
		/// </summary>
		public static void StoreFarData(PanEngineState state, Span<byte> far, int programSegment,
			byte[] program)
		{
			for (int i = 0; i < 1000; i++) BinaryPrimitives.WriteInt16LittleEndian(far[(2 * i)..], state.ScriptStack[i]);
			for (int i = 0; i < 4; i++) BinaryPrimitives.WriteInt16LittleEndian(far[(SoundQueueAt + 2 * i)..], state.SoundQueue[i]);
			for (int index = 0; index <= 50; index++)
			{
				var record = far.Slice(SpritesAt + index * SpriteSize, SpriteSize);
				var sprite = state.Sprites[index];
				PutFlag(record, 0, sprite.Active);
				PutFlag(record, 2, sprite.Stamp);
				Put(record, 4, sprite.Parent);
				Put(record, 6, sprite.OffsetX);
				Put(record, 8, sprite.OffsetY);
				Put(record, 10, sprite.X);
				Put(record, 12, sprite.Y);
				Put(record, 14, sprite.StartSpeed);
				Put(record, 16, sprite.Speed);
				Put(record, 18, sprite.Credit);
				for (int i = 0; i < 10; i++) Put(record, 20 + 2 * i, sprite.LoopCounters[i]);
				Put(record, 40, sprite.LoopDepth);
				Put(record, 42, sprite.ProgramStart);
				Put(record, 44, sprite.Untracked);
				Put(record, 46, sprite.Pc);
				// The segment word is written only when the sprite points into program; otherwise
				// the stored word stays as it was.
				if (sprite.PcSegment is not null && sprite.PcSegment == program)
					Put(record, 48, programSegment);
				record[50] = sprite.Image;
			}
		}

		private static short Word(ReadOnlySpan<byte> record, int at) => BinaryPrimitives.ReadInt16LittleEndian(record[at..]);
		/// <summary>
		/// The short cast keeps the low 16 bits. A ProgramStart or Pc of 40000 is stored as 0x9C40
		/// and comes back through the (ushort) casts in LoadFarData unchanged.
		/// </summary>
		private static void Put(Span<byte> record, int at, int value) => BinaryPrimitives.WriteInt16LittleEndian(record[at..], (short)value);

		private static void PutFlag(Span<byte> record, int at, bool value)
		{
			// Rewrites only when the truth value differs, so a stored 5 stays 5 while the flag is
			// still true, and a load then store leaves the bytes the same.
			if ((Word(record, at) != 0) != value) Put(record, at, value ? 1 : 0);
		}

		/// <summary>
		/// TState is not used. The address is formatted as four lowercase hex digits: 19160 with
		/// "pan_portX" gives "DS:4ad8 pan_portX".
		/// </summary>
		internal static string FieldName<TState>(int address, string name) => $"DS:{address:x4} {name}";

	/// <summary>
	/// Mutates layout and returns the same instance, so calls can be chained after AddFinal or
	/// AddGame.
	/// </summary>
	private static StateLayout<TState> Add<TState>(StateLayout<TState> layout, Addresses at,
		Func<TState, PanEngineState> pan)
	{
		(int, Func<TState, RasterPort>)[] ports =
		[
			(at.PanPortX, s => pan(s).PanPortX),
			(at.PanWorkPortX, s => pan(s).PanWorkPortX),
			(at.PanScreenCopyX, s => pan(s).PanScreenCopyX),
			(at.PanSavedScreenX, s => pan(s).PanSavedScreenX),
			(at.PanBackgroundX, s => pan(s).PanBackgroundX),
		];
		void Int16Of(int address, string name, Func<PanEngineState, short> get, Action<PanEngineState, short> set) =>
			layout.Int16(address, FieldName<TState>(address, name), s => get(pan(s)), (s, v) => set(pan(s), v));
		void Port(int address, string name, Func<PanEngineState, RasterPort> port) =>
			layout.Part(address, FieldName<TState>(address, name), RasterPortLayout.Layout, s => port(pan(s)));
		// Each pointer field receives the same five (address, port) pairs as the Port
		// registrations, which connects the pointer to the port records of this table.
		void Pointer(int address, string name, Func<PanEngineState, RasterPort> get, Action<PanEngineState, RasterPort> set) =>
			layout.Pointer(address, FieldName<TState>(address, name), s => get(pan(s)), (s, v) => set(pan(s), v), ports);

		Port(at.PanPortX, "pan_portX", p => p.PanPortX);
		Port(at.PanWorkPortX, "pan_work_portX", p => p.PanWorkPortX);
		Port(at.PanScreenCopyX, "pan_screen_copyX", p => p.PanScreenCopyX);
		Port(at.PanSavedScreenX, "pan_saved_screenX", p => p.PanSavedScreenX);
		Port(at.PanBackgroundX, "pan_backgroundX", p => p.PanBackgroundX);
		Pointer(at.PanPort, "pan_port", p => p.PanPort, (p, v) => p.PanPort = v);
		Pointer(at.PanWorkPort, "pan_work_port", p => p.PanWorkPort, (p, v) => p.PanWorkPort = v);
		Pointer(at.PanScreenCopy, "pan_screen_copy", p => p.PanScreenCopy, (p, v) => p.PanScreenCopy = v);
		Pointer(at.PanSavedScreen, "pan_saved_screen", p => p.PanSavedScreen, (p, v) => p.PanSavedScreen = v);
		Pointer(at.PanBackground, "pan_background", p => p.PanBackground, (p, v) => p.PanBackground = v);

		Int16Of(at.AnimationScreen, "animation_screen", p => p.AnimationScreen, (p, v) => p.AnimationScreen = v);
		Int16Of(at.PageState, "page_state", p => p.PageState, (p, v) => p.PageState = v);
		Int16Of(at.FrameParity, "frame_parity", p => p.FrameParity, (p, v) => p.FrameParity = v);
		// Stored as unsigned 32 bits. The casts are unchecked, so a stored 0xFFFFFFFF loads as -1
		// and is written back as 0xFFFFFFFF.
		layout.UInt32(at.FrameDeadline, FieldName<TState>(at.FrameDeadline, "frame_deadline"),
			s => (uint)pan(s).FrameDeadline, (s, v) => pan(s).FrameDeadline = (int)v);
		Int16Of(at.FrameLength, "frame_length", p => p.FrameLength, (p, v) => p.FrameLength = v);
		Int16Of(at.FrameBudget, "frame_budget", p => p.FrameBudget, (p, v) => p.FrameBudget = v);
		Int16Of(at.AnimationSteps, "animation_steps", p => p.AnimationSteps, (p, v) => p.AnimationSteps = v);
		Int16Of(at.FrameCounter, "frame_counter", p => p.FrameCounter, (p, v) => p.FrameCounter = v);
		Int16Of(at.IgnoreSkip, "ignore_skip", p => p.IgnoreSkip, (p, v) => p.IgnoreSkip = v);

		layout.Part(at.PanParams, FieldName<TState>(at.PanParams, "pan_params"), Params, s => pan(s).PanParams);

		// ScriptPc is unsigned, but the slot is read and written as a signed Int16, so 0xFFFF is
		// stored as -1 and restored as 65535.
		layout.Int16(at.ScriptPc, FieldName<TState>(at.ScriptPc, "script_pc"),
			s => (short)pan(s).ScriptPc, (s, v) => pan(s).ScriptPc = (ushort)v);
		Int16Of(at.ScriptSp, "script_sp", p => p.ScriptSp, (p, v) => p.ScriptSp = v);
		Int16Of(at.ScriptState, "script_state", p => p.ScriptState, (p, v) => p.ScriptState = v);
		Int16Of(at.ScriptWait, "script_wait", p => p.ScriptWait, (p, v) => p.ScriptWait = v);
		Int16Of(at.ScriptOpcode, "script_opcode", p => p.ScriptOpcode, (p, v) => p.ScriptOpcode = v);
		layout.Flag(at.ScriptDone, FieldName<TState>(at.ScriptDone, "script_done"),
			s => pan(s).ScriptDone, (s, v) => pan(s).ScriptDone = v);
		// 51 words starting at ScriptVars.
		layout.Int16Array(at.ScriptVars, 51, FieldName<TState>(at.ScriptVars, "script_vars"),
			s => pan(s).ScriptVars);
		Int16Of(at.SoundQueueCount, "sound_queue_count", p => p.SoundQueueCount, (p, v) => p.SoundQueueCount = v);

		// 250 entries starting at SpriteImages. Both the SpriteImages and Images accessors are
		// passed.
		layout.ImageArray(at.SpriteImages, 250, FieldName<TState>(at.SpriteImages, "sprite_images"),
			s => pan(s).SpriteImages, s => pan(s).Images);

		// A fixed 5-character text field. PanFileMagic below uses the same width.
		layout.Text(at.PanMagic, 5, FieldName<TState>(at.PanMagic, "pan_magic"),
			s => pan(s).PanMagic, (s, v) => pan(s).PanMagic = v);
		Int16Of(at.PanVersion, "pan_version", p => p.PanVersion, (p, v) => p.PanVersion = v);
		layout.Text(at.PanFileMagic, 5, FieldName<TState>(at.PanFileMagic, "pan_file_magic"),
			s => pan(s).PanFileMagic, (s, v) => pan(s).PanFileMagic = v);
		Int16Of(at.PanFileVersion, "pan_file_version", p => p.PanFileVersion, (p, v) => p.PanFileVersion = v);
		Int16Of(at.PanPacked, "pan_packed", p => p.PanPacked, (p, v) => p.PanPacked = v);
		Int16Of(at.PanHandle, "pan_handle", p => p.PanHandle, (p, v) => p.PanHandle = v);
		Int16Of(at.PanError, "pan_error", p => p.PanError, (p, v) => p.PanError = v);
		Int16Of(at.PanHasPalette, "pan_has_palette", p => p.PanHasPalette, (p, v) => p.PanHasPalette = v);
		Int16Of(at.PanPaletteType, "pan_palette_type", p => p.PanPaletteType, (p, v) => p.PanPaletteType = v);
		// A raw 774-byte run. For Final it spans 39138 to 39912.
		layout.Bytes(at.PanPalette, 774, FieldName<TState>(at.PanPalette, "pan_palette"),
			s => pan(s).PanPalette);
		return layout;
	}
}
