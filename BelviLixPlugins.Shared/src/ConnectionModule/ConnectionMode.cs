namespace BelviLix.Plugins.ConnectionModule
{
    /// <summary>
    /// How the dimensioning program is opened: for a new unit, or for units already in the
    /// drawing.
    /// </summary>
    public enum ConnectionMode
    {
        New,
        Open
    }
}
