/*
 * Builds Entity Framework ObjectQuery objects over the entity set whose conceptual element type
 * has the same name as TDomainObject, optionally filtered by a specification or predicate, sorted,
 * paged and given Include paths. The public DoQuery overloads go through the private BuildQuery
 * overloads and then BuildEagerLoadingQuery, returning deferred sequences, while the internal
 * GetQuery overloads hand the built queries out as IQueryable. Every entry point first calls
 * GetEntityContext, which fills the shared _ctx field from the first non-null context passed and
 * keeps it for the instance's lifetime. Paging without a caller's sort goes through OrderByKey, so
 * Skip runs on ordered rows.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Linq.Expressions;
using QuaraZo.EntityModels.QueryObjects.Specifications;

namespace QuaraZo.EntityModels.QueryObjects
{
    public class QueryObject<TDomainObject> : IQueryObject<TDomainObject> where TDomainObject : IAggregateRoot
    {
        /// <summary>
        /// Set once by GetEntityContext and then reused by every query this instance builds; while
        /// it is null, any CreateQuery call through it throws NullReferenceException.
        /// </summary>
        private ObjectContext _ctx;

        /// <summary>
        /// Queries the set named by the caller instead of looking it up from the type name; the
        /// brackets quote that name in the Entity SQL text given to CreateQuery.
        /// </summary>
        private ObjectQuery<TDomainObject> BuildQuery(string entitySetName, IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);
            return _ctx.CreateQuery<TDomainObject>("[" + entitySetName + "]");
        }

        private ObjectQuery<TDomainObject> BuildQuery(IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);
            // The set name comes from GetEntitySetName; if no set has an element type with
            // TDomainObject's name, the name is null and the query text becomes "[]".
            return _ctx.CreateQuery<TDomainObject>("[" + GetEntitySetName(typeof(TDomainObject).Name) + "]");
        }

        private ObjectQuery<TDomainObject> BuildQuery(string entitySetName, ISpecification<TDomainObject> where, IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);
            // Applies the specification's expression tree, not a compiled delegate, so the filter
            // can be translated to SQL; a specification with no predicate makes Queryable.Where
            // throw ArgumentNullException.
            return (ObjectQuery<TDomainObject>)_ctx.CreateQuery<TDomainObject>("[" + entitySetName + "]").Where(where.EvalPredicate);
        }

        private ObjectQuery<TDomainObject> BuildQuery(ISpecification<TDomainObject> where, IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);
            return (ObjectQuery<TDomainObject>)_ctx.CreateQuery<TDomainObject>("[" + GetEntitySetName(typeof(TDomainObject).Name) + "]").Where(where.EvalPredicate);
        }

        private ObjectQuery<TDomainObject> BuildQuery(Expression<Func<TDomainObject, bool>> where, IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);
            // The cast holds because LINQ operators composed on an ObjectQuery yield another
            // ObjectQuery from the EF query provider.
            return (ObjectQuery<TDomainObject>)_ctx.CreateQuery<TDomainObject>("[" + GetEntitySetName(typeof(TDomainObject).Name) + "]").Where(where);
        }

        private ObjectQuery<TDomainObject> BuildQuery(int maximumRows, int startRowIndex, IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);
            // For example, maximumRows 10 and startRowIndex 20 yield the 21st to 30th rows in key
            // order.
            IQueryable<TDomainObject> query = OrderByKey(_ctx.CreateQuery<TDomainObject>("[" + GetEntitySetName(typeof(TDomainObject).Name) + "]"))
                .Skip(startRowIndex);

            // -1 stands for every row from startRowIndex on; any other value goes to Take, so 0
            // gives no rows.
            if (maximumRows == -1)
                return (ObjectQuery<TDomainObject>)query;

            return (ObjectQuery<TDomainObject>)query.Take(maximumRows);
        }

        private ObjectQuery<TDomainObject> BuildQuery<TSort>(Expression<Func<TDomainObject, TSort>> sortExpression, SortDirection sortDirection, IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);
            // Without a sort expression, the plain set query is returned with no OrderBy at all.
            if (sortExpression == null)
                return BuildQuery(entityContext);

            // BuildQuery() is called without a context here and relies on _ctx having been set by
            // the GetEntityContext call above.
            if (sortDirection == SortDirection.ASC)
                 return (ObjectQuery<TDomainObject>)BuildQuery().OrderBy(sortExpression);
            else
                return (ObjectQuery<TDomainObject>)BuildQuery().OrderByDescending(sortExpression);
        }

        private ObjectQuery<TDomainObject> BuildQuery<TSort>(Expression<Func<TDomainObject, TSort>> sortExpression, SortDirection sortDirection, int maximumRows, int startRowIndex, IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);
            // With no sort expression, paging falls back to key order through the
            // maximumRows/startRowIndex overload, which honours -1.
            if (sortExpression == null)
                return BuildQuery(maximumRows, startRowIndex, entityContext);
            // The unpaged sort overload builds the ordering first, so Skip and Take cut the page
            // from already sorted rows.
            IQueryable<TDomainObject> query = this.BuildQuery<TSort>(sortExpression, sortDirection)
                .Skip(startRowIndex)
                .Take(maximumRows);
            return (ObjectQuery<TDomainObject>)query;
        }

        private ObjectQuery<TDomainObject> BuildQuery<TSort>(Expression<Func<TDomainObject, bool>> where, Expression<Func<TDomainObject, TSort>> sortExpression, SortDirection sortDirection, int maximumRows, int startRowIndex, IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);
            // A null filter goes to the sort-and-page overload, which in turn falls back to key
            // order when the sort is null too.
            if (where == null)
                return this.BuildQuery<TSort>(sortExpression, sortDirection, maximumRows, startRowIndex, entityContext);

            if (sortExpression == null)
            {
                // With a filter but no sort, the rows are filtered first and then put in key order
                // so that Skip is allowed; -1 again means no row limit.
                IQueryable<TDomainObject> filtered = OrderByKey(BuildQuery(where)).Skip(startRowIndex);
                return (ObjectQuery<TDomainObject>)(maximumRows == -1 ? filtered : filtered.Take(maximumRows));
            }

            // Where is added after OrderBy without changing the ordering, and Skip and Take then
            // take the page from the filtered, sorted rows.
            IQueryable<TDomainObject> query = this.BuildQuery<TSort>(sortExpression, sortDirection)
                .Where(where)
                .Skip(startRowIndex)
                .Take(maximumRows);
            return (ObjectQuery<TDomainObject>)query;
        }

        /// <summary>The query sorted by the entity's key: a page of it (Skip) must be taken from sorted rows.</summary>
        private IQueryable<TDomainObject> OrderByKey(IQueryable<TDomainObject> query)
        {
            // The parameter is named after the type, so for a Customer type keyed by Id the lambda
            // reads Customer => Customer.Id.
            var p = Expression.Parameter(typeof(TDomainObject), typeof(TDomainObject).Name);
            // Finds the entity set whose element type has TDomainObject's name and takes its first
            // key member; First throws InvalidOperationException when no set matches, and a
            // composite key is ordered by its first member only.
            var keyName = _ctx.MetadataWorkspace.GetEntityContainer(_ctx.DefaultContainerName, System.Data.Entity.Core.Metadata.Edm.DataSpace.CSpace).BaseEntitySets
                .First(meta => meta.ElementType.Name == typeof(TDomainObject).Name).ElementType.KeyMembers.First().Name;
            var key = Expression.Lambda(Expression.Property(p, keyName), p);
            // Queryable.OrderBy is called through an expression node because the key's type is
            // only known at run time; the query's own provider then composes the call onto the
            // existing query.
            return query.Provider.CreateQuery<TDomainObject>(Expression.Call(typeof(Queryable), "OrderBy", new[] { typeof(TDomainObject), key.Body.Type }, query.Expression, Expression.Quote(key)));
        }

        /// <summary>
        /// Adds one Include path per entry, such as "Orders" or "Orders.Lines"; Include returns a
        /// new query, so the result is reassigned each time and the last one carries every path.
        /// </summary>
        private ObjectQuery<TDomainObject> BuildEagerLoadingQuery(ObjectQuery<TDomainObject> query, IEnumerable<string> eagerLoadingEntities)
        {
            // Only build the query if there exists eager loaded entities
            if (eagerLoadingEntities == null)
                return query;

            foreach (string eagerLoadingEntity in eagerLoadingEntities)
            {
                query = query.Include(eagerLoadingEntity);
            }

            return query;
        }

        /// <summary>
        /// Looks up the conceptual-model entity set by matching element type names and returns null
        /// when none matches, whereas the lookup in OrderByKey throws in that case.
        /// </summary>
        private string GetEntitySetName(string entityTypeName)
        {
            return _ctx.MetadataWorkspace
                    .GetEntityContainer(_ctx.DefaultContainerName, System.Data.Entity.Core.Metadata.Edm.DataSpace.CSpace)
                    .BaseEntitySets
                    .Where(meta => meta.ElementType.Name == entityTypeName)
                    .Select(meta => meta.Name)
                    .FirstOrDefault();
        }

        /// <summary>
        /// Only the first non-null context is converted and stored; later calls passing other
        /// contexts go on using the stored one, and calls passing null leave _ctx as it is.
        /// </summary>
        private void GetEntityContext(IEntityContext entityContext)
        {
            if (_ctx == null && entityContext != null)
                _ctx = entityContext.GetPersistenceContext().ConvertToObjectContext();
        }

        #region IQueryObject Interface

        /// <summary>
        /// The internal GetQuery overloads return the queries of the BuildQuery overloads they
        /// forward to, as IQueryable and without Include paths.
        /// </summary>
        internal IQueryable<TDomainObject> GetQuery(string entitySetName, IEntityContext entityContext = null)
        {
            return BuildQuery(entitySetName, entityContext);
        }

        internal IQueryable<TDomainObject> GetQuery(IEntityContext entityContext = null)
        {
            try
            {
                GetEntityContext(entityContext);

                return BuildQuery().AsQueryable();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the same filtered query as the matching BuildQuery overload, directly on _ctx.
        /// </summary>
        internal IQueryable<TDomainObject> GetQuery(string entitySetName, ISpecification<TDomainObject> where, IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);

            return _ctx.CreateQuery<TDomainObject>("[" + entitySetName + "]").Where(where.EvalPredicate);
        }

        internal IQueryable<TDomainObject> GetQuery(ISpecification<TDomainObject> where, IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);

            return BuildQuery(where, entityContext);
        }

        internal IQueryable<TDomainObject> GetQuery(Expression<Func<TDomainObject, bool>> where, IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);

            return BuildQuery(where, entityContext);
        }

        internal IQueryable<TDomainObject> GetQuery(int maximumRows, int startRowIndex, IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);

            return BuildQuery(maximumRows, startRowIndex, entityContext);
        }

        internal IQueryable<TDomainObject> GetQuery<TSort>(Expression<Func<TDomainObject, TSort>> sortExpression, SortDirection sortDirection, IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);

            return BuildQuery<TSort>(sortExpression, sortDirection, entityContext);
        }

        internal IQueryable<TDomainObject> GetQuery<TSort>(Expression<Func<TDomainObject, TSort>> sortExpression, SortDirection sortDirection, int maximumRows, int startRowIndex, IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);

            return BuildQuery<TSort>(sortExpression, sortDirection, maximumRows, startRowIndex, entityContext);
        }

        internal IQueryable<TDomainObject> GetQuery<TSort>(Expression<Func<TDomainObject, bool>> where, Expression<Func<TDomainObject, TSort>> sortExpression, SortDirection sortDirection, int maximumRows, int startRowIndex, IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);

            return BuildQuery<TSort>(where, sortExpression, sortDirection, maximumRows, startRowIndex, entityContext);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Each DoQuery overload adds the Include paths to its BuildQuery result and returns it
        /// through AsEnumerable, so the database is queried only when the caller enumerates, and
        /// again on each enumeration.
        /// </summary>
        public virtual IEnumerable<TDomainObject> DoQuery(string entitySetName, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null)
        {
            return BuildEagerLoadingQuery(BuildQuery(entitySetName, entityContext), eagerLoadingEntities).AsEnumerable();
        }

        public virtual IEnumerable<TDomainObject> DoQuery(IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null)
        {
            return BuildEagerLoadingQuery(BuildQuery(entityContext), eagerLoadingEntities).AsEnumerable();
        }

        public virtual IEnumerable<TDomainObject> DoQuery(string entitySetName, ISpecification<TDomainObject> where, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null)
        {
            return BuildEagerLoadingQuery(BuildQuery(entitySetName, where, entityContext), eagerLoadingEntities).AsEnumerable();
        }

        public virtual IEnumerable<TDomainObject> DoQuery(ISpecification<TDomainObject> where, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null)
        {
            return BuildEagerLoadingQuery(BuildQuery(where, entityContext), eagerLoadingEntities).AsEnumerable();
        }

        public virtual IEnumerable<TDomainObject> DoQuery(Expression<Func<TDomainObject, bool>> where, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null)
        {
            return BuildEagerLoadingQuery(BuildQuery(where, entityContext), eagerLoadingEntities).AsEnumerable();
        }

        public virtual IEnumerable<TDomainObject> DoQuery(int maximumRows, int startRowIndex, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null)
        {
            return BuildEagerLoadingQuery(BuildQuery(maximumRows, startRowIndex, entityContext), eagerLoadingEntities).AsEnumerable();
        }

        public virtual IEnumerable<TDomainObject> DoQuery<TSort>(Expression<Func<TDomainObject, TSort>> sortExpression, SortDirection sortDirection, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null)
        {
            return BuildEagerLoadingQuery(BuildQuery<TSort>(sortExpression, sortDirection, entityContext), eagerLoadingEntities).AsEnumerable();
        }

        public virtual IEnumerable<TDomainObject> DoQuery<TSort>(Expression<Func<TDomainObject, TSort>> sortExpression, SortDirection sortDirection, int maximumRows, int startRowIndex, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null)
        {
            return BuildEagerLoadingQuery(BuildQuery<TSort>(sortExpression, sortDirection, maximumRows, startRowIndex, entityContext), eagerLoadingEntities).AsEnumerable();
        }

        public virtual IEnumerable<TDomainObject> DoQuery<TSort>(Expression<Func<TDomainObject, bool>> where, Expression<Func<TDomainObject, TSort>> sortExpression, SortDirection sortDirection, int maximumRows, int startRowIndex, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null)
        {
            return BuildEagerLoadingQuery(BuildQuery<TSort>(where, sortExpression, sortDirection, maximumRows, startRowIndex, entityContext), eagerLoadingEntities).AsEnumerable();
        }

        /// <summary>
        /// The objects that satisfy <paramref name="where"/>, ordered by the sort key and then by the then-sort key;
        /// the page from <paramref name="startRowIndex"/> of <paramref name="maximumRows"/> rows (all of them when 0).
        /// </summary>
        public virtual IEnumerable<TDomainObject> DoQuery<TSort, TThenSort>(Expression<Func<TDomainObject, bool>> where, Expression<Func<TDomainObject, TSort>> sortExpression, SortDirection sortDirection, Expression<Func<TDomainObject, TThenSort>> thenSortExpression, SortDirection thenSortDirection, int maximumRows, int startRowIndex, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null)
        {
            // Include paths are added while the query is still an ObjectQuery, because Include is
            // a method of ObjectQuery and not of IQueryable; a null where makes Queryable.Where
            // throw ArgumentNullException.
            IQueryable<TDomainObject> query = BuildEagerLoadingQuery(BuildQuery(where, entityContext), eagerLoadingEntities);
            var sorted = sortDirection == SortDirection.Ascending ? query.OrderBy(sortExpression) : query.OrderByDescending(sortExpression);
            // ThenBy keeps the first ordering and only breaks its ties, for example by last name
            // ascending and then by date descending within each name.
            sorted = thenSortDirection == SortDirection.Ascending ? sorted.ThenBy(thenSortExpression) : sorted.ThenByDescending(thenSortExpression);
            query = sorted.Skip(startRowIndex);
            // Any maximumRows of 0 or less returns every row from startRowIndex on, whereas the
            // BuildQuery overloads use -1 for that.
            return (maximumRows > 0 ? query.Take(maximumRows) : query).AsEnumerable();
        }

        /// <summary>
        /// FirstOrDefault runs the query and returns the first match, or the type's default when no
        /// row matches.
        /// </summary>
        public virtual TDomainObject QueryByKey(string keyProperty, object keyValue, IEnumerable<string> eagerLoadingEntities, Expression<Func<TDomainObject, bool>> where = null, IEntityContext entityContext = null)
        {
            IEnumerable<TDomainObject> results = EnumerableQueryByKey(keyProperty, keyValue, eagerLoadingEntities, where, entityContext);
            if (results != null)
                return results.FirstOrDefault();
            else
                return default(TDomainObject);
        }

        /// <summary>
        /// Builds the predicate entity =&gt; entity.keyProperty == keyValue, optionally AND-ed with
        /// where, and applies it after the Include paths.
        /// </summary>
        public virtual IEnumerable<TDomainObject> EnumerableQueryByKey(string keyProperty, object keyValue, IEnumerable<string> eagerLoadingEntities, Expression<Func<TDomainObject, bool>> where = null, IEntityContext entityContext = null)
        {
            GetEntityContext(entityContext);

            var p = Expression.Parameter(typeof(TDomainObject), typeof(TDomainObject).Name);
            // Expression.Property throws ArgumentException when TDomainObject has no property
            // named keyProperty.
            var member = Expression.Property(p, keyProperty);
            var value = Expression.Constant(keyValue);
            // Expression.Equal needs both sides to have the same type: an int key compared with a
            // boxed long keyValue throws InvalidOperationException, as does a null keyValue, whose
            // constant is typed object, against a value-type key.
            var predicate = Expression.Lambda<Func<TDomainObject, bool>>(Expression.Equal(member, value), p);
            // And rebinds the parameter of where onto p, so both conditions test the same row.
            if (where != null)
                predicate = predicate.And(where);
            // Unlike the BuildQuery overloads, no ordering or paging is applied here; the sequence
            // is deferred like the DoQuery results.
            return BuildEagerLoadingQuery(_ctx.CreateQuery<TDomainObject>("[" + GetEntitySetName(typeof(TDomainObject).Name) + "]"), eagerLoadingEntities).Where(predicate).AsEnumerable();
        }

        #endregion
    }
}
