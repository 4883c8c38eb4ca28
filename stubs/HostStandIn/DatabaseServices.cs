// Stands in for the host CAD API (Autodesk.AutoCAD.DatabaseServices): the drawing database, its objects,
// transactions, symbol tables, dictionaries and extended data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public enum DxfCode
    {
        Start = 0, Text, XCoordinate, Int16, ExtendedDataAsciiString,
        ExtendedDataRegAppName = 1001, ExtendedDataXCoordinate, ExtendedDataWorldXCoordinate, ExtendedDataWorldXDir,
    }

    public enum MeasurementValue { English, Metric }

    public enum FindFileHint { Default, PatternFile }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
    }

    public struct ObjectId
    {
        internal ObjectId(DBObject obj) { Object = obj; }
        internal DBObject Object { get; }
        public static ObjectId Null => default;
        public bool IsNull => Object == null;
        public bool IsErased => Object != null && Object.IsErased;
        public Handle Handle => Object?.Handle ?? default;
        public Database Database => Object?.Database;
        public static bool operator ==(ObjectId a, ObjectId b) => a.Object == b.Object;
        public static bool operator !=(ObjectId a, ObjectId b) => a.Object != b.Object;
        public override bool Equals(object obj) => obj is ObjectId id && id.Object == Object;
        public override int GetHashCode() => Object?.GetHashCode() ?? 0;
        public override string ToString() => "(" + Handle + ")";
    }

    public class ObjectIdCollection : List<ObjectId> { }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> _values;
        public ResultBuffer(params TypedValue[] values) { _values = new List<TypedValue>(values); }
        public void Add(TypedValue value) => _values.Add(value);
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Disposing frees nothing here; the host's buffer releases its native memory.
        /// </summary>
        public void Dispose() { }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }

    public sealed class AnnotationScale
    {
        /// <summary>Paper units per drawing unit.</summary>
        public double Scale { get; } = 1;
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

    public sealed class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject obj) { DBObject = obj; }
        public DBObject DBObject { get; }
    }

    /// <summary>
    /// A drawing held in memory: objects by hex handle, the default symbol tables and the named objects
    /// dictionary (always built, whatever the arguments say). A drawing is never read from or written to a file.
    /// </summary>
    public sealed class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            NamedObjectsDictionaryId = Register(new DBDictionary());
            BlockTableId = Register(new BlockTable());
            LayerTableId = Register(new LayerTable());
            LinetypeTableId = Register(new LinetypeTable());
            TextStyleTableId = Register(new TextStyleTable());
            RegAppTableId = Register(new RegAppTable());
            Table(BlockTableId).Insert(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            Table(BlockTableId).Insert(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            Table(LinetypeTableId).Insert(new LinetypeTableRecord { Name = "ByBlock" });
            ByLayerLinetype = Table(LinetypeTableId).Insert(new LinetypeTableRecord { Name = "ByLayer" });
            ContinuousLinetype = Table(LinetypeTableId).Insert(new LinetypeTableRecord { Name = "Continuous" });
            Clayer = Table(LayerTableId).Insert(new LayerTableRecord { Name = "0" });
            Textstyle = Table(TextStyleTableId).Insert(new TextStyleTableRecord { Name = "Standard" });
            Table(RegAppTableId).Insert(new RegAppTableRecord { Name = "ACAD" });
            var styles = new DBDictionary();
            ((DBDictionary)NamedObjectsDictionaryId.Object).Insert("ACAD_TABLESTYLE", styles);
            Tablestyle = styles.Insert("Standard", new TableStyle());
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId ContinuousLinetype { get; }
        public ObjectId ByLayerLinetype { get; }
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Tablestyle { get; set; }
        /// <summary>
        /// Text size, linetype scale and measurement are fixed and read-only here, while the host's
        /// database lets each be set.
        /// </summary>
        public double Textsize { get; } = 2.5;
        public double Ltscale { get; } = 1;
        public AnnotationScale Cannoscale { get; } = new AnnotationScale();
        public MeasurementValue Measurement { get; } = MeasurementValue.Metric;

        /// <summary>Raised for every object a transaction opened for write, when that transaction commits.</summary>
        public event ObjectEventHandler ObjectModified;

        /// <summary>Finds an object by handle, erased ones included.</summary>
        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = _objects.TryGetValue(handle.Value, out var o) ? o.ObjectId : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>Loads one linetype from a .lin file found on the search path.</summary>
        public void LoadLineTypeFile(string linetypeName, string fileName)
        {
            var path = HostApplicationServices.Current.FindFile(fileName, this, FindFileHint.Default);
            var lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                var head = lines[i].Trim();
                if (!head.StartsWith("*", StringComparison.Ordinal)) continue;
                int comma = head.IndexOf(',');
                var name = comma < 0 ? head.Substring(1) : head.Substring(1, comma - 1);
                if (!string.Equals(name.Trim(), linetypeName, StringComparison.OrdinalIgnoreCase)) continue;
                double length = 0;
                var pattern = i + 1 < lines.Length ? lines[i + 1] : "";
                // Dashes follow the alignment field; text and shape elements in [...] carry no length.
                foreach (var part in System.Text.RegularExpressions.Regex.Replace(pattern, @"\[[^\]]*\]", "").Split(',').Skip(1))
                    if (double.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var dash))
                        length += Math.Abs(dash);
                var table = Table(LinetypeTableId);
                // Only the name and the total dash length are kept. No check is made for a
                // linetype already in the table, so loading the same name twice adds a second
                // record, where the host throws a duplicate-record error.
                table.Insert(new LinetypeTableRecord { Name = name.Trim(), PatternLength = length });
                return;
            }
            throw new Exception(ErrorStatus.UndefinedLineType, "Тип линии «" + linetypeName + "» не найден в " + fileName);
        }

        /// <summary>
        /// Disposing frees nothing here and the objects stay reachable, unlike the host, which
        /// releases the drawing.
        /// </summary>
        public void Dispose() { }

        internal IEnumerable<DBObject> Objects => _objects.Values;

        private SymbolTable Table(ObjectId id) => (SymbolTable)id.Object;

        /// <summary>Gives the object a handle and lets the running transaction know of it.</summary>
        internal ObjectId Register(DBObject o)
        {
            if (o.Database != null) throw new Exception(ErrorStatus.AlreadyInDb);
            o.Database = this;
            o.Handle = new Handle(_nextHandle++);
            _objects.Add(o.Handle.Value, o);
            TransactionManager.TopTransaction?.Track(o, true);
            o.OnAppended();
            return o.ObjectId;
        }

        internal void Forget(DBObject o)
        {
            _objects.Remove(o.Handle.Value);
            o.Database = null;
        }

        internal void RaiseModified(DBObject o) => ObjectModified?.Invoke(this, new ObjectEventArgs(o));
    }

    public abstract class DBObject : GraphicsInterface.Drawable
    {
        private List<TypedValue[]> _xdata = new List<TypedValue[]>();

        public Database Database { get; internal set; }
        public Handle Handle { get; internal set; }
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public bool IsErased { get; private set; }
        internal bool WriteEnabled { get; set; }
        public bool IsWriteEnabled => Database == null || WriteEnabled;

        public void AssertWriteEnabled()
        {
            if (!IsWriteEnabled) throw new Exception(ErrorStatus.NotOpenForWrite);
        }

        public void UpgradeOpen()
        {
            if (IsWriteEnabled) return;
            var tr = Database.TransactionManager.TopTransaction;
            if (tr != null) tr.Track(this, false); else WriteEnabled = true;
        }

        public void Erase()
        {
            AssertWriteEnabled();
            IsErased = true;
        }

        /// <summary>Extended data of every application; setting it replaces the data of the applications it names.</summary>
        public ResultBuffer XData
        {
            get => _xdata.Count == 0 ? null : new ResultBuffer(_xdata.SelectMany(a => a).ToArray());
            set
            {
                AssertWriteEnabled();
                var values = value?.AsArray() ?? new TypedValue[0];
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i].TypeCode != (int)DxfCode.ExtendedDataRegAppName) continue;
                    int end = i + 1;
                    while (end < values.Length && values[end].TypeCode != (int)DxfCode.ExtendedDataRegAppName) end++;
                    var app = (string)values[i].Value;
                    if (Database != null && !((RegAppTable)Database.RegAppTableId.Object).Has(app))
                        throw new Exception(ErrorStatus.RegappIdNotFound);
                    _xdata.RemoveAll(a => AppIs(a, app));
                    if (end > i + 1) _xdata.Add(values.Skip(i).Take(end - i).ToArray());
                    i = end - 1;
                }
            }
        }

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            var data = _xdata.FirstOrDefault(a => AppIs(a, applicationName));
            return data == null ? null : new ResultBuffer(data);
        }

        private static bool AppIs(TypedValue[] data, string app) =>
            string.Equals((string)data[0].Value, app, StringComparison.OrdinalIgnoreCase);

        /// <summary>Moves world points and directions of the extended data.</summary>
        internal void TransformXData(Matrix3d m)
        {
            foreach (var data in _xdata)
                for (int i = 0; i < data.Length; i++)
                {
                    if (!(data[i].Value is Point3d p)) continue;
                    switch ((DxfCode)data[i].TypeCode)
                    {
                        case DxfCode.ExtendedDataWorldXCoordinate: p = p.TransformBy(m); break;
                        case DxfCode.ExtendedDataWorldXDir:
                            var v = p.GetAsVector().TransformBy(m);
                            p = Point3d.Origin + (v.Length > 0 ? v.GetNormal() : v);
                            break;
                        default: continue;
                    }
                    data[i] = new TypedValue(data[i].TypeCode, p);
                }
        }

        /// <summary>DXF name the selection filters match (group 0).</summary>
        internal virtual string DxfName => GetType().Name.ToUpperInvariant();

        internal virtual void OnAppended() { }

        // State copies let an aborted transaction put its objects back as they were.
        private static IEnumerable<FieldInfo> StateFields(Type t)
        {
            for (; t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        private static object Copy(object v)
        {
            if (v is Array a) return a.Clone();
            if (v is List<TypedValue[]> x) return x.Select(d => (TypedValue[])d.Clone()).ToList();
            if (v != null && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                return Activator.CreateInstance(v.GetType(), v);
            return v;
        }

        internal object[] SaveState() => StateFields(GetType()).Select(f => Copy(f.GetValue(this))).ToArray();

        internal void RestoreState(object[] state)
        {
            int i = 0;
            foreach (var f in StateFields(GetType())) f.SetValue(this, Copy(state[i++]));
        }
    }

    public sealed class TransactionManager
    {
        private readonly Database _db;
        internal readonly List<Transaction> Active = new List<Transaction>();
        internal TransactionManager(Database db) { _db = db; }
        public Transaction TopTransaction => Active.Count == 0 ? null : Active[Active.Count - 1];
        public Transaction StartTransaction() => Push(new Transaction(_db));
        public OpenCloseTransaction StartOpenCloseTransaction() => Push(new OpenCloseTransaction(_db));

        private T Push<T>(T tr) where T : Transaction
        {
            Active.Add(tr);
            return tr;
        }
    }

    /// <summary>
    /// Hands out the objects of the database; what it opened for write or created is kept on commit and put back
    /// on abort (a dispose without commit aborts). A nested transaction passes its work to the outer one on commit.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Database _db;
        private readonly List<(DBObject Object, object[] State)> _saved = new List<(DBObject, object[])>();
        private readonly List<DBObject> _created = new List<DBObject>();
        private readonly List<DBObject> _enabled = new List<DBObject>();
        private readonly HashSet<DBObject> _touched = new HashSet<DBObject>();
        private bool _ended;

        internal Transaction(Database db) { _db = db; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull || id.Database == null) throw new Exception(ErrorStatus.NullObjectId);
            var o = id.Object;
            if (o.IsErased && !openErased) throw new Exception(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite) Track(o, false);
            return o;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.Database == null) throw new Exception(ErrorStatus.NotInDatabase);
            Track(obj, true);
        }

        internal void Track(DBObject o, bool created)
        {
            if (_touched.Add(o))
            {
                if (created) _created.Add(o);
                else _saved.Add((o, o.SaveState()));
            }
            if (o.WriteEnabled) return;
            o.WriteEnabled = true;
            _enabled.Add(o);
        }

        public void Commit()
        {
            End();
            var outer = _db.TransactionManager.TopTransaction;
            if (outer != null)
            {
                outer._saved.AddRange(_saved);
                outer._created.AddRange(_created);
                outer._enabled.AddRange(_enabled);
                outer._touched.UnionWith(_touched);
                return;
            }
            foreach (var o in _enabled) o.WriteEnabled = false;
            foreach (var o in _touched.ToList())
                if (!o.IsErased && o.Database == _db) _db.RaiseModified(o);
        }

        public void Abort()
        {
            End();
            for (int i = _saved.Count - 1; i >= 0; i--) _saved[i].Object.RestoreState(_saved[i].State);
            foreach (var o in _enabled) o.WriteEnabled = false;
            foreach (var o in _created) if (o.Database == _db) _db.Forget(o);
        }

        private void End()
        {
            if (_ended) throw new InvalidOperationException("Транзакция уже завершена.");
            _ended = true;
            _db.TransactionManager.Active.Remove(this);
        }

        public void Dispose()
        {
            if (!_ended) Abort();
        }
    }

    /// <summary>
    /// An open-close transaction behaves exactly as a Transaction here and joins the manager's
    /// stack, so it becomes TopTransaction; the host's opens and closes objects one by one outside
    /// that stack.
    /// </summary>
    public sealed class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(Database db) : base(db) { }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private List<ObjectId> _records = new List<ObjectId>();

        public bool Has(string name) => Find(name) != null;

        public ObjectId this[string name] =>
            Find(name)?.ObjectId ?? throw new Exception(ErrorStatus.KeyNotFound, "Нет записи «" + name + "»");

        public ObjectId Add(SymbolTableRecord record)
        {
            AssertWriteEnabled();
            if (Has(record.Name)) throw new Exception(ErrorStatus.DuplicateKey);
            return Insert(record);
        }

        internal ObjectId Insert(SymbolTableRecord record)
        {
            var id = Database.Register(record);
            _records.Add(id);
            return id;
        }

        private SymbolTableRecord Find(string name) => _records.Where(r => !r.IsErased).Select(r => (SymbolTableRecord)r.Object)
            .FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<ObjectId> GetEnumerator() => _records.Where(r => !r.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class LinetypeTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }

    public sealed class RegAppTableRecord : SymbolTableRecord { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public bool IsPlottable { get; set; } = true;
    }

    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
        public double PatternLength { get; set; }
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public GraphicsInterface.FontDescriptor Font { get; set; }
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private List<ObjectId> _entities = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            AssertWriteEnabled();
            var id = Database.Register(entity);
            entity.WriteEnabled = true;
            _entities.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _entities.Where(e => !e.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private List<DBDictionaryEntry> _entries = new List<DBDictionaryEntry>();

        public int Count => _entries.Count;
        public bool Contains(string key) => IndexOf(key) >= 0;

        public ObjectId GetAt(string key)
        {
            int i = IndexOf(key);
            if (i < 0) throw new Exception(ErrorStatus.KeyNotFound, "Нет ключа «" + key + "»");
            return _entries[i].Value;
        }

        public ObjectId SetAt(string key, DBObject value)
        {
            AssertWriteEnabled();
            return Insert(key, value);
        }

        internal ObjectId Insert(string key, DBObject value)
        {
            var id = value.Database == null ? Database.Register(value) : value.ObjectId;
            int i = IndexOf(key);
            if (i >= 0) _entries[i] = new DBDictionaryEntry(_entries[i].Key, id);
            else _entries.Add(new DBDictionaryEntry(key, id));
            return id;
        }

        public ObjectId Remove(string key)
        {
            AssertWriteEnabled();
            var id = GetAt(key);
            _entries.RemoveAt(IndexOf(key));
            return id;
        }

        private int IndexOf(string key) =>
            _entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => _entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Xrecord : DBObject
    {
        private TypedValue[] _data;

        public ResultBuffer Data
        {
            get => _data == null ? null : new ResultBuffer(_data);
            set { AssertWriteEnabled(); _data = value?.AsArray(); }
        }
    }

    public sealed class TableStyle : DBObject { }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) =>
            ((BlockTable)db.BlockTableId.Object)[BlockTableRecord.ModelSpace];
    }

    /// <summary>Host services: the working database and the file search (current and program folders).</summary>
    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();
        public static Database WorkingDatabase { get; set; }

        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            // The hint and the database are ignored, and only these two folders are searched,
            // unlike the host, which uses its support file search path.
            foreach (var folder in new[] { Environment.CurrentDirectory, AppDomain.CurrentDomain.BaseDirectory })
            {
                var path = Path.Combine(folder, fileName);
                if (File.Exists(path)) return Path.GetFullPath(path);
            }
            throw new Exception(ErrorStatus.FileNotFound, "Файл «" + fileName + "» не найден");
        }
    }
}
