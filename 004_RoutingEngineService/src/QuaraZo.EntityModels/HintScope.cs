/*
 * Adds a SQL Server query hint to the SELECT statements of one DbContext while a scope is open.
 * The constructor stores the hint under its context in a shared static map, and Dispose removes
 * that entry. A single interceptor is registered for the whole process the first time the type is
 * used, and it reads the map as each reader command is about to run.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure.Interception;
using System.Linq;

namespace QuaraZo.EntityModels
{
    /// <summary>
    /// While it is open, the queries that the context sends to SQL Server carry the query hint given (e.g. "MAXDOP 1":
    /// <c>OPTION (MAXDOP 1)</c> is added to their text). Disposing it ends the hint.
    /// </summary>
    public sealed class HintScope : IDisposable
    {
        /// <summary>
        /// Keyed by context instance: a second scope on the same context replaces the hint, and
        /// disposing either scope removes the entry.
        /// </summary>
        private static readonly ConcurrentDictionary<DbContext, string> Hints = new ConcurrentDictionary<DbContext, string>();

        static HintScope()
        {
            DbInterception.Add(new HintInterceptor());
        }

        private readonly DbContext _context;

        public HintScope(DbContext context, string hint)
        {
            _context = context;
            Hints[context] = hint;
        }

        public void Dispose()
        {
            string hint;
            Hints.TryRemove(_context, out hint);
        }

        private sealed class HintInterceptor : IDbCommandInterceptor
        {
            public void ReaderExecuting(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
            {
                string hint = interceptionContext.DbContexts.Select(c => Hints.TryGetValue(c, out hint) ? hint : null).FirstOrDefault(h => h != null);
                // Only reader commands whose text starts with SELECT get the hint. For example,
                // with "MAXDOP 1", a query "SELECT ... FROM t" gains a new line and "OPTION
                // (MAXDOP 1)". Non-query and scalar commands pass through unchanged.
                if (hint != null && command.CommandText.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                {
                    command.CommandText += Environment.NewLine + "OPTION (" + hint + ")";
                }
            }

            public void ReaderExecuted(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext) { }
            public void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext) { }
            public void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext<int> interceptionContext) { }
            public void ScalarExecuting(DbCommand command, DbCommandInterceptionContext<object> interceptionContext) { }
            public void ScalarExecuted(DbCommand command, DbCommandInterceptionContext<object> interceptionContext) { }
        }
    }
}
