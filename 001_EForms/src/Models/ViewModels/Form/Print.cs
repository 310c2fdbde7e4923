/*
 * Builds the model behind a printed form. The constructor records the instance, submission, step
 * and session identifiers and loads the form's display settings. PopulateForm then decides which
 * step and which XML data to show, and passes a Print-mode FormSetting to FormGenerator.
 * _PopulateFormValues turns the form row into width, label, validation, script and CSS values,
 * taking CSS from the form's theme and wrapping it in an all-media style block. Alert, prompt and
 * confirm calls in the form's custom script are commented out, so printing is not stopped by a
 * dialog.
 */
using E_Forms.Classes;
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.FormulaParser;
using QuaraZo.Routing;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Xml;
using WebCommonCtrls.XML_Extensions;

namespace E_Forms.Models.ViewModels.Form
{
    /// <summary>
    /// model use for print view
    /// </summary>
    public class Print : _BaseFormModel
    {
        /// <summary>
        /// Each pattern matches the function name and then a balanced argument list. The DEPTH
        /// balancing group counts nested parentheses, and the final conditional fails while any
        /// stay open. So in alert(f(x)) the whole call is matched, not just alert(f(x).
        /// </summary>
        private static readonly string[] BlockJsPatterns =
        {
            // alert( ... )  
            @"alert\s*\((?>\((?<DEPTH>)|\)(?<-DEPTH>)|[^()]+)*\)(?(DEPTH)(?!))",
            // prompt( ...)
            @"prompt\s*\((?>\((?<DEPTH>)|\)(?<-DEPTH>)|[^()]+)*\)(?(DEPTH)(?!))",
            // confirm( ...)
            @"confirm\s*\((?>\((?<DEPTH>)|\)(?<-DEPTH>)|[^()]+)*\)(?(DEPTH)(?!))",
        };

        /// <summary>
        /// Instance Id
        /// </summary>
        public int MainInstanceId
        {
            get;
            set;
        }


        /// <summary>
        /// submission ID
        /// </summary>
        public int SubmissionId
        {
            get;
            set;
        }
        
        /// <summary>
        /// Form Id
        /// </summary>
        public int FormId
        {
            get;
            set;
        }
        
        /// <summary>
        /// Uniq key of the form instance
        /// </summary>
        public string Authkey
        {
            get;
            set;
        }

        /// <summary>
        /// calling Step Id
        /// </summary>
        public int CallingStepId
        {
            get;
            set;
        }

        /// <summary>
        /// routing resume id
        /// </summary>
        public string RoutingResumeId
        {
            get;
            set;
        }

        /// <summary>
        /// session ID
        /// </summary>
        public string SidUserPrinting
        {
            get;
            set;
        }

        /// <summary>
        /// Initialize Print Model instance
        /// </summary>
        /// <param name="mainInstanceId">Instance Id</param>
        /// <param name="formId">Form Id</param>
        public Print(int mainInstanceId, int formId, int processId, int submissionId, string authkey, int callingStepId, UrlHelper urlHelper, string routingResumeId, string sidUserPrinting) : base(urlHelper)
        {
            // FormId must be set before PopulateFormValues is called, because the form lookup in
            // _PopulateFormValues reads this property rather than its argument.
            this.FormId = formId;
            this.MainInstanceId = mainInstanceId;
            this.ProcessId = processId;
            this.SubmissionId = submissionId;
            this.ReqAuth = false;
            PopulateFormValues(this.FormId);
            this.Authkey = authkey;
            this.CallingStepId = callingStepId;
            this.RoutingResumeId = routingResumeId;
            this.SidUserPrinting = sidUserPrinting;
        }

        /// <summary>
        /// Populate Form from Database
        /// </summary>
        public MvcHtmlString PopulateForm()
        {

            using (var context = new LFFormsEntities())
            {
                int? prevSubmissionId;
                cf_submissions submissionObj = null;
                Boolean startStep = false;
                var isCalledByAutoHandlerBP = false;
                var callingStepId = CallingStepId;
                var stepName = "";

                // A positive CallingStepId means the print was requested for a specific step. The
                // step name comes from the business repository, and the submission-history branch
                // below is skipped even when SubmissionId is set.
                if (CallingStepId > 0)
                {

                    isCalledByAutoHandlerBP = true;
                    var bpStepObj = this._BusinessRepo.GetStepById(this.ProcessId, CallingStepId);
                    if (bpStepObj != null)
                    {
                        stepName = bpStepObj.name;
                    }

                }
                // There are three cases. A positive SubmissionId without a calling step reads the
                // submission history. A SubmissionId of 0 is a start-step preview. Anything else
                // (a calling step with a positive id, or a negative id) sets the previous
                // submission to -1.
                if (SubmissionId > 0 && !isCalledByAutoHandlerBP) //print history submission
                {
                    submissionObj = context.cf_submissions.FirstOrDefault(s => s.submission_id == this.SubmissionId);
                    if (submissionObj != null)
                    {
                        prevSubmissionId = submissionObj.prev_submission_id;

                        var workerInstanceHistoryObj = submissionObj.worker_instance_history.FirstOrDefault();
                        if (workerInstanceHistoryObj != null)
                        {
                            // The step id and name from the submission's first worker history
                            // entry replace any values taken from CallingStepId.
                            callingStepId = workerInstanceHistoryObj.cf_bp_steps.step_id;
                            stepName = workerInstanceHistoryObj.cf_bp_steps.name;
                            // startStep becomes true only when that step's type is exactly
                            // "startEvent".
                            startStep = workerInstanceHistoryObj.cf_bp_steps.step_type == "startEvent";
                        }
                    }
                    else
                    {
                        // An unknown submission id stops the print with a logged
                        // SubmissionIdNotFound exception.
                        throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.SubmissionIdNotFound);
                    }
                }
                else if(SubmissionId == 0) // for print preview of start step, no need to query worker instance history
                {
                    prevSubmissionId = null;
                    // The reset also flows into RoutingInstanceId in the FormSetting below, so a
                    // preview never carries a real instance id.
                    this.MainInstanceId = 0; //set to 0 for new xml for print preview
                    startStep = true;
                }
                else
                {
                    prevSubmissionId = -1;
                }

                XmlDocument xDoc = null;
                // An empty XML is generated only for a start step with no previous submission. A
                // history submission on a later step with a null previous id still goes to
                // GetViewDataBySubmission.
                if (!prevSubmissionId.HasValue && startStep)
                {
                    //this XML is being generated from Start step, the submission id should be NULL,
                    //just pass the FormId to generate the XML doc
                    xDoc = new VariableXMLGenerator(FormsAppContext.Current).GenerateEmptyXml(FormId).ToXmlDocument();
                }
                else
                {
                    // view data of the submission, based on its previous submission id
                    xDoc = new VariableXMLGenerator(FormsAppContext.Current).GetViewDataBySubmission(MainInstanceId, FormId,
                        prevSubmissionId, SubmissionId).ToXmlDocument();
                }

                var _setting = new JavaScriptSerializer
                {
                    MaxJsonLength = Int32.MaxValue
                };
                // The XML chosen above is passed as previousXml. StepId uses the local
                // callingStepId, which may have been replaced from the submission history.
                var formSettings = new FormsModel.SharedContracts.FormSetting()
                {
                    FormId = this.FormId,
                    RoutingResumeId = this.RoutingResumeId,
                    FormMode = FormsModel.SharedContracts.FormSetting.Mode.Print,
                    SubmissionId = SubmissionId,
                    previousXml = xDoc,
                    uniqueId = Authkey,
                    StepName = stepName,
                    StepId = callingStepId,
                    RoutingInstanceId = MainInstanceId,
                    ProcessId = ProcessId,
                    Sid = SidUserPrinting
                };
                var formControl = new FormGenerator();
                return MvcHtmlString.Create(formControl.PopulateForm(formSettings));
            }
        }

        private string AddCustomFontToCSS(string actualCSS)
        {
            try
            {
                // The lazy match stops at the first semicolon after each font-family declaration
                // and appends two fallback fonts. For example, "font-family: Arial;" becomes
                // "font-family: Arial,CJKCustomFont,CJKCustomFont2;". A declaration with no
                // trailing semicolon is left unchanged.
                return Regex.Replace(actualCSS, @"(font-family\s*:.*?);", @"$1,CJKCustomFont,CJKCustomFont2;");
            }
            catch
            {
                // If the regex throws for any reason, the CSS is returned unmodified.
                return actualCSS;
            }
        }

        protected override void _PopulateFormValues(int formId)
        {
            // First throws if no form row exists for FormId, so a missing form fails construction.
            var formProperty = _DB.cf_forms.First(f => f.form_id == FormId);
            // A stored width of 600 produces "width: 600px;". A null width adds no style.
            this.FormWidth = formProperty.form_width != null ? "width: " + formProperty.form_width + "px;" : "";
            this.FormSaveMode = formProperty.saveMode;
            // A label width of 20 is used when none is stored.
            this.LabelWidth = formProperty.label_width.HasValue ? formProperty.label_width.GetValueOrDefault() : 20;
            this.IsTopLable = (formProperty.label_pos == "top");
            this.ValidationLevel = formProperty.validation_level;
            // The custom script is emitted only after ProcessCustomJsScript has commented out its
            // dialog calls.
            this.FormScript = (formProperty.form_js == null)
                ? MvcHtmlString.Create("")
                : MvcHtmlString.Create("<script>" + ProcessCustomJsScript(formProperty.form_js) + "</script>");


            this.FormPreviewCss = formProperty.preview_css != null
                ? MvcHtmlString.Create("<style>" + formProperty.preview_css + "</style>")
                : MvcHtmlString.Create("");

            this.FormCustomCss = formProperty.custom_css != null
                ? MvcHtmlString.Create(formProperty.custom_css)
                : MvcHtmlString.Create("");

            this.ThemeId = formProperty.theme_id;

            //Set the form theme in case of theme is for print version keep the media incase of form css keep the media all.
            if (formProperty.theme_id != null)
            {
                var theme = _DB.cf_theme.FirstOrDefault(t => t.id == formProperty.theme_id);
                string css = "";

                if (theme != null)
                {
                    // A theme whose show field points to another theme uses that theme's CSS
                    // instead of its own.
                    if (theme.show != null)
                    {
                        var showTheme = _DB.cf_theme.FirstOrDefault(t => t.id == theme.show);
                        if (showTheme != null)
                        {
                            css = showTheme.css;
                        }
                        else
                        {
                            // If the referenced theme is missing, an error is logged and css stays
                            // empty, so no theme style is rendered.
                            FormsLoggingService.Current.LogError(string.Format(FormsResource.Properties.Resources.ERR_FORM_SHOWTHEME_NOT_FOUND, formProperty.name), nameof(_PopulateFormValues));
                        }
                    }
                    else
                    {
                        css = theme.css;
                    }
                }

                if (!string.IsNullOrEmpty(css))
                {
                    // The match runs from "url(" up to just before ")" and only where the next
                    // character is "~". Substring(5) drops "url(~", and the application path,
                    // trimmed of its trailing slash, is put in its place. With path "/Forms",
                    // "url(~/img/a.png)" becomes "url(/Forms/img/a.png)". With path "/", it
                    // becomes "url(/img/a.png)".
                    css = Regex.Replace(css, @"url\((?=~).*?(?=\))",
                        delegate (Match match)
                        {
                            return @"url(" + System.Web.HttpContext.Current.Request.ApplicationPath.TrimEnd('/') + match.ToString().Substring(5);
                        });
                    // Theme rules written for section header h1 elements are retargeted to h2.
                    css = css?.Replace(".cf-section-header h1", ".cf-section-header h2");
                    // The theme CSS is wrapped in @media all, so it applies to print output as
                    // well as the screen.
                    this.FormCss = MvcHtmlString.Create("<style>@media all{" + AddCustomFontToCSS(css) + "}</style>");
                }
                else
                {
                    this.FormCss = MvcHtmlString.Create("");
                }
            }
            else
            {
                this.FormCss = MvcHtmlString.Create("");
            }

            var lookupServiceProvider = new E_Forms.Classes.LookupServiceProvider(FormId, _DB);
            this.LookupRule = lookupServiceProvider.LoadLookupRule(-1);

        }

        /// <summary>
        /// comment out blocking dialog calls (alert, prompt, confirm) in custom js for print
        /// </summary>
        private static string ProcessCustomJsScript(string rawJs)
        {
            // Null or empty script is returned as is.
            if (string.IsNullOrEmpty(rawJs))
            {
                return rawJs;
            }
            var newJs = rawJs;
            foreach (var pattern in BlockJsPatterns)
            {
                newJs = Regex.Replace(newJs, pattern, "/*$0*/");
            }

            return newJs;
        }
    }
}
