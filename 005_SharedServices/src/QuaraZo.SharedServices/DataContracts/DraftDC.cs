/*
 * Defines the wire shapes for drafts: a single draft record, a collection of drafts, and a
 * response that pairs that collection with an optional total count. Element names come from the
 * Name values on the contract attributes, not from the property names. Every contract here uses an
 * empty namespace.
 */
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using System;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// CollectionDataContract serializes each element under the item name draft, inside a drafts
    /// element.
    /// </summary>
    [CollectionDataContract(Name = "drafts", ItemName = "draft", Namespace = "")]
    public class DraftDCList : BaseModelList<DraftDC>
    {
    }

    [DataContract(Name = "draftsResponse", Namespace = "")]
    public class DraftDCListResponse
    {
        /// <summary>
        /// Nullable, so an absent total can be told apart from a total of zero.
        /// </summary>
        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }

        [DataMember(Name = "drafts")]
        public DraftDCList DraftsDCList { get; set; }
    }

    [DataContract(Name = "draft", Namespace = "")]
    public class DraftDC
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "processId")]
        public int? ProcessId { get; set; }

        [DataMember(Name = "businessProcessId")]
        public int BusinessProcessId { get; set; }

        [DataMember(Name = "businessProcessName")]
        public string BusinessProcessName { get; set; }

        [DataMember(Name = "formId")]
        public int? FormId { get; set; }

        [DataMember(Name = "dateCreated")]
        public DateTime? DateCreated { get; set; }

        [DataMember(Name = "createdBy")]
        public UserDC CreatedBy { get; set; }

        [DataMember(Name = "status")]
        public SubmissionStatus Status { get; set; }

        /// <summary>
        /// DefaultValue is metadata only and does not assign the property, so DraftEmail stays null
        /// until it is set.
        /// </summary>
        [System.ComponentModel.DefaultValue("__NA")]
        [DataMember(Name = "draftEmail")]
        public string DraftEmail { get; set; }

        [DataMember(Name = "ipAddress")]
        [System.ComponentModel.DefaultValue("__NA")]
        public string IpAddress { get; set; }
    }
}
