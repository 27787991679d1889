namespace DalviVio.My.Diagnostics
{
    /// <summary>
    /// Kinds of events that TraceMethod writes.
    /// </summary>
    public enum TraceMethodEventType
    {
        Info,
        Enter,
        Return,
        Error,
        Catch,
        Throw,
        BeginTrans,
        CommitTrans,
        RollbackTrans
    }
}
