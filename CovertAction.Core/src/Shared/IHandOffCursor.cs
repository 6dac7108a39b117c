namespace CovertAction.Core.Shared
{
    ///<summary>Hands-off cursor used by the two-player copy/undo flow.</summary>
    public interface IHandOffCursor
    {
        /// <summary>
        /// Settable, so any holder of this interface can move the cursor as well as read it.
        /// </summary>
        short SharedCursor { get; set; }
    }
}
