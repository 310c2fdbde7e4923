using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts.RequestContracts
{
    /// <summary>A direct approval from the task list: the tasks (comma-separated resume ids) and the button to press on each.</summary>
    [DataContract(Name = "directApproval", Namespace = "")]
    public class DirectApprovalDC
    {
        [DataMember(Name = "resumeIds")]
        public string ResumeIds { get; set; }

        /// <summary>The text of one of the tasks' buttons (approve, reject or submit).</summary>
        [DataMember(Name = "action")]
        public string Action { get; set; }
    }
}
