// Stands in for AutoCAD's drawing database (acdbmgd) here: objects kept in memory by handle, handed out by
// transactions as they are; a transaction neither locks nor rolls back. AutoCAD supplies the real one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1
    }

    public struct Handle
    {
        internal readonly long Value;

        public Handle(long value)
        {
            Value = value;
        }

        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId
    {
        internal readonly DBObject Target;

        internal ObjectId(DBObject target)
        {
            Target = target;
        }

        public static ObjectId Null => default;

        public bool IsNull => Target == null;

        public static bool operator ==(ObjectId a, ObjectId b) => a.Target == b.Target;

        public static bool operator !=(ObjectId a, ObjectId b) => a.Target != b.Target;

        public override bool Equals(object obj) => obj is ObjectId other && other.Target == Target;

        public override int GetHashCode() => Target == null ? 0 : RuntimeHelpers.GetHashCode(Target);
    }

    public sealed class Database
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;

        /// <summary>
        /// A new drawing: model space and one paper space, with their layouts, and the layer, linetypes,
        /// text style and dimension style that a new drawing has.
        /// </summary>
        internal Database()
        {
            TransactionManager = new TransactionManager();
            var blockTable = new BlockTable();
            BlockTableId = Register(blockTable);
            var layouts = new DBDictionary();
            LayoutDictionaryId = Register(layouts);
            CurrentSpaceId = AddSpace(BlockTableRecord.ModelSpace, "Model", 0);
            AddSpace("*Paper_Space", "Layout1", 1);
            TileMode = true;
            var continuous = new LinetypeTableRecord { Name = "Continuous" };
            LinetypeTableId = AddTable(new LinetypeTable(), new LinetypeTableRecord { Name = "ByBlock" }, new LinetypeTableRecord { Name = "ByLayer" }, continuous);
            LayerTableId = AddTable(new LayerTable(), new LayerTableRecord { Name = "0", LinetypeObjectId = continuous.ObjectId });
            TextStyleTableId = AddTable(new TextStyleTable(), new TextStyleTableRecord { Name = "Standard" });
            var standard = new DimStyleTableRecord { Name = "Standard" };
            DimStyleTableId = AddTable(new DimStyleTable(), standard);
            Dimstyle = standard.ObjectId;
        }

        public TransactionManager TransactionManager { get; }

        public ObjectId BlockTableId { get; }

        public ObjectId LayerTableId { get; }

        public ObjectId LinetypeTableId { get; }

        public ObjectId TextStyleTableId { get; }

        public ObjectId DimStyleTableId { get; }

        public ObjectId LayoutDictionaryId { get; }

        public ObjectId CurrentSpaceId { get; internal set; }

        public bool TileMode { get; internal set; }

        public ObjectId Dimstyle { get; }

        /// <summary>Empty: no drawing file is read or written here.</summary>
        public string Filename => "";

        /// <summary>
        /// Insunits and Measurement are fixed values here; AutoCAD reads them from the drawing's
        /// INSUNITS and MEASUREMENT variables.
        /// </summary>
        public UnitsValue Insunits => UnitsValue.Undefined;

        public MeasurementValue Measurement => MeasurementValue.English;

        // Limits and extents are not kept or computed here: the origin.
        public Point2d Limmin => default;

        public Point2d Limmax => default;

        public Point3d Extmin => default;

        public Point3d Extmax => default;

        public Point3d Pextmin => default;

        public Point3d Pextmax => default;

        internal IEnumerable<DBObject> Objects => _objects.Values;

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
            => _objects.TryGetValue(objHandle.Value, out DBObject obj) ? obj.ObjectId : ObjectId.Null;

        /// <summary>Copies each entity into the owner block, attributes too, and maps each source id to its copy.</summary>
        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation)
        {
            var owner = (BlockTableRecord)id.Target;
            foreach (ObjectId source in identifiers)
            {
                var copy = (Entity)source.Target.Copy();
                owner.AppendEntity(copy);
                if (source.Target is BlockReference reference)
                    foreach (ObjectId attributeId in reference.AttributeCollection)
                        ((BlockReference)copy).AttributeCollection.AppendAttribute((AttributeReference)attributeId.Target.Copy());
                mapping.Add(source, copy.ObjectId);
            }
        }

        /// <summary>Keeps every id: no references are tracked here, so nothing counts as in use.</summary>
        public void Purge(ObjectIdCollection ids)
        {
        }

        /// <summary>No xref file is read here.</summary>
        public void ReloadXrefs(ObjectIdCollection xrefIds)
        {
        }

        /// <summary>No xref file is read here.</summary>
        public void UnloadXrefs(ObjectIdCollection xrefIds)
        {
        }

        public void DetachXref(ObjectId xrefId) => xrefId.Target.Erase();

        internal ObjectId Register(DBObject obj)
        {
            obj.Database = this;
            obj.Handle = new Handle(_nextHandle++);
            _objects[obj.Handle.Value] = obj;
            return obj.ObjectId;
        }

        /// <summary>A space block with its layout, as LayoutManager.CreateLayout makes one.</summary>
        internal ObjectId AddSpace(string blockName, string layoutName, int tabOrder)
        {
            var space = new BlockTableRecord { Name = blockName };
            ObjectId spaceId = ((BlockTable)BlockTableId.Target).Add(space);
            space.LayoutId = ((DBDictionary)LayoutDictionaryId.Target).SetAt(layoutName, new Layout(layoutName, tabOrder, spaceId));
            return spaceId;
        }

        private ObjectId AddTable(SymbolTable table, params SymbolTableRecord[] records)
        {
            Register(table);
            foreach (SymbolTableRecord record in records)
                table.Add(record);
            return table.ObjectId;
        }
    }

    public enum UnitsValue
    {
        Undefined = 0
    }

    public enum MeasurementValue
    {
        English = 0,
        Metric = 1
    }

    public class TransactionManager
    {
        internal TransactionManager()
        {
        }

        public Transaction StartTransaction() => new Transaction();

        public OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction();
    }

    public class Transaction : IDisposable
    {
        private bool _committed;

        internal Transaction()
        {
        }

        /// <summary>Hands out the object as it is, until the transaction is committed: then it opens nothing more.</summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            // These throw standard .NET exceptions carrying AutoCAD's error names; AutoCAD itself
            // throws Autodesk.AutoCAD.Runtime.Exception with those error statuses.
            if (_committed) throw new InvalidOperationException("eNoActiveTransactions");
            if (id.IsNull) throw new ArgumentException("eNullObjectId");
            if (id.Target.IsErased) throw new InvalidOperationException("eWasErased");
            // The mode is ignored and the same object is handed out, so one opened ForRead can be
            // changed here; AutoCAD refuses that with eNotOpenForWrite.
            return id.Target;
        }

        /// <summary>Does nothing here: AppendEntity and Add have already put the object in the database.</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
        }

        public void Commit() => _committed = true;

        public void Dispose()
        {
        }
    }

    public class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction()
        {
        }
    }

    public abstract class DBObject : IDisposable
    {
        internal Database Database;

        internal bool IsErased;

        public Handle Handle { get; internal set; }

        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);

        public ObjectId OwnerId { get; internal set; }

        /// <summary>Opens nothing here: every object is handed out as it is.</summary>
        public void UpgradeOpen()
        {
        }

        /// <summary>An erased object stays in the database; transactions refuse it and enumerations skip it.</summary>
        public void Erase() => IsErased = true;

        public void Dispose()
        {
        }

        /// <summary>Puts a new object into this one's database, owned by this one.</summary>
        internal ObjectId Own(DBObject obj)
        {
            obj.OwnerId = ObjectId;
            return Database.Register(obj);
        }

        /// <summary>A copy that is in no database yet.</summary>
        internal virtual DBObject Copy()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.Database = null;
            return copy;
        }

        /// <summary>The ids that are not erased, copied so that the caller may change the list while it enumerates.</summary>
        internal static List<ObjectId> Live(IEnumerable<ObjectId> ids) => ids.Where(id => !id.Target.IsErased).ToList();
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        private readonly List<ObjectId> _records = new List<ObjectId>();

        /// <summary>
        /// A missing name makes First throw InvalidOperationException in this stub; AutoCAD throws
        /// its runtime exception with eKeyNotFound.
        /// </summary>
        public ObjectId this[string key] => Live(_records).First(id => Matches(id, key));

        public bool Has(string key) => Live(_records).Any(id => Matches(id, key));

        /// <summary>
        /// Appends even when the name is already in the table; AutoCAD refuses a duplicate name
        /// with eDuplicateRecordName.
        /// </summary>
        public ObjectId Add(SymbolTableRecord value)
        {
            _records.Add(Own(value));
            return value.ObjectId;
        }

        public IEnumerator GetEnumerator() => Live(_records).GetEnumerator();

        private static bool Matches(ObjectId id, string key)
            => string.Equals(((SymbolTableRecord)id.Target).Name, key, StringComparison.OrdinalIgnoreCase);
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public sealed class BlockTable : SymbolTable
    {
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _entities = new List<ObjectId>();

        public static string ModelSpace => "*Model_Space";

        public Point3d Origin { get; set; }

        /// <summary>
        /// Comments, IsAnonymous, IsFromExternalReference, IsFromOverlayReference and XrefStatus
        /// are fixed here (empty, false, NotAnXref); AutoCAD reports each from the record.
        /// </summary>
        public string Comments { get; } = "";

        public bool IsLayout => !LayoutId.IsNull;

        public ObjectId LayoutId { get; internal set; }

        public bool IsAnonymous { get; }

        public bool HasAttributeDefinitions => Live(_entities).Any(id => id.Target is AttributeDefinition);

        public bool IsFromExternalReference { get; }

        public bool IsFromOverlayReference { get; }

        public string PathName { get; set; } = "";

        public XrefStatus XrefStatus { get; }

        public ObjectId AppendEntity(Entity entity)
        {
            _entities.Add(Own(entity));
            return entity.ObjectId;
        }

        /// <summary>
        /// directOnly and forceValidity are ignored: only references to this block itself are
        /// listed, where AutoCAD with directOnly false also returns indirect references through
        /// blocks that nest this one.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var ids = new ObjectIdCollection();
            foreach (BlockReference reference in Database.Objects.OfType<BlockReference>())
                if (!reference.IsErased && reference.BlockId == ObjectId)
                    ids.Add(reference.ObjectId);
            return ids;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Live(_entities).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value)
        {
            Key = key;
            Value = value;
        }

        internal string Key { get; }

        public ObjectId Value { get; }
    }

    public sealed class DBDictionary : DBObject, IEnumerable
    {
        private readonly List<DBDictionaryEntry> _entries = new List<DBDictionaryEntry>();

        public bool Contains(string entryName) => Entries.Any(entry => Matches(entry, entryName));

        /// <summary>
        /// A missing key makes First throw InvalidOperationException here; AutoCAD throws
        /// eKeyNotFound.
        /// </summary>
        public ObjectId GetAt(string entryName) => Entries.First(entry => Matches(entry, entryName)).Value;

        /// <summary>
        /// Always appends, so setting an existing key adds a second entry; AutoCAD's SetAt replaces
        /// the entry under that key.
        /// </summary>
        internal ObjectId SetAt(string searchKey, DBObject newValue)
        {
            _entries.Add(new DBDictionaryEntry(searchKey, Own(newValue)));
            return newValue.ObjectId;
        }

        internal void SetName(string oldName, string newName)
        {
            int index = _entries.FindIndex(entry => !entry.Value.Target.IsErased && Matches(entry, oldName));
            _entries[index] = new DBDictionaryEntry(newName, _entries[index].Value);
        }

        public IEnumerator GetEnumerator() => Entries.GetEnumerator();

        private List<DBDictionaryEntry> Entries => _entries.Where(entry => !entry.Value.Target.IsErased).ToList();

        private static bool Matches(DBDictionaryEntry entry, string key)
            => string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase);
    }

    public class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType)
        {
            ModelType = modelType;
        }

        public bool ModelType { get; }

        public string CanonicalMediaName { get; internal set; }

        /// <summary>
        /// Copies only the media name; AutoCAD's CopyFrom copies all the plot settings.
        /// </summary>
        public void CopyFrom(DBObject otherObject) => CanonicalMediaName = ((PlotSettings)otherObject).CanonicalMediaName;
    }

    public sealed class Layout : PlotSettings
    {
        internal Layout(string layoutName, int tabOrder, ObjectId blockTableRecordId)
            : base(tabOrder == 0)
        {
            LayoutName = layoutName;
            TabOrder = tabOrder;
            BlockTableRecordId = blockTableRecordId;
        }

        public string LayoutName { get; internal set; }

        public int TabOrder { get; }

        public ObjectId BlockTableRecordId { get; }
    }

    /// <summary>Acts on the active document's database, as AutoCAD's does.</summary>
    public class LayoutManager
    {
        internal LayoutManager()
        {
        }

        public static LayoutManager Current { get; } = new LayoutManager();

        private static Database Database => ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;

        /// <summary>Setting it makes that layout's space the current one; an unknown name throws.</summary>
        public string CurrentLayout
        {
            get => ((Layout)((BlockTableRecord)Database.CurrentSpaceId.Target).LayoutId.Target).LayoutName;
            set
            {
                Layout layout = GetLayout(value);
                Database.CurrentSpaceId = layout.BlockTableRecordId;
                Database.TileMode = layout.ModelType;
            }
        }

        public ObjectId CreateLayout(string newLayoutName)
        {
            int tabOrder = Database.Objects.OfType<Layout>().Where(layout => !layout.IsErased).Max(layout => layout.TabOrder) + 1;
            ObjectId spaceId = Database.AddSpace("*Paper_Space" + (tabOrder - 2), newLayoutName, tabOrder);
            return ((BlockTableRecord)spaceId.Target).LayoutId;
        }

        /// <summary>A new layout with copies of the entities of the given one.</summary>
        public void CopyLayout(string copyname, string newname)
        {
            var space = (BlockTableRecord)GetLayout(copyname).BlockTableRecordId.Target;
            var ids = new ObjectIdCollection();
            foreach (ObjectId id in space)
                ids.Add(id);
            Database.DeepCloneObjects(ids, ((Layout)CreateLayout(newname).Target).BlockTableRecordId, new IdMapping(), false);
        }

        public void RenameLayout(string oldName, string newName)
        {
            GetLayout(oldName).LayoutName = newName;
            ((DBDictionary)Database.LayoutDictionaryId.Target).SetName(oldName, newName);
        }

        public void DeleteLayout(string delLayout)
        {
            Layout layout = GetLayout(delLayout);
            layout.BlockTableRecordId.Target.Erase();
            layout.Erase();
        }

        private static Layout GetLayout(string name) => (Layout)((DBDictionary)Database.LayoutDictionaryId.Target).GetAt(name).Target;
    }

    public enum XrefStatus
    {
        NotAnXref = 0,
        Resolved = 1
    }

    public enum FindFileHint
    {
        XRefDrawing
    }

    public class HostApplicationServices
    {
        internal HostApplicationServices()
        {
        }

        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        /// <summary>Looks only at the path as given; no search path is kept here.</summary>
        public string FindFile(string fileName, Database database, FindFileHint hint)
            => File.Exists(fileName) ? Path.GetFullPath(fileName) : throw new FileNotFoundException("eFileNotFound", fileName);
    }

    public class ObjectIdCollection : IEnumerable
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        public int Count => _ids.Count;

        public int Add(ObjectId value)
        {
            _ids.Add(value);
            return _ids.Count - 1;
        }

        public IEnumerator GetEnumerator() => _ids.GetEnumerator();
    }

    public class DBObjectCollection : IEnumerable
    {
        private readonly List<DBObject> _objects = new List<DBObject>();

        internal DBObjectCollection()
        {
        }

        public int Count => _objects.Count;

        public DBObject this[int index] => _objects[index];

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
    }

    public class IdMapping
    {
        private readonly Dictionary<ObjectId, IdPair> _pairs = new Dictionary<ObjectId, IdPair>();

        public IdPair this[ObjectId key] => _pairs[key];

        internal void Add(ObjectId key, ObjectId value) => _pairs[key] = new IdPair(value);
    }

    public struct IdPair
    {
        internal IdPair(ObjectId value)
        {
            Value = value;
        }

        public ObjectId Value { get; }
    }
}
