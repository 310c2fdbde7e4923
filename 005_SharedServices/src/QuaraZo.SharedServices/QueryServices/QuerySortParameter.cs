/*
 * Describes one sort step for a query over T: SortKey is an expression picking a key of type P,
 * applied in SortDirection.
 */
using QuaraZo.EntityModels.QueryObjects;
using System;
using System.Linq.Expressions;

namespace QuaraZo.SharedServices.QueryServices
{
    public class QuerySortParameter<T, P>: IQuerySortParameter
    {
        public Expression<Func<T, P>> SortKey { get; set; }
        public SortDirection SortDirection { get; set; }
        public Type SortKeyType { get; set; }
        public QuerySortParameter()
        {
            // Starts SortKeyType as P, the type SortKey returns, though the setter allows
            // reassigning it.
            this.SortKeyType = typeof(P);
        }
    }
}
