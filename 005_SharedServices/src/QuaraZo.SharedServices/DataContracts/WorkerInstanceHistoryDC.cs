/*
 * Describes one step execution of a worker instance as the serializer writes it, with optional
 * links to the step and the submission involved.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
  [DataContract(Name = "stepExecution", Namespace = "")]
  public class WorkerInstanceHistoryDC
  {
    [DataMember(Name = "historyId")]
    public int HistoryId { get; set; }

    [DataMember(Name = "instanceId")]
    public int InstanceId { get; set; }

    [DataMember(Name = "processId")]
    public int? ProcessId { get; set; }

    [DataMember(Name = "stepId")]
    public int? StepId { get; set; }

    [DataMember(Name = "startDate")]
    public System.DateTime? StartDate { get; set; }

    /// <summary>
    /// This is serialized as finishDate even though the property is spelled Finishdate, so renaming
    /// the property does not change the wire name.
    /// </summary>
    [DataMember(Name = "finishDate")]
    public System.DateTime? Finishdate { get; set; }

    /// <summary>
    /// DefaultValue is only attribute metadata and does not assign the property, so a new object
    /// holds null here until it is set.
    /// </summary>
    [DataMember(Name = "status")]
    [DefaultValue("__NA")]
    public string Status { get; set; }

    [DataMember(Name = "submissionId")]
    public int? SubmissionId { get; set; }

    [DataMember(Name = "externalOp")]
    [DefaultValue("__NA")]
    public string ExternalOp { get; set; }

    [DataMember(Name = "externalOpData1")]
    [DefaultValue("__NA")]
    public string ExternalOpData1 { get; set; }

    [DataMember(Name = "step")]
    public StepDC Step { get; set; }

    [DataMember(Name = "submission")]
    public SubmissionDC Submission { get; set; }
  }
}
