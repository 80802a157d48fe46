using System.Windows.Media;

namespace BelviLix.Plugins.Models
{
    /// <summary>
    /// One ribbon button of the customer's plug-in.
    /// </summary>
    public class CommandData
    {
        /// <summary>
        /// The command the button sends to AutoCAD.
        /// </summary>
        public string MethodName { get; set; }

        public string Name { get; set; }

        public ImageSource LargeImage { get; set; }

        public ImageSource SmallImage { get; set; }

        public ImageSource TooltipImage { get; set; }

        public string Tooltip { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// The title of the ribbon panel the button goes in.
        /// </summary>
        public string PanelName { get; set; }
    }
}
