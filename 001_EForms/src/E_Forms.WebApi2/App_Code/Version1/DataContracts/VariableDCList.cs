/*
 * Holds the member variables of a composite VariableDC, serialized as one variables collection.
 */
using System.Runtime.Serialization;
using QuaraZo.Api.DataContract;
using WebCommonCtrls;
namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// The empty namespace matches VariableDC's own contract.
    /// </summary>
    [CollectionDataContract(Name = "variables", ItemName = "variable", Namespace = "")]
    public class VariableDCList : BaseModelList<VariableDC>
    {
    }
}
