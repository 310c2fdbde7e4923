/*
 * Builds the publish-page view model for one business process. The constructor loads the process
 * record through the base class's repository and copies its activation, status,
 * save-to-repository, start-mode, Answers and retention settings into read-only properties. The
 * status date is converted from UTC into the current user's time zone. The start mode comes from
 * the main process's forms and its first step. ConfigureAnswersModel is a separate call, made
 * after construction, that fills the Answers URL and marks Answers as active.
 */
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using System;
using System.Linq;
using QuaraZo.Api.DataContract;
using System.Web;
using System.IdentityModel.Services;
using System.Web.Mvc;
using Forms.Persistence.EntityFramework.Repositories;
using System.Linq.Expressions;

namespace E_Forms.Models.ViewModels.BusinessProcess
{
    public class Publish : BaseViewModel
    {
        /// <summary>
        /// Set in the constructor; true when any form of the main process has is_triggerform equal
        /// to 1.
        /// </summary>
        public bool MessageStartEvent;

        /// <summary>
        /// Becomes true only when no WS-Federation module is configured and the first lfdb record
        /// has both a save account and a root folder.
        /// </summary>
        public bool IsSTLActive;

        public string ScriptCode { get; private set; }
        public string VirDir { get; private set; }
        public string FormName { get; private set; }
        public bool IsPublished { get; private set; }
        public string BpFriendlyName { get; private set; }
        public string StatusUpdateDate { get; private set; }
        public string StatusUpdatedBy { get; private set; }
        public string StartMode { get; private set; }
        public bool IsSaveToLF { get; private set; }
        public bool IsSTLXMLIncluded { get; private set; }
        public string STLLocation { get; private set; }
        public string STLFormat { get; private set; }
        public bool IsAnswersActive { get; private set; }
        public faq_options? AnswersActiveOptionsForProcess { get; private set; }
        public string AnswersGroupName { get; private set; }
        public int? AnswersGroupId { get; private set; }

        /// <summary>
        /// Whether to expire instance data for completed instances
        /// </summary>
        public bool InstanceDataRetentionEnabled { get; private set; }

        /// <summary>
        /// The number of days after completion in which to expire instance data for completed instances
        /// </summary>
        public int? InstanceDataRetentionDays { get; private set; }

        /// <summary>
        /// Whether to expire instance stats for completed instances
        /// </summary>
        public bool InstanceStatsRetentionEnabled { get; private set; }

        /// <summary>
        /// The number of days after completion in which to expire instance stats for completed instances
        /// </summary>
        public int? InstanceStatsRetentionDays { get; private set; }
        public string AnswersURL { get; private set; }

        public string GetStatusUpdatedBy()
        {
            // Gives the view an empty string instead of null. StatusUpdatedBy is null when there
            // is no updater snapshot or when the snapshot's sid matches the fixed value checked in
            // the constructor.
            return StatusUpdatedBy ?? string.Empty;
        }

        public MvcHtmlString GetStatusUpdateDate()
        {
            // Renders a single-quoted script literal without HTML encoding: '' when no date is
            // set, otherwise the timestamp wrapped in quotes.
            if (StatusUpdateDate == null)
            {
                return MvcHtmlString.Create("''");
            }
            else
            {
                return MvcHtmlString.Create("'" + StatusUpdateDate + "'");
            }
        }

        public Publish(int bpId, string virDir, string timeZone)
        {
            var businessProcess = this._BusinessRepo.GetBusinessProcessByBpId(bpId, null);
            this.BusinessName = businessProcess.name;
            this.BusinessProcessId = businessProcess.bp_id;
            // is_activated is stored as a number, and only 1 counts as published.
            this.IsPublished = businessProcess.is_activated == 1;
            this.BpFriendlyName = businessProcess.friendly_bp_id_col;
            if (businessProcess.status_date_updated.HasValue)
            {
                LfFormsUser lfUser = new LfFormsUser(AppContext);
                // The current identity's SID lets the user object look up that user's time zone
                // for the conversion below.
                lfUser.SID = ((ObnevioIdentity)(object)HttpContext.Current.User.Identity).SID;
                // The quoted separators keep the yyyy-MM-ddTHH:mm:ss shape fixed regardless of
                // culture, and no offset is appended.
                this.StatusUpdateDate = DateTimeHelper.ConvertUTCToLocalTimeWithOffset(businessProcess.status_date_updated.Value, lfUser.GetTimeZone()).Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss");
            }
            this.StatusUpdatedBy = businessProcess.status_updater_snapshot == null || businessProcess.status_updater_snapshot.sid == "NO_SID_002" ? null : businessProcess.status_updater_snapshot.GetDisplayName();
            this.IsSaveToLF = businessProcess.is_savetolf == 1;
            this.IsSTLXMLIncluded = businessProcess.is_savetolf_xml_included == 1;
            // Only 0 maps to pdf; every other stored value yields tiff.
            this.STLFormat = businessProcess.savetolf_format == 0 ? "pdf" : "tiff";
            this.VirDir = virDir;
            this.ScriptCode = QuaraZo.Api.DataContract.Form.GetEmbeddedCode(bpId.ToString(), VirDir, true);
            var mainProcess = cf_bp_processes.GetMainProcessOfBp(this.AppContext, BusinessProcessId);
            MessageStartEvent = mainProcess.cf_forms.Any(f => f.is_triggerform == 1);
            var firstStep = cf_bp_steps.GetFirstStep(mainProcess);
            // Precedence is Form when a trigger form exists, then Auto when the first step is a
            // timer, otherwise Manual.
            if (MessageStartEvent)
            {
                this.StartMode = "Form";
            }
            else if (firstStep != null && firstStep.step_sub_type == "timer")
            {
                this.StartMode = "Auto";
            }
            else
            {
                this.StartMode = "Manual";
            }
            if (FederatedAuthentication.WSFederationAuthenticationModule == null)
            {
                // The repository location needs global lfdb settings, so a missing record is
                // reported as an unset required option.
                var lfdb = cf_lfdb.GetFirstLfDb(this.AppContext);
                if (lfdb == null)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.RequiredGlobalOptionNotSet);
                }

                if (!String.IsNullOrEmpty(lfdb.savetolf_account) && !String.IsNullOrEmpty(lfdb.root_folder))
                {
                    this.IsSTLActive = true;

                    //The SubString is now needed since process name could exceed 255.
                    if (BusinessName.Length > 255)
                        BusinessName = BusinessName.Substring(0, 255);

                    // The parts are joined with no separator added, so any slashes must already be
                    // present in the stored repository and folder values.
                    this.STLLocation = lfdb.lf_repo + lfdb.root_folder + BusinessName;
                }
            }

            this.AnswersActiveOptionsForProcess = businessProcess.faq_options;

            this.AnswersGroupId = businessProcess.faq_group_id;

            this.AnswersGroupName = businessProcess.faq_group_name;

            InstanceDataRetentionEnabled = businessProcess.instance_data_retention_enabled;
            InstanceDataRetentionDays = businessProcess.instance_data_retention_days;
            InstanceStatsRetentionEnabled = businessProcess.instance_stats_retention_enabled;
            InstanceStatsRetentionDays = businessProcess.instance_stats_retention_days;
        }

        /// <summary>
        /// This is a helper function because the information we need from the Answers options is spread out among three rows of information in our model.
        /// It only is called when the answers stuff is required.
        /// </summary>
        public void ConfigureAnswersModel()
        {
            var OptionRepository = new OptionRepository(this.AppContext);
            var serverUrlAnswers = OptionRepository.GetAnswersServerURL();
            // Always yields "https" or "http", so the emptiness check below always passes.
            var sslAnswers = OptionRepository.GetAnswersSSL() ? "https" : "http";
            if (!string.IsNullOrEmpty(serverUrlAnswers))
            {
                if (!String.IsNullOrEmpty(sslAnswers) && serverUrlAnswers.StartsWith(@"//"))
                {
                    serverUrlAnswers = sslAnswers + ":" + serverUrlAnswers;
                }

                this.AnswersURL = serverUrlAnswers;
            }

            // Set even when no server URL is configured, in which case AnswersURL stays null.
            this.IsAnswersActive = true;
        }
    }
}
