using System;
using System.Linq.Expressions;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial interface IFieldsSelector
    {
        /// <summary>
        /// True only when the request names the field itself: "all" does not select it. For the fields that cost
        /// a query of their own.
        /// </summary>
        bool IsSpecificSelected<TValue>(Expression<Func<TValue>> expression, string[] fieldList = null);
    }
}
