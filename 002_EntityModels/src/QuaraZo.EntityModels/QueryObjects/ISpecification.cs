using System;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.QueryObjects.Specifications
{
    /// <summary>
    /// A condition on domain objects, usable both in a database query and on objects in memory.
    /// </summary>
    public interface ISpecification<TDomainObject> where TDomainObject : IAggregateRoot
    {
        /// <summary>Whether the object meets the condition.</summary>
        bool Matches(TDomainObject entity);

        /// <summary>The condition as an expression that a query can translate.</summary>
        Expression<Func<TDomainObject, bool>> EvalPredicate { get; }

        /// <summary>The condition compiled for objects in memory.</summary>
        Func<TDomainObject, bool> EvalFunc { get; }
    }
}
