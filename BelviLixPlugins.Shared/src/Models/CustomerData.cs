using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;

namespace BelviLix.Plugins.Models
{
    /// <summary>
    /// The configuration of the customer the plug-in is made for. It is set up when the plug-in
    /// starts and is not saved with the units.
    /// </summary>
    public class CustomerData
    {
        public CustomerData()
        {
            Customer = string.Empty;
            ApplicationName = string.Empty;
            XRecordApplicationName = string.Empty;
            XRecordVariableName = string.Empty;
            RegistryFolder = string.Empty;
            ApplicationVersion = typeof(CustomerData).Assembly.GetName().Version;
            Commands = new List<CommandData>();
        }

        /// <summary>
        /// The manufacturer's name, e.g. in the part type "{Customer} AHU".
        /// </summary>
        public string Customer { get; set; }

        /// <summary>
        /// Also names the folder of the temporary files under the temp folder. Empty until set.
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// Shown after the application name in message captions.
        /// </summary>
        public Version ApplicationVersion { get; set; }

        /// <summary>
        /// The registered application name of the Xrecord that holds a unit's data.
        /// </summary>
        public string XRecordApplicationName { get; set; }

        /// <summary>
        /// The key of that Xrecord in the object's extension dictionary.
        /// </summary>
        public string XRecordVariableName { get; set; }

        /// <summary>
        /// The registry key of the dimensioning program, without a trailing backslash.
        /// </summary>
        public string RegistryFolder { get; set; }

        /// <summary>
        /// New for each insert or update.
        /// </summary>
        public Guid SessionGuid { get; set; }

        /// <summary>
        /// The ribbon buttons, in order.
        /// </summary>
        public List<CommandData> Commands { get; private set; }

        /// <summary>
        /// Colours of the airflow arrows; null takes the default of the system type.
        /// </summary>
        public Color? SupplySystemColor { get; set; }

        public Color? OutdoorSystemColor { get; set; }

        public Color? ExtractSystemColor { get; set; }

        public Color? ExhaustSystemColor { get; set; }

        /// <summary>
        /// "Name major.minor", e.g. "Obrevel AHU 1.2".
        /// </summary>
        public string GetApplicationNameVersion()
        {
            return ApplicationName + " " + ApplicationVersion.Major + "." + ApplicationVersion.Minor;
        }

        /// <summary>
        /// The customer's menu file, "{ApplicationName}.cuix" beside the plug-in's assemblies.
        /// Whether it exists is for the caller to check.
        /// </summary>
        public string GetCUIXFilePath()
        {
            return Path.Combine(Path.GetDirectoryName(typeof(CustomerData).Assembly.Location), ApplicationName + ".cuix");
        }

        /// <summary>
        /// The application's folder under the temp folder: the DXF files and the exchange file.
        /// </summary>
        public string GetApplicationTempFolder()
        {
            return Path.GetTempPath() + ApplicationName;
        }

        /// <summary>
        /// Deletes the files in the temp folder of the application. Files in use are left.
        /// </summary>
        public void ApplicationTempFilesClear()
        {
            if (string.IsNullOrEmpty(ApplicationName))
            {
                return;
            }
            string tempPath = GetApplicationTempFolder();
            if (!Directory.Exists(tempPath))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(tempPath))
            {
                try
                {
                    File.Delete(file);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
