namespace BelviLix.Plugins.Models.AHU
{
    /// <summary>
    /// What an update does with a unit.
    /// </summary>
    public enum UpdateActions
    {
        None = 0,
        Replace = 1,
        UpdateToExisting = 2,
        MANUAL_UPDATE = 3,
        Remove = 4
    }
}
