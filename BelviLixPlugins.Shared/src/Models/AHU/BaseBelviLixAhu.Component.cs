using Autodesk.AutoCAD.Geometry;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using Media = System.Windows.Media;

namespace BelviLix.Plugins.Models.AHU
{
    public partial class BaseBelviLixAhu
    {
        /// <summary>
        /// GetWorldTransformationOfComponent as an AutoCAD matrix.
        /// </summary>
        public Matrix3d GetWcsComponentTransformationMatrix()
        {
            return ACADUtils.dotNetMatrixToAcadMatrix(GetWorldTransformationOfComponent());
        }

        /// <summary>
        /// The part's own coordinate system to WCS, from the placement BelviLix holds for the
        /// drawn part, which follows the part when a component is fitted into a duct.
        /// </summary>
        public Media.Media3D.Matrix3D GetWorldTransformationOfComponent()
        {
            MagiComUtils magiComU = MagiComUtils.GetMagiComUtilsInstance();
            Media.Media3D.Point3D position = magiComU.GetPartAttribute<Media.Media3D.Point3D>(Handle, "/part/position/wcs");
            Media.Media3D.Vector3D direction = magiComU.GetPartAttribute<Media.Media3D.Vector3D>(Handle, "/part/direction/wcs");
            Media.Media3D.Vector3D normal = magiComU.GetPartAttribute<Media.Media3D.Vector3D>(Handle, "/part/normal/wcs");
            return ACADUtils.GetTransformationMatrix(position, direction, normal);
        }
    }
}
