using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts.RequestContracts
{
    /// <summary>A request body that carries one string (for example a comma-separated list of resume ids): {"string": "..."}.</summary>
    [DataContract(Name = "simple", Namespace = "")]
    public class SimpleDC
    {
        [DataMember(Name = "string")]
        public string String { get; set; }
    }
}
