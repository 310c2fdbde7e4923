using System.Collections.Generic;
using System.Runtime.Serialization;
using QuaraZo.Api.DataContract.Repository;

namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// A repository profile a process uses, as a process carries it out (export) and back in (import, copy): the profile
    /// it had where it came from, and the one it is matched to where it goes (<see cref="NewId"/>, <see cref="NewProfileType"/>).
    /// </summary>
    [DataContract(Name = "repoProfile", Namespace = "")]
    public class RepoProfile
    {
        /// <summary>The profile's id where the process came from.</summary>
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "server")]
        public string Server { get; set; }

        [DataMember(Name = "repository")]
        public string Repository { get; set; }

        [DataMember(Name = "username")]
        public string Username { get; set; }

        /// <summary>The account's password (encrypted once the import takes it).</summary>
        [DataMember(Name = "password", EmitDefaultValue = false)]
        public string Password { get; set; }

        [DataMember(Name = "ssl")]
        public bool Ssl { get; set; }

        /// <summary>The profile's kind where the process came from.</summary>
        [DataMember(Name = "profileType")]
        public LfProfileType ProfileType { get; set; }

        /// <summary>
        /// True for a global profile that the user may use only because the (overwritten) process is bound to it.
        /// </summary>
        [DataMember(Name = "processRights")]
        public bool ProcessRights { get; set; }

        /// <summary>The profile it is matched to where the process goes (0: a new profile of the process).</summary>
        [DataMember(Name = "newId")]
        public int NewId { get; set; }

        /// <summary>The kind of the profile it is matched to.</summary>
        [DataMember(Name = "newProfileType")]
        public LfProfileType NewProfileType { get; set; }

        /// <summary>The names of the tasks (steps) that use the profile.</summary>
        [DataMember(Name = "taskNames")]
        public List<string> TaskNames { get; set; }

        /// <summary>Whether a profile of the same name was found where the process goes.</summary>
        [DataMember(Name = "hasMatched")]
        public bool HasMatched { get; set; }
    }
}
