using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
    public partial class Process
    {
        /// <summary>
        /// gets or sets the repository profiles the process's steps sign in with (exported with the process, matched to the
        /// target's profiles when it is imported or copied)
        /// </summary>
        [DataMember(Order = 18, Name = "repoProfiles", EmitDefaultValue = false)]
        public List<RepoProfile> RepoProfiles { get; set; }
    }
}
