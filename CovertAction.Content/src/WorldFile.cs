/*
 * Reads the two header counts, checks that the file holds every record they announce, and then
 * takes only the names. City names come from the first 12 bytes of each 34-byte city record, and
 * organization names from 20 bytes at offset 6 of each 36-byte organization record. Zero counts
 * give empty arrays.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace CovertAction.Content;

/// <summary>A world file: a 16-bit city count, a 16-bit organization
/// count, then that many city records and organization records. Names are
/// zero-terminated fields.</summary>
/// <remarks><para>Names are latin1.</para></remarks>
public sealed class WorldFile
{
    private const int CityRecord = 34;
    private const int OrgRecord = 36;
    private const int OrgNameOffset = 6;
    private const int CityNameSize = 12;
    private const int OrgNameSize = 20;

    private WorldFile(string[] cityNames, string[] orgNames)
    {
        this.CityNames = cityNames;
        this.OrgNames = orgNames;
    }

    public string[] CityNames { get; }

    public string[] OrgNames { get; }

    public static WorldFile Read(ReadOnlySpan<byte> file)
    {
        if (file.Length < 4)
        {
            throw new InvalidDataException("a world file starts with two counts");
        }
        int cities = BinaryPrimitives.ReadUInt16LittleEndian(file);
        int orgs = BinaryPrimitives.ReadUInt16LittleEndian(file[2..]);
        // Two cities put the organization records at 4 + 2 × 34 = 72.
        int orgsAt = 4 + cities * CityRecord;
        // Both counts are at most 65535, so this sum stays well within int range. Passing this
        // check keeps every slice below inside the file.
        if (orgsAt + orgs * OrgRecord > file.Length)
        {
            throw new InvalidDataException("the world file is shorter than its counts say");
        }
        static string Name(ReadOnlySpan<byte> field)
        {
            // A name that fills its field with no zero byte is taken whole; a 12-character city
            // name, for example, uses the entire field.
            int end = field.IndexOf((byte)0);
            return Encoding.Latin1.GetString(end < 0 ? field : field[..end]);
        }
        string[] cityNames = new string[cities];
        for (int i = 0; i < cities; i++)
        {
            cityNames[i] = Name(file.Slice(4 + i * CityRecord, CityNameSize));
        }
        string[] orgNames = new string[orgs];
        for (int i = 0; i < orgs; i++)
        {
            orgNames[i] = Name(file.Slice(orgsAt + i * OrgRecord + OrgNameOffset, OrgNameSize));
        }
        return new WorldFile(cityNames, orgNames);
    }
}
