// Stand-in for SQL Server: no SQL Server can be had on these machines, and no Entity Framework 6 provider
// exists for a database that loads on both x86 and Arm here, so EF's command trees are evaluated over
// in-memory tables. This file holds the ADO.NET factory, connection and transactions: a connection opens
// the in-memory database named by its Data Source (and Initial Catalog, when given), kept in the file that
// the Data Source names when it is a path (with the Initial Data File a new one is made from); a transaction,
// local or System.Transactions, undoes its changes on rollback.
using System;
using System.Data;
using System.Data.Common;
using System.Transactions;
using IsolationLevel = System.Data.IsolationLevel;

namespace SqlServerStandIn
{
    public sealed class StandInProviderFactory : DbProviderFactory
    {
        public const string InvariantName = "SqlServerStandIn";
        public static readonly StandInProviderFactory Instance = new StandInProviderFactory();

        public override DbConnection CreateConnection() => new StandInConnection();
        public override DbCommand CreateCommand() => new StandInCommand();
        public override DbParameter CreateParameter() => new StandInParameter();
        /// <summary>
        /// Returns a plain DbConnectionStringBuilder that knows no keywords, where SqlClientFactory
        /// returns a SqlConnectionStringBuilder.
        /// </summary>
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new DbConnectionStringBuilder();
    }

    public sealed class StandInConnection : DbConnection
    {
        private string _connectionString = "";
        private ConnectionState _state = ConnectionState.Closed;
        private StandInTransaction _transaction;
        private Enlistment _enlistment;

        public StandInConnection() { }
        public StandInConnection(string connectionString) { ConnectionString = connectionString; }

        public override string ConnectionString
        {
            get => _connectionString;
            set
            {
                if (_state != ConnectionState.Closed) throw new InvalidOperationException("The ConnectionString property cannot be changed while the connection is open.");
                _connectionString = value ?? "";
            }
        }

        private string Value(params string[] keys)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = _connectionString };
            foreach (var key in keys)
                if (builder.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v?.ToString())) return v.ToString().Trim();
            return null;
        }

        /// <summary>The database's name: Data Source (or Server), then "/" and the Initial Catalog when one is given.</summary>
        internal string DatabaseKey
        {
            get
            {
                var source = Value("Data Source", "Server", "Address", "Addr");
                var catalog = Value("Initial Catalog", "Database");
                return source == null ? catalog ?? _connectionString : catalog == null ? source : source + "/" + catalog;
            }
        }

        internal InMemoryDatabase Db => InMemoryDatabase.Get(DatabaseKey, Value("Initial Data File"));

        /// <summary>
        /// Both give the database key, so "Data Source=x;Initial Catalog=y" reads back as "x/y"
        /// from each, while SqlConnection gives the server as DataSource and the catalog as
        /// Database.
        /// </summary>
        public override string DataSource => DatabaseKey;
        public override string Database => DatabaseKey;
        /// <summary>
        /// A fixed value, whereas SqlConnection reports the version of the server it is open on.
        /// </summary>
        public override string ServerVersion => "10.00.1600";
        public override ConnectionState State => _state;
        protected override DbProviderFactory DbProviderFactory => StandInProviderFactory.Instance;

        /// <summary>
        /// Throws, where SqlConnection.ChangeDatabase switches the open connection to another
        /// database.
        /// </summary>
        public override void ChangeDatabase(string databaseName) =>
            throw new NotSupportedException("SQL Server stand-in: ChangeDatabase is not supported; name the database in the connection string.");

        public override void Open()
        {
            if (_state == ConnectionState.Open) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            _state = ConnectionState.Open;
            OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
            // Enlists whenever an ambient transaction exists and ignores Enlist=false in the
            // connection string, which SqlConnection honours.
            if (Transaction.Current != null) EnlistTransaction(Transaction.Current);
        }

        public override void Close()
        {
            if (_state == ConnectionState.Closed) return;
            _transaction?.Rollback();
            _state = ConnectionState.Closed;
            OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (_state != ConnectionState.Open) throw new InvalidOperationException("BeginTransaction requires an open and available Connection.");
            if (_transaction != null || _enlistment != null) throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
            return _transaction = new StandInTransaction(this, isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : isolationLevel);
        }

        internal void Ended(StandInTransaction transaction)
        {
            if (_transaction == transaction) _transaction = null;
        }

        /// <summary>Joins an ambient transaction: its rollback undoes what this connection changed under it.</summary>
        public override void EnlistTransaction(Transaction transaction)
        {
            if (transaction == null || transaction == _enlistment?.Transaction) return;
            if (_transaction != null) throw new InvalidOperationException("The connection already has a local transaction.");
            _enlistment = new Enlistment(this, transaction);
            transaction.EnlistVolatile(_enlistment, EnlistmentOptions.None);
        }

        /// <summary>Where the current transaction records its changes; null outside a transaction.</summary>
        internal UndoLog Undo => _transaction?.Undo ?? _enlistment?.Undo;

        protected override DbCommand CreateDbCommand() => new StandInCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }

        private sealed class Enlistment : IEnlistmentNotification
        {
            private readonly StandInConnection _connection;
            private readonly InMemoryDatabase _db;
            public readonly Transaction Transaction;
            public readonly UndoLog Undo = new UndoLog();

            public Enlistment(StandInConnection connection, Transaction transaction)
            {
                _connection = connection;
                _db = connection.Db;
                Transaction = transaction;
            }

            public void Prepare(PreparingEnlistment preparing) => preparing.Prepared();

            public void Commit(System.Transactions.Enlistment enlistment)
            {
                lock (_db.Sync) _db.Ended(Undo, false);
                Done(enlistment);
            }

            public void Rollback(System.Transactions.Enlistment enlistment)
            {
                lock (_db.Sync) _db.Ended(Undo, true);
                Done(enlistment);
            }

            public void InDoubt(System.Transactions.Enlistment enlistment)
            {
                lock (_db.Sync) _db.Ended(Undo, true);
                Done(enlistment);
            }

            private void Done(System.Transactions.Enlistment enlistment)
            {
                if (_connection._enlistment == this) _connection._enlistment = null;
                enlistment.Done();
            }
        }
    }

    public sealed class StandInTransaction : DbTransaction
    {
        private StandInConnection _connection;
        private readonly IsolationLevel _isolationLevel;
        internal readonly UndoLog Undo = new UndoLog();

        internal StandInTransaction(StandInConnection connection, IsolationLevel isolationLevel)
        {
            _connection = connection;
            _isolationLevel = isolationLevel;
        }

        public override IsolationLevel IsolationLevel => _isolationLevel;
        protected override DbConnection DbConnection => _connection;

        public override void Commit() => End(false);
        public override void Rollback() => End(true);

        private void End(bool rollback)
        {
            var connection = _connection ?? throw new InvalidOperationException("This transaction has completed; it is no longer usable.");
            lock (connection.Db.Sync) connection.Db.Ended(Undo, rollback);
            _connection = null;
            connection.Ended(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _connection != null) Rollback();
            base.Dispose(disposing);
        }
    }
}
