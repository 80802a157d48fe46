namespace BelviLix.Plugins.ViewModels
{
    /// <summary>
    /// What the install dialog is opened for.
    /// </summary>
    public enum InstallViewMode
    {
        InsertMode,
        UpdateMode,
        ViewMode
    }
}
