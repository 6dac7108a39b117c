namespace CovertAction.Core.Shared
{
    ///<summary>The minimal interface required to copy campaign save games.</summary>
    public interface ICampaignCopy : ILibraryState
    {
        #region Current game state
        ///<summary>Current <c>Cxy</c> location code of our agent.</summary>
        short InCity { get; set; }

        ///<summary>Index of the <c>Ac</c> entry the player has walked in from
        ///(current room); seeds the city map and the mobile location index.</summary>
        short AtLoc { get; set; }

        ///<summary>Index of the <c>Ev</c> entry for the current field incident
        ///(<c>-1</c> when not raiding); drives <b>GameOver</b>'s raid-result handling.</summary>
        short TheCrime { get; set; }

        ///<summary>Current salary of agents hired from the plot character's<c>O_Org</c>.</summary>
        short TheOrg1 { get; set; }

        ///<summary>Current salary of agents hired from the local<c>City.orgNum</c>.</summary>
        short TheOrg2 { get; set; }

        ///<summary>Current local police efficiency (<c>City.police</c>).</summary>
        short TheCity1 { get; set; }

        ///<summary>Current local casino chips
        ///(low byte: sleep / task / cover casino work; high byte: access bribery only).</summary>
        short TheCity2 { get; set; }

        ///<summary>Game time in hours since 7 am Tues Jan 1 (used for record timestamps
        ///and wall-clock). Once actions advance the clock, use <c>ChronTime</c>.</summary>
        short Gtime { get; set; }

        ///<summary>Number of plot characters in play (initialized to<c>NPERSON</c>,
        ///decremented when a mole is added by the plot).</summary>
        short Nperson { get; set; }

        ///<summary>Number of stationary plot locations in play (initialized to
        ///<c>NORMAL_LOC</c>, decremented when later cities subsume).</summary>
        short Nloc { get; set; }

        ///<summary>Current in-game time (scaled mission clock such as <c>DeadlineTime</c> / <c>ChronTime</c> math).</summary>
        short ChronTime { get; set; }

        ///<summary>Bitmask set as each campaign MacGuffin objective is earned (<c>MakeMacGuffin</c>); solution checks rely on it.</summary>
        short MacGuffin { get; set; }

        ///<summary>Campaign difficulty
        ///(0 easy, higher harder: more plot characters, ranks up faster, more chances to fail).</summary>
        short Diff { get; set; }

        ///<summary>The serial-number seed: a fingerprint of the underlying random
        ///string, displayed on File 785 (or as 'pirated' if the seed was modified).</summary>
        short TheSeed { get; set; }

        ///<summary>Index of the next message of a received synopsis (<c>Synopsis[NextSyn..MessageBeforeFirst]</c>).</summary>
        short NextSyn { get; set; }
        #endregion
        #region Flags and bitmasks
        ///<summary>Current event index from the <c>Ev</c> table (<c>PInvolvedInEvent</c>
        ///vs <c>PAgentInWay</c>). Set to <c>-1</c> when not reading a synopsis; set to
        ///event index N for the Nth synopsis; incremented when multi-message events advance.</summary>
        short NEVENT { get; set; }

        ///<summary>Count of entries in the compact activity pool that may be read now —
        ///local/player/regional news messages plus unresolved <c>Ev</c> incidents.</summary>
        short NACTIVITY { get; set; }

        ///<summary>Game sub-mode: <c>-1</c> campaign map, <c>-3</c> city map.</summary>
        sbyte GMode { get; set; }

        ///<summary>Simultaneous-event flag: non-zero entries that were singletons at game
        ///start (or a non-2/3 read at end-game) become non-random; a second
        ///<c>-1</c> aborts the read. No version-2 game code writes it.</summary>
        short Doubles { get; set; }

        ///<summary>If non-zero, the character's name-reveal flag is cleared during the
        ///actions phase.</summary>
        short InterPol { get; set; }

        ///<summary>Countdown until an alert goes inactive (alert bitmask cleared).</summary>
        short Sprung { get; set; }

        /// <summary>Starts with <c>CrushedatStart</c>; then <c>Special[ POLICEMEN ]</c> via <c>GOLD</c>:
        /// accumulated alert delay;once alerted, plot lines stop being read.</summary>
        short Skills { get; set; }

        ///<summary>Text-scroll mask (<c>0xc000</c> top, <c>0x0003</c> bottom line).</summary>
        short Alerted { get; set; }

        ///<summary>Extended CGA palette selected (<c>CGA &amp;&amp; (Options &amp;= !CLEAR)</c>).</summary>
        bool CGA { get; set; }
        #endregion
        #region Campaign tables
        ///<summary>Campaign plot record.</summary>
        Records.Plot Pl { get; }

        ///<summary>Activity tables.</summary>
        Records.Activity[] Ac { get; }
        /// <summary>
        /// Get-only like the other tables here, so a copy through this interface writes into the
        /// existing array and keeps its length rather than swapping in a new one.
        /// </summary>
        Records.Activity2[] Ac2 { get; }

        ///<summary>Event table.</summary>
        Records.Event[] Ev { get; }

        ///<summary>City/region table.</summary>
        Records.City[] Ct { get; }

        ///<summary>Organization table.</summary>
        Records.Org[] Org { get; }

        ///<summary>Plot/persistent character table.</summary>
        Records.Person[] Ps { get; }

        ///<summary>Location table.</summary>
        Records.Location[] Lc { get; }

        ///<summary>Persistent clue table.</summary>
        Records.Clue[] Cl { get; }

        ///<summary>Synopsis table.</summary>
        Records.Synopsis[] Sn { get; }

        ///<summary>MacGuffin table.</summary>
        Records.MacGuffins[] Mc { get; }

        ///<summary>Campaign active-flag vector.</summary>
        short[] Active { get; }

        ///<summary>Organization MacGuffin counters.</summary>
        short[] OrgCounters { get; }

        ///<summary>Hand-off state.</summary>
        HandOffState HandOff { get; }
        #endregion
    }
}
