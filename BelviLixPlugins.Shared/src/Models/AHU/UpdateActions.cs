namespace BelviLix.Plugins.Models.AHU
{
    /// <summary>
    /// What an update does with a unit. The pairs of spellings name the same action.
    /// </summary>
    public enum UpdateActions
    {
        None = 0,
        Replace = 1,
        REPLACE = Replace,
        UpdateToExisting = 2,
        UPDATE = UpdateToExisting,
        MANUAL_UPDATE = 3,
        Remove = 4
    }
}
