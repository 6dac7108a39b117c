using System;
using CovertAction.Core.Shared;
using CovertAction.Persistence.Layout;

namespace CovertAction.Persistence;

/// <summary>The SHARED block, the engine↔minigame communication area. It starts with a 512-byte
/// header (<c>NEXTMOD</c>, <c>ENTERED</c>, the driver bits, <c>GAME_MODE</c>, <c>PERSON</c>, …
/// selector and state bytes). A 512-byte message buffer (<c>TEXT</c>) follows the header.</summary>
/// <remarks>
/// <para>The two halves of SHARED are handled by different helpers:</para>
/// <list type="bullet">
///   <item><see cref="Layout"/> maps the <b>cursor</b> half: the header fields and the text
///   buffer at 0x200.</item>
///   <item><c>LoadCampaign</c> and <c>StoreCampaign</c> move the <b>campaign</b> half, which starts
///   at 0x400. They call into <see cref="CampaignTablesCodec"/>.</item>
/// </list>
/// </remarks>
public static class SharedBlockCodec
{
    /// <summary>The checkpointed part: the SHARED block's 512-byte cursor/control header and the
    /// message text. It covers NEXTMOD/ENTERED/the driver bits,
    /// GAME_MODE/PERSON/VALUE/RESULT/WOUNDS/TARGET and the hurt/elapsed bytes. It also covers the
    /// word fields from 0x20. The campaign part is moved by <c>LoadCampaign</c>/<c>StoreCampaign</c>.</summary>
    public static StateLayout<SharedState> Layout { get; } = new StateLayout<SharedState>("shared block")
        .Char(0x00, "SHARED+0x00 next_module", static s => s.NextModule, static (s, v) => s.NextModule = v)
        .Char(0x01, "SHARED+0x01 entered", static s => s.Entered, static (s, v) => s.Entered = v)
        .Char(0x02, "SHARED+0x02 gfx_driver", static s => s.GfxDriver, static (s, v) => s.GfxDriver = v)
        .Char(0x03, "SHARED+0x03 snd_driver", static s => s.SndDriver, static (s, v) => s.SndDriver = v)
        .Char(0x04, "SHARED+0x04 joystick", static s => s.Joystick, static (s, v) => s.Joystick = v)
        // SHARED+0x05/+0x06 are not mapped.
        .Char(0x07, "SHARED+0x07 game_mode", static s => s.GameMode, static (s, v) => s.GameMode = v)
        .Char(0x08, "SHARED+0x08 person", static s => s.Person, static (s, v) => s.Person = v)
        .Char(0x09, "SHARED+0x09 value", static s => s.Value, static (s, v) => s.Value = v)
        .Char(0x0A, "SHARED+0x0a result", static s => s.Result, static (s, v) => s.Result = v)
        .Char(0x0B, "SHARED+0x0b wounds", static s => s.Wounds, static (s, v) => s.Wounds = v)
        .Char(0x0C, "SHARED+0x0c target", static s => s.Target, static (s, v) => s.Target = v)
        .Char(0x0D, "SHARED+0x0d not_hurt", static s => s.NotHurt, static (s, v) => s.NotHurt = v)
        .Char(0x0E, "SHARED+0x0e org_out", static s => s.OrgOut, static (s, v) => s.OrgOut = v)
        .Char(0x0F, "SHARED+0x0f elapsed", static s => s.Elapsed, static (s, v) => s.Elapsed = v)
        .Int16(0x20, "SHARED+0x20 city", static s => s.City, static (s, v) => s.City = v)
        .Int16(0x22, "SHARED+0x22 org", static s => s.Org, static (s, v) => s.Org = v)
        .Int16(0x24, "SHARED+0x24 flags", static s => (short)s.Flags, static (s, v) => s.Flags = (Options)v)
        .Int16(0x26, "SHARED+0x26 case_no", static s => s.CaseNo, static (s, v) => s.CaseNo = v)
        .Int16(0x28, "SHARED+0x28 plot_org_2", static s => s.PlotOrg2, static (s, v) => s.PlotOrg2 = v)
        .Int16(0x2A, "SHARED+0x2a plot_org_3", static s => s.PlotOrg3, static (s, v) => s.PlotOrg3 = v)
        .Int16(0x2C, "SHARED+0x2c plot_city_2", static s => s.PlotCity2, static (s, v) => s.PlotCity2 = v)
        .Int16(0x2E, "SHARED+0x2e plot_city_3", static s => s.PlotCity3, static (s, v) => s.PlotCity3 = v)
        .Int16(0x30, "SHARED+0x30 clock", static s => s.Clock, static (s, v) => s.Clock = v)
        .Int16(0x32, "SHARED+0x32 n_persons", static s => s.NPersons, static (s, v) => s.NPersons = v)
        .Int16(0x34, "SHARED+0x34 n_links", static s => s.NLinks, static (s, v) => s.NLinks = v)
        .Int16(0x36, "SHARED+0x36 plot_step", static s => s.PlotStep, static (s, v) => s.PlotStep = v)
        .Int16(0x38, "SHARED+0x38 u_38", static s => s.MacGuffin, static (s, v) => s.MacGuffin = v)
        .Int16(0x3A, "SHARED+0x3a level", static s => s.Level, static (s, v) => s.Level = v)
        .Int16(0x3C, "SHARED+0x3c random_seed", static s => s.RandomSeed, static (s, v) => s.RandomSeed = v)
        .Int16(0x3E, "SHARED+0x3e n_cast", static s => s.NCast, static (s, v) => s.NCast = v)
        .Int16(0x40, "SHARED+0x40 n_events", static s => s.NEvents, static (s, v) => s.NEvents = v)
        .Int16(0x42, "SHARED+0x42 sel_person", static s => s.SelPerson, static (s, v) => s.SelPerson = v)
        .Int16(0x44, "SHARED+0x44 gfx_letter", static s => s.GfxLetter, static (s, v) => s.GfxLetter = v)
        .Int16(0x46, "SHARED+0x46 n_msgs", static s => s.NMsgs, static (s, v) => s.NMsgs = v)
        .Int16(0x48, "SHARED+0x48 alert", static s => s.Alert, static (s, v) => s.Alert = v)
        .Int16(0x4A, "SHARED+0x4a city_mask", static s => s.CityMask, static (s, v) => s.CityMask = v)
        .Int16(0x4C, "SHARED+0x4c mask_4c", static s => s.InterPol, static (s, v) => s.InterPol = v)
        .Int16(0x4E, "SHARED+0x4e skill_bits", static s => s.SkillBits, static (s, v) => s.SkillBits = v)
        .Int16(0x50, "SHARED+0x50 level_copy", static s => s.LevelCopy, static (s, v) => s.LevelCopy = v)
        .Int16(0x52, "SHARED+0x52 heat", static s => s.Heat, static (s, v) => s.Heat = v)
        .Int16(0x60, "SHARED+0x60 seg_gfx", static s => s.SegGfx, static (s, v) => s.SegGfx = v)
        .Int16(0x62, "SHARED+0x62 seg_misc", static s => s.SegMisc, static (s, v) => s.SegMisc = v)
        .Int16(0x64, "SHARED+0x64 seg_snd", static s => s.SegSnd, static (s, v) => s.SegSnd = v)
        .Bytes(0x200, 0x200, "SHARED+0x200 text", static s => s.Text.Bytes);

    /// <summary>Apply the SHARED block's <i>campaign</i> part (from 0x400) to the campaign tables.
    /// <paramref name="state"/>'s <c>NCast</c>/<c>NEvents</c> are passed on to the table
    /// codec.</summary>
    public static void LoadCampaign(ReadOnlySpan<byte> block, SharedState state)
        => CampaignTablesCodec.Load(block.Slice(SharedState.TablesOffset), state.NCast, state.NEvents, state.Campaign);

    /// <summary>Store the SHARED block's <i>campaign</i> part. This is the inverse of
    /// <see cref="LoadCampaign"/> and delegates to <see cref="CampaignTablesCodec.Store"/>.</summary>
    public static void StoreCampaign(SharedState state, Span<byte> block)
        => CampaignTablesCodec.Store(state.Campaign, block.Slice(SharedState.TablesOffset));
}
