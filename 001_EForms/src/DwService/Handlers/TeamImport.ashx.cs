/*
 * Imports one uploaded team XML file for a FormsAdmin after anti-forgery and role checks.
 * TransformCurrentUpgradeStep parses the upload into memory, reads its upgradestep attribute and
 * returns a fresh reader, which DataContractSerializer turns into a Team. A team is matched to a
 * non-deleted database team by name: with no match a new row is created, and with a match the
 * import proceeds only if the AllowOverwrite request value is non-empty. The team is written,
 * committed and answered with JSON holding the id and whether it was an update, with audits taken
 * before and after the write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Xml;
using System.Xml.Linq;
using E_Forms.Classes;
using E_Forms.Infrastructure;
using E_Forms.Infrastructure.Security;
using Forms.Auditing.Service;
using Forms.Persistence.EntityFramework.Repositories;
using FormsModel.Api.DataContract;
using System.Runtime.Serialization;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using WebCommonCtrls;
using Forms.Auditing.Model;
using Forms.Auditing.Event;
using FormsResource.Properties;

namespace E_Forms.Handlers
{
    public class TeamImport : IHttpHandler, IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            // This runs outside the try block, so a failed anti-forgery check is not reported
            // through the handler's AJAX error path.
            AntiForgeryHelper.ValidateAntiForgery(context.Request);
            context.Response.Clear();
            try
            {
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.FormsAdmin))
                {
                    FormsErrorCode errorCode=FormsErrorCode.OnlyFormsAdminCanImportExportTeam;
                    if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                    {
                        FormsAuditEventFactory.TeamImport(System.Web.HttpContext.Current.Request.UserAgent, System.Web.HttpContext.Current.User.Identity).RecordFailure(errorCode);
                    }                   
                    throw LFFormsExceptionFactory.Current.NewException(errorCode);
                }
                // Only a request with exactly one uploaded file is processed; zero or several
                // files end with an empty response.
                if (context.Request.Files.Count == 1)
                {
                    int upgradeStep = 0;
                    using (XmlDictionaryReader reader = this.TransformCurrentUpgradeStep(context.Request.Files[0].InputStream, out upgradeStep))
                    {
                        Team team = new Team();
                        DataContractSerializer DCSr = new DataContractSerializer(team.GetType());
                        try
                        {
                            // The Team created above only supplies the type to the serializer. Any
                            // deserialization error is reported as an invalid configuration file
                            // that carries the original message.
                            team = (Team)DCSr.ReadObject(reader);
                            // The deserialized object does not carry the application context, so
                            // it is attached here before the object is used against the database.
                            team._AppContext = FormsAppContext.Current;
                            
                        }
                        catch(Exception ex)
                        {
                            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InvalideFormsConfigurationFile, ex.Message);
                        }                   

                        TeamRepository _TeamRepository = new TeamRepository(FormsAppContext.Current);
                        UserRepository _UserRepository = new UserRepository(FormsAppContext.Current);
                        cf_users currentUser = _UserRepository.GetSingleUserById(LfFormsRoles.Current.GetObnevioIdentity().UserId);
                        // A team counts as existing when a non-deleted team has the same name;
                        // FirstOrDefault takes the first if several match.
                        team db = _TeamRepository.GetTeamsByFilter(f => f.name == team.Name && !f.is_deleted).FirstOrDefault();
                        bool isAddNew = false;
                        if (db == null)
                        {                           
                            // For a new team, creator and creation date come from the importing
                            // user and the current UTC time, and Id is reset to 0 so the file's id
                            // is not reused.
                            team.CreatedBy = _UserRepository.GetLatestSnapshot(currentUser).id;
                            team.DateCreated = DateTime.UtcNow;
                            team.Id = 0;
                            db = new team();
                            _TeamRepository.InsertOrUpdate(db);
                            isAddNew = true;
                        }
                        else
                        {
                            // Any non-empty value allows an overwrite, so AllowOverwrite=false
                            // still overwrites; only a missing or empty value ends the request
                            // with a name-exists error.
                            if (string.IsNullOrEmpty(context.Request["AllowOverwrite"]))
                            {
                                var auditLogRecordnfo = new Dictionary<string, string> { { "name", db.name } };
                                FormsLoggingService.Current.HandleAjaxErrorAndEndResponse(FormsAppContext.Current, LFFormsExceptionFactory.Current.NewException(FormsErrorCode.SpecifiedNameExists, db.name), LogPolicy.LogAll, auditLogRecordCustomProperties: auditLogRecordnfo);
                                return;
                            }
                            else
                            {
                                // On overwrite the existing description is kept and the one from
                                // the file is discarded.
                                team.Description = db.description;
                            }
                        }

                        //audit before import
                        AuditTeamModel oldTeamModel = AuditTeamHelper.ExecuteAuditBeforeTeamImport(FormsAppContext.Current, db.name);

                        team.WriteDataToDb(db, true, currentUser);
                        FormsAppContext.Current.Commit();
                        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                        var jsonString = serializer.Serialize(new { ID = db.id, IsUpdate = !isAddNew });

                        context.Response.Write(jsonString);

                        // The team is looked up again by name after the commit so the after-import
                        // audit sees the stored state.
                        var db2 = _TeamRepository.GetTeamsByFilter(f => f.name == team.Name && !f.is_deleted).FirstOrDefault();
                        var AllowOverwrite = !string.IsNullOrEmpty(context.Request["AllowOverwrite"]);
                        AuditTeamHelper.ExecuteAuditAfterTeamImport(FormsAppContext.Current, oldTeamModel, db2, AllowOverwrite);

                    }
                }
            }
            catch (System.Exception exception)
            {
                FormsLoggingService.Current.HandleAjaxErrorAndEndResponse(FormsAppContext.Current, exception);
            }
        }

        /// <summary>
        /// Loads the whole stream into an XElement, sets upgradeStep from the first element named
        /// team (the root included), then writes the element to a string and returns a new reader
        /// over its UTF-8 bytes. The returned reader does not depend on the input reader, which is
        /// disposed when the method ends. A missing attribute gives 0; a value such as "7" gives 7.
        /// </summary>
        public XmlDictionaryReader TransformCurrentUpgradeStep(Stream stream, out int upgradeStep)
        {
            XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas();
            using (XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(stream, quotas))
            {
                XElement elem = null;
                try
                {
                    elem = XElement.Load(reader);
                }
                catch (System.Exception ex)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InvalideFormsConfigurationFile, ex.Message);
                }

                XAttribute fileUpgradeStep = null;
                // The name has no namespace, so only elements named team with no namespace match;
                // otherwise upgradeStep stays 0.
                var formElements = elem.DescendantsAndSelf("team");
                if (formElements.Count() != 0)
                {
                    fileUpgradeStep = formElements.First().Attribute("upgradestep");
                }
                // A non-numeric attribute makes int.Parse throw here, outside the try above, so it
                // reaches the caller's handler instead of becoming the invalid-file error.
                upgradeStep = fileUpgradeStep == null ? 0 : int.Parse(fileUpgradeStep.Value);
                StringWriter sw = new StringWriter();
                XmlTextWriter wrt = new XmlTextWriter(sw);
                elem.WriteTo(wrt);
                return XmlDictionaryReader.CreateTextReader(Encoding.UTF8.GetBytes(sw.ToString()), quotas);
            }
        }

        /// <summary>
        /// False, so every request is handled by a new instance.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
