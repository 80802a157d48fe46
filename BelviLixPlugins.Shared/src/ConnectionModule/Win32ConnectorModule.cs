using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using log4net;

using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;

namespace BelviLix.Plugins.ConnectionModule
{
    /// <summary>
    /// Connection to a dimensioning program that runs as its own process. The project is handed
    /// over in an XML file in the application's temp folder; the program writes its result into
    /// the same file and exits.
    /// </summary>
    public abstract class Win32ConnectorModule
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Win32ConnectorModule));

        private readonly string dimensioningProgramName;
        private readonly List<Type> knownTypes;
        private XmlSerializer serializer = null;

        protected Win32ConnectorModule(string dimensioningProgramName, List<Type> knownTypes)
        {
            this.dimensioningProgramName = dimensioningProgramName;
            this.knownTypes = knownTypes ?? new List<Type>();
        }

        /// <summary>
        /// Finds the dimensioning program and opens it with projectIn. retVal is true when the
        /// program gave back units, false when it was cancelled or gave nothing back, and null
        /// when it could not be started.
        /// </summary>
        public abstract AhuProject OpenDimensioningSoftware(AhuProject projectIn, CustomerData customerData, ConnectionMode mode, out bool? retVal);

        /// <summary>
        /// Writes projectIn into the exchange file, runs programPath and waits for it to exit, then
        /// reads the project back from the same file. Returns null unless retVal is true.
        /// </summary>
        public AhuProject OpenDimensioningSoftware(AhuProject projectIn, CustomerData customerData, ConnectionMode mode, out bool? retVal, string programPath)
        {
            retVal = null;

            string xmlFileName;
            byte[] written;
            try
            {
                string folder = customerData.GetApplicationTempFolder();
                Directory.CreateDirectory(folder);
                xmlFileName = Path.Combine(folder, dimensioningProgramName + ".xml");

                using (var stream = new MemoryStream())
                {
                    GetSerializer().Serialize(stream, projectIn);
                    written = stream.ToArray();
                }
                File.WriteAllBytes(xmlFileName, written);
            }
            catch (Exception ex)
            {
                log.Error("Could not write the exchange file for " + dimensioningProgramName + ".", ex);
                return null;
            }

            string arguments = GetArgumentsForDimensioningProgram(projectIn, mode, xmlFileName);

            try
            {
                // One quoted argument, so that a space in a path or a name does not split it.
                var startInfo = new ProcessStartInfo(programPath, "\"" + arguments + "\"");
                startInfo.UseShellExecute = false;
                log.Info("Starting " + programPath + " " + arguments);
                using (var process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        log.Error(programPath + " did not start.");
                        return null;
                    }
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                log.Error("Could not start " + programPath + ".", ex);
                return null;
            }

            retVal = false;

            AhuProject projectOut;
            try
            {
                if (!File.Exists(xmlFileName))
                {
                    log.Info(dimensioningProgramName + " removed the exchange file; no result.");
                    return null;
                }

                byte[] result = File.ReadAllBytes(xmlFileName);
                // An untouched file means the program was closed without a result.
                if (result.SequenceEqual(written))
                {
                    log.Info(dimensioningProgramName + " left the exchange file unchanged; no result.");
                    return null;
                }

                using (var stream = new MemoryStream(result))
                {
                    projectOut = GetSerializer().Deserialize(stream) as AhuProject;
                }
            }
            catch (Exception ex)
            {
                log.Error("Could not read the result of " + dimensioningProgramName + " from " + xmlFileName + ".", ex);
                return null;
            }

            if (projectOut == null || projectOut.Ahus == null || projectOut.Ahus.Count == 0)
            {
                log.Info(dimensioningProgramName + " gave back no units.");
                return null;
            }

            // XmlSerializer runs no callbacks, so the units get their customer data here.
            foreach (var ahu in projectOut.Ahus)
            {
                SetCustomerData(ahu, customerData);
            }

            retVal = true;
            return projectOut;
        }

        /// <summary>
        /// The command line the dimensioning program is started with.
        /// </summary>
        protected abstract string GetArgumentsForDimensioningProgram(AhuProject projectIn, ConnectionMode mode, string xmlFileName);

        /// <summary>
        /// XmlSerializer builds an assembly for each instance made with extra types, so one is kept.
        /// </summary>
        private XmlSerializer GetSerializer()
        {
            if (serializer == null)
            {
                serializer = new XmlSerializer(typeof(AhuProject), knownTypes.ToArray());
            }
            return serializer;
        }

        private static void SetCustomerData(PluginAhu ahu, CustomerData customerData)
        {
            if (ahu == null)
            {
                return;
            }

            ahu.CustomerData = customerData;
            foreach (var child in ahu.Childs)
            {
                SetCustomerData(child, customerData);
            }
        }
    }
}
