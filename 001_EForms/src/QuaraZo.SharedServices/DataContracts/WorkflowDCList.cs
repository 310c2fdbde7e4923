/*
 * Serializes WorkflowDC entries as a "workflows" collection, with each item named "workflow".
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "workflows", Namespace = "", ItemName = "workflow")]
    public class WorkflowDCList : BaseModelList<WorkflowDC>
    {
    }
}
