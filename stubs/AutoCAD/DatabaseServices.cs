// Stand-in for the AutoCAD .NET drawing database (Autodesk.AutoCAD.DatabaseServices): database, transactions, ids, entities, block records, symbol tables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public enum DxfCode { Start = 0, LayerName = 8 }

    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3,
        MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9,
        BaseLeft = 10, BaseCenter = 11, BaseRight = 12
    }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        private readonly long handle;
        internal ObjectId(Database database, long handle) { Database = database; this.handle = handle; }
        public static ObjectId Null => default;
        public Database Database { get; }
        public Handle Handle => new Handle(handle);
        public bool IsNull => handle == 0;
        public bool IsValid => Object != null;
        public bool IsErased => Object?.IsErased ?? false;
        public RXClass ObjectClass => Object == null ? null : RXObject.GetClass(Object.GetType());
        internal DBObject Object => IsNull ? null : Database?.Find(handle);
        public bool Equals(ObjectId other) => handle == other.handle && Database == other.Database;
        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => $"({handle})";
    }

    public class ObjectIdCollection : Collection<ObjectId>
    {
        public ObjectIdCollection(ObjectId[] ids) : base(ids.ToList()) { }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer
    {
        private readonly List<TypedValue> values = new List<TypedValue>();
        public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values); }
        public void Add(TypedValue value) => values.Add(value);
        public TypedValue[] AsArray() => values.ToArray();
    }

    /// <summary>
    /// The drawing: every object added gets a unique id and handle and stays the same instance for
    /// every transaction. A transaction disposed without Commit drops the objects added in it.
    /// </summary>
    public sealed class Database
    {
        private readonly SortedDictionary<long, DBObject> objects = new SortedDictionary<long, DBObject>();
        private readonly List<Transaction> openTransactions = new List<Transaction>();
        private long nextHandle = 0x100000;

        internal Database()
        {
            TransactionManager = new TransactionManager(this);
            var styles = new TextStyleTable();
            TextStyleTableId = Add(styles, null);
            Textstyle = styles.Add(new TextStyleTableRecord { Name = "Standard", Font = new GraphicsInterface.FontDescriptor("Arial", false, false, 0, 0) });
            var tableStyles = new DBDictionary();
            TableStyleDictionaryId = Add(tableStyles, null);
            Tablestyle = tableStyles.SetAt("Standard", new TableStyle());
            LayoutDictionaryId = Add(new DBDictionary(), null);
            LayoutManager = new LayoutManager(this);
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId TableStyleDictionaryId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Tablestyle { get; set; }
        public double Textsize { get; set; } = 2.5;
        public ObjectId CurrentSpaceId => ((Layout)LayoutManager.GetLayoutId(LayoutManager.CurrentLayout).Object).BlockTableRecordId;
        internal LayoutManager LayoutManager { get; }
        internal readonly Dictionary<(long Owner, string Key), ObjectId> Networks = new Dictionary<(long Owner, string Key), ObjectId>();
        internal ObjectId ModelSpaceId => ((Layout)LayoutManager.GetLayoutId("Model").Object).BlockTableRecordId;

        /// <summary>The model space extents; an empty model space gives the inverted 1e20 box.</summary>
        public Point3d Extmin => Extent(Math.Min, 1e20);
        public Point3d Extmax => Extent(Math.Max, -1e20);

        public ObjectId AddDBObject(DBObject obj) => Add(obj, null);

        internal IEnumerable<DBObject> Objects => objects.Values.ToList();

        internal DBObject Find(long handle) => objects.TryGetValue(handle, out var obj) ? obj : null;

        internal ObjectId Add(DBObject obj, DBObject owner)
        {
            if (!obj.ObjectId.IsNull) throw new InvalidOperationException("eAlreadyInDb");
            long handle = nextHandle++;
            objects[handle] = obj;
            obj.ObjectId = new ObjectId(this, handle);
            obj.OwnerId = owner?.ObjectId ?? ObjectId.Null;
            openTransactions.LastOrDefault()?.Added.Add(obj);
            return obj.ObjectId;
        }

        internal void Open(Transaction tr) => openTransactions.Add(tr);

        internal void Close(Transaction tr, bool commit)
        {
            openTransactions.Remove(tr);
            if (!commit)
                foreach (var obj in tr.Added) objects.Remove(obj.Handle.Value);
        }

        private Point3d Extent(Func<double, double, double> pick, double empty)
        {
            var points = ((BlockTableRecord)ModelSpaceId.Object).Select(id => id.Object).SelectMany(ExtentPoints).ToList();
            if (points.Count == 0) return new Point3d(empty, empty, empty);
            return new Point3d(points.Select(p => p.X).Aggregate(pick), points.Select(p => p.Y).Aggregate(pick), points.Select(p => p.Z).Aggregate(pick));
        }

        private static IEnumerable<Point3d> ExtentPoints(DBObject obj)
        {
            switch (obj)
            {
                case Line line: return new[] { line.StartPoint, line.EndPoint };
                case Circle c: return new[] { c.Center + c.Radius * new Vector3d(1, 1, 0), c.Center - c.Radius * new Vector3d(1, 1, 0) };
                case DBText text: return new[] { text.Position };
                case BlockReference block: return new[] { block.Position };
                default: return new Point3d[0];
            }
        }
    }

    public sealed class TransactionManager
    {
        private readonly Database database;
        internal TransactionManager(Database database) { this.database = database; }
        public Transaction StartTransaction() => new Transaction(database);
    }

    public class Transaction : IDisposable
    {
        private readonly Database database;
        private bool ended;
        internal readonly List<DBObject> Added = new List<DBObject>();

        internal Transaction(Database database)
        {
            this.database = database;
            database.Open(this);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        /// <summary>
        /// The mode is ignored, so an object opened ForRead can still be changed. AutoCAD throws
        /// eNotOpenForWrite in that case.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            var obj = id.Object ?? throw new InvalidOperationException(id.IsNull ? "eNullObjectId" : "eUnknownHandle");
            if (obj.IsErased && !openErased) throw new InvalidOperationException("eWasErased");
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && !Added.Contains(obj)) Added.Add(obj);
        }

        public void Commit() => End(true);

        /// <summary>
        /// Disposing without Commit removes only the objects added in this transaction. Property
        /// changes and Erase calls on existing objects stay, because each object is the same
        /// instance. AutoCAD undoes all of them on abort.
        /// </summary>
        public void Dispose() => End(false);

        private void End(bool commit)
        {
            if (ended) return;
            ended = true;
            database.Close(this, commit);
        }
    }

    public abstract class DBObject : RXObject
    {
        public ObjectId ObjectId { get; internal set; }
        public ObjectId Id => ObjectId;
        public ObjectId OwnerId { get; internal set; }
        public Database Database => ObjectId.Database;
        public Handle Handle => ObjectId.Handle;
        public bool IsErased { get; private set; }
        public void Erase() => IsErased = true;
        /// <summary>
        /// Upgrading and downgrading do nothing here, because GetObject never enforces the open
        /// mode.
        /// </summary>
        public void UpgradeOpen() { }
        public void DowngradeOpen() { }
    }

    public abstract class Entity : DBObject
    {
        private static IntPtr subentityPE;

        public string Layer { get; set; }
        public Color Color { get; set; } = Color.ByLayer;
        public bool Visible { get; set; } = true;

        /// <summary>Lines, circles, texts and block references offer the persistent-subentity protocol extension.</summary>
        internal override IntPtr ProtocolExtension(RXClass protocolClass)
        {
            if (!protocolClass.Is(typeof(AssocPersSubentityIdPE)) || !(this is Line || this is Circle || this is DBText || this is BlockReference))
                return IntPtr.Zero;
            if (subentityPE == IntPtr.Zero) subentityPE = PointerTo(new AssocPersSubentityIdPE());
            return subentityPE;
        }
    }

    public class Line : Entity
    {
        public Line() { }
        public Line(Point3d startPoint, Point3d endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
    }

    public class Circle : Entity
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius)
        {
            Center = center;
            Normal = normal;
            Radius = radius;
        }
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; }
        public double Diameter { get => 2 * Radius; set => Radius = value / 2; }
    }

    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public AttachmentPoint Justify { get; set; } = AttachmentPoint.BaseLeft;
        public double Rotation { get; set; }
        public double Height { get; set; }
    }

    public class BlockReference : Entity
    {
        internal BlockReference() { }
        public Point3d Position { get; set; }
    }

    public class Viewport : Entity { }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> entities = new List<ObjectId>();

        public ObjectId LayoutId { get; internal set; }
        public bool IsLayout => !LayoutId.IsNull;

        /// <summary>Adds the entity to the database with the database defaults: current layer and text size.</summary>
        public ObjectId AppendEntity(Entity entity)
        {
            if (entity.Layer == null) entity.Layer = ApplicationServices.Core.Application.GetSystemVariable("CLAYER").ToString();
            if (entity is DBText text && text.Height == 0) text.Height = Database.Textsize;
            var id = Database.Add(entity, this);
            entities.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => entities.Where(id => id.IsValid && !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly Dictionary<string, ObjectId> records = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string name) => records.TryGetValue(name, out var id) && id.IsValid && !id.IsErased;

        public ObjectId this[string name] => Has(name) ? records[name] : throw new KeyNotFoundException(name);

        public ObjectId Add(SymbolTableRecord record)
        {
            if (Has(record.Name)) throw new ArgumentException("eDuplicateRecordName: " + record.Name);
            return records[record.Name] = Database.Add(record, this);
        }

        public IEnumerator<ObjectId> GetEnumerator() => records.Values.Where(id => id.IsValid && !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TextStyleTable : SymbolTable { }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public GraphicsInterface.FontDescriptor Font { get; set; }
        public double TextSize { get; set; }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database database) => database.ModelSpaceId;
    }
}
