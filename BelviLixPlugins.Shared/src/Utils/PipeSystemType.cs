namespace BelviLix.Plugins.Utils
{
    /// <summary>
    /// The kind of a BelviLix pipe system.
    /// </summary>
    public enum PipeSystemType
    {
        EWA_PipeSystemType_Heating,
        EWA_PipeSystemType_Plumbing
    }
}
