using System.Collections.Generic;
using System.Runtime.Serialization;

using QuaraZo.SharedServices.DataContracts;
using QuaraZo.Api.InternalObject;
using E_Forms.WebApi.Version1.DataContracts;


namespace QuaraZo.Api.DataContract.Repository {
    /// <summary>
    /// Wrapper class for volumes, templates, document relations, and fields.
    /// </summary>
    [DataContract(Name = "evenythingFromProfile", Namespace = "")]
    public class LfProfileEverythingDC {
        /// <summary>
        /// List of volumes.
        /// </summary>
        [DataMember(Name = "volume")]
        public LfVolumeDCList VolumeList { get; set; }

        /// <summary>
        /// List of templates.
        /// </summary>
        [DataMember(Name = "template")]
        public LfTemplateDCList TemplateList { get; set; }

        /// <summary>
        /// List of document relations.
        /// </summary>
        [DataMember(Name = "docRelation")]
        public LfDocLinkDCList DocRelationList { get; set; }

        /// <summary>
        /// List of fields.
        /// </summary>
        [DataMember(Name = "allFields")]
        public LfFieldDCList AllFieldList { get; set; }

        /// <summary>
        /// Indicates the Obnevio server version.
        /// </summary>
        [DataMember(Name = "serverVersion")]
        public string ServerVersion { get; set; }

        /// <summary>
        /// Constructor for this class that are wrappers for lists of volumes, templates, document relations and fields.
        /// </summary>
        public LfProfileEverythingDC() {
            // Each list starts empty so callers can fill only the parts they need, and the rest is
            // sent as an empty list rather than null.
            this.VolumeList = new LfVolumeDCList();
            this.TemplateList = new LfTemplateDCList();
            this.DocRelationList = new LfDocLinkDCList();
            this.AllFieldList = new LfFieldDCList();
        }
    }
}
