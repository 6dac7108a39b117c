using System.Runtime.Versioning;
using Microsoft.Win32;

namespace CovertAction.Settings;

/// <summary>The machine, read through the host OS - the one place, with <see cref="FileSystem"/>, that does.</summary>
sealed class SystemLookup : IMachineLookup
{
   public static readonly SystemLookup Instance = new();

   public string? RegistryValue(RegistryRoot root, string key, string name)
   {
      // Off Windows there is no registry, so every value is absent rather than an error.
      if(!OperatingSystem.IsWindows()) return null;
      try
      {
         using RegistryKey? opened = Open(root, key);
         string? value = opened?.GetValue(name) as string;
         // A value of another registry type (a number, binary or multi-string) fails the cast and,
         // like an empty string, reads as absent.
         return value is {Length: > 0} ? value : null;
      }
      catch(Exception e) when(IsUnreadable(e))
      {
         return null;
      }
   }

   public IReadOnlyList<string> RegistrySubKeys(RegistryRoot root, string key)
   {
      if(!OperatingSystem.IsWindows()) return [];
      try
      {
         using RegistryKey? opened = Open(root, key);
         return opened == null ? [] : opened.GetSubKeyNames();
      }
      catch(Exception e) when(IsUnreadable(e))
      {
         return [];
      }
   }

   [SupportedOSPlatform("windows")]
   static RegistryKey? Open(RegistryRoot root, string key) => (root == RegistryRoot.LocalMachine ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(key);

   /// <summary>
   /// Only these read failures become "absent"; any other exception still reaches the caller.
   /// </summary>
   static bool IsUnreadable(Exception e) => e is System.Security.SecurityException or UnauthorizedAccessException or IOException or ArgumentException or ObjectDisposedException;

   public string? Environment(string name) => System.Environment.GetEnvironmentVariable(name);

   public IEnumerable<string> FixedDrives()
   {
      DriveInfo[] drives;
      try
      {
         drives = DriveInfo.GetDrives();
      }
      catch(Exception e) when(e is IOException or UnauthorizedAccessException)
      {
         return [];
      }
      var found = new List<string>();
      foreach(DriveInfo d in drives)
      {
         try
         {
            if(d.DriveType == DriveType.Fixed && d.IsReady) found.Add(d.RootDirectory.FullName);
         }
         catch(Exception e) when(e is IOException or UnauthorizedAccessException)
         {
            // An unreadable drive is skipped, not fatal: the hunt still covers the readable ones.
         }
      }
      return found;
   }

   /// <summary>A whole file as text, or null when there isn't one - the host's own guard and read
   /// (<see cref="FileSystem.Exists"/> is the caller's question; this is the remap file's reader).</summary>
   public string? ReadText(string path)
   {
      try
      {
         // A file removed between the check and the read throws IOException, which the catch below
         // turns into null.
         return File.Exists(path) ? File.ReadAllText(path) : null;
      }
      catch(Exception e) when(e is IOException or UnauthorizedAccessException or ArgumentException)
      {
         return null;
      }
   }
}
