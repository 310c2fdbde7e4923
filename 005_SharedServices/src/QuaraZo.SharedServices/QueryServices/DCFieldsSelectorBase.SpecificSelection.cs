using System;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.QueryServices
{
    public abstract partial class DCFieldsSelectorBase
    {
        /// <summary>
        /// Given the property of interest in a model, returns true if the field list names its DataMember itself
        /// ("all" does not count).
        /// </summary>
        public virtual bool IsSpecificSelected<TValue>(Expression<Func<TValue>> expression, string[] fieldList = null)
        {
            // Without a field list of its own, the selector's array is used; when neither is set,
            // nothing counts as specifically selected.
            fieldList = fieldList ?? _FieldArrayToPopulate;
            if (fieldList == null)
            {
                return false;
            }
            // The expression must be a plain member access on a member that carries [DataMember].
            // Anything else throws here, before the list is searched.
            var member = (MemberExpression)expression.Body;
            var name = ((DataMemberAttribute)member.Member.GetCustomAttributes(typeof(DataMemberAttribute), true)[0]).Name;
            // The DataMember name must match exactly and case-sensitively, so "all" or a
            // wrong-cased name never selects the field.
            return fieldList.Contains(name);
        }
    }
}
