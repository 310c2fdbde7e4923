/*
 * Holds three settable references: an entity context, a Web API UrlHelper for building route
 * links, and a logon user object.
 */
using QuaraZo.EntityModels;
using System;
using System.Net.Http;
using System.Web.Http.Routing;

namespace QuaraZo.SharedServices.QueryServices {
    public partial class WebApiContext : IWebApiContext {
        public IEntityContext AppContext { get; set; }

        public UrlHelper UrlHelper { get; set; }

        public LfFormsUser CurrentLogonUserStub { get; set; }
    }
}
