/*
 * Serializes LookupPopulatedParentFieldDC entries as "lookupPopulatedParentFields", with each item
 * named "lookupPopulatedParentField". LookupRuleDC.PopulatedParentFieldList uses this type.
 */
using QuaraZo.SharedServices.DataContracts;
using System.Runtime.Serialization;

namespace SharedServices.DataContracts
{
    [CollectionDataContract(Name = "lookupPopulatedParentFields", Namespace = "", ItemName = "lookupPopulatedParentField")]
    public class LookupPopulatedParentFieldDCList : BaseModelList<LookupPopulatedParentFieldDC>
    {
    }
}
