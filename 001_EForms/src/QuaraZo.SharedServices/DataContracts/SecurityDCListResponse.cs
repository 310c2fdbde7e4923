/*
 * Wraps the viewer list in a "securityResponse" object under the member "viewers". A null list is
 * still written, as a null value.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "securityResponse", Namespace = "")]
    public class SecurityDCListResponse
    {
        [DataMember(Name = "viewers")]
        public SecurityDCList ViewerList { get; set; }
    }
}
