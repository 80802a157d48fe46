/*
 * Builds the command line that launches an external dimensioning program for air handling units.
 * The program path comes from a registry folder plus a fixed executable name and is handed to the
 * base overload. The argument string is a pipe-delimited list of key=value pairs. Identity and
 * mode fields come from the first unit, while the airflow and pressure fields are gathered across
 * all units. The Revit flag set at construction picks the leading plugin tag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using BelviLix.Plugins.ConnectionModule;
using BelviLix.Plugins.ViewModels;

namespace BelviLix.Plugins.Obrevel.ConnectionModule
{
    public class ObrevelCADConnectorModule : Win32ConnectorModule
    {
        private bool revit;

        public ObrevelCADConnectorModule(string dimensioningProgramName, List<Type> knownTypes, bool revitApplication)
            : base("ObrevelCAD", knownTypes)
        {
            // Chooses between the "revitplugin" and "acadplugin" tags when arguments are built.
            revit = revitApplication;
        }

        public override AhuProject OpenDimensioningSoftware(AhuProject projectIn, CustomerData customerData, ConnectionMode mode, out bool? retVal)
        {
            string programPath = String.Empty;
            // The stored folder is joined directly to the file name, so it must end with a path
            // separator.
            Registry.ReadString(customerData.RegistryFolder + @"\Any Version", "LastInstalledVersionFolder", ref programPath);
            programPath += "DnWin.exe";
            return OpenDimensioningSoftware(projectIn, customerData, mode, out retVal, programPath);
		}

        protected override string GetArgumentsForDimensioningProgram(AhuProject projectIn, ConnectionMode mode, string xmlFileName)
        {
            string projectFilePath = "";
            string retStr = "";
            const char MC_Delimiter = '|';

            string supplyQ = "";
            string supplyDp = "";
            string extractQ = "";
            string extractDp = "";

            var ahu = new PluginAhu();

            // With no units, ahu stays a new empty PluginAhu and all four values stay empty
            // strings.
            if (projectIn.Ahus.Count > 0)
            {
                ahu = projectIn.Ahus[0];
                // Later units overwrite earlier ones, so the last non-zero value wins. For
                // example, supply flows 500 then 0 give "500", and 500 then 300 give "300".
                foreach (var a in projectIn.Ahus)
                {
                    FillIfHaveNoZeroValue(ref supplyQ, a, "AirFlowSupply_ls");
                    FillIfHaveNoZeroValue(ref supplyDp, a, "PressureDropSupply_Pa");
                    FillIfHaveNoZeroValue(ref extractQ, a, "AirFlowExtract_ls");
                    FillIfHaveNoZeroValue(ref extractDp, a, "PressureDropExtract_Pa");
                }
            }

            retStr += revit ? "revitplugin" : "acadplugin";
            retStr += MC_Delimiter + @"version=" + Assembly.GetCallingAssembly().GetName().Version.ToString();
            retStr += MC_Delimiter + @"operation_type=";
            retStr += mode == ConnectionMode.New ? @"new" : @"open";
            // Only Open mode sets product_code and a project file, and the project file comes from
            // the unit's ParentID. New mode leaves project_file empty.
            if (mode == ConnectionMode.Open)
            {
                projectFilePath = ahu.ParentID;
                retStr += MC_Delimiter + @"product_code=" + ahu.Name;
            }
            retStr += MC_Delimiter + @"supply_airflow=" + supplyQ;
            retStr += MC_Delimiter + @"supply_pressure_drop=" + supplyDp;
            retStr += MC_Delimiter + @"extract_airflow=" + extractQ;
            retStr += MC_Delimiter + @"extract_pressure_drop=" + extractDp;
            retStr += MC_Delimiter + @"xml_file=" + xmlFileName;
            retStr += MC_Delimiter + @"project_file=" + projectFilePath;
            retStr += MC_Delimiter + @"ahu_id=" + ahu.ID;
            return retStr;
        }

		private void FillIfHaveNoZeroValue(ref string value, PluginAhu ahu, string propertyKey)
		{
		    // A magnitude of 0.001 or less counts as absent and leaves value unchanged. Otherwise
		    // the property's string form is passed on as stored.
		    const double NO_VALUE = 0.001;

			if (Math.Abs(ahu.Properties.GetPropertyValue<double>(propertyKey)) > NO_VALUE)
			{
				value = ahu.Properties.GetPropertyValue<string>(propertyKey);
			}
		}
    }
}
