// Stands in for AutoCAD's drawing database (acdbmgd) here: objects kept in memory by handle, handed out by
// transactions as they are; a transaction neither locks nor rolls back. AutoCAD supplies the real one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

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

        /// <summary>A new drawing: model space and one paper space, with their layouts.</summary>
        internal Database()
        {
            TransactionManager = new TransactionManager();
            var blockTable = new BlockTable();
            BlockTableId = Register(blockTable);
            var layouts = new DBDictionary();
            LayoutDictionaryId = Register(layouts);
            CurrentSpaceId = AddSpace(blockTable, layouts, BlockTableRecord.ModelSpace, "Model", 0);
            AddSpace(blockTable, layouts, "*Paper_Space", "Layout1", 1);
            TileMode = true;
        }

        public TransactionManager TransactionManager { get; }

        public ObjectId BlockTableId { get; }

        public ObjectId LayoutDictionaryId { get; }

        public ObjectId CurrentSpaceId { get; }

        public bool TileMode { get; }

        internal ObjectId Register(DBObject obj)
        {
            obj.Database = this;
            obj.Handle = new Handle(_nextHandle++);
            _objects[obj.Handle.Value] = obj;
            return obj.ObjectId;
        }

        private ObjectId AddSpace(BlockTable blockTable, DBDictionary layouts, string blockName, string layoutName, int tabOrder)
        {
            var space = new BlockTableRecord { Name = blockName };
            ObjectId spaceId = blockTable.Add(space);
            var layout = new Layout(layoutName, tabOrder, spaceId);
            space.LayoutId = Register(layout);
            layouts.SetAt(layoutName, layout);
            return spaceId;
        }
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
        internal Transaction()
        {
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.IsNull) throw new ArgumentException("eNullObjectId");
            return id.Target;
        }

        public void Commit()
        {
        }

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

        public Handle Handle { get; internal set; }

        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);

        public ObjectId OwnerId { get; internal set; }

        public void Dispose()
        {
        }
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        private readonly List<ObjectId> _records = new List<ObjectId>();

        public ObjectId this[string key] => _records.First(id => Matches(id, key));

        public bool Has(string key) => _records.Any(id => Matches(id, key));

        public ObjectId Add(SymbolTableRecord value)
        {
            value.OwnerId = ObjectId;
            _records.Add(Database.Register(value));
            return value.ObjectId;
        }

        public IEnumerator GetEnumerator() => _records.GetEnumerator();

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

        public bool IsLayout => !LayoutId.IsNull;

        public ObjectId LayoutId { get; internal set; }

        public IEnumerator<ObjectId> GetEnumerator() => _entities.GetEnumerator();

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

        public bool Contains(string entryName) => _entries.Any(entry => Matches(entry, entryName));

        public ObjectId GetAt(string entryName) => _entries.First(entry => Matches(entry, entryName)).Value;

        internal void SetAt(string searchKey, DBObject newValue)
        {
            newValue.OwnerId = ObjectId;
            _entries.Add(new DBDictionaryEntry(searchKey, newValue.ObjectId));
        }

        public IEnumerator GetEnumerator() => _entries.GetEnumerator();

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

        public string LayoutName { get; }

        public int TabOrder { get; }

        public ObjectId BlockTableRecordId { get; }
    }
}
