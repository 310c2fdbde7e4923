/*
 * Maps a form between its API data contract and the cf_forms database rows, and builds the public
 * link and embed script for it. Reads go through GetDataFromDb, which loads a cf_forms row, copies
 * all columns or only the requested ones in GetMetadataFromDb, and then adds the publish data when
 * a WCF web request supplies a base address. Writes go through WriteDataToDb, which copies scalar
 * values onto a cf_forms entity and, when cascading, also builds theme, field, dataset, rule and
 * lookup-rule rows. Selected-element reads depend on the FormOptions object that the constructor
 * stores in parameterOptions.
 */
namespace QuaraZo.Api.DataContract
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using System.Net;
    using System.Runtime.Serialization;
    using System.Web;
    using System.Web.Routing;
    using System.Web.Hosting;

    using QuaraZo.EntityModels;
    using QuaraZo.Api.InternalObject;
    using QuaraZo.CommonUtils;

    using QuaraZo.Api.Models.ParameterOptions;
    using FormsResource.Properties;
    using QuaraZo.Api.DataContract.Status;
    using E_Forms.Infrastructure.Security;
    using E_Forms.Infrastructure;

    [DataContract(Name = "form", Namespace = "")]
    public partial class Form : BaseModel
    {
        public Form()
        {
            // GetDataFromDb casts parameterOptions to FormOptions, so every Form must start with
            // this object for selected-element reads to work.
            parameterOptions = new FormOptions();
        }

        public Form(int formId)
            : this()
        {
            // Chains to the parameterless constructor first, so the FormOptions object exists
            // before the id is set.
            this.FormId = formId;
        }

        /// <summary>
        /// With EmitDefaultValue false, members holding their default (0, null or false) are left
        /// out of the serialized output, so a FormId of 0 or an IsPublic of false never appears in
        /// a response.
        /// </summary>
        [DataMember(Order = 0, Name = "formId", EmitDefaultValue = false)]
        public int FormId { get; set; }
        [DataMember(Order = 1, Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }
        [DataMember(Order = 2, Name = "description", EmitDefaultValue = false)]
        public string Description { get; set; }
        [DataMember(Order = 3, Name = "title", EmitDefaultValue = false)]
        public string Title { get; set; }
        [DataMember(Order = 4, Name = "tags", EmitDefaultValue = false)]
        public string Tags { get; set; }
        [DataMember(Order = 5, Name = "createdby", EmitDefaultValue = false)]
        public string CreatedBy { get; set; }
        [DataMember(Order = 6, Name = "dateCreated", EmitDefaultValue = false)]
        public DateTime? DateCreated { get; set; }
        [DataMember(Order = 7, Name = "updatedby", EmitDefaultValue = false)]
        public string UpdatedBy { get; set; }
        [DataMember(Order = 8, Name = "dateUpdated", EmitDefaultValue = false)]
        public DateTime? DateUpdated { get; set; }
        [DataMember(Order = 9, Name = "isPublic", EmitDefaultValue = false)]
        public bool IsPublic { get; set; }
        [DataMember(Order = 10, Name = "autoIndex", EmitDefaultValue = false)]
        public int? AutoIndex { get; set; }
        [DataMember(Order = 13, Name = "jsondata", EmitDefaultValue = false)]
        public string JsonData { get; set; }
        [DataMember(Order = 14, Name = "formwidth", EmitDefaultValue = false)]
        public int? FormWidth { get; set; }
        [DataMember(Order = 15, Name = "labelWidth", EmitDefaultValue = false)]
        public int? LabelWidth { get; set; }

        /// <summary>
        /// Backing field for LabelPosition; it stays null only until the setter runs, because the
        /// setter never stores null.
        /// </summary>
        private string labelPosition;        
        private string thankyouOption;
        [DataMember(Order = 16, Name = "labelPos", EmitDefaultValue = false)]
        public string LabelPosition { 
            // Reads return null only when nothing was ever assigned; any stored value other than
            // "left", "top" or "right" reads back as "left".
            get {
                if (labelPosition == null)
                    return null;
                
                if (!(labelPosition == "left" || labelPosition == "top" || labelPosition == "right")) {
                    return "left";
                }

                return labelPosition;
            }
            set 
            {
                // Null or any other value outside the three positions is stored as "left", so
                // assigning null does not clear the property.
                if (!(value == "left" || value == "top" || value == "right")) {
                    this.labelPosition = "left";
                } else {
                    this.labelPosition = value;
                }
            }
        
        }
        
        [DataMember(Order = 17, Name = "themeid", EmitDefaultValue = false)]
        public int? ThemeId { get; set; }
        [DataMember(Order = 18, Name = "previewthemeid", EmitDefaultValue = false)]
        public int? PreviewThemeId { get; set; }
        [DataMember(Order = 19, Name = "previewlogo", EmitDefaultValue = false)]
        public string PreviewLogo { get; set; }
        [DataMember(Order = 20, Name = "previewcss", EmitDefaultValue = false)]
        public string PreviewCss { get; set; }
        [DataMember(Order = 21, Name = "customcss", EmitDefaultValue = false)]
        public string CustomCss { get; set; }
        [DataMember(Order = 22, Name = "formjs", EmitDefaultValue = false)]
        public string Formjs { get; set; }
        [DataMember(Order = 24, Name = "emailNotif", EmitDefaultValue = false)]
        public bool EmailNotif { get; set; }
        [DataMember(Order = 25, Name = "emailAdd", EmitDefaultValue = false)]
        public string EmailAdd { get; set; }
        [DataMember(Order = 26, Name = "emailText", EmitDefaultValue = false)]
        public string EmailText { get; set; }        
        [DataMember(Order = 28, Name = "isShowHeader", EmitDefaultValue = false)]
        public bool IsShowHeader { get; set; }
        [DataMember(Order = 30, Name = "friendlyName", EmitDefaultValue = false)]
        public string FriendlyName { get; set; }
        [DataMember(Order = 31, Name = "isTriggerForm", EmitDefaultValue = false)]
        public bool IsTriggerForm { get; set; }
        [DataMember(Order = 32, Name = "processToTrigger", EmitDefaultValue = false)]
        public int? ProcessToTrigger { get; set; }
        
        [DataMember(Order = 33, Name = "url", EmitDefaultValue = false)]
        public string Url { get; set; }
        [DataMember(Order = 34, Name = "embedCode", EmitDefaultValue = false)]
        public string EmbedCode { get; set; }        
        [DataMember(Order = 35, Name = "fields", EmitDefaultValue = false)]
        public FieldList Fields { get; set; }
        [DataMember(Order = 36, Name = "theme", EmitDefaultValue = false)]
        public Theme Theme { get; set; }
        [DataMember(Order = 37, Name = "ruleList", EmitDefaultValue = false)]
        public RuleList RuleList { get; set; }
        [DataMember(Order = 38, Name = "lookupRuleList", EmitDefaultValue = false)]
        public LookupRuleList LookupRuleList { get; set; }
        [DataMember(Order = 42, Name = "formType", EmitDefaultValue = false)]
        public FormType FormType { get; set; }
        [DataMember(Order = 43, Name = "component", EmitDefaultValue = false)]
        public string Component { get; set; }

        private RequestContext RequestContext { get; set; }

        /// <summary>
        /// Copies this form's values onto the given entity; with cascade false only the scalar
        /// columns are set, while cascade true also builds child rows. ListDatasets maps field
        /// attribute ids (or "id_datasetName" keys for dataset groups) to dataset rows, and
        /// Warnings, when given, collects messages about lookup rules that could not be copied.
        /// </summary>
        public void WriteDataToDb(cf_forms cf_form, bool cascade = false, Dictionary<string, cf_bp_dataset> ListDatasets = null, Dictionary<string, string> Warnings = null, bool LookupRequireSysAdmin = true)
        {

            cf_form.name = Name;
            cf_form.description = Description;
            cf_form.title = Title;
            cf_form.tags = Tags;
            cf_form.created_by = CreatedBy;
            // When no creation date is supplied, the current UTC time is stored with its kind
            // cleared to Unspecified.
            cf_form.date_created = DateCreated ?? DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);
            cf_form.update_by = UpdatedBy;
            cf_form.date_updated = DateUpdated;
            cf_form.IsPublic = IsPublic;
            cf_form.auto_index = AutoIndex;
            cf_form.json_data = JsonData;
            cf_form.form_width = FormWidth;
            cf_form.label_width = LabelWidth;
            cf_form.label_pos = LabelPosition;
            cf_form.theme_id = ThemeId;
            cf_form.preview_theme_id = PreviewThemeId;
            cf_form.preview_logo = PreviewLogo;
            cf_form.preview_css = PreviewCss;
            cf_form.custom_css = CustomCss;
            cf_form.form_js = Formjs;
            cf_form.IsEmailNotifySet = EmailNotif;
            cf_form.email_add = EmailAdd;
            cf_form.email_txt = EmailText;
            cf_form.IsHeaderShown = IsShowHeader;
            cf_form.friendly_name = FriendlyName;
            cf_form.IsTriggerForm = IsTriggerForm;

            if (cascade)
            {
                bool LookupRuleDropped = false;
                Dictionary<int, cf_lookup_rules> LkupRuleMapping = null;
                // Lookup rules are copied only if the check is switched off or the current user
                // holds the SYSTEM_ADMIN role; otherwise every lookup rule is dropped and only a
                // warning flag is raised.
                if (LookupRequireSysAdmin && !LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, QuaraZo.CommonUtils.FormsBusinessProcessRole.SYSTEM_ADMIN, -1))
                {
                    if (LookupRuleList.Count > 0)
                        LookupRuleDropped = true;
                }else
                {
                    foreach (var rule in LookupRuleList)
                    {
                        cf_lookup_rules cf_rule = new cf_lookup_rules();
                        
                        cf_rule.created_by = CreatedBy;
                        cf_rule.date_created = DateCreated;

                        // Each rule's external database is resolved to a datasource in the current
                        // context; a rule whose datasource cannot be found is skipped and counts
                        // as dropped.
                        cf_external_datasources eds = rule.ExternalDatabase.GetExternalDatasource(FormsAppContext.Current);

                        if (eds == null)
                        {
                            LookupRuleDropped = true;
                        }else
                        {
                            cf_rule.external_datasource_id = eds.datasource_id;

                            // The mapping is created lazily, so it stays null when no rule was
                            // kept, and that null is what each field receives.
                            if (LkupRuleMapping == null)
                                LkupRuleMapping = new Dictionary<int, cf_lookup_rules>();

                            // Keyed by the rule's own id so fields can find the new row for the
                            // rule they reference; Dictionary.Add throws if two rules share an id.
                            LkupRuleMapping.Add(rule.LookupRuleID, cf_rule);
                        }
                    }
                }
                               
                // The warning is written by key, so several dropped rules produce a single entry,
                // and nothing is recorded when no Warnings dictionary is passed.
                if (LookupRuleDropped && Warnings != null)
                {
                    Warnings["WRN_SOMELOOKUPRULESNOTCOPIED"] = Resources.WRN_SOMELOOKUPRULESNOTCOPIED;
                }

                // Shared counter for rule numbers across all fields: with two rules on the first
                // field and one on the second, they get RuleNo 0, 1 and 2.
                int index = 0;
                if (this.Theme.ID != 0)
                {
                    //Theme is a lookup table.
                    cf_form.cf_theme = new cf_theme();
                    this.Theme.WriteDataToDb(cf_form.cf_theme);
                }

                foreach (Field f in this.Fields)
                {
                    cf_fields cf_field = new cf_fields();
                    // The new field row joins the form's collection before it is filled in.
                    cf_form.cf_fields.Add(cf_field);

                    if (ListDatasets != null)
                    {
                        // A dataset-group field can match several keys of the form
                        // "attributeId_datasetName"; because of the ??, the first key found in
                        // DatasetItems order wins. For attribute 7 with items a and b, where both
                        // "7_a" and "7_b" exist, "7_a" is kept.
                        if (DatasetGroup.IsDatasetGroup(f.Type))
                        {
                            foreach (string datasetName in DatasetGroup.DatasetItems(f.Type))
                            {
                                if (ListDatasets.ContainsKey(f.AttributeId.ToString() + "_" + datasetName)){
                                    cf_field.cf_bp_dataset = cf_field.cf_bp_dataset ?? ListDatasets[f.AttributeId.ToString() + "_" + datasetName];
                                }
                            }
                        }
                        else
                        {
                            // Plain fields are looked up by their attribute id alone, and a field
                            // with no entry keeps no dataset.
                            if (ListDatasets.ContainsKey(f.AttributeId.ToString()))
                            {
                                cf_field.cf_bp_dataset = ListDatasets[f.AttributeId.ToString()];
                            }
                        }
                    }

                    // The lookup-rule mapping lets the field link its column mappings to the newly
                    // built lookup-rule rows; it may be null.
                    f.WriteDataToDb(cf_field, LkupRuleMapping);

                    // Only rules targeting this field are written, in their list order, so a rule
                    // whose target matches no field is never written.
                    var ruleList = this.RuleList.FindAll(i => i.TargetFieldId == f.FieldId);
                    foreach (Rule r in ruleList)
                    {
                        r.RuleNo = index++;
                        r.CreateDataInDb(cf_form);
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a new form row holding only the scalar values, since cascade is false, and then
        /// copies back the database-generated form_id.
        /// </summary>
        public void CreateDataInDb()
        {
            // The context is also stored in the inherited _DB member for the length of the using
            // block.
            using (var db = _DB = new FormsEntities())
            {
                var form = new cf_forms();

                this.WriteDataToDb(
                    form,
                    false
                );
    
                db.cf_forms.Add(form);
                db.SaveChanges();
                // form_id holds the new key only after SaveChanges has run.
                this.FormId = form.form_id;
            }
        }

        /// <summary>
        /// Loads the form row whose form_id equals FormId and fills this object from it, including
        /// fields and rules when GetFieldList is true.
        /// </summary>
        public void GetDataFromDb(bool GetFieldList = false)
        {
            using (var db = _DB = new FormsEntities())
            {
                // SingleOrDefault yields null when no row matches and throws if more than one
                // does.
                var cf_form = db.cf_forms.Where(f => f.form_id == FormId).SingleOrDefault();
                if (cf_form != null)
                {
                    // Called inside the using block, so the row's related theme, fields and rules
                    // are read while the context is still open.
                    this.GetDataFromDb(cf_form, GetFieldList);
                }
                else
                {
                    // A missing form becomes an HTTP 404 fault carrying an ApiException with the
                    // id in its message.
                    throw new WebFaultException<ApiException>(new ApiException(string.Format("Form {0} Not Found", FormId), (int)HttpStatusCode.NotFound)
                        , HttpStatusCode.NotFound);
                }
            }
        }
    
        /// <summary>
        /// Fills this object from an already loaded row, honouring any selected elements in the
        /// options, and adds the publish data when a base address is available.
        /// </summary>
        public void GetDataFromDb(cf_forms cf_form, bool GetFieldList = false)
        {
            string baseAddress = null;
            // Outside a WCF web operation there is no request to take the scheme, host and
            // application path from, so Url and EmbedCode are left as they are.
            if (WebOperationContext.Current != null)
            {
                var requestUri = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri;
                // Joins the request's scheme, authority (host and any non-default port) and the
                // application's virtual path into the prefix used for the Url and EmbedCode.
                baseAddress = requestUri.Scheme + "://" + requestUri.Authority + HostingEnvironment.ApplicationVirtualPath;
            }

            // A non-empty ElementsSelected array switches to partial loading; a null or empty
            // array falls through to the full load below.
            if (this.HasParameterOptions) {
                FormOptions formParam = parameterOptions as FormOptions;

                if (formParam.ElementsSelected != null && formParam.ElementsSelected.Length > 0) {
                    //If asked to retrieve concrete elements, need to call different methods
                    GetMetadataFromDb(cf_form, formParam.ElementsSelected, GetFieldList);
                    if (baseAddress != null)
                        GetPartialPublishData(baseAddress, formParam.ElementsSelected);
                    // Returning here keeps the full publish data below from overwriting the
                    // partial result.
                    return;
                }                    
            }

            //If asked for all elements
            GetMetadataFromDb(cf_form, null, GetFieldList);

            if (baseAddress != null)
                GetAllPublishData(baseAddress);            
            
        }

        /// <summary>
        /// When elementsSelected is null every column is copied; otherwise each property is copied
        /// only if PropertyHelper reports it as selected, and any unselected one is reset to its
        /// default (0, null or false).
        /// </summary>
        public void GetMetadataFromDb(cf_forms cf_form, string[] elementsSelected, bool GetFieldList = false)
        {
            string[] e = elementsSelected;

            this.FormId         = (e != null) ? (PropertyHelper.IsSelected<Form, int>(this, f => f.FormId, e))? cf_form.form_id : 0 : cf_form.form_id; 

            this.Name           = (e != null) ? (PropertyHelper.IsSelected<Form, string>(this, f => f.Name, elementsSelected)) ? cf_form.name : null : cf_form.name; ;
            this.Description    = (e != null) ? (PropertyHelper.IsSelected<Form, string>(this, f => f.Description, elementsSelected)) ? cf_form.description : null : cf_form.description; ;
            this.Title          = (e != null) ? (PropertyHelper.IsSelected<Form, string>(this, f => f.Title, elementsSelected)) ? cf_form.title : null : cf_form.title; ;
            this.Tags           = (e != null) ? (PropertyHelper.IsSelected<Form, string>(this, f => f.Tags, elementsSelected)) ? cf_form.tags : null : cf_form.tags; ;
            this.CreatedBy      = (e != null) ? (PropertyHelper.IsSelected<Form, string>(this, f => f.CreatedBy, elementsSelected)) ? cf_form.created_by : null : cf_form.created_by; ;
            this.DateCreated    = (e != null) ? (PropertyHelper.IsSelected<Form, DateTime?>(this, f => f.DateCreated, elementsSelected)) ? cf_form.date_created : default(DateTime?): cf_form.date_created; ;
            this.UpdatedBy      = (e != null) ? (PropertyHelper.IsSelected<Form, string>(this, f => f.UpdatedBy, elementsSelected)) ? cf_form.update_by : null : cf_form.update_by; ;
            this.DateUpdated    = (e != null) ? (PropertyHelper.IsSelected<Form, DateTime?>(this, f => f.DateUpdated, elementsSelected)) ? cf_form.date_updated : default(DateTime?): cf_form.date_updated; ;
            this.IsPublic       = (e != null) ? (PropertyHelper.IsSelected<Form, Boolean>(this, f => f.IsPublic, elementsSelected)) ? cf_form.IsPublic : false : cf_form.IsPublic; ;
            this.AutoIndex      = (e != null) ? (PropertyHelper.IsSelected<Form, int?>(this, f => f.AutoIndex, elementsSelected)) ? cf_form.auto_index : default(int?): cf_form.auto_index; ;
            this.JsonData       = (e != null) ? (PropertyHelper.IsSelected<Form, string>(this, f => f.JsonData, elementsSelected)) ? cf_form.json_data : null : cf_form.json_data; ;
            this.FormWidth      = (e != null) ? (PropertyHelper.IsSelected<Form, int?>(this, f => f.FormWidth, elementsSelected)) ? cf_form.form_width : default(int?): cf_form.form_width; ;
            this.LabelWidth     = (e != null) ? (PropertyHelper.IsSelected<Form, int?>(this, f => f.LabelWidth, elementsSelected)) ? cf_form.label_width : default(int?): cf_form.label_width; ;
            // Goes through the LabelPosition setter, so a null, unknown or unselected value ends
            // up as "left".
            this.LabelPosition  = (e != null) ? (PropertyHelper.IsSelected<Form, string>(this, f => f.LabelPosition, elementsSelected)) ? cf_form.label_pos : null : cf_form.label_pos; ;
            this.ThemeId        = (e != null) ? (PropertyHelper.IsSelected<Form, int?>(this, f => f.ThemeId, elementsSelected)) ? cf_form.theme_id : default(int?): cf_form.theme_id; ;
            this.PreviewThemeId = (e != null) ? (PropertyHelper.IsSelected<Form, int?>(this, f => f.PreviewThemeId, elementsSelected)) ? cf_form.preview_theme_id : default(int?): cf_form.preview_theme_id; ;
            this.PreviewLogo    = (e != null) ? (PropertyHelper.IsSelected<Form, string>(this, f => f.PreviewLogo, elementsSelected)) ? cf_form.preview_logo : null : cf_form.preview_logo; ;
            this.PreviewCss     = (e != null) ? (PropertyHelper.IsSelected<Form, string>(this, f => f.PreviewCss, elementsSelected)) ? cf_form.preview_css : null : cf_form.preview_css; ;
            this.CustomCss      = (e != null) ? (PropertyHelper.IsSelected<Form, string>(this, f => f.CustomCss, elementsSelected)) ? cf_form.custom_css : null : cf_form.custom_css; ;
            this.Formjs         = (e != null) ? (PropertyHelper.IsSelected<Form, string>(this, f => f.Formjs, elementsSelected)) ? cf_form.form_js : null : cf_form.form_js; ;
            this.EmailNotif     = (e != null) ? (PropertyHelper.IsSelected<Form, Boolean>(this, f => f.EmailNotif, elementsSelected)) ? cf_form.IsEmailNotifySet : false : cf_form.IsEmailNotifySet; ;
            this.EmailAdd       = (e != null) ? (PropertyHelper.IsSelected<Form, string>(this, f => f.EmailAdd, elementsSelected)) ? cf_form.email_add : null : cf_form.email_add; ;
            this.EmailText      = (e != null) ? (PropertyHelper.IsSelected<Form, string>(this, f => f.EmailText, elementsSelected)) ? cf_form.email_txt : null : cf_form.email_txt; ;
            this.IsShowHeader   = (e != null) ? (PropertyHelper.IsSelected<Form, Boolean>(this, f => f.IsShowHeader, elementsSelected)) ? cf_form.IsHeaderShown : false : cf_form.IsHeaderShown; ;
            this.FriendlyName   = (e != null) ? (PropertyHelper.IsSelected<Form, string>(this, f => f.FriendlyName, elementsSelected)) ? cf_form.friendly_name : null : cf_form.friendly_name; ;
            this.IsTriggerForm  = (e != null) ? (PropertyHelper.IsSelected<Form, Boolean>(this, f => f.IsTriggerForm, elementsSelected)) ? cf_form.IsTriggerForm : false : cf_form.IsTriggerForm; ;
            
            // FormType, Component and Theme are always copied, whatever elements were selected.
            this.FormType = cf_form.form_type;
            this.Component = cf_form.component;
            Theme t = new Theme();
            t.GetDataFromDb(cf_form.cf_theme);
            this.Theme = t;
            
            if (GetFieldList)
            {
                // Collects lookup rules from every field's column mappings; writing by key means a
                // rule shared by several mappings is kept once.
                Dictionary<int, cf_lookup_rules> LkupRules = new Dictionary<int, cf_lookup_rules>();

                this.Fields = new FieldList();
                foreach (var cf_field in cf_form.cf_fields.ToList())
                {
                    foreach (var cf_mapping in cf_field.cf_field_column_mapping.ToList())
                    {
                        LkupRules[cf_mapping.cf_lookup_rules.lookup_rule_id] = cf_mapping.cf_lookup_rules;
                    }

                    Field f = new Field();
                    f.GetDataFromDb(cf_field);
                    this.Fields.Add(f);
                }

                // Lookup rules are added in the dictionary's enumeration order, not in field
                // order.
                this.LookupRuleList = new LookupRuleList();

                foreach (KeyValuePair<int, cf_lookup_rules> kvp in LkupRules)
                {
                    var cf_rule = kvp.Value;
                    
                    LookupRule rule = new LookupRule();
                    rule.GetDataFromDb(cf_rule);

                    this.LookupRuleList.Add(rule);                        
                }
                

                this.RuleList = new RuleList();
                Rule prev = null;
                int prevNum = -1;
                //get rules
                foreach (var cf_rule in cf_form.cf_rules.OrderBy(o => o.category).ThenBy(o => o.num).ThenBy(o => o.position).ToList())
                {
                    // A new Rule starts whenever num differs from the previous row's; the finished
                    // one is added to the list only at that point.
                    if (prevNum != cf_rule.num)
                    {
                        if (prev != null)
                            this.RuleList.Add(prev);

                        prev = new Rule();
                    }

                    // The same Rule object receives each row of its group in position order.
                    prev.GetDataFromDb(cf_rule);

                    prevNum = cf_rule.num;
                }

                if (prev != null) //add the last rule (not reached in the loop)
                    this.RuleList.Add(prev);
            }
        }

        /// <summary>
        /// Builds two script tags: one loading forms-embed.js from urlPrefix, and one creating a
        /// QuaraZo.Form whose options name the object as bpid when UseBP is true, or as formid
        /// otherwise. The help resource text is placed inside a JavaScript comment in the
        /// constructor call.
        /// </summary>
        public static string GetEmbeddedCode(string Objectid, string urlPrefix, bool UseBP)
        {
            string js_link = @"<script type=""text/javascript"" src='" + urlPrefix + @"/js/forms-embed.js'></script>";
            // For Objectid "12" and UseBP false, the options object reads {formid: '12',
            // host:'<urlPrefix>'}; the values are joined in as given.
            string js = @"<script type=""text/javascript"">lfembed = new QuaraZo.Form(null /*" + Resources.STR_HELP_SCRIPT
                + "*/," + "{" + ((UseBP)?"bpid":"formid") + @": '" + Objectid + @"', host:'" + urlPrefix + @"'}).getFrm();</script>";

            return js_link + js;
        }

        /// <summary>
        /// Sets both publish members unconditionally; the embed code always uses the formid option,
        /// never bpid.
        /// </summary>
        public void GetAllPublishData(string urlPrefix)
        {
            // For FormId 42 the Url is urlPrefix followed by "/form/new/42".
            this.Url = urlPrefix + "/form/new/" + this.FormId;
            this.EmbedCode = GetEmbeddedCode(this.FormId.ToString(), urlPrefix, false);
        }

        /// <summary>
        /// Same values as GetAllPublishData, but each one is set only if it appears among the
        /// selected elements and is null otherwise.
        /// </summary>
        public void GetPartialPublishData(string urlPrefix, string[] elementsSelected)
        {
            string[] e = elementsSelected;

            this.Url        = (PropertyHelper.IsSelected<Form, string>(this, f => f.Url, e)) ? urlPrefix + "/form/new/" + this.FormId : null;
            this.EmbedCode  = (PropertyHelper.IsSelected<Form, string>(this, f => f.EmbedCode, e)) ? GetEmbeddedCode(this.FormId.ToString(), urlPrefix, false) : null;            
        }

        /// <summary>
        /// Returns every form as a lightweight Form carrying only its id and name; the state of
        /// this instance is not used.
        /// </summary>
        public List<Form> GetFormIdList()
        {
            using (var db = _DB = new FormsEntities())
            {
                // The projection runs in the database query, so only the two columns are loaded,
                // and ToList runs it before the context is disposed.
                return db.cf_forms.Select(f => new Form { FormId = f.form_id, Name = f.name }).ToList();
            }
        }

        /// <summary>
        /// Sets FormId to the form linked to the given form submission through its step-to-form
        /// mapping, or 0 when no such submission exists.
        /// </summary>
        public void GetFormIdBySubmissionId(int submissionId)
        {
            using (var db = _DB = new FormsEntities())
            {
                // OfType keeps only cf_form_submissions rows, so submissions of other kinds never
                // match the id.
                var formIdQuery = db.cf_submissions
                    .OfType<cf_form_submissions>()
                    .Where(s => s.submission_id == submissionId)
                    .Select(s => s.cf_bp_step_form_mapping.form_id);
                // A missing submission, or a mapping with no form id, gives null here, which
                // becomes 0.
                this.FormId = formIdQuery.FirstOrDefault() ?? 0;
            }
        }
    }
}
