/*
 * Draws AutoCAD entities, or the drawing's current space, into an external window handle through
 * the AutoCAD graphics system, and lets the mouse orbit, pan and zoom the picture. Init must run
 * first: it takes the document's graphics manager, creates a kernel, then a model and a device
 * that share that kernel and are bound to the window, and adds one view to the device. Every
 * public method except OnSizeChanged returns early until manager, device, model and view all
 * exist. Added geometry grows the shared ViewExtents box, which SetView, SetViewFromDB and
 * ZoomExtents use to fit the camera. Mouse-down starts orbiting (left) or panning (middle),
 * mouse-move applies the step from the last stored point, and mouse-up ends it.
 */
using System;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsSystem;
using Autodesk.AutoCAD.ApplicationServices;
using System.Drawing;
using GraphicsSystem = Autodesk.AutoCAD.GraphicsSystem;

namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    /// <summary>
    /// Provides lightweight rendering of system geometry.
    /// </summary>
    public class GraphicsSystemPreview : IDisposable
    {
        /// <summary>
        /// Graphics-system objects created together by Init and released and nulled by Dispose;
        /// IsInitialized checks all of them except the kernel.
        /// </summary>
        public GraphicsSystem.Manager mpManager = null;
        public GraphicsSystem.Device mpDevice = null;
        public GraphicsSystem.Model mpModel = null;
        public GraphicsSystem.View mpView = null;
        public GraphicsSystem.GraphicsKernel mpGraphicsKernel = null;
        /// <summary>
        /// Bounding box of everything shown. ErasePreview resets it, AddCurrentSpaceToView replaces
        /// it, AddEntity grows it, and the view-fitting methods read it.
        /// </summary>
        Extents3d ViewExtents = new Extents3d();
        /// <summary>
        /// Set by OnMouseDown and cleared by OnMouseUp; OnMouseMove checks this flag and mbOrbiting
        /// independently of each other.
        /// </summary>
        private bool mbPanning;
        private bool mbOrbiting;
        /// <summary>
        /// Last mouse position in client pixels; each pan or orbit step is measured from it, and
        /// the point is then replaced by the new location.
        /// </summary>
        private System.Drawing.Point mStartPoint;       

        public GraphicsSystemPreview()
        {
        }

        /// <summary>
        /// The kernel is not part of this check; it is created in the same Init call as the checked
        /// objects.
        /// </summary>
        private bool IsInitialized()
        {
            return mpManager != null && mpDevice != null && mpModel != null && mpView != null;
        }

        /// <summary>
        /// The device is told to erase the view before the view is disposed. The kernel is released
        /// inside the view branch, so it is only disposed while the view still exists. The manager
        /// is not disposed, only dropped, because it was taken from the document rather than
        /// created here.
        /// </summary>
        public void Dispose()
        {
            if (mpDevice != null && !mpDevice.IsDisposed)
            {
                mpDevice.Erase(mpView);
            }

            if (mpView != null && !mpView.IsDisposed)
            {
                mpGraphicsKernel.Dispose();
                mpGraphicsKernel = null;
                mpView.EraseAll();
                mpView.Dispose();
                mpView = null;
            }

            if (mpManager != null && !mpManager.IsDisposed)
            {
                if (mpModel != null && !mpModel.IsDisposed)
                {
                    mpModel.Dispose();
                    mpModel = null;
                }

                if (mpDevice != null && !mpDevice.IsDisposed)
                {
                    mpDevice.EraseAll();
                    mpDevice.Dispose();
                    mpDevice = null;
                }

                mpManager = null;
            }
        }

        /// <summary>
        /// Runs only while mpManager is null, so a second call does nothing and keeps the first
        /// window. Adding the view to the device is what makes it draw into the control_hwnd
        /// window.
        /// </summary>
        public void Init(Document doc, IntPtr control_hwnd)
        {
            if (mpManager == null)
            {
                mpManager = doc.GraphicsManager;

                mpView = new GraphicsSystem.View();
                mpGraphicsKernel = new GraphicsSystem.GraphicsKernel();
                mpModel = mpManager.CreateAutoCADModel(mpGraphicsKernel);
                mpDevice = mpManager.CreateAutoCADDevice(mpGraphicsKernel, control_hwnd);
                mpDevice.Add(mpView);

            }
        }

		/// <summary>
		/// Clears the drawables and resets the box, so the next additions start a fresh extents box
		/// instead of growing the old one.
		/// </summary>
		public void ErasePreview()
		{
            if (mpView != null)
            {
                mpView.EraseAll();
                ViewExtents = new Extents3d();
            }
		}

        /// <summary>
        /// The current space record is opened for read, and the using block closes it once the view
        /// holds it. If the database extents are inverted, as in an empty drawing, a 0..400 cube is
        /// written back into the database itself. ViewExtents is then replaced rather than merged,
        /// which drops any box built earlier by AddEntity.
        /// </summary>
        public void AddCurrentSpaceToView(Database db)
        {
            if (!IsInitialized())
                return;

            using (BlockTableRecord db_object = db.CurrentSpaceId.Open(OpenMode.ForRead, true, true) as BlockTableRecord)
            {
                mpView.Add(db_object, mpModel);
            }

            if ( (db.Extmax.X < db.Extmin.X) || 
                 (db.Extmax.Y < db.Extmin.Y) || 
                 (db.Extmax.Z < db.Extmin.Z) )
            {
                db.Extmin = new Point3d(0, 0, 0);
                db.Extmax = new Point3d(400, 400, 400);
            }

            ViewExtents = new Extents3d(db.Extmin, db.Extmax);
        }

        /// <summary>
        /// Builds a camera frame from the direction: View is normalised, Y is any perpendicular to
        /// it, and X = View × Y. The frame's axes are aligned as (Y, X, View), so the transformed
        /// box's X span lies along Y and its Y span along X, and X is the up vector given to the
        /// view. For example, a box from (0,0,0) to (10,20,0) is centred at (5,10,0), and the
        /// camera sits one unit from that centre along View.
        /// </summary>
        public void SetView(System.Windows.Media.Media3D.Vector3D ViewDirection)
        {
            if (!IsInitialized())
                return;

            Vector3d View = ACADUtils.dotNetVectorToAcadVector(ViewDirection);
            View = View.GetNormal();

            Vector3d Y = View.GetPerpendicularVector().GetNormal();
            Y = Y.RotateBy(0, -View);
            Vector3d X = View.CrossProduct(Y);

            Point3d center_point = ViewExtents.MinPoint + 0.5 * (ViewExtents.MaxPoint - ViewExtents.MinPoint);

            Matrix3d coordinatesMatrix = Matrix3d.AlignCoordinateSystem(center_point, Vector3d.XAxis,
                Vector3d.YAxis, Vector3d.ZAxis, center_point, Y, X, View).Inverse();

            Extents3d ViewExtentsTransformed = new Extents3d(ViewExtents.MinPoint, ViewExtents.MaxPoint);
            ViewExtentsTransformed.TransformBy(coordinatesMatrix);

            double width = Math.Abs(ViewExtentsTransformed.MaxPoint.X - ViewExtentsTransformed.MinPoint.X);
            double height = Math.Abs(ViewExtentsTransformed.MaxPoint.Y - ViewExtentsTransformed.MinPoint.Y);

            Point3d cameraPosition = center_point + View;

            mpView.SetView(cameraPosition, center_point, X, width, height);
        }

        /// <summary>
        /// Works like SetView, but the direction and twist come from the active viewport. The
        /// perpendicular Y axis is rotated by that twist about -View, so the preview keeps the
        /// viewport's roll.
        /// </summary>
        public void SetViewFromDB()
        {
            if (!IsInitialized())
                return;

            double viewHeight = 0;
            double viewWidth = 0;
            double viewTwist = 0;
            Point3d target = new Point3d();
            Vector3d View = new Vector3d();
            ACADUtils.GetActiveViewPortInfo(ref viewHeight, ref viewWidth, ref target, ref View, ref viewTwist, true);

            View = View.GetNormal();

            Vector3d Y = View.GetPerpendicularVector().GetNormal();
            Y = Y.RotateBy(viewTwist, -View);
            Vector3d X = View.CrossProduct(Y);

            Point3d center_point = ViewExtents.MinPoint + 0.5 * (ViewExtents.MaxPoint - ViewExtents.MinPoint);

            Matrix3d coordinatesMatrix = Matrix3d.AlignCoordinateSystem(center_point, Vector3d.XAxis,
                Vector3d.YAxis, Vector3d.ZAxis, center_point, Y, X, View).Inverse();

            Extents3d ViewExtentsTransformed = new Extents3d(ViewExtents.MinPoint, ViewExtents.MaxPoint);
            ViewExtentsTransformed.TransformBy(coordinatesMatrix);

            double width = Math.Abs(ViewExtentsTransformed.MaxPoint.X - ViewExtentsTransformed.MinPoint.X);
            double height = Math.Abs(ViewExtentsTransformed.MaxPoint.Y - ViewExtentsTransformed.MinPoint.Y);

            Point3d cameraPosition = center_point + View;

            mpView.SetView(cameraPosition, center_point, X, width, height);
        }

        /// <summary>
        /// Bounds is checked before GeometricExtents, and any exception is swallowed. An entity
        /// without usable extents is still drawn, but it does not enlarge the box.
        /// </summary>
        public void AddEntity(Entity entity)
        {
            if (!IsInitialized())
                return;

            try
            {
                if (entity.Bounds != null)
                    ViewExtents.AddExtents(entity.GeometricExtents);
            }
            catch { }

            mpView.Add(entity, mpModel);
        }

        /// <summary>
        /// The given corners are added to the box first; the entity's own extents, when readable,
        /// then widen it further.
        /// </summary>
        public void AddEntity(Entity entity, System.Windows.Media.Media3D.Point3D ext_min, System.Windows.Media.Media3D.Point3D ext_max)
        {
            if (!IsInitialized())
                return;

            ViewExtents.AddPoint(new Point3d(ext_min.X, ext_min.Y, ext_min.Z));
            ViewExtents.AddPoint(new Point3d(ext_max.X, ext_max.Y, ext_max.Z));
            AddEntity(entity);
        }

        /// <summary>
        /// If nothing has been added or the box was reset, this fits to a default-constructed
        /// Extents3d.
        /// </summary>
        public void ZoomExtents()
        {
            if (!IsInitialized())
                return;

            mpView.ZoomExtents(ViewExtents.MinPoint, ViewExtents.MaxPoint);
        }

        /// <summary>
        /// Invalidate marks the view dirty and Update redraws it; each interaction method calls
        /// this after changing the camera.
        /// </summary>
        public void RefreshView()
        {
            if (!IsInitialized())
                return;

            mpView.Invalidate();
            mpView.Update();
        }

        /// <summary>
        /// The new style is attached before the old one is disposed, so the view never holds a
        /// disposed style.
        /// </summary>
        public void SetVisualStyle(VisualStyleType vs)
        {
            if (!IsInitialized())
                return;

            VisualStyle old_vs = mpView.VisualStyle;
            mpView.VisualStyle = new VisualStyle(vs);
            if (old_vs != null)
                old_vs.Dispose();
        }

        /// <summary>
        /// The pixel delta is scaled by 10, with X negated so the scene follows the cursor and Y
        /// kept because screen Y grows downward. It is then mapped through ViewingMatrix times the
        /// inverse WorldToDeviceMatrix into world space and applied with Dolly. There is no
        /// initialisation guard here; it is reached only through OnMouseMove after its check.
        /// </summary>
        private System.Drawing.Point PanView(System.Drawing.Point location)
        {
            Vector3d move1 = new Vector3d(-(location.X - mStartPoint.X), (location.Y - mStartPoint.Y), 0.0) * 10;
            move1 = move1.TransformBy(mpView.ViewingMatrix * mpView.WorldToDeviceMatrix.Inverse());
            mpView.Dolly(move1);            
            return location;
        }

        /// <summary>
        /// A factor above 1 zooms in and below 1 zooms out, as OnMouseWheel uses it.
        /// </summary>
        public void ZoomView(double ZoomFactor)
        {
            if (!IsInitialized())
                return;

            mpView.Zoom(ZoomFactor);
        }
      
        /// <summary>
        /// Virtual trackball. ViewportExtents are fractions of the client area, so multiplying them
        /// by the size gives a pixel rectangle; the ball radius is 40% of its smaller side. For a
        /// 500×500 area, width is 501, the centre is (250,250) and the radius is 200.4.
        /// </summary>
        private System.Drawing.Point OrbitView(System.Drawing.Point location, System.Drawing.Size client_rectangle_size)
        {
            double pi_2 = 1.570796326795;
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(
                (int)(mpView.ViewportExtents.MinPoint.X * client_rectangle_size.Width),
                (int)(mpView.ViewportExtents.MinPoint.Y * client_rectangle_size.Height),
                (int)Math.Abs(mpView.ViewportExtents.MaxPoint.X * client_rectangle_size.Width - mpView.ViewportExtents.MinPoint.X * client_rectangle_size.Width),
                (int)Math.Abs(mpView.ViewportExtents.MaxPoint.Y * client_rectangle_size.Height - mpView.ViewportExtents.MinPoint.Y * client_rectangle_size.Height));

            int width = rect.Right - rect.Left + 1;
            int height = rect.Bottom - rect.Top + 1;
            int cx = (int)((float)width / 2.0f + (float)rect.Left);
            int cy = (int)((float)height / 2.0f + (float)rect.Top);
            double radius = (float)Math.Min(width, height) * 0.4f;

            // Each point inside the circle is lifted onto the unit sphere with z = √(1−x²−y²), and
            // a point outside is pulled onto the circle's rim with z = 0. The start point
            // (250,250) becomes (0,0,1).
            Vector3d vec1 = new Vector3d((double)(this.mStartPoint.X - cx) / radius,
                    -(double)(this.mStartPoint.Y - cy) / radius, 0.0);
            if (vec1.LengthSqrd > 1.0)
            {
                double tmp = vec1.X / vec1.Length;
                double tmp1 = vec1.Y / vec1.Length;
                double tmp2 = vec1.Z / vec1.Length;
                vec1 = new Vector3d(tmp, tmp1, tmp2);
            }
            else
            {
                double tmp = vec1.X;
                double tmp1 = vec1.Y;
                double tmp2 = Math.Sqrt(1.0 - vec1.X * vec1.X - vec1.Y * vec1.Y);
                vec1 = new Vector3d(tmp, tmp1, tmp2);
            }

            // The location (350,250) becomes about (0.499, 0, 0.867).
            Vector3d vec2 = new Vector3d((double)(location.X - cx) / radius,
                    -(double)(location.Y - cy) / radius, 0.0);

            if (vec2.LengthSqrd > 1.0)
            {
                double tmp = vec2.X / vec2.Length;
                double tmp1 = vec2.Y / vec2.Length;
                double tmp2 = vec2.Z / vec2.Length;
                vec2 = new Vector3d(tmp, tmp1, tmp2);
            }
            else
            {
                double tmp = vec2.X;
                double tmp1 = vec2.Y;
                double tmp2 = Math.Sqrt(1.0 - vec2.X * vec2.X - vec2.Y * vec2.Y);
                vec2 = new Vector3d(tmp, tmp1, tmp2);
            }
            // The cross product of the two sphere points is the rotation axis, and its length is
            // the sine of the angle between them. In the example the axis is (0, 0.499, 0), giving
            // rotX = 0 and rotY = π/2 + π/2 = π.
            Vector3d rotVec = vec1.CrossProduct(vec2);
            Vector3d rotVec2 = new Vector3d(rotVec.X, rotVec.Y, 0.0);
            double rotX = Math.Atan2(rotVec2.X, rotVec2.Y);
            double crossProduct = rotVec.Length;

            double rotY;
            if (crossProduct != 0.0)
            {
                rotY = Math.Acos(rotVec.Z / crossProduct) + pi_2;
            }
            else 
            {
                rotY = pi_2;
            }
            // Rounding can push the length slightly above 1, which Asin cannot take; in the
            // example the orbit angle is asin(0.499), about 0.52 rad.
            if (crossProduct > 1) 
            { 
                crossProduct = 1; 
            }
            double orbitAngle = Math.Asin(crossProduct);

            // Roll and the first Orbit turn the view so the axis lines up with an orbit direction,
            // the middle Orbit rotates by the angle, and the last two calls undo the alignment in
            // reverse order.
            mpView.Roll(rotX);
            mpView.Orbit(0, rotY);
            mpView.Orbit(orbitAngle, 0);
            mpView.Orbit(0, -rotY);
            mpView.Roll(-rotX);
            
            return location;
        }

        /// <summary>
        /// Only the sign of delta is used: a negative value halves the zoom, and zero or a positive
        /// value multiplies it by 1.5.
        /// </summary>
        public void OnMouseWheel(int delta)
        {
            if (!IsInitialized())
                return;

            if (delta < 0)
                ZoomView(0.5);
            else
                ZoomView(1.5);

            RefreshView();
        }

        public void OnMouseMove(bool mb_left, bool mb_right,
                                bool mb_middle, System.Drawing.Point location,
                                System.Drawing.Size client_rectangle_size)
        {
            if (!IsInitialized())
                return;
            
            // If both flags are set, a pan step runs first and then an orbit step, each followed
            // by a redraw.
            if (mbPanning)
            {
                mStartPoint = PanView(location);
                RefreshView();
            }
            if (mbOrbiting)
            {
                mStartPoint = OrbitView(location, client_rectangle_size);
                RefreshView();
            }
        }

        public void OnMouseDown(bool mb_left, bool mb_right, bool mb_middle, System.Drawing.Point location)
        {
            if (!IsInitialized())
                return;

            // Left takes precedence over middle. The start point is recorded for any press,
            // including the right button, which starts neither mode.
            if (mb_left)
                mbOrbiting = true;
            else if (mb_middle)
                mbPanning = true;
            mStartPoint = location;
        }

        public void OnMouseUp(bool mb_left, bool mb_right, bool mb_middle, System.Drawing.Point location)
        {
            if (!IsInitialized())
                return;

            // A left release clears only orbiting. Panning is cleared only when the middle button
            // is reported without the left one.
            if (mb_left)
            {
                mbOrbiting = false;
                return;
            }
            else if(mb_middle)
                mbPanning = false;
        }

        /// <summary>
        /// Guarded only by the device, so the device is resized whenever it exists, even if the
        /// view is missing.
        /// </summary>
        public void OnSizeChanged(System.Drawing.Size size)
        {
            if (mpDevice == null)
                return;

            mpDevice.OnSize(size);
        }
    }
}
