using System.Collections.Generic;

namespace CovertAction.Core.Shared
{
    ///<summary>Read-only views of the persistent campaign tables used by the city map.</summary>
    ///<remarks>Player-inventory and mobile-location RAM lives in <c>gRaid</c> / <c>RActor.aLocation</c>.</remarks>
    public interface ICampaignTables
    {
        ///<summary>Read-only view of the plot/persistent character table.</summary>
        IReadOnlyList<Records.Person> Ps { get; }

        ///<summary>Read-only view of the organization table.</summary>
        IReadOnlyList<Records.Org> Orgs { get; }

        ///<summary>Read-only view of the city/region table.</summary>
        IReadOnlyList<Records.City> Ct { get; }

        ///<summary>Read-only view of the persistent clue table.</summary>
        IReadOnlyList<Records.Clue> Cl { get; }

        ///<summary>Read-only view of the current synopsis table.</summary>
        IReadOnlyList<Records.Synopsis> Sn { get; }

        ///<summary>Synopsis lines before the first message.</summary>
        Records.Synopsis MessageBeforeFirst { get; }

        ///<summary>Read-only view of the current event table.</summary>
        IReadOnlyList<Records.Event> Ev { get; }

        ///<summary>Read-only view of the current activity table.</summary>
        IReadOnlyList<Records.Activity> Ac { get; }

        ///<summary>Read-only view of the campaign plot record.</summary>
        Records.Plot Pl { get; }

        ///<summary>Mutable view of the campaign active-flag vector.</summary>
        IList<short> Active { get; }

        ///<summary>Mutable view of organization MacGuffin counters.</summary>
        IList<short> OrgCounters { get; }

        ///<summary>Count of persistent/plot character slots (<c>NPERSON</c> plus runtime additions).</summary>
        short Nperson { get; }

        ///<summary>Next unsent synopsis-message index.</summary>
        short NextSyn { get; }

        ///<summary>Count of readable entries in the activity pool.</summary>
        short NACTIVITY { get; }

        ///<summary>Campaign difficulty setting.</summary>
        short Diff { get; }

        ///<summary>Current crime/user-assignment event index.</summary>
        short TheCrime { get; }

        ///<summary>INTERPOL personal-name reveal state.</summary>
        short InterPol { get; set; }
    }
}
