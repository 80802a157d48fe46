/*
 * Runs an interactive AutoCAD drag over entities given as hexadecimal handle strings, first to
 * place them and then to rotate them, and writes the result through a database transaction. Jigg
 * locks the active document and opens every entity for write. It then calls Editor.Drag with a
 * Jiggler in a loop, switching the jig action between move and rotate, until both a position and a
 * rotation are selected or the drag is cancelled. CancelJiggling reads the two static flags that
 * Jigg sets, so it sends escape characters only while a jig is running and only once per Jigg
 * call. Jigg resets both flags when it returns.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System.Windows;
using System.Windows.Media.Media3D;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    public class JigglerUtils
    {
        /// <summary>
        /// Outcome of Jigg: Ok when the loop ends with both selections made, Cancelled after an
        /// abort, a second empty response or any caught exception.
        /// </summary>
        public enum JigglingResult
        {
            JigglingResultOk,
            JigglingResultCancelled
        }

        /// <summary>
        /// Set on each loop pass of Jigg and cleared when Jigg returns; CancelJiggling does nothing
        /// while it is false.
        /// </summary>
        static bool mJigglinStarted = false;
        /// <summary>
        /// Limits CancelJiggling to one escape send per Jigg call; Jigg clears it on exit.
        /// </summary>
        static bool cancelCalled = false;


        public JigglerUtils()
        {
            
        }

        // Jigger the attached entities relative to the point at which the jigging was started
        public static JigglingResult Jigg(AcadHandlesList handles, Point3D position)
        {
            JigglingResult result = JigglingResult.JigglingResultOk;
                        
            try
            {
                // Handles are always resolved against the database of whichever document is active
                // at call time.
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                // The lock is held for the whole interactive loop and released by the using block
                // before the static flags are reset.
                using (DocumentLock docLock = doc.LockDocument(DocumentLockMode.ProtectedAutoWrite,
                                                               null, null, true))
                {
                    // The start point becomes the jig's base point; the WPF Point3D is copied
                    // component by component into an AutoCAD Point3d.
                    Jiggler myJigger = new Jiggler(new Autodesk.AutoCAD.Geometry.Point3d(position.X, position.Y, position.Z));
                    // Aim at changing the position by default
                    myJigger.JigAction = Jiggler.JigglerAction.JigglerActionMove;


                    // When rotate is selected the first time quitting jigging is triggered by pressing ENTER/RETURN
                    // Therefore the cancellation requires two selections
                    bool cancelRequested = false;

                    Transaction trans = null;

                    // Starts true so the first pass loads the entities. A keyword commit sets it
                    // again, so the next pass works in a new transaction with freshly opened
                    // entities.
                    bool restartTransaction = true;

                    do
                    {
                        mJigglinStarted = true;


                        try
                        {

                            if (restartTransaction == true)
                            {
                                // The previous transaction, already committed at this point, is
                                // disposed before a new one starts, so only one is open at a time.
                                if (trans != null) trans.Dispose();
                                trans = db.TransactionManager.StartTransaction();
                                myJigger.ClearEntities();

                                foreach (string part in handles.GetHandlesList())
                                {
                                    // Each handle string is parsed as base 16, e.g. "1A3" gives
                                    // 256 + 160 + 3 = 419. A string that is not hexadecimal
                                    // throws, and the inner catch turns that into a cancelled
                                    // result.
                                    Int64 handleValue = System.Convert.ToInt64(part, 16);
                                    Handle handle = new Handle(handleValue);
                                    ObjectId id = db.GetObjectId(false, handle, 0);

                                    // The cast requires every handle to refer to an Entity.
                                    // ForWrite lets TransformEntities modify them inside this
                                    // transaction.
                                    Entity entity = (Entity)trans.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                                    myJigger.AddEntity(entity);
                                }

                                restartTransaction = false;
                            }

                            // The status is handled below as OK, Keyword or None; every other
                            // status aborts the transaction.
                            PromptResult rslt = doc.Editor.Drag(myJigger);

                            // Check if jigging was succeeded 
                            if (rslt.Status == PromptStatus.OK)
                            {
                                // both the position and direction has been selected? Then all good
                                if (myJigger.IsPositionSelected && myJigger.IsRotationSelected)
                                {
                                    // Update positions to the entities
                                    myJigger.TransformEntities();

                                    // A commit happens here only once both selections exist. An OK
                                    // with just one selection leaves the transaction open and
                                    // switches the action further down.
                                    trans.Commit();
                                }
                            }
                            else if (rslt.Status == PromptStatus.Keyword)
                            {
                                // "BasePoint" or "\r" commits the current transform at once and
                                // flags a reload, so the drag continues from the committed
                                // positions.
                                if ((rslt.StringResult.CompareTo("BasePoint") == 0) || (rslt.StringResult.CompareTo("\r") == 0))
                                {
                                    // Update positions to the entities
                                    myJigger.TransformEntities();
                                    trans.Commit();

                                    restartTransaction = true;

                                }
                            }
                            else if (rslt.Status == PromptStatus.None)
                            {
                                // A first empty response only arms cancelRequested; the next empty
                                // response aborts all uncommitted changes.
                                if (cancelRequested)
                                {
                                    trans.Abort();
                                    result = JigglingResult.JigglingResultCancelled;
                                    break;
                                }
                                else
                                {
                                    cancelRequested = true;
                                }
                            }
                            else
                            {
                                // Any other status, such as a cancelled prompt, discards the
                                // uncommitted changes and ends the loop.
                                trans.Abort();
                                result = JigglingResult.JigglingResultCancelled;
                                break;
                            }


                            // After an OK pick, the next drag targets the selection still missing,
                            // position before rotation. For example, once the first pick sets the
                            // position, the action becomes rotate.
                            if ((rslt.Status == PromptStatus.OK) && !myJigger.IsPositionSelected)
                            {
                                myJigger.JigAction = Jiggler.JigglerAction.JigglerActionMove;
                            }
                            else if ((rslt.Status == PromptStatus.OK) && !myJigger.IsRotationSelected)
                            {
                                myJigger.JigAction = Jiggler.JigglerAction.JigglerActionRotate;
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure anywhere in a pass, including handle parsing or opening an
                            // entity, aborts the transaction, shows the message and returns
                            // Cancelled.
                            trans.Abort();
                            result = JigglingResult.JigglingResultCancelled;
                            MessageBox.Show(e.Message);
                            break;
                        }
                    } while (!myJigger.IsPositionSelected || !myJigger.IsRotationSelected);
                    // Disposes the last transaction, whether it was committed, aborted or left
                    // open.
                    if (trans != null) trans.Dispose();
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the per-pass handler, such as getting the document or
                // taking the lock.
                result = JigglingResult.JigglingResultCancelled;
                MessageBox.Show(e.Message);
            }

            // Reset on every return path, so CancelJiggling stays a no-op until the next Jigg
            // call.
            mJigglinStarted = false;
            cancelCalled = false;
            return result;
        }

        // If Jigging is currently running then
        // cancel the jigging by sending a cancel command to the CAD application
        public static void CancelJiggling()
        {
            if (mJigglinStarted)
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (!cancelCalled)
                {
                    cancelCalled = true;
                    // Sends two escape characters to the active document to end the pending Drag
                    // prompt. The three false arguments mean no activation, no wrap-up of an
                    // inactive document and no echo.
                    doc.SendStringToExecute("\x1b\x1b",false,false,false );
                }
            }
        }
    }
}
