using System.Buffers.Binary;
using CovertAction.Audio;
using CovertAction.Content;
using CovertAction.Launcher;
using CovertAction.Platform;

namespace CovertAction.Tests;

public class AssemblyTests
{
    /// <summary>A picture stream as the Amiga stores it: code width 9, one literal 9-bit code a
    /// byte (fewer than 256, none 144), then each word's bytes swapped.</summary>
    internal static byte[] AmigaStream(params byte[] bytes)
    {
        var stream = new byte[(1 + (bytes.Length * 9 + 7) / 8 + 1) & ~1];
        stream[0] = 9;
        for (int i = 0, bit = 8; i < bytes.Length; i++)
            for (int b = 0; b < 9; b++, bit++)
                stream[bit / 8] |= (byte)(((bytes[i] >> b) & 1) << (bit % 8));
        for (int i = 0; i < stream.Length; i += 2) (stream[i], stream[i + 1]) = (stream[i + 1], stream[i]);
        return stream;
    }

    static byte[] Words(params int[] words)
    {
        var bytes = new byte[words.Length * 2];
        for (int i = 0; i < words.Length; i++) BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(i * 2), (ushort)words[i]);
        return bytes;
    }

    static byte[] Image(int place, int width, int height, params byte[] pixels)
        => [.. "SPRH"u8, .. Words(place, width, height), .. new byte[22], .. AmigaStream(pixels)];

    [Fact]
    public void AmigaAnimationReadsItsChunks()
    {
        byte[] head = [.. "ANIMAM"u8, .. Words(1, 2, 4, 2, 5), .. Words(Enumerable.Range(0, 32).ToArray())];
        // Background kind 2 with colour 7; an image in place 3; padding; the program.
        byte[] file = [.. head, .. Words(2, 7), .. Image(3, 2, 1, 1, 31), 0, 0, .. "AMPG"u8, 9, 8, 7, 6];
        var pan = AmigaPanFile.Read(file);
        Assert.Equal((1, 2, 4, 2, 5, 2, 7), (pan.X, pan.Y, pan.Width, pan.Height, pan.Delay, pan.BackgroundKind, pan.BackgroundColour));
        Assert.Equal(31, pan.Colours[31]);
        Assert.Equal(250, pan.Images.Length);
        Assert.Equal(new byte[] { 1, 31 }, pan.Images[3]!.Pixels);
        Assert.Single(pan.Images, image => image is not null);
        Assert.Equal(new byte[] { 9, 8, 7, 6 }, pan.Program);
        // A colour past the 32, a place past the 250, and a file cut short are refused.
        Assert.Throws<InvalidDataException>(() => AmigaPanFile.Read([.. head, .. Words(0), .. Image(3, 1, 1, 32), .. "AMPG"u8]));
        Assert.Throws<InvalidDataException>(() => AmigaPanFile.Read([.. head, .. Words(0), .. Image(250, 1, 1, 1), .. "AMPG"u8]));
        Assert.Throws<InvalidDataException>(() => AmigaPanFile.Read(file[..100]));
    }

    /// <summary>A stand-in game folder whose speaker driver is the sound folder's.</summary>
    static GameFolder StandInFolder()
    {
        string folder = Directory.CreateTempSubdirectory("game").FullName;
        CovertAction.StandIn.StandInGameFolder.Write(folder);
        File.Copy(Path.Combine(SoundFolder().Path, "ISOUND.CA"), Path.Combine(folder, "ISOUND.CA"), true);
        return new GameFolder(folder);
    }

    [Fact]
    public void AmigaPictureReplacesTheGamesWhereItsFileIs()
    {
        string folder = Directory.CreateTempSubdirectory("amiga").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "disk2"));
        // One palette, 2 x 1: colours 1 (red) and 2 (green), two pixels to a byte.
        byte[] pix = [1, 0, .. Words(2, 1, 0, 0xF00, 0x0F0), .. new byte[26], .. AmigaStream(0x21)];
        File.WriteAllBytes(Path.Combine(folder, "disk2", "faces.pix"), pix);
        var output = new Output();
        var source = new Game(StandInFolder(), new Host(output), null, new GameOptions(AmigaPictures: true, AmigaFolder: folder)).AmigaPictures!;
        Assert.Equal(new byte[] { 128, 129 }, source.Find("FACES.PIC", 2, 1)!.Value.Pixels);
        // Another size, or a picture without its Amiga file, stays the game's own.
        Assert.Null(source.Find("faces.pic", 4, 1));
        Assert.Null(source.Find("icons.pic", 2, 1));
        // The game started the host's output once; without --amiga-pictures the game's own show.
        Assert.Equal(1, output.Starts);
        Assert.Null(new Game(StandInFolder(), new Host(output), null, new GameOptions(AmigaFolder: folder)).AmigaPictures);
        var reports = new List<string>();
        Assert.Null(AmigaPictureSource.Open(new CovertAction.Drivers.PictureColours(new byte[768]),
            Directory.CreateTempSubdirectory("none").FullName, null, reports.Add));
        Assert.Contains("faces.pix is not in", Assert.Single(reports));
    }

    /// <summary>A host whose keys are Enter, whose quit comes when asked or after many frames.</summary>
    sealed class GameHost(Output audio) : IHost, IInput, IVideo, IClock
    {
        public bool Quit;
        int _pumps;
        public IVideo Video => this;
        public IInput Input => this;
        public IPcmOutput Audio => audio;
        public IClock Clock => this;
        public void Pump() => Quit |= ++_pumps > 20000;
        public bool QuitRequested => Quit;
        public readonly Queue<int> Keys = new();
        public bool TryReadKey(out int key) { if (Keys.TryDequeue(out key)) return true; key = 0x1C0D; return _pumps % 50 == 0; }
        public void Present(ReadOnlySpan<byte> pixels, ReadOnlySpan<uint> palette) { }
        public void PresentText(TextScreen screen) { }
        public long Milliseconds => 0;
        public long UnixSeconds => 0;
        public void Sleep(int milliseconds) { }
    }

    [Fact]
    public void TheIntroTakesTheSetUpAnswers()
    {
        var host = new GameHost(new Output());
        // The fourth sound card, then keys alone.
        foreach (char answer in "42") host.Keys.Enqueue(answer);
        var game = new Game(StandInFolder(), host, null, new GameOptions(AskSetUpQuestions: true));
        var shared = new CovertAction.Core.Shared.SharedState();
        game.PartStarting += _ => host.Quit = true;
        game.Main(shared);
        Assert.Equal(((sbyte)'A', (sbyte)0), (shared.SndDriver, shared.Joystick));
    }

    [Fact]
    public void GamesSoundRequestBecomesPcmOnTheCardTheIntroChose()
    {
        var output = new Output();
        var host = new GameHost(output);
        var game = new Game(StandInFolder(), host, null, new GameOptions('I', Joystick: false));
        var (requests, kinds) = (new List<int[]>(), new List<SoundDeviceEventKind>());
        bool menus = false;
        game.PartStarting += part => menus = true;
        game.SoundDeviceWritten += written => kinds.Add(written.Kind);
        game.SoundRequested += request => { requests.Add(request); host.Quit |= menus; };
        // Silent until the intro has chosen the card; the output is started once.
        Assert.All(output.Play(2205), sample => Assert.Equal(0, sample));
        game.Main();
        Assert.Equal(1, output.Starts);
        Assert.Contains(requests, request => request.SequenceEqual([2]));
        Assert.Contains(SoundDeviceEventKind.SpeakerTone, kinds);
        Assert.Contains(output.Play(2205), sample => sample != 0);
    }

    /// <summary>An MZ file whose image carries the driver's name at 16 and its data segment at
    /// paragraph 3, as the 005 driver files read them.</summary>
    static byte[] DriverFile(string name, byte[] segment)
    {
        byte[] image = [.. new byte[48], .. segment];
        System.Text.Encoding.ASCII.GetBytes(name).CopyTo(image, 16);
        image[42] = 3;
        var file = new byte[32 + image.Length];
        file[0] = (byte)'M'; file[1] = (byte)'Z';
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(2), (ushort)(file.Length % 512));
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(4), (ushort)((file.Length + 511) / 512));
        file[8] = 2;
        image.CopyTo(file, 32);
        return file;
    }

    /// <summary>A game folder with the speaker's driver (the theme a noise note at 1134, the door a
    /// sweep at 708), and the AdLib's and the MT-32's with empty data.</summary>
    static GameFolder SoundFolder()
    {
        string path = Directory.CreateTempSubdirectory("sound").FullName;
        var speaker = new byte[2048];
        foreach (var (at, words) in new[] { (1134, new[] { 1, 20, 1, 1000, 0 }), (708, new[] { 1, 20, 1000, 900, 0 }) })
            for (int i = 0; i < words.Length; i++)
                BinaryPrimitives.WriteUInt16LittleEndian(speaker.AsSpan(at + 2 * i), (ushort)words[i]);
        File.WriteAllBytes(Path.Combine(path, "ISOUND.CA"), DriverFile("CovertActIBM10-12-90", speaker));
        File.WriteAllBytes(Path.Combine(path, "ASOUND.CA"), DriverFile("Covert Adlib10-18-90", new byte[9000]));
        File.WriteAllBytes(Path.Combine(path, "RSOUND.CA"), DriverFile("RolandMT-32g15-10-90", new byte[0x2da0]));
        return new GameFolder(path);
    }

    sealed class Output : IPcmOutput
    {
        public IPcmSource? Source;
        public int Starts;
        public int SampleRate => 22050;
        public long FramesPlayed => 0;
        public int LatencyFrames => 0;
        public void Start(IPcmSource source) { Source = source; Starts++; }
        public void Dispose() { }
        public short[] Play(int frames) { var samples = new short[frames * 2]; Source!.Render(samples); return samples; }
    }

    sealed class Host(Output audio) : IHost, IClock
    {
        public IVideo Video => throw new NotSupportedException();
        public IInput Input => throw new NotSupportedException();
        public IPcmOutput Audio => audio;
        public IClock Clock => this;
        public long Milliseconds => 0;
        public long UnixSeconds => 0;
        public void Sleep(int milliseconds) { }
    }

    static SoundDriverChoice Choice(Output output, List<SoundDeviceEventKind> kinds, List<string> warnings,
        char? music = null, char? effects = null, string? roms = null, string? amiga = null)
    {
        var choice = new SoundDriverChoice(SoundFolder(), new Host(output), warnings.Add, roms, music, effects, amiga, false, false);
        choice.DeviceEvent += written => kinds.Add(written.Kind);
        return choice;
    }

    [Fact]
    public void MusicAndEffectsLettersRouteEachRequestToItsCard()
    {
        var (output, kinds, warnings) = (new Output(), new List<SoundDeviceEventKind>(), new List<string>());
        var sound = Choice(output, kinds, warnings, music: 'I', effects: 'A');
        sound.Choose('N');
        kinds.Clear();
        // The door is an effect: the AdLib's, not the speaker's.
        sound.PlaySound(13);
        output.Play(2205);
        Assert.DoesNotContain(SoundDeviceEventKind.SpeakerTone, kinds);
        sound.PlaySound(2);
        Assert.Contains(SoundDeviceEventKind.SpeakerTone, kinds);
        // The Amiga's music without its files: the chosen card plays it, and a warning says so.
        kinds.Clear();
        sound = Choice(output, kinds, warnings, music: 'G', effects: 'N');
        sound.Choose('I');
        sound.PlaySound(2);
        Assert.Contains(SoundDeviceEventKind.SpeakerTone, kinds);
        Assert.Single(warnings);
    }

    [Fact]
    public void AmigaEffectsPlayWhereTheBankHasACue()
    {
        // Every bank: two effects on one sample of 16 bytes at period 200.
        string amiga = Directory.CreateTempSubdirectory("banks").FullName;
        byte[] bank = [.. Words(2, 1, 0, 20, 0, 20, 1, 0, 10, 0, 10, 1, 200, 0, 8, 0, 0, 16), .. Enumerable.Repeat((byte)100, 16)];
        foreach (string name in CovertAction.Audio.Amiga.AmigaSoundBanks.FileNames) File.WriteAllBytes(Path.Combine(amiga, name), bank);
        var (output, kinds, warnings) = (new Output(), new List<SoundDeviceEventKind>(), new List<string>());
        var sound = Choice(output, kinds, warnings, music: 'N', effects: 'G', amiga: amiga);
        sound.Choose('I');
        // The raid's bank has the door: the Amiga plays it, not the card.
        sound.AmigaBank = CovertAction.Audio.Amiga.AmigaBank.Tac;
        sound.PlaySound(13);
        Assert.Contains(output.Play(2205), sample => sample != 0);
        Assert.DoesNotContain(SoundDeviceEventKind.SpeakerTone, kinds);
        // The menus have no bank: the card plays it.
        sound.AmigaBank = null;
        sound.PlaySound(13);
        Assert.Contains(SoundDeviceEventKind.SpeakerTone, kinds);
        Assert.Empty(warnings);
    }

    [Fact]
    public void RolandWithoutRomsPlaysOnTheAdlib()
    {
        var (output, kinds, warnings) = (new Output(), new List<SoundDeviceEventKind>(), new List<string>());
        var sound = Choice(output, kinds, warnings, roms: Directory.CreateTempSubdirectory("roms").FullName);
        sound.Choose('R');
        sound.PlaySound(2);
        output.Play(2205);
        Assert.Single(warnings);
        Assert.Contains(SoundDeviceEventKind.OplRegister, kinds);
        Assert.DoesNotContain(SoundDeviceEventKind.MidiByte, kinds);
    }
}
