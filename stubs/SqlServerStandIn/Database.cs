// Stand-in for SQL Server: no SQL Server can be had on these machines, and no Entity Framework 6 provider
// exists for a database that loads on both x86 and Arm here, so EF's command trees are evaluated over
// in-memory tables. This file holds the databases (one per Data Source, shared by the whole process; one
// whose Data Source is a file's path is kept in that file, see DatabaseFile), their tables laid out from EF's
// store model, and the undo log that transactions roll back.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SqlServerStandIn
{
    /// <summary>An immutable record: a shape (names to ordinals) and its values. Table rows, joined pairs and
    /// projected rows are all records.</summary>
    internal sealed class Row
    {
        public readonly RowShape Shape;
        public readonly object[] Values;

        public Row(RowShape shape, object[] values) { Shape = shape; Values = values; }

        public object this[string name] => Values[Shape.Ordinal(name)];
    }

    internal sealed class RowShape
    {
        public readonly string[] Names;
        private readonly Dictionary<string, int> _ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public RowShape(IEnumerable<string> names)
        {
            Names = names.ToArray();
            for (var i = 0; i < Names.Length; i++) _ordinals[Names[i]] = i;
        }

        public int Ordinal(string name) =>
            _ordinals.TryGetValue(name, out var i) ? i : throw new StandInException($"Invalid column name '{name}'.");
    }

    internal sealed class Column
    {
        private static readonly DateTime SmallestDateTime = new DateTime(1753, 1, 1);

        public string Name;
        public Type ClrType;
        public string StoreType;
        public int? MaxLength;
        public byte? Scale;
        public bool Nullable, Identity;
        public bool IsRowVersion => StoreType == "rowversion" || StoreType == "timestamp";

        /// <summary>A value as the column keeps it: of its type, decimals rounded to its scale, fixed-length
        /// strings padded; too long a string or too early a datetime is refused as SQL Server refuses it.</summary>
        public object Store(object value)
        {
            value = Values.Convert(value, ClrType);
            switch (value)
            {
                case string s when MaxLength.HasValue:
                    if (s.TrimEnd(' ').Length > MaxLength) throw new StandInException($"String or binary data would be truncated in column '{Name}'.");
                    return StoreType == "char" || StoreType == "nchar" ? s.PadRight(MaxLength.Value) : s.Substring(0, Math.Min(s.Length, MaxLength.Value));
                case byte[] b when MaxLength.HasValue && b.Length > MaxLength:
                    throw new StandInException($"String or binary data would be truncated in column '{Name}'.");
                case decimal d when Scale.HasValue:
                    return Math.Round(d, Scale.Value, MidpointRounding.AwayFromZero);
                case DateTime d when (StoreType == "datetime" || StoreType == "smalldatetime") && d < SmallestDateTime:
                    throw new StandInException($"The conversion of a datetime2 data type to a datetime data type resulted in an out-of-range value (column '{Name}').");
                default: return value;
            }
        }
    }

    internal sealed class Table
    {
        public readonly string Name;
        public readonly Column[] Columns;
        public readonly RowShape Shape;
        public readonly int[] Key;
        public readonly List<Row> Rows = new List<Row>();
        private readonly Dictionary<object[], Row> _byKey = new Dictionary<object[], Row>(new KeyComparer());
        private readonly Dictionary<int, Dictionary<object, List<Row>>> _indexes = new Dictionary<int, Dictionary<object, List<Row>>>();
        private long _lastIdentity;

        public Table(string name, EntityType type)
        {
            Name = name;
            Columns = type.Properties.Select(p => new Column
            {
                Name = p.Name,
                ClrType = ((PrimitiveType)p.TypeUsage.EdmType).ClrEquivalentType,
                StoreType = p.TypeName.ToLowerInvariant(),
                MaxLength = p.IsMaxLength ? null : p.MaxLength,
                Scale = p.Scale,
                Nullable = p.Nullable,
                Identity = p.StoreGeneratedPattern == StoreGeneratedPattern.Identity,
            }).ToArray();
            Shape = new RowShape(Columns.Select(c => c.Name));
            Key = type.KeyMembers.Select(m => Shape.Ordinal(m.Name)).ToArray();
        }

        /// <summary>Fills the table with the rows read from a database file, as they were kept (no check
        /// runs again); identities go on from the largest one kept.</summary>
        public void Load(JArray rows, Action<byte[]> rowVersion)
        {
            foreach (JObject row in rows)
            {
                var values = Columns.Select(c => DatabaseFile.ReadValue(row[c.Name], c)).ToArray();
                var loaded = new Row(Shape, values);
                if (Key.Length > 0) _byKey[KeyOf(loaded)] = loaded;
                Rows.Add(loaded);
                for (var i = 0; i < values.Length; i++)
                    if (Columns[i].Identity && Values.IsNumeric(values[i])) _lastIdentity = Math.Max(_lastIdentity, System.Convert.ToInt64(values[i]));
                    else if (Columns[i].IsRowVersion && values[i] is byte[] version) rowVersion(version);
            }
        }

        public object NextIdentity(Column column) =>
            column.ClrType == typeof(Guid) ? Guid.NewGuid() : Values.Convert(++_lastIdentity, column.ClrType);

        private object[] KeyOf(Row row) => Key.Select(i => row.Values[i]).ToArray();

        /// <summary>The rows whose column equals a value, in scan order: through the primary key, or through an
        /// index on the column made when first asked for and dropped at the next change to the table.</summary>
        public IReadOnlyList<Row> Lookup(int ordinal, object value)
        {
            if (value == null) return new Row[0];
            if (Key.Length == 1 && Key[0] == ordinal) return _byKey.TryGetValue(new[] { value }, out var row) ? new[] { row } : new Row[0];
            if (!_indexes.TryGetValue(ordinal, out var index))
            {
                _indexes[ordinal] = index = new Dictionary<object, List<Row>>(Values.Comparer);
                foreach (var r in Rows.Where(r => r.Values[ordinal] != null))
                {
                    if (!index.TryGetValue(r.Values[ordinal], out var rows)) index[r.Values[ordinal]] = rows = new List<Row>();
                    rows.Add(r);
                }
            }
            return index.TryGetValue(value, out var found) ? found : (IReadOnlyList<Row>)new Row[0];
        }

        /// <summary>The rows whose given columns hold the given values.</summary>
        public IEnumerable<Row> Where(string[] columns, object[] values)
        {
            var ordinals = columns.Select(Shape.Ordinal).ToArray();
            return Lookup(ordinals[0], values[0]).Where(r => ordinals.Select((o, i) => Values.SameValue(r.Values[o], values[i])).All(same => same));
        }

        /// <summary>Checks what SQL Server's constraints check: NOT NULL columns and the primary key.</summary>
        private void Check(Row row, Row replacing)
        {
            for (var i = 0; i < Columns.Length; i++)
                if (row.Values[i] == null && !Columns[i].Nullable)
                    throw new StandInException($"Cannot insert the value NULL into column '{Columns[i].Name}', table '{Name}'; column does not allow nulls.");
            if (Key.Length > 0 && _byKey.TryGetValue(KeyOf(row), out var existing) && existing != replacing)
                throw new StandInException($"Violation of PRIMARY KEY constraint on table '{Name}'. Cannot insert duplicate key ({string.Join(", ", KeyOf(row))}).");
        }

        public void Add(Row row)
        {
            Check(row, null);
            if (Key.Length > 0) _byKey[KeyOf(row)] = row;
            Rows.Add(row);
            _indexes.Clear();
        }

        public void Remove(Row row)
        {
            Rows.Remove(row);
            if (Key.Length > 0) _byKey.Remove(KeyOf(row));
            _indexes.Clear();
        }

        /// <summary>Replaces a row in place, so that scans keep their order.</summary>
        public void Replace(Row old, Row row)
        {
            Check(row, old);
            if (Key.Length > 0)
            {
                _byKey.Remove(KeyOf(old));
                _byKey[KeyOf(row)] = row;
            }
            Rows[Rows.IndexOf(old)] = row;
            _indexes.Clear();
        }

        private sealed class KeyComparer : IEqualityComparer<object[]>
        {
            public bool Equals(object[] x, object[] y) => x.Length == y.Length && x.Zip(y, Values.SameValue).All(b => b);
            public int GetHashCode(object[] key) => key.Aggregate(17, (h, v) => h * 31 + Values.Hash(v));
        }
    }

    /// <summary>One in-memory database. Every command runs under <see cref="Sync"/>.</summary>
    internal sealed class InMemoryDatabase
    {
        private static readonly Dictionary<string, InMemoryDatabase> All = new Dictionary<string, InMemoryDatabase>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Table> _tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        private long _rowVersion;

        public readonly object Sync = new object();

        /// <summary>True once the database was created (by EF's initializer or Database.Create) rather than
        /// only used; EF's DatabaseExists asks this.</summary>
        public bool Created;

        /// <summary>Where the database is kept between starts: its Data Source names a file; null where the
        /// database is kept in memory only.</summary>
        public readonly DatabaseFile File;

        private InMemoryDatabase(DatabaseFile file) { File = file; }

        public static InMemoryDatabase Get(string name, string initialData = null)
        {
            lock (All)
                return All.TryGetValue(name, out var db) ? db
                    : All[name] = new InMemoryDatabase(Path.IsPathRooted(name) ? new DatabaseFile(name, initialData) : null);
        }

        public bool Exists()
        {
            lock (Sync)
            {
                File?.Refresh(this);
                return File?.Exists ?? Created;
            }
        }

        public static void Delete(InMemoryDatabase db)
        {
            lock (db.Sync) db.File?.Delete(db);
            lock (All) All.Remove(All.First(d => d.Value == db).Key);
        }

        /// <summary>The tables laid out so far.</summary>
        public IEnumerable<Table> Tables => _tables.Values;

        /// <summary>After the database file was read again: the tables are laid out again from its rows.</summary>
        public void Reloaded() => _tables.Clear();

        private readonly Dictionary<string, EntitySetBase> _sets = new Dictionary<string, EntitySetBase>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<StoreItemCollection> _models = new HashSet<StoreItemCollection>();

        private static string NameOf(EntitySetBase set) => (set.Schema ?? "dbo") + "." + (set.Table ?? set.Name);

        /// <summary>Learns the tables of a store model, so that raw SQL finds them by name.</summary>
        public void Know(StoreItemCollection model)
        {
            if (model == null || !_models.Add(model)) return;
            foreach (var set in model.GetItems<EntityContainer>().SelectMany(c => c.BaseEntitySets).OfType<EntitySet>())
                if (set.DefiningQuery == null && !_sets.ContainsKey(NameOf(set))) _sets[NameOf(set)] = set;
        }

        /// <summary>The table of a name ("schema.table") that raw SQL gives.</summary>
        public Table TableNamed(string name) =>
            _tables.TryGetValue(name, out var table) ? table
            : _sets.TryGetValue(name, out var set) ? TableFor(set)
            : throw new StandInException($"Invalid object name '{name}'.");

        /// <summary>The table behind a store entity set, laid out from its element type on first use.</summary>
        public Table TableFor(EntitySetBase set)
        {
            var name = NameOf(set);
            if (!_tables.TryGetValue(name, out var table))
            {
                if (set.DefiningQuery != null)
                    throw new NotSupportedException($"SQL Server stand-in: the defining query of entity set '{set.Name}' is raw SQL text, which is not evaluated.");
                _tables[name] = table = new Table(name, (EntityType)set.ElementType);
                if (File != null && File.Pending.TryGetValue(name, out var rows))
                    table.Load(rows, version => _rowVersion = Math.Max(_rowVersion, ToRowVersion(version)));
            }
            return table;
        }

        public void Create(StoreItemCollection model)
        {
            foreach (var set in model.GetItems<EntityContainer>().SelectMany(c => c.BaseEntitySets).OfType<EntitySet>())
                if (set.DefiningQuery == null) TableFor(set);
            Created = true;
        }

        /// <summary>Before a command: a write takes the database file's lock (for the transaction, until it
        /// ends); a read sees what another process wrote since.</summary>
        public void Starting(bool writes, UndoLog undo)
        {
            if (File == null) return;
            if (!writes) File.Refresh(this);
            else if (undo == null) File.BeginWrite(this);
            else if (!undo.Writing)
            {
                File.BeginWrite(this);
                undo.Writing = true;
            }
        }

        /// <summary>After a write outside a transaction: it is kept at once.</summary>
        public void Written(UndoLog undo)
        {
            if (File != null && undo == null) File.EndWrite(this, true);
        }

        /// <summary>A transaction ends: its changes are undone or kept.</summary>
        public void Ended(UndoLog undo, bool rollback)
        {
            if (rollback) undo.Rollback();
            else undo.Clear();
            if (File != null && undo.Writing) File.EndWrite(this, !rollback);
            undo.Writing = false;
        }

        private static long ToRowVersion(byte[] bytes)
        {
            bytes = (byte[])bytes.Clone();
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            return bytes.Length == 8 ? BitConverter.ToInt64(bytes, 0) : 0;
        }

        public byte[] NextRowVersion()
        {
            var bytes = BitConverter.GetBytes(++_rowVersion);
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            return bytes;
        }
    }

    /// <summary>A referential constraint of the store model, enforced as SQL Server enforces a FOREIGN KEY.</summary>
    internal sealed class ForeignKey
    {
        private static readonly ConcurrentDictionary<EntityContainer, ForeignKey[]> Cache = new ConcurrentDictionary<EntityContainer, ForeignKey[]>();

        public string Name;
        public EntitySetBase Principal, Dependent;
        public string[] PrincipalColumns, DependentColumns;
        public bool Cascade;

        public static ForeignKey[] Of(EntityContainer container) => Cache.GetOrAdd(container, c =>
            c.BaseEntitySets.OfType<AssociationSet>().SelectMany(set => set.ElementType.ReferentialConstraints.Select(rc => new ForeignKey
            {
                Name = set.Name,
                Principal = set.AssociationSetEnds[rc.FromRole.Name].EntitySet,
                Dependent = set.AssociationSetEnds[rc.ToRole.Name].EntitySet,
                PrincipalColumns = rc.FromProperties.Select(p => p.Name).ToArray(),
                DependentColumns = rc.ToProperties.Select(p => p.Name).ToArray(),
                Cascade = ((AssociationEndMember)rc.FromRole).DeleteBehavior == OperationAction.Cascade,
            })).ToArray());
    }

    /// <summary>The changes made under a transaction, undone in reverse order on rollback.</summary>
    internal sealed class UndoLog
    {
        private readonly List<Action> _undo = new List<Action>();

        /// <summary>True once the transaction wrote: it holds the database file's lock until it ends.</summary>
        public bool Writing;

        public void Inserted(Table table, Row row) => _undo.Add(() => table.Remove(row));
        public void Deleted(Table table, Row row) => _undo.Add(() => table.Add(row));
        public void Updated(Table table, Row old, Row row) => _undo.Add(() => table.Replace(row, old));

        public void Rollback()
        {
            for (var i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            _undo.Clear();
        }

        public void Clear() => _undo.Clear();
    }

    /// <summary>An error as SQL Server would raise it (constraint violations, bad data).</summary>
    public sealed class StandInException : System.Data.Common.DbException
    {
        public StandInException(string message) : base("SQL Server stand-in: " + message) { }
    }
}
