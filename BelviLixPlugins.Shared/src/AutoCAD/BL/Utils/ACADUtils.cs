/*
 * Static helpers that an AutoCAD plugin uses to work with the active drawing. They prompt the user
 * for points, distances and selections, and they create, insert, explode and erase entities and
 * blocks. They also move points and vectors between the UCS and WCS, and convert WPF Media3D
 * points, vectors and matrices to and from their AutoCAD Geometry counterparts. Objects travel
 * between calls as hexadecimal handle strings: the creating and finding methods return
 * Handle.ToString(), and GetObjectId parses that text back into an ObjectId. Two pieces of static
 * state link calls: the cursor point that Editor_PointMonitor records while MeasureDistance runs,
 * and the UCS matrix that InsertDxfBlock saves for RestoreCurrentCoordinateSystem. Most methods
 * that touch the database lock the active document and work inside a transaction, and many catch
 * exceptions and report failure as null, false, zero or an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Media3D;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsSystem;
using ACADMgdApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    /// <summary>
    /// Has only static members. Each call acts on whichever document the document manager reports
    /// as active at that moment, so results follow the active drawing rather than a stored
    /// reference.
    /// </summary>
    public class ACADUtils
    {
        /// <summary>
        /// Flag read by Editor_PointMonitor. MeasureDistance sets it to false before hooking the
        /// monitor, and while it is false every monitor event overwrites mTrackedPoint.
        /// </summary>
        private static Boolean mTrackPoint = false;
        /// <summary>
        /// The last raw cursor position reported by the point monitor, in WCS. MeasureDistance
        /// reads it after its distance prompt ends and uses it as the second end of the measured
        /// vector.
        /// </summary>
        private static Point3d mTrackedPoint = new Point3d();

        /// <summary>
        /// Null when the prompt is cancelled or fails.
        /// </summary>
        public static System.Windows.Media.Media3D.Point3D? AcquirePoint(string text)
        {
            try
            {
                Document acaddoc = ACADMgdApp.DocumentManager.MdiActiveDocument;
                PromptPointOptions promptPointOptions = new PromptPointOptions("");
                // The leading newline starts the prompt on a fresh command-line line instead of
                // appending it to earlier output.
                promptPointOptions.Message = "\n" + text;
                PromptPointResult result = acaddoc.Editor.GetPoint(promptPointOptions);
                // Any status other than OK, such as Cancel or None, skips the return and reaches
                // null. GetPoint reports the picked point in the current UCS, and it is copied
                // into a WPF Point3D with no conversion to WCS.
                if (result.Status == PromptStatus.OK)
                    return new System.Windows.Media.Media3D.Point3D(result.Value.X, result.Value.Y, result.Value.Z);
            }
            catch (System.Exception ex)
            {
                var exx = new ApplicationException(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Places a reference to the block definition named by blockHandle into model space at
        /// insertPos and returns the new reference's handle string. blockHandle must be the handle
        /// of a block table record, such as the one FindBlockByName or InsertDxfBlock returns.
        /// Nothing is caught here, so any failure reaches the caller.
        /// </summary>
        public static string InsertBlockToDrawing(Autodesk.AutoCAD.Geometry.Point3d insertPos, string blockHandle)
        {
            // An unknown handle resolves to a null ObjectId here rather than throwing.
            ObjectId blockRefId = GetObjectId(blockHandle);
            Database db = ACADMgdApp.DocumentManager.MdiActiveDocument.Database;

            // Code running in application context, such as a modeless window, must hold this lock
            // before writing to the document. Inside a command, taking the lock does no harm.
            using (DocumentLock docLock =
                ACADMgdApp.DocumentManager.MdiActiveDocument.LockDocument())
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    // ObjectId.GetObject opens the object through the top transaction, which is
                    // the one just started. The block table is only read, to look up the model
                    // space record.
                    BlockTable blkTab =
                        db.BlockTableId.GetObject(OpenMode.ForRead) as BlockTable;

                    // Model space is opened for write because the new reference is appended to it.
                    BlockTableRecord blkTabRec =
                        blkTab[BlockTableRecord.ModelSpace].GetObject(
                          OpenMode.ForWrite) as BlockTableRecord;

                    // Create reference to the block being inserted
                    BlockReference blkRef = new BlockReference(insertPos, blockRefId);
                    // AppendEntity gives the reference its owner and handle.
                    // AddNewlyCreatedDBObject then makes the transaction responsible for it, so
                    // the commit keeps it, while an abort would discard it.
                    blkTabRec.AppendEntity(blkRef);
                    trans.AddNewlyCreatedDBObject(blkRef, true);
                    trans.Commit();

                    // The handle was assigned when the entity was appended, so it can still be
                    // read after the commit. It is hexadecimal text, the form GetObjectId parses.
                    return blkRef.Handle.ToString();
                }
            }
        }

        /// <summary>
        /// Same prompt as AcquirePoint, but it keeps AutoCAD's Point3d so that MeasureDistance can
        /// feed the result straight into a distance prompt as its base point.
        /// </summary>
        private static bool AcquirePoint3d(string text, out Autodesk.AutoCAD.Geometry.Point3d point)
        {
            try
            {
                Document acaddoc = ACADMgdApp.DocumentManager.MdiActiveDocument;
                PromptPointOptions promptPointOptions = new PromptPointOptions("");
                promptPointOptions.Message = "\n" + text;
                PromptPointResult result = acaddoc.Editor.GetPoint(promptPointOptions);
                if (result.Status == PromptStatus.OK)
                {
                    // The value is in UCS coordinates, as GetPoint returns it.
                    point = result.Value;
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                var exx = new ApplicationException(ex.Message);
            }
            // On cancel, another non-OK status or an exception, the out value is set to the origin
            // because C# requires out parameters to be assigned on every path. Callers must check
            // the returned bool, because the origin cannot be told apart from a real pick there.
            point = Autodesk.AutoCAD.Geometry.Point3d.Origin;
            return false;
        }

        /// <summary>
        /// Asks for a distance, which the user may type or show with two picks, and returns it. The
        /// result's Value is returned without looking at its Status. Zero comes back only when an
        /// exception is thrown.
        /// </summary>
        public static double GetDistance(string text)
        {
            try
            {
                Document acaddoc = ACADMgdApp.DocumentManager.MdiActiveDocument;
                // The newline after the text puts the input on the next command-line line.
                PromptDistanceOptions promptDistanceOptions = new PromptDistanceOptions(text + "\n");
                // Adds a keyword with a carriage return as its global name and empty local and
                // display names; it is hidden (false) and enabled (true), so the prompt accepts it
                // without showing it.
                promptDistanceOptions.Keywords.Add("\r", "", "", false, true);
                PromptDoubleResult result = acaddoc.Editor.GetDistance(promptDistanceOptions);
                // Two Escape characters are queued to the command line after the prompt. Because
                // SendStringToExecute runs once AutoCAD is idle, they end the calling command
                // after this method returns, not at this point.
                CancelCommand();
                return result.Value;
            }
            catch (System.Exception ex)
            {
                var exx = new ApplicationException(ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Point monitor callback that fires as the cursor moves during any prompt. While the flag
        /// is false it stores the raw cursor position, taken before object snaps, as reported in
        /// WCS.
        /// </summary>
        public static void Editor_PointMonitor(object sender, Autodesk.AutoCAD.EditorInput.PointMonitorEventArgs e)
        {
            if (!mTrackPoint)
            {
                mTrackedPoint = e.Context.RawPoint;
                mTrackPoint = false;
            }
        }

        /// <summary>
        /// Calculate distance from given startpoint to picked distance 
        /// 
        /// </summary>
        /// <param name="text"></param>
        /// <param name="startPoint"></param>
        /// <param name="vector"></param>
        /// <returns></returns>
        public static Boolean MeasureDistance(string text, ref System.Windows.Media.Media3D.Point3D startPoint, ref System.Windows.Media.Media3D.Vector3D vector)
        {

            // Measures from a picked base point toward where the cursor was when the following
            // distance prompt ended. The first point comes from AcquirePoint3d, and the second
            // prompt draws a rubber band from it. The returned vector is built from the monitor's
            // last cursor position, not from the distance value the prompt returns. startPoint and
            // vector are written only on success; whenever the result is false, the calling
            // command is cancelled.
            Document acaddoc = ACADMgdApp.DocumentManager.MdiActiveDocument;
            Boolean retVal = true;

            try
            {

                // The reset comes before the handler is hooked, so every monitor event during both
                // prompts updates mTrackedPoint. The handler is removed after the try block, which
                // is reached on the normal path and after a caught exception.
                mTrackPoint = false;
                acaddoc.Editor.PointMonitor += new PointMonitorEventHandler(Editor_PointMonitor);

                Autodesk.AutoCAD.Geometry.Point3d point;
                retVal = AcquirePoint3d(text, out point);

                if (retVal)
                {
                    // Z is forced to 0 so the base point lies in the UCS XY plane. The tracked
                    // point keeps its own Z, so the vector's Z equals the tracked point's UCS Z.
                    point = new Autodesk.AutoCAD.Geometry.Point3d(point.X, point.Y, 0);

                    PromptDistanceOptions promptDistanceOptions = new PromptDistanceOptions("");
                    // The base point with UseBasePoint makes AutoCAD draw a rubber band from the
                    // first pick while the user shows the distance.
                    promptDistanceOptions.BasePoint = point;
                    promptDistanceOptions.UseBasePoint = true;
                    promptDistanceOptions.Keywords.Add("\r", "", "", false, true);

                    PromptDoubleResult result = acaddoc.Editor.GetDistance(promptDistanceOptions);

                    // A Keyword status is accepted just like OK, and result.Value is not used in
                    // either case; only the tracked cursor point matters.
                    if (result.Status == PromptStatus.OK || result.Status == PromptStatus.Keyword)
                    {
                        Boolean orthModeOn = false;
                        // The monitor stores WCS, while the base point from GetPoint is in UCS.
                        // Applying the inverse UCS matrix brings the tracked point into the UCS,
                        // so both ends of the vector use one system.
                        Autodesk.AutoCAD.Geometry.Point3d point2 = mTrackedPoint.TransformBy(ACADMgdApp.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem.Inverse());

                        orthModeOn = IsOrthModeOn();
                        // For example, a base point of (0,0,0) and a tracked UCS point of (3,10,2)
                        // give the vector (3,10,2).
                        System.Windows.Media.Media3D.Vector3D vect = new System.Windows.Media.Media3D.Vector3D(point2.X - point.X, point2.Y - point.Y, point2.Z - point.Z);

                        // With ORTHOMODE on, the smaller of the X and Y offsets is set to zero.
                        // For (3,10,2), x = 3 < y = 10, so X becomes 0 and the vector is (0,10,2).
                        // Equal offsets zero neither component, and Z is never changed.
                        if (orthModeOn)
                        {
                            double x = (new Autodesk.AutoCAD.Geometry.Vector2d(point2.X - point.X, 0)).Length;
                            double y = (new Autodesk.AutoCAD.Geometry.Vector2d(0, point2.Y - point.Y)).Length;
                            if (x < y) vect.X = 0;
                            else if (y < x) vect.Y = 0;
                        }

                        vector = vect;
                        // The start point returned is the flattened UCS base point converted to
                        // the WPF type, matching the coordinate system of the vector.
                        startPoint = AcadPointToDotNetPoint(point);
                        retVal = true;
                    }
                    else
                    {
                        retVal = false;
                    }
                }
            }
            catch (System.Exception ex)
            {
                var exx = new ApplicationException(ex.Message);
            }

            // A new delegate over the same static method compares equal to the one that was added,
            // so this line does remove the subscription.
            acaddoc.Editor.PointMonitor -= new PointMonitorEventHandler(Editor_PointMonitor);
            // Escape is queued only when the measurement did not succeed, which ends the command
            // that called it.
            if (!retVal)
            {
                CancelCommand();
            }
            return retVal;
        }

        /// <summary>
        /// Euclidean distance between the two points. For example, (0,0,0) and (3,4,0) give sqrt(9
        /// + 16) = 5.
        /// </summary>
        public static double CalculateDistance(System.Windows.Media.Media3D.Point3D point1, System.Windows.Media.Media3D.Point3D point2)
        {
            return Math.Sqrt(Math.Pow(Math.Abs(point1.X - point2.X), 2) + Math.Pow(Math.Abs(point1.Y - point2.Y), 2) + Math.Pow(Math.Abs(point1.Z - point2.Z), 2));
        }

        /// <summary>
        /// Prompts for a selection and returns the hexadecimal handles of the selected entities,
        /// while retVal reports how the prompt ended. bSingleOnly sets both SingleOnly and
        /// SinglePickInSpace, which limits the prompt to a single selection.
        /// </summary>
        public static AcadHandlesList SelectObjects(string prompt, ref SelectObjectsRetVal retVal, Boolean bSingleOnly)
        {
            // Created before the prompt, so an empty list, never null, comes back on cancel, error
            // or exception.
            AcadHandlesList outObjectList = new AcadHandlesList();

            try
            {
                Document doc = ACADMgdApp.DocumentManager.MdiActiveDocument;

                using (DocumentLock docLock = doc.LockDocument())
                {
                    // The transaction is used only to read the selected objects and is never
                    // committed. Disposing it ends it without changes.
                    using (Transaction action = doc.TransactionManager.StartTransaction())
                    {
                        try
                        {

                            PromptSelectionOptions pso = new PromptSelectionOptions();
                            pso.SingleOnly = bSingleOnly;
                            pso.SinglePickInSpace = bSingleOnly;

                            pso.MessageForAdding = prompt;

                            // Finally ask the user to select the objects

                            PromptSelectionResult res = doc.Editor.GetSelection(pso);

                            // Status mapping: OK fills the list and reports OK, Cancel and Error
                            // report those values, and any other status also reports OK with an
                            // empty list.
                            if (res.Status == PromptStatus.OK)
                            {
                                SelectionSet set = res.Value;
                                foreach (SelectedObject id in set)
                                {
                                    // Only objects that open as Entity add a handle; anything else
                                    // is skipped without a message.
                                    if (id != null)
                                    {
                                        var ent = action.GetObject(id.ObjectId, OpenMode.ForRead) as Entity;
                                        if (ent != null)
                                        {
                                            outObjectList.Add(ent.Handle.ToString());
                                        }
                                    }
                                }
                                retVal = SelectObjectsRetVal.OK;
                            }
                            else if (res.Status == PromptStatus.Cancel)
                                retVal = SelectObjectsRetVal.Cancelled;
                            else if (res.Status == PromptStatus.Error)
                                retVal = SelectObjectsRetVal.Error;
                            else
                                retVal = SelectObjectsRetVal.OK;
                        }
                        catch (System.Exception ex)
                        {
                            // The read transaction is aborted, and the exception goes no further.
                            // retVal keeps whatever value the caller passed in, and the handles
                            // gathered so far are still returned.
                            action.Abort();
                            var exx = new ApplicationException(ex.Message);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                var exx = new ApplicationException(ex.Message);
            }

            return outObjectList;
        }

        /// <summary>
        /// Queues two Escape characters to the active document's command line, without activating
        /// the document or echoing them. They run once AutoCAD is idle, so the cancel takes effect
        /// after the calling code returns, not during this call.
        /// </summary>
        public static void CancelCommand()
        {
            ACADMgdApp.DocumentManager.MdiActiveDocument.SendStringToExecute("\x1b" + "\x1b", false, false, false);
        }

        /// <summary>
        /// Add line to model space
        /// </summary>
        /// <param name="startPoint"></param>
        /// <param name="endPoint"></param>
        /// <returns>Handle</returns>

        public static string AddLine(System.Windows.Media.Media3D.Point3D startPoint, System.Windows.Media.Media3D.Point3D endPoint)
        {
            // The endpoints are taken as UCS coordinates: the line is built from them as given and
            // then moved into WCS by the current UCS matrix. Any failure returns the empty string
            // instead of a handle.
            try
            {
                Document doc = ACADMgdApp.DocumentManager.MdiActiveDocument;

                using (DocumentLock docLock = doc.LockDocument())
                {
                    using (Transaction tr = doc.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            // Open Block table for read
                            BlockTable bt;
                            bt = tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead) as BlockTable;

                            // Open model space block table record for write
                            BlockTableRecord btr;
                            btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                            Line lineEntity = new Line(new Autodesk.AutoCAD.Geometry.Point3d(startPoint.X, startPoint.Y, startPoint.Z), new Autodesk.AutoCAD.Geometry.Point3d(endPoint.X, endPoint.Y, endPoint.Z));
                            // For example, with the UCS origin at (10,0,0) and axes aligned with
                            // the WCS, endpoints (0,0,0) and (5,0,0) become a line from (10,0,0)
                            // to (15,0,0) in the drawing.
                            lineEntity.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                            // AppendEntity returns the id whose handle is read once the line has
                            // been committed.
                            ObjectId oid = btr.AppendEntity(lineEntity);
                            tr.AddNewlyCreatedDBObject(lineEntity, true);
                            tr.Commit();

                            return oid.Handle.ToString();
                        }
                        catch (System.Exception ex)
                        {
                            tr.Abort();
                            var exx = new ApplicationException(ex.Message);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                var exx = new ApplicationException(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Builds a 3D arrow from two solids, a cylinder shaft and a cone head, and appends them to
        /// entities. They are not added to any database, so the caller must add or dispose them.
        /// The solids' axis is turned onto arrow_direction, and arrow_normal fixes their rotation
        /// around that axis. Sizes are fractions of length, and color is an AutoCAD color index.
        /// </summary>
        public static void CreateArrow(ref List<Entity> entities, Point3D start_pt, Vector3D arrow_direction, Vector3D arrow_normal
                                        , double length, int color, Boolean mirror)
        {
            // calculate parameter
            double head_height = length / 5.0;
            // For length 10: the head height and base radius are both 2, the shaft length is 10 -
            // 4 = 6, and the shaft radius is 2/3.
            double head_width = head_height;
            double line_length = length - (head_height * 2.0);
            double rad = head_width / 3.0;

            // prepare
            Point3D p = start_pt;
            // With mirror set, p moves to the far end and the direction flips, so the arrow is
            // built from the far end back toward start_pt. Otherwise p sits two head heights along
            // the direction. For length 10, mirrored p = start + 10·dir, and unmirrored p = start
            // + 4·dir.
            if (mirror)
            {
                p = p + arrow_direction * length;
                arrow_direction = -arrow_direction;
            }
            else
            {
                p = p + arrow_direction * (head_height * 2.0);
            }
            Solid3d arrow_head = new Solid3d();
            Solid3d arrow_line = new Solid3d();

            // Build components
            arrow_head.CreateFrustum(head_height, head_width, head_width, 0.0);
            // CreateFrustum builds a solid centred on the origin with its axis along Z. The head's
            // zero top radius makes it a cone, and the shaft's equal radii make it a cylinder.
            arrow_line.CreateFrustum(line_length, rad, rad, rad);

            // Set colors
            arrow_line.ColorIndex = color;
            arrow_head.ColorIndex = color;

            // Set transformation
            arrow_line.TransformBy(dotNetMatrixToAcadMatrix(AlignCoordinateSystem(new Point3D(), new Vector3D(0, 0, 1), new Vector3D(1, 0, 0), MovePointByVector(p, arrow_direction * (line_length / 2.0)), arrow_direction, arrow_normal)));
            // The head is centred at the shaft's far end, and its narrow top follows +Z and so
            // points along arrow_direction. For length 10 unmirrored, it spans 9 to 11 from
            // start_pt.
            arrow_head.TransformBy(dotNetMatrixToAcadMatrix(AlignCoordinateSystem(new Point3D(), new Vector3D(0, 0, 1), new Vector3D(1, 0, 0), MovePointByVector(p, arrow_direction * line_length), arrow_direction, arrow_normal)));

            // Add solids to entities
            entities.Add(arrow_line);
            entities.Add(arrow_head);
        }

        /// <summary>
        /// Inserts dxf block to drawing under the given block name
        /// </summary>
        /// <param name="DxfFileName"></param>
        /// <param name="BlockName">in</param>
        /// <returns>Handle or empty if failed</returns>
        public static string InsertDxfBlock(string DxfFileName, string BlockName)
        {
            // The current UCS is stored in the shared field and written back before returning. The
            // early return for a missing file happens before anything has changed it.
            // RestoreCurrentCoordinateSystem can reapply the same saved matrix later.
            mSavedUCS = ACADMgdApp.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem;

            string ret_handle = "";

            if (File.Exists(DxfFileName) == false)
            {
                return string.Empty;
            }
            try
            {
                // The DXF is read into a separate, newly created database that is disposed when
                // the using block ends. DxfIn writes its log as InsertDxfBlock.log in the temp
                // folder.
                Database outdb = ACADMgdApp.DocumentManager.MdiActiveDocument.Database;

                //Create a temporary database to read the block
                using (Autodesk.AutoCAD.DatabaseServices.Database sourceDatabase = new Autodesk.AutoCAD.DatabaseServices.Database(false, false))
                {
                    // Read the file into the temp database
                    sourceDatabase.DxfIn(DxfFileName, Path.GetTempPath() + "\\InsertDxfBlock.log");

                    //Copy the block from the temp database to the destination database
                    ObjectId outId = outdb.Insert(BlockName, sourceDatabase, true);

                    // Database.Insert with a block name copies the whole source database into a
                    // new block definition called BlockName and returns the id of its block table
                    // record. Passing true keeps the source database intact. A null or invalid id
                    // leaves the empty string as the result.
                    if (!outId.IsNull && outId.IsValid)
                    {
                        ret_handle = outId.Handle.ToString();
                    }
                }
            }
            catch (System.Exception ex)
            {
                ApplicationException exa = new ApplicationException(ex.Message);
            }
            // The UCS is restored from the saved copy whether the insert succeeded or threw.
            ACADMgdApp.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem = mSavedUCS;
            return ret_handle;
        }

        public static string GetSafeBlockNameFromDxfFileName(string dxf_file_name)
        {
            // GetSymbolNameFromPathName takes the file name without the given extension.
            // RepairSymbolName then replaces characters that are not allowed in symbol names, with
            // false also ruling out the vertical bar.
            string block_name = SymbolUtilityServices.GetSymbolNameFromPathName(dxf_file_name, "dxf");
            block_name = SymbolUtilityServices.RepairSymbolName(block_name, false);
            return block_name;
        }

        /// <summary>
        /// Find block by name which must present in document's block table
        /// </summary>
        /// <param name="BlockName">in</param>
        /// <returns>Found handle string or empty</returns>
        public static string FindBlockByName(string BlockName)
        {
            string blockHandle = string.Empty;
            Autodesk.AutoCAD.DatabaseServices.Database db = ACADMgdApp.DocumentManager.MdiActiveDocument.Database;
            BlockTable bt;
            using (DocumentLock docLock = ACADMgdApp.DocumentManager.MdiActiveDocument.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // The extra arguments skip erased objects and open even on locked layers.
                        // Everything here is read-only.
                        bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false, true) as BlockTable;
                        if (bt != null && bt.Has(BlockName))
                        {
                            BlockTableRecord btr = tr.GetObject(bt[BlockName], OpenMode.ForRead, false, true) as BlockTableRecord;
                            if (btr != null)
                            {
                                // This is the handle of the block definition, the form
                                // InsertBlockToDrawing expects.
                                blockHandle = btr.Handle.ToString();
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        var exx = new ApplicationException(ex.Message);
                    }
                    finally
                    {
                        // The transaction only read data, so aborting it in finally ends it on
                        // every path without changes.
                        tr.Abort();
                    }
                }
            }
            return blockHandle;
        }

        /// <summary>
        /// Measures a block definition by creating a temporary reference at the origin, with
        /// default scale and rotation, that is never added to the database. On success, ext_min and
        /// ext_max receive its WCS bounding box and true is returned; otherwise they stay as the
        /// caller passed them.
        /// </summary>
        public static Boolean GetBlockExtentsBlockByName(string BlockName, ref System.Windows.Media.Media3D.Point3D ext_min, ref System.Windows.Media.Media3D.Point3D ext_max)
        {
            Boolean retVal = false;
            Autodesk.AutoCAD.DatabaseServices.Database db = ACADMgdApp.DocumentManager.MdiActiveDocument.Database;
            BlockTable bt;
            using (DocumentLock docLock = ACADMgdApp.DocumentManager.MdiActiveDocument.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false, true) as BlockTable;
                        if (bt != null && bt.Has(BlockName))
                        {
                            BlockTableRecord block = tr.GetObject(bt[BlockName], OpenMode.ForRead, false, true) as BlockTableRecord;
                            if (block != null)
                            {
                                BlockReference blkRef = new BlockReference(new Point3d(0, 0, 0), block.Id);

                                if (blkRef != null)
                                {
                                    // Bounds is checked first because GeometricExtents throws when
                                    // the reference has no extents, for example when its block is
                                    // empty.
                                    if (blkRef.Bounds.HasValue)
                                    {
                                        Autodesk.AutoCAD.DatabaseServices.Extents3d ext = blkRef.GeometricExtents;
                                        ext_min = new Point3D(ext.MinPoint.X, ext.MinPoint.Y, ext.MinPoint.Z);
                                        ext_max = new Point3D(ext.MaxPoint.X, ext.MaxPoint.Y, ext.MaxPoint.Z);
                                        retVal = true;
                                    }
                                    // The temporary reference belongs to no database or
                                    // transaction, so it is disposed here.
                                    blkRef.Dispose();
                                    blkRef = null;
                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        var exx = new ApplicationException(ex.Message);
                    }
                    finally
                    {
                        tr.Abort();
                    }
                }
            }
            return retVal;

        }
        /// <summary>
        /// Returns the name of the block definition that the referenced block reference points to.
        /// The empty string comes back when the handle does not resolve or names something other
        /// than a block reference.
        /// </summary>
        public static string GetBlockNameByBlockReferenceHandle(string block_reference_handle)
        {
            string block_name = string.Empty;
            using (DocumentLock docLock = ACADMgdApp.DocumentManager.MdiActiveDocument.LockDocument())
            {
                using (Transaction tr = ACADMgdApp.DocumentManager.MdiActiveDocument.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // TransactionManager.GetObject opens the object through the top
                        // transaction, which is tr.
                        BlockReference br = ACADMgdApp.DocumentManager.MdiActiveDocument.TransactionManager.GetObject(GetObjectId(block_reference_handle), OpenMode.ForRead) as BlockReference;
                        if (br != null)
                        {
                            block_name = br.Name;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        var exx = new ApplicationException(ex.Message);
                    }
                    finally
                    {
                        tr.Abort();
                    }

                }
            }
            return block_name;
        }
        /// <summary>
        /// Runs the recursive explode in its own transaction and commits it. Unlike most writers
        /// here, it takes the database explicitly and does not lock the document, so any locking is
        /// left to the caller.
        /// </summary>
        public static void ExplodeBlock(Database db, ObjectId id, Boolean erase)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ExplodeBlock(tr, db, id, erase);
                tr.Commit();
            }
        }

        /// <summary>
        /// Nested block references created by the explode are caught through ObjectAppended and
        /// exploded recursively in the same transaction. The result is flattened to plain entities:
        /// the nested references are always erased, the original one only when erase is true.
        /// </summary>
        public static void ExplodeBlock(Transaction tr, Database db, ObjectId id, Boolean erase)
        {
            // get the block reference which is to be replaced
            BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
            // An id that does not open as a block reference ends the call without doing anything.
            if (br == null)
                return;
            // a collection to keep track of any objects that were
            // added to the database as a result of exploding
            ObjectIdCollection toExplode = new ObjectIdCollection();
            // we use this event to track what is being added
            // to the database
            ObjectEventHandler handler =
                delegate(object s, ObjectEventArgs e)
                {
                    // all new nested block references should be exploded
                    if (e.DBObject is BlockReference)
                        toExplode.Add(e.DBObject.ObjectId);
                };
            // add the event handler
            db.ObjectAppended += handler;
            // explode the block reference
            br.ExplodeToOwnerSpace();
            // and remove it
            db.ObjectAppended -= handler;
            // now recursively explode any added block references
            foreach (ObjectId nestedId in toExplode)
                ExplodeBlock(tr, db, nestedId, true);

            toExplode.Clear();
            // finally erase the original block reference if required
            if (erase)
            {
                // The reference was opened for read, so it must be upgraded before Erase and is
                // downgraded afterwards.
                br.UpgradeOpen();
                br.Erase();
                br.DowngradeOpen();
            }
        }

        /// <summary>
        /// Removes object according to the given handle string
        /// </summary>
        /// <param name="handle"></param>
        public static void RemoveObject(string handle)
        {
            // Erases the entity named by the handle and commits. An unknown handle, an object that
            // is not an Entity (the cast throws) or any other failure aborts the transaction and
            // returns without a message.
            try
            {
                ObjectId id = GetObjectId(handle);
                Document document = ACADMgdApp.DocumentManager.MdiActiveDocument;
                using (DocumentLock docLock = document.LockDocument())
                {
                    using (Transaction tr = document.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            Entity entity = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                            entity.Erase();
                            tr.Commit();
                        }
                        catch (System.Exception ex)
                        {
                            tr.Abort();
                            var exx = new ApplicationException(ex.Message);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                var exx = new ApplicationException(ex.Message);
            }
        }

        /// <summary>
        /// Gets AutoCAD object id from string representation of handle
        /// </summary>
        /// <param name="handleStr"></param>
        /// <returns></returns>
        public static ObjectId GetObjectId(string handleStr)
        {
            Document document = ACADMgdApp.DocumentManager.MdiActiveDocument;
            // The handle is parsed as hexadecimal, so "1A3" becomes 419. Parsing happens outside
            // the try, so text that is not valid hexadecimal throws to the caller.
            long handleLong = Convert.ToInt64(handleStr, 16);
            Handle handle = new Handle(handleLong);
            ObjectId eid = new ObjectId();
            try
            {


                // Passing false means no placeholder is created for a missing handle. A failed
                // lookup throws, and the catch turns that into the null ObjectId, which callers
                // can test with IsNull.
                eid = document.Database.GetObjectId(false, handle, 0);
            }
            catch (System.Exception ex)
            {
                return new ObjectId();
            }
            return eid;
        }


        public static Boolean IsOrthModeOn()
        {
            // ORTHOMODE is 0 when ortho is off, and any value above zero counts as on.
            object obj = ACADMgdApp.GetSystemVariable("ORTHOMODE");
            return (Convert.ToInt32(obj) > 0);

        }


        /// <summary>
        /// Gets AutodeskACAD color index from RGB color
        /// </summary>
        /// <param name="rgb_color"></param>
        /// <returns></returns>
        public static short GetACADColorIndexFromRGB(System.Windows.Media.Color rgb_color)
        {
            // Only R, G and B are copied, so the WPF colour's alpha is dropped. The resulting
            // AutoCAD colour's ColorIndex is returned.
            System.Drawing.Color draw_color = System.Drawing.Color.FromArgb(rgb_color.R, rgb_color.G, rgb_color.B);
            Autodesk.AutoCAD.Colors.Color cad_color = Autodesk.AutoCAD.Colors.Color.FromColor(draw_color);
            return cad_color.ColorIndex;
        }

        /// <summary>
        /// Gets RGB color from AutoCAD color index
        /// </summary>
        /// <param name="color_index"></param>
        /// <returns></returns>
        public static System.Windows.Media.Color GetRGBFromACADColorIndex(short color_index)
        {
            // Colour index values are read through their RGB equivalents.
            Autodesk.AutoCAD.Colors.Color acad_color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, color_index);
            // FromRgb produces a fully opaque colour.
            return System.Windows.Media.Color.FromRgb(acad_color.Red, acad_color.Green, acad_color.Blue);
        }

        ///<summary>
        ///Returns (viewport space) information of current active viewport.
        ///</summary>
        ///<param name="height">The height of the active viewport.</param>
        ///<param name="width">The width of the active viewport.</param>
        ///<param name="target">The target point of the active viewport</param>
        ///<param name="viewDir">The view direction of the active viewport.</param>
        ///<param name="viewTwist">The view twist of the active viewport (angle about view axis, positive anticlockwise).</param>
        ///<param name="getViewCenter">Not used.</param>
        public static bool GetActiveViewPortInfo(ref double height, ref double width, ref Autodesk.AutoCAD.Geometry.Point3d target, ref Autodesk.AutoCAD.Geometry.Vector3d viewDir, ref double viewTwist, Boolean getViewCenter)
        {
            Autodesk.AutoCAD.EditorInput.Editor eed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            // The viewport table reflects the view only as last written to the database. This call
            // writes the current tiled viewport settings there first, so the "*Active" record
            // matches the screen.
            eed.UpdateTiledViewportsInDatabase();

            Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;

            using (DocumentLock docLock = ACADMgdApp.DocumentManager.MdiActiveDocument.LockDocument())
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.ViewportTable viewportTable = (Autodesk.AutoCAD.DatabaseServices.ViewportTable)trans.GetObject(db.ViewportTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    // "*Active" names the current tiled viewport record in the viewport table.
                    Autodesk.AutoCAD.DatabaseServices.ViewportTableRecord viewportTableRecord = (Autodesk.AutoCAD.DatabaseServices.ViewportTableRecord)trans.GetObject(viewportTable["*Active"], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

                    height = viewportTableRecord.Height;
                    width = viewportTableRecord.Width;
                    target = viewportTableRecord.Target;
                    viewDir = viewportTableRecord.ViewDirection;
                    viewTwist = viewportTableRecord.ViewTwist;
                    // Only read access was needed, so the transaction is aborted rather than
                    // committed.
                    trans.Abort();
                }
            }
            // The result is true whenever no exception escapes; failures surface as exceptions
            // instead.
            return true;
        }

        /// <summary>
        /// Transforms point in UCS to Acad world coordinate system
        /// U axis proceeds from AutoCAD X axis
        /// V axis proceeds from AutoCAD Y axis
        /// N axis proceeds from AutoCAD Z axis
        /// </summary>
        /// <param name="pointToTransform"></param>
        /// <returns></returns>
        public static System.Windows.Media.Media3D.Point3D TransformPointToWCS(System.Windows.Media.Media3D.Point3D pointToTransform)
        {
            // Aligning the WCS origin and axes onto the UCS origin and axes gives the same mapping
            // as the UCS matrix, so this matches TransformByUCSNoInverse. For example, with the
            // UCS origin at (10,0,0) and axes aligned with the WCS, (1,2,0) becomes (11,2,0).
            Autodesk.AutoCAD.Geometry.Point3d point = dotNetPointToAcadPoint(pointToTransform);
            Autodesk.AutoCAD.ApplicationServices.Document doc = ACADMgdApp.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.EditorInput.Editor editor = doc.Editor;
            Autodesk.AutoCAD.Geometry.Point3d retpoint = new Autodesk.AutoCAD.Geometry.Point3d();
            Autodesk.AutoCAD.Geometry.Matrix3d matrix = new Autodesk.AutoCAD.Geometry.Matrix3d();
            Autodesk.AutoCAD.Geometry.Matrix3d ucs = editor.CurrentUserCoordinateSystem;
            Autodesk.AutoCAD.Geometry.CoordinateSystem3d ucsSystem = ucs.CoordinateSystem3d;

            matrix = Autodesk.AutoCAD.Geometry.Matrix3d.AlignCoordinateSystem(
                 Autodesk.AutoCAD.Geometry.Point3d.Origin,
                 Autodesk.AutoCAD.Geometry.Vector3d.XAxis,
                 Autodesk.AutoCAD.Geometry.Vector3d.YAxis,
                 Autodesk.AutoCAD.Geometry.Vector3d.ZAxis,
                 ucsSystem.Origin,
                 ucsSystem.Xaxis,
                 ucsSystem.Yaxis,
                 ucsSystem.Zaxis);

            retpoint = point.TransformBy(matrix);

            return AcadPointToDotNetPoint(retpoint);
        }

        /// <summary>
        /// Transforms point in UCS to Acad world coordinate system
        /// U axis proceeds from AutoCAD X axis
        /// V axis proceeds from AutoCAD Y axis
        /// N axis proceeds from AutoCAD Z axis
        /// </summary>
        /// <param name="pointToTransform"></param>
        /// <returns></returns>
        public static Autodesk.AutoCAD.Geometry.Point3d TransformPointToWCS(Autodesk.AutoCAD.Geometry.Point3d pointToTransform)
        {
            // Same mapping as the WPF overload, but for AutoCAD's Point3d with no type conversion.
            Autodesk.AutoCAD.Geometry.Point3d point = pointToTransform;
            Autodesk.AutoCAD.ApplicationServices.Document doc = ACADMgdApp.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.EditorInput.Editor editor = doc.Editor;
            Autodesk.AutoCAD.Geometry.Point3d retpoint = new Autodesk.AutoCAD.Geometry.Point3d();
            Autodesk.AutoCAD.Geometry.Matrix3d matrix = new Autodesk.AutoCAD.Geometry.Matrix3d();
            Autodesk.AutoCAD.Geometry.Matrix3d ucs = editor.CurrentUserCoordinateSystem;
            Autodesk.AutoCAD.Geometry.CoordinateSystem3d ucsSystem = ucs.CoordinateSystem3d;

            matrix = Autodesk.AutoCAD.Geometry.Matrix3d.AlignCoordinateSystem(
                 Autodesk.AutoCAD.Geometry.Point3d.Origin,
                 Autodesk.AutoCAD.Geometry.Vector3d.XAxis,
                 Autodesk.AutoCAD.Geometry.Vector3d.YAxis,
                 Autodesk.AutoCAD.Geometry.Vector3d.ZAxis,
                 ucsSystem.Origin,
                 ucsSystem.Xaxis,
                 ucsSystem.Yaxis,
                 ucsSystem.Zaxis);

            retpoint = point.TransformBy(matrix);

            return retpoint;
        }

        /// <summary>
        /// Transforms vector in UCS to Acad world coordinate system
        /// U axis proceeds from AutoCAD X axis
        /// V axis proceeds from AutoCAD Y axis
        /// N axis proceeds from AutoCAD Z axis
        /// </summary>
        /// <param name="vectorToTransForm"></param>
        /// <returns></returns>
        public static System.Windows.Media.Media3D.Vector3D TransformVectorToWCS(System.Windows.Media.Media3D.Vector3D vectorToTransForm)
        {
            // The UCS origin has no effect on a vector; only the axes rotate it. With a UCS turned
            // 90° about Z, (1,0,0) becomes (0,1,0).
            Autodesk.AutoCAD.Geometry.Vector3d vector = dotNetVectorToAcadVector(vectorToTransForm);
            Autodesk.AutoCAD.ApplicationServices.Document doc = ACADMgdApp.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.EditorInput.Editor editor = doc.Editor;
            Autodesk.AutoCAD.Geometry.Vector3d retvector = new Autodesk.AutoCAD.Geometry.Vector3d();
            Autodesk.AutoCAD.Geometry.Matrix3d matrix = new Autodesk.AutoCAD.Geometry.Matrix3d();
            Autodesk.AutoCAD.Geometry.Matrix3d ucs = editor.CurrentUserCoordinateSystem;
            Autodesk.AutoCAD.Geometry.CoordinateSystem3d ucsSystem = ucs.CoordinateSystem3d;

            matrix = Autodesk.AutoCAD.Geometry.Matrix3d.AlignCoordinateSystem(
                 Autodesk.AutoCAD.Geometry.Point3d.Origin,
                 Autodesk.AutoCAD.Geometry.Vector3d.XAxis,
                 Autodesk.AutoCAD.Geometry.Vector3d.YAxis,
                 Autodesk.AutoCAD.Geometry.Vector3d.ZAxis,
                 ucsSystem.Origin,
                 ucsSystem.Xaxis,
                 ucsSystem.Yaxis,
                 ucsSystem.Zaxis);

            retvector = vector.TransformBy(matrix);

            return AcadVectorToDotNetVector(retvector);
        }

        /// <summary>
        /// Transform current vector by ucs
        /// </summary>
        /// <param name="vector"></param>
        /// <returns></returns>
        public static System.Windows.Media.Media3D.Vector3D TransformByUCS(System.Windows.Media.Media3D.Vector3D vector)
        {
            // UCS to WCS for a vector, which gives the same result as TransformVectorToWCS.
            Autodesk.AutoCAD.Geometry.Vector3d my_vector = dotNetVectorToAcadVector(vector);

            my_vector = my_vector.TransformBy(ACADMgdApp.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem);

            return AcadVectorToDotNetVector(my_vector);
        }

        /// <summary>
        /// Transform current point by ucs
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public static System.Windows.Media.Media3D.Point3D TransformByUCSNoInverse(System.Windows.Media.Media3D.Point3D point)
        {
            // UCS to WCS, the opposite direction to the TransformByUCS overload for Point3D, which
            // applies the inverse.
            Autodesk.AutoCAD.Geometry.Point3d my_point = dotNetPointToAcadPoint(point);

            my_point = my_point.TransformBy(ACADMgdApp.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem);

            return AcadPointToDotNetPoint(my_point);
        }

        /// <summary>
        /// The UCS matrix written by InsertDxfBlock and reapplied by
        /// RestoreCurrentCoordinateSystem. It is shared by every caller.
        /// </summary>
        private static Autodesk.AutoCAD.Geometry.Matrix3d mSavedUCS = new Autodesk.AutoCAD.Geometry.Matrix3d();

        public static void RestoreCurrentCoordinateSystem()
        {
            // The saved matrix is applied only when its X axis differs from its Y or Z axis. A
            // degenerate matrix whose three axes are identical is not written to the editor.
            if (!mSavedUCS.CoordinateSystem3d.Xaxis.Equals(mSavedUCS.CoordinateSystem3d.Yaxis) || !mSavedUCS.CoordinateSystem3d.Xaxis.Equals(mSavedUCS.CoordinateSystem3d.Zaxis))
                ACADMgdApp.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem = mSavedUCS;
        }

        /// <summary>
        /// Transform current point by ucs -> take inverse of current ucs
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public static System.Windows.Media.Media3D.Point3D TransformByUCS(System.Windows.Media.Media3D.Point3D point)
        {
            Autodesk.AutoCAD.Geometry.Point3d my_point = dotNetPointToAcadPoint(point);

            // The inverse UCS matrix maps WCS to UCS. With the UCS origin at (10,0,0) and aligned
            // axes, (11,2,0) becomes (1,2,0).
            my_point = my_point.TransformBy(ACADMgdApp.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem.Inverse());

            return AcadPointToDotNetPoint(my_point);
        }

        /// <summary>
        /// This and the next three methods copy components between WPF Media3D and AutoCAD Geometry
        /// types, with no change of coordinate system.
        /// </summary>
        public static System.Windows.Media.Media3D.Point3D AcadPointToDotNetPoint(Autodesk.AutoCAD.Geometry.Point3d acadPoint)
        {
            return new System.Windows.Media.Media3D.Point3D(acadPoint.X, acadPoint.Y, acadPoint.Z);
        }

        public static Autodesk.AutoCAD.Geometry.Point3d dotNetPointToAcadPoint(System.Windows.Media.Media3D.Point3D dotNetPoint)
        {
            return new Autodesk.AutoCAD.Geometry.Point3d(dotNetPoint.X, dotNetPoint.Y, dotNetPoint.Z);
        }

        public static System.Windows.Media.Media3D.Vector3D AcadVectorToDotNetVector(Autodesk.AutoCAD.Geometry.Vector3d acadVector)
        {
            return new System.Windows.Media.Media3D.Vector3D(acadVector.X, acadVector.Y, acadVector.Z);
        }

        public static Autodesk.AutoCAD.Geometry.Vector3d dotNetVectorToAcadVector(System.Windows.Media.Media3D.Vector3D dotNetVector)
        {
            return new Autodesk.AutoCAD.Geometry.Vector3d(dotNetVector.X, dotNetVector.Y, dotNetVector.Z);
        }

        /// <summary>
        /// WPF's Matrix3D multiplies row vectors and stores translation in OffsetX/Y/Z of the last
        /// row, while AutoCAD's Matrix3d uses column vectors with translation in the last column,
        /// listed here row by row. The array is therefore the transpose, and WPF's M14..M34 become
        /// the bottom row.
        /// </summary>
        public static Autodesk.AutoCAD.Geometry.Matrix3d dotNetMatrixToAcadMatrix(System.Windows.Media.Media3D.Matrix3D m)
        {
            return new Autodesk.AutoCAD.Geometry.Matrix3d(new double[]{
            m.M11, m.M21, m.M31, m.OffsetX,
            m.M12, m.M22, m.M32, m.OffsetY,
            m.M13, m.M23, m.M33, m.OffsetZ,
            m.M14, m.M24, m.M34, m.M44}
            );
        }

        /// <summary>
        /// The reverse conversion is again a transpose. m is indexed [row, column], so the X
        /// translation at m[0,3] lands in OffsetX, and a round trip through both methods returns
        /// the original matrix.
        /// </summary>
        public static System.Windows.Media.Media3D.Matrix3D AcadMatrixToDotNetMatrix(Autodesk.AutoCAD.Geometry.Matrix3d m)
        {
            return new System.Windows.Media.Media3D.Matrix3D(
            m[0, 0], m[1, 0], m[2, 0], m[3, 0],
            m[0, 1], m[1, 1], m[2, 1], m[3, 1],
            m[0, 2], m[1, 2], m[2, 2], m[3, 2],
            m[0, 3], m[1, 3], m[2, 3], m[3, 3]);
        }

        public static System.Windows.Media.Media3D.Point3D RotateVectorByAngle(System.Windows.Media.Media3D.Vector3D angleFrom, System.Windows.Media.Media3D.Vector3D angleTo, System.Windows.Media.Media3D.Point3D rotateByAngle)
        {
            Autodesk.AutoCAD.Geometry.Vector2d vector1 = new Autodesk.AutoCAD.Geometry.Vector2d(angleFrom.X, angleFrom.Y);
            Autodesk.AutoCAD.Geometry.Vector2d vector2 = new Autodesk.AutoCAD.Geometry.Vector2d(angleTo.X, angleTo.Y);
            Autodesk.AutoCAD.Geometry.Vector2d vector3 = new Autodesk.AutoCAD.Geometry.Vector2d(rotateByAngle.X, rotateByAngle.Y);

            // The signed angle from the first vector to the second is taken in XY only, and the
            // point's XY is turned by it. Z is kept as it was.
            double angle = vector1.GetAngleTo(vector2);
            // GetAngleTo gives an unsigned angle, and the sign of the 2D cross product restores
            // its direction. From (0,1) to (1,0) the angle is π/2 and the cross product is 0·0 −
            // 1·1 = −1, so the rotation is −π/2 and the point (0,2,5) becomes (2,0,5).
            if (vector1.X * vector2.Y - vector1.Y * vector2.X < 0) angle = -angle;

            vector3 = vector3.RotateBy(angle);

            // Point3D is a struct, so the parameter is a local copy: the caller's point is
            // unchanged, and the rotated copy is returned.
            rotateByAngle.X = vector3.X;
            rotateByAngle.Y = vector3.Y;

            return rotateByAngle;
        }

        /// <summary>
        /// Returns the component of (point − surfacePoint1) perpendicular to the line through the
        /// two surface points, pointing from the line to the point. For p1 (0,0,0), p2 (2,0,0) and
        /// point (1,3,0): AB = (1,3,0), dot = 2, |DC|² = 4, so AB − 0.5·(2,0,0) = (0,3,0). Equal
        /// surface points give a zero LengthSquared and NaN components.
        /// </summary>
        public static System.Windows.Media.Media3D.Vector3D GetDistanceFromLineVector(System.Windows.Media.Media3D.Point3D point, System.Windows.Media.Media3D.Point3D surfacePoint1, System.Windows.Media.Media3D.Point3D surfacePoint2)
        {
            System.Windows.Media.Media3D.Vector3D vector_AB = new System.Windows.Media.Media3D.Vector3D(point.X - surfacePoint1.X, point.Y - surfacePoint1.Y, point.Z - surfacePoint1.Z);
            System.Windows.Media.Media3D.Vector3D vector_DC = new System.Windows.Media.Media3D.Vector3D(surfacePoint2.X - surfacePoint1.X, surfacePoint2.Y - surfacePoint1.Y, surfacePoint2.Z - surfacePoint1.Z);
            double d_dot = System.Windows.Media.Media3D.Vector3D.DotProduct(vector_AB, vector_DC);
            System.Windows.Media.Media3D.Vector3D vector_dist = vector_AB - (d_dot / vector_DC.LengthSquared) * vector_DC;

            return vector_dist;
        }

        /// <summary>
        /// Rotates the XY part counterclockwise by angle in radians and keeps Z. For example,
        /// (1,0,7) rotated by π/2 becomes (0,1,7).
        /// </summary>
        public static System.Windows.Media.Media3D.Vector3D RotateVector(System.Windows.Media.Media3D.Vector3D vector, double angle)
        {
            Autodesk.AutoCAD.Geometry.Vector2d temp_vector = new Autodesk.AutoCAD.Geometry.Vector2d(vector.X, vector.Y);
            Autodesk.AutoCAD.Geometry.Vector2d retVector = temp_vector.RotateBy(angle);
            vector.X = retVector.X;
            vector.Y = retVector.Y;

            return vector;
        }

        /// <summary>
        /// Rotates about the axis through the origin by the right-hand rule, then copies all three
        /// components into the returned copy.
        /// </summary>
        public static System.Windows.Media.Media3D.Vector3D RotateVector(System.Windows.Media.Media3D.Vector3D vector, double angle, System.Windows.Media.Media3D.Vector3D axis)
        {
            Autodesk.AutoCAD.Geometry.Vector3d temp_vector = new Autodesk.AutoCAD.Geometry.Vector3d(vector.X, vector.Y, vector.Z);
            Autodesk.AutoCAD.Geometry.Vector3d temp_axis = new Autodesk.AutoCAD.Geometry.Vector3d(axis.X, axis.Y, axis.Z);
            Autodesk.AutoCAD.Geometry.Vector3d retVector = temp_vector.RotateBy(angle, temp_axis);
            vector.X = retVector.X;
            vector.Y = retVector.Y;
            vector.Z = retVector.Z;

            return vector;
        }

        /// <summary>
        /// Returns the unsigned angle in radians, from 0 to π, so (1,0,0) and (0,−1,0) give π/2
        /// whatever the turn direction. RotateVectorByAngle shows how the sign can be recovered.
        /// </summary>
        public static double GetAngle(System.Windows.Media.Media3D.Vector3D vector1, System.Windows.Media.Media3D.Vector3D vector2)
        {
            Autodesk.AutoCAD.Geometry.Vector3d my_vector1 = new Autodesk.AutoCAD.Geometry.Vector3d(vector1.X, vector1.Y, vector1.Z);
            Autodesk.AutoCAD.Geometry.Vector3d my_vector2 = new Autodesk.AutoCAD.Geometry.Vector3d(vector2.X, vector2.Y, vector2.Z);
            return my_vector1.GetAngleTo(my_vector2);
        }

        /// <summary>
        /// The identity matrix is written row by row, so indices 3, 7 and 11 form the last column,
        /// where AutoCAD keeps translation. The result equals position + moveByVector: (1,2,3)
        /// moved by (4,0,0) gives (5,2,3).
        /// </summary>
        public static System.Windows.Media.Media3D.Point3D MovePointByVector(System.Windows.Media.Media3D.Point3D position, System.Windows.Media.Media3D.Vector3D moveByVector)
        {
            double[] array_matrix = new double[] { 1, 0, 0, 0,
                                                    0, 1, 0, 0,
                                                    0, 0, 1, 0,
                                                    0, 0, 0, 1};

            array_matrix[3] = moveByVector.X;
            array_matrix[7] = moveByVector.Y;
            array_matrix[11] = moveByVector.Z;

            Autodesk.AutoCAD.Geometry.Matrix3d matrix = new Autodesk.AutoCAD.Geometry.Matrix3d(array_matrix);
            Autodesk.AutoCAD.Geometry.Point3d point = new Autodesk.AutoCAD.Geometry.Point3d(position.X, position.Y, position.Z);
            point = point.TransformBy(matrix);

            return new System.Windows.Media.Media3D.Point3D(point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Builds the matrix that carries the frame (p0, dir0, nor0) onto (p1, dir1, nor1). In each
        /// frame, dir is the X axis, nor is the Z axis, and Y is nor × dir, which completes a
        /// right-handed set when dir and nor are perpendicular. CreateArrow relies on this to turn
        /// its solids.
        /// </summary>
        public static System.Windows.Media.Media3D.Matrix3D AlignCoordinateSystem(System.Windows.Media.Media3D.Point3D p0, System.Windows.Media.Media3D.Vector3D dir0, System.Windows.Media.Media3D.Vector3D nor0, System.Windows.Media.Media3D.Point3D p1, System.Windows.Media.Media3D.Vector3D dir1, System.Windows.Media.Media3D.Vector3D nor1)
        {

            Autodesk.AutoCAD.Geometry.Vector3d vec0 = new Autodesk.AutoCAD.Geometry.Vector3d(dir0.X, dir0.Y, dir0.Z);
            Autodesk.AutoCAD.Geometry.Vector3d vec1 = new Autodesk.AutoCAD.Geometry.Vector3d(nor0.X, nor0.Y, nor0.Z);
            Autodesk.AutoCAD.Geometry.Vector3d vec2 = new Autodesk.AutoCAD.Geometry.Vector3d(dir1.X, dir1.Y, dir1.Z);
            Autodesk.AutoCAD.Geometry.Vector3d vec3 = new Autodesk.AutoCAD.Geometry.Vector3d(nor1.X, nor1.Y, nor1.Z);

            Autodesk.AutoCAD.Geometry.Matrix3d matrix = Autodesk.AutoCAD.Geometry.Matrix3d.AlignCoordinateSystem(
                new Autodesk.AutoCAD.Geometry.Point3d(p0.X, p0.Y, p0.Z),
                vec0,
                vec1.CrossProduct(vec0),
                vec1,
                new Autodesk.AutoCAD.Geometry.Point3d(p1.X, p1.Y, p1.Z),
                vec2,
                vec3.CrossProduct(vec2),
                vec3);

            return AcadMatrixToDotNetMatrix(matrix);

        }

        /// <summary>
        /// Maps the world frame onto one at pos whose X axis is dir, Z axis is nor and Y axis is
        /// nor × dir. For dir (1,0,0) and nor (0,0,1), Y is (0,1,0) and the result is a pure
        /// translation to pos.
        /// </summary>
        public static System.Windows.Media.Media3D.Matrix3D GetTransformationMatrix(System.Windows.Media.Media3D.Point3D pos, System.Windows.Media.Media3D.Vector3D dir, System.Windows.Media.Media3D.Vector3D nor)
        {
            Autodesk.AutoCAD.Geometry.Point3d position = dotNetPointToAcadPoint(pos);
            Autodesk.AutoCAD.Geometry.Vector3d x_axis = dotNetVectorToAcadVector(dir);
            Autodesk.AutoCAD.Geometry.Vector3d normal = dotNetVectorToAcadVector(nor);
            Autodesk.AutoCAD.Geometry.Vector3d y_axis = normal.CrossProduct(x_axis);

            Autodesk.AutoCAD.Geometry.Matrix3d matrix = Autodesk.AutoCAD.Geometry.Matrix3d.AlignCoordinateSystem(
                new Autodesk.AutoCAD.Geometry.Point3d(0, 0, 0),
                new Autodesk.AutoCAD.Geometry.Vector3d(1, 0, 0),
                new Autodesk.AutoCAD.Geometry.Vector3d(0, 1, 0),
                new Autodesk.AutoCAD.Geometry.Vector3d(0, 0, 1),
                position,
                x_axis,
                y_axis,
                normal);

            return AcadMatrixToDotNetMatrix(matrix);
        }

        public static System.Windows.Media.Media3D.Vector3D GetViewPortViewDirection()
        {
            Document document = ACADMgdApp.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.DatabaseServices.ViewTableRecord view = document.Editor.GetCurrentView();

            // GetCurrentView reads the active viewport's view. GetNormal returns its direction,
            // which points from the target toward the viewer, scaled to unit length.
            return AcadVectorToDotNetVector(view.ViewDirection.GetNormal());
        }
    }
}
