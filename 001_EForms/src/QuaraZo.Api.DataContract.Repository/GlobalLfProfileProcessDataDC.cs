using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract.Repository
{
    /// <summary>
    /// A business process bound to a global repository profile.
    /// </summary>
    [DataContract(Name = "globalLfProfileProcess", Namespace = "")]
    public class GlobalLfProfileProcessDC
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// How many steps of the process sign in with the profile.
        /// </summary>
        [DataMember(Name = "stepCount")]
        public int StepCount { get; set; }
    }

    /// <summary>
    /// A page of the business processes bound to a global repository profile, with their count.
    /// </summary>
    [DataContract(Name = "globalLfProfileProcesses", Namespace = "")]
    public class GlobalLfProfileProcessDataDC
    {
        [DataMember(Name = "businessProcesses")]
        public List<GlobalLfProfileProcessDC> BusinessProcesses { get; set; }

        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }
    }
}
