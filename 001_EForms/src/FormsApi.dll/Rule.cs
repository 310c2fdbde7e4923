using QuaraZo.Api.Models;
using QuaraZo.Api.Models.ParameterOptions;
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
	/// <summary>
	/// A rule for an E-Form object
	/// </summary>
	[DataContract(Name = "rule", Namespace = "")]
	public partial class Rule : BaseModel
	{
		/// <summary>
		/// id of the form
		/// </summary>
		public int FormId { get; set; }

		/// <summary>
		/// number of standings of the rule
		/// </summary>
		[DataMember(Name = "ruleId", Order = 0)]
		public int RuleNo { get; set; }


		/// <summary>
		/// id of the target field that the rule action will apply to
		/// if you also include the fieldStructure property, it must not conflict with this value
		/// </summary>
		[DataMember(Name = "targetFieldId", Order = 1)]
		public int TargetFieldId { get; set; }

		/// <summary>
		/// the action (show / hide) of the conditional rule
		/// </summary>
		[DataMember(Name = "action", Order = 2)]
		public string Action { get; set; }

		/// <summary>
		/// and / or - the boolean between the criteria of the conditional rule
		/// </summary>
		[DataMember(Name = "criteriaLogic", Order = 3)]
		public string CriteriaBool { get; set; }

		/// <summary>
		/// a list of criterion for the rule
		/// </summary>
		[DataMember(Name = "criteria", Order = 4)]
		public List<RuleCriterion> RuleCriteria { get; set; }

		/// <summary>
		/// optional
		/// only for creating the field structure in BP
		/// </summary>
		[DataMember(Name = "fieldStructure", EmitDefaultValue = false, Order = 5)]
		public FieldList FieldStructure { get; set; }

		public Rule() { }
		/// <summary>
		/// Constructor with all the keys
		/// </summary>
		/// <param name="formId"></param>
		/// <param name="ruleNo"></param>
		public Rule(int formId, int ruleNo = 0)
		{
			this.FormId = formId;
			this.RuleNo = ruleNo;
		}

		//read function
		public bool GetDataFromDb(cf_rules cf_rule = null)
		{
			// Returns false and leaves the rule unchanged when no row is given. Each call with a
			// row appends one criterion, so a rule stored as several rows is rebuilt by calling
			// this once per row.
			if (cf_rule != null)
				GetSingleRuleData(cf_rule);
			return cf_rule != null;
		}
		/// <summary>
		/// Data reading function. All the data of  table - cf_rule are converted to json format data. This function will also call it. 
		/// </summary>
		/// <param name="_db"></param>
		public void GetDataFromDb(FormsEntities _db, cf_rules cf_rule = null)
		{
			this._DB = _db;
			GetDataFromDb(cf_rule);

		}
		/// <summary>
		/// Get one rule's data from db
		/// </summary>
		/// <param name="cf_rule"></param>
		private void GetSingleRuleData(cf_rules cf_rule)
		{
			if (RuleCriteria == null)
				RuleCriteria = new List<RuleCriterion>();
			TargetFieldId = cf_rule.target ?? 0;
			Action = cf_rule.action;
			CriteriaBool = cf_rule.bool1;
			RuleCriteria.Add(new RuleCriterion()
			{
				ConditionalFieldId = cf_rule.field_id ?? 0,
				Operator = cf_rule.op,
				Condition = cf_rule.answer
			});
			// Needs parameterOptions to be a RuleOptions and _DB to be set, so use the overload
			// that takes a context when options are set.
			if (HasParameterOptions)
			{
				var fieldListData = new FieldListData(FormId);
				fieldListData.HasParameterOptions = true;
				fieldListData.parameterOptions = new FieldDefinitionOptions(null, (this.parameterOptions as RuleOptions).FieldStructureElement, false);
				fieldListData.GetDataFromDb(this._DB);
				FieldStructure = fieldListData.FieldList;
			}
		}

		//create function 
		/// <summary>
		/// Data writing function. Write the data of this object to db
		/// </summary>
		public void CreateDataInDb(cf_forms form)
		{
			// Opens and saves its own context only when neither a context nor a form is given.
			// Otherwise the rows are only added, and the caller must call SaveChanges.
			if (this._DB == null && form == null)
			{
				using (this._DB = new FormsEntities())
				{
					CreateRuleData(form);
					this._DB.SaveChanges();
				}
			}
			else
			{
				CreateRuleData(form);
			}
		}

		private void CreateRuleData(cf_forms form)
		{
			if (CreateDesignerRuleData(form))
				return;
			// Each criterion gets its own cf_rules row, and all of them share form_id, category 1
			// and num, with position telling them apart. When RuleCriteria is null, nothing is
			// written. When it is empty, one row holds only target, action and logic.
			cf_rules cf_r = CreateRuleAndSetKey();
			if (RuleCriteria != null)
			{
				AddFirstRuleCriterion(cf_r);
				if (form == null)
					this._DB.cf_rules.Add(cf_r);
				else
					form.cf_rules.Add(cf_r);
				// Starts at 1 because the first criterion is stored in the row that also carries
				// target, action and logic.
				for (int i = 1; i < RuleCriteria.Count; i++)
				{
					cf_r = CreateRuleAndSetKey();
					AddOtherRuleCriterion(cf_r, i);
					if (form == null)
						this._DB.cf_rules.Add(cf_r);
					else
						form.cf_rules.Add(cf_r);
				}
			}
		}

		private cf_rules CreateRuleAndSetKey()
		{
			// Category 1 is the one RuleListData deletes before rewriting a form's rules.
			return new cf_rules()
			{
				form_id = FormId,
				category = (short)1,
				num = RuleNo
			};
		}

		private void AddFirstRuleCriterion(cf_rules cf_rule)
		{
			cf_rule.target = TargetFieldId;
			cf_rule.action = Action;
			cf_rule.bool1 = CriteriaBool;
			if (RuleCriteria.Count > 0)
			{
				var ruleCriterion = RuleCriteria.First();
				WriteRuleCriterionToDb(cf_rule, ruleCriterion, 0);
			}
		}
		private void AddOtherRuleCriterion(cf_rules cf_rule, int position)
		{
			if (RuleCriteria.Count > 0)
			{
				var ruleCriterion = RuleCriteria[position];
				WriteRuleCriterionToDb(cf_rule, ruleCriterion, position);
			}
		}

		private void WriteRuleCriterionToDb(cf_rules cf_rule, RuleCriterion ruleCriterion, int postition)
		{
			cf_rule.position = postition;
			cf_rule.field_id = ruleCriterion.ConditionalFieldId;
			cf_rule.op = ruleCriterion.Operator;
			cf_rule.answer = ruleCriterion.Condition;
		}
	}
}
