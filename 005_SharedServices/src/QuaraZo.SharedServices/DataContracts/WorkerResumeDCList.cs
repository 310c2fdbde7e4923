using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "workerresumes", Namespace = "", ItemName = "workerresume")]
    public class WorkerResumeDCList : BaseModelList<WorkerResumeDC>
    {
    }
}
