/*
 * Defines the wire shape of one mapped attribute and its list form. Every member is optional, and
 * with EmitDefaultValue false a null member is left out of the serialized output rather than
 * written as null.
 */
using QuaraZo.Api.DataContract;
using QuaraZo.SharedServices.DataContracts;
using System.Runtime.Serialization;

namespace E_Forms.WebApi.Version1.DataContracts
{
  [DataContract(Name = "attribute", Namespace = "")]
  public class AttributeDC
  {
    [DataMember(Name = "id", EmitDefaultValue = false)]
    public int? Id { get; set; }

    [DataMember(Name = "memberId", EmitDefaultValue = false)]
    public int? MemberId { get; set; }

    [DataMember(Name = "memberPath", EmitDefaultValue = false)]
    public string MemberPath { get; set; }

    [DataMember(Name = "variable", EmitDefaultValue = false)]
    public VariableDC Variable {get;set;}

    [DataMember(Name = "defaultFieldType", EmitDefaultValue = false)]
    public string DefaultFieldType { get; set; }

    /// <summary>
    /// Serialized as "choices", the same wire name FieldDC uses for a single string, so the two
    /// contracts carry different types under one name.
    /// </summary>
    [DataMember(Name = "choices", EmitDefaultValue = false)]
    public System.Collections.Generic.List<string> ChoicesList { get; set; }

    [DataMember(Name = "hasOtherChoice", EmitDefaultValue = false)]
    public bool? HasOtherChoice { get; set; }

  }

  [CollectionDataContract(Name = "attributes", Namespace = "", ItemName = "attribute")]
  public class AttributeDCList : BaseModelList<AttributeDC>
  {
    public AttributeDCList()
    {
    }
  }
}
