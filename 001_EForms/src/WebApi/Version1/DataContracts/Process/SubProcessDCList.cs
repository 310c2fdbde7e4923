/*
 * Collection contract that writes ProcessDC items as process elements inside subProcesses.
 */
using QuaraZo.Api.DataContract;
using System.Runtime.Serialization;

namespace E_Forms.WebApi.Version1.DataContracts
{
    [CollectionDataContract(Name = "subProcesses", ItemName = "process", Namespace = "")]
    public class SubProcessDCList : BaseModelList<ProcessDC>
    {
    }
}
