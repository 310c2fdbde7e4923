/*
 * Wraps a boolean expression tree over a domain object so that it can be passed to queries as an
 * expression, tested in memory through Matches or EvalFunc, and combined with & and |. Combining
 * builds nested AndSpecification or OrSpecification instances. Their predicate joins the left and
 * right trees with AndAlso or OrElse through the Utility extensions, with the right tree's
 * parameter rebound to the left's.
 */
using System;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.QueryObjects.Specifications
{
    public class Specification<TDomainObject> : ISpecification<TDomainObject> where TDomainObject : IAggregateRoot
    {
        private Func<TDomainObject, bool> _evalFunc;
        private Expression<Func<TDomainObject, bool>> _evalPredicate;

        public virtual bool Matches(TDomainObject entity)
        {
            // Compiles the tree on every call, so testing many objects repeats the compilation; a
            // specification without a predicate throws NullReferenceException here.
            return _evalPredicate.Compile().Invoke(entity);
        }

        public virtual Expression<Func<TDomainObject, bool>> EvalPredicate
        {
            get
            {
                return _evalPredicate;
            }
        }

        public virtual Func<TDomainObject, bool> EvalFunc
        {
            get
            {
                // Returns a freshly compiled delegate on each read, or null when no predicate was
                // given.
                if (_evalPredicate == null)
                    return null;
                return _evalPredicate.Compile();
            }
        }

        public Specification(Expression<Func<TDomainObject, bool>> predicate)
        {
            this._evalPredicate = predicate;
        }

        /// <summary>
        /// Lets the nested combinator classes construct their base before they set the predicate
        /// fields themselves.
        /// </summary>
        Specification()
        {
        }

        private class AndSpecification : Specification<TDomainObject>
        {
            private readonly ISpecification<TDomainObject> _left;
            private readonly ISpecification<TDomainObject> _right;

            public AndSpecification(ISpecification<TDomainObject> left, ISpecification<TDomainObject> right)
            {
                _left = left;
                _right = right;

                _evalFunc = left.EvalPredicate.Compile() + right.EvalPredicate.Compile();
                // The combined tree keeps the left side's parameter, so it stays a single lambda
                // that an Entity Framework query can translate.
                _evalPredicate = left.EvalPredicate.And(right.EvalPredicate);
            }

            public override bool Matches(TDomainObject entity)
            {
                return EvalPredicate.Compile().Invoke(entity);
            }
        }

        private class OrSpecification : Specification<TDomainObject>
        {
            private readonly ISpecification<TDomainObject> _left;
            private readonly ISpecification<TDomainObject> _right;

            public OrSpecification(ISpecification<TDomainObject> left, ISpecification<TDomainObject> right)
            {
                _left = left;
                _right = right;

                _evalFunc = left.EvalPredicate.Compile() + right.EvalPredicate.Compile();
                _evalPredicate = left.EvalPredicate.Or(right.EvalPredicate);
            }

            public override bool Matches(TDomainObject entity)
            {
                return EvalPredicate.Compile().Invoke(entity);
            }
        }

        #region Public Operators

        /// <summary>
        /// Either operand may itself be a combination, so a &amp; b | c nests an AndSpecification
        /// inside an OrSpecification.
        /// </summary>
        public static Specification<TDomainObject> operator &(Specification<TDomainObject> left, ISpecification<TDomainObject> right)
        {
            return new AndSpecification(left, right);
        }

        public static Specification<TDomainObject> operator |(Specification<TDomainObject> left, ISpecification<TDomainObject> right)
        {
            return new OrSpecification(left, right);
        }

        #endregion
    }
}
