/*
 * Hosts an AutoCAD graphics-system preview inside a WinForms control that draws nothing itself and
 * forwards paint, resize and mouse events to the GraphicsSystemPreview attached through
 * SetGSPreview. Every forwarder runs the base handler first, then does nothing in design mode or
 * while no preview is attached, so the control stays inert until SetGSPreview is called. Disposing
 * the control also disposes the attached preview.
 */
using System;
using System.Windows.Forms;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using System.Drawing;


namespace BelviLix.Plugins.AutoCAD.UI
{
    /// <summary>
    /// This class/component is used to render graphic preview of AutoCAD system
    /// </summary>
    public class GraphicsSystemPreviewControl : Control
    {
        /// <summary>
        /// Set only by SetGSPreview and cleared by Dispose; while null, every handler below stops
        /// after the base call.
        /// </summary>
        GraphicsSystemPreview graphicsPreview = null;

        #region Initialization

        public GraphicsSystemPreviewControl() : base()
        {            
        }

        /// <summary>
        /// Replaces any previous preview without disposing it; passing null detaches the control
        /// again.
        /// </summary>
        public void SetGSPreview(GraphicsSystemPreview graphicsPreview)
        {
            this.graphicsPreview = graphicsPreview;
        }
        #endregion

        #region Painting
        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);

            if (!DesignModeUtils.IsDesignMode && graphicsPreview != null)
            {
                // This method draws nothing on pe.Graphics; it only asks the preview to refresh.
                graphicsPreview.RefreshView();
            }
        }

        #endregion

        #region Mouse handling

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            if (!DesignModeUtils.IsDesignMode && graphicsPreview != null)
            {
                // Passes the outer Size, which includes any border, whereas OnMouseMove passes the
                // client size.
                graphicsPreview.OnSizeChanged(Size);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            if (!DesignModeUtils.IsDesignMode && graphicsPreview != null)
            {
                graphicsPreview.OnMouseDown(e.Button == MouseButtons.Left, e.Button == MouseButtons.Right, e.Button == MouseButtons.Middle, e.Location);
                // Windows sends mouse-wheel messages to the focused window, so taking focus on a
                // click lets OnMouseWheel fire afterwards.
                Focus();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if (!DesignModeUtils.IsDesignMode && graphicsPreview != null)
            {
                graphicsPreview.OnMouseUp(e.Button == MouseButtons.Left, e.Button == MouseButtons.Right, e.Button == MouseButtons.Middle, e.Location);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (!DesignModeUtils.IsDesignMode && graphicsPreview != null)
            {
                graphicsPreview.OnMouseMove(e.Button == MouseButtons.Left, e.Button == MouseButtons.Right, e.Button == MouseButtons.Middle, e.Location, ClientRectangle.Size);
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);

            if (!DesignModeUtils.IsDesignMode && graphicsPreview != null)
            {
                // Wheel input can reach the focused control while the pointer is outside it;
                // e.Location is in client coordinates, so such scrolls are ignored.
                if (ClientRectangle.Contains(e.Location))
                {
                    graphicsPreview.OnMouseWheel(e.Delta);
                }
            }
        }
        #endregion

        #region Disposing        
        protected override void Dispose(bool disposing)
        {            
            // The attached preview is disposed once, and only from Dispose, never from the
            // finalizer.
            if (disposing && graphicsPreview != null)
            {
                graphicsPreview.Dispose();
                graphicsPreview = null;
            }
            base.Dispose(disposing);
        }        
        #endregion
    }
}
