using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>A single value that the Web API answers with, wrapped as an object (e.g. the group sync's status).</summary>
    [DataContract(Name = "response", Namespace = "")]
    public class DataContractResponse<T>
    {
        public DataContractResponse(T data)
        {
            Data = data;
        }

        [DataMember(Name = "data")]
        public T Data { get; set; }
    }
}
