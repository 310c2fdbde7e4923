/*
 * Describes a form with its fields and rules as nested lists. Id and both lists are omitted when
 * null, while Name, DateUpdated and IsResponsive set no EmitDefaultValue and are written even when
 * null.
 */
using QuaraZo.Api.DataContract;
using System;
using System.Runtime.Serialization;
namespace E_Forms.WebApi.Version1.DataContracts
{
  [DataContract(Name = "form", Namespace = "")]
  public class FormDC
  {
    [DataMember(Name = "id", EmitDefaultValue = false)]
    public int? Id { get; set; }

    [System.ComponentModel.DefaultValue("__NA")]
    [DataMember(Name = "name")]
    public string Name { get; set; }

    /// <summary>
    /// A single DateTime, with no offset companion as on BusinessProcessDC.
    /// </summary>
    [DataMember(Name = "updatedAt")]
    public DateTime? DateUpdated { get; set; }

    [DataMember(Name = "fields", EmitDefaultValue = false)]
    public FieldDCList FieldDCList { get; set; }

    [DataMember(Name = "fieldRules", EmitDefaultValue = false)]
    public FieldRuleDCList FieldRuleDCList { get; set; }

    [DataMember(Name = "isResponsive")]
    public bool? IsResponsive { get; set; }
  }

  [CollectionDataContract(Name = "forms", Namespace = "", ItemName = "form")]
  public class FormDCList : BaseModelList<FormDC>
  {
    public FormDCList()
    {
    }
  }
}
