/*
 * Serves the form designer for responsive-layout forms, in two steps: a container page, and the
 * designer page itself, whose address the container passes to its view as an iframe source. Both
 * actions first call HasAdminRights. It looks up the form's business process and that process's
 * root process, and fills their ids. It then checks that the user is a template admin of that
 * business process. If the user is not an admin, the action throws DesignerAdminRequired. The
 * designer page also gets the user's current UTC offset as text from GetProcessUtcOffset.
 */
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels.ModernDesigner;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using System;
using System.Linq;
using System.Web.Mvc;

namespace E_Forms.Controllers
{
    public class ModernDesignerController : _MasterController
    {
        public ViewResult ModernDesignerContainer(int formId)
        {
            int bpId;
            int pId;

            if (HasAdminRights(formId, out bpId, out pId))
            {
                // Only RESPONSIVE_LAYOUT forms may open here; other form types throw
                // InvalidDesignerType even for admins.
                if (this._FormRepo.GetFormTypeByFormId(formId) != FormType.RESPONSIVE_LAYOUT)
                {
                    throw (LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.InvalidDesignerType));
                }

                ModernDesignerContainerModel model = new ModernDesignerContainerModel(formId);

                // The iframe source ends with a slash, while ModernForm's baseUrl below has none.
                var iframeSrc = Url.Content(string.Format("~/modernForm/design/{0}/", formId));

                ViewBag.iframeSrc = iframeSrc;
                ViewBag.formId = formId;
                return View("ModernDesignerContainer", model);
            }

            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.DesignerAdminRequired);
        }

        public ViewResult ModernForm(int formId, string tab)
        {
            int bpId;
            int pId;

            if (HasAdminRights(formId, out bpId, out pId))
            {
                string timeZone = GetProcessUtcOffset();

                ModernFormDesignerModel model = new ModernFormDesignerModel(formId, bpId, pId, timeZone);
                ViewBag.formId = formId;
                ViewBag.baseUrl = Url.Content("~/modernForm/design/"+formId.ToString());
                return View("ModernFormDesigner", model);

            }

            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.DesignerAdminRequired);
        }

        /// <summary>
        /// The out ids are set before the role check, so callers get them even when this returns
        /// false. A missing business process or root process throws instead of returning false.
        /// </summary>
        private bool HasAdminRights(int formId, out int bpId, out int pId)
        {
            var bp = _BusinessRepo.GetBusinessProcessByFormId(formId);
            if (bp == null)
            {
                throw (LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.BusinessProcessNotFound));
            }
            bpId = bp.bp_id;

            // The root process is the one marked global (is_global == 1) that has no
            // root_process_id of its own.
            var process = bp.cf_bp_processes.FirstOrDefault(p => p.is_global == 1 && !p.root_process_id.HasValue);
            if (process == null)
            {
                throw (LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.BusinessProcessRootNotFound));
            }
            pId = process.process_id;

            return LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.BusinessProcessTemplateAdmin, bp.bp_id);
        }

        private string GetProcessUtcOffset()
        {
            ObnevioIdentity obnevioIdentity = LfFormsRoles.Current.GetObnevioIdentity();

            // TimeSpan.ToString gives "-05:00:00" for negative offsets but "05:30:00" for positive
            // ones, which the check below turns into "+05:30:00".
            string timeZone = TimeZoneInfo.FindSystemTimeZoneById(FormsAppContext.Current.UserRepository.TryGetTimeZoneBySID(obnevioIdentity.SID)).GetUtcOffset(DateTime.UtcNow).ToString();
            //To work in .NET4 project, requires +/- sign, not required in .NET5+
            if (!timeZone.StartsWith("-") && !timeZone.StartsWith("+"))
                timeZone = '+' + timeZone;
            return timeZone;
        }
    }
}
