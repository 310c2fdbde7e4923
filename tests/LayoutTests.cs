/*
 * Saves a form's fields through the Layout page's SaveForm and reads them back with
 * Layout.Sql.GetForm. A form with one text field is created first. Saving turns that field into a
 * required select with two labelled options, and the loaded JSON lists every field property, with
 * the unset ones as null. Form id 0 loads as the JSON text null.
 */
using System;
using System.Linq;
using E_Forms;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The old designer's page (Layout.aspx): the form it saves (fields set by their type) is the form it loads back.</summary>
    public class LayoutTests
    {
        [Fact]
        public void TheSavedFieldsAreLoadedBackInTheirOrder()
        {
            int formId, fieldId;
            // The form and its field are created and disposed in their own context, so only their
            // ids carry over to the save and the load.
            using (var db = new FormsEntities())
            {
                var form = new cf_forms { name = "layout " + Guid.NewGuid().ToString("N"), date_created = DateTime.UtcNow };
                var field = new cf_fields { cf_forms = form, label = "Old", type = "text", range_datetime_min = DateTime.UtcNow, range_datetime_max = DateTime.UtcNow };
                db.cf_fields.Add(field);
                db.SaveChanges();
                formId = form.form_id;
                fieldId = field.field_id;
            }

            // The name is sent with a trailing newline, and the loaded JSON below has it without
            // one.
            new Layout().SaveForm("{\"Formid\":" + formId + ",\"Fields\":[{\"Id\":" + fieldId + ",\"Type\":\"select\",\"Name\":\"Colour\\n\",\"Required\":true,"
                + "\"UseVal\":true,\"Option_Label\":[{\"Red\":\"r\"},{\"Blue\":\"b\"}]}]}");

            string json = Layout.Sql.GetForm(formId.ToString(), null, false);
            Assert.Equal("{\"Formid\":" + formId + ",\"Fields\":[{\"Id\":" + fieldId + ",\"Type\":\"select\",\"Name\":\"Colour\",\"Sublabel\":null,\"Helptext\":null,"
                + "\"Tooltip\":null,\"ClassNames\":null,\"Size\":null,\"Required\":true,\"ReadOnly\":false,\"DefaultValue\":null,\"Cols\":null,\"Rows\":null,"
                + "\"Format\":null,\"UseVal\":true,\"Option_Label\":[{\"Red\":\"r\"},{\"Blue\":\"b\"}],\"Code\":null,\"Layout\":null}]}", json);
            // No form has id 0, so GetForm returns the text "null".
            Assert.Equal("null", Layout.Sql.GetForm("0", null, false));
        }
    }
}
