/*
 * Validates a logon form by opening a forms session, copying its user id, SID and tenant onto the
 * model and returning the session's auth code. Failure is signalled only by exceptions. Two known
 * exceptions first fill the model with choices for the logon page and are then rethrown.
 */
namespace E_Forms.Infrastructure.Security
{
    using E_Forms.Models;
    using QuaraZo.CommonUtils;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Mvc;
    public static partial class ObnevioMembership
    {
        public static bool ValidateUser(LogOnModel account, out String authenticationCode)
        {
            try
            {
                var lfFormsSession = FormsSessionManager.Sessions.CreateConnection(account.UserName, account.Password, account.TenantName, account.SessionKilled, 0);
                account.UserId = lfFormsSession.UserId;
                account.SID = lfFormsSession.Sid;
                account.TenantId = lfFormsSession.TenantId;
                authenticationCode = lfFormsSession.AuthenticationCode;
            }
            catch (TenantRequiredException tre)
            {
                // Gives the page one unselected option per tenant name, so the user can pick a
                // tenant and retry.
                account.TenantList = tre.AvailableTenants.Select(s => new SelectListItem
                {
                    Selected = false,
                    Text = s,
                    Value = s
                });
                throw tre;
            }
            catch (ExceedSessionLimitException esle)
            {
                List<SelectListItem> items = new List<SelectListItem>();
                // Each open session becomes an option whose value is its auth code. Its text shows
                // the session's machine and how long ago it was last active, measured from the
                // current UTC time. The list is left unset when no sessions are reported.
                if (esle.SessionList != null && esle.SessionList.Count() > 0)
                {
                    foreach (LFFormSessionInfo session in esle.SessionList)
                    {
                        var calculator = new QuaraZo.CommonUtils.DateTimeCalculator()
                        {
                            Baseline = DateTime.UtcNow,
                            TimeZone = "UTC"
                        };
                        var ago = calculator.CalculateAgoTypeOfUTCTime(session.LastActive);
                        items.Add(new SelectListItem()
                        {
                            Text = string.Format(FormsResource.Properties.Resources.STR_ACTIVE_SESSION_DETAILS, ago.AgoDetail, session.Machine),
                            Value = session.AuthCode
                        });
                    }
                    account.SessionList = items;
                }
                throw esle;
            }
            return true;
        }
    }
}
