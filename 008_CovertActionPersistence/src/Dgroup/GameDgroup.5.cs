using CovertAction.Msc;

namespace CovertAction.Persistence.Dgroup;

public static partial class GameDgroup
{
}
