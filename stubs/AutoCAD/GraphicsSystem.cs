// Stand-in for AutoCAD's managed API, written from the plug-in's callers: only the members the
// plug-in uses. Namespace Autodesk.AutoCAD.GraphicsSystem: manager, kernel, device, model and
// view keep their state (views, camera) and draw nothing.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.GraphicsSystem
{
    public class Manager
    {
        internal Manager() { }

        public bool IsDisposed { get { return false; } }

        public Model CreateAutoCADModel(GraphicsKernel kernel) { return new Model(); }

        public Device CreateAutoCADDevice(GraphicsKernel kernel, IntPtr hwnd) { return new Device(hwnd); }
    }

    public class GraphicsKernel : IDisposable
    {
        public GraphicsKernel() { }
        public void Dispose() { }
    }

    public class Model : IDisposable
    {
        internal Model() { }
        public bool IsDisposed { get; private set; }
        public void Dispose() { IsDisposed = true; }
    }

    public class Device : IDisposable
    {
        private readonly List<View> views = new List<View>();

        internal Device(IntPtr hwnd) { }

        public bool IsDisposed { get; private set; }

        public bool Add(View view)
        {
            if (view == null || views.Contains(view)) return false;
            views.Add(view);
            return true;
        }

        public bool Erase(View view) { return view != null && views.Remove(view); }

        public void EraseAll() { views.Clear(); }

        public void OnSize(System.Drawing.Size size) { }

        public void Dispose() { IsDisposed = true; }
    }

    /// <summary>
    /// A camera (position, target, up vector, field size); added objects are not kept. Dolly
    /// takes its vector in view coordinates: x to the right, y up, z towards the viewer.
    /// </summary>
    public class View : IDisposable
    {
        public View()
        {
            Position = new Point3d(0, 0, 1);
            Target = new Point3d(0, 0, 0);
            UpVector = Vector3d.YAxis;
            FieldWidth = 1;
            FieldHeight = 1;
        }

        public Point3d Position { get; private set; }
        public Point3d Target { get; private set; }
        public Vector3d UpVector { get; private set; }
        public double FieldWidth { get; private set; }
        public double FieldHeight { get; private set; }
        public Autodesk.AutoCAD.GraphicsInterface.VisualStyle VisualStyle { get; set; }
        public bool IsDisposed { get; private set; }

        public Autodesk.AutoCAD.DatabaseServices.Extents2d ViewportExtents
        {
            get { return new Autodesk.AutoCAD.DatabaseServices.Extents2d(new Point2d(0, 0), new Point2d(1, 1)); }
        }

        /// <summary>World to eye coordinates (eye at the origin looking down -z, y up).</summary>
        public Matrix3d ViewingMatrix
        {
            get
            {
                Vector3d z = (Position - Target).GetNormal();
                Vector3d x = UpVector.CrossProduct(z).GetNormal();
                if (z.Length == 0 || x.Length == 0) return Matrix3d.Identity;
                Vector3d y = z.CrossProduct(x);
                return Matrix3d.AlignCoordinateSystem(Position, x, y, z, Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
            }
        }

        public Matrix3d WorldToDeviceMatrix { get { return Matrix3d.Identity; } }

        public bool Add(Drawable drawable, Model model)
        {
            return drawable != null;
        }

        public void EraseAll() { }

        public void SetView(Point3d position, Point3d target, Vector3d upVector, double fieldWidth, double fieldHeight)
        {
            Position = position;
            Target = target;
            UpVector = upVector;
            FieldWidth = fieldWidth;
            FieldHeight = fieldHeight;
        }

        /// <summary>Centres the target on the box and widens the field to its diagonal, keeping the direction.</summary>
        public void ZoomExtents(Point3d minPoint, Point3d maxPoint)
        {
            Vector3d eye = Position - Target;
            if (eye.Length == 0) eye = Vector3d.ZAxis;
            Point3d centre = minPoint + 0.5 * (maxPoint - minPoint);
            double size = (maxPoint - minPoint).Length;
            Target = centre;
            Position = centre + eye;
            if (size > 0)
            {
                FieldWidth = size;
                FieldHeight = size;
            }
        }

        public void Zoom(double factor)
        {
            FieldWidth /= factor;
            FieldHeight /= factor;
        }

        public void Dolly(Vector3d vector)
        {
            Vector3d z = (Position - Target).GetNormal();
            Vector3d y = UpVector.GetNormal();
            Vector3d x = y.CrossProduct(z);
            Vector3d move = x * vector.X + y * vector.Y + z * vector.Z;
            Position = Position + move;
            Target = Target + move;
        }

        /// <summary>Turns the up vector about the line of sight.</summary>
        public void Roll(double angle)
        {
            Vector3d axis = Position - Target;
            if (axis.Length == 0) return;
            UpVector = UpVector.RotateBy(angle, axis);
        }

        /// <summary>Turns the camera about the target: by x about the up vector, then by y about the view's x axis.</summary>
        public void Orbit(double x, double y)
        {
            Vector3d eye = Position - Target;
            if (eye.Length == 0) return;
            Vector3d up = UpVector;
            eye = eye.RotateBy(x, up);
            Vector3d side = up.CrossProduct(eye);
            if (side.Length > 0)
            {
                eye = eye.RotateBy(y, side);
                up = up.RotateBy(y, side);
            }
            Position = Target + eye;
            UpVector = up;
        }

        public void Invalidate() { }

        public void Update() { }

        public void Dispose() { IsDisposed = true; }
    }
}
