using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// Base class of the data contracts that the query services fill and the Web API returns.
    /// </summary>
    [DataContract(Namespace = "")]
    public class BaseModel
    {
    }
}
