/*
 * Serializes a list of lookup rules as a lookuprules element with one lookuprule element per item,
 * in no namespace.
 */
using System.Runtime.Serialization;
using System.Web;

namespace QuaraZo.Api.DataContract
{
    [CollectionDataContract(Name = "lookuprules", ItemName = "lookuprule", Namespace = "")]
    [KnownType(typeof(LookupRule))]
    public class LookupRuleList : BaseModelList<LookupRule>
    {
    }
}
