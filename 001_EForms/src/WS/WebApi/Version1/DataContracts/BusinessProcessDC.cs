/*
 * Describes a business process as the web API sends and receives it, with a list wrapper and a
 * paged response wrapper around it. Each member is nullable or a reference, and none sets
 * EmitDefaultValue, so an unset member is still written out as null. A second constructor fills an
 * instance by reflection from a BusinessProcessDCBase, so the members it fills follow whatever
 * properties this class declares.
 */
using QuaraZo.Api.DataContract;
using QuaraZo.EntityModels;
using E_Forms.WebApi.Version1.DataContract;
using System;
using System.Runtime.Serialization;

namespace E_Forms.WebApi.Version1.DataContracts
{
  [DataContract(Name = "businessProcess", Namespace = "")]
  public class BusinessProcessDC
  {
    #region Data members
    
    [DataMember(Name = "id")]
    public int? Id { get; set; }

    [DataMember(Name = "name")]
    [System.ComponentModel.DefaultValue("__NA")]
    public string Name { get; set; }

    [DataMember(Name = "friendlyName")]
    [System.ComponentModel.DefaultValue("__NA")]
    public string FriendlyName { get; set; }

    [DataMember(Name = "description")]
    [System.ComponentModel.DefaultValue("__NA")]
    public string Description { get; set; }

    /// <summary>
    /// Each timestamp comes as a pair: a DateTime under the UTC name and a DateTimeOffset, which
    /// carries its own offset from UTC, under the plain name. Nothing in this class keeps the two
    /// in step.
    /// </summary>
    [DataMember(Name = "createdAtUTC")]
    public DateTime? UTCDateCreated { get; set; }

    [DataMember(Name = "createdAt")]
    public DateTimeOffset? LocalDateCreated { get; set; }

    [DataMember(Name = "createdBy")]
    public UserDC Creator { get; set; }

    [DataMember(Name = "updatedAtUTC")]
    public DateTime? UTCDateUpdated { get; set; }

    [DataMember(Name = "updatedAt")]
    public DateTimeOffset? LocalDateUpdated { get; set; }

    [DataMember(Name = "updatedBy")]
    public UserDC UpdatedBy { get; set; }

    [DataMember(Name = "publishedAtUTC")]
    public DateTime? UTCDatePublished { get; set; }

    [DataMember(Name = "publishedAt")]
    public DateTimeOffset? LocalDatePublished { get; set; }

    [DataMember(Name = "publishedBy")]
    [System.ComponentModel.DefaultValue("__NA")]
    public UserDC PublishedBy { get; set; }

    [DataMember(Name = "lastChange")]
    [System.ComponentModel.DefaultValue("__NA")]
    public string UpdateOption { get; set; }

    [DataMember(Name = "isFavorite")]
    public bool? IsFavorite { get; set; }

    [DataMember(Name = "isActivated")]
    public bool? IsActivated { get; set; }

    [DataMember(Name = "urlToStart")]
    [System.ComponentModel.DefaultValue("__NA")]
    public string AbsoluteUrlToStartBP { get; set; }

    [DataMember(Name = "isSaveToLF")]
    public bool? IsSaveToLF { get; set; }

    [System.ComponentModel.DefaultValue("__NA")]
    [DataMember(Name = "saveToLFFormat")]
    public string SaveToLFFormat { get; set; }

    [DataMember(Name = "isSaveToLFXmlIncluded")]
    public bool? IsSaveToLFXmlIncluded { get; set; }

    [DataMember(Name = "hasAdminRole")]
    public bool? HasAdminRole { get; set; }

    /// <summary>
    /// A nullable enum from the entity models, so null stays distinct from the enum's zero member.
    /// </summary>
    [DataMember(Name = "answersActiveOptionsForProcess")]
    public faq_options? AnswersActiveOptionsForProcess { get; set; }

    [DataMember(Name = "answersGroupName")]
    public string AnswersGroupNameForProcess { get; set; }

    [DataMember(Name = "answersGroupId")]
    public int? AnswersGroupIdForProcess { get; set; }

    /// <summary>
    /// Holds the processes under this one as a TopLevelProcessDCList. A null list is written as
    /// null, not as an empty collection.
    /// </summary>
    [DataMember(Name = "processes")]
    public TopLevelProcessDCList ProcessList { get; set; }

    [DataMember(Name = "totalInstanceCount")]
    public int? TotalMainInstanceCount { get; set; }

    [DataMember(Name = "instanceInProgressCount")]
    public int? MainInstanceInProgressCount { get; set; }

    [DataMember(Name = "uniqueId")]
    [System.ComponentModel.DefaultValue("__NA")]
    public string UniqueId { get; set; }
    [DataMember(Name = "timeZone")]
    public string TimeZone { get; set; }
    [DataMember(Name = "instanceName")]
    public string InstanceName { get; set; }
    [DataMember(Name = "userRole")]
    public QuaraZo.CommonUtils.FormsBusinessProcessRole? UserRole { get; set; }
    [DataMember(Name = "customErrorMsg")]
    [System.ComponentModel.DefaultValue("__NA")]
    public string CustomErrorMsg { get; set; }
    [DataMember(Name = "isTerminalNotificationEnabled")]
    public bool? IsTerminalNotificationEnabled { get; set; }
    [DataMember(Name = "isSuspendNotificationEnabled")]
    public bool? IsSuspendNotificationEnabled { get; set; }
    [DataMember(Name = "instanceDataRetentionEnabled")]
    public bool? InstanceDataRetentionEnabled { get; set; }
    /// <summary>
    /// The retention days are a nullable int beside a separate enable flag. This class does not
    /// check that the days are set when the flag is true, or that they are positive.
    /// </summary>
    [DataMember(Name = "instanceDataRetentionDays")]
    public int? InstanceDataRetentionDays { get; set; }
    [DataMember(Name = "instanceStatsRetentionEnabled")]
    public bool? InstanceStatsRetentionEnabled { get; set; }
    [DataMember(Name = "instanceStatsRetentionDays")]
    public int? InstanceStatsRetentionDays { get; set; }
    [DataMember(Name = "storageType")]
    public QuaraZo.CommonUtils.Attachments.AttachmentStorageType? StorageType { get; set; }
    [DataMember(Name = "volumeId")]
    public int? VolumeId { get; set; }
    [DataMember(Name = "volumeName")]
    public string VolumeName { get; set; }
    [DataMember(Name = "uploadedFileNumber")]
    public int? UploadedFileNumber { get; set; }
    /// <summary>
    /// Unlike the int counters, UploadedFileSize is a long, so a value past Int32.MaxValue still
    /// fits.
    /// </summary>
    [DataMember(Name = "uploadedFileSize")]
    public long? UploadedFileSize { get; set; }
    [DataMember(Name = "migrationStatus")]
    public string MigrationStatus { get; set; }
    [DataMember(Name = "migrationErrors")]
    public string MigrationErrors { get; set; }
    [DataMember(Name = "terminalNotification")]
    public QuaraZo.Api.DataContract.ProcessImport.TerminalNotification TerminalNotification { get; set; }
    [DataMember(Name = "suspendNotification")]
    public QuaraZo.Api.DataContract.ProcessImport.SuspendNotification SuspendNotification { get; set; }

    #endregion 

    /// <summary>
    /// A public parameterless constructor lets serializers and callers build an empty instance with
    /// every member null.
    /// </summary>
    public BusinessProcessDC()
    {
    }

    /// <summary>The business process as BusinessProcessServices read it: each of its members.</summary>
    public BusinessProcessDC(BusinessProcessDCBase baseDC)
    {
      // Walks every public property this class declares, so a newly added member is copied with no
      // change here. Each value is read from baseDC through the same PropertyInfo objects. A null
      // baseDC makes GetValue throw TargetException on the first property.
      foreach (var property in typeof(BusinessProcessDC).GetProperties())
      {
        // Reference members such as Creator and ProcessList are assigned as references, so this
        // object and baseDC share those instances afterwards.
        property.SetValue(this, property.GetValue(baseDC));
      }
    }
  }

  /// <summary>
  /// Serializes as a collection named businessProcesses, with each entry named businessProcess,
  /// built on BaseModelList.
  /// </summary>
  [CollectionDataContract(Name = "businessProcesses", Namespace = "", ItemName = "businessProcess")]
  public class BusinessProcessDCList : BaseModelList<BusinessProcessDC>
  {
    public BusinessProcessDCList()
    {
    }
  }

  [DataContract(Name = "businessProcessesResponse", Namespace = "")]
  public class BusinessProcessDCListResponse
  {
    /// <summary>
    /// TotalCount is held apart from the list, so it can report a count other than the number of
    /// entries returned. Nothing here ties the two together.
    /// </summary>
    [DataMember(Name = "totalCount")]
    public int? TotalCount { get; set; }

    [DataMember(Name = "businessProcesses")]
    public BusinessProcessDCList BusinessProcessDCList { get; set; }
  }
}
