using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>What the signed-in user may do with the metrics (reports, dashboards) of the instances.</summary>
    [DataContract(Name = "metricsAuthorizations", Namespace = "")]
    public class MetricsAuthorizationsDC : BaseModel
    {
        /// <summary>True for a data administrator: one who may monitor the instances of every business process or of some.</summary>
        [DataMember(Name = "isAdmin")]
        public bool isAdmin { get; set; }
    }
}
