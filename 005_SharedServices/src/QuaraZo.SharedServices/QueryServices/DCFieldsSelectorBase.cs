using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// DCFieldsSelectorBase contains methods and variables to test which property a Data Contract should populate
    /// </summary>
    public abstract partial class DCFieldsSelectorBase : IFieldsSelector
    {
        protected virtual string _FieldArrayStr { get; set; }

        private string[] _FieldArray;

        protected virtual string[] _FieldArrayToPopulate
        {
            get
            {
                if (_FieldArray == null)
                {
                    _FieldArray = GetFieldsRequested();
                }
                return _FieldArray;
            }
            set
            {
                _FieldArray = value;
            }
        }

        /// <summary>
        /// Parses the input string into an array of strings.
        /// </summary>
        /// <param name="fieldsStr"></param>
        /// <returns></returns>
        public virtual string[] GetFieldsRequested(string fieldsStr = null)
        {
            try
            {
                if (fieldsStr == null)
                {
                    if (_FieldArrayStr == null)
                    {
                        return null;
                    }
                    fieldsStr = _FieldArrayStr;
                }

                var saArray = fieldsStr.Split(',');

                return saArray;
            }
            catch (System.Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Given the property of interest in a model, this method returns true if the corresponding DataMember is in the FieldArray;
        /// Note: Only use LINQ property expressions with this function
        /// </summary>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="expression"></param>
        /// <param name="fieldList"></param>
        /// <returns>bool</returns>
        public virtual bool IsSelected<TValue>(Expression<Func<TValue>> expression, string[] fieldList = null)
        {
            if (fieldList == null)
            {
                if (_FieldArrayToPopulate == null)
                {
                    return false;
                }
                else
                {
                    fieldList = _FieldArrayToPopulate;
                }
                
            }

            if (fieldList.Length == 0)
            {
                return false;
            }

            if (fieldList.Length == 1 && string.Compare(fieldList[0], "all", true) == 0)
            {
                return true;
            }

            return fieldList.Contains(GetDataMemberName(expression));
        }

        /// <summary>
        /// Returns the string representation of the data member name
        /// </summary>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        private string GetDataMemberName<TValue>(Expression<Func<TValue>> value)
        {
            MemberExpression exp = value.Body as MemberExpression;
            var attrs = exp.Member.GetCustomAttributes(typeof(DataMemberAttribute), true);
            return ((DataMemberAttribute)attrs[0]).Name;
        }

    }
}
