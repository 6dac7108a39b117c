namespace CovertAction.Core.Final;

/// <summary>
/// <c>BRIEF.TXT</c> by its sections — CA.S <c>DESCRIBE_PLOT</c>'s strings, with
/// the lead-in (<c>The</c>: the crime's name, copied from the <c>CRIMES</c>
/// section, joined by a <c>T</c> or <c>G</c> flag) and the
/// <c>IN_THE_FOLLOWING_GEOGRAPHIC_AREAS</c> head kept separate from the
/// orgs' own names.
/// </summary>
public enum BriefingText
{
    /// <summary><c>INDICATIONS_ARE_THAT_THE_WILL_CENTER_AROUND</c>.</summary>
    Indications = 0,

    /// <summary><c>THE_OPERATION_WILL_TAKE_PLACE_SOMEWHERE_IN_THE</c>.</summary>
    OperationSomewhere = 1,

    /// <summary><c>EUROPE_(BELGIUM,_FRANCE,_GERMANY,_ETC.)</c>.</summary>
    Europe = 2,

    /// <summary><c>AFRICA_AND_THE_MIDDLE_EAST</c>.</summary>
    AfricaMiddleEast = 3,

    /// <summary><c>CENTRAL_AMERICA_AND_MEXICO</c>.</summary>
    CentralAmerica = 4,

    /// <summary><c>The_(fl)(g)</c>.</summary>
    The = 5,

    /// <summary><c>KNOWN_TO_BE_INVOLVED_ARE:</c>.</summary>
    KnownToBeInvolved = 6,

    /// <summary><c>YOUR_MISSION:</c>.</summary>
    Mission = 7,

    /// <summary><c>1._CAPTURE_AS_MANY_PARTICIPANTS_AS_POSSIBLE._%1</c>.</summary>
    CaptureParticipants = 8,

    /// <summary><c>YOU_MAY_ALSO_DISCOVER_THE_IDENTITIES_OF_SOME</c>.</summary>
    DoubleAgents = 9,

    /// <summary><c>BECAUSE_YOU_ARE_NOT_UP_TO_SPEED_ON_THIS_CASE,</c>.</summary>
    NotUpToSpeed = 10,

    /// <summary><c>IF_YOU_HAVE_NOT_DONE_SO_YET,_PRACTICE_DECODING</c>.</summary>
    PracticeFirst = 11,

    /// <summary><c>You_(f)(g)_have_been_cleared_for_questioning_(to</c>.</summary>
    Cleared = 12,

    /// <summary><c>,_You_(f)(g)_have_already_picked_up_</c>.</summary>
    InfoPickedUp = 13,

    /// <summary><c>_which_(f)(g)_linked_to_the_operation.</c>.</summary>
    LinkedToOperation = 14,

    /// <summary>
    /// Count is 15, one past the last section. New sections go before it.
    /// </summary>
    Count,
}
