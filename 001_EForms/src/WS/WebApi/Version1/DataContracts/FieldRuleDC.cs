/*
 * Describes a form's conditional rules. Each FieldRuleDC pairs a list of criteria, which point at
 * the fields they test, with a list of targets, which name the fields they act on or, through
 * ButtonName, a button. CriteriaLogic and CriteriaExpression are strings held beside the criteria,
 * and nothing here parses them or checks that they match the list. Rules, criteria and targets
 * each carry a Position, so their order can be kept on the wire.
 */
using QuaraZo.Api.DataContract;
using System.Runtime.Serialization;

namespace E_Forms.WebApi.Version1.DataContracts
{
  [DataContract(Name = "fieldRule", Namespace = "")]
  public class FieldRuleDC
  {
    [DataMember(Name = "id", EmitDefaultValue = false)]
    public int? Id { get; set; }

    /// <summary>
    /// The wire name targets differs from the property name RuleTargets. The list is omitted when
    /// null.
    /// </summary>
    [DataMember(Name = "targets", EmitDefaultValue = false)]
    public RuleTargetDCList RuleTargets { get; set; }

    [DataMember(Name = "criteria", EmitDefaultValue = false)]
    public RuleCriterionDCList RuleCriteria { get; set; }

    [DataMember(Name = "criteriaLogic", EmitDefaultValue = false)]
    [System.ComponentModel.DefaultValue("__NA")]
    public string CriteriaLogic { get; set; }

    [DataMember(Name = "position", EmitDefaultValue = false)]
    public int? Position { get; set; }

    [DataMember(Name = "criteriaExpression", EmitDefaultValue = false)]
    public string CriteriaExpression { get; set; }

    /// <summary>
    /// Nullable, so an omitted isDisabled reads back as null rather than false.
    /// </summary>
    [DataMember(Name = "isDisabled", EmitDefaultValue = false)]
    public bool? IsDisabled { get; set; }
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
    /// <summary>
    /// Sent as referenceFieldId, and Condition below is sent as value. Keep those Names when
    /// renaming the properties.
    /// </summary>
    [DataMember(Name = "referenceFieldId", EmitDefaultValue = false)]
    public int? ConditionalFieldId { get; set; }

    [System.ComponentModel.DefaultValue("__NA")]
    [DataMember(Name = "operator", EmitDefaultValue = false)]
    public string Operator { get; set; }

    [DataMember(Name = "value", EmitDefaultValue = false)]
    [System.ComponentModel.DefaultValue("__NA")]
    public string Condition { get; set; }

    /// <summary>
    /// Unlike FieldDC.Position, this Position is nullable, so a criterion at position 0 is still
    /// written out, because only null is its default.
    /// </summary>
    [DataMember(Name = "position", EmitDefaultValue = false)]
    public int? Position { get; set; }

    [DataMember(Name = "type", EmitDefaultValue = false)]
    public string Type { get; set; }
  }

  /// <summary>
  /// Collection named criteria, with items named criterion.
  /// </summary>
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

    [DataMember(Name = "type", EmitDefaultValue = false)]
    public string Type { get; set; }

    [DataMember(Name = "buttonName", EmitDefaultValue = false)]
    public string ButtonName { get; set; }

    [DataMember(Name = "cssClasses", EmitDefaultValue = false)]
    public string CssClasses { get; set; }

    [DataMember(Name = "hiddenBehavior", EmitDefaultValue = false)]
    public string HiddenBehavior { get; set; }

    [DataMember(Name = "validationType", EmitDefaultValue = false)]
    public string ValidationType { get; set; }

    /// <summary>
    /// Held as a string-keyed dictionary of plain objects, so its settings pass through untyped and
    /// any reader must check each value's type.
    /// </summary>
    [DataMember(Name = "validationRequirement", EmitDefaultValue = false)]
    public RuleTargetValidationRequirementDC ValidationRequirement { get; set; }
  }

  /// <summary>
  /// What a validation target of a rule requires, as the designer saved it (cf_rule_target.validation_requirement, JSON):
  /// its settings by name.
  /// </summary>
  public class RuleTargetValidationRequirementDC : System.Collections.Generic.Dictionary<string, object>
  {
  }

  /// <summary>
  /// Collection named targets, with items named target, matching RuleTargets above.
  /// </summary>
  [CollectionDataContract(Name = "targets", Namespace = "", ItemName = "target")]
  public class RuleTargetDCList : BaseModelList<RuleTargetDC>
  {
    public RuleTargetDCList()
    {
    }
  }
}
