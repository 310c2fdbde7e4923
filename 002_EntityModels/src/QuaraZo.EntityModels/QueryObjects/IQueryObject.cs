/*
 * Declares the query contract for one aggregate-root entity set. DoQuery overloads combine a
 * filter (a specification or an expression), a sort key with its direction, and a page of
 * maximumRows rows from startRowIndex, each with navigation paths to load eagerly. Key lookups
 * take the key property's name and value. Every member ends with an optional entity context, so
 * callers may leave it out.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using QuaraZo.EntityModels.QueryObjects.Specifications;

namespace QuaraZo.EntityModels.QueryObjects
{
    /// <summary>
    /// Queries one entity set: filtered, sorted, paged, by key, with the named navigations loaded eagerly.
    /// </summary>
    public interface IQueryObject<TDomainObject> where TDomainObject : IAggregateRoot
    {
        /// <summary>
        /// The entity set can be named by string here, and the next overload leaves it out.
        /// </summary>
        IEnumerable<TDomainObject> DoQuery(string entitySetName, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null);
        IEnumerable<TDomainObject> DoQuery(IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null);
        /// <summary>
        /// The filter is given as a specification; the form below takes a plain expression.
        /// </summary>
        IEnumerable<TDomainObject> DoQuery(string entitySetName, ISpecification<TDomainObject> where, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null);
        IEnumerable<TDomainObject> DoQuery(ISpecification<TDomainObject> where, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null);
        IEnumerable<TDomainObject> DoQuery(Expression<Func<TDomainObject, bool>> where, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null);
        IEnumerable<TDomainObject> DoQuery(int maximumRows, int startRowIndex, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null);
        IEnumerable<TDomainObject> DoQuery<TSort>(Expression<Func<TDomainObject, TSort>> sortExpression, SortDirection sortDirection, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null);
        IEnumerable<TDomainObject> DoQuery<TSort>(Expression<Func<TDomainObject, TSort>> sortExpression, SortDirection sortDirection, int maximumRows, int startRowIndex, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null);
        /// <summary>
        /// Filter, sort and page are all given in one call.
        /// </summary>
        IEnumerable<TDomainObject> DoQuery<TSort>(Expression<Func<TDomainObject, bool>> where, Expression<Func<TDomainObject, TSort>> sortExpression, SortDirection sortDirection, int maximumRows, int startRowIndex, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null);
        /// <summary>
        /// The key property is a string and its value an object, so the compiler checks neither
        /// against the entity; the optional where narrows the lookup further.
        /// </summary>
        TDomainObject QueryByKey(string keyProperty, object keyValue, IEnumerable<string> eagerLoadingEntities, Expression<Func<TDomainObject, bool>> where = null, IEntityContext entityContext = null);
        /// <summary>
        /// The same key lookup as QueryByKey, but it returns a sequence instead of one row.
        /// </summary>
        IEnumerable<TDomainObject> EnumerableQueryByKey(string keyProperty, object keyValue, IEnumerable<string> eagerLoadingEntities, Expression<Func<TDomainObject, bool>> where = null, IEntityContext entityContext = null);
    }
}
