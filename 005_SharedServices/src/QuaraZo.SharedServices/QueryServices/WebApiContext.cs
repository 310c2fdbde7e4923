using E_Forms.Infrastructure.Security;
using QuaraZo.EntityModels;
using System;
using System.Net.Http;
using System.Web.Http.Routing;

namespace QuaraZo.SharedServices.QueryServices {
    public class WebApiContext : IWebApiContext {
        public IEntityContext AppContext { get; set; }

        public UrlHelper UrlHelper { get; set; }

        public LfFormsUser CurrentLogonUserStub { get; set; }
    }
}
