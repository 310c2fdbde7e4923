/*
 * Parses formulas with FormulaGeneratorVisitor against a fixed list of process members, as the
 * designer's save does. It evaluates them with FormulaEvaluatorVisitor over a dataset XML, as a
 * calculation does. The constructor builds the members, and for each member with a field path it
 * also builds a dataset entry and a number field on form 5, numbered from 100 in creation order.
 * The tests check the parsed text, the returned ids, results per row and over the whole table,
 * date arithmetic, and the errors for unknown variables, bad syntax and division by zero.
 */
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Services;
using QuaraZo.FormulaParser;
using System.Collections.Generic;
using System.Xml;
using Xunit;

namespace Tests
{
    /// <summary>Formulas parsed as the form designer saves them and evaluated as a submission or the form's calculate call does.</summary>
    public class FormulaTests
    {
        // process variables: Price (not on the form), table Items with Qty and Amount (fields 100, 101), Total (field 102)
        private readonly List<member> _Members = new List<member>();
        /// <summary>
        /// Fields are kept in creation order: index 0 is Qty (100), 1 is Amount (101) and 2 is
        /// Total (102).
        /// </summary>
        private readonly List<cf_fields> _Fields = new List<cf_fields>();

        public FormulaTests()
        {
            Variable(10, "Price", 1, null);
            // Items' entity_associated_id of 2 equals the parent entity id of Qty and Amount,
            // which lets "Items.Qty" and "Items.Amount" resolve as its columns.
            Variable(20, "Items", 1, null).entity_associated_id = 2;
            Variable(21, "Qty", 2, "20.21");
            Variable(22, "Amount", 2, "20.22");
            Variable(30, "Total", 1, "30");
        }

        private member Variable(int id, string name, int parentEntityId, string fieldPath)
        {
            var variable = new member { id = id, name = name, parent_entity_id = parentEntityId };
            _Members.Add(variable);
            if (fieldPath != null)
            {
                var dataset = new cf_bp_dataset { member = variable, member_id = id, member_path = fieldPath };
                // The id is 100 plus the number of fields made so far, so ids follow the order of
                // the constructor's calls.
                var field = new cf_fields { field_id = 100 + _Fields.Count, form_id = 5, cf_bp_dataset = dataset, type = "number" };
                dataset.cf_fields.Add(field);
                variable.cf_bp_dataset.Add(dataset);
                _Fields.Add(field);
            }
            return variable;
        }

        private field_typed_formula Parse(cf_fields field, string expression)
        {
            // as FieldFormulaMapping.WriteFormulaToDatabase does
            IFormulaParsingService formulaParsingService = new FormulaGeneratorVisitor();
            field.field_typed_formula = new field_typed_formula { expression = expression };
            // ParseFieldTyped fills the formula's parsed expression and operands and returns the
            // ids it refers to. The assertion requires one operand per returned id.
            HashSet<int> ids = formulaParsingService.ParseFieldTyped(field.form_id, _Members, field.field_typed_formula);
            Assert.Equal(ids.Count, field.field_typed_formula.operands.Count);
            return field.field_typed_formula;
        }

        [Fact]
        public void AFormulaIsParsedAndEvaluatedRowByRowAndOverTheTable()
        {
            field_typed_formula amount = Parse(_Fields[1], "=Items.Qty * Price");
            // Qty has a field on the form, so it is read as field 100. Price has none, so it is
            // read as member 10.
            Assert.Equal("LF.f._MUL(LF.f._FLD(100),LF.f._MEMB(10))", amount.parsed_expression);
            field_typed_formula total = Parse(_Fields[2], "=ROUND(SUM(Items.Amount) / 3, 2) & \" EUR\"");
            // Parsing the total formula again returns only member 22, the Items.Amount column it
            // sums.
            Assert.Equal(new HashSet<int> { 22 }, new HashSet<int>(new FormulaGeneratorVisitor().ParseFieldTyped(5, _Members, total)));

            var xml = new XmlDocument();
            xml.LoadXml("<dataset><Price m_id='10' type='float'>2.5</Price>"
                + "<Items m_id='20' type='complex' repeat_id='0'><Qty m_id='21' type='float'>4</Qty><Amount m_id='22' type='float'>10</Amount></Items>"
                + "<Items m_id='20' type='complex' repeat_id='1'><Qty m_id='21' type='float'>2</Qty><Amount m_id='22' type='float'>5</Amount></Items></dataset>");
            // as FormulaService.CalculateFormula does
            var visitor = new FormulaEvaluatorVisitor(xml);
            // Row 1 of Items has Qty 2, and 2 times Price 2.5 gives 5.
            Assert.Equal("5", FunctionLibrary.Current.ConvertResultToString(visitor.Evaluate(_Fields[1], 1, _Fields)));
            // Row 0 is the table-wide evaluation: SUM(Amount) is 10 + 5 = 15, and divided by 3 and
            // rounded to 2 places it gives 5. Joining " EUR" with & makes the result a string.
            EvaluationResult result = visitor.Evaluate(_Fields[2], 0, _Fields);
            Assert.Equal(EvalType.STRING, result.Type);
            Assert.Equal("5 EUR", FunctionLibrary.Current.ConvertResultToString(result));
            // Day 30 of a 29-day February rolls over to the first of the next month, and Price * 2
            // adds 5 days, giving the sixth.
            Parse(_Fields[2], "=DATE(2024, 2, 30) + Price * 2");
            Assert.Equal("2024-03-06", FunctionLibrary.Current.TryConvertResultAsDate(visitor.Evaluate(_Fields[2], 0, _Fields), false, ""));
        }

        [Fact]
        public void AnUnknownVariableOrABadFormulaIsAnErrorAndLeavesNoParsedExpression()
        {
            LFFormsException unknown = Assert.Throws<LFFormsException>(() => Parse(_Fields[2], "=SUM(Items.Weight)"));
            Assert.Equal(FormsErrorCode.VARIABLE_NOT_EXIST, unknown.GetErrorCode());
            // Parse assigns a fresh formula before parsing, so the failed parse leaves its parsed
            // expression unset.
            Assert.Null(_Fields[2].field_typed_formula.parsed_expression);
            Assert.Equal(FormsErrorCode.FormulaSyntaxError, Assert.Throws<LFFormsException>(() => Parse(_Fields[2], "=(Price + ")).GetErrorCode());
            Assert.Equal(FormsErrorCode.FormulaSyntaxError, Assert.Throws<LFFormsException>(() => Parse(_Fields[2], "=NOSUCH(Price)")).GetErrorCode());

            var xml = new XmlDocument();
            xml.LoadXml("<dataset><Price m_id='10' type='float'>0</Price></dataset>");
            // Price is 0 in this dataset, so the formula parses fine but 1/Price fails only when
            // evaluated.
            Parse(_Fields[2], "=1/Price");
            var evaluator = new FormulaEvaluatorVisitor(xml);
            LFFormsException divide = Assert.Throws<LFFormsException>(() => evaluator.Evaluate(_Fields[2], 0, _Fields));
            // ConvertBackendErrorToFrontendError maps the thrown exception to the error text a
            // formula result would show.
            Assert.Equal("#DIV/0!", evaluator.ConvertBackendErrorToFrontendError(divide));
        }
    }
}
