/*
 * Declares the sort-parameter contract, which carries the runtime type of the key being sorted on.
 */
using System;
using System.Web;
using System.Data.SqlTypes;
using System.Web.Http;
using System.Linq.Expressions;
using QuaraZo.EntityModels.QueryObjects;
using FormsResource.Properties;
using System.Net.Http;
using Newtonsoft.Json;


namespace QuaraZo.SharedServices.QueryServices
{
    public interface IQuerySortParameter
    {
        Type SortKeyType { get; set; }
    }
}
