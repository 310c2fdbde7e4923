/*
 * Serializes LookupTokenMatchDC entries as "lookupTokenMatches", with each item named
 * "lookupTokenMatch". LookupRuleDC.TokenMatches uses this type.
 */
using QuaraZo.SharedServices.DataContracts;
using System.Runtime.Serialization;

namespace SharedServices.DataContracts
{
    [CollectionDataContract(Name = "lookupTokenMatches", Namespace = "", ItemName = "lookupTokenMatch")]
    public class LookupTokenMatchDCList : BaseModelList<LookupTokenMatchDC>
    {
    }
}
