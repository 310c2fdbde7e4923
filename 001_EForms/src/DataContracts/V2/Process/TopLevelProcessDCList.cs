/*
 * Collection contract that writes TopLevelProcessDC items as process elements inside processes.
 */
using System.Runtime.Serialization;
using QuaraZo.Api.DataContract;

namespace E_Forms.WebApi.Version1.DataContracts
{
    [CollectionDataContract(Name = "processes", ItemName = "process", Namespace = "")]
    public class TopLevelProcessDCList : BaseModelList<TopLevelProcessDC>
    {
    }
}
