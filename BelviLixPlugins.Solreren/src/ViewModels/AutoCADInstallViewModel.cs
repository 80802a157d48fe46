/*
 * Adapts the shared install view model to AutoCAD by pairing it with a PreviewViewModel and
 * forwarding every AHU assignment made through this type into that preview. The preview hosts an
 * AutoCAD graphics-system preview inside a control. It redraws only after the view is marked
 * loaded. A redraw locks the active document and picks one of two sources. It either shows the
 * AHU's existing drawing entity or inserts and references a DXF block. It then appends coloured
 * airflow arrows for each connection to the current space and frames the view.
 */
using BelviLix.Plugins.AutoCAD.BL.Solreren.IO.Ahu;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using BelviLix.Plugins.Utils;
using Welvidor.WPFAPI.ViewModels;
using System;
using System.Collections.Generic;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using System.Windows.Media.Media3D;
using System.Windows.Media;
using BelviLix.Plugins.AutoCAD.UI;
using System.Windows.Forms;

namespace BelviLix.Plugins.ViewModels
{
  public class AutoCADInstallViewModel : InstallViewModel
  {    public AutoCADInstallViewModel(
      CustomerData customerData,
      System.Collections.Generic.List<BelviLixProjectSystem> belviLixProjectSystem,
      AhuProject project,
      InstallViewMode mode,
      bool validateSystems = true) : base(PluginPlatform.AutoCAD, customerData, belviLixProjectSystem, project, mode, validateSystems, true)
    {
      // The preview must exist before the next line runs, because the property setter writes
      // straight into PreviewViewModel.Ahu.
      PreviewViewModel = new PreviewViewModel();
      // Assigning through this class's setter hands the initial AHU to the preview, but nothing is
      // drawn yet because PreviewViewLoaded starts false.
      CurrentAhuOrComponent = base.CurrentAhuOrComponent;
    }

    /// <summary>
    /// Hides the base property, so only assignments made through this type reach the preview;
    /// assignments made through a base-typed reference bypass it.
    /// </summary>
    public PluginAhu CurrentAhuOrComponent
    {
      get
      {
        return base.CurrentAhuOrComponent;
      }
      set
      {
        base.CurrentAhuOrComponent = value;
        PreviewViewModel.Ahu = value;
      }
    }
    public PreviewViewModel PreviewViewModel { get; set; }

    /// <summary>
    /// Returns false when disposing the preview throws, and true when it succeeds or there is no
    /// preview.
    /// </summary>
    public bool Dispose()
    {
      try
      {
        if (PreviewViewModel != null)
        {
          PreviewViewModel.Dispose();
        }
      }
      catch (Exception)
      {
        return false;
      }

      return true;
    }
  }

  public class PreviewViewModel : VMBase
  {
    /// <summary>
    /// Static, so rebuilds are serialised across every PreviewViewModel instance, not just within
    /// one.
    /// </summary>
    private static object updatePreviewLocker = new object();
    private GraphicsSystemPreview graphicsPreview;
    private GraphicsSystemPreviewControl graphicsPreviewControl;
    private Autodesk.AutoCAD.ApplicationServices.Document document;

    /// <summary>
    /// The control's handle is passed to the graphics preview so the preview renders into it. The
    /// closing UpdatePreview call returns at once, because ahu is still null at that point.
    /// </summary>
    public PreviewViewModel()
    {
      PreviewViewLoaded = false;
      createdEntities = new HashSet<Entity>();

      GraphicsPreviewControl = new GraphicsSystemPreviewControl();
      GraphicsPreviewControl.Size = new System.Drawing.Size(100, 100);

      graphicsPreview = new GraphicsSystemPreview();
      document = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
      graphicsPreview.Init(document, GraphicsPreviewControl.Handle);
      GraphicsPreviewControl.SetGSPreview(graphicsPreview);
      UpdatePreview();
    }

    public bool PreviewViewLoaded { get; set; }

    private PluginAhu ahu;
    public PluginAhu Ahu
    {
      get
      {
        return ahu;
      }
      set
      {
        // Assigning the same reference again does nothing. Before the view is marked loaded, a new
        // value is only stored and no redraw happens.
        if (ahu != value)
        {
          ahu = value;

          // AutoCADPreview has been loaded, update view
          if (PreviewViewLoaded)
          {
            UpdatePreview();
            return;
          }
        }
      }
    }

    public GraphicsSystemPreviewControl GraphicsPreviewControl
    {
      get { return graphicsPreviewControl; }
      set
      {
        graphicsPreviewControl = value;
      }
    }

    HashSet<Entity> createdEntities;

    /// <summary>
    /// The preview is disposed before the control it renders into. Any exception returns false,
    /// which can leave some fields already cleared and others not.
    /// </summary>
    public bool Dispose()
    {
      try
      {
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

    public void UpdatePreview()
    {
      lock (updatePreviewLocker)
      {
        // Anything that is not a BaseBelviLixAhu, including null, leaves the current preview
        // untouched.
        BaseBelviLixAhu autocadAHU = ahu as BaseBelviLixAhu;
        if (autocadAHU == null)
        {
          return;
        }

        // Clears the previous AHU's content before new entities are added, so previews never
        // accumulate.
        graphicsPreview.ErasePreview();

        graphicsPreview.SetVisualStyle(VisualStyleType.Wireframe3D);

        Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;

        // The lock is needed because arrows are written into the document's database inside the
        // transaction below.
        using (DocumentLock doclock = doc.LockDocument(DocumentLockMode.ProtectedAutoWrite, null, null, false))
        {
          using (Transaction tr = doc.TransactionManager.StartTransaction())
          {
            // Open the Block table record for write
            BlockTableRecord acBlkTblRec = tr.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
            Entity entity = null;
            // Keeps its default only when no entity is found; every branch that sets entity also
            // sets block_m, and the arrows use it only in that case.
            Matrix3d block_m = new Matrix3d();

            // The existing drawing object is previewed only when the handle is real and the action
            // is UPDATE or SELECT; every other case goes through the DXF block route.
            if (AcadHandlesList.IsRealAcadHandle(autocadAHU.Handle) &&
                (autocadAHU.UpdateAction == UpdateActions.UPDATE || autocadAHU.UpdateAction == UpdateActions.SELECT))
            {
                DBObject dbo = tr.GetObject(ACADUtils.GetObjectId(autocadAHU.Handle), OpenMode.ForRead);
                if (dbo is Entity)
                {
                  entity = dbo as Entity;

                  // Block references supply their own transform, while other entities use the
                  // AHU's transformation matrix.
                  BlockReference block = entity as BlockReference;
                  if (block != null)
                  {
                    block_m = block.BlockTransform;
                    graphicsPreview.AddEntity(block);
                  }
                  else
                  {
                    MagiComUtils comUtils = MagiComUtils.GetMagiComUtilsInstance();
                    block_m = ACADUtils.dotNetMatrixToAcadMatrix(autocadAHU.GetTransformationMatrix());

                    Point3D boundsMin = new Point3D();
                    Point3D boundsMax = new Point3D();

                    // Add custom component real extends.
                    if (comUtils.GetPartCustomExtents(autocadAHU.Handle, ref boundsMin, ref boundsMax))
                    {
                      boundsMin = autocadAHU.GetTransformationMatrix().Transform(boundsMin);
                      boundsMax = autocadAHU.GetTransformationMatrix().Transform(boundsMax);
                      graphicsPreview.AddEntity(entity, boundsMin, boundsMax);
                    }
                    else
                    {
                      graphicsPreview.AddEntity(entity);
                    }
                  }
                }
            }
            else
            {
              // Make dxf block.
              string blockName = ACADUtils.GetSafeBlockNameFromDxfFileName(autocadAHU.DxfFileName);
              string handle = ACADUtils.FindBlockByName(blockName);
              if (!autocadAHU.DxfBlockCreatedOnce)
              {
                string customerName = string.Empty;
                if (autocadAHU.CustomerData != null)
                {
                  customerName = autocadAHU.CustomerData.ApplicationName;
                }
                handle = ACADUtils.InsertDxfBlock(autocadAHU.GetApplicationTempFilePath(autocadAHU.DxfFileName, customerName), blockName);
              }

              if (AcadHandlesList.IsRealAcadHandle(handle))
              {
                // This reference sits at the origin and is never appended to the database. It
                // exists only in the preview and in createdEntities.
                BlockReference block = new BlockReference(new Point3d(), ACADUtils.GetObjectId(handle));
                block_m = block.BlockTransform;
                entity = block;
                graphicsPreview.AddEntity(entity);
                createdEntities.Add(entity);

                // BlockId is the block definition, so the AHU now holds the definition's handle,
                // and the flag stops later redraws from inserting the DXF again.
                autocadAHU.Handle = block.BlockId.Handle.ToString();
                autocadAHU.DxfBlockCreatedOnce = true;
              }
            }

            // in the case we have any entity and space, to preview 
            if (entity != null && acBlkTblRec != null)
            {
              // Without CustomerData the arrows keep the default system colours.
              List<Entity> aeList = CreateAirflowArrows(block_m, autocadAHU.CustomerData?.SupplySystemColor, autocadAHU.CustomerData?.OutdoorSystemColor, autocadAHU.CustomerData?.ExtractSystemColor, autocadAHU.CustomerData?.ExhaustSystemColor);
              foreach (Entity arrow in aeList)
              {
                createdEntities.Add(arrow);
                acBlkTblRec.AppendEntity(arrow);
                tr.AddNewlyCreatedDBObject(arrow, true);
                graphicsPreview.AddEntity(arrow);
              }

              // Looks along negative Y, fits everything into view, then applies a 0.8 zoom factor.
              graphicsPreview.SetView(new System.Windows.Media.Media3D.Vector3D(0, -1, 0));
              graphicsPreview.ZoomExtents();
              graphicsPreview.ZoomView(0.8);
            }

            tr.Commit();
          }
        }
        // Refreshes even when no entity was found, so the preview then shows the erased, empty
        // view.
        graphicsPreview.RefreshView();
      }
    }

    /// <summary>
    /// Builds one arrow per connection of the current AHU and returns an empty list when there is
    /// no AHU.
    /// </summary>
    private List<Entity> CreateAirflowArrows(Matrix3d block_m, Color? supplySystem, Color? outdoorSystem, Color? extractSystem, Color? exhaustSystem)
    {
      var entityList = new List<Entity>();

      if (ahu == null)
      {
        return entityList;
      }

      double arrowLength = 500;
      // Each connection's position, direction and normal are recomputed in world coordinates from
      // the block's transform before its arrow is placed.
      Matrix3D m = ACADUtils.AcadMatrixToDotNetMatrix(block_m);
      foreach (BelviLixAhuConnection connection in ahu.Connections)
      {
        connection.UpdateWCS(m, false);
        // Starts from the default colour for the connection's system type. Only duct connections
        // of types ODA, SUP, ETA or EHA can take a customer colour. For example, a SUP duct
        // connection with supplySystem null keeps the default.
        Color color = MagiDefines.GetSystemColor(connection.GetSystemTypeEWA());

        // if this is a duct connection, check if user have selected own airflow system colors and use them instead
        if (connection.IsDuctConnection())
        {
          switch (connection.GetSystemTypeEWA())
          {
            case MagiDefines.EWA_SystemType.ODA:
              color = (Color)(outdoorSystem != null ? outdoorSystem : MagiDefines.GetSystemColor(connection.GetSystemTypeEWA()));
              break;
            case MagiDefines.EWA_SystemType.SUP:
              color = (Color)(supplySystem != null ? supplySystem : MagiDefines.GetSystemColor(connection.GetSystemTypeEWA()));
              break;
            case MagiDefines.EWA_SystemType.ETA:
              color = (Color)(extractSystem != null ? extractSystem : MagiDefines.GetSystemColor(connection.GetSystemTypeEWA()));
              break;
            case MagiDefines.EWA_SystemType.EHA:
              color = (Color)(exhaustSystem != null ? exhaustSystem : MagiDefines.GetSystemColor(connection.GetSystemTypeEWA()));
              break;
          }
        }
        // Arrow colours are given to AutoCAD as colour indexes, so the RGB value is converted
        // here.
        int aci = (int)ACADUtils.GetACADColorIndexFromRGB(color);
        // The final flag is true only when the flow goes into the unit and the AHU is not a
        // component.
        ACADUtils.CreateArrow(ref entityList, connection.Position, connection.Direction, connection.Normal, arrowLength, aci, connection.IsFlowInsideUnit() && !ahu.IsComponent);
      }

      return entityList;
    }
  }
}
