using System.Collections.Generic;
using BelviLix.Plugins.Models.AHU;

namespace BelviLix.Plugins.Models
{
    /// <summary>
    /// The units exchanged with the dimensioning program and kept in exported project files
    /// (XML, read and written with the known unit types as extra types).
    /// </summary>
    public class AhuProject
    {
        public AhuProject()
        {
            Ahus = new List<PluginAhu>();
        }

        public List<PluginAhu> Ahus { get; set; }
    }
}
