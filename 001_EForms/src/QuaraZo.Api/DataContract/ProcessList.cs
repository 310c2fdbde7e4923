// ProcessList, moved here from the first-commit Api.cs (now 005_SharedServices/src/QuaraZo.Api/Api.cs): its Process
// (bp-server/BP_Api/DataContract/Process.cs) needs part 001 (E_Forms.Infrastructure), the rest of Api.cs is used by part 005.
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{ 
    [CollectionDataContract(Name = "Processes", ItemName = "Process", Namespace = "")]
    [KnownType(typeof(Field))]
    public class ProcessList : BaseModelList<Process>
    {

    }
}
