/*
 * Streams one team's definition to a FormsAdmin as a downloadable XML attachment. The team is
 * loaded by the TeamId query value and serialized with DataContractSerializer, with two extra
 * attributes on its root element: the stored upgrade step option and the application's file
 * version. A role failure is audited before it is thrown, and a successful export is audited only
 * after the response is flushed. Every exception is wrapped and handed to the logging service
 * rather than rethrown.
 */
using System;
using System.IO;
using System.Web;
using System.Web.SessionState;
using WebCommonCtrls;
using FormsModel.Api.DataContract;
using System.Xml;
using System.Runtime.Serialization;
using E_Forms.Classes;
using Forms.Persistence.EntityFramework.Repositories;
using E_Forms.Infrastructure;
using FormsResource.Properties;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using Forms.Auditing.Service;
using Forms.Auditing.Model;
using Forms.Auditing.Event;

namespace E_Forms.Handlers
{
    public class TeamExport : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// Created with FormsAppContext.Current when the handler is built; IsReusable returns
        /// false, so each request gets its own repository.
        /// </summary>
        private OptionRepository _OptionRepository = new OptionRepository(FormsAppContext.Current);

        public void ProcessRequest(HttpContext context)
        {
            try
            {
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.FormsAdmin))
                {
                    FormsErrorCode errorCode = FormsErrorCode.OnlyFormsAdminCanImportExportTeam;
                    AuditTeamHelper.AuditTeamExportFail(context, errorCode);
                    throw LFFormsExceptionFactory.Current.NewException(errorCode);
                }
                // With no TeamId the handler returns before any header or body is written, so the
                // response is empty.
                if (string.IsNullOrEmpty(context.Request["TeamId"]))
                {
                    return;
                }
                int teamId = int.Parse(context.Request["TeamId"]);
                Team team = new Team();
                team.GetDataFromDb(teamId);
                string fileName = string.Format(Resources.STR_EXPORT_TEAMNAME, team.Name);
                // The cleaning depends on the browser: Firefox has double quotes replaced with
                // underscores and Chrome has dots replaced, so "A.B" becomes "A_B" only for
                // Chrome.
                if (context.Request.Browser.Browser == "Firefox")
                {
                    fileName = fileName.Replace("\"", "_");
                }
                if (context.Request.Browser.Browser == "Chrome")
                {
                    fileName = fileName.Replace(".", "_");
                }
                context.Response.AddHeader("Content-disposition", string.Format("attachment; filename=\"{0}.xml\"", fileName));
                DataContractSerializer DCSr = null;
                DCSr = new DataContractSerializer(team.GetType());
                StringWriter sw = new StringWriter();
                // The order of writes matters: the attributes must follow WriteStartObject and
                // come before WriteObjectContent, because XML attributes have to be written before
                // any child content of the root element.
                using (XmlTextWriter wrt = new XmlTextWriter(sw))
                {
                    DCSr.WriteStartObject(wrt, team);
                    wrt.WriteAttributeString("upgradestep", _OptionRepository.GetFormsOptions(QuaraZo.EntityModels.OptionKeys.CurrentUpgradeStep));
                    wrt.WriteAttributeString("version", new AssemblyHelper(typeof(MvcApplication)).FileVersion);
                    DCSr.WriteObjectContent(wrt, team);
                    DCSr.WriteEndObject(wrt);
                }
                context.Response.Write(sw.GetStringBuilder());
                context.Response.Flush();
                // The export is audited only when the audit logger is on, and only after the body
                // has been flushed.
                if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                {
                    var auditTeamModel = new AuditTeamModel(team.Id, team.Name);
                    FormsAuditEventFactory.TeamExport(System.Web.HttpContext.Current.Request.UserAgent, System.Web.HttpContext.Current.User.Identity, auditTeamModel).Record();
                }    
            }
            catch (System.Exception ex)
            {
                LFFormsException other = LFFormsExceptionFactory.Current.NewExceptionToLog(ex);
                FormsLoggingService.Current.HandleError(FormsAppContext.Current, other);
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
