using QuaraZo.CommonUtils.Exceptions;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>The signed-in user's right on a dashboard or report.</summary>
    [DataContract(Name = "authorization", Namespace = "")]
    public class AuthorizationDC : BaseModel
    {
        [DataMember(Name = "accessType")]
        public AccessType AccessType { get; set; }

        /// <summary>Whether the user may see the performance dashboard's every item (the flattened view): an administrator of the process.</summary>
        [DataMember(Name = "perfDashboardAccess")]
        public bool PerfDashboardAccess { get; set; }

        /// <summary>The error a check raises when this right falls short.</summary>
        [IgnoreDataMember]
        public FormsErrorCode DeniedError { get; set; } = FormsErrorCode.AccessDenied;
    }
}
