/*
 * Defines the serialized shape of a worker instance and of a paged list of them. A response pairs
 * an optional total count with a list whose items are written as workerinstance elements. Each
 * instance carries its current step and nests its step-execution history and its worker resumes,
 * so one response can carry a whole instance tree.
 */
using System;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
  /// <summary>
  /// Namespace is empty, so the list element and its items are written outside any XML namespace,
  /// like the other contracts here.
  /// </summary>
  [CollectionDataContract(Name = "workerinstances", Namespace = "", ItemName = "workerinstance")]
  public class WorkerInstanceDCList : BaseModelList<WorkerInstanceDC>
  {
    public WorkerInstanceDCList()
    {
      
    }
  }

  [DataContract(Name = "workerinstanceResponse", Namespace = "")]
  public class WorkerInstanceDCListResponse
  {
    [DataMember(Name = "totalCount")]
    public int? TotalCount { get; set; }

    [DataMember(Name = "workerInstances")]
    public WorkerInstanceDCList WorkerInstanceDCList { get; set; }
  }

  [DataContract(Name = "workerinstance", Namespace = "")]
  public class WorkerInstanceDC : BaseModel
  {
    [DataMember(Name = "instanceId")]
    public int InstanceId { get; set; }

    [DataMember(Name = "instanceType")]
    public int InstanceType { get; set; }

    [DataMember(Name = "refInstanceId")]
    public int? RefInstanceId { get; set; }

    [DataMember(Name = "bpInstanceId")]
    public int BpInstanceId { get; set; }

    [DataMember(Name = "currentProcessId")]
    public int CurrentProcessId { get; set; }

    [DataMember(Name = "currentStepId")]
    public int CurrentStepId { get; set; }

    [DataMember(Name = "status")]
    public int Status { get; set; }

    [DataMember(Name = "updateDate")]
    public DateTime? UpdateDate { get; set; }

    /// <summary>
    /// This is a preformatted string carried next to UpdateDate; nothing in this class keeps the
    /// two values in step.
    /// </summary>
    [DataMember(Name = "updateTimeagoDate")]
    public string UpdateTimeagoDate { get; set; }

    [DataMember(Name = "parentInstanceId")]
    public int? ParentInstanceId { get; set; }

    [DataMember(Name = "groupId")]
    public int? GroupId { get; set; }

    [DataMember(Name = "currentPriority")]
    public int CurrentPriority { get; set; }

    [DataMember(Name = "step")]
    public StepDC Step { get; set; }

    /// <summary>
    /// The property name differs from the serialized name: clients see this list as stepExecutions,
    /// and each item is a WorkerInstanceHistoryDC.
    /// </summary>
    [DataMember(Name = "stepExecutions")]
    public WorkerInstanceHistoryDCList WorkerInstanceHistories { get; set; }

    [DataMember(Name = "workerResumes")]
    public WorkerResumeDCList WorkerResumes { get; set; }
  }
}
