using System.Runtime.Serialization;
using QuaraZo.Api.DataContract;
using WebCommonCtrls;
namespace E_Forms.WebApi.Version1.DataContracts
{
    [CollectionDataContract(Name = "variables", ItemName = "variable", Namespace = "")]
    public class VariableDCList : BaseModelList<VariableDC>
    {
    }
}
