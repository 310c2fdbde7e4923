/*
 * Serializes a list of TaskOverdueTotal as a "taskoverduetotals" element holding one
 * "taskoverduetotal" item each.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "taskoverduetotals", Namespace = "", ItemName = "taskoverduetotal")]
    public class TaskOverdueTotalDCList : BaseModelList<TaskOverdueTotal>
    {
    }
}
