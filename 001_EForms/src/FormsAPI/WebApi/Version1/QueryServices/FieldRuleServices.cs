/*
 * Turns stored field rules (cf_rules rows with their target and criterion children) into
 * data-contract objects for the API. Get walks a rule list and passes each rule to the public
 * ConvertToDataContract, which in turn calls the two protected overloads for every target and
 * criterion attached to that rule. A listing mode held in the query parameters decides whether
 * anything is produced at all: with mode None, Get returns null instead of a list.
 */
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using QuaraZo.SharedServices;
using QuaraZo.EntityModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using QuaraZo.SharedServices.DataContracts;
using System.Linq;
using E_Forms.WebApi.Version1.QueryServices.QueryParameters;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class FieldRuleServices : QuaraZo.SharedServices.QueryServices.ApiQueryServices
    {
        /// <summary>
        /// Holds the mode that switches output on or off; either constructor sets it, and
        /// IsPopulationNone and Get read it.
        /// </summary>
        private IFieldRuleQueryParameters _FieldRuleQueryParameters;

        public FieldRuleServices(IFieldRuleQueryParameters fieldQueryParameters)
        {
            _FieldRuleQueryParameters = fieldQueryParameters;
        }

        /// <summary>
        /// Builds the parameters from a mode string; how that string is read is left to
        /// FieldRuleQueryParameters.
        /// </summary>
        public FieldRuleServices(string fieldRuleMode)
        {
            _FieldRuleQueryParameters = new FieldRuleQueryParameters(fieldRuleMode);
        }

        public override bool IsPopulationNone
        {
            get
            {
                return _FieldRuleQueryParameters.FieldRulePopulationMode == FieldRuleListingMode.None;
            }
        }

        public FieldRuleDCList Get(IEnumerable<cf_rules> fieldRuleList)
        {
            // With mode None the caller gets null, not an empty list, so callers must handle both;
            // a null parameters object does not stop conversion.
            if (_FieldRuleQueryParameters != null && _FieldRuleQueryParameters.FieldRulePopulationMode == FieldRuleListingMode.None)
            {
                return null;
            }

            // fieldRuleList must not be null because ToList is called on it; an empty sequence
            // gives an empty FieldRuleDCList.
            List<cf_rules> rules = fieldRuleList.ToList();

            var ruleDCs = new FieldRuleDCList();

            foreach (var rule in rules)
            {
                ruleDCs.Add(ConvertToDataContract(rule));
            }

            return ruleDCs;
        }

        public FieldRuleDC ConvertToDataContract(cf_rules fieldRule)
        {
            var fieldRuleDC = new FieldRuleDC
            {
                Id = fieldRule.rule_id,
                RuleTargets = new RuleTargetDCList(),
                RuleCriteria = new RuleCriterionDCList(),
                CriteriaLogic = fieldRule.@operator,
                Position = fieldRule.num,
                CriteriaExpression = fieldRule.criteria_expression,
                IsDisabled = fieldRule.is_disabled
            };

            // Targets and criteria start as empty lists in the initializer, so a null child
            // collection on the entity yields an empty list in the contract rather than null.
            if (fieldRule.cf_rule_target != null)
            {
                foreach (var ruleTarget in fieldRule.cf_rule_target)
                {
                    fieldRuleDC.RuleTargets.Add(ConvertToDataContract(ruleTarget));
                }
            }

            if (fieldRule.cf_rule_criterion != null)
            {
                foreach (var criteria in fieldRule.cf_rule_criterion)
                {
                    fieldRuleDC.RuleCriteria.Add(ConvertToDataContract(criteria));
                }
            }

            return fieldRuleDC;
        }

        protected RuleTargetDC ConvertToDataContract(cf_rule_target ruleTarget)
        {
            // Every field is copied straight across except ValidationRequirement, whose stored
            // JSON text is parsed by DeserializeRequirement.
            return new RuleTargetDC
            {
                TargetFieldId = ruleTarget.field_id,
                Action = ruleTarget.action,
                Position = ruleTarget.position,
                Type = ruleTarget.type,
                ButtonName = ruleTarget.button_name,
                CssClasses = ruleTarget.css_classes,
                HiddenBehavior = ruleTarget.hidden_behavior,
                ValidationType = ruleTarget.validation_type,
                ValidationRequirement = DeserializeRequirement(ruleTarget.validation_requirement)
            };
        }

        /// <summary>
        /// Returns null for a null or empty string and also for text Json.NET cannot read as the
        /// requirement type, because the empty catch discards the exception and falls through to
        /// the final return.
        /// </summary>
        private RuleTargetValidationRequirementDC DeserializeRequirement(string requirement)
        {
            if (!string.IsNullOrEmpty(requirement))
            {
                try
                {
                    return JsonConvert.DeserializeObject<RuleTargetValidationRequirementDC>(requirement);
                }
                catch
                {

                }
            }

            return null;
        }

        protected RuleCriterionDC ConvertToDataContract(cf_rule_criterion criterion)
        {
            // Maps a criterion one to one, with the stored answer column becoming Condition.
            return new RuleCriterionDC
            {
                ConditionalFieldId = criterion.field_id,
                Operator = criterion.@operator,
                Condition = criterion.answer,
                Position = criterion.position,
                Type = criterion.type
            };
        }
    }

}
