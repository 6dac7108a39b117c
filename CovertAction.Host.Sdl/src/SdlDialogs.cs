using System;
using System.IO;
using System.Runtime.InteropServices;
using CovertAction.Launcher;

namespace CovertAction.Host.Sdl;

/// <summary>The Load dialog over SDL's file dialog; see docs/HOST.adoc § 2.</summary>
internal static class SdlDialogs
{
    private static readonly object Lock = new();
    // One dialog can be pending at a time in this process, and the game waits until it is done.
    private static int _generation;
    /// <summary>
    /// A result counts only while its Generation matches the dialog in progress.
    /// </summary>
    private static (int Generation, bool Done, string? File, string? Error) _result;

    /// <summary>
    /// The starting location for the dialog: a directory is named with its trailing separator;
    /// anything else is passed on as it is.
    /// </summary>
    internal static string? Location(string start) => Directory.Exists(start) ? $"{start.TrimEnd('/', '\\')}{Path.DirectorySeparatorChar}" : start;

    /// <summary>
    /// Opens SDL's folder dialog over the window and pumps SDL's events until it is done: the
    /// folder chosen, or null where none was. A dialog that fails throws NotSupportedException
    /// with SDL's reason.
    /// </summary>
    internal static string? PickFolder(nint window, string title, string start)
    {
        int generation;
        lock (Lock)
        {
            generation = ++_generation;
            _result = (generation, false, null, null);
        }
        uint properties = SdlNative.SDL_CreateProperties();
        try
        {
            SdlNative.SDL_SetPointerProperty(properties, "SDL.filedialog.window", window);
            SdlNative.SDL_SetStringProperty(properties, "SDL.filedialog.title", title);
            if (Location(start) is { Length: > 0 } location)
                SdlNative.SDL_SetStringProperty(properties, "SDL.filedialog.location", location);
            unsafe
            {
                delegate* unmanaged[Cdecl]<nint, nint, int, void> chosen = &Chosen;
                SdlNative.SDL_ShowFileDialogWithProperties(SdlNative.FileDialogOpenFolder, (nint)chosen, generation, properties);
            }
        }
        finally
        {
            SdlNative.SDL_DestroyProperties(properties);
        }
        while (true)
        {
            lock (Lock)
            {
                if (_result.Done)
                {
                    if (_result.Error is { } error) throw new NotSupportedException(error);
                    return _result.File;
                }
            }
            // The dialog's answer comes through the event loop.
            SdlNative.SDL_PumpEvents();
            SdlNative.SDL_DelayNS(10_000_000UL);
        }
    }

    /// <remarks>
    /// The native callback: the desktop's dialog is modal, so this can run nested inside Pump's
    /// own call — it writes only its own generation's result.
    /// </remarks>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static void Chosen(nint userdata, nint filelist, int filter)
    {
        lock (Lock)
        {
            // userdata carries the generation number the dialog was opened with.
            if ((int)userdata != _result.Generation) return; // a dialog that has been given up on
            if (filelist == IntPtr.Zero)
            {
                string error = SdlNative.Text(SdlNative.SDL_GetError()) ?? "";
                _result = (_result.Generation, true, null, error.Length > 0 ? error : "the dialog failed");
                return;
            }
            // In SDL, a null list means an error, while a list whose first entry is null means
            // nothing was chosen. Only the first file is taken.
            nint first = Marshal.ReadIntPtr(filelist);
            _result = (_result.Generation, true, first == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(first), null);
        }
    }
}
