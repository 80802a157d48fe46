// Stand-in for AutoCAD's managed API, written from the plug-in's callers: only the members the
// plug-in uses. Namespace Autodesk.AutoCAD.DatabaseServices: an in-memory drawing database.
// A Database keeps its objects by handle (handles print as upper-case hex without leading
// zeros). Transactions hand out the stored object instances; Abort (or Dispose without Commit)
// takes back the objects added in the transaction and restores the objects it opened for write.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
    }

    public enum DxfCode
    {
        ExtendedDataAsciiString = 1000,
        ExtendedDataRegAppName = 1001,
    }

    public struct Handle
    {
        private readonly long value;
        public Handle(long value) { this.value = value; }
        public long Value { get { return value; } }
        /// <summary>Upper-case hex without leading zeros, e.g. "1A3F".</summary>
        public override string ToString() { return value.ToString("X"); }
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly Database database;
        internal readonly long handle;

        internal ObjectId(Database database, long handle)
        {
            this.database = database;
            this.handle = handle;
        }

        public bool IsNull { get { return database == null; } }
        public bool IsValid { get { return database != null && database.Find(handle) != null; } }
        public Handle Handle { get { return new Handle(handle); } }

        /// <summary>Opens the object through the top transaction of its database.</summary>
        public DBObject GetObject(OpenMode mode)
        {
            if (database == null)
                throw new InvalidOperationException("The object id is null.");
            return database.TransactionManager.GetObject(this, mode);
        }

        /// <summary>Opens the object without a transaction.</summary>
        public DBObject Open(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            DBObject obj = Resolve(openErased);
            obj.openMode = mode;
            return obj;
        }

        internal DBObject Resolve(bool openErased)
        {
            if (database == null)
                throw new InvalidOperationException("The object id is null.");
            DBObject obj = database.Find(handle);
            if (obj == null)
                throw new InvalidOperationException("The object " + Handle + " is not in the database.");
            if (obj.erased && !openErased)
                throw new InvalidOperationException("The object " + Handle + " was erased.");
            return obj;
        }

        public bool Equals(ObjectId other) { return ReferenceEquals(database, other.database) && handle == other.handle; }
    }

    public struct TypedValue
    {
        private readonly short typeCode;
        private readonly object value;

        public TypedValue(int typeCode, object value)
        {
            this.typeCode = (short)typeCode;
            this.value = value;
        }

        public short TypeCode { get { return typeCode; } }
        public object Value { get { return value; } }
    }

    public sealed class ResultBuffer : IDisposable, IEnumerable
    {
        private readonly List<TypedValue> values = new List<TypedValue>();

        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { if (values != null) this.values.AddRange(values); }

        public void Add(TypedValue value) { values.Add(value); }
        public TypedValue[] AsArray() { return values.ToArray(); }
        public ResultBufferEnumerator GetEnumerator() { return new ResultBufferEnumerator(values.ToArray()); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    public sealed class ResultBufferEnumerator : IEnumerator
    {
        private readonly TypedValue[] values;
        private int position = -1;

        internal ResultBufferEnumerator(TypedValue[] values) { this.values = values; }

        public TypedValue Current
        {
            get
            {
                if (position < 0 || position >= values.Length)
                    throw new InvalidOperationException("The enumerator is not on an element.");
                return values[position];
            }
        }

        object IEnumerator.Current { get { return Current; } }

        public bool MoveNext()
        {
            if (position < values.Length) position++;
            return position < values.Length;
        }

        public void Reset() { position = -1; }
    }

    public sealed class ObjectIdCollection : IEnumerable
    {
        private readonly List<ObjectId> ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        public int Add(ObjectId id) { ids.Add(id); return ids.Count - 1; }
        public void Clear() { ids.Clear(); }
        public IEnumerator GetEnumerator() { return ids.ToArray().GetEnumerator(); }
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

    public class ObjectEventArgs : EventArgs
    {
        internal ObjectEventArgs(DBObject dbObject) { DBObject = dbObject; }
        public DBObject DBObject { get; private set; }
    }

    /// <summary>Mutable box; the default value has both corners at the origin.</summary>
    public struct Extents3d
    {
        private Point3d min, max;

        public Extents3d(Point3d min, Point3d max)
        {
            this.min = min;
            this.max = max;
        }

        public Point3d MinPoint { get { return min; } }
        public Point3d MaxPoint { get { return max; } }

        public void AddPoint(Point3d p)
        {
            min = new Point3d(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
            max = new Point3d(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
        }

        public void AddExtents(Extents3d other)
        {
            AddPoint(other.min);
            AddPoint(other.max);
        }

        /// <summary>Transforms the eight corners and keeps their axis-aligned box.</summary>
        public void TransformBy(Matrix3d transform)
        {
            Point3d a = min, b = max;
            bool first = true;
            for (int i = 0; i < 8; i++)
            {
                var p = new Point3d((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z).TransformBy(transform);
                if (first) { min = p; max = p; first = false; }
                else AddPoint(p);
            }
        }
    }

    public struct Extents2d
    {
        private readonly Point2d min, max;
        internal Extents2d(Point2d min, Point2d max) { this.min = min; this.max = max; }
        public Point2d MinPoint { get { return min; } }
        public Point2d MaxPoint { get { return max; } }
    }

    public abstract class HostApplicationServices
    {
        /// <summary>The active document's database.</summary>
        public static Database WorkingDatabase
        {
            // This is always the active document's database and has no setter here, whereas in
            // AutoCAD WorkingDatabase can be set to another database.
            get
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                return doc == null ? null : doc.Database;
            }
        }
    }

    public static class SymbolUtilityServices
    {
        /// <summary>The file name without directory and without the given extension.</summary>
        public static string GetSymbolNameFromPathName(string pathName, string extension)
        {
            string name = System.IO.Path.GetFileName(pathName ?? string.Empty);
            string ext = "." + (extension ?? string.Empty).TrimStart('.');
            if (ext.Length > 1 && name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - ext.Length);
            return name;
        }

        /// <summary>Replaces characters symbol names may not hold with '_'.</summary>
        public static string RepairSymbolName(string symbolName, bool allowVerticalBar)
        {
            if (symbolName == null) return null;
            var chars = symbolName.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if ("<>/\\\":;?*,=`".IndexOf(c) >= 0 || (c == '|' && !allowVerticalBar) || char.IsControl(c))
                    chars[i] = '_';
            }
            return new string(chars);
        }
    }

    // ---------------------------------------------------------------------------------------
    // Database, transactions

    public sealed class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long handseed = 1;

        /// <summary>
        /// Both flags are ignored: every database gets only a block table holding model space, a
        /// RegApp table, and a viewport table with *Active. AutoCAD's default drawing also has
        /// paper space, a layer table with layer 0, and other tables.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);

            var blockTable = new BlockTable();
            BlockTableId = AddObject(blockTable, null, null);
            CurrentSpaceId = blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });

            var regAppTable = new RegAppTable();
            RegAppTableId = AddObject(regAppTable, null, null);

            var viewportTable = new ViewportTable();
            ViewportTableId = AddObject(viewportTable, null, null);
            viewportTable.Add(new ViewportTableRecord { Name = "*Active" });

            // An empty drawing reports inverted extents.
            Extmin = new Point3d(1e20, 1e20, 1e20);
            Extmax = new Point3d(-1e20, -1e20, -1e20);
        }

        public TransactionManager TransactionManager { get; private set; }
        public ObjectId BlockTableId { get; private set; }
        public ObjectId RegAppTableId { get; private set; }
        public ObjectId ViewportTableId { get; private set; }
        public ObjectId CurrentSpaceId { get; private set; }
        public Point3d Extmin { get; set; }
        public Point3d Extmax { get; set; }

        public event ObjectEventHandler ObjectAppended;

        /// <summary>Looks an object up by handle; throws for a handle the database does not hold.</summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int identifier)
        {
            // createIfNotFound and identifier are ignored, so an unknown handle always throws; in
            // AutoCAD, createIfNotFound set to true yields an id for the handle instead.
            if (!objects.ContainsKey(handle.Value))
                throw new ArgumentException("Unknown handle " + handle + ".", "handle");
            return new ObjectId(this, handle.Value);
        }

        /// <summary>Reads the LINE entities of the file's ENTITIES section into model space.</summary>
        public void DxfIn(string fileName, string logFileName)
        {
            // Only LINE entities in the ENTITIES section are read, each with its start and end
            // points only, and they are appended to the existing model space. logFileName is
            // ignored. AutoCAD's DxfIn loads the whole drawing, with its tables and every kind of
            // object.
            if (!System.IO.File.Exists(fileName))
                throw new System.IO.FileNotFoundException("The DXF file does not exist.", fileName);
            string[] lines = System.IO.File.ReadAllLines(fileName);
            var modelSpace = (BlockTableRecord)CurrentSpaceId.Resolve(false);
            bool inEntities = false;
            string section = null;
            Dictionary<int, string> entity = null;
            string entityType = null;
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code;
                if (!int.TryParse(lines[i].Trim(), out code))
                    throw new FormatException("Bad group code at line " + (i + 1) + " of " + fileName + ".");
                string value = lines[i + 1].Trim();
                if (code == 0)
                {
                    if (entityType == "LINE" && inEntities)
                        modelSpace.AppendEntity(new Line(DxfPoint(entity, 10), DxfPoint(entity, 11)));
                    entityType = value;
                    entity = new Dictionary<int, string>();
                    if (value == "ENDSEC") { inEntities = false; section = null; }
                    continue;
                }
                if (entityType == "SECTION" && code == 2)
                {
                    section = value;
                    inEntities = section == "ENTITIES";
                    continue;
                }
                if (entity != null) entity[code] = value;
            }
        }

        private static Point3d DxfPoint(Dictionary<int, string> values, int code)
        {
            Func<int, double> read = c =>
            {
                string s;
                return values.TryGetValue(c, out s) ? double.Parse(s, System.Globalization.CultureInfo.InvariantCulture) : 0.0;
            };
            return new Point3d(read(code), read(code + 10), read(code + 20));
        }

        /// <summary>
        /// Makes (or redefines) the block blockName in this database from copies of the source
        /// database's model space entities, and returns the block's id.
        /// </summary>
        public ObjectId Insert(string blockName, Database sourceDatabase, bool preserveSourceDatabase)
        {
            // preserveSourceDatabase is ignored and the source is left as it was, whereas in
            // AutoCAD false lets the call take objects out of the source. Only model space
            // entities, and blocks they reference, are copied; AutoCAD also brings across the
            // layers and other table records they use.
            var source = (BlockTableRecord)sourceDatabase.CurrentSpaceId.Resolve(false);
            return CopyBlock(blockName, source, true);
        }

        private ObjectId CopyBlock(string name, BlockTableRecord source, bool redefine)
        {
            var blockTable = (BlockTable)BlockTableId.Resolve(false);
            BlockTableRecord target;
            if (blockTable.Has(name))
            {
                target = (BlockTableRecord)blockTable[name].Resolve(true);
                if (!redefine) return target.ObjectId;
                foreach (ObjectId old in target.entities) { var o = Find(old.handle); if (o != null) o.erased = true; }
                target.entities.Clear();
            }
            else
            {
                target = new BlockTableRecord { Name = name };
                blockTable.Add(target);
            }
            foreach (ObjectId id in source.entities.ToArray())
            {
                var entity = id.database.Find(id.handle) as Entity;
                if (entity == null || entity.erased) continue;
                Entity copy = entity.CloneEntity();
                var reference = copy as BlockReference;
                if (reference != null && !ReferenceEquals(reference.BlockId.database, this))
                {
                    var nested = (BlockTableRecord)reference.BlockId.Resolve(true);
                    reference.blockId = CopyBlock(nested.Name, nested, false);
                }
                target.AppendEntity(copy);
            }
            return target.ObjectId;
        }

        /// <summary>
        /// This does nothing here, whereas AutoCAD's Database frees its native drawing on Dispose.
        /// </summary>
        public void Dispose() { }

        internal DBObject Find(long handle)
        {
            DBObject obj;
            return objects.TryGetValue(handle, out obj) ? obj : null;
        }

        /// <summary>Gives the object a handle, lets the owner attach it, then raises ObjectAppended.</summary>
        internal ObjectId AddObject(DBObject obj, DBObject owner, Action<ObjectId> attach)
        {
            if (obj.database != null)
                throw new InvalidOperationException("The object is already in a database.");
            long handle = handseed++;
            obj.database = this;
            obj.handle = handle;
            obj.ownerId = owner == null ? new ObjectId() : owner.ObjectId;
            obj.openMode = OpenMode.ForWrite;
            objects[handle] = obj;
            var id = new ObjectId(this, handle);
            if (attach != null) attach(id);
            var top = TransactionManager.TopTransaction;
            if (top != null) top.RecordAdded(obj);
            var appended = ObjectAppended;
            if (appended != null) appended(this, new ObjectEventArgs(obj));
            return id;
        }

        /// <summary>Takes an added object back out (transaction rollback).</summary>
        internal void RemoveObject(DBObject obj)
        {
            if (!ReferenceEquals(obj.database, this)) return;
            var id = obj.ObjectId;
            objects.Remove(obj.handle);
            var owner = obj.ownerId.IsNull ? null : Find(obj.ownerId.handle);
            if (owner != null) owner.Detach(id);
        }
    }

    public class TransactionManager
    {
        private readonly List<Transaction> transactions = new List<Transaction>();

        internal TransactionManager(Database database) { }

        internal Transaction TopTransaction
        {
            get { return transactions.Count == 0 ? null : transactions[transactions.Count - 1]; }
        }

        public Transaction StartTransaction()
        {
            var transaction = new Transaction(this);
            transactions.Add(transaction);
            return transaction;
        }

        /// <summary>Opens the object through the top transaction; throws when none is active.</summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            var top = TopTransaction;
            if (top == null)
                throw new InvalidOperationException("No transaction is active.");
            return top.GetObject(id, mode);
        }

        internal void End(Transaction transaction) { transactions.Remove(transaction); }
    }

    public class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        private readonly List<DBObject> added = new List<DBObject>();
        private readonly List<KeyValuePair<DBObject, DBObject>> saved = new List<KeyValuePair<DBObject, DBObject>>();
        private bool ended;

        internal Transaction(TransactionManager manager) { this.manager = manager; }

        public DBObject GetObject(ObjectId id, OpenMode mode) { return GetObject(id, mode, false, false); }
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) { return GetObject(id, mode, openErased, false); }

        /// <summary>Returns the stored instance; throws for a null, unknown or (unless openErased) erased id.</summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (ended)
                throw new InvalidOperationException("The transaction has ended.");
            // forceOpenOnLockedLayer is ignored because this stub has no layers; AutoCAD refuses
            // to open an entity on a locked layer for write unless it is true.
            DBObject obj = id.Resolve(openErased);
            if (mode == OpenMode.ForWrite) Save(obj);
            obj.openMode = mode;
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && obj != null && obj.database != null) RecordAdded(obj);
        }

        /// <summary>Keeps the changes. Inside an outer transaction they become part of it.</summary>
        public void Commit()
        {
            if (ended) return;
            ended = true;
            manager.End(this);
            var parent = manager.TopTransaction;
            if (parent == null) return;
            foreach (var obj in added) parent.RecordAdded(obj);
            foreach (var pair in saved)
                if (!parent.added.Contains(pair.Key) && !parent.saved.Exists(p => ReferenceEquals(p.Key, pair.Key)))
                    parent.saved.Add(pair);
        }

        /// <summary>Undoes the changes: restores opened objects and removes added ones.</summary>
        public void Abort()
        {
            if (ended) return;
            ended = true;
            manager.End(this);
            for (int i = saved.Count - 1; i >= 0; i--)
                saved[i].Key.RestoreState(saved[i].Value);
            for (int i = added.Count - 1; i >= 0; i--)
                if (added[i].database != null) added[i].database.RemoveObject(added[i]);
        }

        public void Dispose()
        {
            if (!ended) Abort();
        }

        internal void RecordAdded(DBObject obj)
        {
            if (!added.Contains(obj)) added.Add(obj);
        }

        internal void Save(DBObject obj)
        {
            if (added.Contains(obj) || saved.Exists(p => ReferenceEquals(p.Key, obj))) return;
            saved.Add(new KeyValuePair<DBObject, DBObject>(obj, obj.SaveState()));
        }
    }

    // ---------------------------------------------------------------------------------------
    // Database objects

    public abstract class DBObject : Drawable
    {
        internal Database database;
        internal long handle;
        internal ObjectId ownerId;
        internal OpenMode openMode;
        internal bool erased;
        internal ObjectId extensionDictionary;
        // Extended data by application, in order. Replaced, never changed in place, so a saved
        // state stays intact.
        internal List<KeyValuePair<string, TypedValue[]>> xdata = new List<KeyValuePair<string, TypedValue[]>>();

        public ObjectId ObjectId { get { return database == null ? new ObjectId() : new ObjectId(database, handle); } }
        public ObjectId Id { get { return ObjectId; } }
        public Handle Handle { get { return new Handle(handle); } }
        public ObjectId ExtensionDictionary { get { return extensionDictionary; } }

        /// <summary>Throws when the object is already open for write, as AutoCAD does.</summary>
        public void UpgradeOpen()
        {
            if (openMode == OpenMode.ForWrite)
                throw new InvalidOperationException("The object is already open for write.");
            if (database != null)
            {
                var top = database.TransactionManager.TopTransaction;
                if (top != null) top.Save(this);
            }
            openMode = OpenMode.ForWrite;
        }

        public void DowngradeOpen() { openMode = OpenMode.ForRead; }

        public void Erase()
        {
            // The open mode is not checked, so an object opened for read is erased too, where
            // AutoCAD throws eNotOpenForWrite.
            UpgradeOpenForChange();
            erased = true;
        }

        /// <summary>
        /// Replaces the data of each application named by a 1001 group, (1001, app) followed by
        /// its values; a group holding only the name removes that application's data.
        /// </summary>
        public ResultBuffer XData
        {
            set
            {
                // Neither the open mode nor the RegApp table is checked here. AutoCAD rejects
                // extended data written to an object opened for read, or for an application name
                // not registered in the RegApp table.
                var result = new List<KeyValuePair<string, TypedValue[]>>(xdata);
                if (value != null)
                {
                    string app = null;
                    var values = new List<TypedValue>();
                    Action flush = () =>
                    {
                        if (app == null) return;
                        int at = result.FindIndex(p => string.Equals(p.Key, app, StringComparison.OrdinalIgnoreCase));
                        if (values.Count == 0)
                        {
                            if (at >= 0) result.RemoveAt(at);
                        }
                        else if (at >= 0) result[at] = new KeyValuePair<string, TypedValue[]>(result[at].Key, values.ToArray());
                        else result.Add(new KeyValuePair<string, TypedValue[]>(app, values.ToArray()));
                    };
                    foreach (TypedValue v in value.AsArray())
                    {
                        if (v.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                        {
                            flush();
                            app = (string)v.Value;
                            values.Clear();
                        }
                        else if (app != null)
                        {
                            values.Add(v);
                        }
                    }
                    flush();
                }
                xdata = result;
            }
        }

        /// <summary>(1001, appName) followed by that application's values, or null when it has none.</summary>
        public ResultBuffer GetXDataForApplication(string appName)
        {
            int at = xdata.FindIndex(p => string.Equals(p.Key, appName, StringComparison.OrdinalIgnoreCase));
            if (at < 0) return null;
            var rb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, xdata[at].Key));
            foreach (var v in xdata[at].Value) rb.Add(v);
            return rb;
        }

        public void CreateExtensionDictionary()
        {
            if (!extensionDictionary.IsNull) return;
            if (database == null)
                throw new InvalidOperationException("The object is not in a database.");
            UpgradeOpenForChange();
            database.AddObject(new DBDictionary(), this, id => extensionDictionary = id);
        }

        private void UpgradeOpenForChange()
        {
            if (database == null) return;
            var top = database.TransactionManager.TopTransaction;
            if (top != null) top.Save(this);
        }

        /// <summary>Called when an owned object is taken out of the database.</summary>
        internal virtual void Detach(ObjectId id)
        {
            if (extensionDictionary.Equals(id)) extensionDictionary = new ObjectId();
        }

        internal DBObject SaveState() { return (DBObject)MemberwiseClone(); }

        internal void RestoreState(DBObject state)
        {
            for (Type t = GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(state));
        }

        /// <summary>A copy outside any database, keeping geometry and extended data.</summary>
        internal DBObject CloneObject()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.database = null;
            copy.handle = 0;
            copy.ownerId = new ObjectId();
            copy.openMode = OpenMode.ForRead;
            copy.erased = false;
            copy.extensionDictionary = new ObjectId();
            return copy;
        }
    }

    public abstract class Entity : DBObject
    {
        public int ColorIndex { get; set; }

        public virtual void TransformBy(Matrix3d transform) { }

        /// <summary>World extents, or null when the entity has no geometry.</summary>
        public virtual Extents3d? Bounds { get { return null; } }

        public Extents3d GeometricExtents
        {
            get
            {
                Extents3d? bounds = Bounds;
                if (!bounds.HasValue)
                    throw new InvalidOperationException("The entity has no extents.");
                return bounds.Value;
            }
        }

        internal Entity CloneEntity() { return (Entity)CloneObject(); }
    }

    public class Line : Entity
    {
        private Point3d start, end;

        public Line(Point3d startPoint, Point3d endPoint)
        {
            start = startPoint;
            end = endPoint;
        }

        public override void TransformBy(Matrix3d transform)
        {
            start = start.TransformBy(transform);
            end = end.TransformBy(transform);
        }

        public override Extents3d? Bounds
        {
            get
            {
                var e = new Extents3d(start, start);
                e.AddPoint(end);
                return e;
            }
        }
    }

    public class Solid3d : Entity
    {
        private Extents3d? local;
        private Matrix3d placement = Matrix3d.Identity;

        public Solid3d() { }

        /// <summary>A frustum centred on the origin along Z, from z = -height/2 to +height/2.</summary>
        public void CreateFrustum(double height, double xRadius, double yRadius, double topXRadius)
        {
            // Only a bounding box is kept, with no solid modelled, unlike AutoCAD, which builds an
            // actual frustum body.
            double rx = Math.Max(Math.Abs(xRadius), Math.Abs(topXRadius));
            double topY = xRadius == 0 ? topXRadius : topXRadius * yRadius / xRadius;
            double ry = Math.Max(Math.Abs(yRadius), Math.Abs(topY));
            local = new Extents3d(new Point3d(-rx, -ry, -height / 2), new Point3d(rx, ry, height / 2));
            placement = Matrix3d.Identity;
        }

        public override void TransformBy(Matrix3d transform) { placement = transform * placement; }

        public override Extents3d? Bounds
        {
            get
            {
                if (!local.HasValue) return null;
                Extents3d e = local.Value;
                e.TransformBy(placement);
                return e;
            }
        }
    }

    public class BlockReference : Entity
    {
        internal ObjectId blockId;
        private Matrix3d blockTransform;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            blockId = blockTableRecord;
            blockTransform = Matrix3d.Displacement(position - Point3d.Origin);
        }

        public ObjectId BlockId { get { return blockId; } }
        public Matrix3d BlockTransform { get { return blockTransform; } }

        public string Name
        {
            get
            {
                var block = Block;
                return block == null ? string.Empty : block.Name;
            }
        }

        private BlockTableRecord Block
        {
            get { return blockId.IsNull ? null : blockId.database.Find(blockId.handle) as BlockTableRecord; }
        }

        public override void TransformBy(Matrix3d transform) { blockTransform = transform * blockTransform; }

        /// <summary>The block's entity extents, transformed by BlockTransform; works outside a database too.</summary>
        public override Extents3d? Bounds
        {
            get
            {
                var block = Block;
                if (block == null) return null;
                Extents3d? result = null;
                foreach (Entity e in block.Entities())
                {
                    Extents3d? b = e.Bounds;
                    if (!b.HasValue) continue;
                    if (result.HasValue) { var r = result.Value; r.AddExtents(b.Value); result = r; }
                    else result = b;
                }
                if (!result.HasValue) return null;
                var ext = result.Value;
                ext.TransformBy(blockTransform);
                return ext;
            }
        }

        /// <summary>Appends transformed copies of the block's entities to this reference's owner.</summary>
        public void ExplodeToOwnerSpace()
        {
            var owner = (database == null || ownerId.IsNull) ? null : database.Find(ownerId.handle) as BlockTableRecord;
            if (owner == null)
                throw new InvalidOperationException("The block reference is not in a block table record.");
            var block = Block;
            if (block == null) return;
            foreach (Entity e in block.Entities())
            {
                Entity copy = e.CloneEntity();
                copy.TransformBy(blockTransform);
                owner.AppendEntity(copy);
            }
        }
    }

    public abstract class SymbolTable : DBObject
    {
        internal readonly Dictionary<string, ObjectId> records = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string name) { return name != null && records.ContainsKey(name); }

        public ObjectId this[string name]
        {
            get
            {
                ObjectId id;
                if (name == null || !records.TryGetValue(name, out id))
                    throw new KeyNotFoundException("No record named '" + name + "'.");
                return id;
            }
        }

        public ObjectId Add(SymbolTableRecord record)
        {
            if (database == null)
                throw new InvalidOperationException("The table is not in a database.");
            if (string.IsNullOrEmpty(record.Name))
                throw new ArgumentException("The record has no name.", "record");
            if (Has(record.Name))
                throw new ArgumentException("A record named '" + record.Name + "' exists.", "record");
            string name = record.Name;
            return database.AddObject(record, this, id => records[name] = id);
        }

        internal override void Detach(ObjectId id)
        {
            base.Detach(id);
            foreach (var pair in new List<KeyValuePair<string, ObjectId>>(records))
                if (pair.Value.Equals(id)) records.Remove(pair.Key);
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public sealed class BlockTable : SymbolTable
    {
        internal BlockTable() { }
    }

    public sealed class RegAppTable : SymbolTable
    {
        internal RegAppTable() { }
    }

    public sealed class ViewportTable : SymbolTable
    {
        internal ViewportTable() { }
    }

    public class BlockTableRecord : SymbolTableRecord
    {
        public static readonly string ModelSpace = "*Model_Space";

        internal readonly List<ObjectId> entities = new List<ObjectId>();

        public BlockTableRecord() { }

        public ObjectId AppendEntity(Entity entity)
        {
            if (database == null)
                throw new InvalidOperationException("The block table record is not in a database.");
            return database.AddObject(entity, this, id => entities.Add(id));
        }

        internal IEnumerable<Entity> Entities()
        {
            foreach (ObjectId id in entities.ToArray())
            {
                var e = id.database.Find(id.handle) as Entity;
                if (e != null && !e.erased) yield return e;
            }
        }

        internal override void Detach(ObjectId id)
        {
            base.Detach(id);
            entities.Remove(id);
        }
    }

    public class RegAppTableRecord : SymbolTableRecord
    {
        public RegAppTableRecord() { }
    }

    public abstract class AbstractViewTableRecord : SymbolTableRecord
    {
        public double Height { get; set; } = 100;
        public double Width { get; set; } = 100;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = new Vector3d(0, 0, 1);
        public double ViewTwist { get; set; }
    }

    public class ViewportTableRecord : AbstractViewTableRecord
    {
        public ViewportTableRecord() { }
    }

    public class ViewTableRecord : AbstractViewTableRecord
    {
        public ViewTableRecord() { }
    }

    public class DBDictionary : DBObject
    {
        // Replaced, never changed in place, so a saved state stays intact.
        private Dictionary<string, ObjectId> entries = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public DBDictionary() { }

        /// <summary>Stores value under key (adding it to the database if new); an earlier entry is erased.</summary>
        public ObjectId SetAt(string key, DBObject value)
        {
            if (database == null)
                throw new InvalidOperationException("The dictionary is not in a database.");
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("The key is empty.", "key");
            ObjectId previous;
            if (entries.TryGetValue(key, out previous))
            {
                var old = previous.database.Find(previous.handle);
                if (old != null && !ReferenceEquals(old, value)) old.Erase();
            }
            Action<ObjectId> store = id =>
            {
                var copy = new Dictionary<string, ObjectId>(entries, StringComparer.OrdinalIgnoreCase);
                copy[key] = id;
                entries = copy;
            };
            if (value.database == null)
                return database.AddObject(value, this, store);
            value.ownerId = ObjectId;
            store(value.ObjectId);
            return value.ObjectId;
        }

        /// <summary>The id stored under key; throws when there is none.</summary>
        public ObjectId GetAt(string key)
        {
            ObjectId id;
            if (key == null || !entries.TryGetValue(key, out id))
                throw new KeyNotFoundException("No entry named '" + key + "'.");
            return id;
        }

        internal override void Detach(ObjectId id)
        {
            base.Detach(id);
            var copy = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in entries)
                if (!pair.Value.Equals(id)) copy.Add(pair.Key, pair.Value);
            entries = copy;
        }
    }

    public class Xrecord : DBObject
    {
        private TypedValue[] data;

        public Xrecord() { }

        /// <summary>Set copies the values; get returns a new buffer (null when nothing is stored).</summary>
        public ResultBuffer Data
        {
            get { return data == null ? null : new ResultBuffer(data); }
            set { data = value == null ? null : value.AsArray(); }
        }
    }
}
