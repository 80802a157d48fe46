/*
 * Models an AHU or AHU component placed in an AutoCAD drawing as a custom object with connection
 * stubs, and stores the unit's own data as text in an Xrecord on its Handle.
 * CreateCustomObjectWithConnections creates the object, attaches block geometry and one or more
 * stubs per connection group, then packages them. Move jigs that package and recomputes the world
 * coordinates of the connections. Replace removes this unit and installs a new one through the
 * overridable InstallToDrw. An empty Handle means the unit is not in the drawing, and SaveAhu and
 * Remove check for it. GetDataFromConnections adds connection airflows and pressure drops into the
 * unit's property set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using System.IO;
using Media = System.Windows.Media;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using BelviLix.Plugins.Models;
using static BelviLix.Plugins.MagiDefines;
using System.Xml.Serialization;

namespace BelviLix.Plugins.Models.AHU
{
    [DataContract(IsReference = true)]
    [KnownType("GetKnownTypes")]
    public partial class BaseBelviLixAhu : PluginAhu
    {
        #region Public attributes

        public string ParentAhuAttributeName
        {
            get
            {
                return "/part/custom/plugin_parent_ahu_id";
            }
        }

        #endregion

        /// <summary>
        /// Sets the placement and text defaults. Deserialization gets the same values from
        /// OnDeserializingMethod.
        /// </summary>
        public BaseBelviLixAhu()
        {
            InitializeProperties();
        }

        #region Properties

        /// <summary>
        /// The only data-contract member among the placement fields. Position, Direction and Normal
        /// are not DataMembers, so they are refilled from the drawing by LoadBelviLixAttributes or
        /// Move.
        /// </summary>
        [DataMember]
        public string Handle { get; set; }

        public Media.Media3D.Point3D Position { get; set; }

        public Media.Media3D.Vector3D Direction { get; set; }

        public Media.Media3D.Vector3D Normal { get; set; }

        [XmlIgnore]
        public string UserCode { get; set; }

        /// <summary>
        /// Set by CreateACADBlockFromDXF and cleared there when no block exists.
        /// SetGeometryForTheCustomObject attaches block geometry only when this is non-empty.
        /// </summary>
        [XmlIgnore]
        public string CustomPartGeometry_ACAD_BlockName { get; set; }

        /// <summary>
        /// Passed as the part type to CreateCustomObject.
        /// </summary>
        public string MagiPartType { get; set; }

        [DataMember]
        // Handle for the main part - for example a fan module could belong to an AHU cabinet, and cooling/heating coils to the main module
        public string RelatedAhusHandle { get; set; }
        #endregion

        #region Public methods

        /// <summary>
        /// Named by the KnownType attribute on the class. It lets the data-contract serializer
        /// accept this class and both connection types inside Connections, on top of the base list.
        /// </summary>
        public static List<Type> GetKnownTypes()
        {
            List<Type> knownTypes = PluginAhu.GetKnownTypes();
            knownTypes.Add(typeof(BaseBelviLixAhu));
            knownTypes.Add(typeof(AutoCADAhuConnection));
            knownTypes.Add(typeof(BelviLixAhuConnection));
            return knownTypes;
        }

        /// <summary>
        /// Keeps X and Y and replaces Z. For example, (100, 200, 0) with 2500 becomes (100, 200,
        /// 2500). Always returns true.
        /// </summary>
        public bool SetHeightPosition(double newHeightPostion)
        {
            this.Position = new Media.Media3D.Point3D(this.Position.X, this.Position.Y, newHeightPostion);
            return true;
        }

        /// <summary>
        /// Gets the AHUs or components data (airflow, pressure drop) from its connections
        /// </summary>
        /// <param name="separateInletAndOutlet">If true the outdoor and exhaust pressure drops are stored separately instead of being added to the supply and extract pressure drops</param>
        public void GetDataFromConnections(bool separateInletAndOutlet) {
            BaseBelviLixAhu ahu = this;
            // Every connection is cast to BelviLixAhuConnection. Airflow is assigned, not summed,
            // so with two supply connections the later one in the list wins. Dp_Pa goes through
            // Math.Abs, so negative drops count as positive.
            double airFlowSupply_ls = 0.0;
            double airFlowExtract_ls = 0.0;
            double pressureDropSupply_Pa = 0.0;
            double pressureDropExtract_Pa = 0.0;
            double pressureDropOutdoor_Pa = 0.0; //Used only with separateInletAndOutlet
            double pressureDropExhaust_Pa = 0.0; //Used only with separateInletAndOutlet

            //Get unit ducts and loop through values
            foreach (BelviLixAhuConnection connection in ahu.Connections)
            {
                // Separate mode assigns every value, so each system type keeps only the last
                // matching connection's drop.
                if (separateInletAndOutlet)
                {
                    switch (connection.GetSystemTypeEWA())
                    {
                        case EWA_SystemType.OUTDOOR:
                            pressureDropOutdoor_Pa = Math.Abs(connection.Dp_Pa);
                            break;
                        case EWA_SystemType.SUPPLY:
                            airFlowSupply_ls = connection.Qv_ls;
                            pressureDropSupply_Pa = Math.Abs(connection.Dp_Pa);
                            break;
                        case EWA_SystemType.EXTRACT:
                            airFlowExtract_ls = connection.Qv_ls;
                            pressureDropExtract_Pa = Math.Abs(connection.Dp_Pa);
                            break;
                        case EWA_SystemType.EXHAUST:
                            pressureDropExhaust_Pa = Math.Abs(connection.Dp_Pa);
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // Combined mode sums the drops. Outdoor is added to supply and exhaust to
                    // extract. For example, outdoor -40 Pa and supply 60 Pa give a supply drop of
                    // 100 Pa.
                    switch (connection.GetSystemTypeEWA())
                    {
                        case EWA_SystemType.OUTDOOR:
                            pressureDropSupply_Pa += Math.Abs(connection.Dp_Pa);
                            break;
                        case EWA_SystemType.SUPPLY:
                            airFlowSupply_ls = connection.Qv_ls;
                            pressureDropSupply_Pa += Math.Abs(connection.Dp_Pa);
                            break;
                        case EWA_SystemType.EXTRACT:
                            airFlowExtract_ls = connection.Qv_ls;
                            pressureDropExtract_Pa += Math.Abs(connection.Dp_Pa);
                            break;
                        case EWA_SystemType.EXHAUST:
                            pressureDropExtract_Pa += Math.Abs(connection.Dp_Pa);
                            break;
                        default:
                            break;
                    }
                }
            }
            //Set values to model properties
            ahu.Properties.SetPropertyValue("AirFlowSupply_ls", airFlowSupply_ls, "Supply airflow", "l/s", "false");
            ahu.Properties.SetPropertyValue("AirFlowExtract_ls", airFlowExtract_ls, "Extract airflow", "l/s", "false");
            ahu.Properties.SetPropertyValue("PressureDropSupply_Pa", pressureDropSupply_Pa, "Pressure drop supply", "Pa", "false");
            ahu.Properties.SetPropertyValue("PressureDropExtract_Pa", pressureDropExtract_Pa, "Pressure drop extract", "Pa", "false");
            
            // The four supply and extract values are always written. Outdoor and exhaust values
            // are written only in separate mode and are left untouched otherwise.
            if (separateInletAndOutlet)
            {
                ahu.Properties.SetPropertyValue("PressureDropOutdoor_Pa", pressureDropOutdoor_Pa, "Pressure drop outdoor", "Pa", "false");
                ahu.Properties.SetPropertyValue("PressureDropExhaust_Pa", pressureDropExhaust_Pa, "Pressure drop exhaust", "Pa", "false");
            }
        }
        #endregion



        #region Protected methods


        /// <summary>
        /// Default install does nothing and returns false. Without an override, Replace removes the
        /// old unit and then returns false.
        /// </summary>
        protected virtual bool InstallToDrw(bool move, bool convertUCS = true)
        {
            return false;
        }
        /// <summary>
        /// Locks the active document and runs one transaction. It derives the block name from
        /// DxfFileName, looks for an existing block with that name, then inserts the DXF from the
        /// application temp folder. The transaction is aborted and the block name cleared only when
        /// no block existed and the insert returned an empty handle. Otherwise it commits. The
        /// returned handle can be empty even after a commit, when the block already existed.
        /// </summary>
        protected string CreateACADBlockFromDXF(string applicationName)
        {
            string createdEntityHandle = string.Empty;
            Autodesk.AutoCAD.ApplicationServices.Document Doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument(DocumentLockMode.ProtectedAutoWrite, null, null, true))
            using (Autodesk.AutoCAD.DatabaseServices.Transaction Trans = Doc.TransactionManager.StartTransaction())
            {
                //Get block name from file
                CustomPartGeometry_ACAD_BlockName = ACADUtils.GetSafeBlockNameFromDxfFileName(DxfFileName);
                //Check if block is already defined
                string componentDrawingHandle = ACADUtils.FindBlockByName(CustomPartGeometry_ACAD_BlockName);
                // Only builds the path, as temp folder + applicationName + "\" + DxfFileName. The
                // DXF must already be there, because nothing here writes it.
                string tempFilePath = GetApplicationTempFilePath(DxfFileName, applicationName);
                createdEntityHandle = ACADUtils.InsertDxfBlock(tempFilePath, CustomPartGeometry_ACAD_BlockName);
                if (!AcadHandlesList.IsRealAcadHandle(componentDrawingHandle)
                     && createdEntityHandle == string.Empty)
                {
                    CustomPartGeometry_ACAD_BlockName = string.Empty;
                    Trans.Abort();
                    return createdEntityHandle;
                }
                Trans.Commit();
            }
            return createdEntityHandle;
        }
        /// <summary>
        /// Inserts a reference to blockHandle at the origin, records its handle and writes jsonData
        /// to the Xrecord. It then jigs the reference from the origin so the user can place it.
        /// Handle and Xrecord are already set when the jig result is checked, and the method
        /// returns true only for JigglingResultOk.
        /// </summary>
        protected bool InstallToPureAutoCAD(string blockHandle, string jsonData)
        {
            string handle = ACADUtils.InsertBlockToDrawing(new Autodesk.AutoCAD.Geometry.Point3d(0, 0, 0), blockHandle);
            this.Handle = handle;
            XDataUtils.SetXrecord(this.Handle, this.CustomerData.XRecordApplicationName,
                this.CustomerData.XRecordVariableName, jsonData);
            JigglerUtils.JigglingResult jigResult = JigglerUtils.Jigg(
                new AcadHandlesList(handle), new Media.Media3D.Point3D(0, 0, 0));
            if (jigResult == JigglerUtils.JigglingResult.JigglingResultOk)
                return true;
            return false;
        }

        /// <summary>
        /// Pairs connections by SystemType and uses the first match in copyFrom. Any connection
        /// without a counterpart throws. Two connections of the same type both receive the handle
        /// of the same first counterpart.
        /// </summary>
        protected void CopyConnectionHandles(BaseBelviLixAhu copyFrom)
        {
            foreach (BelviLixAhuConnection connection in Connections)
            {
                BelviLixAhuConnection otherConnection = (BelviLixAhuConnection)copyFrom.Connections.Find(conn => conn.SystemType == connection.SystemType);
                if (otherConnection == null)
                    throw new Exception("Could not find connection handle.");
                connection.Handle = otherConnection.Handle;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// When a block name is set, it attaches that block as the object's geometry and reads the
        /// block extents. Custom extents are applied only if the extents were read. Always returns
        /// true.
        /// </summary>
        bool SetGeometryForTheCustomObject()
        {
            MagiComUtils magiComU = MagiComUtils.GetMagiComUtilsInstance();
            Media.Media3D.Point3D minimumExtentsOriginal = new Media.Media3D.Point3D();
            Media.Media3D.Point3D maximumExtentsOriginal = new Media.Media3D.Point3D();
            bool valuesAvailable = false;
            if (!String.IsNullOrEmpty(CustomPartGeometry_ACAD_BlockName))
            {
                magiComU.SetGeometryForCustomObject_ACAD_Block(this.Handle, this.CustomPartGeometry_ACAD_BlockName);
                valuesAvailable = ACADUtils.GetBlockExtentsBlockByName(this.CustomPartGeometry_ACAD_BlockName, ref minimumExtentsOriginal, ref maximumExtentsOriginal);
            }
            if (valuesAvailable)
                magiComU.SetPartCustomExtents(this.Handle, minimumExtentsOriginal, maximumExtentsOriginal);

            return true;
        }

        /// <summary>
        /// DataContractSerializer skips constructors, so defaults are set here before members are
        /// deserialized.
        /// </summary>
        [OnDeserializing()]
        void OnDeserializingMethod(StreamingContext context)
        {
            InitializeProperties();
        }


        private void InitializeProperties()
        {
            Handle = string.Empty;
            Position = new Media.Media3D.Point3D(0, 0, 0);
            Direction = new Media.Media3D.Vector3D(1.0, 0, 0);
            Normal = new Media.Media3D.Vector3D(0, 0, 1.0);
            SystemID = string.Empty;
            SystemTypeID = BelviLix.Plugins.MagiDefines.EWA_SystemType.Undefined;
            UserCode = string.Empty;
            CustomPartGeometry_ACAD_BlockName = string.Empty;
            MagiPartType = string.Empty;
        }
        #endregion
        #region Protected methods
        /// <summary>
        /// Path.GetTempPath() ends with a separator, so applicationName is appended directly. For
        /// example, temp folder "...\Temp\" with "App" and "a.dxf" gives "...\Temp\App\a.dxf".
        /// Returns an empty string if the folder cannot be created, and does not check that the
        /// file exists.
        /// </summary>
        public string GetApplicationTempFilePath(string fileName, string applicationName)
        {
            string tempPath = Path.GetTempPath() + applicationName;
            try
            {
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }
            }
            catch (Exception)
            {
                return String.Empty;
            }
            return tempPath + @"\" + fileName;
        }

        #endregion

        #region BelviLix implementatons

        /// <summary>
        /// Static read of the Xrecord text stored on handle under the customer data's application
        /// and variable names.
        /// </summary>
        public static string ReadAhu(string handle, CustomerData customerData)
        {
            return XDataUtils.GetXrecord(handle, customerData.XRecordApplicationName, customerData.XRecordVariableName);
        }


        /// <summary>
        /// Copies the placement to newAhu and takes the installation height from the current Z. The
        /// old unit is removed first. The new one is installed without moving and without UCS
        /// conversion, then saved. newAhu must be a BaseBelviLixAhu, or the cast gives null and the
        /// next line throws. If removal fails, nothing is installed. If the install fails, the old
        /// unit is already gone.
        /// </summary>
        public override bool Replace(PluginAhu newAhu)
        {
            BaseBelviLixAhu newAutocadAhu = newAhu as BaseBelviLixAhu;
            newAutocadAhu.Position = this.Position;
            newAutocadAhu.Direction = this.Direction;
            newAutocadAhu.Normal = this.Normal;
            newAutocadAhu.InstallationHeight_mm = Position.Z;
            if (this.Remove())
            {
                // Set before InstallToDrw runs, so the override sees the unit marked as a
                // replacement and not selected.
                newAutocadAhu.UpdateAction = UpdateActions.Replace;
                newAutocadAhu.Selected = false;
                if (newAutocadAhu.InstallToDrw(false, false))
                {
                    newAutocadAhu.SaveAhu();
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Writes the text from GetAhu() to the Xrecord only when the unit has a handle, so a unit
        /// that is not placed is not saved.
        /// </summary>
        public override void SaveAhu()
        {
            if(this.Handle != string.Empty)
                XDataUtils.SetXrecord(this.Handle, this.CustomerData.XRecordApplicationName, this.CustomerData.XRecordVariableName, this.GetAhu());
        }

        /// <summary>
        /// Built from the current placement. CreateCustomObjectWithConnections and Move use it to
        /// map main-part connection coordinates to world coordinates, so it must be read after
        /// Position, Direction and Normal are final.
        /// </summary>
        public Media.Media3D.Matrix3D GetTransformationMatrix()
        {
            return ACADUtils.GetTransformationMatrix(Position, Direction, Normal);
        }

        /// <summary>
        /// Returns true once erasure of the part has been requested, without checking its outcome.
        /// Handle is not cleared here.
        /// </summary>
        public override bool Remove()
        {
            if (this.Handle == string.Empty)
                return false;

            AcadHandlesList list = new AcadHandlesList();
            list.Add(Handle);

            MagiComUtils magiComU = MagiComUtils.GetMagiComUtilsInstance();
            magiComU.ErasePart(list);
            return true;
        }

        /// <summary>
        /// Skipped unless Handle is a real drawing handle. Reads the placement and system in WCS
        /// from the part, then the data of each connection that is a BelviLixAhuConnection.
        /// </summary>
        public void LoadBelviLixAttributes()
        {
            if (!AcadHandlesList.IsRealAcadHandle(this.Handle))
                return;
            MagiComUtils magiComU = MagiComUtils.GetMagiComUtilsInstance();
            // The WCS values from the part replace any in-memory placement, including values set
            // earlier in UCS terms.
            Position = magiComU.GetPartAttribute<Media.Media3D.Point3D>(this.Handle, "/part/position/wcs");
            Direction = magiComU.GetPartAttribute<Media.Media3D.Vector3D>(this.Handle, "/part/direction/wcs");
            Normal = magiComU.GetPartAttribute<Media.Media3D.Vector3D>(this.Handle, "/part/normal/wcs");
            SystemID = magiComU.GetPartAttribute<string>(this.Handle, "/part/system/id");

            UserCode = magiComU.GetPartAttribute<string>(this.Handle, "/part/usercode");

            foreach (AhuConnection connection in Connections)
            {
                BelviLixAhuConnection unitDuctConnection = connection as BelviLixAhuConnection;
                if (unitDuctConnection != null)
                {
                    unitDuctConnection.LoadBelviLixAttributes();
                }
            }
        }

        /// <summary>
        /// Places the unit as a custom object and then adds connection stubs group by group. The
        /// groups are non-plug supply, extract, outdoor and exhaust, all plugs, heating inlet and
        /// outlet, and cooling inlet and outlet. Connections of any other system type get no stub.
        /// The heating and cooling filters do not exclude plugs, so such a plug falls into two
        /// groups. All stub handles are packaged with the object at the end.
        /// </summary>
        public bool CreateCustomObjectWithConnections(bool convertUCS = true)
        {
            MagiComUtils magiComU = MagiComUtils.GetMagiComUtilsInstance();
            AcadHandlesList connectionList = new AcadHandlesList();

            // Z comes from InstallationHeight_mm, whatever Z was before.
            SetHeightPosition(InstallationHeight_mm);
            // With UCS conversion, direction and normal are reset to X and Z, the direction is
            // converted by UCS and the position by the NoInverse variant. The normal is passed
            // unconverted. Without conversion the stored values are used as they are.
            if (convertUCS)
            {
                Direction = new Media.Media3D.Vector3D(1.0, 0, 0);
                Normal = new Media.Media3D.Vector3D(0, 0, 1.0);
            }

            this.Handle = magiComU.CreateCustomObject(SystemID, convertUCS ? ACADUtils.TransformByUCSNoInverse(Position) : Position,
                convertUCS ? ACADUtils.TransformByUCS(Direction) : Direction, Normal,
                MagiPartType, ProductCode, "0");

            // Stops before any geometry or stubs are created when the object was not made.
            if (!AcadHandlesList.IsRealAcadHandle(Handle))
            {
                return false;
            }

            if (!SetGeometryForTheCustomObject())
            {
                return false;
            }

            Dictionary<string, List<AhuConnection>> incomingConnections = new Dictionary<string, List<AhuConnection>>();

            List<AhuConnection> supplyConnection = this.Connections.FindAll(connection => connection.SystemType == "supply" && !connection.IsPlug());
            incomingConnections.Add("supply", supplyConnection);
            List<AhuConnection> extractConnection = this.Connections.FindAll(connection => connection.SystemType == "extract" && !connection.IsPlug());
            incomingConnections.Add("extract", extractConnection);
            List<AhuConnection> outdoorConnection = this.Connections.FindAll(connection => connection.SystemType == "outdoor" && !connection.IsPlug());
            incomingConnections.Add("outdoor", outdoorConnection);
            List<AhuConnection> exhaustConnection = this.Connections.FindAll(connection => connection.SystemType == "exhaust" && !connection.IsPlug());
            incomingConnections.Add("exhaust", exhaustConnection);
            List<AhuConnection> plugConnection = this.Connections.FindAll(connection => connection.IsPlug());
            incomingConnections.Add("plug", plugConnection);
            List<AhuConnection> heatingConnection = this.Connections.FindAll(connection => connection.SystemType == "heating_inlet" || connection.SystemType == "heating_outlet");
            incomingConnections.Add("heating", heatingConnection);
            List<AhuConnection> coolingConnection = this.Connections.FindAll(connection => connection.SystemType == "cooling_inlet" || connection.SystemType == "cooling_outlet");
            incomingConnections.Add("cooling", coolingConnection);

            // Computed once, after the placement above is final, and shared by all groups.
            Media.Media3D.Matrix3D m = GetTransformationMatrix();
            foreach (KeyValuePair<string, List<AhuConnection>> incomingConnection in incomingConnections)
            {
                string connectionType = string.Empty;

                if (incomingConnection.Value.Count > 0)
                {
                    // The first connection of a group decides the stub type, the system ID and,
                    // for NBranch and HeatingDevice, the values passed on.
                    BelviLixAhuConnection mainConnection = (BelviLixAhuConnection)incomingConnection.Value[0];

                    foreach (BelviLixAhuConnection connection in incomingConnection.Value)
                    {
                        connection.UpdateWCS(m, convertUCS);
                    }

                    // A duct group becomes NBranch only on a component with more than one
                    // connection, which can include a plug group. A component with two supply
                    // ducts gets one NBranch stub, while an AHU with two supply ducts gets two Fan
                    // stubs. Any non-duct main connection makes the whole group a HeatingDevice.
                    if (mainConnection.ConnectionType == "duct")
                    {
                        if (IsComponent && incomingConnection.Value.Count > 1)
                        {
                            connectionType = "NBranch";
                        }
                        else if (incomingConnection.Key == "plug")
                        {
                            connectionType = "Plug";
                        }
                        else
                        {
                            connectionType = "Fan";
                        }
                    }
                    else
                    {
                        connectionType = "HeatingDevice";
                    }

                    List<BelviLixAhuConnection> currentConnections = new List<BelviLixAhuConnection>();
                    foreach (AhuConnection connectionInList in incomingConnection.Value)
                    {
                        currentConnections.Add((BelviLixAhuConnection)connectionInList);
                    }
                    // Fan and Plug stubs pass zero airflow and pressure drop. SystemID must parse
                    // as an Int32, or Int32.Parse throws.
                    if (connectionType == "Fan" || connectionType == "Plug")
                    {
                        // One connection stub for each connection
                        foreach (BelviLixAhuConnection connection in currentConnections)
                        {
                            List<BelviLixAhuConnection> tempConnectionList = new List<BelviLixAhuConnection>();
                            tempConnectionList.Add(connection);
                            string newConnection = magiComU.CreateConnectionStub(connectionType, Handle,
                                Int32.Parse(connection.SystemID), -1, string.Empty, 0, 0, 0, 0, 0,
                                connection.SoundGeneration_dB,
                                connection.SoundAttenuation_dB,
                                BelviLix.Plugins.TypeConversion.ConvertCollectionToCollectionOf<BelviLixAhuConnection, IBelviLixConnectionStub>(tempConnectionList));
                            connectionList.Add(newConnection);
                            connection.Handle = newConnection;

                            // Airflow limits apply only to the supply and extract sides. Each
                            // connection sets them on its own stub.
                            if (mainConnection.SystemType != "outdoor"
                                && mainConnection.SystemType != "exhaust")
                            {
                                connection.SetAirFlowLimits();
                            }
                        }
                        continue;
                    }

                    // One stub serves the whole group. It gets the first connection's pressure
                    // drop and zero airflow, and the main connection's airflow limits.
                    if (connectionType == "NBranch")
                    {
                        List<BelviLixAhuConnection> tempConnectionList = new List<BelviLixAhuConnection>();
                        foreach (BelviLixAhuConnection connection in currentConnections)
                        {
                            tempConnectionList.Add(connection);
                        }
                        string newConnection = magiComU.CreateConnectionStub(connectionType, Handle, 
                            Int32.Parse(tempConnectionList[0].SystemID),
                            -1, 
                            string.Empty, 
                            0, 
                            tempConnectionList[0].Dp_Pa, 
                            0, 0, 0,
                            tempConnectionList[0].SoundGeneration_dB,
                            tempConnectionList[0].SoundAttenuation_dB,
                            BelviLix.Plugins.TypeConversion.ConvertCollectionToCollectionOf<BelviLixAhuConnection, IBelviLixConnectionStub>(tempConnectionList));

                        if (mainConnection.SystemType != "outdoor"
                            && mainConnection.SystemType != "exhaust")
                        {
                            try
                            {
                                magiComU.SetAirFlowLimits(newConnection,
                                mainConnection.Qv_MinLimit_ls,
                                mainConnection.Qv_MaxLimit_ls,
                                mainConnection.Qv_LimitErrorMsg);
                            }
                            catch (Exception)
                            {
                                //Calculations are probably disabled.
                            }
                        }

                        connectionList.Add(newConnection);
                        // Every connection of the group gets the shared stub handle.
                        foreach (BelviLixAhuConnection connection in tempConnectionList)
                            connection.Handle = newConnection;
                        continue;
                    }

                    // One stub carries the main connection's airflow and drop and receives every
                    // group member. Only the main connection gets the new handle, and the other
                    // members keep their previous Handle.
                    if (connectionType == "HeatingDevice")
                    {
                        string newConnection = magiComU.CreateConnectionStub(connectionType, Handle, 
                            Int32.Parse(mainConnection.SystemID), -1, 
                            string.Empty, 
                            mainConnection.Qv_ls,
                            mainConnection.Dp_Pa,
                            0, 0, 0,
                            mainConnection.SoundGeneration_dB,
                            mainConnection.SoundAttenuation_dB,
                            BelviLix.Plugins.TypeConversion.ConvertCollectionToCollectionOf<BelviLixAhuConnection, IBelviLixConnectionStub>(currentConnections));
                        connectionList.Add(newConnection);
                        mainConnection.Handle = newConnection;
                        continue;
                    }
                }

            }

            // Packages the object with every stub handle collected above. The result depends only
            // on the object's handle, not on the stubs.
            magiComU.CreateProductPackage(Handle, connectionList, "All", "Hide", "Main", string.Empty);

            return AcadHandlesList.IsRealAcadHandle(Handle);
        }

        /// <summary>
        /// Jigs the object together with all its package parts from the current WCS position. If
        /// the jig fails, the whole package is erased, Handle is cleared and the method returns
        /// false. On success it reloads attributes, optionally restores the original height, and
        /// recomputes world values for the connections.
        /// </summary>
        public bool Move(bool applyInstallationHeight = true)
        {
            MagiComUtils magiComU = MagiComUtils.GetMagiComUtilsInstance();

            // Get the original position
            double positionZ = Position.Z;
            
            // Get the handles for the custom object and all the connections
            AcadHandlesList packageList = magiComU.GetPackagePartList(Handle);

            // Add AHU handle to the handlelist
            packageList.Add(Handle);
            // Get the AHU position
            Position = magiComU.GetPartAttribute<Media.Media3D.Point3D>(Handle, "/part/position/wcs");
            // Position was just read from the part, so the jig starts from where the object
            // actually is.
            JigglerUtils.JigglingResult jigResult = JigglerUtils.Jigg(packageList, Position);
            if (jigResult != JigglerUtils.JigglingResult.JigglingResultOk)
            {
                magiComU.ErasePart(packageList);
                Handle = string.Empty;
                return false;
            }
            
            // Get the rest of the attributes
            LoadBelviLixAttributes();
            // Only the X and Y from the jig are kept. For example, Z 2500 before the jig and a
            // drop at (1000, 2000, 0) give a final (1000, 2000, 2500). Only the object handle is
            // passed to MovePart.
            if (applyInstallationHeight)
            {
                Media.Media3D.Point3D finalPosition = new Media.Media3D.Point3D(Position.X, Position.Y, positionZ);
                magiComU.MovePart(new AcadHandlesList(Handle), Position, Direction, Normal,
                    finalPosition, Direction, Normal);
                Position = finalPosition;
            }

            // Get the transformation matrix
            Media.Media3D.Matrix3D m = GetTransformationMatrix();
            // Only AutoCADAhuConnection instances are updated, each with UCS conversion, which is
            // UpdateWCS's default.
            foreach (AhuConnection connection in Connections)
            {
                AutoCADAhuConnection autoCADAhuConnection = connection as AutoCADAhuConnection;
                if (autoCADAhuConnection != null)
                {
                    autoCADAhuConnection.UpdateWCS(m);
                }
            }

            return true;
        }

        /// <summary>
        /// Only a BaseBelviLixAhu is taken. Its Handle is stored and the unit is saved at once,
        /// while other PluginAhu types are ignored.
        /// </summary>
        public override void SetRelatedAhuId(PluginAhu relatedAhu)
        {
            if(relatedAhu is BaseBelviLixAhu)
            {
                BaseBelviLixAhu relatedAutocadAhu = relatedAhu as BaseBelviLixAhu;
                this.RelatedAhusHandle = relatedAutocadAhu.Handle;
                SaveAhu();
            }
        }

        /// <summary>
        /// Z is rounded to one decimal first. 2500.04 sets the height to 2500.0, while 0.04 rounds
        /// to 0.0 and leaves InstallationHeight_mm unchanged.
        /// </summary>
        public void GetOffset()
        {
            //first find out the current position.
            double currentHeight = Math.Round(this.Position.Z, 1);
            if (Math.Abs(currentHeight) > 0.001)
            {
                this.InstallationHeight_mm = currentHeight;
            }
        }

        public override string GetPlatform()
        {
            return "AutoCAD";
        }

        /// <summary>
        /// Gives "Major.Minor" from the running AutoCAD application's version.
        /// </summary>
        public override string GetPlatformVersion()
        {
            return (Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Major.ToString() + "." + Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Minor.ToString());
        }

        #endregion
    }
}
