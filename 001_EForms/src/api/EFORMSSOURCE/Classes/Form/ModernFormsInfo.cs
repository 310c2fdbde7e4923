using System.Collections.Generic;
using QuaraZo.Api.DataContract;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using WebCommonCtrls;

namespace E_Forms.Classes
{
    /// <summary>What the modern form renderer loads for one form page: the fields' values, tokens, formulas, theme, buttons, draft, payment and step.</summary>
    public class ModernFormsInfo
    {
        public int Id { get; set; }
        public string UniqId { get; set; }
        /// <summary>Each field's value by "Field{id}" ("Field{id}({row})" in tables and collections).</summary>
        public Dictionary<string, FieldDataElement> FieldData { get; set; }
        public Dictionary<string, string> TokenData { get; set; }
        public FormulaList FormulaData { get; set; }
        public DraftInfo DraftInfo { get; set; }
        /// <summary>The values a new row of a table or collection starts with.</summary>
        public Dictionary<string, FieldDataElement> RepeatableTemplateDefaultData { get; set; }
        public Dictionary<string, string> RepeatableReadOnlyFieldsSetting { get; set; }
        public ThemeDC FormTheme { get; set; }
        public string FormCustomScript { get; set; }
        public bool IsRecaptchaEnabled { get; set; }
        public string RecaptchaSiteKey { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsLocked { get; set; }
        public bool IsProcessEnabled { get; set; }
        public bool IsDraft { get; set; }
        public bool IsDraftAllowed { get; set; }
        public bool EnableConfirmEmailForPublicDraft { get; set; }
        public bool AllowSaveDraftBtnForTaskReview { get; set; }
        public bool EnableActionButtons { get; set; }
        public List<ActionButton> ActionButtons { get; set; }
        public bool EnableComment { get; set; }
        public string Comment { get; set; }
        public Dictionary<string, string> ReadOnlyRepeatableElementDefaultData { get; set; }
        public Dictionary<string, string> ReadOnlyFieldsTrace { get; set; }
        /// <summary>The read-only fields (a serialized ReadOnlyFormFieldSet), which the submission checks.</summary>
        public string ListReadOnlyFields { get; set; }
        /// <summary>How many rows each table or collection field has in the submitted data, by field id.</summary>
        public Dictionary<int, int> BackendRowCountFromXML { get; set; }
        public int? SubmissionId { get; set; }
        public bool PublicUserDownloadEnabled { get; set; }
        public bool HideDownloadUrl { get; set; }
        public string BlockedFileExtension { get; set; }
        public string GlobalAllowedFileExtension { get; set; }
        public int GlobalMaxFileSize { get; set; }
        public bool IsPaymentEnabled { get; set; }
        public PaymentGateway PaymentGatewayType { get; set; }
        public AuthorizeNetPaymentBuildInfo AuthorizePaymentInfo { get; set; }
        public BraintreePaymentBuildInfo BrainTreePaymentInfo { get; set; }
        public ModernFormStepInfo StepInfo { get; set; }
        /// <summary>The process shown around a preview (external page) of the form.</summary>
        public BusinessProcessDC ProcessInfo { get; set; }
        /// <summary>The payment each step of the previewed process collects, by step id.</summary>
        public Dictionary<int, PaymentBuildInfo> StepPaymentInfo { get; set; }
    }

    /// <summary>A field's value on the modern form.</summary>
    public class FieldDataElement
    {
        public string Data { get; set; }
        /// <summary>Where the value comes from: the ValueOrigin's character.</summary>
        public string DataType { get; set; }
        public bool IsReadOnly { get; set; }
        /// <summary>The field's choices (JSON) where they differ from the designed ones.</summary>
        public string Choices { get; set; }
        /// <summary>The lookup row the value was populated from (draft's extended properties).</summary>
        public string LookupPopulatedIndex { get; set; }
    }

    /// <summary>The step (and its stage) the form is shown at.</summary>
    public class ModernFormStepInfo
    {
        public int StepId { get; set; }
        public string StepName { get; set; }
        public int StageId { get; set; }
        public string StageName { get; set; }
    }

    /// <summary>The name and e-mail address a draft is saved under.</summary>
    public class DraftInfo
    {
        public string DraftName { get; set; }
        public string DraftEmail { get; set; }
    }
}
