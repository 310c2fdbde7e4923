using System.Collections.Generic;
using System.Runtime.Serialization;

using QuaraZo.Api.InternalObject;

namespace QuaraZo.Api.DataContract.Repository {
    /// <summary>
    /// Base class for Obnevio Profiles
    /// </summary>
    [DataContract(Name = "lfprofile", Namespace = "")]
    public partial class LfProfileDC {
        /// <summary>
        /// The ID of the Obnevio Profile
        /// </summary>
        [DataMember(Name = "id")]
        public int? ID { get; set; }

        /// <summary>
        /// An error message associated with the Obnevio Profile
        /// </summary>
        [DataMember(Name = "errorMsg")]
        public string errMsg { get; set; }

        /// <summary>
        /// The Process ID.
        /// </summary>
        [DataMember(Name = "processId")]
        public int ProcessID { get; set; }

        /// <summary>
        /// The Obnevio Profile's name.
        /// </summary>
        [DataMember(Name = "profileName")]
        public string Name { get; set; }

        /// <summary>
        /// The Obnevio Profile's server.
        /// </summary>
        [DataMember(Name = "server")]
        public string Server { get; set; }

        /// <summary>
        /// The Obnevio Profile's repository for the logging-in user.
        /// </summary>
        [DataMember(Name = "repository")]
        public string Repository { get; set; }

        /// <summary>
        /// The Obnevio user.
        /// </summary>
        [DataMember(Name = "username")]
        public string UserName { get; set; }

        /// <summary>
        /// The Obnevio user's password.
        /// </summary>
        [DataMember(Name = "password")]
        public string Password;

        /// <summary>
        /// The SSL (https) status for the Obnevio Profile connection.
        /// </summary>
        [DataMember(Name = "ssl")]
        public bool? Ssl;

        /// <summary>
        /// Unused.
        /// </summary>
        public void GetAllDataFromDb() { }
    }

    /// <summary>
    /// Wrapper class of List for Profiles.
    /// </summary>
    [CollectionDataContract(Name = "lfprofiles", Namespace = "")]
    public class LfProfileDCList : List<LfProfileDC> { }
}
