/*
 * Runs a ribbon button's command. CanExecute accepts only a RibbonButton with a non-empty Name.
 * Execute sends the button's CommandParameter, followed by a space that ends the command name, to
 * the active document's command line. CanExecuteChanged ignores subscribers and never fires, so
 * availability is never re-queried.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using System;
using System.Windows.Input;
using WAPP = Autodesk.AutoCAD.ApplicationServices;

namespace BelviLix.Plugins.AutoCAD
{
    public class CommandHandler : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add
            {
            }
            remove
            {
            }
        }

        public bool CanExecute(object parameter)
        {
            return parameter is RibbonButton && !string.IsNullOrEmpty((parameter as RibbonButton).Name);
        }
        public void Execute(object parameter)
        {
            Document document = WAPP.Core.Application.DocumentManager.MdiActiveDocument;

            if (parameter is RibbonButton)
            {
                RibbonButton ribbonButton = parameter as RibbonButton;
                document.SendStringToExecute(ribbonButton.CommandParameter?.ToString() + " ", true, false, false);
            }
        }
    }
}
