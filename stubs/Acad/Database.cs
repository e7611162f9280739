// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.DatabaseServices), written from the plug-in's
// calls: an in-memory drawing database with handles, transactions, symbol tables, the named objects
// dictionary, Xrecords and XData per registered application. Not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite, ForNotify }
    public enum DxfCode { Start = 0 }

    public struct Handle
    {
        public long Value { get; }
        public Handle(long v) { Value = v; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly Database Db; internal readonly long H;
        internal ObjectId(Database db, long h) { Db = db; H = h; }
        public static ObjectId Null => default;
        public bool IsNull => Db == null;
        public Handle Handle => new Handle(H);
        public Database Database => Db;
        public bool IsErased => Db != null && Db.Objects[H].IsErased;
        public bool Equals(ObjectId o) => Db == o.Db && H == o.H;
        public override bool Equals(object o) => o is ObjectId i && Equals(i);
        public override int GetHashCode() => H.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + H + ")";
    }

    public struct TypedValue
    {
        public short TypeCode { get; }
        public object Value { get; }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
    }

    public class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        readonly List<TypedValue> _l = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { _l.AddRange(values); }
        public void Add(TypedValue v) => _l.Add(v);
        public TypedValue[] AsArray() => _l.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class DBObject : Drawable
    {
        public ObjectId ObjectId { get; internal set; }
        public ObjectId OwnerId { get; internal set; }
        public Database Database => ObjectId.Db;
        public bool IsErased { get; internal set; }
        /// <summary>Objects not yet in a database are writable; database objects only while opened for write.</summary>
        public bool IsWriteEnabled => ObjectId.IsNull || Database.Active.Any(t => t.Writes.Contains(this));
        internal void CheckWrite() { if (!IsWriteEnabled) throw new InvalidOperationException("eNotOpenForWrite"); }

        public void UpgradeOpen() { if (!ObjectId.IsNull && Database.Active.Count > 0) Database.Active[Database.Active.Count - 1].Writes.Add(this); }
        public void Erase() { CheckWrite(); IsErased = true; }

        // XData: one list of values per registered application, in the order first written.
        List<KeyValuePair<string, List<TypedValue>>> _xd = new List<KeyValuePair<string, List<TypedValue>>>();
        public ResultBuffer XData
        {
            get
            {
                if (_xd.Count == 0) return null;
                var rb = new ResultBuffer();
                foreach (var kv in _xd) { rb.Add(new TypedValue(1001, kv.Key)); foreach (var v in kv.Value) rb.Add(v); }
                return rb;
            }
            set
            {
                CheckWrite();
                if (value == null) return;
                string app = null; var vals = new List<TypedValue>();
                void put()
                {
                    if (app == null) return;
                    if (!ObjectId.IsNull && !Database.RegApps.Has(app)) throw new InvalidOperationException("eRegappIdNotFound: " + app);
                    int i = _xd.FindIndex(kv => kv.Key.Equals(app, StringComparison.OrdinalIgnoreCase));
                    // Only the application name removes that application's data.
                    if (vals.Count == 0) { if (i >= 0) _xd.RemoveAt(i); }
                    else if (i >= 0) _xd[i] = new KeyValuePair<string, List<TypedValue>>(app, vals);
                    else _xd.Add(new KeyValuePair<string, List<TypedValue>>(app, vals));
                }
                foreach (var v in value)
                {
                    if (v.TypeCode == 1001) { put(); app = (string)v.Value; vals = new List<TypedValue>(); }
                    else vals.Add(v);
                }
                put();
            }
        }

        public ResultBuffer GetXDataForApplication(string app)
        {
            var kv = _xd.FirstOrDefault(x => x.Key.Equals(app, StringComparison.OrdinalIgnoreCase));
            if (kv.Key == null) return null;
            var rb = new ResultBuffer(new TypedValue(1001, kv.Key));
            foreach (var v in kv.Value) rb.Add(v);
            return rb;
        }

        /// <summary>A copy outside any database.</summary>
        public virtual object Clone()
        {
            var c = (DBObject)MemberwiseClone();
            c.ObjectId = ObjectId.Null; c.OwnerId = ObjectId.Null; c.IsErased = false;
            c._xd = _xd.Select(kv => new KeyValuePair<string, List<TypedValue>>(kv.Key, kv.Value.ToList())).ToList();
            return c;
        }

        internal virtual void OnAdded(Database db) { }
    }

    public class Xrecord : DBObject
    {
        ResultBuffer _data;
        public ResultBuffer Data { get => _data; set { CheckWrite(); _data = value; } }
    }

    public struct DBDictionaryEntry
    {
        public string Key { get; }
        public ObjectId Value { get; }
        public DBDictionaryEntry(string k, ObjectId v) { Key = k; Value = v; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        readonly List<DBDictionaryEntry> _e = new List<DBDictionaryEntry>();
        public bool Contains(string key) => _e.Any(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        public ObjectId GetAt(string key)
        {
            foreach (var x in _e) if (x.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) return x.Value;
            throw new KeyNotFoundException("eKeyNotFound: " + key);
        }
        public ObjectId SetAt(string key, DBObject o)
        {
            CheckWrite();
            var id = o.ObjectId.IsNull ? Database.Add(o, ObjectId) : o.ObjectId;
            _e.RemoveAll(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            _e.Add(new DBDictionaryEntry(key, id));
            return id;
        }
        public int Count => _e.Count;
        public IEnumerator<DBDictionaryEntry> GetEnumerator() => _e.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SymbolTableRecord : DBObject { public string Name { get; set; } = ""; }
    public class RegAppTableRecord : SymbolTableRecord { }
    public class LayerTableRecord : SymbolTableRecord { public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7); }
    public class LinetypeTableRecord : SymbolTableRecord { public double PatternLength { get; set; } }

    public class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        readonly Dictionary<string, ObjectId> _r = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        public bool Has(string name) => _r.ContainsKey(name);
        public ObjectId this[string name] => _r.TryGetValue(name, out var id) ? id : throw new KeyNotFoundException("eKeyNotFound: " + name);
        public ObjectId Add(SymbolTableRecord r)
        {
            CheckWrite();
            if (Has(r.Name)) throw new InvalidOperationException("eDuplicateRecordName: " + r.Name);
            return _r[r.Name] = Database.Add(r, ObjectId);
        }
        public IEnumerator<ObjectId> GetEnumerator() => _r.Values.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class RegAppTable : SymbolTable { }
    public class LayerTable : SymbolTable { }
    public class LinetypeTable : SymbolTable { }
    public class BlockTable : SymbolTable { }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        internal readonly List<ObjectId> Ids = new List<ObjectId>();
        public ObjectId AppendEntity(Entity e)
        {
            CheckWrite();
            var id = Database.Add(e, ObjectId);
            Ids.Add(id);
            return id;
        }
        /// <summary>Erased entities are skipped, as AutoCAD's iterator does by default.</summary>
        public IEnumerator<ObjectId> GetEnumerator() => Ids.Where(i => !i.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class AnnotationScale { public double Scale { get; set; } = 1; }

    public class Database : IDisposable
    {
        long _next = 0x10;
        internal readonly Dictionary<long, DBObject> Objects = new Dictionary<long, DBObject>();
        internal readonly List<Transaction> Active = new List<Transaction>();
        internal RegAppTable RegApps => (RegAppTable)Objects[RegAppTableId.H];

        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId ContinuousLinetype { get; }
        internal ObjectId ModelSpaceId { get; }
        public TransactionManager TransactionManager { get; }
        public double Ltscale { get; set; } = 1;
        public AnnotationScale Cannoscale { get; set; } = new AnnotationScale();
        /// <summary>The stand-in never saves a drawing, so this is never raised.</summary>
        public event EventHandler BeginSave { add { } remove { } }

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BlockTableId = Add(new BlockTable(), ObjectId.Null);
            LayerTableId = Add(new LayerTable(), ObjectId.Null);
            RegAppTableId = Add(new RegAppTable(), ObjectId.Null);
            LinetypeTableId = Add(new LinetypeTable(), ObjectId.Null);
            NamedObjectsDictionaryId = Add(new DBDictionary(), ObjectId.Null);
            using (var tr = TransactionManager.StartTransaction())
            {
                ModelSpaceId = ((BlockTable)tr.GetObject(BlockTableId, OpenMode.ForWrite)).Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
                ((LayerTable)tr.GetObject(LayerTableId, OpenMode.ForWrite)).Add(new LayerTableRecord { Name = "0" });
                ((RegAppTable)tr.GetObject(RegAppTableId, OpenMode.ForWrite)).Add(new RegAppTableRecord { Name = "ACAD" });
                var lt = (LinetypeTable)tr.GetObject(LinetypeTableId, OpenMode.ForWrite);
                lt.Add(new LinetypeTableRecord { Name = "ByBlock" }); lt.Add(new LinetypeTableRecord { Name = "ByLayer" });
                ContinuousLinetype = lt.Add(new LinetypeTableRecord { Name = "Continuous" });
                tr.Commit();
            }
        }

        internal ObjectId Add(DBObject o, ObjectId owner)
        {
            if (!o.ObjectId.IsNull) throw new InvalidOperationException("eAlreadyInDb");
            var id = new ObjectId(this, _next++);
            Objects[id.H] = o; o.ObjectId = id; o.OwnerId = owner;
            // A new object stays open for write in the transaction that adds it.
            if (Active.Count > 0) Active[Active.Count - 1].Writes.Add(o);
            o.OnAdded(this);
            return id;
        }

        /// <summary>Loads a linetype by name; the stand-in has no .lin files, so it records the name with no pattern.</summary>
        public void LoadLineTypeFile(string name, string file)
        {
            using (var tr = TransactionManager.StartTransaction())
            {
                var lt = (LinetypeTable)tr.GetObject(LinetypeTableId, OpenMode.ForWrite);
                if (!lt.Has(name)) lt.Add(new LinetypeTableRecord { Name = name });
                tr.Commit();
            }
        }

        public void Dispose() { }
    }

    public class TransactionManager
    {
        readonly Database _db;
        internal TransactionManager(Database db) { _db = db; }
        public Transaction StartTransaction() => new Transaction(_db);
        public OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction(_db);
        public Transaction TopTransaction => _db.Active.LastOrDefault();
    }

    public class Transaction : IDisposable
    {
        readonly Database _db;
        internal readonly HashSet<DBObject> Writes = new HashSet<DBObject>();
        readonly List<DBObject> _created = new List<DBObject>();
        bool _done;
        internal Transaction(Database db) { _db = db; db.Active.Add(this); }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull || !id.Db.Objects.TryGetValue(id.H, out var o)) throw new InvalidOperationException("eNullObjectId");
            if (o.IsErased && !openErased) throw new InvalidOperationException("eWasErased");
            if (mode == OpenMode.ForWrite) Writes.Add(o);
            return o;
        }

        public void AddNewlyCreatedDBObject(DBObject o, bool add) { if (add) _created.Add(o); }
        public void Commit() => End();
        /// <summary>Undoes what this transaction added; other edits stay (the stand-in keeps no undo copies).</summary>
        public void Abort() { foreach (var o in _created) o.IsErased = true; End(); }
        void End() { if (_done) return; _done = true; _db.Active.Remove(this); }
        public void Dispose() { if (!_done) Abort(); }
    }

    public class OpenCloseTransaction : Transaction { internal OpenCloseTransaction(Database db) : base(db) { } }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceId;
    }

    public static class HostApplicationServices
    {
        static Database _wdb;
        public static Database WorkingDatabase
        {
            get => _wdb ?? ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            set => _wdb = value;
        }
    }

    public class ViewTableRecord : IDisposable
    {
        public Point2d CenterPoint { get; set; }
        public double Width { get; set; } = 100;
        public double Height { get; set; } = 60;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewTwist { get; set; }
        internal ViewTableRecord Copy() => (ViewTableRecord)MemberwiseClone();
        public void Dispose() { }
    }
}
