using System.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// Whether the signed-in user may work with a form of a process: the form is the process's, the user may start the process
    /// with it (no task given) or answer the task (<c>resumeID</c>) that shows it, and, while the business process is not
    /// published, holds the right to publish it.
    /// </summary>
    public static class LFAuthService
    {
        /// <summary>
        /// Fails with AccessDenied unless: the process exists and is not deleted; <paramref name="allowedFormIDs"/> is a form of
        /// its business process; with <paramref name="resumeID"/>, the task of that id is of the business process and shows
        /// the form, and the user owns it (or, with <paramref name="bypassOwnerRole"/>, may answer the business process's tasks);
        /// without it, the form is the one the process's start event shows and the business process is public or the user
        /// may start it; with <paramref name="requirePublishingRight"/>, an unpublished business process is the user's to publish.
        /// </summary>
        public static void CheckAuthority(IEntityContext appContext, cf_bp_processes process, int allowedFormIDs, string resumeID = null,
            bool requirePublishingRight = false, bool bypassOwnerRole = false)
        {
            var roles = LfFormsRoles.Current;
            var bp = process?.cf_business_processes;
            if (bp == null || process.is_deleted == 1 || bp.is_deleted == 1)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AccessDenied);
            }
            var db = appContext.GetPersistenceContext();
            int bpId = bp.bp_id;
            int formId = allowedFormIDs;
            if (!db.cf_forms.Any(f => f.form_id == formId && f.cf_bp_processes.Any(p => p.bp_id == bpId)))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AccessDenied);
            }

            bool allowed;
            if (!string.IsNullOrEmpty(resumeID))
            {
                var task = db.cf_bp_worker_instnc_to_resume.FirstOrDefault(r => r.resume_id == resumeID);
                var identity = roles.GetObnevioIdentity();
                allowed = task != null && task.form_id == formId
                    && db.cf_bp_worker_instances.Any(w => w.instance_id == task.worker_instance_id && w.cf_bp_main_instances.cf_bp_processes.bp_id == bpId)
                    && ((identity != null && task.task_owner_snapshot != null && task.task_owner_snapshot.sid == identity.SID)
                        || (bypassOwnerRole && roles.IsUserInRole(appContext, FormsBusinessProcessRole.Responder, bpId)));
            }
            else
            {
                allowed = db.cf_bp_steps.Any(s => s.process_id == process.process_id && s.is_deleted == 0 && s.step_type == "startEvent" && s.cf_bp_step_form_mapping != null && s.cf_bp_step_form_mapping.form_id == formId)
                    && (bp.is_triggerpublic == 1 || roles.IsUserInRole(appContext, FormsBusinessProcessRole.InstantiateProcess, bpId));
            }
            if (allowed && requirePublishingRight && bp.is_activated != 1)
            {
                allowed = roles.IsUserInRole(appContext, FormsBusinessProcessRole.PublishProcess, bpId);
            }
            if (!allowed)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AccessDenied);
            }
        }
    }
}
