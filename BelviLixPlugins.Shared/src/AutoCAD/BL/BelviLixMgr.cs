/*
 * Lets the user pick drawing objects that carry stored unit or component data and loads that data
 * into objects, and lets the user pick duct connectors to read their air flows and pressure drops
 * into a PluginAhu. SelectBelviLixAhuOrComponent reads the JSON stored on the picked entity
 * through BaseBelviLixAhu.ReadAhu and builds a unit or a component from it. When MagiComUtils
 * reports that the host application is loaded, it also fills attributes, connections and offset,
 * and loads any linked second unit. GetAirFlowsAndPressureDrops prompts repeatedly and passes its
 * running totals by reference into GetDataFromACADObjects. It then writes the totals into the
 * unit's properties and the system IDs into its connections through SetSystemID.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using System.Linq;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;

namespace BelviLix.Plugins.AutoCAD.BL
{
    /// <summary>
    /// All members are static and no state is kept between calls, so each call reads the drawing
    /// again.
    /// </summary>
    public class BelviLixMgr
    {
        /// <summary>
        /// Selects the object.
        /// </summary>
        /// <returns>Empty list if cancelled</returns>
        public static List<BaseBelviLixAhu> SelectBelviLixAhuOrComponent(string prompt, bool only_unit, CustomerData customerData, bool viewOnly = false, bool separateInletAndOutlet = false)
        {
            // Holds the result: empty when the user cancels, one item for a plain pick, and two
            // items when a linked unit is found, with the linked unit first and the picked item
            // last.
            var resultAhus = new List<BaseBelviLixAhu>();
            BaseBelviLixAhu belvilixAhu = null;
            // The loop keeps prompting until a pick yields an item. A pick without stored data
            // shows an alert and prompts again, and Cancel leaves the loop with the list still
            // empty.
            while (belvilixAhu == null)
            {
                SelectObjectsRetVal opt = SelectObjectsRetVal.OK;
                // Only the first selected handle is used, even if the user picks several objects.
                AcadHandlesList selected_handles = ACADUtils.SelectObjects(customerData.ApplicationName+": " + prompt, ref opt, true);
                if (opt == SelectObjectsRetVal.Cancelled)
                {
                    break;
                }
                else
                {
                    if ((opt == SelectObjectsRetVal.OK) &&
                        (selected_handles.Count >= 0)
                        )
                    {
                        //  Customers ahus
                        string jsonAhu = BaseBelviLixAhu.ReadAhu(selected_handles[0], customerData);
                        if (jsonAhu != null && jsonAhu.Length > 0)
                        {
                            // The JSON is always parsed as a unit first so that IsComponent can be
                            // read. A component is parsed a second time as BelviLixAhuComponent
                            // only when components are allowed.
                            BelviLixAhu ahu = BelviLixAhu.CreateAhu(jsonAhu);
                            ahu.Handle = selected_handles[0];
                            if (ahu.IsComponent && !only_unit)
                            {
                                belvilixAhu = BelviLixAhuComponent.CreateAhu(jsonAhu);
                            }
                            // Stored data without an application name gets the caller's customer
                            // data, so later reads use the right record names.
                            if (string.IsNullOrEmpty(ahu.CustomerData.ApplicationName))
                            {
                                ahu.CustomerData = customerData;
                            }
                            if (ahu.IsComponent && belvilixAhu != null && string.IsNullOrEmpty(belvilixAhu.CustomerData.ApplicationName))
                            {
                                belvilixAhu.CustomerData = customerData;
                            }

                            // Units, and any pick when only_unit is set, take this path and load
                            // their child components.
                            if (!ahu.IsComponent || only_unit)
                            {
                                ahu.ReadChildComponents();
                                belvilixAhu = ahu;
                            }

                            // A component picked while only units are wanted is discarded here.
                            // The continue below then prompts again without showing the alert.
                            if ((ahu.IsComponent))
                            {
                                if (only_unit)
                                {
                                    belvilixAhu = null;
                                }
                            }

                            
                            if (belvilixAhu == null) continue;

                            var magicomUtils = MagiComUtils.GetMagiComUtilsInstance();

                            // Attributes, connections, offset and the linked unit are loaded only
                            // when the utilities instance exists and reports the host loaded for
                            // this value. Otherwise the item is returned as read from its JSON.
                            if (magicomUtils != null && magicomUtils.IsBelviLixLoaded(20130400))
                            {
                                try
                                {
                                    // Load data from ahu components
                                    belvilixAhu.LoadBelviLixAttributes();
                                }
                                catch (ApplicationException ex)
                                {
                                    // In view-only mode a failure to load attributes still returns
                                    // the partly loaded item instead of propagating the exception.
                                    if (viewOnly)
                                    {
                                        resultAhus.Add(belvilixAhu);
                                        return resultAhus;
                                    }
                                    throw ex;

                                }
                                // Load system connections for units
                                if ((!belvilixAhu.IsComponent))
                                {
                                    belvilixAhu.GetDataFromConnections(separateInletAndOutlet);
                                }
                                belvilixAhu.GetOffset();

                                // A unit may name a linked unit by handle. That unit is read with
                                // full data and linked back through RelatedAhusHandle, so each of
                                // the two refers to the other.
                                if (!string.IsNullOrEmpty(belvilixAhu.RelatedAhusHandle))
                                {
                                    //  Customers ahus
                                    string jsonSecondAhu = BaseBelviLixAhu.ReadAhu(belvilixAhu.RelatedAhusHandle, customerData);
                                    if (jsonSecondAhu != null && jsonSecondAhu.Length > 0)
                                    {
                            
                                        BelviLixAhu secondAhu = BelviLixAhu.CreateAhu(jsonSecondAhu);
                                        secondAhu.Handle = belvilixAhu.RelatedAhusHandle;
                                        secondAhu.ReadChildComponents();
                                        secondAhu.CustomerData = customerData;
                                        secondAhu.RelatedAhusHandle = belvilixAhu.Handle;
                                        try
                                        {
                                            // Load data from ahu components
                                            secondAhu.LoadBelviLixAttributes();
                                        }
                                        catch (ApplicationException ex)
                                        {
                                            // In view-only mode both units are returned if the
                                            // linked unit's attributes fail to load, with the
                                            // linked unit first, as on success.
                                            if (viewOnly)
                                            {
                                                resultAhus.Add(secondAhu);
                                                resultAhus.Add(belvilixAhu);
                                                return resultAhus;
                                            }
                                            throw ex;

                                        }
                                        // Load system connections for units
                                        secondAhu.GetDataFromConnections(separateInletAndOutlet);
                                        resultAhus.Add(secondAhu);

                                    }
                                }
                            }
                            resultAhus.Add(belvilixAhu);
                            break;
                        }
                        // Reached when the picked entity has no stored JSON; the user is asked to
                        // pick again.
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("Selected object is not " + customerData.Customer + " part. Please, point out one of " + customerData.Customer + " part.");
                        continue;
                    }
                }
            }
            return resultAhus;
        }
        

        /// <summary>
        /// Gets the air flow air pressure drops.
        /// </summary>
        /// <param name="prompt">The prompt.</param>
        /// <param name="ahu">The ahu.</param>
        /// <returns></returns>
        public static bool GetAirFlowsAndPressureDrops(string prompt, PluginAhu ahu, CustomerData customerData, bool separateInletAndOutlet)
        {

            // Each flag marks that one connector of that system type has been taken. Flows and
            // drops stay at 0 until a matching connector is read.
            bool supplyFound = false;
            bool outdoorFound = false;
            bool extractFound = false;
            bool exhaustFound = false;
            double supplyAirFlow_ls = 0;
            double extractAirFlow_ls = 0;
            double supplyPressureDrop_Pa = 0;
            double outdoorPressureDrop_Pa = 0;
            double extractPressureDrop_Pa = 0;
            double exhaustPressureDrop_Pa = 0;
            string supplySystemID = string.Empty;
            string outdoorSystemID = string.Empty;
            string extractSystemID = string.Empty;
            string exhaustSystemID = string.Empty;
            
            // Prompting continues until all four system types are found. It stops early on Cancel,
            // or on a selection Error once both supply and extract have been found.
            while (!supplyFound || !outdoorFound || !extractFound || !exhaustFound)
            {
                SelectObjectsRetVal opt = SelectObjectsRetVal.OK;
                AcadHandlesList selected_handles = ACADUtils.SelectObjects(customerData.ApplicationName+ " " + prompt, ref opt, true);
                if ((opt == SelectObjectsRetVal.Cancelled) ||
                    ((opt == SelectObjectsRetVal.Error) && (supplyFound != false && extractFound != false ))
                    )
                {
                    break;
                }
                else
                {
                    if ((opt == SelectObjectsRetVal.OK) &&
                        (selected_handles.Count >= 0)
                        )
                    {
                        // A single selection may hold many handles. The helper updates every total
                        // and flag through ref, so earlier picks are kept across rounds.
                        GetDataFromACADObjects(ref supplyFound, ref outdoorFound, ref extractFound, ref exhaustFound, ref supplyAirFlow_ls, ref extractAirFlow_ls, ref supplyPressureDrop_Pa, ref outdoorPressureDrop_Pa, ref extractPressureDrop_Pa, ref exhaustPressureDrop_Pa, ref supplySystemID, ref outdoorSystemID, ref extractSystemID, ref exhaustSystemID, selected_handles, separateInletAndOutlet);
                    }
                }
            }
            // Outdoor connectors also raise the supply flow and, when not separated, the supply
            // drop. Without a supply connector those values are therefore reset to 0, so an
            // outdoor pick alone does not count as supply.
            if (!supplyFound)
            {
                supplyAirFlow_ls = 0;
                supplyPressureDrop_Pa = 0;
            }
            if (!extractFound)
            {
                extractAirFlow_ls = 0;
                extractPressureDrop_Pa = 0;
            }

            // SetSystemID returns without change when the ID is empty or the unit or its
            // connection list is null, so these calls are harmless for systems that were not
            // found.
            SetSystemID(ahu, supplySystemID, "supply");
            SetSystemID(ahu, outdoorSystemID, "outdoor");
            SetSystemID(ahu, extractSystemID, "extract");
            SetSystemID(ahu, exhaustSystemID, "exhaust");

            if (ahu != null)
            {
                ahu.Properties.SetPropertyValue<double>("AirFlowSupply_ls", supplyAirFlow_ls);
                ahu.Properties.SetPropertyValue<double>("AirFlowExtract_ls", extractAirFlow_ls);
                ahu.Properties.SetPropertyValue<double>("PressureDropSupply_Pa", supplyPressureDrop_Pa);
                ahu.Properties.SetPropertyValue<double>("PressureDropExtract_Pa", extractPressureDrop_Pa);
                // Outdoor and exhaust drops are written only in separate mode. Otherwise they are
                // already added into the supply and extract drops.
                if (separateInletAndOutlet)
                {
                    ahu.Properties.SetPropertyValue<double>("PressureDropOutdoor_Pa", outdoorPressureDrop_Pa);
                    ahu.Properties.SetPropertyValue<double>("PressureDropExhaust_Pa", exhaustPressureDrop_Pa);
                }
            }      

            // Always returns true, including after Cancel; callers learn what was found only from
            // the written properties.
            return true;
        }

        /// <summary>
        /// Reads JSON from the entity's extension-dictionary record under the customer's record
        /// names and deserializes it. It returns default(T) (null for classes) when the record is
        /// missing or empty.
        /// </summary>
        public static T GetAhuObjectByHandle<T>(string handle, CustomerData customerData)
        {
            T result = default(T);
            string jsonObject = XDataUtils.GetXrecord(handle, customerData.XRecordApplicationName, customerData.XRecordVariableName);
            if (!string.IsNullOrEmpty(jsonObject))
            {
                result = JSonSerializeUtils.DeserializeObject<T>(jsonObject);
            }
            return result;
        }

        public static List<BelviLixProjectSystem> GetBelviLixSystems()
        {
            List<BelviLixProjectSystem> systems = new List<BelviLixProjectSystem>();
            MagiComUtils magicomUtils = MagiComUtils.GetMagiComUtilsInstance();
            // Systems are listed only when the host reports it is loaded, with ductwork systems
            // first and heating systems appended; otherwise the list is empty.
            if (magicomUtils.IsBelviLixLoaded(20130400))
            {
                systems = magicomUtils.GetSystems("ductwork");
                systems.AddRange(magicomUtils.GetSystems("Heating"));
            }
            return systems;
        }
        /// <summary>
        /// Accumulates air flows, pressure drops and system IDs from the selected handles. Only
        /// connector parts of the untyped-fitting type are read, and all other entities are
        /// ignored.
        /// </summary>
        private static void GetDataFromACADObjects(ref bool supplyFound, ref bool outdoorFound, ref bool extractFound, ref bool exhaustFound,
            ref double supplyAirFlow_ls, ref double extractAirFlow_ls, ref double supplyPressureDrop_Pa, ref double outdoorPressureDrop_Pa, ref double extractPressureDrop_Pa, ref double exhaustPressureDrop_Pa,
            ref string supplySystemID, ref string outdoorSystemID, ref string extractSystemID, ref string exhaustSystemID, AcadHandlesList selected_handles, bool separateInletAndOutlet)
        {
            MagiComUtils magicomUtils = MagiComUtils.GetMagiComUtilsInstance();
            try
            {
                for (int i = 0; i < selected_handles.Count; i++)
                {
                    string objectHandle = selected_handles[i];
                    string classPath = magicomUtils.GetPartAttribute<string>(objectHandle, "/Part/Class/Name");
                    if (!String.IsNullOrEmpty(classPath) && classPath == "MAGIPathwayConnector")
                    {
                        if (magicomUtils.IsPartOfType(objectHandle, "EWAPART_UNTYPEDFITTING"))
                        {
                            // Missing flow or pressure attributes default to 0, and a missing
                            // system type falls to the default case and is ignored.
                            double flowRate = magicomUtils.GetPartAttribute<double>(objectHandle, "/Part/qv_SizingFlow/ls", 0);
                            double pressureLoss = magicomUtils.GetPartAttribute<double>(objectHandle, "/Part/p_SizingFlow/Pa", 0);

                            MagiDefines.EWA_SystemType systemTypeId = magicomUtils.GetPartAttribute<MagiDefines.EWA_SystemType>(objectHandle, "/Part/System/Type/ID", MagiDefines.EWA_SystemType.Undefined);
                            string systemID = magicomUtils.GetPartAttribute<string>(objectHandle, "/Part/System/ID", string.Empty);

                            // Only the first connector of each type counts, because a set flag
                            // makes the continue skip to the next handle. Outdoor feeds the supply
                            // side and exhaust feeds the extract side, and flow keeps the larger
                            // value. For example, supply 500 l/s at -120 Pa plus outdoor 480 l/s
                            // at 80 Pa gives a supply flow of 500. The supply drop is 200 when
                            // summed, or 120 with an outdoor drop of 80 in separate mode.
                            switch (systemTypeId)
                            {
                                //data supply 
                                case MagiDefines.EWA_SystemType.SUPPLY:
                                    if (supplyFound)
                                        continue;
                                    supplySystemID = systemID;
                                    supplyAirFlow_ls = Math.Max(flowRate, supplyAirFlow_ls);
                                    if (separateInletAndOutlet)
                                    {
                                        supplyPressureDrop_Pa = Math.Abs(pressureLoss);
                                    }
                                    else
                                    {
                                        supplyPressureDrop_Pa += Math.Abs(pressureLoss);
                                    }
                                    supplyFound = true;
                                    break;
                                //data outdoor 
                                case MagiDefines.EWA_SystemType.OUTDOOR:
                                    if (outdoorFound)
                                        continue;
                                    outdoorSystemID = systemID;
                                    supplyAirFlow_ls = Math.Max(flowRate, supplyAirFlow_ls);
                                    if (separateInletAndOutlet)
                                    {
                                        outdoorPressureDrop_Pa = Math.Abs(pressureLoss);
                                    }
                                    else
                                    {
                                        supplyPressureDrop_Pa += Math.Abs(pressureLoss);
                                    }
                                    outdoorFound = true;
                                    break;
                                //data extract 
                                case MagiDefines.EWA_SystemType.EXTRACT:
                                    if (extractFound)
                                        continue;
                                    extractSystemID = systemID;
                                    extractAirFlow_ls = Math.Max(flowRate, extractAirFlow_ls);
                                    if (separateInletAndOutlet)
                                    {
                                        extractPressureDrop_Pa = Math.Abs(pressureLoss);
                                    }
                                    else
                                    {
                                        extractPressureDrop_Pa += Math.Abs(pressureLoss);
                                    }
                                    extractFound = true;
                                    break;
                                //data exhaust 
                                case MagiDefines.EWA_SystemType.EXHAUST:
                                    if (exhaustFound)
                                        continue;
                                    exhaustSystemID = systemID;
                                    extractAirFlow_ls = Math.Max(flowRate, extractAirFlow_ls);
                                    if (separateInletAndOutlet)
                                    {
                                        exhaustPressureDrop_Pa = Math.Abs(pressureLoss);
                                    }
                                    else
                                    {
                                        extractPressureDrop_Pa += Math.Abs(pressureLoss);
                                    }
                                    exhaustFound = true;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw new ApplicationException("Airflow of the selected duct connection is zero or not calculated. Please calculate first the duct flow summation.");
            }
        }

        /// <summary>
        /// Links a found system to the unit. An existing connection whose ID equals the system ID
        /// gets its SystemID set. If none matches, a new duct connection is added that uses the ID
        /// as both ID and system ID, the type name, and zero sizes and default geometry.
        /// </summary>
        private static void SetSystemID(PluginAhu ahu, string systemID, string systemType)
        {
            if (!string.IsNullOrEmpty(systemID))
            {
                List<AhuConnection> systemConnection = null;
                if (ahu != null && ahu.Connections != null)
                    systemConnection = ahu.Connections.FindAll((AhuConnection conn) => conn.ID == systemID);
                if (systemConnection == null)
                    return;
                if (systemConnection.Count == 0)
                {
                    ahu.Connections.Add(new AhuConnection(systemID, systemType, systemID, 0, 0, new Point3D(), new Vector3D(), new Vector3D(), "duct"));
                }
                else
                {
                    systemConnection.ForEach((AhuConnection conn) =>
                        {
                            conn.SystemID = systemID;
                        });
                }
            }
        }
    }
}
