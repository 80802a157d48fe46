/*
 * Models an air handling unit that is serialized to JSON and placed into an AutoCAD drawing,
 * either through the MagiComUtils part interface or as a plain AutoCAD block. Install resets the
 * position to the origin. InstallToDrw then builds a block from DXF, creates the custom object
 * with its connections, stamps this AHU's handle onto each child component and optionally moves
 * the unit. UpdateData and UpdateStaticData copy state between two instances during an update.
 * ReadChildComponents rebuilds Childs from drawing parts whose parent attribute equals this
 * handle, and RemoveChildren deletes them from the drawing. InitializeProperties sets MagiPartType
 * both on construction and before deserialization.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Media.Media3D;

using BelviLix.Plugins.AutoCAD.BL.Utils;

namespace BelviLix.Plugins.Models.AHU
{
    /// <summary>
    /// KnownType names GetKnownTypes, so the serializer accepts this class and BelviLixAhuComponent
    /// wherever a base-typed member holds them.
    /// </summary>
    [DataContract]
    [KnownType("GetKnownTypes")]
    public class BelviLixAhu : BaseBelviLixAhu
    {
        public override bool Install()
        {
            // The position is reset to the origin and InstallToDrw is asked to move, so the final
            // placement comes from Move rather than from any stored position.
            Position    = new Point3D(0, 0, 0);
            return InstallToDrw(true);
        }

        /// <summary>
        /// Updates the "static" data with the copyFrom instance.
        /// The idea is that the data is related only to the AHU unit, no position etc
        /// The exception to this rule might be the connection data, which can change 
        /// independently from the ahu unit.
        /// </summary>
        /// <param name="copyFrom">Object will which will update this AHU's static data.</param>
        public override void UpdateStaticData(PluginAhu copyFrom)
        {
            // The cast throws if copyFrom is another PluginAhu subtype. Only the related-AHU
            // handle and the system ID are copied.
            BelviLixAhu ahu        = (BelviLixAhu)copyFrom;
            RelatedAhusHandle   = ahu.RelatedAhusHandle;
            SystemID            = ahu.SystemID;
        }

        public override void UpdateData(PluginAhu copyFrom)
        {
            // Data flows both ways here: copyFrom receives this drawing handle and the connection
            // handles and is saved, and then its connections replace this instance's.
            BelviLixAhu ahu      = (BelviLixAhu)copyFrom;

            ahu.Handle          = Handle;
            ahu.CopyConnectionHandles(this);
            Connections         = ahu.Connections;
            ahu.SaveAhu();

            // Stub data is rewritten according to the exact connection type; a connection that is
            // neither "duct" nor "pipe" is skipped.
            foreach (BelviLixAhuConnection con in Connections)
            {
                if (con.ConnectionType == "duct")
                {
                    con.WriteConnectionStubDuctData();
                }
                else if (con.ConnectionType == "pipe")
                {
                    con.WriteConnectionStubPipeData();
                }
            }

            // Both instances end up marked UpdateToExisting and deselected.
            UpdateAction        = UpdateActions.UpdateToExisting;
            Selected            = false;

            copyFrom.UpdateAction   = UpdateAction;
            copyFrom.Selected       = false;
        }

        /// <summary>
        /// Removes child ahu components from drawing.
        /// </summary>
        /// <param name="onlyManualUpdated">Should only manually updated components be removed. Default value is false.</param>
        public void RemoveChildren(bool onlyManualUpdated = false)
        {
            // The loop runs backwards so that RemoveAt(i) never shifts an entry not yet visited.
            // When onlyManualUpdated is false every child is removed; when true, only
            // MANUAL_UPDATE children are. A failed Remove throws, and children already removed
            // stay out of Childs.
            for (int i = Childs.Count - 1; i >= 0; i--)
            {
                BelviLixAhuComponent component = (BelviLixAhuComponent)Childs[i];
                if ((onlyManualUpdated && component.UpdateAction == UpdateActions.MANUAL_UPDATE) || !onlyManualUpdated)
                {
                    if (component.Remove())
                    {
                        Childs.RemoveAt(i);
                    }
                    else
                    {
                        throw new Exception("Failed to remove external duct component from the drawing.");
                    }
                }
            }
        }

        public override void ReadChildComponents()
        {
            // Childs is cleared first and exceptions are swallowed, so a failure part way leaves
            // the list partly filled.
            Childs.Clear();

            try
            {
                Dictionary<string, string> attribFilter = new Dictionary<string, string>();
                // An empty filter returns every part of this type, which the parent-attribute
                // check below then narrows.
                List<string> handles = MagiComUtils.GetMagiComUtilsInstance().FindParts("BelviLix Component", "MAGIPathwayDevice", attribFilter);

                foreach (string handle in handles)
                {
                    string parent = MagiComUtils.GetMagiComUtilsInstance().GetPartAttribute<string>(handle, ParentAhuAttributeName);
                    // The parent match is an exact string comparison with this AHU's handle.
                    if (parent == Handle)
                    {
                        BelviLixAhuComponent ahu_component = BelviLixAhuComponent.CreateAhu(BelviLixAhu.ReadAhu(handle, CustomerData));
                        ahu_component.CustomerData = CustomerData;
                        if (ahu_component.Handle == string.Empty)
                        {
                            // The handle is not set until an AHU is read from catalog. Otherwise
                            // it is set when read from AHU unit.
                            ahu_component.Handle = handle;
                        }
                        Childs.Add(ahu_component);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public bool IsConnectedToDucts()
        {
            // Starts true, so an AHU with no connections counts as connected. The first connection
            // whose ConnectedTo is empty or "0" makes the result false.
            bool result         = true;

            MagiComUtils utils  = MagiComUtils.GetMagiComUtilsInstance();
            foreach (BelviLixAhuConnection conn in Connections)
            {
                // Only the first connection point of each connection part is inspected.
                string connection = utils.GetPartAttribute<string>(conn.Handle, "/Part/Connection[0]/ConnectedTo");
                if (string.IsNullOrEmpty(connection) || connection.Equals("0"))
                {
                    result = false;
                    break;
                }
            }

            return result;
        }

        public bool IsCalculated()
        {
            // Contains matches any type that includes "duct", whereas UpdateData matches the exact
            // string.
            List<AhuConnection> ducts = Connections.FindAll(conn => conn.ConnectionType.Contains("duct"));

            // A duct whose Dp_Pa has magnitude below 1E-3 counts as not calculated: 0.0004 fails,
            // while -0.002 passes. With no ducts the method returns true.
            double EPSILON = 1E-3;
            foreach (AhuConnection duct in ducts)
            {
                if (Math.Abs(duct.Dp_Pa) < EPSILON)
                {
                    return false;
                }
            }
            return true;
        }

        public override string GetAhu()
        {
            // Round-trips with CreateAhu through the same JSON helper.
            return JSonSerializeUtils.SerializeObject<BelviLixAhu>(this);
        }
        
        internal static BelviLixAhu CreateAhu(string obj_data)
        {
            return JSonSerializeUtils.DeserializeObject<BelviLixAhu>(obj_data);
        }

        protected override bool InstallToDrw(bool move, bool convertUCS = true)
        {
            string block_handle = CreateACADBlockFromDXF(CustomerData.ApplicationName);
            // An empty handle means the DXF block was not created, so installation fails before
            // any part is made.
            if (block_handle == string.Empty)
            {
                return false;
            }
            // When this check passes, the custom-object path is used; otherwise the block is
            // installed with the serialized JSON from GetAhu.
            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400))
            {
                if (CreateCustomObjectWithConnections(convertUCS))
                {
                    // A child that is not a BelviLixAhuComponent throws in the cast and is
                    // silently skipped.
                    foreach (PluginAhu plugin_ahu in Childs)
                    {
                        try
                        {
                            BelviLixAhuComponent ahu_component = (BelviLixAhuComponent)plugin_ahu;
                            ahu_component.ParentHandle = Handle;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // When move is false, success returns without moving.
                    return move ? Move(true) : true;
                }
            }
            else
            {
                return InstallToPureAutoCAD(block_handle, GetAhu());
            }

            // Reached only when CreateCustomObjectWithConnections fails.
            return false;
        }

        public BelviLixAhu()
        {
            InitializeProperties();
        }

        public static List<Type> GetKnownTypes()
        {
            List<Type> known_types = BaseBelviLixAhu.GetKnownTypes();
            known_types.Add(typeof(BelviLixAhu));
            known_types.Add(typeof(BelviLixAhuComponent));

            return known_types;
        }

        public void InitializeProperties()
        {
            if (CustomerData != null)
            {
                // For example, a Customer of "X" gives "X AHU"; without CustomerData the fixed
                // default name is used.
                MagiPartType = string.Format("{0} AHU", CustomerData.Customer);
            }
            else
            {
                MagiPartType = "BelviLix Air Handling Unit";
            }
        }

        /// <summary>
        /// Runs before members are filled during deserialization, so MagiPartType is set even when
        /// the serializer skips the constructor.
        /// </summary>
        [OnDeserializing()]
        void OnDeserializingMethod(StreamingContext context)
        {
            InitializeProperties();
        }
    }
}
