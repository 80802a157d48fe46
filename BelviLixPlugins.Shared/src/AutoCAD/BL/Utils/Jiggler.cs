/*
 * Interactive drag that previews a set of entities moved from a base point to the cursor and
 * rotated about the new position, with keywords to switch between picking the displacement, a
 * rotation angle or a new base point. Sampler calls one of three prompt methods according to
 * mJigglerAction, and each keyword changes that mode and clears the matching selected flags.
 * Callers read the Is…Selected properties to see which input was completed. WorldDraw only draws
 * the entities under the combined transform, while TransformEntities applies the same transform to
 * the entities themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.EditorInput;

namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    public class Jiggler : DrawJig
    {
        /// <summary>
        /// Chooses which prompt Sampler shows; BasePoint mode also stops WorldDraw from drawing
        /// anything.
        /// </summary>
        public enum JigglerAction { JigglerActionMove = 1, JigglerActionRotate = 2, JigglerActionBasePoint = 3, };

        /// <summary>
        /// The angle accepted by the rotate prompt, used as the rotation about the UCS Z axis
        /// through mDisplacementPoint.
        /// </summary>
        private double mRotationAngle = 0.0;
        private bool mPositionSelected = false;
        private bool mRotationSelected = false;
        /// <summary>
        /// Cleared at each rotate sample and set by TransformEntities; while it is set, both
        /// transforms leave out the rotation.
        /// </summary>
        private bool mRotationDone = false;
        private bool mBasePointSelected = false; //Base Point is selected
        private JigglerAction mJigglerAction = JigglerAction.JigglerActionMove;

        private Point3d mDisplacementPoint = new Point3d(0, 0, 0); //Most recent position of the displacement point
        /// <summary>
        /// The point that the preview maps onto mDisplacementPoint; the translation is the vector
        /// from this point to that one.
        /// </summary>
        private Point3d mBasePointBeforeSelection = new Point3d(0, 0, 0);

        /// <summary>
        /// The entities are kept by reference rather than copied, so TransformEntities changes the
        /// caller's objects in place.
        /// </summary>
        List<Entity> mEntities = new List<Entity>();

        /// <summary>
        /// With an identity UCS both points start equal, so the first preview has a zero offset.
        /// </summary>
        public Jiggler(Point3d StartPoint)
            : base()
        {
            //Store base Point. This is the point that is adjusted after selection
            mBasePointBeforeSelection = StartPoint;
            mDisplacementPoint = StartPoint.TransformBy(this.UCS);  //Displacement is given in UCS, convert to WCS
        }

        public bool IsPositionSelected { get { return mPositionSelected; } set { mPositionSelected = value; } }
        public bool IsRotationSelected { get { return mRotationSelected; } }
        public bool IsBasePointSelected { get { return mBasePointSelected; } }
        public JigglerAction JigAction { get { return mJigglerAction; } set { mJigglerAction = value; } }

        public void AddEntity(Entity ent)
        {
            mEntities.Add(ent);
        }

        public void ClearEntities()
        {
            mEntities.Clear();
        }

        /// <summary>
        /// Read again on every access from the active document's editor, so it needs an active
        /// document and follows any UCS change made during the drag.
        /// </summary>
        private Matrix3d UCS
        {
            get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem; }
        }

        /// <summary>
        /// Redraw
        /// </summary>
        /// <param name="draw"></param>
        /// <returns></returns>
        protected override bool WorldDraw(WorldDraw draw)
        {
            // The translation is applied first and the rotation second (matrix2 · matrix). For
            // example, with base (0,0,0), displacement (10,0,0) and angle π/2, the point (1,0,0)
            // moves to (11,0,0) and then turns to (10,1,0).
            if (mJigglerAction != JigglerAction.JigglerActionBasePoint)
            {
                Matrix3d matrix = Matrix3d.Displacement(mBasePointBeforeSelection.GetVectorTo(mDisplacementPoint));
                WorldGeometry geometry = draw.Geometry;
                if (mJigglerAction != JigglerAction.JigglerActionBasePoint)
                {
                    if (!mRotationDone)
                    {
                        Matrix3d matrix2 = Matrix3d.Rotation(mRotationAngle, Vector3d.ZAxis.TransformBy(UCS), mDisplacementPoint);
                        matrix = matrix2.PostMultiplyBy(matrix);
                    }
                }
                if (geometry != null)
                {
                    // The push and pop must stay paired so the transform does not leak into later
                    // drawing.
                    geometry.PushModelTransform(matrix);

                    foreach (Entity ent in mEntities)
                    {
                        geometry.Draw(ent);
                    }

                    geometry.PopModelTransform();
                }
            }
            
            return true;
        }

        /// <summary>
        /// Move: BasePoint is aligned with display point
        /// </summary>
        /// <param name="prompts"></param>
        /// <returns></returns>
        protected SamplerStatus SamplerActionMove(JigPrompts prompts)
        {
            // The keyword list includes an invisible, enabled keyword whose global name is a
            // carriage return. With UseBasePoint false, no rubber-band line is drawn.
            JigPromptPointOptions jigOpts = new JigPromptPointOptions("\nDisplacement point:");
            jigOpts.Keywords.Add("Rotation");
            jigOpts.Keywords.Add("BasePoint");
            jigOpts.Keywords.Add("\r", "", "", false, true);
            jigOpts.UserInputControls = UserInputControls.GovernedByUCSDetect
                | UserInputControls.GovernedByOrthoMode
                | UserInputControls.Accept3dCoordinates
                | UserInputControls.UseBasePointElevation;
            jigOpts.UseBasePoint = false;
            PromptPointResult pt_res = prompts.AcquirePoint(jigOpts);
            // A keyword changes the mode and clears the position flag; any other keyword, such as
            // the carriage return, keeps the mode but still clears the flag.
            if (pt_res.Status == PromptStatus.Keyword)
            {
                if (pt_res.StringResult == "Rotation")
                {
                    mJigglerAction = JigglerAction.JigglerActionRotate;
                    mRotationSelected = false;
                }
                else if (pt_res.StringResult == "BasePoint")
                {
                    mJigglerAction = JigglerAction.JigglerActionBasePoint;
                    mBasePointSelected = false;
                }
                mPositionSelected = false;
                return SamplerStatus.OK;
            }
            else
            {
                if (pt_res.Status == PromptStatus.OK)
                {
                    // A point within the EqualPoint tolerance of the current one is ignored and
                    // yields NoChange, so no redraw happens. Any status other than OK or Keyword
                    // ends the drag with Cancel.
                    if ((mDisplacementPoint - pt_res.Value).Length > Tolerance.Global.EqualPoint)
                    {
                        mDisplacementPoint = pt_res.Value;
                        mPositionSelected = true;
                        return SamplerStatus.OK;
                    }
                }
                else
                    return SamplerStatus.Cancel;
            }
            return SamplerStatus.NoChange;
        }

        /// <summary>
        /// Ask for rotation
        /// </summary>
        /// <param name="prompts"></param>
        /// <returns></returns>
        protected SamplerStatus SamplerActionRotate(JigPrompts prompts)
        {
            JigPromptAngleOptions jigOpts = new JigPromptAngleOptions("\nRotation angle:");
            jigOpts.Keywords.Add("Displacement");
            jigOpts.Keywords.Add("BasePoint");
            jigOpts.Keywords.Add("\r", "", "", false, true);
            jigOpts.UserInputControls = UserInputControls.GovernedByUCSDetect
                | UserInputControls.Accept3dCoordinates
                | UserInputControls.UseBasePointElevation;
            // The angle is measured around the current displacement point. Clearing mRotationDone
            // lets the rotation appear in the preview again after a TransformEntities call.
            jigOpts.BasePoint = mDisplacementPoint;
            mRotationDone = false;
            jigOpts.UseBasePoint = true;
            PromptDoubleResult pt_res = prompts.AcquireAngle(jigOpts);
            if (pt_res.Status == PromptStatus.Keyword)
            {
                if (pt_res.StringResult == "Displacement")
                {
                    mJigglerAction = JigglerAction.JigglerActionMove;
                    mPositionSelected = false;
                    mRotationSelected = false;
                }
                else if (pt_res.StringResult == "BasePoint")
                {
                    mJigglerAction = JigglerAction.JigglerActionBasePoint;
                    mBasePointSelected = false;
                    mPositionSelected = false;
                }
                return SamplerStatus.OK;
            }
            else
            {
                if (pt_res.Status == PromptStatus.OK)
                {
                    // The angle is compared with the point tolerance. An equal angle still counts
                    // as selected but returns NoChange.
                    if (System.Math.Abs(mRotationAngle - pt_res.Value) > Tolerance.Global.EqualPoint)
                    {
                        mRotationAngle = pt_res.Value;
                        mRotationSelected = true;
                        return SamplerStatus.OK;
                    }
                    else
                        mRotationSelected = true;
                }
                else
                    return SamplerStatus.Cancel;
            }
            return SamplerStatus.NoChange;
        }

        /// <summary>
        /// Ask for basepoint
        /// </summary>
        /// <param name="prompts"></param>
        /// <returns></returns>
        protected SamplerStatus SamplerActionBasePoint(JigPrompts prompts)
        {
            // Unlike the move prompt, this has no tolerance check, so every OK point is accepted
            // and becomes the new base point of the translation.
            JigPromptPointOptions jigOpts = new JigPromptPointOptions("\nBase point:");
            jigOpts.Keywords.Add("Displacement");
            jigOpts.Keywords.Add("Rotation");
            jigOpts.Keywords.Add("\r", "", "", false, true);
            jigOpts.UserInputControls = UserInputControls.GovernedByUCSDetect
                | UserInputControls.Accept3dCoordinates
                | UserInputControls.UseBasePointElevation;
            PromptPointResult pt_res = prompts.AcquirePoint(jigOpts);
            if (pt_res.Status == PromptStatus.Keyword)
            {
                if (pt_res.StringResult == "Displacement")
                {
                    mJigglerAction = JigglerAction.JigglerActionMove;
                    mPositionSelected = false;
                    mBasePointSelected = false;
                }
                else if (pt_res.StringResult == "Rotation")
                {
                    mJigglerAction = JigglerAction.JigglerActionRotate;
                    mRotationSelected = false;
                    mBasePointSelected = false;
                }
                return SamplerStatus.OK;
            }
            else if(pt_res.Status == PromptStatus.OK)
                {
                    mBasePointBeforeSelection = pt_res.Value;
                    mBasePointSelected = true;
                    return SamplerStatus.OK;
                }
            else
                return SamplerStatus.Cancel;
        }

        /// <summary>
        /// Depending on state in the dialog,
        /// launch corresponding SamplerActionXXX function 
        /// </summary>
        /// <param name="prompts"></param>
        /// <returns></returns>
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            // Any value outside the three modes yields NoChange.
            if (mJigglerAction == JigglerAction.JigglerActionMove)
                return SamplerActionMove(prompts);
            else if (mJigglerAction == JigglerAction.JigglerActionRotate)
                return SamplerActionRotate(prompts);
            else if (mJigglerAction == JigglerAction.JigglerActionBasePoint)
                return SamplerActionBasePoint(prompts);

            return SamplerStatus.NoChange;
        }

        /// <summary>
        /// Physically transform entities added to the jig
        /// </summary>
        public void TransformEntities()
        {
            // Builds the same translation-then-rotation as WorldDraw and marks the rotation as
            // done; from then on the rotation is left out until the rotate prompt is sampled
            // again.
            Matrix3d matrix = Matrix3d.Displacement(mBasePointBeforeSelection.GetVectorTo (mDisplacementPoint));
            
            if (!mRotationDone)
            {
                Matrix3d matrix2 = Matrix3d.Rotation(mRotationAngle,
                    Vector3d.ZAxis.TransformBy(UCS), // We need to keep it up to date
                    mDisplacementPoint);
                matrix = matrix2.PostMultiplyBy(matrix);
                mRotationDone = true;
            }
            foreach (Entity ent in mEntities)
            {
                ent.TransformBy(matrix);
            }
        }



    }
}
