/*
 * Declares the performance metrics list, serialized as performancemetrics with performancemetric
 * items.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "performancemetrics", Namespace = "", ItemName = "performancemetric")]
    public class PerformanceMetricDCList : BaseModelList<PerformanceMetricDC>
    {
    }
}
