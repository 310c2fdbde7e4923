using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract.Repository
{
    /// <summary>
    /// A global repository profile (global_lfrepo_profiles): a sign-in to a repository that any business process
    /// its users are allowed may use.
    /// </summary>
    [DataContract(Name = "globalLfProfile", Namespace = "")]
    public class GlobalLfProfileDC
    {
        /// <summary>
        /// The profile's id (0 for a profile to create, or one that failed to save).
        /// </summary>
        [DataMember(Name = "profileId")]
        public int ProfileId { get; set; }

        /// <summary>
        /// The profile's name, unique among the global profiles.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The repository's server.
        /// </summary>
        [DataMember(Name = "server")]
        public string Server { get; set; }

        /// <summary>
        /// The repository.
        /// </summary>
        [DataMember(Name = "repository")]
        public string Repository { get; set; }

        /// <summary>
        /// The repository user.
        /// </summary>
        [DataMember(Name = "username")]
        public string UserName { get; set; }

        /// <summary>
        /// The user's password ("######": unchanged).
        /// </summary>
        [DataMember(Name = "password")]
        public string Password { get; set; }

        /// <summary>
        /// Whether the connection to the repository uses SSL (https).
        /// </summary>
        [DataMember(Name = "ssl")]
        public bool Ssl { get; set; }

        /// <summary>
        /// How many (not deleted) business processes use the profile.
        /// </summary>
        [DataMember(Name = "bpCount")]
        public int BpCount { get; set; }

        /// <summary>
        /// Why the profile could not be saved.
        /// </summary>
        [DataMember(Name = "errorMsg")]
        public string ErrorMsg { get; set; }
    }

    /// <summary>
    /// Wrapper class of List for global profiles.
    /// </summary>
    [CollectionDataContract(Name = "globalLfProfiles", ItemName = "globalLfProfile", Namespace = "")]
    public class GlobalLfProfileDCList : List<GlobalLfProfileDC> { }

    /// <summary>
    /// The global profiles with their count.
    /// </summary>
    [DataContract(Name = "globalLfProfileResponse", Namespace = "")]
    public class GlobalLfProfileDCListResponse
    {
        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }

        [DataMember(Name = "repositories")]
        public GlobalLfProfileDCList RepositoryList { get; set; }
    }
}
