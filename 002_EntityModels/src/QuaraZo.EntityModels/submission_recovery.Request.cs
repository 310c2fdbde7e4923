using System;
using QuaraZo.DataObjects;

namespace QuaraZo.EntityModels
{
    public partial class submission_recovery
    {
        public submission_recovery()
        {
        }

        /// <summary>
        /// A recovery record for a submission whose routing request failed: it names the submission under a new
        /// unique id, so that the request can be sent again later.
        /// </summary>
        public submission_recovery(RoutingRequestParameters request)
        {
            this.unique_id = Guid.NewGuid();
            this.submission_id = request.LastSubmissionId;
        }
    }
}
