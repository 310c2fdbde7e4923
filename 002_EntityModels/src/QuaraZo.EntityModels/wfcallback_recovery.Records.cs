using System;
using QuaraZo.DataObjects;

namespace QuaraZo.EntityModels
{
    public partial class wfcallback_recovery
    {
        public wfcallback_recovery()
        {
        }

        /// <summary>The record of a workflow callback that is throttled: a new id, the instance's last submission.</summary>
        public wfcallback_recovery(RoutingCallbackNotification notification)
        {
            unique_id = Guid.NewGuid();
            submission_id = notification.LastSubmissionId;
        }

        /// <summary>The record of a routing request (a process started through the API) that is throttled: a new id, its last submission.</summary>
        public wfcallback_recovery(RoutingRequestParameters request)
        {
            unique_id = Guid.NewGuid();
            submission_id = request.LastSubmissionId;
        }
    }
}
