using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "workerresumeResponse", Namespace = "")]
    public class WorkerResumeDCListResponse
    {
        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }

        [DataMember(Name = "workerresumes")]
        public WorkerResumeDCList WorkerResumeDCList { get; set; }
    }
}
