/*
 * Converts the designer's data-contract lists into the API lists that a modern form's fields,
 * formulas, field rules and lookup rules are written with. Each public method treats a null input
 * list as empty, walks the items in order, and builds one new API object per item. Missing ids and
 * flags become 0 or false. Text values pass through Value, so the marker becomes null. A rule or
 * lookup rule without a position takes its index in the list. The methods share no state but the
 * constant, so they can be called in any order.
 */
using System.Linq;
using E_Forms.WebApi.Version1.DataContracts;
using QuaraZo.SharedServices.DataContracts;
using SharedServices.DataContracts;

namespace QuaraZo.Api.DataContract.Converters
{
    /// <summary>
    /// Turns the designer's lists (the Web API's field, formula, field-rule and lookup-rule data contracts, as a
    /// modern form is saved) into the API's lists that write them to the database. "__NA" (a text left out of the
    /// field selection) is no value; a list that is missing is an empty one.
    /// </summary>
    public static class DataContractConverter
    {
        private const string NotAvailable = "__NA";

        public static FieldList ConvertFieldDCList(FieldDCList fieldDCList)
        {
            FieldList fields = new FieldList();
            // A null list is walked as an empty one, so the result is an empty FieldList rather
            // than null.
            foreach (FieldDC dc in fieldDCList ?? new FieldDCList())
            {
                // Only the members wrapped in Value lose the marker; Option_Label, Size and the
                // range bounds are copied as they come. isRepeatable becomes "Yes" only for true,
                // and "No" for false or null.
                fields.Add(new Field
                {
                    FieldId = dc.Id ?? 0,
                    FormId = dc.FormId ?? 0,
                    Position = dc.Position,
                    Label = Value(dc.Label),
                    SubLabel = Value(dc.SubLabel),
                    Helptext = Value(dc.Helptext),
                    ToolTip = Value(dc.ToolTip),
                    Type = Value(dc.Type),
                    IsRequired = dc.IsRequired ?? false,
                    IsHidden = dc.IsHidden ?? false,
                    IsReadOnly = dc.IsReadonly ?? false,
                    Size = dc.Size,
                    Length = dc.CharacterLimit,
                    Cols = dc.Columns,
                    Rows = dc.Rows,
                    DefaultValue = Value(dc.DefaultValue),
                    Format = Value(dc.Format),
                    RangeType = Value(dc.RangeType),
                    RangeMin = dc.RangeMin,
                    RangeMax = dc.RangeMax,
                    Choices = Value(dc.Choices),
                    ClassNames = Value(dc.ClassNames),
                    IsUseVal = dc.UseValue ?? false,
                    IsAllowOther = dc.AllowOther ?? false,
                    OtherChoice = Value(dc.OtherChoice),
                    ValidationPattern = Value(dc.ValidationPattern),
                    Option_Label = dc.Option_Label,
                    isRepeatable = dc.IsRepeatable == true ? "Yes" : "No",
                    attributeID = dc.AttributeMapped ?? 0,
                    FileExtension = Value(dc.FileExtension),
                    FileMaxSize = dc.FileMaxSize,
                    CurrencyFormat = Value(dc.CurrencyFormat)
                });
            }
            return fields;
        }

        public static FormulaList ConvertFormulaDCList(FormulaDCList formulaDCList)
        {
            // Order is zero-padded to four digits: 7 gives "0007", while 12345 keeps all five
            // digits. A null Order stays null through the ?. operator.
            return new FormulaList((formulaDCList ?? new FormulaDCList()).Select(dc => new Formula
            {
                Expression = dc.Expression,
                ParsedExpression = dc.ParsedExpression,
                Order = dc.Order?.ToString("0000"),
                PopulatedField = dc.PopulatedField,
                TriggerFields = dc.TriggerFields
            }));
        }

        public static RuleList ConvertFieldRuleDCList(FieldRuleDCList fieldRuleDCList)
        {
            RuleList rules = new RuleList();
            // Counts every rule, whether or not it has a position. A third rule without Position
            // gets RuleNo 2, even if the rules before it had their own positions.
            int number = 0;
            foreach (FieldRuleDC dc in fieldRuleDCList ?? new FieldRuleDCList())
            {
                // ValidationRequirement is stored as its JSON text; a null requirement stays null
                // rather than becoming the string "null".
                var targets = (dc.RuleTargets ?? new RuleTargetDCList()).Select(t => new RuleTarget
                {
                    TargetFieldId = t.TargetFieldId ?? 0,
                    Action = t.Action,
                    Position = t.Position,
                    Type = t.Type,
                    ButtonName = t.ButtonName,
                    CssClasses = t.CssClasses,
                    HiddenBehavior = t.HiddenBehavior,
                    ValidationType = t.ValidationType,
                    ValidationRequirement = t.ValidationRequirement == null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(t.ValidationRequirement)
                }).ToList();
                // TargetFieldId and Action repeat the first target's values. With no targets they
                // take the defaults of their types.
                rules.Add(new Rule
                {
                    RuleNo = dc.Position ?? number,
                    CriteriaBool = dc.CriteriaLogic,
                    CriteriaExpression = dc.CriteriaExpression,
                    IsDisabled = dc.IsDisabled ?? false,
                    TargetFieldId = targets.Select(t => t.TargetFieldId).FirstOrDefault(),
                    Action = targets.Select(t => t.Action).FirstOrDefault(),
                    Targets = targets,
                    RuleCriteria = (dc.RuleCriteria ?? new RuleCriterionDCList()).OrderBy(c => c.Position ?? 0).Select(c => new RuleCriterion
                    {
                        ConditionalFieldId = c.ConditionalFieldId ?? 0,
                        Operator = c.Operator,
                        Condition = c.Condition,
                        Type = c.Type
                    }).ToList()
                });
                number++;
            }
            return rules;
        }

        public static LookupRuleList ConvertLookupRuleDCList(LookupRuleDCList lookupRuleDCList)
        {
            LookupRuleList rules = new LookupRuleList();
            // Works like number above: a lookup rule without Position takes its index in the list.
            int position = 0;
            foreach (LookupRuleDC dc in lookupRuleDCList ?? new LookupRuleDCList())
            {
                // A null ExternalDatabase stays null. Otherwise TableName falls back to
                // StoredProcedureName when no table is named. The parent-field and token-match
                // lists are kept as their data-contract lists, or an empty one when missing.
                rules.Add(new LookupRule
                {
                    LookupRuleID = dc.LookupRuleID ?? 0,
                    CreatedBy = dc.CreatedBy,
                    DateCreated = dc.DateCreated,
                    ExternalDatabase = dc.ExternalDatabase == null ? null : new ExternalDatabase
                    {
                        Id = dc.ExternalDatabase.Id ?? 0,
                        Server = dc.ExternalDatabase.Server,
                        Database = dc.ExternalDatabase.Database,
                        TableName = dc.ExternalDatabase.TableName ?? dc.ExternalDatabase.StoredProcedureName,
                        User = dc.ExternalDatabase.User
                    },
                    Position = dc.Position ?? position,
                    SortBy = dc.SortBy,
                    IsSortAscending = dc.IsSortAscending ?? false,
                    IsAutoFillHidden = dc.IsAutoFillHidden ?? false,
                    IsDisabled = dc.IsDisabled ?? false,
                    PopulatedParentFieldList = dc.PopulatedParentFieldList ?? new LookupPopulatedParentFieldDCList(),
                    TokenMatches = dc.TokenMatches ?? new LookupTokenMatchDCList()
                });
                position++;
            }
            return rules;
        }

        /// <summary>
        /// Only an exact, case-sensitive match with the marker becomes null; null and every other
        /// text are returned unchanged.
        /// </summary>
        private static string Value(string text)
        {
            return text == NotAvailable ? null : text;
        }
    }
}
