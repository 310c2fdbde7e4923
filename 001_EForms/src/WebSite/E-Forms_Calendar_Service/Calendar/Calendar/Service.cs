/*
 * Defines two WCF REST contracts that map HTTP routes to operations: one covers business process
 * listings, definitions, instance data, attachments and starting a process, the other looks up
 * user email addresses. All of them return a Stream, so the implementing service writes the
 * response body itself instead of relying on WCF serialization. Path and query placeholders bind
 * by name to string parameters.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.EnterpriseServices;

namespace QuaraZo.Api
{
    /// <summary>
    /// Operations used by integrations to work with business processes.
    /// </summary>
    [ServiceContract]
    public interface IIntegrationOperations
    {
        /// <summary>
        /// This literal route must stay distinct from the templated one below, which needs one more
        /// path segment, for example /BusinessProcess/Listing/42 binds businessProcessId to "42".
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "/BusinessProcess/Listing")]
        [Description("Retrieves a listing of all business processes on the server.")]
        [OperationContract]
        Stream GetBusinessProcessListing();

        [WebInvoke(Method = "GET", UriTemplate = "/BusinessProcess/Listing/{businessProcessId}")]
        [Description("Retrieves the definition of a specific business process.")]
        [OperationContract]
        Stream GetBusinessProcessDefinition(string businessProcessId);

        /// <summary>
        /// Adding /Documents/{attributeId} to the route below narrows the result to one field's
        /// attachments.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "/BusinessProcess/Instance/{businessProcessInstanceId}/Submission/{lastSubmissionId}/Documents/{attributeId}")]
        [Description("Retrieves the attachments of a specific business process instance.")]
        [OperationContract]
        Stream GetBusinessProcessDocumentsForOneField(string businessProcessInstanceId, string lastSubmissionId, string attributeId);

        [WebInvoke(Method = "GET", UriTemplate = "/BusinessProcess/Instance/{businessProcessInstanceId}/Submission/{lastSubmissionId}")]
        [Description("Retrieves the attribute data of a specific business process instance.")]
        [OperationContract]
        Stream GetBusinessProcessAttributeData(string businessProcessInstanceId, string lastSubmissionId);

        /// <summary>
        /// BusinessProcessId comes from the path, while the JSON request body is deserialized into
        /// ProcessSubmission.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "/BusinessProcess/{BusinessProcessId}/instance", RequestFormat = WebMessageFormat.Json)]
        [Description("Starts a Process with optional data sent in")]
        [OperationContract]
        Stream StartProcess(string BusinessProcessId, QuaraZo.DataObjects.ProcessSubmission ProcessSubmission);
    }
}

namespace QuaraZo.Api.ServiceContract
{
    /// <summary>
    /// Operations used to look up user information.
    /// </summary>
    [ServiceContract]
    public interface IUserOperations
    {
        /// <summary>
        /// The format is taken from the last path segment after the dot, for example
        /// /User/Email.json?userNames=a binds format to "json" and userNames to "a".
        /// </summary>
        [WebGet(UriTemplate = "/User/Email.{format}?userNames={userNames}")]
        [Description("Get list of email of users")]
        [OperationContract]
        Stream GetEmailOfUsers(string userNames, string format);

        /// <summary>
        /// This shares the parameters of the route above under a separate path, so each route picks
        /// its own operation.
        /// </summary>
        [WebGet(UriTemplate = "/User/EmailDetails.{format}?userNames={userNames}")]
        [Description("Get list of email of users and ignore any error")]
        [OperationContract]
        Stream GetEmailOfUsersIgnoreError(string userNames, string format);
    }
}
