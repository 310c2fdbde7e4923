/*
 * Declares WCF REST operations on a form's rules. A GET on /Form/{formId}/Rule.{format} reads
 * them, and a POST to the same URI creates one from the raw request body stream.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;
using System.EnterpriseServices;

namespace QuaraZo.Api.ServiceContract {
    [ServiceContract()]
    public interface IRuleOperations {
        [WebGet(UriTemplate = "/Form/{formId}/Rule.{format}")]
        [Description("Get partial or full data of rule data")]
        [OperationContract]
        Stream GetDataOfRules(string formId, string format);

        [WebInvoke(Method = "POST", UriTemplate = "/Form/{formId}/Rule.{format}")]
        [Description("Create rule for specific form")]
        [OperationContract]
        Stream CreateRuleData(Stream body, string formId, string format);
    }
}
