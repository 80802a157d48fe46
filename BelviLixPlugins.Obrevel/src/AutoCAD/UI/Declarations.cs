/*
 * Provides a design-mode check, decided once from the host process name, and a helper that shows
 * an exception's message titled with the application name and version.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;

namespace BelviLix.Plugins.AutoCAD.UI
{
    public static class DesignModeUtils
    {
        /// <summary>
        /// The control argument is ignored.
        /// </summary>
        public static bool IsDesignModeControl(this Control control)
        {
            return DesignModeUtils.IsDesignMode;
        }

        public static bool IsDesignMode
        {
            get { return designMode; }
        }

        /// <summary>
        /// Computed once; true when the host executable is devenv, ignoring case.
        /// </summary>
        static bool designMode = string.Equals(Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName), "devenv", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Error handling class
    /// </summary>
    public class ErrorHandler
    {
        public ErrorHandler()
        {
        }

        public static void ShowErrorMessage(Exception ex, string applicationNameVersion)
        {
            System.Windows.MessageBox.Show(ex.Message, applicationNameVersion);
        }
    }
}
