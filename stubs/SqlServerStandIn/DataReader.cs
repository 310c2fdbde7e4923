// Stand-in for SQL Server: no SQL Server can be had on these machines, and no Entity Framework 6 provider
// exists for a database that loads on both x86 and Arm here, so EF's command trees are evaluated over
// in-memory tables. This file holds the result of one command and the ADO.NET reader over it; NULL is
// read as DBNull.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace SqlServerStandIn
{
    /// <summary>The rows a command produced (values already of each column's CLR type) and the rows it changed.</summary>
    internal sealed class Result
    {
        public readonly string[] Names;
        public readonly Type[] Types;
        public readonly List<object[]> Rows;
        public readonly int RecordsAffected;

        public Result(string[] names, Type[] types, List<object[]> rows, int recordsAffected)
        {
            Names = names;
            Types = types;
            Rows = rows;
            RecordsAffected = recordsAffected;
        }
    }

    public sealed class StandInDataReader : DbDataReader
    {
        private readonly Result _result;
        private int _row = -1;
        private bool _closed, _exhausted;

        internal StandInDataReader(Result result) { _result = result; }

        public override int FieldCount => _exhausted ? 0 : _result.Names.Length;
        public override bool HasRows => !_exhausted && _result.Rows.Count > 0;
        public override bool IsClosed => _closed;
        public override int RecordsAffected => _result.RecordsAffected;
        public override int Depth => 0;

        public override bool Read() => !_exhausted && ++_row < _result.Rows.Count;

        /// <summary>A command yields one result set.</summary>
        public override bool NextResult()
        {
            _exhausted = true;
            return false;
        }

        public override void Close() => _closed = true;

        private object[] Current =>
            _row >= 0 && _row < _result.Rows.Count && !_exhausted ? _result.Rows[_row] : throw new InvalidOperationException("Invalid attempt to read when no data is present.");

        public override object GetValue(int ordinal) => Current[ordinal] ?? DBNull.Value;
        public override bool IsDBNull(int ordinal) => Current[ordinal] == null;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override string GetName(int ordinal) => _result.Names[ordinal];
        public override Type GetFieldType(int ordinal) => _result.Types[ordinal];
        public override string GetDataTypeName(int ordinal) => _result.Types[ordinal].Name;

        public override int GetOrdinal(string name)
        {
            var i = Array.FindIndex(_result.Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : throw new IndexOutOfRangeException(name);
        }

        public override int GetValues(object[] values)
        {
            var n = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < n; i++) values[i] = GetValue(i);
            return n;
        }

        /// <summary>
        /// A value of another type is converted with Values.Convert, where SqlDataReader's typed
        /// getters throw InvalidCastException unless the column already holds that type.
        /// </summary>
        private T Get<T>(int ordinal) =>
            Current[ordinal] is T value ? value
            : Current[ordinal] == null ? throw new InvalidCastException($"Data is Null. This method or property cannot be called on Null values (column '{GetName(ordinal)}').")
            : (T)Values.Convert(Current[ordinal], typeof(T));

        public override bool GetBoolean(int ordinal) => Get<bool>(ordinal);
        public override byte GetByte(int ordinal) => Get<byte>(ordinal);
        public override char GetChar(int ordinal) => Get<string>(ordinal)[0];
        public override DateTime GetDateTime(int ordinal) => Get<DateTime>(ordinal);
        public override decimal GetDecimal(int ordinal) => Get<decimal>(ordinal);
        public override double GetDouble(int ordinal) => Get<double>(ordinal);
        public override float GetFloat(int ordinal) => Get<float>(ordinal);
        public override Guid GetGuid(int ordinal) => Get<Guid>(ordinal);
        public override short GetInt16(int ordinal) => Get<short>(ordinal);
        public override int GetInt32(int ordinal) => Get<int>(ordinal);
        public override long GetInt64(int ordinal) => Get<long>(ordinal);
        public override string GetString(int ordinal) => Get<string>(ordinal);
        public override T GetFieldValue<T>(int ordinal) => Get<T>(ordinal);

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) =>
            Copy(Get<byte[]>(ordinal), dataOffset, buffer, bufferOffset, length);

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) =>
            Copy(Get<string>(ordinal).ToCharArray(), dataOffset, buffer, bufferOffset, length);

        private static long Copy<T>(T[] data, long offset, T[] buffer, int bufferOffset, int length)
        {
            if (buffer == null) return data.Length;
            var n = (int)Math.Max(0, Math.Min(length, data.Length - offset));
            Array.Copy(data, offset, buffer, bufferOffset, n);
            return n;
        }

        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
    }
}
