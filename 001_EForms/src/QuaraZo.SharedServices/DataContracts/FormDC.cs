/*
 * Carries a form as data contracts: FormDC holds the whole form, FormSettingsDC its settings and
 * FormDCList a set of forms. Most members set EmitDefaultValue = false, so unset members are left
 * out of the output and a form can be sent with only some of its parts. DeepClone copies a form by
 * a JSON round trip through Newtonsoft.Json.
 */
using Newtonsoft.Json;
using QuaraZo.EntityModels;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A form as the designer reads and saves it: its settings, fields, rules, formulas, lookup rules, theme and
    /// custom script and styles.
    /// </summary>
    [DataContract(Name = "form", Namespace = "")]
    public class FormDC
    {
        /// <summary>
        /// Id is nullable: null leaves the id out of the output, while 0 would still be written.
        /// </summary>
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public int? Id { get; set; }

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "formType", EmitDefaultValue = false)]
        public string FormType { get; set; }

        [DataMember(Name = "formSettings", EmitDefaultValue = false)]
        public FormSettingsDC FormSettings { get; set; }

        [DataMember(Name = "fields", EmitDefaultValue = false)]
        public E_Forms.WebApi.Version1.DataContracts.FieldDCList FieldDCList { get; set; }

        [DataMember(Name = "fieldRules", EmitDefaultValue = false)]
        public E_Forms.WebApi.Version1.DataContracts.FieldRuleDCList FieldRuleDCList { get; set; }

        [DataMember(Name = "formulas", EmitDefaultValue = false)]
        public FormulaDCList FormulaList { get; set; }

        /// <summary>
        /// The global:: prefix starts the lookup at the root namespace; without it,
        /// SharedServices.DataContracts would resolve to QuaraZo.SharedServices.DataContracts, the
        /// enclosing namespace.
        /// </summary>
        [DataMember(Name = "lookupRules", EmitDefaultValue = false)]
        public global::SharedServices.DataContracts.LookupRuleDCList LookUpRulesList { get; set; }

        [DataMember(Name = "theme", EmitDefaultValue = false)]
        public ThemeDC Theme { get; set; }

        [DataMember(Name = "customErrorMsg", EmitDefaultValue = false)]
        public string CustomErrorMsg { get; set; }

        [DataMember(Name = "formCustomCss", EmitDefaultValue = false)]
        public string FormCustomCss { get; set; }

        [DataMember(Name = "formCustomScript", EmitDefaultValue = false)]
        public string FormCustomScript { get; set; }

        /// <summary>
        /// paginationOptions is kept as a plain string, so its content passes through this contract
        /// uninterpreted.
        /// </summary>
        [DataMember(Name = "paginationOptions", EmitDefaultValue = false)]
        public string paginationOptions { get; set; }

        /// <summary>
        /// The contract name updatedAt differs from the property name DateUpdated, so JSON and XML
        /// carry updatedAt.
        /// </summary>
        [DataMember(Name = "updatedAt", EmitDefaultValue = false)]
        public System.DateTime? DateUpdated { get; set; }

        [DataMember(Name = "attributes", EmitDefaultValue = false)]
        public E_Forms.WebApi.Version1.DataContracts.AttributeDCList Attributes { get; set; }

        /// <summary>The file extensions the options block for uploads ("" when blocking is off).</summary>
        [DataMember(Name = "blockedFileExtension", EmitDefaultValue = false)]
        public string BlockedFileExtension { get; set; }

        /// <summary>The file extensions the options allow for uploads ("" when blocking is off).</summary>
        [DataMember(Name = "allowedFileExtension", EmitDefaultValue = false)]
        public string AllowedFileExtension { get; set; }

        /// <summary>The largest upload the options allow (0: no limit).</summary>
        [DataMember(Name = "globalMaxFileSize", EmitDefaultValue = false)]
        public int? GlobalMaxFileSize { get; set; }

        /// <summary>Where the business process keeps its attachments.</summary>
        [DataMember(Name = "fileStorageLocation", EmitDefaultValue = false)]
        public QuaraZo.CommonUtils.Attachments.AttachmentStorageType? FileStorageLocation { get; set; }

        /// <summary>The form as the designer saves it (its JSON).</summary>
        [DataMember(Name = "jsonData", EmitDefaultValue = false)]
        public string JsonData { get; set; }

        /// <summary>A copy of the form that shares nothing with it.</summary>
        public FormDC DeepClone()
        {
            // Serializing and then deserializing builds new objects for the form and for each
            // nested list, so the copy shares no reference with this instance. Because FormDC is a
            // [DataContract], Newtonsoft.Json writes only its [DataMember] members, under their
            // contract names. Any member a nested type does not serialize comes back at its
            // default, and null members skipped by EmitDefaultValue = false also come back null.
            return JsonConvert.DeserializeObject<FormDC>(JsonConvert.SerializeObject(this));
        }
    }

    /// <summary>
    /// A set of forms, serialized as "forms" with one "form" item each.
    /// </summary>
    [CollectionDataContract(Name = "forms", Namespace = "", ItemName = "form")]
    public class FormDCList : BaseModelList<FormDC>
    {
    }

    /// <summary>The settings of a form (cf_forms): title, description, width, labels, save mode, validation level.</summary>
    [DataContract(Name = "formSettings", Namespace = "")]
    public class FormSettingsDC
    {
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "title", EmitDefaultValue = false)]
        public string Title { get; set; }

        [DataMember(Name = "desc", EmitDefaultValue = false)]
        public string Desc { get; set; }

        /// <summary>
        /// FormWidth and LabelWidth are nullable ints, so null omits them while 0 is still written.
        /// </summary>
        [DataMember(Name = "formWidth", EmitDefaultValue = false)]
        public int? FormWidth { get; set; }

        [DataMember(Name = "formSaveMode", EmitDefaultValue = false)]
        public string FormSaveMode { get; set; }

        [DataMember(Name = "labelPos", EmitDefaultValue = false)]
        public string LabelPos { get; set; }

        [DataMember(Name = "labelWidth", EmitDefaultValue = false)]
        public int? LabelWidth { get; set; }

        /// <summary>
        /// ShowHeader and IsResponsive do not set EmitDefaultValue = false, so both are always
        /// written, false included. When either is absent from the input, it reads as false.
        /// </summary>
        [DataMember(Name = "showHeader")]
        public bool ShowHeader { get; set; }

        [DataMember(Name = "isResponsive")]
        public bool IsResponsive { get; set; }

        /// <summary>
        /// ValidationLevel is a nullable enum, so an unset level is left out instead of being
        /// written as the enum's default value.
        /// </summary>
        [DataMember(Name = "validationLevel", EmitDefaultValue = false)]
        public ValidationLevel? ValidationLevel { get; set; }

        [DataMember(Name = "component", EmitDefaultValue = false)]
        public string Component { get; set; }

        [DataMember(Name = "wrapper", EmitDefaultValue = false)]
        public string Wrapper { get; set; }
    }
}
