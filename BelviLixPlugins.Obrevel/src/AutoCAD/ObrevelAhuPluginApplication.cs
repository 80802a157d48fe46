/*
 * Registers an AutoCAD plug-in with five commands, each run through Run, which catches any
 * exception and shows it with the application's name and version. The constructor fills
 * CustomerData with the customer's settings and the ribbon command list, then creates the
 * connector to the dimensioning program. AutoCAD then calls Initialize, which stores the instance
 * in a static field so the static command methods can reach it. Insert builds a project, opens the
 * dimensioning program in New mode and shows the install dialog when the user accepts there.
 * Validate passes the units the user keeps to the same update path that Update uses.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.Runtime;

using BelviLix.Plugins.ConnectionModule;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using BelviLix.Plugins.Obrevel.ConnectionModule;
using BelviLix.Plugins.ViewModels;

[assembly: ExtensionApplication(typeof(BelviLix.Plugins.AutoCAD.ObrevelAhuPluginApplication))]
[assembly: CommandClass(typeof(BelviLix.Plugins.AutoCAD.ObrevelAhuPluginApplication))]

namespace BelviLix.Plugins.AutoCAD
{
    /// <summary>
    /// The Obrevel plug-in that AutoCAD creates and initializes. It sets up the Obrevel customer
    /// and the connector to ObrevelCAD, and holds the commands that the ribbon buttons send.
    /// </summary>
    public class ObrevelAhuPluginApplication : AutoCADAhuPluginApplication
    {
        /// <summary>
        /// These strings are what AutoCAD matches in the CommandMethod attributes, and NewCommand
        /// stores them as MethodName for the ribbon, so renaming one changes both.
        /// </summary>
        public const string InsertCommand = "OBREVELAHUINSERT";
        public const string ImportCommand = "OBREVELAHUIMPORT";
        public const string UpdateCommand = "OBREVELAHUUPDATE";
        public const string ValidateCommand = "OBREVELAHUVALIDATE";
        public const string ViewCommand = "OBREVELAHUVIEW";

        private const string PanelName = "Obrevel AHU";

        /// <summary>
        /// The instance AutoCAD initialized; the commands run on it.
        /// </summary>
        private static ObrevelAhuPluginApplication current;

        /// <summary>
        /// The base constructor sets the plug-in name and loads the log4net file from beside the
        /// assembly, since the name has no root.
        /// </summary>
        public ObrevelAhuPluginApplication()
            : base("Obrevel AHU", "ObrevelAhuPlugin.log4net.config")
        {
            CustomerData = new CustomerData
            {
                Customer = "Obrevel",
                ApplicationName = "Obrevel AHU",
                ApplicationVersion = typeof(ObrevelAhuPluginApplication).Assembly.GetName().Version,
                RegistryFolder = @"SOFTWARE\Obrevel\ObrevelCAD",
                XRecordApplicationName = "OBREVEL_AHU",
                XRecordVariableName = "ObrevelAhuData",
                Commands =
                {
                    NewCommand(InsertCommand, "Insert", "Dimension a new air handling unit in ObrevelCAD and insert it."),
                    NewCommand(ImportCommand, "Import", "Insert the air handling units of an exported ObrevelCAD project file."),
                    NewCommand(UpdateCommand, "Update", "Open the selected air handling unit in ObrevelCAD and update it."),
                    NewCommand(ValidateCommand, "Validate", "Check the selected air handling unit against its ductwork."),
                    NewCommand(ViewCommand, "View", "Show the data of the selected air handling unit.")
                }
            };
            ConnectorModule = new ObrevelCADConnectorModule("ObrevelCAD", BelviLixAhu.GetKnownTypes(), false);
        }

        public override void Initialize()
        {
            // current is set before base.Initialize, which throws when the telemetry client cannot
            // be set up, so the commands still find this instance in that case.
            current = this;
            base.Initialize();
        }

        [CommandMethod(InsertCommand)]
        public static void InsertAhu()
        {
            current.Run(() =>
            {
                // CommandInsertAhu sets this to true when it read ductwork data, and the install
                // dialog gets it.
                bool validateSystems = false;
                AhuProject project = current.CommandInsertAhu(ref validateSystems, current.CustomerData);
                bool? accepted;
                AhuProject projectOut = current.ConnectorModule.OpenDimensioningSoftware(project, current.CustomerData, ConnectionMode.New, out accepted);
                // A null result means the program could not be started; false means it was
                // cancelled or gave back no units, and then the command ends without a message.
                if (accepted == null)
                {
                    System.Windows.MessageBox.Show("The dimensioning program could not be started. Insert command will be cancelled.", current.CustomerData.GetApplicationNameVersion());
                }
                else if (accepted == true)
                {
                    current.ShowInstallDialog(validateSystems, current.CustomerData, projectOut, InstallViewMode.InsertMode);
                }
            });
        }

        [CommandMethod(ImportCommand)]
        public static void ImportAhu()
        {
            current.Run(() => current.CommandImportAhu(current.CustomerData, BelviLixAhu.GetKnownTypes()));
        }

        [CommandMethod(UpdateCommand)]
        public static void UpdateAhu()
        {
            current.Run(() => current.Update(null));
        }

        /// <summary>
        /// Units that the user keeps after the warnings go on to the update.
        /// </summary>
        [CommandMethod(ValidateCommand)]
        public static void ValidateAhu()
        {
            current.Run(() =>
            {
                List<BaseBelviLixAhu> ahus = current.CommandValidateAhu(current.CustomerData);
                // A null list from the validation ends the command with no update.
                if (ahus != null)
                {
                    current.Update(ahus);
                }
            });
        }

        [CommandMethod(ViewCommand)]
        public static void ViewAhu()
        {
            current.Run(() => current.CommandViewAhu(current.CustomerData));
        }

        private void Update(List<BaseBelviLixAhu> ahus)
        {
            AhuProject project = CommandUpdateAhu(ahus, CustomerData);
            // UpdateAhus opens the dimensioning program in Open mode, pairs each drawn unit with
            // its result and shows the update dialog; it catches and shows its own errors.
            if (project != null)
            {
                UpdateAhus(project);
            }
        }

        private void Run(System.Action command)
        {
            try
            {
                // An exception from any command is logged and shown here instead of reaching
                // AutoCAD; ShowException itself never throws.
                command();
            }
            catch (System.Exception ex)
            {
                ShowException(ex, CustomerData.GetApplicationNameVersion());
            }
        }

        private static CommandData NewCommand(string methodName, string name, string description)
        {
            // For the Insert command the tooltip becomes "Insert air handling unit", and every
            // button goes on the one "Obrevel AHU" panel.
            return new CommandData
            {
                MethodName = methodName,
                Name = name,
                Tooltip = name + " air handling unit",
                Description = description,
                PanelName = PanelName
            };
        }
    }
}
