/*
 * Keeps an AutoCAD graphics-system preview of the current Ahu. The constructor creates the
 * WinForms control and the GraphicsSystemPreview and wires them together; UpdatePreview redraws
 * whenever Ahu changes once the view reports it is loaded. Each redraw erases the preview, then
 * under a static lock, a document lock and one transaction shows either the unit's existing
 * drawing entity or a block reference built from its DXF block, adds airflow arrows for each
 * connection and fits the view. Dispose tears down the preview and the control.
 */
using BelviLix.Plugins.AutoCAD.BL.Utils;
using BelviLix.Plugins.AutoCAD.UI;
using BelviLix.Plugins.Models.AHU;
using Welvidor.WPFAPI.ViewModels;
using System;
using System.Collections.Generic;
using ACAD = Autodesk.AutoCAD;

namespace BelviLix.Plugins.ViewModels
{
    public class PreviewViewModel : VMBase
    {
        GraphicsSystemPreview graphicsPreview = null;
        ACAD.ApplicationServices.Document document = null;

        /// <summary>
        /// ahu is still null here, so the UpdatePreview call at the end returns at once; drawing
        /// starts when Ahu is set after loading, or when the view's Loaded handler calls
        /// UpdatePreview.
        /// </summary>
        public PreviewViewModel()
        {
            PreviewViewLoaded = false;
            createdEntities = new HashSet<ACAD.DatabaseServices.Entity>();
            GraphicsPreviewControl = new GraphicsSystemPreviewControl();
            GraphicsPreviewControl.Size = new System.Drawing.Size(100, 100);
            graphicsPreview = new GraphicsSystemPreview();
            // Captured once for the preview; UpdatePreview locks, transacts on and reads the current
            // space of whichever document is active at that time.
            document = ACAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Reading Handle makes WinForms create the control's window, so Init receives a real
            // window handle even though the control is not hosted yet.
            graphicsPreview.Init(document, GraphicsPreviewControl.Handle);
            GraphicsPreviewControl.SetGSPreview(graphicsPreview);

            // Update preview
            UpdatePreview();
        }

        /// <summary>
        /// False until the view's host raises Loaded; the Ahu setter uses it to defer drawing.
        /// </summary>
        public bool PreviewViewLoaded { get; set; }

        // Ahu
        private PluginAhu ahu = null;
        public PluginAhu Ahu
        {
            get { return ahu; }
            set
            {
                if (ahu != value)
                {
                    ahu = value;
                    if (PreviewViewLoaded)
                    {
                        UpdatePreview();
                    }
                }
            }
        }

        // GraphicsPreviewControl
        GraphicsSystemPreviewControl graphicsPreviewControl = null;
        public GraphicsSystemPreviewControl GraphicsPreviewControl
        {
            get { return graphicsPreviewControl; }
            set { graphicsPreviewControl = value; }
        }

        /// <summary>
        /// Clear temporary plugin specific resources
        /// </summary>
        public bool Dispose()
        {
            // Disposable objects in viewmodel
            try
            {
                // The preview is disposed before the control it was initialised with. If any step
                // throws, the rest are skipped and false is returned; a second call finds
                // graphicsPreview null, throws and also returns false.
                graphicsPreview.Dispose();
                graphicsPreview = null;
                GraphicsPreviewControl.Dispose();
                GraphicsPreviewControl = null;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Collects every block reference built from a DXF block and every arrow created, across
        /// all redraws.
        /// </summary>
        System.Collections.Generic.HashSet<ACAD.DatabaseServices.Entity> createdEntities = null;

        /// <summary>
        /// Static, so UpdatePreview calls are serialised across all PreviewViewModel instances, not
        /// only within one.
        /// </summary>
        static object updatePreviewLocker = new object();

        // Actions
        public void UpdatePreview()
        {
            lock (updatePreviewLocker)
            {
                BaseBelviLixAhu ahu_ = ahu as BaseBelviLixAhu;
                // Null, or a unit that is not a BaseBelviLixAhu, returns before erasing, so the
                // previous graphics stay on screen.
                if (ahu_ == null)
                {
                    return;
                }
                // Everything from the previous redraw is removed before anything new is added, and
                // the visual style is reset to 3D wireframe each time.
                graphicsPreview.ErasePreview();
                graphicsPreview.SetVisualStyle(ACAD.GraphicsInterface.VisualStyleType.Wireframe3D);
                // Lock document
                ACAD.ApplicationServices.Document acDoc = ACAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                using (acDoc.LockDocument())
                {
                    // Start new transaction
                    using (var transaction = acDoc.TransactionManager.StartTransaction())
                    {
                        // Opened for write because arrows are appended to the current space; if
                        // the cast yields null, no arrows are drawn.
                        ACAD.DatabaseServices.BlockTableRecord currSpaceBlTabRec = transaction.GetObject(acDoc.Database.CurrentSpaceId, ACAD.DatabaseServices.OpenMode.ForWrite) as ACAD.DatabaseServices.BlockTableRecord;

                        ACAD.DatabaseServices.Entity blockRefDataSourceClone = null;
                        // Every branch that sets blockRefDataSourceClone also sets this, so this
                        // initial value never reaches CreateAirflowArrows, which runs only when a
                        // source entity exists.
                        ACAD.Geometry.Matrix3d blockTransformation = new ACAD.Geometry.Matrix3d();

                        // Check if original block ref exist
                        if (AcadHandlesList.IsRealAcadHandle(ahu_.Handle))
                        {
                            // Only units with no pending action, or marked to update the existing
                            // object, reuse the drawing entity; any other action falls through to
                            // the DXF block path.
                            if (ahu_.UpdateAction == UpdateActions.UpdateToExisting || ahu_.UpdateAction == UpdateActions.None)
                            {
                                // The stored handle string is turned into a long, then into a
                                // database handle, and looked up in the active document's
                                // database; the object is only opened for read.
                                ACAD.DatabaseServices.DBObject clone = transaction.GetObject(ACAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.GetObjectId(false, new ACAD.DatabaseServices.Handle(AcadHandlesList.GetStringAsLong(ahu_.Handle)), 0), ACAD.DatabaseServices.OpenMode.ForRead);

                                // If components are included, then clone original component matrix
                                if (clone is ACAD.DatabaseServices.Entity)
                                {
                                    blockRefDataSourceClone = clone as ACAD.DatabaseServices.Entity;

                                    ACAD.DatabaseServices.BlockReference blockRef = blockRefDataSourceClone as ACAD.DatabaseServices.BlockReference;

                                    if (blockRef != null)
                                    {
                                        blockTransformation = blockRef.BlockTransform;
                                        graphicsPreview.AddEntity(blockRef);
                                    }
                                    else
                                    {
                                        // Connect values are dynamic block dependent and when this is synchronized back to AHU Manager, connect values are calculated backwards and scaled.. no go
                                        MagiComUtils comUtilsInstance = MagiComUtils.GetMagiComUtilsInstance();
                                        // For entities that are not block references, placement
                                        // comes from the unit's own matrix converted to an AutoCAD
                                        // matrix; components replace it with their world-space
                                        // component matrix.
                                        blockTransformation = ACADUtils.dotNetMatrixToAcadMatrix(ahu_.GetTransformationMatrix());

                                        if (ahu_.IsComponent)
                                        {
                                            blockTransformation = ahu_.GetWcsComponentTransformationMatrix();
                                        }

                                        // Previously visible custom extents component graphics
                                        System.Windows.Media.Media3D.Point3D extentsMin, extentsMax;
                                        // Custom extents, when present, are transformed by the
                                        // unit's matrix, or by the component's world
                                        // transformation for components, and passed along with the
                                        // entity; otherwise the entity is added without extents.
                                        if (comUtilsInstance.GetPartCustomExtents(ahu_.Handle, out extentsMin, out extentsMax))
                                        {
                                            System.Windows.Media.Media3D.Matrix3D ahu_parent_pcs2wcs = ahu_.GetTransformationMatrix();
                                            if (ahu_.IsComponent)
                                            {
                                                ahu_parent_pcs2wcs = ahu_.GetWorldTransformationOfComponent();
                                            }
                                            extentsMin = ahu_parent_pcs2wcs.Transform(extentsMin);
                                            extentsMax = ahu_parent_pcs2wcs.Transform(extentsMax);

                                            graphicsPreview.AddEntity(blockRefDataSourceClone, extentsMin, extentsMax);
                                        }
                                        else
                                        {
                                            graphicsPreview.AddEntity(blockRefDataSourceClone);
                                        }
                                    }
                                }
                            }
                        }

                        // Reached when the handle is not a real AutoCAD handle, when the update
                        // action excludes the existing object, or when the handle resolved to
                        // something that is not an entity.
                        if (blockRefDataSourceClone == null)
                        {
                            string blockName = ACADUtils.GetSafeBlockNameFromDxfFileName(ahu_.DxfFileName);

                            // An existing block definition with the DXF-derived name is reused;
                            // the DXF file is inserted from the application temp path only when
                            // the lookup gives no real handle.
                            string blockId = ACADUtils.FindBlockByName(blockName);

                            // Check if block with name already exists if not create, otherwise get the existing one    
                            if (!AcadHandlesList.IsRealAcadHandle(blockId))
                            {
                                string applicationName = string.Empty;
                                if (ahu_.CustomerData != null)
                                {
                                    applicationName = ahu_.CustomerData.ApplicationName;
                                }
                                blockId = ACADUtils.InsertDxfBlock(ahu_.GetApplicationTempFilePath(ahu_.DxfFileName, applicationName), blockName);
                            }

                            // Insert new block reference
                            if (AcadHandlesList.IsRealAcadHandle(blockId))
                            {
                                // Placed at the origin and neither appended to a space nor added
                                // to the transaction; it exists only in the preview and in
                                // createdEntities.
                                ACAD.DatabaseServices.BlockReference objBlockRef = new ACAD.DatabaseServices.BlockReference(new ACAD.Geometry.Point3d(0, 0, 0), ACADUtils.GetObjectId(blockId));
                                if (objBlockRef != null)
                                {
                                    blockTransformation = objBlockRef.BlockTransform;
                                    blockRefDataSourceClone = objBlockRef;                                    
                                    graphicsPreview.AddEntity(blockRefDataSourceClone);
                                    createdEntities.Add(blockRefDataSourceClone);
                                }
                            }
                        }

                        if (blockRefDataSourceClone != null && currSpaceBlTabRec != null)
                        {
                            // Customer data may be null; each colour then arrives as null and the
                            // arrows fall back to the default system colours.
                            List<ACAD.DatabaseServices.Entity> arrowEntityList = CreateAirflowArrows(blockTransformation,
                                ahu_.CustomerData?.SupplySystemColor, ahu_.CustomerData?.OutdoorSystemColor, ahu_.CustomerData?.ExtractSystemColor, ahu_.CustomerData?.ExhaustSystemColor);

                            foreach (ACAD.DatabaseServices.Entity arrow in arrowEntityList)
                            {
                                createdEntities.Add(arrow);
                                // The arrows are added to the transaction, so the dialog's
                                // transaction, which is aborted afterwards, takes them out of the
                                // drawing again.
                                currSpaceBlTabRec.AppendEntity(arrow);
                                transaction.AddNewlyCreatedDBObject(arrow, true);
                                graphicsPreview.AddEntity(arrow);
                            }

                            // The view direction is set to (0, -1, 0), the view is fitted to all
                            // added entities, and then a zoom factor of 0.8 is applied.
                            graphicsPreview.SetView(new System.Windows.Media.Media3D.Vector3D(0, -1, 0));
                            graphicsPreview.ZoomExtents();
                            graphicsPreview.ZoomView(0.8);
                        }

                        // Commit
                        transaction.Commit();
                    }
                }
                // Runs after the document lock and the transaction are released but still inside
                // the update lock; if no source entity was found, it shows the erased, empty
                // preview.
                graphicsPreview.RefreshView();
            }
        }

        /// <summary>
        /// Reads the ahu field rather than the caller's cast copy, and returns an empty list when
        /// it is null.
        /// </summary>
        System.Collections.Generic.List<ACAD.DatabaseServices.Entity> CreateAirflowArrows(ACAD.Geometry.Matrix3d block_m,
            System.Nullable<System.Windows.Media.Color> supplySystem, System.Nullable<System.Windows.Media.Color> outdoorSystem,
            System.Nullable<System.Windows.Media.Color> extractSystem, System.Nullable<System.Windows.Media.Color> exhaustSystem)
        {
            System.Collections.Generic.List<ACAD.DatabaseServices.Entity> arrowEntityList = new System.Collections.Generic.List<ACAD.DatabaseServices.Entity>();

            if (ahu == null)
            {
                return arrowEntityList;
            }

            // Create the connect arrows
            double arrowSize = 500;

            // Arrow size is fixed at 500 drawing units. Each connection is updated with the block
            // transform, converted to a .NET matrix, before its position, direction and normal are
            // read.
            System.Windows.Media.Media3D.Matrix3D wcsTransform = ACADUtils.AcadMatrixToDotNetMatrix(block_m);
            foreach (AutoCADAhuConnection connect in ahu.Connections)
            {
                connect.UpdateWCS(wcsTransform, false);

                // Each arrow starts in its system's default colour; only duct connections of the
                // four listed system types take the matching customer colour, and only when it is
                // set. Example: a duct SUPPLY connection with supplySystem null keeps the default
                // colour, and a non-duct connection ignores all four arguments.
                System.Windows.Media.Color arrowColor = MagiDefines.GetSystemColor(connect.GetSystemTypeEWA());
                if (connect.IsDuctConnection())
                {
                    switch (connect.GetSystemTypeEWA())
                    {
                        case MagiDefines.EWA_SystemType.OUTDOOR: arrowColor = outdoorSystem ?? MagiDefines.GetSystemColor(connect.GetSystemTypeEWA()); break;
                        case MagiDefines.EWA_SystemType.SUPPLY: arrowColor = supplySystem ?? MagiDefines.GetSystemColor(connect.GetSystemTypeEWA()); break;
                        case MagiDefines.EWA_SystemType.EXTRACT: arrowColor = extractSystem ?? MagiDefines.GetSystemColor(connect.GetSystemTypeEWA()); break;
                        case MagiDefines.EWA_SystemType.EXHAUST: arrowColor = exhaustSystem ?? MagiDefines.GetSystemColor(connect.GetSystemTypeEWA()); break;
                    }
                }
                // CreateArrow appends to the list through ref; the last flag is true only when the
                // connection's flow is inside the unit and the unit is not a component.
                ACADUtils.CreateArrow(ref arrowEntityList, connect.Position, connect.Direction, connect.Normal, arrowSize, 
                    ACADUtils.GetACADColorIndexFromRGB(arrowColor), connect.IsFlowInsideUnit() && !ahu.IsComponent);
            }

            return arrowEntityList;
        }
    }
}
