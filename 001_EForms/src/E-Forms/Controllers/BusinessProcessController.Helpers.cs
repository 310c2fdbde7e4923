using System;
using System.Linq;
using System.Web;
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels;
using Forms.Auditing.Service;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

namespace E_Forms.Controllers
{
    public partial class BusinessProcessController
    {
        /// <summary>
        /// The account (user or group by <paramref name="id"/>) among those with a role on the business process of
        /// <paramref name="authVM"/> whose right is about to be removed, for its audit event; null when auditing is off or it holds none.
        /// </summary>
        private cf_v_user_group_in_role AuditBeforeBusinessProcessAccessRightsRemove(AuthorizationViewModel authVM, int id, bool isGroup)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return null;
            }

            authVM.GetAuthorizedUsersAndGroupsByBPId();
            return authVM.AccountsInRole.FirstOrDefault(a => a.Id == id && a.IsGroup == isGroup);
        }

        /// <summary>
        /// Hands the page the Answers (FAQ) server and the business process's Answers group (ViewBag.AnswersBaseUri,
        /// AnswersGroupId, AnswersGroupName, AnswersVisible); none when no Answers server is set, or when the request's
        /// "1p" parameter says "na".
        /// </summary>
        private void SetAnswersModel(cf_business_processes bp, HttpRequestBase request)
        {
            ViewBag.AnswersVisible = false;
            string fulliframe = request["1p"];
            if (!string.IsNullOrEmpty(fulliframe) && fulliframe.Split(',').Any(i => i.ToLower() == "na"))
            {
                return;
            }

            var options = new Forms.Persistence.EntityFramework.Repositories.OptionRepository(FormsAppContext.Current);
            string answersServerUrl = options.GetAnswersServerURL();
            if (string.IsNullOrEmpty(answersServerUrl))
            {
                return;
            }
            if (answersServerUrl.StartsWith("//", StringComparison.OrdinalIgnoreCase))
            {
                answersServerUrl = (options.GetAnswersSSL() ? Uri.UriSchemeHttps : Uri.UriSchemeHttp) + ":" + answersServerUrl;
            }
            ViewBag.AnswersBaseUri = answersServerUrl;
            ViewBag.AnswersGroupId = bp.faq_group_id;
            ViewBag.AnswersGroupName = bp.faq_group_name;
            ViewBag.AnswersVisible = bp.faq_options != faq_options.None;
        }
    }
}
