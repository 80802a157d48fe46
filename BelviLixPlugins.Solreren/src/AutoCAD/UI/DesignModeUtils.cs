/*
 * Reports whether the code runs inside the Visual Studio process, judged once at type load by
 * comparing the main module's file name with "devenv". The extension method ignores its control
 * argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Forms;

namespace BelviLix.Plugins.AutoCAD.UI
{
    public static class DesignModeUtils
    {
        private static bool designMode = string.Equals(Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName), "devenv", StringComparison.OrdinalIgnoreCase);

        public static bool IsDesignModeControl(this Control control)
        {
            return designMode;
        }

        public static bool IsDesignMode
        {
            get { return designMode; }
        }
    }
}
