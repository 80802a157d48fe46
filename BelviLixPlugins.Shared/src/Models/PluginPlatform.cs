namespace BelviLix.Plugins.Models
{
    /// <summary>
    /// The CAD program a plug-in runs in.
    /// </summary>
    public enum PluginPlatform
    {
        AutoCAD,
        Revit
    }
}
