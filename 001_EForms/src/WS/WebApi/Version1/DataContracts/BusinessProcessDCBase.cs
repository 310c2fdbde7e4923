using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Attachments;
using QuaraZo.EntityModels;
using System;
using System.Runtime.Serialization;

namespace E_Forms.WebApi.Version1.DataContracts
{
    /// <summary>
    /// What BusinessProcessServices reads of a business process for one user (its attributes, its processes, the user's
    /// role, its storage and retention settings); a BusinessProcessDC is made from it and adds the instance counts.
    /// Its data member names are those of BusinessProcessDC, so one field selection serves both.
    /// </summary>
    [DataContract(Name = "businessProcess", Namespace = "")]
    public class BusinessProcessDCBase
    {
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

        [DataMember(Name = "uniqueId")]
        [System.ComponentModel.DefaultValue("__NA")]
        public string UniqueId { get; set; }

        [DataMember(Name = "timeZone")]
        public string TimeZone { get; set; }

        [DataMember(Name = "instanceName")]
        public string InstanceName { get; set; }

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

        [DataMember(Name = "saveToLFFormat")]
        [System.ComponentModel.DefaultValue("__NA")]
        public string SaveToLFFormat { get; set; }

        [DataMember(Name = "isSaveToLFXmlIncluded")]
        public bool? IsSaveToLFXmlIncluded { get; set; }

        [DataMember(Name = "answersActiveOptionsForProcess")]
        public faq_options? AnswersActiveOptionsForProcess { get; set; }

        [DataMember(Name = "answersGroupName")]
        public string AnswersGroupNameForProcess { get; set; }

        [DataMember(Name = "answersGroupId")]
        public int? AnswersGroupIdForProcess { get; set; }

        [DataMember(Name = "processes")]
        public TopLevelProcessDCList ProcessList { get; set; }

        [DataMember(Name = "userRole")]
        public FormsBusinessProcessRole? UserRole { get; set; }

        [DataMember(Name = "customErrorMsg")]
        [System.ComponentModel.DefaultValue("__NA")]
        public string CustomErrorMsg { get; set; }

        [DataMember(Name = "isTerminalNotificationEnabled")]
        public bool? IsTerminalNotificationEnabled { get; set; }

        [DataMember(Name = "isSuspendNotificationEnabled")]
        public bool? IsSuspendNotificationEnabled { get; set; }

        [DataMember(Name = "instanceDataRetentionEnabled")]
        public bool? InstanceDataRetentionEnabled { get; set; }

        [DataMember(Name = "instanceDataRetentionDays")]
        public int? InstanceDataRetentionDays { get; set; }

        [DataMember(Name = "instanceStatsRetentionEnabled")]
        public bool? InstanceStatsRetentionEnabled { get; set; }

        [DataMember(Name = "instanceStatsRetentionDays")]
        public int? InstanceStatsRetentionDays { get; set; }

        [DataMember(Name = "storageType")]
        public AttachmentStorageType? StorageType { get; set; }

        [DataMember(Name = "volumeId")]
        public int? VolumeId { get; set; }

        [DataMember(Name = "volumeName")]
        public string VolumeName { get; set; }

        [DataMember(Name = "uploadedFileNumber")]
        public int? UploadedFileNumber { get; set; }

        [DataMember(Name = "uploadedFileSize")]
        public long? UploadedFileSize { get; set; }

        [DataMember(Name = "migrationStatus")]
        public string MigrationStatus { get; set; }

        [DataMember(Name = "migrationErrors")]
        public string MigrationErrors { get; set; }
    }
}
