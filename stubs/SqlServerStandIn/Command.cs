// Stand-in for SQL Server: no SQL Server can be had on these machines, and no Entity Framework 6 provider
// exists for a database that loads on both x86 and Arm here, so EF's command trees are evaluated over
// in-memory tables. This file holds the ADO.NET command and its parameters: a command made from EF's
// command definition keeps the command tree and evaluates it; raw SQL text is parsed and evaluated (SqlText).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>EF's prepared command: the tree, and a parameter for each of its parameters.</summary>
    internal sealed class StandInCommandDefinition : DbCommandDefinition
    {
        private readonly DbCommandTree _tree;

        public StandInCommandDefinition(DbCommandTree tree) { _tree = tree; }

        public override DbCommand CreateCommand()
        {
            var command = new StandInCommand { Tree = _tree, CommandText = "/* SQL Server stand-in: " + _tree.CommandTreeKind + " command tree */" };
            foreach (var parameter in _tree.Parameters)
                command.Parameters.Add(new StandInParameter { ParameterName = parameter.Key, Value = DBNull.Value });
            return command;
        }
    }

    public sealed class StandInCommand : DbCommand
    {
        private static readonly Regex CommentsOnly = new Regex(@"^(\s|--[^\n]*(\n|$)|/\*.*?\*/)*$", RegexOptions.Singleline);
        private readonly StandInParameterCollection _parameters = new StandInParameterCollection();

        internal DbCommandTree Tree;

        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection => _parameters;

        /// <summary>
        /// Does nothing, whereas SqlCommand.Cancel asks the server to stop a command that is
        /// running.
        /// </summary>
        public override void Cancel() { }
        /// <summary>
        /// Does nothing, unlike SqlCommand.Prepare, which makes a prepared version of the command
        /// on the server.
        /// </summary>
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new StandInParameter();

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new StandInDataReader(Execute());

        public override int ExecuteNonQuery() => Execute().RecordsAffected;

        public override object ExecuteScalar()
        {
            var result = Execute();
            return result.Rows.Count > 0 && result.Names.Length > 0 ? result.Rows[0][0] ?? DBNull.Value : null;
        }

        private Result Execute()
        {
            var connection = DbConnection as StandInConnection ?? throw new InvalidOperationException("SQL Server stand-in: the command has no stand-in connection.");
            if (connection.State != ConnectionState.Open) throw new InvalidOperationException("ExecuteReader requires an open and available Connection. The connection's current state is closed.");
            var values = _parameters.Parameters.ToDictionary(p => p.ParameterName.TrimStart('@'), p => p.Value is DBNull ? null : p.Value, StringComparer.OrdinalIgnoreCase);
            var db = connection.Db;
            TSqlStatement statement = null;
            if (Tree == null)
            {
                // Scripts of nothing but comments (such as the stand-in's own CreateDatabaseScript) do nothing.
                if (CommentsOnly.IsMatch(CommandText ?? "")) return new Result(new string[0], new Type[0], new List<object[]>(), -1);
                // Only text is parsed here, so a stored procedure command is refused, where
                // SqlCommand would run the procedure.
                if (CommandType != CommandType.Text) throw new NotSupportedException($"SQL Server stand-in: {CommandType} {CommandText} is not evaluated.");
                statement = SqlText.Parse(CommandText);
            }
            var writes = Tree is DbModificationCommandTree || statement != null && SqlText.Writes(statement);
            lock (db.Sync)
            {
                if (Tree != null && Tree.MetadataWorkspace.TryGetItemCollection(DataSpace.SSpace, out var model)) db.Know((StoreItemCollection)model);
                db.Starting(writes, connection.Undo);
                try
                {
                    return Tree != null ? new Evaluator(db, values, connection.Undo).Execute(Tree) : new SqlText(db, values, connection.Undo).Execute(statement);
                }
                finally
                {
                    if (writes) db.Written(connection.Undo);
                }
            }
        }
    }

    public sealed class StandInParameter : DbParameter
    {
        private object _value;

        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = "";
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

        public override object Value
        {
            get => _value;
            set
            {
                _value = value;
                if (value != null && !(value is DBNull)) DbType = DbTypeOf(value.GetType());
            }
        }

        /// <summary>
        /// Sets String outright, whereas SqlParameter.ResetDbType lets the type be inferred again
        /// from the current Value.
        /// </summary>
        public override void ResetDbType() => DbType = DbType.String;

        private static DbType DbTypeOf(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return DbType.Boolean;
                case TypeCode.Byte: return DbType.Byte;
                case TypeCode.Int16: return DbType.Int16;
                case TypeCode.Int32: return DbType.Int32;
                case TypeCode.Int64: return DbType.Int64;
                case TypeCode.Decimal: return DbType.Decimal;
                case TypeCode.Double: return DbType.Double;
                case TypeCode.Single: return DbType.Single;
                case TypeCode.DateTime: return DbType.DateTime;
                default:
                    return type == typeof(Guid) ? DbType.Guid : type == typeof(byte[]) ? DbType.Binary
                        : type == typeof(DateTimeOffset) ? DbType.DateTimeOffset : type == typeof(TimeSpan) ? DbType.Time : DbType.String;
            }
        }
    }

    public sealed class StandInParameterCollection : DbParameterCollection
    {
        internal readonly List<DbParameter> Parameters = new List<DbParameter>();

        public override int Count => Parameters.Count;
        public override object SyncRoot => Parameters;

        public override int Add(object value)
        {
            Parameters.Add((DbParameter)value);
            return Parameters.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (var value in values) Add(value);
        }

        public override void Clear() => Parameters.Clear();
        public override bool Contains(object value) => Parameters.Contains(value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)Parameters).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => Parameters.GetEnumerator();
        public override int IndexOf(object value) => Parameters.IndexOf((DbParameter)value);

        public override int IndexOf(string parameterName) =>
            Parameters.FindIndex(p => string.Equals(p.ParameterName.TrimStart('@'), parameterName?.TrimStart('@'), StringComparison.OrdinalIgnoreCase));

        public override void Insert(int index, object value) => Parameters.Insert(index, (DbParameter)value);
        public override void Remove(object value) => Parameters.Remove((DbParameter)value);
        public override void RemoveAt(int index) => Parameters.RemoveAt(index);
        public override void RemoveAt(string parameterName) => RemoveAt(Found(parameterName));
        protected override DbParameter GetParameter(int index) => Parameters[index];
        protected override DbParameter GetParameter(string parameterName) => Parameters[Found(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => Parameters[index] = value;
        protected override void SetParameter(string parameterName, DbParameter value) => Parameters[Found(parameterName)] = value;

        private int Found(string parameterName) =>
            IndexOf(parameterName) is var i && i >= 0 ? i : throw new IndexOutOfRangeException($"An SqlParameter with ParameterName '{parameterName}' is not contained by this collection.");
    }
}
