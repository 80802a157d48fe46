using System.Windows.Media.Media3D;

namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    /// <summary>
    /// What BelviLix needs to create one connection of a connection stub.
    /// </summary>
    public interface IBelviLixConnectionStub
    {
        Point3D Position { get; }

        Vector3D Direction { get; }

        Vector3D Normal { get; }

        /// <summary>
        /// 0 for circular, 1 for rectangular.
        /// </summary>
        int ShapeID { get; }

        double Diameter { get; }

        double Width { get; }

        double Height { get; }
    }
}
