// A STAND-IN for the original game's files, which can't be had here: writes a stand-in game folder, every
// file the game reads in its format, so that the program can start and its parts run here, in tests and by
// hand. Run: dotnet run --project stubs/StandInGameFolder -- <folder>
namespace CovertAction.StandIn;

/// <summary>The stand-in game folder.</summary>
public static class StandInGameFolder
{
    /// <summary>Writes the stand-in game folder into <paramref name="folder"/>, making it if need be.</summary>
    public static void Write(string folder)
    {
        Directory.CreateDirectory(folder);
        foreach ((string name, byte[] contents) in Contents())
        {
            File.WriteAllBytes(Path.Combine(folder, name), contents);
        }
    }

    /// <summary>Every file of the folder by its name.</summary>
    public static IReadOnlyDictionary<string, byte[]> Contents()
    {
        var files = new Files();
        files.Add("FONTS.CV", Formats.Fonts());
        files.Add("MGRAPHIC.EXE", Formats.GraphicsDriver());
        foreach ((string program, byte[] segment) in new[]
        {
            ("INTRO.EXE", Parts.Intro(files)),
            ("FINAL.EXE", Parts.Final(files)),
            ("GAME.EXE", Parts.Campaign(files)),
            ("CODE.EXE", Parts.Crypto(files)),
            ("CHASE.EXE", Parts.Chase(files)),
            ("TAC.EXE", Parts.Raid(files)),
            ("BUG.EXE", Parts.Electronics(files)),
        })
        {
            files.Add(program, Formats.PartProgram(segment));
        }
        World.Write(files);
        foreach ((string name, byte[] contents) in Sound.Drivers())
        {
            files.Add(name, contents);
        }
        return files.All;
    }

    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project stubs/StandInGameFolder -- <folder>");
            return 2;
        }
        Write(args[0]);
        Console.WriteLine($"a stand-in game folder is in {Path.GetFullPath(args[0])}");
        return 0;
    }
}
