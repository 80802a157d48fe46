using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using log4net;
using log4net.Config;

using BelviLix.Plugins.ConnectionModule;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;

namespace BelviLix.Plugins
{
    /// <summary>
    /// Platform-neutral part of an air handling unit plug-in: logging, statistics, the import of
    /// project files and the update step. The platform class supplies the drawing side; the
    /// customer's start class sets CustomerData and ConnectorModule.
    /// </summary>
    public abstract class AhuPluginApplication
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AhuPluginApplication));

        private JalvoTor.IJalvoTor statistics = null;

        protected AhuPluginApplication(string pluginName, string loggingConfigurationFile)
        {
            PluginName = pluginName;
            ConfigureLogging(loggingConfigurationFile);
        }

        #region Public attributes

        public string PluginName { get; }

        /// <summary>
        /// The customer configuration, set by the customer's start class.
        /// </summary>
        public CustomerData CustomerData { get; protected set; }

        /// <summary>
        /// The connection to the customer's dimensioning program, set by the customer's start class.
        /// </summary>
        public Win32ConnectorModule ConnectorModule { get; protected set; }

        #endregion

        #region Application

        /// <summary>
        /// Starts the statistics. Throws when the telemetry client cannot be set up.
        /// </summary>
        public virtual void Initialize()
        {
            log.Info("Initializing " + PluginName + " " + GetPluginVersion());

            var jalvoTor = new JalvoTor.JalvoTor();
            jalvoTor.Initialize(JalvoTor.TelemetryServer.Production);
            statistics = jalvoTor;
        }

        /// <summary>
        /// Sends the queued statistics. Nothing is sent after this.
        /// </summary>
        public void Close()
        {
            try
            {
                if (statistics != null)
                {
                    statistics.FlushQueue();
                }
            }
            catch (Exception ex)
            {
                log.Error("Could not send the statistics.", ex);
            }
            finally
            {
                statistics = null;
            }

            log.Info("Closed " + PluginName);
        }

        /// <summary>
        /// Logs the exception and shows its message. Never throws.
        /// </summary>
        public void ShowException(Exception ex, string caption)
        {
            try
            {
                log.Error(caption, ex);
                System.Windows.MessageBox.Show(ex.Message, caption);
            }
            catch (Exception)
            {
                // Nothing more can be done here.
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Builds the project sent to the dimensioning program for a new unit. validateSystems
        /// tells whether ductwork data was read.
        /// </summary>
        public abstract AhuProject CommandInsertAhu(ref bool validateSystems, CustomerData customerData);

        /// <summary>
        /// Lets the user pick a project file written by the dimensioning program and reads its
        /// units. The DXF file of each unit is copied from beside the project file into the
        /// application's temp folder, where the units look for it. Returns null when the user
        /// cancels, the file cannot be read or it holds no unit.
        /// </summary>
        public virtual AhuProject CommandImportAhu(CustomerData customerData, List<Type> knownTypes)
        {
            string caption = GetCaption(customerData);
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog();
                dialog.Title = "Import air handling unit";
                dialog.Filter = "Air handling unit project (*.xml)|*.xml";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog() != true)
                {
                    return null;
                }

                string projectFileName = dialog.FileName;
                AhuProject project;
                var serializer = new XmlSerializer(typeof(AhuProject), (knownTypes ?? new List<Type>()).ToArray());
                using (var stream = File.OpenRead(projectFileName))
                {
                    project = serializer.Deserialize(stream) as AhuProject;
                }

                if (project == null || project.Ahus == null || project.Ahus.Count == 0)
                {
                    System.Windows.MessageBox.Show("The file contains no air handling unit. Import command will be cancelled.", caption);
                    return null;
                }

                string projectFolder = Path.GetDirectoryName(projectFileName);
                string tempFolder = customerData.GetApplicationTempFolder();
                Directory.CreateDirectory(tempFolder);

                foreach (var ahu in project.Ahus)
                {
                    PrepareImportedAhu(ahu, customerData, projectFolder, tempFolder);
                }

                return project;
            }
            catch (Exception ex)
            {
                ShowException(ex, caption);
                return null;
            }
        }

        /// <summary>
        /// The last step of an update: shows the dimensioned units against the drawn ones and
        /// applies the user's choices. Returns true if the drawing was updated.
        /// </summary>
        public abstract bool OpenUpdateDialog(List<PluginAhu> originalAhus, AhuProject projectOut, CustomerData customerData);

        public abstract void CommandViewAhu(CustomerData customerData);

        /// <summary>
        /// Opens the dimensioning program with the drawn units of projectIn. When the user accepts
        /// there, each drawn unit is paired with its new unit, which takes over the drawing-side
        /// data and the components, and the update dialog is shown. Returns true if the drawing
        /// was updated.
        /// </summary>
        public bool UpdateAhus(AhuProject projectIn)
        {
            if (projectIn == null || projectIn.Ahus == null || projectIn.Ahus.Count == 0)
            {
                return false;
            }

            string caption = GetCaption(CustomerData);
            try
            {
                if (ConnectorModule == null)
                {
                    throw new InvalidOperationException("No connection to a dimensioning program is set up.");
                }

                bool? accepted;
                AhuProject projectOut = ConnectorModule.OpenDimensioningSoftware(projectIn, CustomerData, ConnectionMode.Open, out accepted);
                if (accepted == null)
                {
                    System.Windows.MessageBox.Show("The dimensioning program could not be started. Update command will be cancelled.", caption);
                    return false;
                }
                if (accepted != true || projectOut == null || projectOut.Ahus.Count == 0)
                {
                    return false;
                }

                var originalAhus = new List<PluginAhu>(projectIn.Ahus);
                foreach (var originalAhu in originalAhus)
                {
                    var newAhu = FindPairBySystemType(originalAhu, projectOut.Ahus);
                    newAhu.UpdateStaticData(originalAhu);
                    MapComponentsToAhu(originalAhu, newAhu);
                }

                return OpenUpdateDialog(originalAhus, projectOut, CustomerData);
            }
            catch (Exception ex)
            {
                ShowException(ex, caption);
                return false;
            }
        }

        #endregion

        #region Protected functions

        /// <summary>
        /// Moves the components of newAhu onto the drawn selectedAhu. Returns true if any were
        /// moved.
        /// </summary>
        protected abstract bool MapComponentsToAhu(PluginAhu selectedAhu, PluginAhu newAhu);

        /// <summary>
        /// Installs the unit into the drawing and counts the insert. Returns false when the install
        /// fails or throws.
        /// </summary>
        protected bool InstallProduct(PluginAhu ahu)
        {
            try
            {
                if (ahu.CustomerData == null)
                {
                    ahu.CustomerData = CustomerData;
                }

                bool installed = ahu.Install();
                if (installed)
                {
                    var stats = CreatePluginStats(ahu, JalvoTor.Action.Insert);
                    SendStatistics(s => s.AddInsertStats(stats));
                }
                return installed;
            }
            catch (Exception ex)
            {
                ShowException(ex, GetCaption(ahu.CustomerData ?? CustomerData));
                return false;
            }
        }

        /// <summary>
        /// Counts an update of the unit by its UpdateAction; a removed or unchanged unit is not
        /// counted.
        /// </summary>
        protected void UpdateStatistics(PluginAhu ahu)
        {
            var updateAction = ahu.UpdateAction;
            JalvoTor.Action action;
            if (updateAction == UpdateActions.Replace)
            {
                action = JalvoTor.Action.Replace_update;
            }
            else if (updateAction == UpdateActions.MANUAL_UPDATE)
            {
                action = JalvoTor.Action.Manual_update;
            }
            else if (updateAction == UpdateActions.UpdateToExisting)
            {
                action = JalvoTor.Action.Auto_update;
            }
            else
            {
                return;
            }

            var stats = CreatePluginStats(ahu, action);
            SendStatistics(s => s.AddUpdateStats(stats));
        }

        /// <summary>
        /// The candidate of the same system type, else the one with the same ID, else the first.
        /// Null only for an empty list.
        /// </summary>
        protected PluginAhu FindPairBySystemType(PluginAhu ahu, List<PluginAhu> candidates)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return null;
            }

            var pair = candidates.Find(c => c.SystemTypeID == ahu.SystemTypeID);
            if (pair == null)
            {
                pair = candidates.Find(c => c.ID == ahu.ID);
            }
            return pair ?? candidates[0];
        }

        #endregion

        #region Private functions

        private void ConfigureLogging(string loggingConfigurationFile)
        {
            try
            {
                if (String.IsNullOrEmpty(loggingConfigurationFile))
                {
                    return;
                }

                string path = loggingConfigurationFile;
                // A bare name is looked for beside the plug-in assembly.
                if (!Path.IsPathRooted(path))
                {
                    path = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), path);
                }

                if (File.Exists(path))
                {
                    XmlConfigurator.Configure(new FileInfo(path));
                }
            }
            catch (Exception)
            {
                // The plug-in runs without logging.
            }
        }

        private string GetPluginVersion()
        {
            return GetType().Assembly.GetName().Version.ToString();
        }

        private string GetCaption(CustomerData customerData)
        {
            return customerData != null ? customerData.GetApplicationNameVersion() : PluginName;
        }

        private JalvoTor.PluginStats CreatePluginStats(PluginAhu ahu, JalvoTor.Action action)
        {
            var stats = new JalvoTor.PluginStats();
            stats.PluginName = PluginName;
            stats.PluginVersion = GetPluginVersion();
            stats.ManufacturerName = CustomerData != null ? CustomerData.Customer : String.Empty;
            stats.ProductCode = ahu.ProductCode;
            stats.Platform = ahu.GetPlatform();
            stats.PlatformVersion = ahu.GetPlatformVersion();
            stats.Action = action;
            return stats;
        }

        /// <summary>
        /// A failed send is logged only: statistics never stop a command.
        /// </summary>
        private void SendStatistics(System.Action<JalvoTor.IJalvoTor> send)
        {
            if (statistics == null)
            {
                return;
            }

            try
            {
                send(statistics);
            }
            catch (Exception ex)
            {
                log.Error("Could not queue the statistics.", ex);
            }
        }

        private static void PrepareImportedAhu(PluginAhu ahu, CustomerData customerData, string projectFolder, string tempFolder)
        {
            ahu.CustomerData = customerData;

            if (!String.IsNullOrEmpty(ahu.DxfFileName))
            {
                string source = Path.Combine(projectFolder, ahu.DxfFileName);
                string target = Path.Combine(tempFolder, ahu.DxfFileName);
                if (File.Exists(source))
                {
                    if (!String.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(source, target, true);
                    }
                }
                else
                {
                    log.Warn("The DXF file " + source + " of the imported unit " + ahu.Name + " is missing.");
                }
            }

            foreach (var child in ahu.Childs)
            {
                PrepareImportedAhu(child, customerData, projectFolder, tempFolder);
            }
        }

        #endregion
    }
}
