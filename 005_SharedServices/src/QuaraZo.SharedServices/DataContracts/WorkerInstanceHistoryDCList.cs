/*
 * Collection and response contracts for step executions. WorkerInstanceHistoryDC items are written
 * as "stepExecution" within "stepExecutions", and the response pairs such a list with a nullable
 * total count.
 */
using System.Runtime.Serialization;
using WebCommonCtrls;
namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "stepExecutions", ItemName = "stepExecution", Namespace = "")]
    public class WorkerInstanceHistoryDCList : BaseModelList<WorkerInstanceHistoryDC>
    {
    }

    [DataContract(Name = "stepExecutionResponse", Namespace = "")]
    public class WorkerInstanceHistoryDCListResponse
    {
        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }
        [DataMember(Name = "stepExecutions")]
        public WorkerInstanceHistoryDCList WorkerInstanceHistoryDCList { get; set; }
    }
}
