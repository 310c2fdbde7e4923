// Stand-in for SQL Server: no SQL Server can be had on these machines, and no Entity Framework 6 provider
// exists for a database that loads on both x86 and Arm here, so EF's command trees are evaluated over
// in-memory tables. This file keeps a database between starts and shares it between processes, as SQL Server
// keeps one database for every program: where the Data Source is a file's path, the tables are loaded from that
// file (JSON: each table's rows, a row an object of its non-NULL columns) at first use and again whenever
// another process has written it since, and written back when a transaction that wrote commits (or after a
// write outside a transaction). A process that writes holds a lock on "FILE.lock" (an OS file lock) from its
// first write to its commit, so two processes' writes never overwrite each other; the lock file's first 8
// bytes count the writes, so a process sees that the file changed. Where the file does not exist yet, it is
// made from the connection string's "Initial Data File" (a file of the same form), as a new installation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SqlServerStandIn
{
    internal sealed class DatabaseFile
    {
        /// <summary>The byte locked while a process writes; the bytes before it hold the count of writes.</summary>
        private const long LockedByte = 64;
        private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(60);

        private readonly string _path, _initialData;
        private FileStream _lockFile;
        private long _version = -1;
        private int _writers;
        private bool _committed;

        public DatabaseFile(string path, string initialData)
        {
            _path = Path.GetFullPath(path);
            _initialData = initialData;
        }

        /// <summary>The tables read from the file and not yet laid out by a model, by name.</summary>
        public Dictionary<string, JArray> Pending = new Dictionary<string, JArray>(StringComparer.OrdinalIgnoreCase);

        public bool Exists => File.Exists(_path);

        /// <summary>Before a command that only reads: loads the file when another process wrote it since. A new
        /// installation's file is first made from the initial data file.</summary>
        public void Refresh(InMemoryDatabase db)
        {
            if (_writers > 0) return;
            if (!File.Exists(_path) && InitialData() is string initial)
            {
                Lock();
                try
                {
                    if (!File.Exists(_path))
                    {
                        File.Copy(initial, _path + ".new", true);
                        File.Move(_path + ".new", _path);
                        WriteVersion(ReadVersion() + 1);
                        Load(db, _version); // the version just written is this process's own: the new file's rows are read here
                    }
                }
                finally { Unlock(); }
            }
            var version = ReadVersion();
            if (version != _version) Load(db, version);
        }

        /// <summary>Before a write (of a transaction's first, or outside one): takes the file's lock, and loads
        /// what another process wrote before it was taken.</summary>
        public void BeginWrite(InMemoryDatabase db)
        {
            if (_writers > 0)
            {
                _writers++;
                return;
            }
            Refresh(db);
            Lock();
            _writers = 1;
            var version = ReadVersion();
            if (version != _version) Load(db, version);
        }

        /// <summary>After a transaction that wrote ends (or a write outside one): once no transaction of this
        /// process writes any more, what was committed is written to the file and the lock let go.</summary>
        public void EndWrite(InMemoryDatabase db, bool committed)
        {
            _committed |= committed;
            if (--_writers > 0) return;
            try
            {
                if (_committed) Save(db);
            }
            finally
            {
                _committed = false;
                Unlock();
            }
        }

        public void Delete(InMemoryDatabase db)
        {
            Lock();
            try
            {
                File.Delete(_path);
                WriteVersion(ReadVersion() + 1);
                Load(db, _version + 1);
            }
            finally { Unlock(); }
        }

        /// <summary>The initial data file named by a path relative to the program's folder (or its bin folder).</summary>
        private string InitialData()
        {
            if (string.IsNullOrEmpty(_initialData)) return null;
            var domain = AppDomain.CurrentDomain;
            return new[] { domain.BaseDirectory, Path.Combine(domain.BaseDirectory, domain.RelativeSearchPath ?? "") }
                .Select(dir => Path.Combine(dir, _initialData)).FirstOrDefault(File.Exists)
                ?? throw new StandInException($"the initial data file '{_initialData}' is not in the program's folder.");
        }

        private FileStream LockFile()
        {
            if (_lockFile != null) return _lockFile;
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            return _lockFile = new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        private void Lock()
        {
            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    LockFile().Lock(LockedByte, 1);
                    return;
                }
                catch (IOException) when (waited.Elapsed < LockTimeout)
                {
                    Thread.Sleep(20);
                }
                catch (IOException)
                {
                    throw new StandInException($"Lock request time out period exceeded: another process holds '{_path}'.");
                }
            }
        }

        private void Unlock() => LockFile().Unlock(LockedByte, 1);

        private long ReadVersion()
        {
            var bytes = new byte[8];
            var file = LockFile();
            file.Position = 0;
            return file.Read(bytes, 0, 8) == 8 ? BitConverter.ToInt64(bytes, 0) : 0;
        }

        private void WriteVersion(long version)
        {
            var file = LockFile();
            file.Position = 0;
            file.Write(BitConverter.GetBytes(version), 0, 8);
            file.Flush(true);
            _version = version;
        }

        private void Load(InMemoryDatabase db, long version)
        {
            var tables = new Dictionary<string, JArray>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(_path))
                using (var reader = new JsonTextReader(File.OpenText(_path)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
                    foreach (var table in JObject.Load(reader).Properties())
                        tables[table.Name] = (JArray)table.Value;
            Pending = tables;
            db.Reloaded();
            _version = version;
        }

        /// <summary>Writes every table beside the file, then puts it in the file's place, so that a process
        /// reading it never reads half of it.</summary>
        private void Save(InMemoryDatabase db)
        {
            var temp = _path + ".new";
            using (var writer = new JsonTextWriter(File.CreateText(temp)) { Formatting = Formatting.Indented })
            {
                writer.WriteStartObject();
                // EF's model history is not kept: the tables are laid out from whichever model opens the file.
                foreach (var table in db.Tables.Where(t => !t.Name.EndsWith("__MigrationHistory")))
                {
                    writer.WritePropertyName(table.Name);
                    writer.WriteStartArray();
                    foreach (var row in table.Rows)
                    {
                        writer.Formatting = Formatting.None;
                        writer.WriteStartObject();
                        for (var i = 0; i < table.Columns.Length; i++)
                            if (row.Values[i] != null)
                            {
                                writer.WritePropertyName(table.Columns[i].Name);
                                WriteValue(writer, row.Values[i]);
                            }
                        writer.WriteEndObject();
                        writer.Formatting = Formatting.Indented;
                    }
                    writer.WriteEndArray();
                }
                foreach (var table in Pending.Where(t => !t.Key.EndsWith("__MigrationHistory") && !db.Tables.Any(l => l.Name.Equals(t.Key, StringComparison.OrdinalIgnoreCase))))
                {
                    writer.WritePropertyName(table.Key);
                    table.Value.WriteTo(writer);
                }
                writer.WriteEndObject();
            }
            if (File.Exists(_path)) File.Replace(temp, _path, null);
            else File.Move(temp, _path);
            WriteVersion(_version + 1);
        }

        private static void WriteValue(JsonWriter writer, object value)
        {
            switch (value)
            {
                case string _: case bool _: case int _: case long _: case short _: case byte _:
                    writer.WriteValue(value);
                    break;
                case byte[] bytes: writer.WriteValue(Convert.ToBase64String(bytes)); break;
                case DateTime d: writer.WriteValue(d.ToString("o", CultureInfo.InvariantCulture)); break;
                case DateTimeOffset d: writer.WriteValue(d.ToString("o", CultureInfo.InvariantCulture)); break;
                case double d: writer.WriteValue(d.ToString("R", CultureInfo.InvariantCulture)); break;
                case float f: writer.WriteValue(f.ToString("R", CultureInfo.InvariantCulture)); break;
                case IFormattable f: writer.WriteValue(f.ToString(null, CultureInfo.InvariantCulture)); break;
                default: writer.WriteValue(value.ToString()); break;
            }
        }

        /// <summary>A value read from the file as its column keeps it.</summary>
        public static object ReadValue(JToken token, Column column)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            var value = ((JValue)token).Value;
            if (value is string s)
            {
                var type = column.ClrType;
                if (type == typeof(byte[])) return Convert.FromBase64String(s);
                if (type == typeof(DateTime)) return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                if (type == typeof(double)) return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
                if (type == typeof(float)) return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return Values.Convert(value, column.ClrType);
        }
    }
}
