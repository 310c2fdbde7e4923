/*
 * Loads a form entity, either passed in or looked up by id, and copies its ids and label layout
 * into view-model fields. The form designer then reads from it. GetRuleList serializes a trimmed
 * field list and the form's rules into one JSON object. FormCanvasJson returns the stored canvas
 * JSON or rebuilds it, and SaveJsonData stores new canvas JSON and commits. GenerateAttributeList
 * emits HTML list items for process section attributes and collections, followed by a script that
 * defines processAttrs keyed by attribute id. Each constructor sets _Form and then calls
 * FillValues, so FormId is filled before the other methods read it.
 */
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.EntityModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using static QuaraZo.EntityModels.cf_settings;
using QuaraZo.CommonUtils;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.Api.DataContract;

namespace E_Forms.Models.ViewModels.Design
{
	public class FieldModel : BaseViewModel
	{
        /// <summary>
        /// Fields whose type equals one of these values are left out of the list GetRuleList
        /// returns.
        /// </summary>
        private static string[] ExcludeFieldType = new string[]{
            "table-end",
            "collection-end",
            "geolocation-end"
        };
        /// <summary>
        /// The entity every method reads. It stays null when the lookup by id finds nothing, and
        /// then FillValues leaves every copied value at its default.
        /// </summary>
        private cf_forms _Form;

        /// <summary>
        /// Copied from label_width, or 20 when the stored width is null.
        /// </summary>
        public int LabelWidth;
        /// <summary>
        /// True only when label_pos is exactly "top"; the comparison is ordinal and case-sensitive.
        /// </summary>
        public bool IsTopLable;
        public ValidationLevel? ValidationLevel;

        /// <summary>
        /// Reduced field description for the rule editor. DataContractJsonSerializer writes it with
        /// the keys fieldId, label, type, format and optionLabel.
        /// </summary>
        [DataContract(Name = "field", Namespace = "")]
        public class TrimedField : BaseModel
        {
            [DataMember(Name = "fieldId")]
            public int FieldId { get; set; }
            [DataMember(Name = "label")]
            public string Label { get; set; }
            [DataMember(Name = "type")]
            public string Type { get; set; }
            [DataMember(Name = "format")]
            public string Format { get; set; }
            [DataMember(Name = "optionLabel")]
            public OptionLabelDictionary OptionLabel { get; set; }
        }
        /// <summary>
        /// The collection contract makes the list serialize as a plain JSON array of field objects.
        /// </summary>
        [CollectionDataContract(Name = "fields", ItemName = "field", Namespace = "")]
        [KnownType(typeof(TrimedField))]
        public class TrimedFieldList:List<TrimedField>
        {
        }
        /// <summary>
        /// Backing field for TenantRepository, created on first use.
        /// </summary>
        private ITenantRepository _TenantRepository;

        /// <summary>
        /// Copies values only when a form is loaded. Both process id and business process id come
        /// from the first linked process entry, and bp_id is cast to int.
        /// </summary>
        protected void FillValues()
        {
            if (_Form != null)
            {
                this.FormId = _Form.form_id;
                this.ProcessId = _Form.cf_bp_processes.FirstOrDefault().process_id;
                this.BusinessProcessId = (int)_Form.cf_bp_processes.FirstOrDefault().bp_id;
                this.LabelWidth = _Form.label_width ?? 20;
                this.IsTopLable = _Form.label_pos == "top";
                this.ValidationLevel = _Form.validation_level;
            }
        }

        /// <summary>
        /// Builds the repository from the AppContext current at first access and then keeps
        /// returning that same instance.
        /// </summary>
        public ITenantRepository TenantRepository
        {
            get
            {
                if (_TenantRepository == null)
                {
                    this._TenantRepository = new TenantRepository(this.AppContext);
                }
                return this._TenantRepository;
            }
        }

		/// <summary>
		/// Wraps an already loaded entity; this constructor does not assign AppContext.
		/// </summary>
		public FieldModel(cf_forms form)
		{
            _Form = form;
            FillValues();
		}

        /// <summary>
        /// AppContext is assigned first, the form is then found by id, and FillValues copies its
        /// values.
        /// </summary>
        public FieldModel(IEntityContext appContext, int formId)
		{
            this.AppContext = appContext;
            _Form = this._FormRepo.Find(formId);
            FillValues();
		}

        /// <summary>
        /// Returns a string shaped like {"fields":[...],"rules":[...]}. Fields are sorted by
        /// position and end-marker types are skipped. An empty label falls back to the member name
        /// in parentheses: member Amount with an empty label gives "(Amount)". Rules are sorted by
        /// category, then num.
        /// </summary>
        public string GetRuleList()
        {
            TrimedFieldList fieldList = new TrimedFieldList();
            QuaraZo.Api.DataContract.RuleList ruleList = new QuaraZo.Api.DataContract.RuleList();
            if (this._Form != null)
            {
                foreach (var f in this._Form.cf_fields.Where((i) => !ExcludeFieldType.Contains(i.type)).OrderBy((i) => i.position).ToList())
                {
                    QuaraZo.Api.DataContract.Field item = new  QuaraZo.Api.DataContract.Field();
                    // Only the basic field data is loaded, which is all the trimmed item needs.
                    item.GetBasicDataFromDb(f);
                    TrimedField trimedField = new TrimedField
                    {
                        FieldId = item.FieldId,
                        Label = string.IsNullOrEmpty(item.Label) ? "(" + item.MemberName + ")" : item.Label,
                        Type = item.Type,
                        Format = item.Format,
                        OptionLabel = item.OptionLabelEx
                    };
                    fieldList.Add(trimedField);
                }
                foreach (var r in _Form.cf_rules.OrderBy(o => o.category).ThenBy(o => o.num).ToList())
                {
                    QuaraZo.Api.DataContract.Rule item = new QuaraZo.Api.DataContract.Rule(_Form.form_id);
                    // A rule is added only when GetDataFromDb reports success; any other rule is
                    // dropped silently.
                    if (item.GetDataFromDb(r))
                    {
                        ruleList.Add(item);
                    }
                }
            }


            // Each entry is a "key":value fragment, and the fragments are joined into one object
            // at the end.
            List<string> retVali = new List<string>();
            string strFields = string.Empty;
            var SerializerFields = new DataContractJsonSerializer(typeof(TrimedFieldList));
            using (var stream = new MemoryStream())
            {
                SerializerFields.WriteObject(stream, fieldList);
                // The stream must be rewound after writing; otherwise ReadToEnd starts at the end
                // and returns an empty string.
                stream.Position = 0;
                using (var sr = new StreamReader(stream))
                {
                    strFields = sr.ReadToEnd();
                }
            }
            // Falls back to an empty array if the serializer produced no text. An empty list
            // itself serializes as "[]".
            retVali.Add(string.IsNullOrEmpty(strFields) ? "\"fields\":[]" : string.Format("\"fields\":{0}", strFields));

            string strRules = string.Empty;
            // The serializer variable is reused, now typed for the rule list.
            SerializerFields = new DataContractJsonSerializer(typeof(QuaraZo.Api.DataContract.RuleList));
            using (var stream = new MemoryStream())
            {
                SerializerFields.WriteObject(stream, ruleList);
                stream.Position = 0;
                using (var sr = new StreamReader(stream))
                {
                    strRules = sr.ReadToEnd();
                }
            }
            retVali.Add(string.IsNullOrEmpty(strRules) ? "\"rules\":[]" : string.Format("\"rules\":{0}", strRules));

            // The doubled braces in the format string produce literal braces. With no form loaded
            // the result is {"fields":[],"rules":[]}.
            return string.Format("{{{0}}}", string.Join(",", retVali));
        }

        /// <summary>
        /// Returns the stored json_data when it is non-empty. Otherwise it loads the form by FormId
        /// and generates JSON; that generated JSON is returned but not saved here.
        /// </summary>
        public string FormCanvasJson()
        {
            string json = this._Form.json_data;
            if (string.IsNullOrEmpty(json))
            {
                var f = new QuaraZo.Api.DataContract.Form(this.FormId);
                f.GetDataFromDb(true);
                json = f.GenerateJsonData();
            }
            return json;
        }
        /// <summary>
        /// Overwrites the stored canvas JSON and commits. AppContext must implement IUnitOfWork, or
        /// the cast throws InvalidCastException.
        /// </summary>
        public void SaveJsonData(string data)
        {
            this._Form.json_data = data;
            ((IUnitOfWork)this.AppContext).Commit();
        }

        /// <summary>
        /// Builds two parts, list-item HTML in divAttr and a script in script. The result is the
        /// HTML followed by &lt;script&gt;var processAttrs = {"sectionAttrs":{...},
        /// "collectionAttrs":{...}}&lt;/script&gt;. It throws when no process is linked to FormId.
        /// </summary>
        public MvcHtmlString GenerateAttributeList()
        {
            StringBuilder divAttr = new StringBuilder();
            StringBuilder script = new StringBuilder();
            script.Append("<script>var processAttrs = {\"sectionAttrs\":{");
            var process = cf_bp_processes.GetProcessByFormId(this.AppContext, this.FormId);
            if (process == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.PROCESS_NOT_EXIST_WITH_FORM_ID);
            }
            // only list section attributes that are not stored in table
            var procAttributes = cf_bp_section_attributes.GetProcessSectionAttributes(this.AppContext, process.process_id);
            // MaxJsonLength is raised to int.MaxValue so long choice or form-name lists do not
            // exceed the serializer's default size limit.
            JavaScriptSerializer jsSerilizer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
            foreach (var sa in procAttributes)
            {
                string nameMapped = "";
                // Dataset-group attribute names are cut at the last underscore: "Address_3"
                // becomes "Address". Other types, and names without an underscore, keep the full
                // name.
                if (DatasetGroup.IsDatasetGroup(sa.attribute_type) && sa.attribute_name.LastIndexOf("_") != -1)
                {
                    nameMapped = sa.attribute_name.Substring(0, sa.attribute_name.LastIndexOf("_"));
                }
                else
                {
                    nameMapped = sa.attribute_name;
                }
                var formNameList = cf_bp_section_attributes.GetFormNameListOfSingleAttribute(this.AppContext, sa.attribute_id).ToArray();
                jsSerilizer.Serialize(formNameList);
                // An item counts as editable when none of the attribute's fields belong to this
                // form, which includes attributes with no fields. Otherwise the list item gets the
                // "disabled" class.
                var editable = sa.cf_fields.All(f => f.form_id != this.FormId);
                divAttr.Append("<div class='config-attr pull-right designerButtonTip' rel='tooltip' title='" + FormsResource.Properties.Resources.TIP_FORMS_EDIT_DATASET_CONF + "'><i class='fa fa-cog'/></i></div>");
                // The encoded name is used both in the title attribute and in the link text.
                string nameMappedHtml = HttpUtility.HtmlEncode(nameMapped);
                divAttr.Append("<li data-type='" + sa.attribute_type + "' class='tbdrag cf-attr-template" + (editable ? "" : " disabled") + "' data-aid='" + sa.attribute_id.ToString() + "' title='" + nameMappedHtml + "'><a class='ellipsis'><i class='ef-icon ef-icon-" + sa.attribute_type + "'></i>&nbsp;" + nameMappedHtml + "</a></li>");
                var f0 = cf_fields.GetFirstFieldOfAttribute(this.AppContext, sa.attribute_id);
                string jsonStr = "";
                // When the attribute has a first field, that field's generated JSON is its entry.
                // When it has none, or the JSON is empty, a stub holding only attributeNameMapped
                // is written instead.
                if (f0 != null)
                {
                    QuaraZo.Api.DataContract.Field fs = new QuaraZo.Api.DataContract.Field();
                    fs.GetDataFromDb(f0);
                    jsonStr = fs.GenerateJsonData();
                }
                if (!string.IsNullOrEmpty(jsonStr))
                {
                    script.Append("\"" + sa.attribute_id.ToString() + "\":" + jsonStr + ",");
                }
                else
                {
                    script.Append("\"" + sa.attribute_id.ToString() + "\":{\"attributeNameMapped\":" + jsSerilizer.Serialize(nameMapped) + "},");
                }
                // The "<id>-in" key holds the names of the forms that use this attribute.
                script.Append("\"" + sa.attribute_id.ToString() + "-in\":" + jsSerilizer.Serialize(formNameList) + ",");
            }
            // Removes the comma after the last section entry. This runs only when entries exist,
            // because otherwise the last character is the opening brace.
            if (procAttributes.Any()) { script.Length--; }
            script.Append("}, \"collectionAttrs\":{");
            var collections = cf_bp_dataset_collections.GetProcessCollections(this.AppContext, process.process_id);
            var formCollections = cf_bp_dataset_collections.GetFormCollections(this.AppContext, this.FormId);
            // The separator is drawn only when both section attributes and collections are listed.
            if (procAttributes.Any() && collections.Any())
            {
                divAttr.Append("<li class='list-separator'></li>");
            }
            foreach (var c in collections)
            {
                divAttr.Append("<div class='config-attr pull-right designerButtonTip' rel='tooltip' title='" + FormsResource.Properties.Resources.TIP_FORMS_EDIT_DATASET_CONF + "'><i class='fa fa-cog'/></i></div>");
                string collectionNameHtml = HttpUtility.HtmlEncode(c.attribute_name);
                // A collection is marked disabled when this form already uses it.
                divAttr.Append("<li data-type='" + c.attribute_type + "' class='tbdrag cf-attr-template" + (formCollections.Contains(c.attribute_id) ? " disabled" : "") + "' data-cid='" + c.attribute_id.ToString() + "' title='" + collectionNameHtml + "'><a class='ellipsis'><i class='ef-icon ef-icon-" + c.attribute_type + "'></i>&nbsp;" + collectionNameHtml + "</a></li>");
            }
            var collectionAttrs = cf_bp_collection_attributes.GetProcessCollectionAttributes(this.AppContext, collections);
            // collectionAttrs groups attributes by collection id. Single throws unless exactly one
            // collection matches each key.
            if (collections.Any())
            {
                foreach (var collectionAttribute in collectionAttrs)
                {
                    var collection = collections.Single(c => c.attribute_id == collectionAttribute.Key);
                    StringBuilder collectionHtml = new StringBuilder();
                    // A table collection gets a client template inside a script element with
                    // CDATA. Header cells go into divAttr one per attribute, and body cells build
                    // up in collectionHtml until the table is closed.
                    if (collection.attribute_type == "table")
                    {
                        divAttr.Append("<script class='customtemplates' id='t-table-" + collection.attribute_id.ToString() +
                            "'><![CDATA[" +
                            "<div class=\"cf-section-header\"><h1><%=this.label%></h1></div>" +
                            "<table class='cf-table'><thead><tr><th class='col0'></th>");
                        collectionHtml.Append(
                            "<tbody><tr><td class='col0'>Row 1</td>");
                    }
                    var f0 = cf_fields.GetFirstFieldOfAttribute(this.AppContext, collectionAttribute.Key);
                    if (f0 != null)
                    {
                        QuaraZo.Api.DataContract.Field fs = new QuaraZo.Api.DataContract.Field();
                        fs.GetDataFromDb(f0);
                        var jsonStr = fs.GenerateJsonData();
                        if (!string.IsNullOrEmpty(jsonStr))
                        {
                            script.Append("\"" + collectionAttribute.Key.ToString() + "\": " + jsonStr + ",");
                        }
                    }
                    // Writes the "<id>-in" form-name list and opens the "<id>-f" object that holds
                    // the JSON of each member attribute.
                    script.Append("\"" + collectionAttribute.Key.ToString() + "-in\":" + jsSerilizer.Serialize(cf_bp_collection_attributes.GetFormNameListOfSingleCollection(this.AppContext, collectionAttribute.Key)) + ",\"" + collectionAttribute.Key.ToString() + "-f\":{");

                    foreach (var attribute in collectionAttribute.Value.OrderBy(a => a.attribute_id))
                    {
                        var hasField = false;
                        var field = cf_fields.GetFirstFieldOfAttribute(this.AppContext, attribute.attribute_id);
                        if (field != null)
                        {
                            QuaraZo.Api.DataContract.Field fs = new QuaraZo.Api.DataContract.Field();
                            fs.GetDataFromDb(field);
                            string jsonStr = fs.GenerateJsonData();
                            if (!string.IsNullOrEmpty(jsonStr))
                            {
                                script.Append("\"" + attribute.attribute_id.ToString() + "\":" + jsonStr + ",");
                                hasField = true;
                            }
                        }
                        // When no field exists or its JSON is empty, a stub field carrying only
                        // the type and summary flag is serialized, so every member attribute gets
                        // an entry.
                        if (!hasField)
                        {
                            QuaraZo.Api.DataContract.Field fs = new QuaraZo.Api.DataContract.Field
                            {
                                Type = attribute.attribute_type,
                                IsUserInSummary = attribute.is_user_in_summary > 0,

                            };
                            string jsonStr = fs.GenerateJsonData();
                            script.Append("\"" + attribute.attribute_id.ToString() + "\":" + jsonStr + ",");
                        }
                        // Every attribute in a table adds a header cell. A body cell is added only
                        // for the types handled in the switch below.
                        if (collection.attribute_type == "table")
                        {
                            divAttr.Append(
                                "<th class='form-q' aid='" + attribute.attribute_id.ToString() + "'><label class='cf-col-label'></label></th>");
                            switch (attribute.attribute_type)
                            {
                                case "text":
                                    collectionHtml.Append(
                                        "<td><div class='cf-field'><input type='" + attribute.attribute_type + "' class='cf-xlarge' disabled='disabled' /></div></td>");
                                    break;
                                case "number":
                                    collectionHtml.Append(
                                        "<td><div class='cf-field'><input type='" + attribute.attribute_type + "' class='cf-xlarge' disabled='disabled' /></div></td>");
                                    break;
                                case "email":
                                    collectionHtml.Append(
                                        "<td><div class='cf-field'><input type='" + attribute.attribute_type + "' class='cf-xlarge' disabled='disabled' /></div></td>");
                                    break;
                                case "longtext":
                                    collectionHtml.Append(
                                        "<td><div class='cf-field'><textarea rows='3' class='cf-xlarge' disabled='disabled'></textarea></div></td>");
                                    break;
                                case "doc":
                                    collectionHtml.Append(
                                        "<td><div class='cf-field'><input type='file' multiple='' class='fileuploader cf-xlarge' disabled='disabled'/><table class='files'></table></div></td>");
                                    break;
                                case "radio":
                                case "checkbox":
                                case "select":
                                    collectionHtml.Append(
                                        (attribute.attribute_type == "select") ?
                                        "<td><div class='cf-field'><select class='form-item-field' disabled='disabled'>"
                                        : "<td><div class='cf-field cf-col1'>");
                                    var serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                                    serializer.RegisterConverters(new JavaScriptConverter[] { new WebCommonCtrls.DynamicJsonConverter() });
                                    // Choices come from the field when one exists. Otherwise three
                                    // placeholder choices named from the resource string plus 1, 2
                                    // and 3 are used. Each choice is an object whose keys are the
                                    // labels shown.
                                    dynamic choices = serializer.Deserialize(
                                        field != null ? field.choices : "[{\"" + FormsResource.Properties.Resources.STR_CHOICE + " 1\":\"\"}, {\"" + FormsResource.Properties.Resources.STR_CHOICE + " 2\":\"\"}, {\"" + FormsResource.Properties.Resources.STR_CHOICE + " 3\":\"\"}]",
                                        typeof(object));
                                    foreach (var item in choices)
                                    {
                                        foreach (var kvpair in item.GetDictionary())
                                        {
                                            if (attribute.attribute_type == "select")
                                            {
                                                // The option's value attribute is left empty; only
                                                // the encoded choice label is shown.
                                                collectionHtml.Append("<option value>" + HttpUtility.HtmlEncode(Convert.ToString(kvpair.Key)) + "</option>");
                                            }
                                            else
                                            {
                                                collectionHtml.Append("<span class='choice'><input type='" + attribute.attribute_type + "' class='form-item-field' disabled='disabled' /><label class='form-option-label'>" + HttpUtility.HtmlEncode(Convert.ToString(kvpair.Key)) + "</label></span>");
                                            }
                                        }
                                    }
                                    if (attribute.attribute_type == "select")
                                    {
                                        collectionHtml.Append("</select>");
                                    }
                                    collectionHtml.Append("</div></td>");
                                    break;
                                case "date":
                                    // The installed version is appended as a query string to the
                                    // calendar icon URL.
                                    collectionHtml.Append(
                                        "<td><div class='cf-field'><input type='text' class='calendar hasDatepicker cf-large' size='10' disabled='disabled' /><img height='24' width='24' src='../../img/calendar.png?v=" + QuaraZo.CommonUtils.InstallProperty.CurrentVersion + "' class='ui-datepicker-trigger'></div></td>");
                                    break;
                                case "time":
                                    collectionHtml.Append(
                                        "<td><div class='cf-field'><input type='text' class='hasTimePicker cf-large' size='10' disabled='disabled' /></div></td>");
                                    break;
                                case "currency":
                                    collectionHtml.Append(
                                        "<td><div class='cf-field'><input type='text' class='number currency cf-large' maxlength='4000' pattern='^\\-?[0-9]+(,[0-9]{3})*(\\.[0-9]{2})?$' disabled='disabled' /></div></td>");
                                    break;
                            }
                        }
                    }
                    if (collection.attribute_type == "table")
                    {
                        // Ends the sample row with a delete-action cell and then closes the table
                        // body.
                        collectionHtml.Append("<td class='action'><span class='form-del-field lfi-times'>&times;</span></td></tr></tbody>");
                        divAttr.Append("</tr></thead>" + collectionHtml + "</table><a class='cf-table-add-row form-q'>Add</a>]]></script>");
                    }
                    // Closes this collection's "-f" object and adds the comma that separates it
                    // from the next entry.
                    script.Append("},");
                }
                script.Length--;
            }
            // Closes collectionAttrs, processAttrs and the script element.
            script.Append("}}</script>");
            // Wrapping the markup in MvcHtmlString keeps Razor from encoding it again when it is
            // rendered.
            return MvcHtmlString.Create(divAttr.ToString() + script);
        }

    }
}
