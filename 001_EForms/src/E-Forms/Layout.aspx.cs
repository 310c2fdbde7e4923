/*
 * Handles the form designer's requests: a query-string f returns a stored form, while a posted
 * save action takes a form and its rules as JSON and writes them to the database. Page_Load passes
 * the posted JSON to SaveForm and SaveRules, which deserialize it and hand the objects to
 * WriteFieldsToDatabase and WriteRulesToDatabase. Fields are merged through Entity Framework, with
 * GetFieldSettings copying each submitted field's settings by type. Rules go through plain SQL
 * that deletes the form's stored rules and then inserts the posted set.
 */
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Configuration;
using System.Web.Services;
using System.Data.Entity;
using E_Forms.Classes;
using E_Forms.Infrastructure;
using System.Security.Cryptography;

namespace E_Forms
{
	public partial class Layout : System.Web.UI.Page
	{
		/// <summary>
		/// Brings the form's stored fields in line with the submitted list, all in one SaveChanges.
		/// Rows whose field_id matches are updated in place, unknown ids become new rows, and
		/// stored fields missing from the submission are deleted. Returns 0 on success and -1 if
		/// saving throws.
		/// </summary>
		protected int WriteFieldsToDatabase(Form form)
		{
			int formId = form.Formid;
			using (var DB = new FormsEntities())
			{
				// Edit cf_fields
				cf_forms frm = DB.cf_forms.Where(r => r.form_id.Equals(formId)).FirstOrDefault();
				// Holds the id of every submitted field, so the loop below the first one can find
				// stored fields that the submission left out.
				var newFieldIdCollection = new List<int>();
				// Positions follow submission order: three submitted fields get positions 0, 1 and
				// 2, whether they are new or already stored.
				int pos = 0;
				foreach (Field item in form.Fields)
				{
					// Looks the submitted id up among the form's loaded fields; null means the id
					// is not stored for this form yet.
					cf_fields myField = frm.cf_fields.Where(f => f.field_id.Equals(item.Id)).FirstOrDefault();
					newFieldIdCollection.Add(item.Id);
					if (myField == null) // create a new field
					{
						myField = new cf_fields { form_id = formId };
                        GetFieldSettings(myField, item, pos++);
						frm.cf_fields.Add(myField);
					}
					else
					{
                        GetFieldSettings(myField, item, pos++);
					}

				}
				// remove from database field not submitted
				foreach (cf_fields fd in frm.cf_fields.ToArray().Where(fd => !newFieldIdCollection.Contains(fd.field_id)))
				{
					frm.cf_fields.Remove(fd);
				}
				try
				{
					// The current UTC time is stored with its kind set to Unspecified.
					frm.date_updated = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified); // Update "date_updated"
					DB.SaveChanges();
				}
				catch (Exception e)
				{
					return -1; // Error
				}
			}
			return 0; // Success

		}

		/// <summary>
		/// Copies a submitted field onto an entity row. The common properties are always set, with
		/// empty strings stored as null. The switch then sets only the properties its type uses, so
		/// on an existing row every other column keeps its earlier value.
		/// </summary>
		protected static void GetFieldSettings(cf_fields myField, Field item, int position)
		{
			myField.position = position;
			myField.type = item.Type;
			myField.field_id = item.Id;
            myField.label = String.IsNullOrEmpty(item.Name) ? null : Sql.SafeJson(item.Name);
            myField.sublabel = String.IsNullOrEmpty(item.Sublabel) ? null : item.Sublabel;
            myField.helptext = String.IsNullOrEmpty(item.Helptext) ? null : item.Helptext;
            myField.tooltip = String.IsNullOrEmpty(item.Tooltip) ? null : item.Tooltip;
			myField.class_names = String.IsNullOrEmpty(item.ClassNames) ? null : item.ClassNames;
			
			switch (item.Type.ToLower())
			{
				case "blankline":
					break;
				case "text":
					myField.size = item.Size;
					myField.IsRequired = item.Required;
					myField.IsReadOnly = item.ReadOnly;
					myField.default_value = item.DefaultValue;
					// Text fields continue into the select branch, so they also take UseVal,
					// Required and any option list.
					goto case "select";
				case "longtext":
					myField.cols = item.Cols;
					myField.rows = item.Rows;
					myField.IsRequired = item.Required;
					myField.IsReadOnly = item.ReadOnly;
					myField.default_value = item.DefaultValue;
					break;
				case "doc":
					myField.IsRequired = item.Required;
					break;
				case "address":
					myField.IsReadOnly = item.ReadOnly;
					myField.IsRequired = item.Required;
					break;
				case "date":
					myField.IsRequired = item.Required;
                    myField.format = String.IsNullOrEmpty(item.Format) ? null : item.Format;
					myField.IsReadOnly = item.ReadOnly;
					break;
				case "number":
				case "currency":
				case "email":
					myField.IsRequired = item.Required;
					myField.default_value = item.DefaultValue;
					break;
				case "radio":
				case "checkbox":
					myField.cols = item.Cols;
					myField.default_value = item.DefaultValue;

					// Radio and checkbox fields share the select handling for UseVal, Required and
					// choices.
					goto case "select";
				case "select":
					myField.IsValueUsed = item.UseVal;
					myField.IsRequired = item.Required;
					// Without options, choices is not assigned, so an existing field keeps the
					// choices it already has stored.
					if (item.Option_Label != null && item.Option_Label.Count > 0)
					{
						string choices = "";
						foreach (Dictionary<string, string> dic in item.Option_Label)
						{
							foreach (var k in dic.Keys)
							{
								// Each key/value pair becomes one JSON-style object. For example,
								// entries a=1 and b=2 build {"a":"1"},{"b":"2"} once the trailing
								// comma is cut.
								choices += "{\"" + k + "\":\"" + dic[k] + "\"},";
							}
						}
						myField.choices = choices.Substring(0, choices.Length - 1); // Remove comma at the end;
					}
					break;
				case "custom":
					// Custom fields store their code in the sublabel column, replacing the
					// sublabel set above.
					myField.sublabel = item.Code;
					break;
				case "section":
					myField.layout = String.IsNullOrEmpty(item.Layout) ? null : item.Layout;
					break;
			}
		}

		/// <summary>
		/// Deserializes the posted form JSON into a Form and writes its fields; the status code
		/// from WriteFieldsToDatabase is not passed on.
		/// </summary>
		public void SaveForm(string jsonform)
		{

			var js = new JavaScriptSerializer();
			var form = js.Deserialize<Form>(jsonform);
			WriteFieldsToDatabase(form);

		}

		/// <summary>
		/// Replaces all rules of a form. The cf_rules rows for form_id are deleted, then each rule
		/// and each of its criteria is inserted as a separate row through one reused command.
		/// </summary>
		protected int WriteRulesToDatabase(PageRules rules) {
			using (var cnn = new SqlConnection(ConfigurationManager.AppSettings["Conn"]))	{
				var cmd = cnn.CreateCommand();
				cnn.Open();
				int form_id = rules.Formid; // Get form_id posted
				cmd.CommandText = "DELETE FROM cf_rules where form_id = @form_id";
				cmd.Parameters.Add("@form_id", System.Data.SqlDbType.Int).Value = form_id;
				cmd.ExecuteNonQuery();
				// Clearing the parameters lets the insert declare @form_id again alongside its
				// other parameters.
				cmd.Parameters.Clear();
				
				cmd.CommandText = @"INSERT INTO cf_rules
					(
					form_id, category, num, position,
					action, target, bool1,
					field_id, op, answer
					)
					VALUES (
					@form_id, @category, @num, @pos,
					@action, @target, @bool1,
					@field_id,	@op,  @answer
					)";
				var form_id_para	= cmd.Parameters.Add("@form_id", System.Data.SqlDbType.Int); form_id_para.Value=form_id;
				var category_para	= cmd.Parameters.Add("@category", System.Data.SqlDbType.Int);
				var num_para		= cmd.Parameters.Add("@num", System.Data.SqlDbType.Int);
				var pos_para		= cmd.Parameters.Add("@pos", System.Data.SqlDbType.Int);
				var action_para		= cmd.Parameters.Add("@action", System.Data.SqlDbType.NVarChar, 50);
				var target_para		= cmd.Parameters.Add("@target", System.Data.SqlDbType.Int);
				var bool1_para		= cmd.Parameters.Add("@bool1", System.Data.SqlDbType.NVarChar, 50);
				var fieldId_para	= cmd.Parameters.Add("@field_id", System.Data.SqlDbType.Int);
				var op_para			= cmd.Parameters.Add("@op", System.Data.SqlDbType.NVarChar, 10);
				var answer_para		= cmd.Parameters.Add("@answer", System.Data.SqlDbType.NVarChar, 50);
				
				//Insert Rules
				int i = 0;
				foreach(Rules r in rules.Rules) {
					category_para.Value = 1;
					num_para.Value = i++;
					pos_para.Value = 0;
					action_para.Value = string.IsNullOrEmpty(r.Action) ? (object)DBNull.Value : r.Action;
					target_para.Value = r.Target;
					bool1_para.Value = r.Bool;
					// Rule rows set the criterion columns to NULL and criterion rows do the
					// reverse, because the same parameter objects carry their values over between
					// executions.
					fieldId_para.Value = (object)DBNull.Value;
					op_para.Value      = (object)DBNull.Value;
					answer_para.Value  = (object)DBNull.Value;
					cmd.ExecuteNonQuery();

					//Insert Criteria
					int k = 1;
					foreach(Criterion c in r.Criteria) {
						pos_para.Value = k++;
						action_para.Value = (object)DBNull.Value;
						target_para.Value = (object)DBNull.Value;
						bool1_para.Value = (object)DBNull.Value;
						fieldId_para.Value = c.Item;
						op_para.Value = c.Op;
						answer_para.Value = string.IsNullOrEmpty(c.Answer) ? (object)DBNull.Value : c.Answer;
						cmd.ExecuteNonQuery();
					}
				}
			}
			return 0;
		}

        public void SaveRules(string jsonRules)
        {
            
        
            var js = new JavaScriptSerializer();
            var rules = js.Deserialize<PageRules>(jsonRules);
			WriteRulesToDatabase(rules);
        }

                
		protected void Page_Load(object sender, EventArgs e)
        {
			// Caching is turned off first, so every load is served fresh.
			Response.Cache.SetCacheability(HttpCacheability.NoCache);
			// With f in the query string, the response is whatever Sql.GetForm returns for that
			// value; otherwise a posted action is expected.
			if (Request.QueryString["f"] != null)
			{
				//! Load specific Form
				Response.Write(Sql.GetForm(Request.QueryString["f"], ConfigurationManager.AppSettings["Conn"], false));
			}
            else
            {

                string action = Request.Form["action"];
                // Only a posted action of save is handled. The form and the rule entries are each
                // optional, and the form JSON is echoed back once it has been saved.
                if (action == "save")
                {
                    string jsonForm = Request.Form["form"];
                    if (jsonForm != null)
                    {
                        SaveForm(jsonForm); // Save Form
						Response.Write(jsonForm);
                    }
                    string jsonRule = Request.Form["rule"];
                    if (jsonRule != null)
                    {
                        SaveRules(jsonRule); // Save Rules
                    }
                }
                else
                {
                    Response.Write("Invalid Action");
                }
              
            }
        }
	}
}
