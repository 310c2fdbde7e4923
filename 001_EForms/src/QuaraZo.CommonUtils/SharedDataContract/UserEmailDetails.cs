using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.CommonUtils.SharedDataContract
{
    /// <summary>
    /// The email addresses found for a list of account names (LfFormsAccountHelper.GetEmailDetailsByName), with the
    /// names for which none was found; the API's GetEmailOfUsersIgnoreError answers with it.
    /// </summary>
    [DataContract(Namespace = "")]
    public class UserEmailDetails
    {
        /// <summary>The addresses found, in the order of the names.</summary>
        [DataMember]
        public List<string> EmailAddressList { get; set; }

        /// <summary>The names for which no address was found.</summary>
        [DataMember]
        public List<string> UserWithNoEmailAddressFoundList { get; set; }
    }
}
