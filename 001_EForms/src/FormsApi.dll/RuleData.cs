using QuaraZo.Api.Models;
using QuaraZo.Api.Models.ParameterOptions;
using QuaraZo.EntityModels;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace QuaraZo.Api.DataContract
{
	[DataContract(Name = "ruleData", Namespace = "")]
	public class RuleListData : BaseModel
	{
		[DataMember(Name = "formId", EmitDefaultValue = false, Order = 0)]
		public int FormId { get; set; }

		/// <summary>
		/// The rules of the form
		/// </summary>
		[DataMember(Name = "rules", EmitDefaultValue = false, Order = 0)]
		public RuleList RuleList { get; set; }

		/// <summary>
		/// The cast to RuleOptions when reading relies on this default.
		/// </summary>
		public RuleListData() : base()
		{
			RuleList = new RuleList();
			parameterOptions = new RuleOptions();
		}

		public RuleListData(int formId) : this()
		{
			this.FormId = formId;
		}

		//read function
		/// <summary>
		/// Database reading function.  Read all the information to this object
		/// </summary>
		public void GetDataFromDb()
		{
			using (this._DB = new FormsEntities())
			{
				// Ordering by num then position keeps each rule's rows together with its first
				// criterion first, which the grouping below depends on.
				List<cf_rules> data = (from r in this._DB.cf_rules
									   where r.form_id == FormId
									   orderby r.num, r.position
									   select r).ToList();

				// -1 means no rule has been started yet, since stored rule numbers start at 0.
				int num = -1;

				foreach (var singleData in data)
				{
					//Get all rules in the form
					if (num != singleData.num)
					{
						Rule aRule = new Rule(this.FormId, singleData.num);
						// The field structure is loaded for the first rule only.
						if (num == -1 && this.HasParameterOptions && (this.parameterOptions as RuleOptions).IncludeFieldStructure)
						{
							aRule.HasParameterOptions = true;
							aRule.parameterOptions = this.parameterOptions;
							aRule.GetDataFromDb(this._DB, singleData);
						}
						else
						{
							aRule.GetDataFromDb(singleData);
						}

						RuleList.Add(aRule);
						num = singleData.num;
					}
					//The other are all criteria.
					else
					{
						RuleList.Last().GetDataFromDb(singleData);
					}
				}
			}
		}

		/// <summary>
		/// BL saving function. Writes all the information into db.
		/// </summary>
		public void CreateDataInDb()
		{
			using (this._DB = new FormsEntities())
			{
				//Delete all the old rules first
				int num = 0;
				// Old rows are removed and new ones added within the same SaveChanges. Rules are
				// renumbered 0, 1, 2 in list order, replacing any incoming RuleNo.
				DeleteRuleList();
				//Create all new rules
				foreach (var rule in this.RuleList)
				{
					rule.FormId = this.FormId;
					rule.RuleNo = num;
					rule._DB = this._DB;
					rule.CreateDataInDb(null);
					num++;
				}
				//Save all the data
				this._DB.SaveChanges();
			}

		}

		private void DeleteRuleList()
		{
			var toDeleteRules = (from r in this._DB.cf_rules
								 where r.form_id == this.FormId && r.category == (int)1
								 select r).ToList();
			foreach (var toDeleteRule in toDeleteRules)
				this._DB.cf_rules.Remove(toDeleteRule);
		}


	}
}
