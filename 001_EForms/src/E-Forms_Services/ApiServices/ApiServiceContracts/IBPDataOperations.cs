/*
 * Declares a WCF REST GET operation. It takes a routing instance id and a submission id from the
 * path and answers the BPData.xml URI with a raw Stream.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;
using System.EnterpriseServices;

namespace QuaraZo.Api.ServiceContract {
    [ServiceContract()]
    public interface IBPDataOperations {
        [WebGet(UriTemplate = "/RoutingInstance/{instanceId}/Submission/{submissionId}/BPData.xml")]
        [Description("Get data of bp data by submission id")]
        [OperationContract]
        Stream GetBPDataOfFieldsByLastSubmission(string instanceId, string submissionId);
    }
}
