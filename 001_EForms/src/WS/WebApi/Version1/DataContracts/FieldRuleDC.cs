using QuaraZo.Api.DataContract;
using System.Runtime.Serialization;

namespace E_Forms.WebApi.Version1.DataContracts
{
  [DataContract(Name = "fieldRule", Namespace = "")]
  public class FieldRuleDC
  {
    [DataMember(Name = "id", EmitDefaultValue = false)]
    public int? Id { get; set; }

    [DataMember(Name = "targets", EmitDefaultValue = false)]
    public RuleTargetDCList RuleTargets { get; set; }

    [DataMember(Name = "criteria", EmitDefaultValue = false)]
    public RuleCriterionDCList RuleCriteria { get; set; }

    [DataMember(Name = "criteriaLogic", EmitDefaultValue = false)]
    [System.ComponentModel.DefaultValue("__NA")]
    public string CriteriaLogic { get; set; }

    [DataMember(Name = "position", EmitDefaultValue = false)]
    public int? Position { get; set; }
  }

  [CollectionDataContract(Name = "fieldRules", Namespace = "", ItemName = "fieldRule")]
  public class FieldRuleDCList : BaseModelList<FieldRuleDC>
  {
    public FieldRuleDCList()
    {
    }
  }

  [DataContract(Name = "criterion", Namespace = "")]
  public class RuleCriterionDC
  {
    [DataMember(Name = "referenceFieldId", EmitDefaultValue = false)]
    public int? ConditionalFieldId { get; set; }

    [System.ComponentModel.DefaultValue("__NA")]
    [DataMember(Name = "operator", EmitDefaultValue = false)]
    public string Operator { get; set; }

    [DataMember(Name = "value", EmitDefaultValue = false)]
    [System.ComponentModel.DefaultValue("__NA")]
    public string Condition { get; set; }

    [DataMember(Name = "position", EmitDefaultValue = false)]
    public int? Position { get; set; }
  }

  [CollectionDataContract(Name = "criteria", Namespace = "", ItemName = "criterion")]
  public class RuleCriterionDCList : BaseModelList<RuleCriterionDC>
  {
    public RuleCriterionDCList()
    {
    }
  }

  [DataContract(Name = "target", Namespace = "")]
  public class RuleTargetDC
  {
    [DataMember(Name = "targetFieldId", EmitDefaultValue = false)]
    public int? TargetFieldId { get; set; }

    [System.ComponentModel.DefaultValue("__NA")]
    [DataMember(Name = "action", EmitDefaultValue = false)]
    public string Action { get; set; }

    [DataMember(Name = "position", EmitDefaultValue = false)]
    public int? Position { get; set; }
  }

  [CollectionDataContract(Name = "targets", Namespace = "", ItemName = "target")]
  public class RuleTargetDCList : BaseModelList<RuleTargetDC>
  {
    public RuleTargetDCList()
    {
    }
  }
}
