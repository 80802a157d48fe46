/*
 * Represents one connection point of an AHU in AutoCAD. It keeps a drawing handle and world-space
 * Position, Direction and Normal next to the main-part coordinates it inherits. UpdateWCS computes
 * the world values by passing the main-part coordinates through a matrix the caller supplies,
 * optionally after UCS conversion. Every constructor and the deserialization hook reset the handle
 * and geometry to defaults: the origin, an X direction and a Z normal.
 */
using BelviLix.Plugins.AutoCAD.BL.Utils;
using BelviLix.Plugins.Models;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Media = System.Windows.Media;

namespace BelviLix.Plugins.Models.AHU
{
    [DataContract(IsReference = true)]
    public class AutoCADAhuConnection : AhuConnection
    {
        #region Functions

        /// <summary>
        /// The first three assignments always run. When transformUCS is true they are overwritten:
        /// each main-part value is converted by UCS first and then by m. Position uses the
        /// NoInverse conversion, while Direction and Normal use TransformByUCS.
        /// </summary>
        public void UpdateWCS(Media.Media3D.Matrix3D m, bool transformUCS = true)
        {
            Position = m.Transform(this.PositionInMainPartCS);
            Direction = m.Transform(this.DirectionInMainPartCS);
            Normal = m.Transform(this.NormalInMainPartCS);
            if (transformUCS)
            {
                Position = m.Transform(ACADUtils.TransformByUCSNoInverse(PositionInMainPartCS));
                Direction = m.Transform(ACADUtils.TransformByUCS(this.DirectionInMainPartCS));
                Normal = m.Transform(ACADUtils.TransformByUCS(this.NormalInMainPartCS));
            }
        }

        public AutoCADAhuConnection() : base()
        {
            InitializeProperties();
        }

        public AutoCADAhuConnection(string id) : base(id) {

            InitializeProperties();
        }

        public AutoCADAhuConnection(string id, string system_type, double dim1, double dim2, Media.Media3D.Point3D pos_mp, Media.Media3D.Vector3D dir_mp, Media.Media3D.Vector3D nor_mp, string connection_type) : base(id, system_type, string.Empty, dim1, dim2, pos_mp, dir_mp, nor_mp, connection_type)
        {
            InitializeProperties();
        }

        #endregion

        #region Properties

        [DataMember]
        [XmlIgnore]
        public string Handle { get; set; }

        [XmlIgnore]
        public Media.Media3D.Point3D Position { get; set; }

        [XmlIgnore]
        public Media.Media3D.Vector3D Direction { get; set; }

        [XmlIgnore]
        public Media.Media3D.Vector3D Normal { get; set; }
        #endregion
        #region Private methods

        /// <summary>
        /// DataContractSerializer does not run constructors, so this hook supplies the defaults
        /// before any serialized member is read.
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
        }
        #endregion
    }
}
