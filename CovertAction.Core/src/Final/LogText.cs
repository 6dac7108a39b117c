/*
 * Numbers the log strings of one story 0 to 34 with no gaps, so each value can index a table of
 * those strings in this order.
 */
namespace CovertAction.Core.Final;

/// <summary>
/// One story's log lines — every string <c>display_dlog_entry</c> emits.
/// </summary>
public enum LogText
{
    ActorStart = 0,

    ActorRoleOpen = 1,

    ActorRoleClose = 2,

    ActorNoRole = 3,

    ActorSlash = 4,

    SentMessageTo = 5,

    MessageOpen = 6,

    MessageClose = 7,

    EventStart = 8,

    EventMessage = 9,

    EventPackage = 10,

    TargetStart = 11,

    TargetRoleOpen = 12,

    TargetRoleClose = 13,

    TargetSlash = 14,

    EventMessageOpen = 15,

    EventMessageClose = 16,

    HolderRoleOpen = 17,

    HolderRoleClose = 18,

    NowHas = 19,

    LeftStart = 20,

    Left = 21,

    Traveled = 22,

    BrokeIn = 23,

    BrokeInSlash = 24,

    Arrested = 25,

    Confiscated = 26,

    WentIntoHiding = 27,

    MissionCompleted = 28,

    UnableTo = 29,

    CompleteMission = 30,

    CameOutOfHiding = 31,

    EscapedFromJail = 32,

    ReleasedByExchange = 33,

    Turned = 34,

    /// <summary>
    /// Count, 35, is not a string of its own but the length such a table needs and an upper bound
    /// for the values.
    /// </summary>
    Count,
}
