/*
 * Exposes the E-Forms web API as a WCF service that creates a new instance for every call and
 * carries the error-logging behavior, which logs faults that escape an operation. The two email
 * lookups deserialize a JSON array of account names, fetch the addresses, write them in the
 * caller's format and rewind the stream. They turn every failure except an existing
 * WebFaultException into a 400 ApiException fault. Each remaining operation builds one request
 * object, passes it the current WebOperationContext through ProcessRequest, and returns the stream
 * that object wrote, positioned at its start.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Net;
using QuaraZo.Api;
using QuaraZo.Api.DataContract;
using QuaraZo.Api.InternalObject;
using QuaraZo.Api.Requests;
using QuaraZo.Api.ServiceContract;
using E_Forms.Api.Host;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.SharedDataContract;
using QuaraZo.DataObjects;
using E_Forms.Infrastructure;
using E_Forms.Infrastructure.Security;
using QuaraZo.CommonUtils.Reporting;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Web.Script.Serialization;
using QuaraZo.Api.DataContract.Status;

namespace QuaraZo.Api
{
    /// <summary>
    /// Provides the API endpoints for E-Forms.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [ErrorLoggingBehavior]
    public class LfFormService : ILfFormService, IUserOperations, IIntegrationOperations
    {
        #region ILfForms Members
        
        /// <summary>
        /// Gets the email of users
        /// </summary>
        /// <param name="userName">list of account names</param>
        /// <param name="format">return format(xml or json)</param>
        /// <returns>email of users</returns>
        public Stream GetEmailOfUsers(string userName, string format)
        {
            // Parsing sits inside the try, so a malformed name list ends up in the 400 fault
            // below.
            try
            {
                // A null or empty argument yields a null stream, and no lookup is made.
                if (String.IsNullOrEmpty(userName))
                {
                    return null;
                }
                // Raising MaxJsonLength to int.MaxValue removes the serializer's default size
                // limit, so a long list of names still deserializes.
                JavaScriptSerializer serializer = new JavaScriptSerializer()
                {
                    MaxJsonLength = int.MaxValue
                };
                // The argument must be a JSON array of strings; for example ["user1","user2"]
                // gives a two-element array.
                string[] userNames = serializer.Deserialize<string[]>(userName);

                string[] emailOfUsers = LfFormsAccountHelper.Current.GetEmailByName(userNames);

                var responseStream = new WcfMessageWriter(format).WriteObject(emailOfUsers, true);
                // Rewinding to 0 makes the body start at the first written byte; left at the end,
                // the reader would find nothing to send.
                responseStream.Position = 0;
                return responseStream;
            }
            catch (WebFaultException)
            {
                // A fault raised deeper down keeps its own status code and detail instead of being
                // rewrapped as 400.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, including a deserialization error, becomes a 400 Bad
                // Request carrying only the exception message.
                throw new WebFaultException<ApiException>(new ApiException(ex.Message, 400, false), HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// Get user's email success or fail
        /// Use in portal
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="format">format as json</param>
        /// <returns>serialized result object</returns>
        public Stream GetEmailOfUsersIgnoreError(string userName, string format)
        {
            try
            {
                if (String.IsNullOrEmpty(userName))
                {
                    return null;
                }
                JavaScriptSerializer serializer = new JavaScriptSerializer()
                {
                    MaxJsonLength = int.MaxValue
                };
                string[] userNames = serializer.Deserialize<string[]>(userName);

                // Unlike GetEmailOfUsers, the result is a UserEmailDetails object rather than a
                // plain array, serialized the same way.
                UserEmailDetails userEmailDetails = LfFormsAccountHelper.Current.GetEmailDetailsByName(userNames);

                var responseStream = new WcfMessageWriter(format).WriteObject(userEmailDetails, true);
                responseStream.Position = 0;
                return responseStream;
            }
            catch (WebFaultException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new WebFaultException<ApiException>(new ApiException(ex.Message, 400, false), HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// Gets the listing of business processes.
        /// </summary>
        public Stream GetBusinessProcessListing()
        {
            using (var request = new ProcessListingRequest())
            {
                return request.ProcessRequest(WebOperationContext.Current);
            }
        }

        /// <summary>
        /// Gets the definition of a business process.
        /// </summary>
        public Stream GetBusinessProcessDefinition(string businessProcessId)
        {
            using (var request = new GetProcessDefinitionRequest(businessProcessId))
            {
                return request.ProcessRequest(WebOperationContext.Current);
            }
        }

        /// <summary>
        /// Gets the attachments of one field of a business process instance.
        /// </summary>
        public Stream GetBusinessProcessDocumentsForOneField(string businessProcessInstanceId, string lastSubmissionId, string attributeId)
        {
            // The constructor parses the three ids with int.Parse and rejects negatives before
            // ProcessRequest runs, so a bad id throws outside ProcessRequest's own fault handling.
            // The response is a temp file opened with DeleteOnClose; this using block does not
            // close it, and the file is removed once the returned stream is closed.
            using (var request = new GetAttachmentsRequest(businessProcessInstanceId, lastSubmissionId, attributeId))
            {
                return request.ProcessRequest(WebOperationContext.Current);
            }
        }

        /// <summary>
        /// Gets the attribute data of a business process instance.
        /// </summary>
        public Stream GetBusinessProcessAttributeData(string businessProcessInstanceId, string lastSubmissionId)
        {
            using (var request = new GetInstanceAttributeDataRequest(businessProcessInstanceId, lastSubmissionId))
            {
                return request.ProcessRequest(WebOperationContext.Current);
            }
        }

        /// <summary>
        /// Starts a business process.
        /// </summary>
        public Stream StartProcess(string BusinessProcessId, ProcessSubmission ProcessSubmission)
        {
            // The request receives the deserialized submission body along with the process id.
            using (var request = new StartProcessRequest(BusinessProcessId, ProcessSubmission))
            {
                return request.ProcessRequest(WebOperationContext.Current);
            }
        }

        /// <summary>
        /// Gets all steps of a business process.
        /// </summary>
        public Stream GetStepsFromBP(string BusinessProcessId)
        {
            // A non-numeric or negative id is rejected in the constructor, before ProcessRequest
            // is reached.
            using (var request = new GetStepsRequest(BusinessProcessId))
            {
                return request.ProcessRequest(WebOperationContext.Current);
            }
        }
        #endregion
    }
}
