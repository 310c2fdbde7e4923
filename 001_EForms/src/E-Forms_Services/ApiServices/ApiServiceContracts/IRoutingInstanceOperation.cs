/*
 * Declares a single PUT operation whose unbound Stream parameter receives the raw request body;
 * format comes from the URI extension.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;
using System.EnterpriseServices;

namespace QuaraZo.Api.ServiceContract {
    [ServiceContract()]
    public interface IRoutingInstanceOperation {
        [WebInvoke(Method = "PUT", UriTemplate = "/RoutingForTrigger.{format}")]
        [OperationContract]
        [Description("")]
        Stream ResumeRoutingInstance(Stream body, string format);

    }
}
