// A STAND-IN for the original game's files, which can't be had here: the world files, the crime file and
// the city archive, their records stored through the project's own 008 record layouts. The world is the
// plainest one in which a case can be laid out: a home side in the west with two neighbours and eight
// towns near it, twelve organisations and eight towns in the east.
using CovertAction.Core.Final;
using CovertAction.Core.Records;
using CovertAction.Persistence.Dgroup;
using CovertAction.Persistence.Layout;

namespace CovertAction.StandIn;

/// <summary>The world, the crime and the city pictures of the stand-in folder.</summary>
public static class World
{
    public const int Cities = 16, Organisations = 16;

    /// <summary>The names: the digit at place 5 is the world's or the crime's number.</summary>
    public const string WorldFile = "GLOBE0.DAT", CrimeFile = "CRIME0.DAT", CrimeTens = "10.DAT";

    /// <summary>The archive of the city pictures, and the pictures' extension.</summary>
    public const string CityArchive = "TOWNS.CAT", PictureExtension = ".PIC";

    /// <summary>Climates: a column in the high four bits and a row in the low four; the west is rows 0 to 4.</summary>
    const short Home = 0x00, West = 0x01, Neighbour = 0x02, East = 0x08, EastTown = 0x09;

    /// <summary>The organisation of the player's side, whose climate the case is laid out from.</summary>
    const int OwnSide = 1;

    static string CityName(int city) => "Town " + (char)('A' + city);

    /// <summary>The worlds the briefing draws from: three, all alike.</summary>
    public static void Write(Files files)
    {
        var cities = Enumerable.Range(0, Cities).Select(city => new City
        {
            Name = CityName(city),
            Name2 = "Land " + (char)('A' + city),
            Climate = city < Cities / 2 ? West : EastTown,
            GeoX = (byte)(20 + 18 * (city % 8)),
            GeoY = (byte)(city < Cities / 2 ? 40 : 120),
        }).ToArray();
        var organisations = Enumerable.Range(0, Organisations).Select(org => new Org
        {
            Sname = "Org" + (char)('A' + org),
            Name = "Organisation " + (char)('A' + org),
            Climate = org switch { OwnSide => Home, 0 or 2 or 3 => Neighbour, _ => East },
            // Size 4 gives a building to every town within a distance of 15 of the organisation.
            Size = 4,
            Covert = 5,
            // An eastern organisation's clue word names its mastermind, whose look is that row of the menus'
            // table.
            Clues = (short)(org >= 4 ? org : 0),
        }).ToArray();
        byte[] world = [.. Count(Cities), .. Count(Organisations),
            .. FinalDgroup.RecordBytes(CampaignLayouts.City, CampaignLayouts.CitySize, cities),
            .. FinalDgroup.RecordBytes(CampaignLayouts.Org, CampaignLayouts.OrgSize, organisations)];
        for (int number = 0; number < 3; number++)
        {
            files.Add(WorldFile[..5] + number + WorldFile[6..], world);
        }
        files.Add(CityArchive, Formats.Archive([.. Enumerable.Range(0, Cities).Select(city =>
            (CityName(city).Replace(" ", "") + PictureExtension, Formats.Picture(160, 100)))]));
        files.Add(CrimeFile, Crime());
    }

    /// <summary>The one crime every plot's variants name: a member of the cast in the east and the mastermind,
    /// their events, then the event that ends the list.</summary>
    static byte[] Crime()
    {
        var cast = new[]
        {
            new Activity { Name = "Stand-in courier", Status = (short)(CastPlacement.Org1 | CastPlacement.City1), Cover = 3 },
            new Activity { Name = "Stand-in mastermind", Status = (short)CastPlacement.Mastermind, Cover = 4, Rank = 6 },
        };
        // Four messages between the two, each an event of either partnered with the other's by its number: the
        // courier's sent (kind 0x200), naming the mastermind, 1, in its status's low byte; the mastermind's
        // received (0x300), naming the courier, 0. Then an event of the courier's alone, which only the messages
        // let happen, and the end of the list.
        var events = new List<Event>();
        for (short meeting = 1; meeting <= 4; meeting++)
        {
            events.Add(new Event { Act = 0, Status = 0x201, Synch = meeting, Name = "Stand-in meeting" });
            events.Add(new Event { Act = 1, Status = 0x300, Synch = meeting, Name = "Stand-in order" });
        }
        events.Add(new Event { Act = 0, Name = "Stand-in report" });
        events.Add(new Event { Act = -1, Name = "" });
        var things = Enumerable.Range(0, 4).Select(thing => new MacGuffins { Name = "Stand-in thing", Who = -1 }).ToArray();
        return [.. Count(cast.Length), .. Count(events.Count - 1),
            .. FinalDgroup.RecordBytes(CampaignLayouts.Activity, CampaignLayouts.ActivitySize, cast),
            .. FinalDgroup.RecordBytes(CampaignLayouts.Event, CampaignLayouts.EventSize, events),
            .. FinalDgroup.RecordBytes(CampaignLayouts.MacGuffins, CampaignLayouts.MacGuffinsSize, things)];
    }

    /// <summary>Puts a file name into a table of characters, ended by a zero.</summary>
    public static void Name(char[] table, string name)
    {
        Array.Clear(table);
        name.CopyTo(0, table, 0, name.Length);
    }

    static byte[] Count(int count) => [(byte)count, (byte)(count >> 8)];
}
