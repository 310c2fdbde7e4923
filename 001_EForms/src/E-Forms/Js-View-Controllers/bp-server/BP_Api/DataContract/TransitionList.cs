/*
 * Serializes a list of transitions, using transition as the name of both the collection element
 * and each item, in no namespace.
 */
using QuaraZo.Api.DataContract;
using System.Runtime.Serialization;
using System.Web;

namespace QuaraZo.Api.DataContract
{
    [CollectionDataContract(Name = "transition", ItemName = "transition", Namespace = "")]
    [KnownType(typeof(Transition))]
    public class TransitionList : BaseModelList<Transition>
    {
    }
}
