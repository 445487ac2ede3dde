namespace Plugin.Cryo.AutoTemBridge.Interfaces
{
    /// <summary>
    /// Progress of the lamella at a site. NotExecuted is the state of a new site; Reset stores
    /// Inconsistent.
    /// </summary>
    public enum ELamellaStatus
    {
        NotExecuted,
        InProcess,
        Success,
        Failed,
        Inconsistent
    }
}
