/*
 * Binds the program to a native SDL3 library and wraps the calls the host needs for windows,
 * rendering, input, audio, dialogs and GPU render states. ConfigureLibrary registers an import
 * resolver on this assembly. When the runtime later resolves an SDL_ import, it asks
 * ResolveLibrary for a handle, and the resolver probes candidate paths in order and keeps the
 * first one that exports SDL_CreateWindowWithProperties. Explicit-layout structs overlay SDL's
 * event union and related records so they can be read field by field. Helper methods turn integer
 * rectangles, SDL-owned arrays and UTF-8 pointers into managed values, and free SDL allocations
 * where they take ownership of them.
 */
using System.Runtime.InteropServices;

namespace CovertAction.Host.Sdl;

/// <summary>
///     <see href="https://wiki.libsdl.org/SDL3">SDL3</see> is used as a plain audio/render/input/window
///     backend — game logic stays in the .NET code.  SDL 3.2 or later is required (it uses
///     SDL_CreateWindowWithProperties, SDL_CreateRendererWithProperties and SDL_OpenURL).
/// </summary>
internal static class SdlNative
{
	/// <summary>
	/// Import name on every DllImport below. ResolveLibrary acts only for this exact,
	/// case-sensitive name.
	/// </summary>
	private const string LibraryName = "SDL3";
	/// <summary>
	/// Guards the explicit path and the installed flag, so concurrent ConfigureLibrary calls
	/// register the resolver at most once.
	/// </summary>
	private static readonly object ResolverLock = new();
	/// <summary>
	/// Read lazily by CandidateLibraryPaths each time a resolution runs. Null or whitespace means
	/// there is no explicit candidate.
	/// </summary>
	private static string? _explicitLibraryPath;
	/// <summary>
	/// Set once the resolver is registered. NativeLibrary.SetDllImportResolver throws if a resolver
	/// is already set for the assembly, so a second registration has to be skipped.
	/// </summary>
	private static bool _resolverInstalled;

	/// <summary>
	/// Stores the path before the early return. A repeated call therefore still replaces the
	/// candidate the resolver tries first, while the resolver itself is registered only on the
	/// first call. Call it before the first SDL call if the explicit path is to take part in
	/// resolution.
	/// </summary>
	internal static void ConfigureLibrary(string? explicitLibraryPath)
	{
		lock (ResolverLock)
		{
			_explicitLibraryPath = explicitLibraryPath;
			if (_resolverInstalled)
				return;

			// Registered on this assembly only, so only its DllImports pass through
			// ResolveLibrary.
			NativeLibrary.SetDllImportResolver(typeof(SdlNative).Assembly, ResolveLibrary);
			_resolverInstalled = true;
		}
	}

	/// <summary>
	/// Runs the same probe the runtime would, without calling into SDL, so a caller can test up
	/// front for a usable SDL 3.2+ library. A successful probe loads a handle that is not freed
	/// here. The probe reads _explicitLibraryPath, so an explicit path counts only if
	/// ConfigureLibrary ran first.
	/// </summary>
	internal static bool CanLoad() =>
		ResolveLibrary(LibraryName, typeof(SdlNative).Assembly, null) != nint.Zero;

	/// <summary>
	/// Copies SDL's current error message into a managed string. A null pointer or an empty message
	/// yields the fixed fallback text, so callers always get something printable.
	/// </summary>
	internal static string GetErrorText()
	{
		nint pointer = SDL_GetError();
		string? message = pointer == nint.Zero ? null : Marshal.PtrToStringUTF8(pointer);
		return string.IsNullOrEmpty(message) ? "unknown SDL error" : message;
	}

	/// <summary>
	/// Resolver for the "SDL3" import name. Any other name returns zero, and the runtime then falls
	/// back to its default probing. The first candidate that both loads and exports
	/// SDL_CreateWindowWithProperties wins. Order therefore matters: explicit path, then
	/// COVERT_SDL3_PATH, then the app directory and its runtimes folder, then bare names. If no candidate qualifies, zero
	/// is returned and the runtime's own search decides, which is where an unresolved import
	/// surfaces.
	/// </summary>
	private static nint ResolveLibrary(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
	{
		// Other libraries this assembly imports keep the runtime's normal lookup.
		if (!string.Equals(libraryName, LibraryName, StringComparison.Ordinal))
			return nint.Zero;

		foreach (string candidate in CandidateLibraryPaths())
		{
			// Rooted candidates are skipped when the file is missing, without a load attempt. Bare
			// names such as "libSDL3.so.0" go straight to TryLoad and rely on the OS search path.
			// Example: on Linux with no SDL file beside the program, the rooted app-directory
			// "SDL3.dll" is skipped, the bare "SDL3.dll" fails to load, and probing moves on.
			if (Path.IsPathRooted(candidate) && !File.Exists(candidate))
				continue;
			// TryLoad reports failure instead of throwing, so an unloadable candidate is simply
			// passed over.
			if (!NativeLibrary.TryLoad(candidate, out nint handle))
				continue;
			// Reject SDL older than 3.2: it cannot be used (see the class comment).
			if (!NativeLibrary.TryGetExport(handle, "SDL_CreateWindowWithProperties", out _))
			{
				// The rejected handle is released before moving on, so an older SDL found first
				// does not stay loaded.
				NativeLibrary.Free(handle);
				Console.Error.WriteLine($"SDL: {candidate} is not an SDL3 library (SDL 3.2 or later); passed over.");
				continue;
			}

			// The first qualifying handle is returned as is, and the runtime uses it to bind the
			// import being resolved.
			return handle;
		}

		return nint.Zero;
	}

	/// <summary>
	/// Yields candidates lazily in priority order. Because ResolveLibrary stops at the first usable
	/// one, later entries are probed only when earlier ones are missing, fail to load or lack the
	/// SDL 3.2 export. The environment variable is read on each enumeration, so a change takes
	/// effect on the next resolution.
	/// </summary>
	private static IEnumerable<string> CandidateLibraryPaths()
	{
		if (!string.IsNullOrWhiteSpace(_explicitLibraryPath))
			yield return _explicitLibraryPath!;

		string? environmentPath = Environment.GetEnvironmentVariable("COVERT_SDL3_PATH");
		if (!string.IsNullOrWhiteSpace(environmentPath))
			yield return environmentPath;

		// The Windows file name beside the program comes first, then the same name left to the OS
		// search. On other platforms both simply fail to load and are passed over.
		yield return Path.Combine(AppContext.BaseDirectory, "SDL3.dll");
		yield return "SDL3.dll";
		yield return Path.Combine(AppContext.BaseDirectory, "libSDL3.so.0");
		// The ppy.SDL3-CS package's library, under runtimes/<rid>/native/ beside the program.
		yield return Path.Combine(AppContext.BaseDirectory, "runtimes", RuntimeInformation.RuntimeIdentifier, "native",
			OperatingSystem.IsWindows() ? "SDL3.dll" : OperatingSystem.IsMacOS() ? "libSDL3.dylib" : "libSDL3.so");
		// Bare Unix names come last, so a library shipped beside the program is preferred. The
		// versioned name is tried before the unversioned one.
		yield return "libSDL3.so.0";
		yield return "libSDL3.so";
		yield return "libSDL3.dylib";
	}

	/// <summary>
	/// Flag bits for SDL_Init, SDL_InitSubSystem and SDL_QuitSubSystem, combined with bitwise OR.
	/// Example: InitVideo | InitAudio gives 0x30.
	/// </summary>
	internal const uint InitVideo = 0x00000020;
	internal const uint InitAudio = 0x00000010;
	internal const uint InitEvents = 0x00004000;

	/// <summary>
	/// Window flag bits, 64-bit in SDL3, hence ulong. They are used by SDL_CreateWindow,
	/// CreateCentredWindow's flags property and SDL_GetWindowFlags. Example: WindowResizable |
	/// WindowHighPixelDensity gives 0x2020.
	/// </summary>
	internal const ulong WindowFullscreen = 0x1;
	internal const ulong WindowHidden = 0x8;
	internal const ulong WindowBorderless = 0x10;
	internal const ulong WindowResizable = 0x20;
	internal const ulong WindowHighPixelDensity = 0x2000;

	/// <summary>
	/// Access modes for SDL_CreateTexture. A target texture can be bound with SDL_SetRenderTarget.
	/// </summary>
	internal const int TextureAccessStatic = 0;
	internal const int TextureAccessStreaming = 1;
	internal const int TextureAccessTarget = 2;

	// SDL_PIXELFORMAT_ARGB8888 packed as 0xAARRGGBB ints fills pixels[] directly.
	internal const uint PixelFormatArgb8888 = 372645892;
	/// <summary>
	/// Values for SDL_SetTextureScaleMode and SDL_GetTextureScaleMode.
	/// </summary>
	internal const int ScaleModeNearest = 0;
	internal const int ScaleModeLinear = 1;
	internal const int ScaleModePixelArt = 2;
	internal const uint BlendModeNone = 0;
	internal const uint BlendModeBlend = 1;

	/// <summary>
	/// Event type codes, compared against SdlEvent.Type after SDL_PollEvent or SDL_WaitEvent.
	/// </summary>
	internal const uint EventQuit = 0x100;
	/// <summary>
	/// EventWindowFirst and EventWindowLast bound the inclusive range that SdlEvent.IsWindowEvent
	/// tests. The named window events between them all fall inside that range.
	/// </summary>
	internal const uint EventWindowFirst = 0x202;
	internal const uint EventWindowResized = 0x206;
	internal const uint EventWindowPixelSizeChanged = 0x207;
	internal const uint EventWindowMouseEnter = 0x20c;
	internal const uint EventWindowMouseLeave = 0x20d;
	internal const uint EventWindowFocusGained = 0x20e;
	internal const uint EventWindowLast = 0x21a;
	internal const uint EventKeyDown = 0x300;
	internal const uint EventKeyUp = 0x301;
	internal const uint EventTextInput = 0x303;
	internal const uint EventMouseMotion = 0x400;
	internal const uint EventMouseButtonDown = 0x401;
	internal const uint EventMouseButtonUp = 0x402;
	internal const uint EventMouseWheel = 0x403;
	/// <summary>
	/// Compared with SdlMouseWheelEvent.Direction. When they are equal, SDL reports the wheel
	/// deltas inverted, and negating them gives the physical direction.
	/// </summary>
	internal const uint MouseWheelFlipped = 1;
	internal const uint EventDropFile = 0x1000;
	internal const uint EventUser = 0x8000;

	// SDL_WINDOWPOS_CENTERED_DISPLAY(0): a SDL_WINDOWPOS_CENTERED_MASK (0x2FFF0000) window position
	// with display index 0 in the low bits.
	internal const int WindowCentered = unchecked((int)0x2FFF0000);

	#region SDL_Init flags

	/// <summary>
	/// Controller subsystem bits, passed to SDL_InitSubSystem and SDL_QuitSubSystem like the flags
	/// above.
	/// </summary>
	internal const uint InitJoystick = 0x000200;
	internal const uint InitGamepad = 0x002000;

	#endregion

	#region Keyboard, mouse and hint constants

	// SDL3 keycodes and modifiers; keys without a character are SDL_SCANCODE_TO_KEYCODE mappings
	// (scancode | (1 << 30)).  ScancodeF11/ScancodeF12 are raw scancodes.
	internal const int KeyTab = 0x09;
	internal const int KeyV = 0x76;
	/// <summary>
	/// Worked relation: KeyF12 below is 0x40000045, which is ScancodeF12 (69, or 0x45) with bit 30
	/// set. These raw values are compared with SdlKeyboardEvent.Scancode, not Key.
	/// </summary>
	internal const int ScancodeF11 = 68;
	internal const int ScancodeF12 = 69;
	/// <summary>
	/// Equals KeyModLeftCtrl | KeyModRightCtrl (0x40 | 0x80), so masking a modifier state with it
	/// detects either Ctrl key.
	/// </summary>
	internal const int KeyModCtrl = 0x0c0; // both Ctrl bits
	/// <summary>
	/// Values of SdlMouseButtonEvent.Button.
	/// </summary>
	internal const byte MouseButtonLeft = 1;
	internal const byte MouseButtonRight = 3;
	/// <summary>
	/// Character keys use their character codes; for example KeyReturn 0x0d is carriage return and
	/// KeyA 0x61 is lowercase 'a'.
	/// </summary>
	internal const int KeyReturn = 0x0d;
	internal const int KeyEscape = 0x1b;
	internal const int KeySpace = 0x20;
	internal const int KeyMinus = 0x2d;
	internal const int KeyBackspace = 0x08;
	internal const int Key1 = 0x31;
	internal const int Key2 = 0x32;
	internal const int Key3 = 0x33;
	internal const int Key4 = 0x34;
	internal const int Key5 = 0x35;
	internal const int KeyA = 0x61;
	internal const int KeyB = 0x62;
	internal const int KeyC = 0x63;
	internal const int KeyD = 0x64;
	internal const int KeyE = 0x65;
	internal const int KeyF = 0x66;
	internal const int KeyG = 0x67;
	internal const int KeyJ = 0x6a;
	internal const int KeyL = 0x6c;
	internal const int KeyM = 0x6d;
	internal const int KeyP = 0x70;
	internal const int KeyQ = 0x71;
	internal const int KeyR = 0x72;
	internal const int KeyS = 0x73;
	internal const int KeyT = 0x74;
	internal const int KeyU = 0x75;
	/// <summary>
	/// Keys without a character carry bit 30. KeyF1 0x4000003a is scancode 58 with 1 &lt;&lt; 30
	/// added.
	/// </summary>
	internal const int KeyF1 = 0x4000003a;
	internal const int KeyF2 = 0x4000003b;
	internal const int KeyF3 = 0x4000003c;
	internal const int KeyF4 = 0x4000003d;
	internal const int KeyF5 = 0x4000003e;
	internal const int KeyF6 = 0x4000003f;
	internal const int KeyF10 = 0x40000043;
	internal const int KeyF12 = 0x40000045;
	internal const int KeyPageUp = 0x4000004b;
	internal const int KeyHome = 0x4000004a;
	internal const int KeyEnd = 0x4000004d;
	internal const int KeyDelete = 0x7f;
	internal const int KeyKeypadEnter = 0x40000058;
	internal const int KeyPageDown = 0x4000004e;
	internal const int KeyRight = 0x4000004f;
	internal const int KeyLeft = 0x40000050;
	internal const int KeyDown = 0x40000051;
	internal const int KeyUp = 0x40000052;
	internal const int KeyKeypadMinus = 0x40000056;
	/// <summary>
	/// Keycodes of the Shift and Ctrl keys themselves. KeyLeftShift and KeyRightShift carry
	/// scancodes 225 and 229, the same indices ShiftHeld reads from the keyboard state array.
	/// </summary>
	internal const int KeyLeftShift = 0x400000e1;
	internal const int KeyRightShift = 0x400000e5;
	internal const int KeyLeftCtrl = 0x400000e0;
	internal const int KeyRightCtrl = 0x400000e4;
	/// <summary>
	/// Modifier bits for SdlKeyboardEvent.Mod and SDL_GetModState. The two-bit masks, like
	/// KeyModAlt and KeyModGui, test the keys on both sides at once.
	/// </summary>
	internal const int KeyModLeftShift = 0x0001;
	internal const int KeyModRightShift = 0x0002;
	internal const int KeyModLeftCtrl = 0x0040;
	internal const int KeyModRightCtrl = 0x0080;
	internal const int KeyModAlt = 0x0300;
	internal const int KeyModGui = 0x0c00;
	internal const int KeyModCaps = 0x2000;
	internal const int KeyModAltGr = 0x4000;
	internal const int KeyInsert = 0x40000049;

	// SDL hint names.
	internal const string HintKeycodeOptions = "SDL_KEYCODE_OPTIONS";
	/// <summary>
	/// Hint names passed to SDL_SetHint as UTF-8. A hint only affects objects created after it is
	/// set, so set these before opening the audio device or creating the renderer.
	/// </summary>
	internal const string HintAudioDeviceSampleFrames = "SDL_AUDIO_DEVICE_SAMPLE_FRAMES";
	internal const string HintRenderDriver = "SDL_RENDER_DRIVER";
	/// <summary>
	/// Device id accepted by SDL_OpenAudioDeviceStream to mean the default playback device, instead
	/// of an id taken from PlaybackDevices.
	/// </summary>
	internal const uint AudioDeviceDefaultPlayback = 0xFFFFFFFF;

	#endregion

	#region Window hit-test results

	// SDL_HitTestResult values (include/SDL3/SDL_video.h).
	internal const int HitTestNormal = 0;
	/// <summary>
	/// Values that a hit-test callback registered with SDL_SetWindowHitTest returns for a point.
	/// They make the point a drag area or one of the eight resize edges and corners.
	/// </summary>
	internal const int HitTestDraggable = 1;
	internal const int HitTestResizeTopLeft = 2;
	internal const int HitTestResizeTop = 3;
	internal const int HitTestResizeTopRight = 4;
	internal const int HitTestResizeRight = 5;
	internal const int HitTestResizeBottomRight = 6;
	internal const int HitTestResizeBottom = 7;
	internal const int HitTestResizeBottomLeft = 8;
	internal const int HitTestResizeLeft = 9;

	#endregion

	#region Joystick/gamepad, blend and GPU constants

	// Joystick events and gamepad axes/buttons (from SDL_gamepad.h / SDL_joystick.h constants).
	internal const uint EventJoystickAdded = 0x605;
	/// <summary>
	/// Joystick add and remove event types. Joysticks() lists the ids present at one moment, and
	/// these events report later changes.
	/// </summary>
	internal const uint EventJoystickRemoved = 0x606;
	/// <summary>
	/// Axis and button indices for SDL_GetGamepadAxis and SDL_GetGamepadButton. Face buttons are
	/// named by position, not by their printed label.
	/// </summary>
	internal const int GamepadAxisLeftX = 0;
	internal const int GamepadAxisLeftY = 1;
	internal const int GamepadButtonSouth = 0;
	internal const int GamepadButtonEast = 1;
	internal const int GamepadButtonWest = 2;
	internal const int GamepadButtonNorth = 3;
	internal const int GamepadButtonDpadUp = 11;
	internal const int GamepadButtonDpadDown = 12;
	internal const int GamepadButtonDpadLeft = 13;
	internal const int GamepadButtonDpadRight = 14;
	/// <summary>
	/// Blend modes beyond None and Blend. Custom modes come from SDL_ComposeCustomBlendMode using
	/// the factor and operation values below. For example, source factor DstColor, destination
	/// factor Zero and operation Add give src * dst + dst * 0, which multiplies the source into the
	/// target.
	/// </summary>
	internal const uint BlendModeMod = 0x00000004;
	internal const uint BlendModeBlendPremultiplied = 0x00000010;
	internal const int BlendFactorZero = 0x1;
	internal const int BlendFactorOne = 0x2;
	internal const int BlendFactorOneMinusSrcAlpha = 0x6;
	internal const int BlendFactorDstColor = 0x7;
	internal const int BlendOperationAdd = 0x1;
	/// <summary>
	/// Property names for SDL_CreateRendererWithProperties: the renderer name and window, plus
	/// flags telling a GPU renderer which shader formats the caller can supply.
	/// </summary>
	internal const string PropRendererCreateName = "SDL.renderer.create.name";
	internal const string PropRendererCreateWindow = "SDL.renderer.create.window";
	internal const string PropRendererCreateShadersDxil = "SDL.renderer.create.gpu.shaders_dxil";
	internal const string PropRendererCreateShadersSpirv = "SDL.renderer.create.gpu.shaders_spirv";
	/// <summary>
	/// SDL_GetGPUShaderFormats returns a mask of these bits, so test a format with a bitwise AND.
	/// Example: (formats &amp; GpuShaderFormatSpirv) != 0.
	/// </summary>
	internal const uint GpuShaderFormatSpirv = 1u << 1;
	internal const uint GpuShaderFormatDxil = 1u << 3;
	internal const int GpuShaderStageFragment = 1;
	internal const string HintGpuDriver = "SDL_GPU_DRIVER";
	/// <summary>
	/// Sequential layout keeps the fields in the native create-info order. Code and Entrypoint are
	/// raw pointers, so the memory behind them must stay valid until SDL_CreateGPUShader returns.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct GpuShaderCreateInfo
	{
		/// <summary>
		/// Byte length of the shader code at Code.
		/// </summary>
		internal nuint CodeSize;
		internal nint Code;
		internal nint Entrypoint;
		/// <summary>
		/// One of the GpuShaderFormat bits, matching the bytes at Code.
		/// </summary>
		internal uint Format;
		/// <summary>
		/// Pipeline stage, such as GpuShaderStageFragment.
		/// </summary>
		internal int Stage;
		/// <summary>
		/// Counts of samplers, storage textures, storage buffers and uniform buffers that the
		/// shader declares.
		/// </summary>
		internal uint NumSamplers;
		internal uint NumStorageTextures;
		internal uint NumStorageBuffers;
		internal uint NumUniformBuffers;
		/// <summary>
		/// Property-set id, with 0 for none.
		/// </summary>
		internal uint Props;
	}
	/// <summary>
	/// Each count pairs with the pointer after it, which addresses that many native items. A zero
	/// count can go with a zero pointer.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct GpuRenderStateCreateInfo
	{
		internal nint FragmentShader;
		internal int NumSamplerBindings;
		internal nint SamplerBindings;
		internal int NumStorageTextures;
		internal nint StorageTextures;
		internal int NumStorageBuffers;
		internal nint StorageBuffers;
		internal uint Props;
	}

	#endregion

	#region Structs

	/// <summary>
	/// Explicit layout overlays SDL's 128-byte event union. Type and every typed view start at
	/// offset 0, so after a poll the caller checks Type and then reads only the matching view.
	/// WindowId, Text and DropData read members that several event kinds place at the same fixed
	/// offsets, without a struct for each kind.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 128)]
	internal struct SdlEvent
	{
		[FieldOffset(0)] internal uint Type;
		[FieldOffset(0)] internal SdlKeyboardEvent Keyboard;
		[FieldOffset(0)] internal SdlMouseMotionEvent Motion;
		[FieldOffset(0)] internal SdlMouseButtonEvent Button;
		[FieldOffset(0)] internal SdlMouseWheelEvent Wheel;
		[FieldOffset(16)] internal uint WindowId;
		[FieldOffset(24)] internal nint Text; // SDL_TextInputEvent.text (borrowed; freed by the next poll)
		[FieldOffset(40)] internal nint DropData; // SDL_DropEvent.data

		/// <summary>
		/// Copies the borrowed text at once, so the managed string outlives the event. A null
		/// pointer gives an empty string.
		/// </summary>
		internal readonly string InputText() => SdlNative.Text(Text) ?? "";
		/// <summary>
		/// Null when SDL supplied no data pointer.
		/// </summary>
		internal readonly string? DroppedPath() => SdlNative.Text(DropData);
		/// <summary>
		/// Example: Type 0x206 (resized) lies within 0x202 to 0x21a and counts as a window event,
		/// while 0x300 (key down) does not.
		/// </summary>
		internal readonly bool IsWindowEvent => Type is >= EventWindowFirst and <= EventWindowLast; // SDL_EVENT_WINDOW_FIRST..LAST
	}

	/// <summary>
	/// Keyboard view of SdlEvent. Offsets 4 to 7 are left unmapped, so the 64-bit Timestamp starts
	/// at offset 8.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 40)]
	internal struct SdlKeyboardEvent
	{
		[FieldOffset(0)] internal uint Type;
		[FieldOffset(8)] internal ulong Timestamp;
		[FieldOffset(16)] internal uint WindowId;
		[FieldOffset(20)] internal uint Which;
		/// <summary>
		/// Physical key position, compared with ScancodeF11 and ScancodeF12 and used as the index
		/// into SDL_GetKeyboardState.
		/// </summary>
		[FieldOffset(24)] internal int Scancode;
		/// <summary>
		/// Keycode, compared with the Key* constants.
		/// </summary>
		[FieldOffset(28)] internal int Key;
		/// <summary>
		/// Modifier bits, masked with the KeyMod* constants.
		/// </summary>
		[FieldOffset(32)] internal ushort Mod;
		[FieldOffset(34)] internal ushort Raw;
		/// <summary>
		/// Non-zero when the key is pressed. Repeat is non-zero for auto-repeated presses.
		/// </summary>
		[FieldOffset(36)] internal byte Down;
		[FieldOffset(37)] internal byte Repeat;
	}

	/// <summary>
	/// Button holds values such as MouseButtonLeft or MouseButtonRight. X and Y are window
	/// coordinates as floats.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 40)]
	internal struct SdlMouseButtonEvent
	{
		[FieldOffset(0)] internal uint Type;
		[FieldOffset(16)] internal uint WindowId;
		[FieldOffset(20)] internal uint Which;
		[FieldOffset(24)] internal byte Button;
		[FieldOffset(25)] internal byte Down;
		[FieldOffset(26)] internal byte Clicks;
		[FieldOffset(28)] internal float X;
		[FieldOffset(32)] internal float Y;
	}

	/// <summary>
	/// State is the bitmask of buttons held. XRelative and YRelative give the movement since the
	/// previous motion event.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 48)]
	internal struct SdlMouseMotionEvent
	{
		[FieldOffset(0)] internal uint Type;
		[FieldOffset(16)] internal uint WindowId;
		[FieldOffset(20)] internal uint Which;
		[FieldOffset(24)] internal uint State;
		[FieldOffset(28)] internal float X;
		[FieldOffset(32)] internal float Y;
		[FieldOffset(36)] internal float XRelative;
		[FieldOffset(40)] internal float YRelative;
	}

	/// <summary>
	/// X and Y are scroll amounts as floats, and IntegerX and IntegerY are whole scroll steps.
	/// MouseX and MouseY give the pointer position, and Direction is compared with
	/// MouseWheelFlipped.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 56)]
	internal struct SdlMouseWheelEvent
	{
		[FieldOffset(0)] internal uint Type;
		[FieldOffset(16)] internal uint WindowId;
		[FieldOffset(20)] internal uint Which;
		[FieldOffset(24)] internal float X;
		[FieldOffset(28)] internal float Y;
		[FieldOffset(32)] internal uint Direction;
		[FieldOffset(36)] internal float MouseX;
		[FieldOffset(40)] internal float MouseY;
		[FieldOffset(44)] internal int IntegerX;
		[FieldOffset(48)] internal int IntegerY;
	}

	/// <summary>
	/// Field order Format, Channels, Freq matches SDL_AudioSpec. It is passed by ref to open a
	/// stream and filled by SDL_GetAudioDeviceFormat.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct SdlAudioSpec
	{
		internal uint Format;
		internal int Channels;
		internal int Freq;
	}

	/// <summary>SDL_MessageBoxButtonData.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct MessageBoxButton
	{
		internal uint Flags;
		/// <summary>
		/// The value SDL_ShowMessageBox reports in buttonId when this button is chosen.
		/// </summary>
		internal int Id;
		internal nint Text; // UTF-8*
	}

	/// <summary>SDL_MessageBoxData.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct MessageBoxData
	{
		/// <summary>
		/// Title and Message are UTF-8 pointers that the caller allocates and keeps alive until
		/// SDL_ShowMessageBox returns. Buttons points to ButtonCount consecutive MessageBoxButton
		/// records, and zero for Window or ColorScheme means none.
		/// </summary>
		internal uint Flags;
		internal nint Window; // SDL_Window*
		internal nint Title;
		internal nint Message;
		internal int ButtonCount;
		internal nint Buttons; // SDL_MessageBoxButtonData[]
		internal nint ColorScheme; // SDL_MessageBoxColorScheme*
	}

	/// <summary>SDL_FRect.</summary>
	internal struct SdlFRect
	{
		/// <summary>
		/// Default sequential layout of four floats matches SDL_FRect, so the struct is passed by
		/// ref directly to the render calls.
		/// </summary>
		internal float X;
		internal float Y;
		internal float Width;
		internal float Height;

		/// <summary>
		/// Converts integer coordinates to float. Integers up to 16777216 in magnitude convert
		/// exactly.
		/// </summary>
		internal SdlFRect(int x, int y, int width, int height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}
	}

	/// <summary>SDL_Rect (integer rectangle).</summary>
	internal struct SdlRect
	{
		/// <summary>
		/// Filled by SDL_GetDisplayBounds and SDL_GetDisplayUsableBounds, and taken by the render
		/// helpers, which convert it to SdlFRect.
		/// </summary>
		internal int X;
		internal int Y;
		internal int Width;
		internal int Height;
	}

	/// <summary>SDL_Surface header (SDL 3.x layout).</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct SdlSurface
	{
		/// <summary>
		/// Only the leading fields are mirrored. ReadPixels reads this header with
		/// Marshal.PtrToStructure to get the size, the row pitch in bytes and the pixel pointer.
		/// Sequential layout aligns Pixels to pointer size, as a C compiler does for the native
		/// struct.
		/// </summary>
		internal uint Flags;
		internal uint Format;
		internal int Width;
		internal int Height;
		internal int Pitch;
		internal nint Pixels;
	}

	#endregion

	#region Signatures

	/// <summary>
	/// Cdecl delegate shape for SDL audio stream callbacks. A delegate marshalled to a function
	/// pointer must stay referenced while SDL can call it, or the garbage collector may reclaim it.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate void AudioStreamCallback(nint userdata, nint stream, int additional, int total);

	#endregion

	#region Basic functions

	/// <summary>
	/// SDL3 returns success as a one-byte C bool, so each bool import here marshals with U1.
	/// Default bool marshaling reads a four-byte value.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_Init(uint flags);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_Quit();

	/// <summary>
	/// Nanoseconds since SDL was initialised, matching the unit of SDL_DelayNS and
	/// SDL_DelayPrecise.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern ulong SDL_GetTicksNS();

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_DelayNS(ulong nanoseconds);
	/// <summary>
	/// SDL_DelayPrecise spends more CPU than SDL_DelayNS to wake closer to the requested time.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_DelayPrecise(ulong nanoseconds);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_InitSubSystem(uint flags);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_QuitSubSystem(uint flags);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_GetError();

	/// <summary>
	/// Strings are marshalled as NUL-terminated UTF-8 copies that last only for the call.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetHint([MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

	/// <summary>
	/// Property sets are numeric ids. A set is created, filled with the Set*Property calls, handed
	/// to a *WithProperties function, then destroyed, as CreateCentredWindow does.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern uint SDL_CreateProperties();

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_DestroyProperties(uint properties);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetStringProperty(uint properties,
		[MarshalAs(UnmanagedType.LPUTF8Str)] string name,
		[MarshalAs(UnmanagedType.LPUTF8Str)] string value);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetNumberProperty(uint properties,
		[MarshalAs(UnmanagedType.LPUTF8Str)] string name,
		long value);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetBooleanProperty(uint properties,
		[MarshalAs(UnmanagedType.LPUTF8Str)] string name,
		[MarshalAs(UnmanagedType.U1)] bool value);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetPointerProperty(uint properties,
		[MarshalAs(UnmanagedType.LPUTF8Str)] string name,
		nint value);

	/// <summary>
	/// Returns defaultValue when the property is absent, which WindowsHandle relies on.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_GetPointerProperty(uint properties,
		[MarshalAs(UnmanagedType.LPUTF8Str)] string name,
		nint defaultValue);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_CreateWindowWithProperties(uint properties);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_CreateWindow([MarshalAs(UnmanagedType.LPUTF8Str)] string title,
		int width,
		int height,
		ulong flags);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_DestroyWindow(nint window);

	/// <summary>
	/// Size in window coordinates. SDL_GetRenderOutputSize gives the size in pixels, which differs
	/// on high-density displays.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_GetWindowSize(nint window, out int width, out int height);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetWindowTitle(nint window, [MarshalAs(UnmanagedType.LPUTF8Str)] string title);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetWindowSize(nint window, int width, int height);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetWindowMinimumSize(nint window, int width, int height);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetWindowBordered(nint window, [MarshalAs(UnmanagedType.U1)] bool bordered);
	/// <summary>
	/// callback is a native function pointer that returns one of the HitTest* values. data is
	/// passed back to it unchanged.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetWindowHitTest(nint window, nint callback, nint data);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_MinimizeWindow(nint window);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_HideWindow(nint window);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_ShowWindow(nint window);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_RaiseWindow(nint window);
	/// <summary>
	/// Returns the current 64-bit flag mask. Example test: (SDL_GetWindowFlags(window) &amp;
	/// WindowFullscreen) != 0.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern ulong SDL_GetWindowFlags(nint window);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetWindowPosition(nint window, int x, int y);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetWindowFullscreen(nint window, [MarshalAs(UnmanagedType.U1)] bool fullscreen);

	/// <summary>
	/// Waits until pending changes such as fullscreen or resizing have taken effect.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SyncWindow(nint window);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern uint SDL_GetDisplayForWindow(nint window);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern uint SDL_GetPrimaryDisplay();
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_GetDisplayBounds(uint display, out SdlRect rectangle);
	/// <summary>
	/// Usable bounds exclude areas the system reserves, such as taskbars or docks.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_GetDisplayUsableBounds(uint display, out SdlRect rectangle);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern float SDL_GetDisplayContentScale(uint display);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern uint SDL_GetWindowProperties(nint window);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_CreateRenderer(nint window, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_DestroyRenderer(nint renderer);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_GetRendererName(nint renderer);

	/// <summary>
	/// A vsync of 1 waits for each refresh on present, and 0 turns syncing off.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetRenderVSync(nint renderer, int vsync);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_GetRenderOutputSize(nint renderer, out int width, out int height);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_CreateTexture(nint renderer,
		uint format,
		int access,
		int width,
		int height);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_DestroyTexture(nint texture);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetTextureScaleMode(nint texture, int scaleMode);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetTextureBlendMode(nint texture, uint blendMode);
	/// <summary>
	/// Builds a blend mode value for SDL_SetTextureBlendMode from BlendFactor* and BlendOperation*
	/// values. See the example beside BlendModeMod.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern uint SDL_ComposeCustomBlendMode(int srcColorFactor,
		int dstColorFactor,
		int colorOperation,
		int srcAlphaFactor,
		int dstAlphaFactor,
		int alphaOperation);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_GetTextureBlendMode(nint texture, out uint blendMode);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_GetTextureScaleMode(nint texture, out int scaleMode);
	/// <summary>
	/// Takes a property set filled with the PropRendererCreate* names.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_CreateRendererWithProperties(uint properties);
	/// <summary>
	/// GPU device behind a GPU renderer. Shader formats and the driver name are queried from it,
	/// and shaders for SDL_CreateGPURenderState are created on it.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_GetGPURendererDevice(nint renderer);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern uint SDL_GetGPUShaderFormats(nint device);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_GetGPUDeviceDriver(nint device);
	/// <summary>
	/// Returns zero on failure. The shader is released with SDL_ReleaseGPUShader on the same
	/// device.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_CreateGPUShader(nint device, ref GpuShaderCreateInfo createInfo);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_ReleaseGPUShader(nint device, nint shader);
	/// <summary>
	/// Returns zero on failure. SDL_SetGPURenderState binds the state on the renderer, passing zero
	/// returns the renderer to its default rendering, and SDL_DestroyGPURenderState frees it.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_CreateGPURenderState(nint renderer, ref GpuRenderStateCreateInfo createInfo);
	/// <summary>
	/// The float array is pinned only for the length of the call.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetGPURenderStateFragmentUniforms(nint state,
		uint slotIndex,
		float[] data,
		uint length);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetGPURenderState(nint renderer, nint state);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_DestroyGPURenderState(nint state);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetTextureColorMod(nint texture, byte red, byte green, byte blue);

	/// <summary>
	/// Rectangle zero means the whole texture. Pitch is the number of bytes per source row; for
	/// example, 320 ARGB8888 pixels give 1280. [In] means the array is only read, so nothing is
	/// copied back.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_UpdateTexture(nint texture, nint rectangle, [In] int[] pixels, int pitch);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_UpdateTexture(nint texture, nint rectangle, [In] uint[] pixels, int pitch);

	/// <summary>
	/// Updates only the given rectangle, reading from native memory.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_UpdateTexture(nint texture, ref SdlRect rectangle, nint pixels, int pitch);

	/// <summary>
	/// Binds SDL_UpdateTexture under a second name, taking both the rectangle and the pixels as raw
	/// pointers.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_UpdateTexture")]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_UpdateTextureFrom(nint texture, nint rectangle, nint pixels, int pitch);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_RenderClear(nint renderer);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetRenderDrawColor(nint renderer,
		byte red,
		byte green,
		byte blue,
		byte alpha);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetRenderDrawBlendMode(nint renderer, uint blendMode);

	/// <summary>
	/// Both of these names bind to SDL_RenderTexture. A zero source draws the whole texture, while
	/// the Part form passes a source rectangle.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_RenderTexture")]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_RenderTextureTo(nint renderer, nint texture, nint source, ref SdlFRect destination);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_RenderTexture")]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_RenderTexturePart(nint renderer, nint texture, ref SdlFRect source, ref SdlFRect destination);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_RenderFillRect(nint renderer, ref SdlFRect rectangle);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_RenderPresent(nint renderer);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_FlushRenderer(nint renderer);

	/// <summary>
	/// A zero texture sends rendering back to the window.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_SetRenderTarget(nint renderer, nint texture);

	/// <summary>
	/// Returns a new surface read from the current target, or zero on failure. The caller owns it
	/// and frees it with SDL_DestroySurface.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_RenderReadPixels(nint renderer, nint rectangle);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_ConvertSurface(nint surface, uint format);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_DestroySurface(nint surface);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_StartTextInput(nint window);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_StopTextInput(nint window);

	/// <summary>
	/// Returns false when the queue is empty. The Text and DropData pointers in the event stay
	/// valid only until the next poll.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_PollEvent(out SdlEvent @event);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_PushEvent(ref SdlEvent @event);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_WaitEvent(out SdlEvent @event);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_WaitEventTimeout(out SdlEvent @event, int milliseconds);
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_PumpEvents();
	/// <summary>
	/// Discards queued events whose types lie in the inclusive range, for example EventKeyDown to
	/// EventTextInput.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_FlushEvents(uint minType, uint maxType);
	/// <summary>
	/// Events of a disabled type are dropped instead of queued.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_SetEventEnabled(uint type, [MarshalAs(UnmanagedType.U1)] bool enabled);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_ShowCursor();

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_HideCursor();

	#endregion

	#region Helpers

	/// <summary>
	/// Centres on a display by packing its id into the centred-position mask: display 0 gives
	/// 0x2FFF0000 and display 2 gives 0x2FFF0002. In C#, int | uint widens to long, so the value is
	/// cast back to int before it becomes the number property. Returns zero on failure, and the
	/// property set is destroyed in finally whether creation worked or threw.
	/// </summary>
	internal static nint CreateCentredWindow(string title, int width, int height, ulong flags, uint display = 0)
	{
		uint properties = SDL_CreateProperties();
		try
		{
			SDL_SetStringProperty(properties, "SDL.window.create.title", title);
			SDL_SetNumberProperty(properties, "SDL.window.create.x", (int)(WindowCentered | display));
			SDL_SetNumberProperty(properties, "SDL.window.create.y", (int)(WindowCentered | display));
			SDL_SetNumberProperty(properties, "SDL.window.create.width", width);
			SDL_SetNumberProperty(properties, "SDL.window.create.height", height);
			// The cast keeps the flag bits, and each Window* flag shown fits well inside a
			// positive long.
			SDL_SetNumberProperty(properties, "SDL.window.create.flags", (long)flags);
			return SDL_CreateWindowWithProperties(properties);
		}
		finally
		{
			SDL_DestroyProperties(properties);
		}
	}

	/// <summary>
	/// Zero when the window has no Win32 handle property, as on other platforms, because zero is
	/// passed as the default.
	/// </summary>
	internal static nint WindowsHandle(nint window) =>
		SDL_GetPointerProperty(SDL_GetWindowProperties(window), "SDL.window.win32.hwnd", nint.Zero);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_OpenURL([MarshalAs(UnmanagedType.LPUTF8Str)] string url);

	/// <summary>
	/// Converts the integer rectangle to SDL_FRect for SDL3's float render calls. A zero source
	/// draws the whole texture.
	/// </summary>
	internal static bool RenderCopy(nint renderer, nint texture, SdlRect destination)
	{
		SdlFRect rect = new(destination.X, destination.Y, destination.Width, destination.Height);
		return SDL_RenderTextureTo(renderer, texture, nint.Zero, ref rect);
	}

	/// <summary>
	/// Copies the source region of the texture, scaled to the destination. Both rectangles are
	/// converted to float.
	/// </summary>
	internal static bool RenderCopyPart(nint renderer, nint texture, SdlRect source, SdlRect destination)
	{
		SdlFRect sourceRect = new(source.X, source.Y, source.Width, source.Height);
		SdlFRect destinationRect = new(destination.X, destination.Y, destination.Width, destination.Height);
		return SDL_RenderTexturePart(renderer, texture, ref sourceRect, ref destinationRect);
	}

	/// <summary>
	/// Fills using the colour and blend mode last set with SDL_SetRenderDrawColor and
	/// SDL_SetRenderDrawBlendMode.
	/// </summary>
	internal static bool FillRect(nint renderer, SdlRect rectangle)
	{
		SdlFRect rect = new(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
		return SDL_RenderFillRect(renderer, ref rect);
	}

	/// <summary>
	/// Reads the current render target into pixels as 0xAARRGGBB values, with width ints per row.
	/// The raw surface is converted first and freed straight away; the converted surface is freed
	/// in finally. Only the overlap of the requested size and the surface is copied, so extra rows
	/// or columns keep their old values. Returns false if reading or conversion fails.
	/// </summary>
	internal static bool ReadPixels(nint renderer, int[] pixels, int width, int height)
	{
		nint raw = SDL_RenderReadPixels(renderer, nint.Zero);
		if (raw == nint.Zero)
			return false;

		// Normalize to ARGB8888 (channels in 0xAARRGGBB order).
		nint surface = SDL_ConvertSurface(raw, PixelFormatArgb8888);
		SDL_DestroySurface(raw);
		if (surface == nint.Zero)
			return false;

		try
		{
			SdlSurface header = Marshal.PtrToStructure<SdlSurface>(surface);
			int rows = Math.Min(height, header.Height);
			int copiedColumns = Math.Min(width, header.Width);
			for (int row = 0; row < rows; row++)
				Marshal.Copy(header.Pixels + row * header.Pitch, pixels, row * width, copiedColumns);
			return true;
		}
		finally
		{
			SDL_DestroySurface(surface);
		}
	}

	/// <summary>
	/// Device ids come back as a native array of 32-bit values that this method owns. It reads the
	/// array by index * 4 and frees it with SDL_free after the names are copied. A null array
	/// returns an empty list, and a null name becomes "?".
	/// </summary>
	internal static List<(uint Id, string Name)> PlaybackDevices()
	{
		var result = new List<(uint Id, string Name)>();
		nint list = SDL_GetAudioPlaybackDevices(out int count);
		if (list == nint.Zero)
			return result;

		for (int index = 0; index < count; index++)
		{
			uint id = (uint)Marshal.ReadInt32(list, index * 4);
			result.Add((id, Text(SDL_GetAudioDeviceName(id)) ?? "?"));
		}

		SDL_free(list);
		return result;
	}

	/// <summary>
	/// Ids are copied out of the SDL-owned array, which is then freed. A null array yields an empty
	/// list.
	/// </summary>
	internal static List<uint> Joysticks()
	{
		var result = new List<uint>();
		nint list = SDL_GetJoysticks(out int count);
		if (list == nint.Zero)
			return result;
		for (int index = 0; index < count; index++)
			result.Add((uint)Marshal.ReadInt32(list, index * 4));
		SDL_free(list);
		return result;
	}

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_ShowMessageBox(ref MessageBoxData data, out int buttonId);

	/// <summary>
	/// Returns text that SDL allocated; TakeString copies it and frees it.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_GetClipboardText();

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_free(nint memory);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_ShowFileDialogWithProperties(int type, nint callback, nint userdata, uint properties);

	/// <summary>
	/// For strings SDL hands over, such as clipboard text, this copies to a managed string and then
	/// frees the native one with SDL_free. Null stays null and nothing is freed. Borrowed pointers,
	/// such as names or event text, go through Text instead.
	/// </summary>
	internal static string? TakeString(nint text)
	{
		if (text == nint.Zero)
			return null;
		string? managed = Marshal.PtrToStringUTF8(text);
		SDL_free(text);
		return managed;
	}

	// SDL_FileDialogType values.
	internal const int FileDialogOpenFile = 0;
	internal const int FileDialogOpenFolder = 2;
	#endregion

	#region Audio subsystem

	/// <summary>
	/// device may be AudioDeviceDefaultPlayback. With a zero callback, the caller pushes data with
	/// SDL_PutAudioStreamData. The device opens paused, so SDL_ResumeAudioStreamDevice has to
	/// follow before anything plays.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_OpenAudioDeviceStream(uint device,
		ref SdlAudioSpec spec,
		nint callback,
		nint userdata);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_ResumeAudioStreamDevice(nint stream);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_AudioStreamDevicePaused(nint stream);

	/// <summary>
	/// length is in bytes. The data is converted from the stream's spec to the device format.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_PutAudioStreamData(nint stream, nint data, int length);

	/// <summary>
	/// Bytes still queued, or -1 on failure.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int SDL_GetAudioStreamQueued(nint stream);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_DestroyAudioStream(nint stream);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern uint SDL_GetAudioStreamDevice(nint stream);

	/// <summary>
	/// sampleFrames receives the device buffer size in sample frames. HintAudioDeviceSampleFrames
	/// can request a size before the device is opened.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_GetAudioDeviceFormat(uint device, out SdlAudioSpec spec, out int sampleFrames);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_GetAudioPlaybackDevices(out int count);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_GetAudioDeviceName(uint device);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_GetCurrentAudioDriver();
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int SDL_GetNumAudioDrivers();
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_GetAudioDriver(int index);

	#endregion

	#region Input and version

	/// <summary>
	/// Current modifier bits, masked with the KeyMod* constants.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern ushort SDL_GetModState();
	/// <summary>
	/// Borrowed array indexed by scancode, one byte per key, non-zero while the key is held.
	/// numkeys receives its length.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_GetKeyboardState(out int numkeys);
	/// <summary>
	/// Whether a Shift key is held: in the modifiers, or in the keys held (scancodes 225 and 229), where X11 keeps a
	/// Shift held before the window had the keyboard and drops it from the modifiers.
	/// </summary>
	internal static bool ShiftHeld()
	{
		// Example: Left Shift was held before the window had focus. The modifier bits are 0, but
		// byte 225 of the key array is 1, so this still returns true. Scancodes 225 and 229 are
		// the low bits of KeyLeftShift and KeyRightShift.
		nint keys = SDL_GetKeyboardState(out _);
		return (SDL_GetModState() & (KeyModLeftShift | KeyModRightShift)) != 0 || Marshal.ReadByte(keys, 225) != 0 || Marshal.ReadByte(keys, 229) != 0;
	}

	/// <summary>
	/// With keyEvent true, the result is the keycode as a key event would report it for that
	/// modifier state.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int SDL_GetKeyFromScancode(int scancode, ushort modstate, [MarshalAs(UnmanagedType.U1)] bool keyEvent);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_WarpMouseInWindow(nint window, float x, float y);
	/// <summary>
	/// Returns the mask of held buttons and writes the pointer position within the focused window.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern uint SDL_GetMouseState(out float x, out float y);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_GetJoysticks(out int count);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_IsGamepad(uint id);

	/// <summary>
	/// Returns zero on failure; close the result with SDL_CloseGamepad. SDL_IsGamepad tells whether
	/// an id from Joysticks() can be opened this way or only with SDL_OpenJoystick.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_OpenGamepad(uint id);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_CloseGamepad(nint gamepad);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_GamepadConnected(nint gamepad);

	/// <summary>
	/// Values span the signed 16-bit range, -32768 to 32767.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern short SDL_GetGamepadAxis(nint gamepad, int axis);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_GetGamepadButton(nint gamepad, int button);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_GetGamepadName(nint gamepad);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_OpenJoystick(uint id);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_CloseJoystick(nint joystick);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_JoystickConnected(nint joystick);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int SDL_GetNumJoystickAxes(nint joystick);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int SDL_GetNumJoystickButtons(nint joystick);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern short SDL_GetJoystickAxis(nint joystick, int axis);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool SDL_GetJoystickButton(nint joystick, int button);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern nint SDL_GetJoystickName(nint joystick);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void SDL_UpdateJoysticks();

	/// <summary>
	/// Packed version number, decoded by LinkedVersion.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int SDL_GetVersion();
	/// <summary>
	/// Converts a borrowed pointer and frees nothing. A zero pointer gives null despite the
	/// non-nullable return type, so callers add ?? as InputText and PlaybackDevices do.
	/// </summary>
	internal static string Text(nint text) =>
		text == nint.Zero ? null! : Marshal.PtrToStringUTF8(text)!;
	/// <summary>
	/// Example: 3002010 / 1000000 = 3, 3002010 / 1000 % 1000 = 2 and 3002010 % 1000 = 10, giving
	/// "3.2.10".
	/// </summary>
	internal static string LinkedVersion()
	{
		int raw = SDL_GetVersion();
		return $"{raw / 1000000}.{raw / 1000 % 1000}.{raw % 1000}";
	}
	#endregion
}
