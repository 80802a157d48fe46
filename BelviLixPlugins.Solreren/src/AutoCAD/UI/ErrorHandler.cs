/*
 * Shows an exception's message in a message box titled with the application name and version, with
 * no logging or further detail.
 */
using System.Windows;
using wf = System.Windows.Forms;
using System;

namespace BelviLix.Plugins.AutoCAD.UI
{
    public class ErrorHandler
    {
        public ErrorHandler()
        {

        }

        public static void ShowErrorMessage(Exception ex, string applicationNameVersion)
        { 
            //Show message to user
            MessageBox.Show(ex.Message, applicationNameVersion);
        }
    }
}
