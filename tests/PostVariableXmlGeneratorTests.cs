/*
 * Builds the submission XML from a dictionary of posted values keyed by field, then evaluates two
 * parsed formulas against it with the formula visitor. Table column values posted as Field3(0) and
 * Field3(1) become one row element each under the table member's name. The visitor reads its
 * values from that XML, so the evaluated results depend on the shape the generator writes.
 */
using System.Collections.Generic;
using System.Linq;
using E_Forms.Classes;
using QuaraZo.EntityModels;
using QuaraZo.FormulaParser;
using WebCommonCtrls.XML_Extensions;
using Xunit;

namespace Tests
{
    /// <summary>A form's posted values written as the submission XML and evaluated, as the form's calculate call does.</summary>
    public class PostVariableXmlGeneratorTests
    {
        /// <summary>
        /// Each field gets a dataset whose member uses the given member id. member_path gives its
        /// place: the table's path is "20_" and its columns' paths start with it.
        /// </summary>
        private static cf_fields Field(int fieldId, int memberId, string name, string path, string type)
        {
            var dataset = new cf_bp_dataset { member = new member { id = memberId, name = name }, member_id = memberId, member_path = path, attribute_id = memberId + 1000 };
            return new cf_fields { field_id = fieldId, form_id = 5, cf_bp_dataset = dataset, type = type };
        }

        [Fact]
        public void PostedRowsAreEvaluatedRowByRowAndOverTheTable()
        {
            cf_fields price = Field(1, 10, "Price", "10", "number"), items = Field(2, 20, "Items", "20_", "table");
            cf_fields qty = Field(3, 21, "Qty", "20_.21", "number"), amount = Field(4, 22, "Amount", "20_.22", "number");
            cf_fields total = Field(5, 30, "Total", "30", "number"), pick = Field(6, 40, "Pick", "40", "checkbox");
            var fields = new List<cf_fields> { price, items, qty, amount, total, pick };
            amount.field_typed_formula = new field_typed_formula { parsed_expression = "LF.f._MUL(LF.f._FLD(3),LF.f._MEMB(10))" };
            total.field_typed_formula = new field_typed_formula { parsed_expression = "LF.f.IF(LF.f._CBMEM(40,\"b\"),LF.f.SUM(LF.f._MEMB(21)),0)" };
            var post = new Dictionary<string, string> { { "Field1", "2.5" }, { "Field3(0)", "4" }, { "Field3(1)", "2" }, { "Field6", "a,b" }, { "uqid", "x" } };

            var xml = new PostVariableXmlGenerator(null).GenerateXmlFromPostData(post, fields);
            // Qty is posted for indexes 0 and 1, so the table gets two Items elements.
            Assert.Equal(2, xml.Root.Elements("Items").Count());
            var visitor = new FormulaEvaluatorVisitor(xml.ToXmlDocument());
            // Row 1's Amount is its Qty, 2, times Price, 2.5, which gives 5.
            Assert.Equal("5", FunctionLibrary.Current.ConvertResultToString(visitor.Evaluate(amount, 1, fields)));
            // The checkbox was posted as "a,b", which includes "b", so Total is the Qty sum over
            // both rows: 4 + 2 = 6.
            Assert.Equal("6", FunctionLibrary.Current.ConvertResultToString(visitor.Evaluate(total, 0, fields)));
        }
    }
}
