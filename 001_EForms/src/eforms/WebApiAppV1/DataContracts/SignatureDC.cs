/*
 * Carries a signature for data contract serialization under the name "signature", with each member
 * given a lower camel case wire name and a fixed order from 0 to 7.
 */
using System.Runtime.Serialization;
using QuaraZo.EntityModels;

namespace E_Forms.WebApi.Version1.DataContracts
{
    [DataContract(Name = "signature")]
    public class SignatureDC
    {
        /// <summary>
        /// EmitDefaultValue is true on every member, so null strings, arrays and the nullable enums
        /// and flags are still written out rather than omitted.
        /// </summary>
        [DataMember(Name = "typeName", Order = 0, EmitDefaultValue = true)]
        public string TypeName { get; set; }

        [DataMember(Name = "dataUrl", Order = 1, EmitDefaultValue = true)]
        public string DataUrl { get; set; }

        [DataMember(Name = "signatureFont", Order = 2, EmitDefaultValue = true)]
        public SignatureFont? TypeFont { get; set; }

        [DataMember(Name = "signatureType", Order = 3, EmitDefaultValue = true)]
        public SignatureType? SignatureType { get; set; }

        [DataMember(Name = "neverSaved", Order = 4, EmitDefaultValue = true)]
        public bool? NeverSaved { get; set; }

        [DataMember(Name = "isAuthenticated", Order = 5, EmitDefaultValue = true)]
        public bool? IsAuthenticated { get; set; }
        
        [DataMember(Name = "thumbnail", Order = 6, EmitDefaultValue = true)]
        public string Thumbnail { get; set; }

        [DataMember(Name = "fontThumbnailList", Order = 7, EmitDefaultValue = true)]
        public string[] FontThumbnailList { get; set; }
    }
}
