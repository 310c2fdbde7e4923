using E_Forms.WebApi.Version1.DataContract;
using QuaraZo.Api.DataContract;
using System.Runtime.Serialization;

namespace E_Forms.WebApi.Version1.DataContract
{
    [DataContract(Name = "mainInstanceResponse", Namespace="")]
    public class MainInstanceDCListResponse
    {
        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }

        [DataMember(Name = "instances")]
        public MainInstanceDCList MainInstanceDCList { get; set; }
    }
}
