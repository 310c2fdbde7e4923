using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using QuaraZo.EntityModels;

namespace E_Forms.Models.ViewModels.Form
{
    /// <summary>
    /// Base model of the pages that show a form (new submission, task, print, thank-you, landing page): the form's
    /// layout settings, script, styles, theme and lookup rules read from the database, and the data a user
    /// entered that is kept across a failed submission.
    /// </summary>
    public abstract class _BaseFormModel : BaseViewModel
    {
        private const string UserRetainedDataKey = "UserRetainedData";

        protected _BaseFormModel(UrlHelper urlHelper)
        {
            Url = urlHelper;
        }

        /// <summary>The URL helper of the request the page answers.</summary>
        protected UrlHelper Url { get; private set; }

        public string FormUniqueId { get; set; }

        /// <summary>Whether the page asks the user to sign in (a printed submission opened with its key does not).</summary>
        public bool ReqAuth { get; set; } = true;
        /// <summary>The form's width as a style ("width: 850px;"), empty when the form has none.</summary>
        public string FormWidth { get; set; }
        /// <summary>The form's width in pixels, if it has one.</summary>
        public int? FormWidthRaw { get; set; }
        public bool IsResponsive { get; set; }
        /// <summary>The width of the field labels in percent.</summary>
        public int LabelWidth { get; set; }
        public string FormSaveMode { get; set; }
        /// <summary>Whether the labels stand above the fields.</summary>
        public bool IsTopLable { get; set; }
        public ValidationLevel? ValidationLevel { get; set; }
        public MvcHtmlString FormScript { get; set; }
        public MvcHtmlString FormPreviewCss { get; set; }
        public MvcHtmlString FormCustomCss { get; set; }
        public int? ThemeId { get; set; }
        public MvcHtmlString FormCss { get; set; }
        public MvcHtmlString LookupRule { get; set; }

        /// <summary>The body of the request that opened the form, handed on to the form's script.</summary>
        public string BodyRequestData { get; set; }

        /// <summary>The values a user entered before a submission failed, shown again in the form.</summary>
        public NameValueCollection UserRetainCollection { get; set; }

        /// <summary>Reads the form's settings (<see cref="BaseViewModel.FormId"/>) from the database.</summary>
        protected void PopulateFormValues()
        {
            PopulateFormValues(0);
        }

        /// <summary>
        /// Reads the settings of the form <paramref name="formId"/> (0: <see cref="BaseViewModel.FormId"/>) from the
        /// database, through the model's open context or one of its own.
        /// </summary>
        protected void PopulateFormValues(int formId)
        {
            // Zero or a negative id means the model's own FormId.
            formId = formId > 0 ? formId : FormId;
            // A context the caller opened is reused and left open. A context opened here is
            // disposed, and _DB is reset so later calls do not reach a disposed context.
            if (_DB != null)
            {
                _PopulateFormValues(formId);
                return;
            }
            using (_DB = new LFFormsEntities())
            {
                _PopulateFormValues(formId);
            }
            _DB = null;
        }

        /// <summary>Sets the form's settings from values read before (keyed by the properties' names).</summary>
        protected void PopulateFormValues(Dictionary<string, object> values)
        {
            // Every key must be present and hold the property's type. IsResponsive, LabelWidth and
            // IsTopLable must not be null, or unboxing throws.
            FormUniqueId = (string)values[nameof(FormUniqueId)];
            FormWidth = (string)values[nameof(FormWidth)];
            FormWidthRaw = (int?)values[nameof(FormWidthRaw)];
            IsResponsive = (bool)values[nameof(IsResponsive)];
            LabelWidth = (int)values[nameof(LabelWidth)];
            FormSaveMode = (string)values[nameof(FormSaveMode)];
            IsTopLable = (bool)values[nameof(IsTopLable)];
            ValidationLevel = (ValidationLevel?)values[nameof(ValidationLevel)];
            FormScript = (MvcHtmlString)values[nameof(FormScript)];
            FormPreviewCss = (MvcHtmlString)values[nameof(FormPreviewCss)];
            FormCustomCss = (MvcHtmlString)values[nameof(FormCustomCss)];
            ThemeId = (int?)values[nameof(ThemeId)];
            FormCss = (MvcHtmlString)values[nameof(FormCss)];
            LookupRule = (MvcHtmlString)values[nameof(LookupRule)];
        }

        /// <summary>Reads the form's settings through <see cref="BaseViewModel._DB"/>.</summary>
        protected virtual void _PopulateFormValues(int formId)
        {
            // First throws when no form has that id.
            var form = _DB.cf_forms.First(f => f.form_id == formId);
            FormUniqueId = form.unique_id.ToString();
            FormWidthRaw = form.form_width;
            // A width of 850 gives "width: 850px;", and no width gives an empty string.
            FormWidth = form.form_width != null ? "width: " + form.form_width + "px;" : "";
            IsResponsive = form.IsResponsive;
            FormSaveMode = form.saveMode;
            LabelWidth = form.label_width ?? 20;
            // Any other position, null included, counts as labels beside the fields.
            IsTopLable = form.label_pos == "top";
            ValidationLevel = form.validation_level;
            // With no script or preview style, the result is an empty string rather than an empty
            // tag.
            FormScript = MvcHtmlString.Create(form.form_js == null ? "" : "<script>" + form.form_js + "</script>");
            FormPreviewCss = MvcHtmlString.Create(form.preview_css == null ? "" : "<style>" + form.preview_css + "</style>");
            // Unlike the preview style, the custom style gets no style wrapper here.
            FormCustomCss = MvcHtmlString.Create(form.custom_css ?? "");
            ThemeId = form.theme_id;

            string css = "";
            var theme = form.theme_id == null ? null : _DB.cf_theme.FirstOrDefault(t => t.id == form.theme_id);
            if (theme != null)
            {
                // a theme that shows another theme's look takes that theme's style sheet
                var shown = theme.show == null ? theme : _DB.cf_theme.FirstOrDefault(t => t.id == theme.show);
                // Only one step is followed. If the shown theme is missing, the form gets no
                // style.
                css = shown == null ? "" : shown.css;
            }
            if (!string.IsNullOrEmpty(css))
            {
                // Rewrites url(~…) against the application path: under "/forms/", url(~/img/a.png)
                // becomes url(/forms/img/a.png); at the root "/", it becomes url(/img/a.png). A
                // quoted url("~…") does not match. This needs a current HTTP request.
                string applicationPath = System.Web.HttpContext.Current.Request.ApplicationPath.TrimEnd('/');
                css = Regex.Replace(css, @"url\((?=~).*?(?=\))", match => "url(" + applicationPath + match.Value.Substring(5));
            }
            FormCss = MvcHtmlString.Create(string.IsNullOrEmpty(css) ? "" : "<style>" + css + "</style>");

            LookupRule = new E_Forms.Classes.LookupServiceProvider(formId, _DB).LoadLookupRule(-1);
        }

        /// <summary>
        /// The values a user entered in this form before its submission failed (kept by FormController's
        /// RetainSubmission), if the kept values are of this form, task or submission; otherwise null.
        /// </summary>
        protected NameValueCollection RetrieveUserRetainedData(TempDataDictionary tempData, int formId, int stepId, string routingResumeId, int submissionId)
        {
            // Missing temp data, or a kept value that is not a NameValueCollection, gives null.
            var retained = tempData == null ? null : tempData[UserRetainedDataKey] as NameValueCollection;
            if (retained == null)
            {
                return null;
            }

            // A task matches on its routing resume id, compared ignoring case.
            bool sameTask = !string.IsNullOrEmpty(routingResumeId)
                && string.Equals(retained["routingResumeId"], routingResumeId, StringComparison.OrdinalIgnoreCase);
            int retainedFormId, retainedSubmissionId, retainedStepId;
            // An unreadable kept submission id counts as 0, so it matches a new submission (0).
            int.TryParse(retained["submissionId"], out retainedSubmissionId);
            // A form matches only without a routing resume id. The step is checked only when the
            // kept step id is readable and stepId is not 0.
            bool sameForm = string.IsNullOrEmpty(routingResumeId)
                && int.TryParse(retained["formid"], out retainedFormId) && retainedFormId == formId
                && retainedSubmissionId == submissionId
                && (!int.TryParse(retained["stepid"], out retainedStepId) || stepId == 0 || retainedStepId == stepId);
            if (!sameTask && !sameForm)
            {
                return null;
            }

            // The kept values are taken out once they are handed to this page.
            tempData.Remove(UserRetainedDataKey);
            return retained;
        }
    }
}
