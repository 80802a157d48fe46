/*
 * Stores and reads string values on AutoCAD entities addressed by hexadecimal handle strings,
 * either as extended data under a registered application name or as an Xrecord in the entity's
 * extension dictionary. Writers split the value into chunks formatted as name:index="chunk",
 * starting at index 1, and readers strip that wrapper and join the chunks in index order. Write
 * methods lock the active document, register the application name through AddRegAppTableRecord and
 * commit their transaction. GetXData aborts its transaction after reading, and GetXrecord commits
 * nothing.
 */
using System;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;

namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    public class XDataUtils
    {
        public XDataUtils()
        {
        }

        /// <summary>
        /// Writes StringValue as the extended data for AppName on the entity, replacing what was
        /// stored for that application.
        /// </summary>
        public static void SetXData(string ObjectHandle, string AppName, string StringName, string StringValue)
        {
            try
            {
                // The active document is locked because the database is modified here; the lock is
                // released when the using block ends.
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                DocumentLock docLock = doc.LockDocument(Autodesk.AutoCAD.ApplicationServices.DocumentLockMode.ProtectedAutoWrite, null, null, true);
                using (docLock)
                {

                    Transaction tr = doc.TransactionManager.StartTransaction();

                    using (tr)
                    {
                        try
                        {
                            // The handle text is parsed as hexadecimal, so "2A3F" becomes 10815;
                            // text that is not hexadecimal throws and is reported through the
                            // catch below.
                            Handle h = new Handle(Convert.ToInt64(ObjectHandle, 16));

                            Entity ent1 = (Entity)tr.GetObject(doc.Database.GetObjectId(false, h, 0), OpenMode.ForWrite);
                            // The application name must be in the RegApp table before extended
                            // data naming it can be stored.
                            AddRegAppTableRecord(tr, doc.Database, AppName);
                            // Extended data must begin with the application name entry; the chunks
                            // follow it.
                            ResultBuffer oRb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName));
                            // An extended data string holds at most 255 characters, so the chunk
                            // size is 255 less the name, less the two quotes, less four characters
                            // kept for the ':', '=' and index digits. With a name of "Data", max is
                            // 245.
                            int max = 255 - StringName.Length - 2 - 4;

                            // This is one more than the number of chunks, because the loop below
                            // starts at 1. With max 245, a value of 600 characters gives 2 full
                            // chunks plus a remainder, so 3 chunks and nOfXRecords = 4. An
                            // empty value gives 1, so no chunk is written and only the application
                            // name is stored.
                            int nOfXRecords = 1 + ((StringValue.Length % max == 0) ? StringValue.Length / max : (StringValue.Length / max) + 1);
                            for (int i = 1; i < nOfXRecords; i++)
                            {
                                // The last chunk takes only what remains. In the 600 example,
                                // chunk 3 covers characters 490 to 599, which is 110 characters.
                                oRb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, String.Format("{0}:{1}=\"{2}\"", StringName, i, StringValue.Substring((i - 1) * max, (i * max) < StringValue.Length ? max : StringValue.Length - ((i - 1) * max)))));
                            }
                            using (oRb)
                            {
                                ent1.XData = oRb;
                            }
                            tr.Commit();
                        }
                        catch (Exception ex)
                        {
                            // The transaction is aborted so nothing is half written, and the error
                            // is rethrown as an ApplicationException with the full exception text.
                            // The outer catch wraps it once more.
                            tr.Abort();
                            throw new System.ApplicationException(ex.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException(ex.ToString());
            }
        }

        /// <summary>
        /// Rebuilds a value written by SetXData by finding chunks 1, 2, 3 and so on for StringName
        /// and joining them. It returns an empty string when the entity, the application's data or
        /// chunk 1 is missing.
        /// </summary>
        public static string GetXData(string ObjectHandle, string AppName, string StringName)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

                using (Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    try
                    {
                        Handle h = new Handle(Convert.ToInt64(ObjectHandle, 16));
                        Entity ent = tr.GetObject(doc.Database.GetObjectId(false, h, 0), OpenMode.ForRead) as Entity;
                        if (ent != null)
                        {
                            using (ResultBuffer xData = ent.GetXDataForApplication(AppName))
                            {
                                if (xData != null)
                                {
                                    TypedValue[] typedValue = xData.AsArray();
                                    bool nextFound = true;
                                    // Each outer pass looks for the next chunk number anywhere in
                                    // the buffer, so chunk order in the buffer does not matter.
                                    // The loop stops at the first number that is missing.
                                    for (int i = 0; i < typedValue.Length && nextFound != false; i++)
                                    {
                                        StringBuilder searchString = new StringBuilder();
                                        searchString.AppendFormat("{0}:{1}=\"", StringName, (i + 1));
                                        nextFound = false;
                                        for (int j = 0; j < typedValue.Length; j++)
                                        {
                                            if (typedValue[j].TypeCode == (int)DxfCode.ExtendedDataAsciiString && ((string)typedValue[j].Value).IndexOf(searchString.ToString()) == 0)
                                            {
                                                // The prefix and the closing quote are cut off. For
                                                // "Data:2=\"xyz\"" the prefix "Data:2=\"" is 8
                                                // characters, so 12 - 8 - 1 = 3 characters, "xyz",
                                                // are kept.
                                                sb.Append(((string)typedValue[j].Value).Substring(searchString.Length, ((string)typedValue[j].Value).Length - searchString.Length - 1));
                                                nextFound = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        new System.ApplicationException(ex.ToString());
                    }
                    finally
                    {
                        // The transaction is only read from, so it is aborted in every case.
                        tr.Abort();
                    }
                }
            }
            catch (Exception ex)
            {
                new System.ApplicationException(ex.ToString());
            }
            return sb.ToString();
        }
        /// <summary>
        /// Clears the values stored for AppName by setting data that holds only the application
        /// name entry. The commit happens only when the entity had data for that application;
        /// otherwise the transaction ends without changes.
        /// </summary>
        public static void RemoveXData(string ObjectHandle, string AppName)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                DocumentLock docLock = doc.LockDocument(Autodesk.AutoCAD.ApplicationServices.DocumentLockMode.ProtectedAutoWrite, null, null, true);
                using (docLock)
                {

                    Transaction tr = doc.TransactionManager.StartTransaction();

                    using (tr)
                    {
                        try
                        {
                            Handle h = new Handle(Convert.ToInt64(ObjectHandle, 16));

                            Entity ent1 = (Entity)tr.GetObject(doc.Database.GetObjectId(false, h, 0), OpenMode.ForRead);

                            using (ResultBuffer rb1 = ent1.GetXDataForApplication(AppName))
                            {
                                if (rb1 != null)
                                {
                                    // The entity was opened for read to check for data, so it is
                                    // upgraded to write before its data is replaced.
                                    ent1.UpgradeOpen();
                                    using (ResultBuffer rb2 = new ResultBuffer(new TypedValue[] { new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName) }))
                                        ent1.XData = rb2;

                                    rb1.Dispose();
                                    tr.Commit();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            tr.Abort();
                            throw new System.ApplicationException(ex.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException(ex.ToString());
            }
        }

        /// <summary>
        /// Adds the application name to the RegApp table when it is absent. The table is upgraded
        /// to write only in that case, and the new record is registered with the transaction so
        /// that it is saved on commit.
        /// </summary>
        private static void AddRegAppTableRecord(Transaction tr, Database db, string name)
        {
            RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (!rat.Has(name))
            {
                rat.UpgradeOpen();
                RegAppTableRecord ratr = new RegAppTableRecord();

                ratr.Name = name;

                rat.Add(ratr);
                tr.AddNewlyCreatedDBObject(ratr, true);
            }
        }


        /// <summary>
        /// Stores the value as an Xrecord under key in the entity's extension dictionary, using the
        /// same chunk format as SetXData but with a much larger chunk size. SetAt replaces any
        /// record already stored under that key.
        /// </summary>
        public static void SetXrecord( string objectHandle, string appName, string key, string stringValue)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            using (doc.LockDocument(Autodesk.AutoCAD.ApplicationServices.DocumentLockMode.ProtectedAutoWrite, null, null, true))
            {

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Handle h = new Handle(Convert.ToInt64(objectHandle, 16));
                    Entity entity = (Entity)tr.GetObject(doc.Database.GetObjectId(false, h, 0), OpenMode.ForRead);
                    AddRegAppTableRecord(tr, doc.Database, appName);
                    ResultBuffer oRb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataAsciiString, appName));
                    // Chunk size: 32768 less the key length, less 6.
                    int max = 32768 - key.Length - 2 - 4;
                    int nOfXRecords = 1 + ((stringValue.Length % max == 0) ? stringValue.Length / max : (stringValue.Length / max) + 1);
                    for (int i = 1; i < nOfXRecords; i++)
                    {
                        oRb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, String.Format("{0}:{1}=\"{2}\"", key, i, stringValue.Substring((i - 1) * max, (i * max) < stringValue.Length ? max : stringValue.Length - ((i - 1) * max)))));
                    }
                    if (entity != null)
                    {
                        entity.UpgradeOpen();
                        // An entity without an extension dictionary gets one before the record is
                        // added.
                        if (entity.ExtensionDictionary.IsNull)
                        {
                            entity.CreateExtensionDictionary();
                        }
                        DBDictionary extensionDictionary = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite);
                        Xrecord xRecord = new Xrecord();
                        xRecord.Data = oRb;
                        extensionDictionary.SetAt(key, xRecord);
                        tr.AddNewlyCreatedDBObject(xRecord, true);
                    }
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Returns the joined value of the Xrecord stored under key. It returns null when the
        /// handle is not an entity or when the dictionary or key is missing, since those lookups
        /// throw and are caught.
        /// </summary>
        public static string GetXrecord( string ObjectHandle, string appName ,string key)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Handle h = new Handle(Convert.ToInt64(ObjectHandle, 16));
                Xrecord xRecord = new Xrecord();
                Entity entity = tr.GetObject(doc.Database.GetObjectId(false, h, 0), OpenMode.ForRead, false) as Entity;
                if (entity != null)
                {
                    try
                    {
                        DBDictionary extensionDictionary =
                            (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead, false);
                        xRecord = (Xrecord)tr.GetObject(extensionDictionary.GetAt(key), OpenMode.ForRead, false);
                        return ResultBufferToString(xRecord.Data, key);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }else{
                    return null;
                }

            }
        }
        /// <summary>
        /// Joins the chunk values from a record buffer written by SetXrecord. It returns an empty
        /// string for a null buffer or when chunk 1 is not found.
        /// </summary>
        private static string ResultBufferToString(ResultBuffer rb, string StringName)
        {
            StringBuilder sb = new StringBuilder();
            if (rb != null)
            {
                ResultBufferEnumerator rbe = rb.GetEnumerator();
                int count = 0;
                while (rbe.MoveNext())
                {
                    count++;
                }
                // The enumerator is reset only once, so each search resumes after the previous
                // match and chunks must appear in ascending order. If a number is missing, that
                // search runs to the end, so no later chunk is found.
                rbe.Reset();
                // The count includes the leading application name entry, so there is one pass more
                // than there are chunks. With 3 chunks there are 4 passes, and the last finds
                // nothing.
                for (int j = 0; j < count; j++)
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.AppendFormat("{0}:{1}=\"", StringName, (j + 1));

                    while (rbe.MoveNext())
                    {
                        if (rbe.Current.TypeCode == (int)DxfCode.ExtendedDataAsciiString && ((string)rbe.Current.Value).IndexOf(stringBuilder.ToString()) == 0)
                        {
                            sb.Append(((string)rbe.Current.Value).Substring(stringBuilder.Length, ((string)rbe.Current.Value).Length - stringBuilder.Length - 1));
                            break;
                        }
                    }
                }
            }
            return sb.ToString();
        }
    }
}
