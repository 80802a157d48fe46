/*
 * Runs one plug-in command outside AutoCAD. It installs a fresh active document, loads the plug-in
 * assembly, creates and initializes the class named by its ExtensionApplication attribute, and
 * raises the ribbon's item-initialized event so the plug-in can fill the ribbon. It then collects
 * the ribbon buttons and a case-insensitive table of command methods. If a button carries the
 * named command, that button is clicked. The string the click sends becomes the command line, and
 * the matching method runs before the plug-in is terminated and the recorded strings and alerts
 * are printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

namespace AutoCADHost
{
    /// <summary>
    /// Does AutoCAD's part and no more: opens a document, loads the plug-in, creates and
    /// initializes its extension application, builds the ribbon, runs one command through a
    /// ribbon button and the command table, and terminates the plug-in.
    /// Usage: AutoCADHost [COMMAND] [plug-in assembly]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments both defaults apply, and with one argument only the plug-in path
            // keeps its default.
            string commandName = args.Length > 0 ? args[0] : "OBREVELAHUVIEW";
            string pluginPath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelviLix.Plugins.Obrevel.dll");

            Document doc = new Document();
            // This is set before the plug-in loads, so anything it does during Initialize or a
            // button click works on this document and lands in its SentStrings.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = doc;

            Assembly plugin = Assembly.LoadFrom(pluginPath);
            var extension = plugin.GetCustomAttribute<ExtensionApplicationAttribute>();
            var application = (IExtensionApplication)Activator.CreateInstance(extension.Type);
            application.Initialize();

            ComponentManager.Ribbon = new RibbonControl();
            // The ribbon has to exist before this call, and the tabs the plug-in adds in response
            // are what the loops below read.
            ComponentManager.OnItemInitialized();

            var buttons = new List<RibbonButton>();
            foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
            {
                foreach (RibbonPanel panel in tab.Panels)
                {
                    foreach (RibbonItem item in panel.Source.Items)
                    {
                        var list = item as RibbonListButton;
                        // A list button contributes its child items, and any other item becomes a
                        // one-item sequence; OfType then drops everything that is not a button.
                        IEnumerable<RibbonItem> items = list != null ? list.Items.Cast<RibbonItem>() : new[] { item };
                        buttons.AddRange(items.OfType<RibbonButton>());
                        foreach (RibbonButton button in items.OfType<RibbonButton>())
                        {
                            Console.WriteLine("ribbon: {0} / {1} / {2} -> {3}", tab.Title, panel.Source.Title, button.Text, button.CommandParameter);
                        }
                    }
                }
            }

            var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var commandClass in plugin.GetCustomAttributes<CommandClassAttribute>())
            {
                foreach (MethodInfo method in commandClass.Type.GetMethods())
                {
                    var commandMethod = method.GetCustomAttribute<CommandMethodAttribute>();
                    if (commandMethod != null)
                    {
                        // A later method with the same global name, in any case, replaces an
                        // earlier one in the table.
                        commands[commandMethod.GlobalName] = method;
                    }
                }
            }

            // A click on the button sends its command to the command line, which runs it.
            RibbonButton clicked = buttons.FirstOrDefault(b => commandName.Equals(b.CommandParameter as string, StringComparison.OrdinalIgnoreCase));
            if (clicked != null && clicked.CommandHandler.CanExecute(clicked))
            {
                clicked.CommandHandler.Execute(clicked);
            }
            // When a button was found, the last string it sent, trimmed, is taken as the command
            // line; otherwise the argument itself is looked up.
            string line = clicked != null ? doc.SentStrings.Last().Trim() : commandName;
            Console.WriteLine("command line: " + line);

            int exitCode = 0;
            MethodInfo command;
            if (commands.TryGetValue(line, out command))
            {
                // An instance method gets a new object of its declaring class for this one call,
                // while a static method is invoked with no target.
                command.Invoke(command.IsStatic ? null : Activator.CreateInstance(command.DeclaringType), null);
            }
            else
            {
                Console.WriteLine("Unknown command: " + line);
                exitCode = 1;
            }

            application.Terminate();

            foreach (string sent in doc.SentStrings)
            {
                // The escape character is printed as <Esc> so cancel sequences show up in the
                // output.
                Console.WriteLine("sent: " + sent.Replace("\x1b", "<Esc>"));
            }
            foreach (string alert in Autodesk.AutoCAD.ApplicationServices.Core.Application.Alerts)
            {
                Console.WriteLine("alert: " + alert);
            }
            return exitCode;
        }
    }
}
