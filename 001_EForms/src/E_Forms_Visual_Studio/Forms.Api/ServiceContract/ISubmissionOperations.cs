/*
 * Declares the WCF REST operations that read submission data, each returning a raw Stream. They
 * cover a submission's data, image or attachment by id, a search by query string, all submissions
 * of a form, and data or attachments found through a routing instance. Path and query values bind
 * to parameters by name. The POST operations declare no Stream parameter, so all their inputs come
 * from the URI.
 */
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using System;
using System.EnterpriseServices;
using System.IO;
using System.Runtime.CompilerServices;
using System.Web;


using System.ServiceModel;
using System.ServiceModel.Web;

namespace QuaraZo.Api.ServiceContract {
    [ServiceContract()]
    public interface ISubmissionOperations {
        [WebGet(UriTemplate = "/Submission/{submissionId}.{format}")]
        [Description("Get all data of the submission data via submission Id")]
        [OperationContract]
        Stream GetDataOfOneSubmission(string submissionId, string format);


        /// <summary>
        /// UriTemplate binds the query key field1 to the parameter field3value, and the query key
        /// submissionId to submissionId.
        /// </summary>
        [WebGet(UriTemplate = "/Submission.{format}?submissionId={submissionId}&field1={field3value}")]
        [OperationContract]
        Stream SearchSubmissionData(string submissionId, string field3value, string format);



        [WebGet(UriTemplate = "/Submission/{submissionId}/Image.{format}")]
        [Description("Get image of the submission data via submission Id")]
        [OperationContract]
        Stream GetImageOfOneSubmission(string submissionId, string format);


        /// <summary>
        /// The attachment routes have no format segment, unlike most other operations here.
        /// </summary>
        [WebGet(UriTemplate = "/Submission/{submissionId}/Attachment")]
        [Description("Get attachment of the submission data via submission Id")]
        [OperationContract]
        Stream GetAttachmentOfOneSubmission(string submissionId);


        [WebGet(UriTemplate = "/Form/{formId}/Submission.{format}")]
        [Description("Get all submissions of the specific form")]
        [OperationContract]
        Stream GetAllSubmissionsOfOneForm(string formId, string format);

        /// <summary>
        /// Uses POST although the contract takes no body; the routing instance id and form id both
        /// come from the path.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "/RoutingInstance/{bpInstanceId}/Form/{formId}/Submission.{format}")]
        [Description("Given the valid form id, retrieve the view of the latest process data of specific routing instance")]
        [OperationContract]
        Stream GetSubmissionViewOfOneRoutingInstance(string bpInstanceId, string formId, string format);

        [WebInvoke(Method = "POST", UriTemplate = "/RoutingInstance/{bpInstanceId}/Attachment")]
        [Description("Get attachment of the submission data via routing instance id")]
        [OperationContract]
        Stream GetAttachmentOfOneRoutingInstance(string bpInstanceId);

        [WebGet(UriTemplate = "/RoutingInstance/{bpInstanceId}/Submission/{submissionId}/Attachment")]
        [Description("Get attachment of the submission data via routing instance id and submission id")]
        [OperationContract]
        Stream GetAttachmentOfOneRoutingInstanceByLastSubmission(string bpInstanceId, string submissionId);

    }
}
