using System;
using System.Web.Http.Routing;
using QuaraZo.EntityModels;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// This interface allows us to pass general context information without cluttering the
    /// ApiQueryParameters interface.  
    /// </summary>
    public partial interface IWebApiContext
    {
        IEntityContext AppContext { get; set; }
        LfFormsUser CurrentLogonUserStub { get; set; }
        UrlHelper UrlHelper { get; set; }
    }

}
