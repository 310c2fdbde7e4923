using System.Collections.Generic;
using System.Linq;
using System.Xml;
using QuaraZo.EntityModels;

namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// The rest of BPData (Api.cs) that its newer caller uses (GetInstanceAttributeDataRequest, for a request naming no submission).
    /// </summary>
    public partial class BPData
    {
        /// <summary>
        /// The data of instance <see cref="MainInstanceId"/> as its last submission left it, with that submission's
        /// header data (see <see cref="GetBPDataBySubmissionId(out IDictionary{string, string})"/>).
        /// </summary>
        public XmlDocument GetBPDataByMainInstanceId(out IDictionary<string, string> submissionData)
        {
            using (_DB = new FormsEntities())
            {
                this.SubmissionId = _DB.cf_submissions.Where(s => s.bp_instance_id == this.MainInstanceId).OrderByDescending(s => s.submission_id).Select(s => s.submission_id).FirstOrDefault();
            }
            return GetBPDataBySubmissionId(out submissionData);
        }
    }
}
