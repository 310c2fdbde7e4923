/*
 * Serializable set of four nullable process counts. With EmitDefaultValue false, a count left null
 * is left out of the output, while a count of zero is still written.
 */
using QuaraZo.EntityModels;
using System.Runtime.Serialization;

namespace E_Forms.WebApi.Version1.DataContracts
{
    [DataContract(Name = "businessProcessCount", Namespace = "")]
    public class BusinessProcessCountsDC
    {
        [DataMember(Name = "allBPCount", EmitDefaultValue = false)]
        public int? CountOfAllBP { get; set; }

        [DataMember(Name = "publishedBPCount", EmitDefaultValue = false)]
        public int? CountOfPublishedBP { get; set; }

        [DataMember(Name = "favoriteBPCount", EmitDefaultValue = false)]
        public int? CountOfFavoriteBP { get; set; }

        [DataMember(Name = "favoritePublishedBPCount", EmitDefaultValue = false)]
        public int? CountOfFavoritePublishedBP { get; set; }
    }
}
