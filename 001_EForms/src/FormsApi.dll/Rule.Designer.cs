using QuaraZo.EntityModels;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
	/// <summary>
	/// What the form designer saves of a rule beside its criteria: its place in the form's list and its targets (each
	/// field the rule shows, hides, enables ... with the target's settings). A rule given with targets is kept as one
	/// row with its criteria and targets, as FieldRuleServices reads it.
	/// </summary>
	public partial class Rule
	{
		private List<RuleTarget> _Targets;

		/// <summary>The rule's place in the form's list (its number).</summary>
		public int Number
		{
			get { return RuleNo; }
			set { RuleNo = value; }
		}

		/// <summary>The targets the rule was given (none: it targets its one target field).</summary>
		[DataMember(Name = "targets", EmitDefaultValue = false, Order = 6)]
		private List<RuleTarget> TargetList
		{
			get { return _Targets; }
			set { _Targets = value; }
		}

		/// <summary>The rule's targets; a rule that names none targets its one target field.</summary>
		public List<RuleTarget> Targets
		{
			get { return _Targets ?? new List<RuleTarget> { new RuleTarget { TargetFieldId = TargetFieldId, Action = Action } }; }
			set { _Targets = value; }
		}

		[DataMember(Name = "criteriaExpression", EmitDefaultValue = false, Order = 7)]
		public string CriteriaExpression { get; set; }

		[DataMember(Name = "isDisabled", EmitDefaultValue = false, Order = 8)]
		public bool IsDisabled { get; set; }

		/// <summary>Writes a rule given with targets as one row of the form with its criteria and targets; false for the others.</summary>
		private bool CreateDesignerRuleData(cf_forms form)
		{
			if (_Targets == null)
				return false;
			cf_rules cf_r = CreateRuleAndSetKey();
			cf_r.@operator = CriteriaBool;
			cf_r.bool1 = CriteriaBool;
			cf_r.criteria_expression = CriteriaExpression;
			cf_r.is_disabled = IsDisabled;
			cf_r.target = _Targets.Select(t => (int?)t.TargetFieldId).FirstOrDefault();
			cf_r.action = _Targets.Select(t => t.Action).FirstOrDefault();
			int position = 0;
			foreach (RuleCriterion criterion in RuleCriteria ?? new List<RuleCriterion>())
			{
				cf_r.cf_rule_criterion.Add(new cf_rule_criterion { field_id = criterion.ConditionalFieldId, @operator = criterion.Operator, answer = criterion.Condition, position = position++, type = criterion.Type });
			}
			position = 0;
			foreach (RuleTarget target in _Targets)
			{
				cf_r.cf_rule_target.Add(new cf_rule_target
				{
					field_id = target.TargetFieldId,
					action = target.Action,
					position = target.Position ?? position,
					type = target.Type,
					button_name = target.ButtonName,
					css_classes = target.CssClasses,
					hidden_behavior = target.HiddenBehavior,
					validation_type = target.ValidationType,
					validation_requirement = target.ValidationRequirement
				});
				position++;
			}
			if (form == null)
				this._DB.cf_rules.Add(cf_r);
			else
				form.cf_rules.Add(cf_r);
			return true;
		}
	}

	/// <summary>A target of a rule: the field it acts on, the action and the target's settings.</summary>
	[DataContract(Name = "target", Namespace = "")]
	public class RuleTarget
	{
		[DataMember(Name = "targetFieldId")]
		public int TargetFieldId { get; set; }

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

		/// <summary>The validation's requirement (JSON).</summary>
		[DataMember(Name = "validationRequirement", EmitDefaultValue = false)]
		public string ValidationRequirement { get; set; }
	}
}
