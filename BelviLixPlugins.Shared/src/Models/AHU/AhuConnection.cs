using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Media.Media3D;

namespace BelviLix.Plugins.Models.AHU
{
    /// <summary>
    /// A duct or pipe connection of a unit, with its position in the unit's own coordinate
    /// system and the flow data the dimensioning program gives for it.
    /// </summary>
    [DataContract(IsReference = true)]
    public class AhuConnection
    {
        public AhuConnection()
        {
            InitializeMembers();
        }

        public AhuConnection(string id)
            : this()
        {
            ID = id;
        }

        /// <summary>
        /// dim2 of 0 or less makes a circular connection of diameter dim1; otherwise dim1 and
        /// dim2 are its width and height.
        /// </summary>
        public AhuConnection(string id, string systemType, string systemID, double dim1, double dim2, Point3D posInMainPartCS, Vector3D dirInMainPartCS, Vector3D norInMainPartCS, string connectionType)
            : this(id)
        {
            SystemType = systemType;
            SystemID = systemID;
            if (dim2 <= 0)
            {
                Diameter = dim1;
            }
            else
            {
                Width = dim1;
                Height = dim2;
            }
            PositionInMainPartCS = posInMainPartCS;
            DirectionInMainPartCS = dirInMainPartCS;
            NormalInMainPartCS = norInMainPartCS;
            ConnectionType = connectionType;
        }

        #region Properties

        [DataMember]
        public string ID { get; set; }

        /// <summary>
        /// "supply", "extract", "outdoor", "exhaust", "heating_inlet", "heating_outlet",
        /// "cooling_inlet" or "cooling_outlet".
        /// </summary>
        [DataMember]
        public string SystemType { get; set; }

        /// <summary>
        /// The BelviLix system, as integer text.
        /// </summary>
        [DataMember]
        public string SystemID { get; set; }

        /// <summary>
        /// "duct" or "pipe".
        /// </summary>
        [DataMember]
        public string ConnectionType { get; set; }

        /// <summary>
        /// A blanked duct opening.
        /// </summary>
        [DataMember]
        public bool Plug { get; set; }

        [DataMember]
        public double Diameter { get; set; }

        [DataMember]
        public double Width { get; set; }

        [DataMember]
        public double Height { get; set; }

        [DataMember]
        public double Qv_ls { get; set; }

        [DataMember]
        public double Dp_Pa { get; set; }

        /// <summary>
        /// Eight octave bands, or null.
        /// </summary>
        [DataMember]
        public List<double> SoundGeneration_dB { get; set; }

        [DataMember]
        public List<double> SoundAttenuation_dB { get; set; }

        /// <summary>
        /// Below 0.001 means no limit is given.
        /// </summary>
        [DataMember]
        public double Qv_MinLimit_ls { get; set; }

        [DataMember]
        public double Qv_MaxLimit_ls { get; set; }

        [DataMember]
        public string Qv_LimitErrorMsg { get; set; }

        [DataMember]
        public PluginProperties Properties { get; set; }

        [DataMember]
        public Point3D PositionInMainPartCS { get; set; }

        [DataMember]
        public Vector3D DirectionInMainPartCS { get; set; }

        [DataMember]
        public Vector3D NormalInMainPartCS { get; set; }

        #endregion

        #region Public methods

        public bool IsPlug()
        {
            return Plug;
        }

        public bool IsCircular()
        {
            return Diameter > 0;
        }

        public bool IsDuctConnection()
        {
            return ConnectionType != null && ConnectionType.Contains("duct");
        }

        /// <summary>
        /// True where the flow enters the unit: the outdoor and extract air inlets and the pipe
        /// inlets.
        /// </summary>
        public bool IsFlowInsideUnit()
        {
            return SystemType == "outdoor" || SystemType == "extract"
                || SystemType == "heating_inlet" || SystemType == "cooling_inlet";
        }

        public MagiDefines.EWA_SystemType GetSystemTypeEWA()
        {
            switch (SystemType)
            {
                case "supply":
                    return MagiDefines.EWA_SystemType.SUPPLY;
                case "extract":
                    return MagiDefines.EWA_SystemType.EXTRACT;
                case "outdoor":
                    return MagiDefines.EWA_SystemType.OUTDOOR;
                case "exhaust":
                    return MagiDefines.EWA_SystemType.EXHAUST;
                case "heating_inlet":
                case "heating_outlet":
                    return MagiDefines.EWA_SystemType.EWA_PipeSystemType_Heating;
                default:
                    return MagiDefines.EWA_SystemType.Undefined;
            }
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

        private void InitializeMembers()
        {
            ID = string.Empty;
            SystemType = string.Empty;
            SystemID = string.Empty;
            ConnectionType = string.Empty;
            Qv_LimitErrorMsg = string.Empty;
            Properties = new PluginProperties();
        }

        #endregion
    }
}
