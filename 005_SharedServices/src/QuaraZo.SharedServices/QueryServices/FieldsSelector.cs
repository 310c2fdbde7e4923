using System;
using System.Linq.Expressions;
using System.Net.Http;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial interface IFieldsSelector
    {
        string[] GetFieldsRequested(string fieldsStr = null);
        /// <param name="fieldList">field selector object pulled out of query string</param>
        bool IsSelected<TValue>(Expression<Func<TValue>> expression, string[] fieldList = null);
    }
}
