using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// Base class of the data contract lists.
    /// </summary>
    [CollectionDataContract(Namespace = "")]
    public class BaseModelList<U> : List<U>
    {
        public BaseModelList()
        {
        }
    }
}
