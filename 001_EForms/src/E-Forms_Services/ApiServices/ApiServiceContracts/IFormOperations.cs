/*
 * Declares WCF REST operations on forms, each returning its reply as a raw Stream. The URI
 * /Form.{format} serves two operations, told apart by HTTP method: POST creates a form from the
 * request body stream and GET reads all forms. The other two operations list form ids by POST or
 * read one form by its id. The format value is taken from the text after the dot in each URI.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;
using System.EnterpriseServices;

namespace QuaraZo.Api.ServiceContract {
    [ServiceContract()]
    public interface IFormOperations {
        [WebInvoke(Method = "POST", UriTemplate = "/Form.{format}")]
        [Description("Create one new form with metadata")]
        [OperationContract]
        Stream CreateForm(Stream body, string format);

        [WebGet(UriTemplate = "/Form.{format}")]
        [Description("Get partial or full data of form data")]
        [OperationContract]
        Stream GetDataOfAllForms(string format);

        [WebInvoke(Method = "POST", UriTemplate = "/Form/Id.{format}")]
        [Description("Get a obnevio workflow")]
        [OperationContract]
        Stream GetAllFormId(string format);

        [WebGet(UriTemplate = "/Form/{formId}.{format}")]
        [Description("Get partial or full meta data of specific form")]
        [OperationContract]
        Stream GetDataOfOneForm(string formId, string format);
    }
}
