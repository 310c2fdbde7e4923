/*
 * Serializes a list of steps, using step as the name of both the collection element and each item.
 */
using QuaraZo.Api.DataContract;
using System.Runtime.Serialization;
using System.Web;

namespace QuaraZo.Api.DataContract
{
    [CollectionDataContract(Name = "step", ItemName = "step", Namespace = "")]
    [KnownType(typeof(Step))]
    public class StepList : BaseModelList<Step>
    {
    }
}
