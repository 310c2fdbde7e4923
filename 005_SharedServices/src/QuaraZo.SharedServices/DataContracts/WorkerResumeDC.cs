/*
 * Defines the serialized shape of a worker resume and a paged response that wraps a list of them.
 * A resume is tied to one worker instance and one step, and carries its team, owner, approvers and
 * dates. A resume can nest its WorkerInstanceDC, which can in turn nest resumes. HashParams is a
 * separate one-field contract for passing a hash value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
  [CollectionDataContract(Name = "workerresumes", Namespace = "", ItemName = "workerresume")]
  public class WorkerResumeDCList : BaseModelList<WorkerResumeDC>
  {
    public WorkerResumeDCList()
    {
      
    }
  }

  [DataContract(Name = "workerresumeResponse", Namespace = "")]
  public class WorkerResumeDCListResponse
  {
    [DataMember(Name = "totalCount")]
    public int? TotalCount { get; set; }

    /// <summary>
    /// Unlike the worker-instance response, this member is serialized in lower case as
    /// workerresumes, and clients must read it under that name.
    /// </summary>
    [DataMember(Name = "workerresumes")]
    public WorkerResumeDCList WorkerResumeDCList { get; set; }
  }

  [DataContract(Name = "workerresume", Namespace = "")]
  public class WorkerResumeDC : BaseModel
  {
    /// <summary>
    /// As with the other __NA defaults, this attribute does not initialize ResumeId, which stays
    /// null until it is assigned.
    /// </summary>
    [System.ComponentModel.DefaultValue("__NA")]
    [DataMember(Name = "resumeId")]
    public string ResumeId { get; set; }

    [DataMember(Name = "workerInstanceId")]
    public int WorkerInstanceId { get; set; }

    [DataMember(Name = "stepId")]
    public int StepId { get; set; }

    [System.ComponentModel.DefaultValue("__NA")]
    [DataMember(Name = "stepName")]
    public string StepName { get; set; }

    [DataMember(Name = "formId")]
    public int? FormId { get; set; }

    [DataMember(Name = "resumeCount")]
    public int ResumeCount { get; set; }

    [DataMember(Name = "status")]
    public int Status { get; set; }

    [DataMember(Name = "lastSubmissionId")]
    public int? LastSubmissionId { get; set; }

    [DataMember(Name = "draftId")]
    public int? DraftId { get; set; }

    [DataMember(Name = "teamId")]
    public int? TeamId { get; set; }

    [DataMember(Name = "team")]
    public TeamDC Team { get; set; }

    [DataMember(Name = "owner")]
    public UserDC Owner { get; set; }

    [DataMember(Name = "approvers")]
    public List<WorkerResumeApproverDC> Approvers { get; set; }

    [DataMember(Name = "dueDate")]
    public DateTime? DueDate { get; set; }

    [DataMember(Name = "priority")]
    public int? Priority { get; set; }

    [DataMember(Name = "dateCreated")]
    public DateTime? DateCreated { get; set; }

    [DataMember(Name = "assignDate")]
    public DateTime? AssignDate { get; set; }

    /// <summary>
    /// The serialized names come from DataMember and not from the C# casing, so these lower-case
    /// property names do not affect the wire format.
    /// </summary>
    [DataMember(Name = "workerInstance")]
    public WorkerInstanceDC workerInstance { get; set; }

    [DataMember(Name = "instance")]
    public MainInstanceDC instance { get; set; }
  }

  /// <summary>
  /// No Namespace is given, so unlike the other contracts here this one takes the serializer's
  /// default namespace, which is derived from the CLR namespace.
  /// </summary>
  [DataContract(Name = "hashParams")]
  public class HashParams
  {
    public HashParams(){
    }
    [DataMember(Name = "hash", Order = 0)]
    public string Hash { get; set; }
  }
}
