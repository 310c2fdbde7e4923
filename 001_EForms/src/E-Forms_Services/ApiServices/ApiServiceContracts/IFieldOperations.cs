/*
 * Declares two WCF POST operations on a form's fields. Both bind formId and format from the URI.
 * CreateFieldData also receives the raw request body as its unbound Stream parameter, while
 * GetDataOfFields takes no body.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;
using System.EnterpriseServices;

namespace QuaraZo.Api.ServiceContract {
    [ServiceContract()]
    public interface IFieldOperations {
        [WebInvoke(Method = "POST", UriTemplate = "/Form/{formId}/Field.{format}")]
        [Description("Get partial or full data of field data")]
        [OperationContract]
        Stream GetDataOfFields(string formId, string format);

        [WebInvoke(Method = "POST", UriTemplate = "/Form/{formId}/NewField.{format}")]
        [Description("Create field for specific form")]
        [OperationContract]
        Stream CreateFieldData(Stream body, string formId, string format);

    }
}
