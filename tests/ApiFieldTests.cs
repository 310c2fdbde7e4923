/*
 * Builds an API Field from a cf_fields row through GetDataFromDb and checks what it copies: with
 * parameter options set, only the selected elements are expected to be filled, the choices JSON
 * becomes a map from name to value, and each lookup mapping becomes a parent entry.
 */
using System.Linq;
using QuaraZo.Api.DataContract;
using QuaraZo.Api.Models.ParameterOptions;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The API's field data contract built from a cf_fields row, as a form's field list builds each of its fields.</summary>
    public class ApiFieldTests
    {
        [Fact]
        public void AFieldCarriesTheSelectedElementsItsVariableItsChoicesAndItsLookups()
        {
            var rule = new cf_lookup_rules { lookup_rule_id = 7 };
            var row = new cf_fields
            {
                field_id = 3, position = 2, label = "Colour", tooltip = "pick one", type = "Select", choices = "{\"Red\":\"r\",\"Blue\":\"b\"}",
                cf_bp_dataset = new cf_bp_collection_attributes { attribute_id = 40, attribute_name = "colour" }
            };
            // is_trigger is stored as the number 1 and is expected back as the boolean IsTrigger.
            row.cf_field_column_mapping.Add(new cf_lookup_parent_fields { cf_lookup_rules = rule, lookup_rule_id = 7, parent_field = 1, is_trigger = 1, external_datasource_column = "code" });

            // Only fieldId, label and attributeID are selected, so the tooltip, position and
            // attribute name are expected unset even though the row has them.
            var field = new Field { HasParameterOptions = true, parameterOptions = new FieldDefinitionOptions(null, new[] { "fieldId", "label", "attributeID" }, false) };
            field.GetDataFromDb(row);

            Assert.Equal(3, field.FieldId);
            Assert.Equal("Colour", field.Label);
            Assert.Null(field.ToolTip);
            Assert.Equal(0, field.Position);
            Assert.Equal(40, field.attributeID);
            Assert.Null(field.AttributeNameMapped);
            Assert.Equal("Yes", field.isRepeatable);
            // The choices JSON maps each choice's name to its value, so Blue gives b.
            Assert.Equal("b", field.Option_Label["Blue"]);
            var lookup = field.LookupPopulatedParentList.Single();
            Assert.Equal(1, lookup.ParentField);
            Assert.True(lookup.IsTrigger);
            Assert.Equal("code", lookup.ExternalColumn);

            // a choice field whose choices are stored empty loads with none
            var empty = new Field();
            empty.GetDataFromDb(new cf_fields { field_id = 4, type = "radio", choices = "" });
            Assert.Empty(empty.Option_Label);
        }
    }
}
