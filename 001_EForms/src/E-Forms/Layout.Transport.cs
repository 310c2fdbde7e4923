using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace E_Forms
{
	/// <summary>
	/// What the old form designer's page (Layout.aspx) exchanges with the designer: a form and its fields as JSON (the
	/// rules travel as E_Forms.Classes.PageRules). Nested here: Form and Field name other types elsewhere.
	/// </summary>
	public partial class Layout
	{
		/// <summary>A form as the designer posts and loads it: its id and its fields in their order.</summary>
		public class Form
		{
			public int Formid { get; set; }
			public List<Field> Fields { get; set; }
		}

		/// <summary>A field of the designer (cf_fields): the settings its type uses.</summary>
		public class Field
		{
			public int Id { get; set; }
			public string Type { get; set; }
			public string Name { get; set; }
			public string Sublabel { get; set; }
			public string Helptext { get; set; }
			public string Tooltip { get; set; }
			public string ClassNames { get; set; }
			public int? Size { get; set; }
			public bool Required { get; set; }
			public bool ReadOnly { get; set; }
			public string DefaultValue { get; set; }
			public int? Cols { get; set; }
			public int? Rows { get; set; }
			public string Format { get; set; }
			public bool UseVal { get; set; }
			/// <summary>The choices, each a one-entry dictionary (label: value), as cf_fields.choices keeps them.</summary>
			public List<Dictionary<string, string>> Option_Label { get; set; }
			/// <summary>A custom field's code (kept in its sublabel).</summary>
			public string Code { get; set; }
			public string Layout { get; set; }
		}

		/// <summary>The designer's reads of the database.</summary>
		public static class Sql
		{
			/// <summary>A label as a JSON string can hold it: without line breaks, tabs and other control characters.</summary>
			public static string SafeJson(string text)
			{
				return Regex.Replace(text, @"[\u0000-\u001f]+", " ").Trim();
			}

			/// <summary>
			/// The form <paramref name="formId"/> with its fields in their order, as JSON for the designer ("null" when there is no
			/// such form). It reads the forms database (FormsEntities): <paramref name="connectionString"/>, the old setting
			/// "Conn", is not needed for that; the page passes false for <paramref name="option"/> and no caller says what true
			/// would change.
			/// </summary>
			public static string GetForm(string formId, string connectionString, bool option)
			{
				int id;
				if (!int.TryParse(formId, out id))
				{
					return "null";
				}
				using (var db = new FormsEntities())
				{
					cf_forms form = db.cf_forms.FirstOrDefault(f => f.form_id == id);
					if (form == null)
					{
						return "null";
					}
					var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
					List<Field> fields = form.cf_fields.OrderBy(f => f.position).Select(f => new Field
					{
						Id = f.field_id,
						Type = f.type,
						Name = f.label,
						Sublabel = f.type == "custom" ? null : f.sublabel,
						Helptext = f.helptext,
						Tooltip = f.tooltip,
						ClassNames = f.class_names,
						Size = f.size,
						Required = f.IsRequired,
						ReadOnly = f.IsReadOnly,
						DefaultValue = f.default_value,
						Cols = f.cols,
						Rows = f.rows,
						Format = f.format,
						UseVal = f.IsValueUsed,
						Option_Label = string.IsNullOrEmpty(f.choices) ? null : serializer.Deserialize<List<Dictionary<string, string>>>("[" + f.choices + "]"),
						Code = f.type == "custom" ? f.sublabel : null,
						Layout = f.layout
					}).ToList();
					return serializer.Serialize(new Form { Formid = id, Fields = fields });
				}
			}
		}
	}
}
