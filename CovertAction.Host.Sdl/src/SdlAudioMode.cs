namespace CovertAction.Host.Sdl;

/// <summary>How audio reaches the SDL device: pulled by a callback, pushed to a queue, or native.</summary>
internal enum SdlAudioMode { Callback, Queue, Native }
