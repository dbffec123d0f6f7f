// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): an in-memory drawing
// database with handles, plain transactions and the tables the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices {
    public enum OpenMode { ForRead, ForWrite }
    public enum DuplicateRecordCloning { Ignore = 1 }
    public enum DwgVersion { Current }
    public enum DxfCode { Text = 1 }

    /// <summary>Points at one object of a database; Null points at none.</summary>
    public struct ObjectId : IEquatable<ObjectId> {
        internal ObjectId(DBObject obj) { Object = obj; }
        internal DBObject Object { get; }
        public static ObjectId Null => new ObjectId();

        /// <summary>
        /// The mode is ignored, and an erased object is still returned; AutoCAD throws for an
        /// erased object unless it is opened with openErased.
        /// </summary>
        public DBObject GetObject(OpenMode mode) {
            if (Object == null) throw new InvalidOperationException("eNullObjectId");
            return Object;
        }
        public bool Equals(ObjectId other) { return ReferenceEquals(Object, other.Object); }
        public override bool Equals(object o) { return o is ObjectId && Equals((ObjectId)o); }
        public override int GetHashCode() { return Object == null ? 0 : Object.GetHashCode(); }
        public static bool operator ==(ObjectId a, ObjectId b) { return a.Equals(b); }
        public static bool operator !=(ObjectId a, ObjectId b) { return !a.Equals(b); }
        public override string ToString() { return Object == null ? "(0)" : "(" + Object.Handle.ToString("X") + ")"; }
    }

    public class DBObject : Drawable, IDisposable {
        internal Database Database;
        internal long Handle;
        internal DBObject Owner;

        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public bool IsErased { get; private set; }
        public void Erase() { IsErased = true; }
        /// <summary>
        /// Does nothing, because objects here are never held read-only; in AutoCAD it turns an
        /// object opened for read into one open for write.
        /// </summary>
        public void UpgradeOpen() { }
        public void Dispose() { }

        /// <summary>A copy outside any database.</summary>
        internal virtual DBObject Clone() {
            DBObject copy = (DBObject)MemberwiseClone();
            copy.Database = null;
            copy.Handle = 0;
            copy.Owner = null;
            copy.IsErased = false;
            return copy;
        }
        internal virtual void Save(Fields f) { }
        internal virtual void Load(Fields f, Database db) { }
    }

    public class ObjectIdCollection : IEnumerable<ObjectId> {
        readonly List<ObjectId> _ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { _ids.AddRange(ids); }
        public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
        public int Count => _ids.Count;
        public ObjectId this[int i] => _ids[i];
        public IEnumerator<ObjectId> GetEnumerator() { return _ids.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class DBObjectCollection : IEnumerable<DBObject> {
        readonly List<DBObject> _items = new List<DBObject>();
        public int Add(DBObject obj) { _items.Add(obj); return _items.Count - 1; }
        public int Count => _items.Count;
        public DBObject this[int i] => _items[i];
        public IEnumerator<DBObject> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class IdMapping { }

    public class TypedValue {
        public TypedValue(int typeCode, object value) { TypeCode = typeCode; Value = value; }
        public int TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer : IDisposable {
        readonly TypedValue[] _values;
        public ResultBuffer(params TypedValue[] values) { _values = values; }
        public TypedValue[] AsArray() { return (TypedValue[])_values.Clone(); }
        public void Dispose() { }
    }

    public class Database : IDisposable {
        internal readonly SortedDictionary<long, DBObject> Objects = new SortedDictionary<long, DBObject>();
        internal Point3d InsBase;
        long _next = 0x20;
        readonly BlockTable _blocks;
        readonly BlockTableRecord _modelSpace;
        readonly DBObject _textStyles, _groups;

        /// <summary>
        /// Both arguments are ignored, and the same minimal set is always made: the block table,
        /// model space, one text style and the group dictionary. In AutoCAD, only
        /// buildDefaultDrawing true gives a full default drawing.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument) {
            _blocks = (BlockTable)Add(new BlockTable(), 1);
            _modelSpace = new BlockTableRecord { Name = "*Model_Space" };
            Add(_modelSpace, 2);
            _blocks.Records.Add(_modelSpace);
            TextStyleTable styles = new TextStyleTable();
            _textStyles = Add(styles, 3);
            styles.Standard = Add(new DBObject(), 4);
            _groups = Add(new DBDictionary(), 5);
        }

        internal DBObject Add(DBObject obj, long handle = 0) {
            if (handle == 0) handle = _next;
            _next = Math.Max(_next, handle + 1);
            obj.Database = this;
            obj.Handle = handle;
            Objects[handle] = obj;
            return obj;
        }

        internal DBObject ByHandle(string hex) {
            DBObject obj;
            long handle;
            if (!long.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out handle)) return null;
            return Objects.TryGetValue(handle, out obj) ? obj : null;
        }

        public TransactionManager TransactionManager => new TransactionManager(this);
        public ObjectId BlockTableId => _blocks.ObjectId;
        public ObjectId CurrentSpaceId => _modelSpace.ObjectId;
        public ObjectId TextStyleTableId => _textStyles.ObjectId;
        public ObjectId GroupDictionaryId => _groups.ObjectId;

        /// <summary>Copies each object into the block definition owner.</summary>
        public void DeepCloneObjects(ObjectIdCollection ids, ObjectId owner, IdMapping mapping, bool deferTranslation) {
            // The mapping and deferTranslation are ignored, and each copy is a shallow clone;
            // AutoCAD fills the mapping with each source id and its clone's id.
            BlockTableRecord btr = (BlockTableRecord)owner.GetObject(OpenMode.ForWrite);
            foreach (ObjectId id in ids)
                btr.AppendEntity((Entity)id.GetObject(OpenMode.ForRead).Clone());
        }

        /// <summary>Copies the objects into the model space of target, whose base point becomes basePoint.</summary>
        public void Wblock(Database target, ObjectIdCollection ids, Point3d basePoint, DuplicateRecordCloning cloning) {
            target.InsBase = basePoint;
            DeepCloneObjects(ids, target.CurrentSpaceId, new IdMapping(), false);
        }

        /// <summary>Writes the database as a plain text drawing, the stand-in for a DWG file.</summary>
        public void SaveAs(string fileName, DwgVersion version) { DrawingFile.Write(this, fileName); }

        public void Dispose() { }
    }

    public class TransactionManager {
        readonly Database _db;
        internal TransactionManager(Database db) { _db = db; }
        public Transaction StartTransaction() { return new Transaction(_db); }
        public Transaction StartOpenCloseTransaction() { return new Transaction(_db); }
    }

    /// <summary>Objects are changed in place, so committing has nothing left to do.</summary>
    public class Transaction : IDisposable {
        readonly Database _db;
        internal Transaction(Database db) { _db = db; }
        public DBObject GetObject(ObjectId id, OpenMode mode) { return id.GetObject(mode); }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) {
            if (add && obj.Database == null) _db.Add(obj);
        }
        public void Commit() { }
        /// <summary>
        /// Disposing without Commit keeps every change here, whereas AutoCAD aborts such a
        /// transaction and undoes its changes.
        /// </summary>
        public void Dispose() { }
    }

    public class BlockTable : DBObject {
        internal readonly List<BlockTableRecord> Records = new List<BlockTableRecord>();

        BlockTableRecord Find(string name) {
            return Records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }
        public bool Has(string name) { return Find(name) != null; }
        public ObjectId this[string name] {
            get {
                BlockTableRecord r = Find(name);
                if (r == null) throw new KeyNotFoundException("eKeyNotFound: " + name);
                return r.ObjectId;
            }
        }
        /// <summary>
        /// A name already in the table is added again here; AutoCAD throws for a duplicate record
        /// name.
        /// </summary>
        public ObjectId Add(BlockTableRecord record) {
            Records.Add(record);
            if (record.Database == null) Database.Add(record);
            record.Owner = this;
            return record.ObjectId;
        }
    }

    public class BlockTableRecord : DBObject, IEnumerable<ObjectId> {
        internal readonly List<Entity> Entities = new List<Entity>();
        /// <summary>Dynamic properties of the definition with their values for a new reference.</summary>
        internal readonly Dictionary<string, object> DynamicDefaults = new Dictionary<string, object>();

        public string Name { get; set; }
        public Point3d Origin { get; set; }
        public bool HasAttributeDefinitions => Entities.Any(e => !e.IsErased && e is AttributeDefinition);

        /// <summary>
        /// An entity that is already in a database is listed again and also stays in its old owner;
        /// AutoCAD throws for such an entity.
        /// </summary>
        public ObjectId AppendEntity(Entity entity) {
            if (entity.Database == null) Database.Add(entity);
            entity.Owner = this;
            Entities.Add(entity);
            return entity.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() {
            return Entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        internal override void Save(Fields f) {
            f.Set("name", Name);
            f.Set("origin", Origin);
            foreach (var p in DynamicDefaults) f.Set("dyn." + p.Key, p.Value);
        }
        internal override void Load(Fields f, Database db) {
            Name = f.Get("name");
            Origin = f.Point("origin");
            foreach (var p in f.Dynamic()) DynamicDefaults[p.Key] = p.Value;
            ((BlockTable)db.BlockTableId.GetObject(OpenMode.ForWrite)).Add(this);
        }
    }

    public class TextStyleTable : DBObject {
        internal DBObject Standard;
        /// <summary>
        /// Only Standard can be looked up here, whereas AutoCAD finds every text style the drawing
        /// defines.
        /// </summary>
        public ObjectId this[string name] {
            get {
                if (!string.Equals(name, "Standard", StringComparison.OrdinalIgnoreCase))
                    throw new KeyNotFoundException("eKeyNotFound: " + name);
                return Standard.ObjectId;
            }
        }
    }

    public class DBDictionary : DBObject {
        internal readonly Dictionary<string, DBObject> Entries = new Dictionary<string, DBObject>();

        /// <summary>The key "*" gives the entry a new anonymous name.</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue) {
            if (searchKey == "*") searchKey = "*A" + (Entries.Count + 1);
            Entries[searchKey] = newValue;
            if (newValue.Database == null) Database.Add(newValue);
            newValue.Owner = this;
            return newValue.ObjectId;
        }
    }

    public class Group : DBObject {
        internal readonly List<ObjectId> Items = new List<ObjectId>();
        public Group() { }
        /// <summary>
        /// selectable is dropped here; AutoCAD keeps it as the group's Selectable flag.
        /// </summary>
        public Group(string description, bool selectable) { Description = description; }
        internal string Description;

        public void Append(ObjectId id) { Items.Add(id); }
        public void Append(ObjectIdCollection ids) { Items.AddRange(ids); }

        internal override void Save(Fields f) {
            f.Set("name", ((DBDictionary)Owner).Entries.First(p => p.Value == this).Key);
            f.Set("description", Description);
            f.Set("items", string.Join(",", Items.Where(i => i.Object != null && !i.Object.IsErased).Select(i => i.Object.Handle.ToString("X"))));
        }
        internal override void Load(Fields f, Database db) {
            Description = f.Get("description");
            Items.AddRange(f.Handles("items", db).Select(o => o.ObjectId));
            ((DBDictionary)db.GroupDictionaryId.GetObject(OpenMode.ForWrite)).SetAt(f.Get("name"), this);
        }
    }
}
