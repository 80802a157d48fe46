using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BelviLix.Plugins.Models.AHU
{
    /// <summary>
    /// An air handling unit or one of its components, as the dimensioning program gives it. The
    /// data members are kept with the unit in the drawing (JSON) and in project files (XML). The
    /// drawing work is done by the derived classes.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType("GetKnownTypes")]
    public class PluginAhu
    {
        public PluginAhu()
        {
            InitializeMembers();
        }

        #region Properties

        [DataMember]
        public string ID { get; set; }

        /// <summary>
        /// The product designation.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// The project file of the dimensioning program.
        /// </summary>
        [DataMember]
        public string ParentID { get; set; }

        [DataMember]
        public string ProductCode { get; set; }

        /// <summary>
        /// A bare file name, found in the temp folder of the application.
        /// </summary>
        [DataMember]
        public string DxfFileName { get; set; }

        [DataMember]
        public string SystemID { get; set; }

        [DataMember]
        public MagiDefines.EWA_SystemType SystemTypeID { get; set; }

        [DataMember]
        public double InstallationHeight_mm { get; set; }

        [DataMember]
        public double Length { get; set; }

        [DataMember]
        public double Width { get; set; }

        [DataMember]
        public bool IsComponent { get; set; }

        [DataMember]
        public List<AhuConnection> Connections { get; set; }

        [DataMember]
        public List<PluginAhu> Childs { get; set; }

        [DataMember]
        public PluginProperties Properties { get; set; }

        /// <summary>
        /// Not saved with the unit. Null for a new unit; set to an empty instance after the unit
        /// is read from JSON, so callers can tell it needs the live one.
        /// </summary>
        [XmlIgnore]
        public CustomerData CustomerData { get; set; }

        /// <summary>
        /// Chosen in the update dialog; not saved.
        /// </summary>
        [XmlIgnore]
        public UpdateActions UpdateAction { get; set; }

        /// <summary>
        /// Ticked in the install dialog; not saved.
        /// </summary>
        [XmlIgnore]
        public bool Selected { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        /// A new list each call, so that derived classes can add their types.
        /// </summary>
        public static List<Type> GetKnownTypes()
        {
            return new List<Type>
            {
                typeof(PluginAhu),
                typeof(AhuConnection),
                typeof(PluginProperties),
                typeof(PluginProperty)
            };
        }

        /// <summary>
        /// Puts the unit into the drawing.
        /// </summary>
        public virtual bool Install()
        {
            return false;
        }

        /// <summary>
        /// Takes the drawing-side data of copyFrom, the unit already drawn.
        /// </summary>
        public virtual void UpdateStaticData(PluginAhu copyFrom)
        {
        }

        /// <summary>
        /// Brings the drawn unit up to the data of copyFrom, the newly dimensioned one.
        /// </summary>
        public virtual void UpdateData(PluginAhu copyFrom)
        {
        }

        public virtual void ReadChildComponents()
        {
        }

        /// <summary>
        /// The unit as the JSON kept in the drawing.
        /// </summary>
        public virtual string GetAhu()
        {
            return JSonSerializeUtils.SerializeObject(this);
        }

        public virtual bool Replace(PluginAhu newAhu)
        {
            return false;
        }

        public virtual void SaveAhu()
        {
        }

        public virtual bool Remove()
        {
            return false;
        }

        public virtual void SetRelatedAhuId(PluginAhu relatedAhu)
        {
        }

        public virtual string GetPlatform()
        {
            return string.Empty;
        }

        public virtual string GetPlatformVersion()
        {
            return string.Empty;
        }

        /// <summary>
        /// Warnings for the duct connections whose airflow, taken from the unit's
        /// AirFlowSupply_ls or AirFlowExtract_ls, lies outside the product's limits; with
        /// validateSystems also for those that belong to no system. Empty when all is well.
        /// </summary>
        public virtual IEnumerable<string> Validate(CustomerData customerData, bool validateSystems)
        {
            List<string> warnings = new List<string>();
            foreach (AhuConnection connection in Connections)
            {
                if (!connection.IsDuctConnection() || connection.IsPlug())
                {
                    continue;
                }

                if (validateSystems && string.IsNullOrEmpty(connection.SystemID))
                {
                    warnings.Add(string.Format("{0}: the {1} connection belongs to no ductwork system.", Name, connection.SystemType));
                }

                string airFlowKey;
                if (connection.SystemType == "supply" || connection.SystemType == "outdoor")
                {
                    airFlowKey = "AirFlowSupply_ls";
                }
                else if (connection.SystemType == "extract" || connection.SystemType == "exhaust")
                {
                    airFlowKey = "AirFlowExtract_ls";
                }
                else
                {
                    continue;
                }

                // As for the connection stubs: limits below 0.001 are unset and are then taken
                // from the connection's properties.
                double minLimit = connection.Qv_MinLimit_ls;
                double maxLimit = connection.Qv_MaxLimit_ls;
                if (minLimit < 0.001 && maxLimit < 0.001)
                {
                    minLimit = connection.Properties.GetPropertyValue<double>("AirFlowMin_ls");
                    maxLimit = connection.Properties.GetPropertyValue<double>("AirFlowMax_ls");
                }
                if (maxLimit < 0.001)
                {
                    continue;
                }

                double airFlow = Properties.GetPropertyValue<double>(airFlowKey);
                if (airFlow < minLimit || airFlow > maxLimit)
                {
                    string warning = connection.Qv_LimitErrorMsg;
                    if (string.IsNullOrEmpty(warning))
                    {
                        warning = string.Format(CultureInfo.InvariantCulture,
                            "{0}: the {1} airflow {2:0.#} l/s is outside the limits of the unit, {3:0.#} to {4:0.#} l/s.",
                            Name, connection.SystemType, airFlow, minLimit, maxLimit);
                    }
                    warnings.Add(warning);
                }
            }
            return warnings;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The data contract serializer runs no constructor, so the defaults are set here before
        /// the members are read.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializingMethod(StreamingContext context)
        {
            InitializeMembers();
        }

        /// <summary>
        /// Unit data read back from the drawing has no customer yet; callers fill in the live one
        /// when ApplicationName is empty.
        /// </summary>
        [OnDeserialized]
        private void OnDeserializedMethod(StreamingContext context)
        {
            if (CustomerData == null)
            {
                CustomerData = new CustomerData();
            }
        }

        private void InitializeMembers()
        {
            ID = string.Empty;
            Name = string.Empty;
            ParentID = string.Empty;
            SystemTypeID = MagiDefines.EWA_SystemType.Undefined;
            Connections = new List<AhuConnection>();
            Childs = new List<PluginAhu>();
            Properties = new PluginProperties();
        }

        #endregion
    }
}
