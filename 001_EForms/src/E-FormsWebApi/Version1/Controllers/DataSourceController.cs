/*
 * Serves the form designer's view of external data sources and the system administrator's
 * management of them. The designer endpoints need FormDesigner rights on the form's process, and
 * all but the first also need the requested data source to be among those the process may use.
 * Where an id2 is given, it must belong to that source. The admin endpoints list and unlink the
 * processes that use a data source and add or remove the accounts allowed to use it. Each of these
 * writes an audit event when audit logging is enabled, and permission failures are audited before
 * the exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using E_Forms.Classes;
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels;
using E_Forms.WebApi.Version1.QueryServices;
using Forms.Auditing.Event;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils.SharedDataContract;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class DataSourceController : MainController
    {
        [HttpGet]
        [ActionName("DefaultWebApiAction")]
        public HttpResponseMessage GetAvailableDataSources(int formId)
        {
            // Only form-level rights are checked here, because this call is what lists the data
            // sources open to the form.
            if (!HasAdminRights(formId))
            {
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }

            // get lookup list of process variables
            var result = new LookupServiceProvider(formId, _WebApiContext.AppContext.GetPersistenceContext()).GetLookupList(true);

            // get avaible external data source of the process
            var sourceService = new DataSourceSecurityService(_WebApiContext.AppContext, LfFormsRoles.Current);
            // The lookup list of process variables is extended with the external data sources open
            // to this form, so one JSON payload carries both.
            result.DataSourceList = sourceService.GetAvailableDataSourcesByForm(formId);

            // The response body is serialized by hand into UTF-8 JSON rather than left to the
            // framework's formatter, so its shape comes from ToJsonString.
            var response = Request.CreateResponse(HttpStatusCode.OK);
            response.Content = new StringContent(result.ToJsonString(), Encoding.UTF8, "application/json");
            return response;
        }

        #region Service Doc => Ok. 12/2/2021.
        /**
        * @api {get} /webapi/datasource/{id}/table Data Source Tables
        * @apiName GetTables
        * @apiGroup DataSource
        *
        * @apiParam {Number} id DataSource Id.
        * @apiParam {Number} formId Id of the Form associated with the DataSource
        *
        * @apiSuccess {String} name Table name
        */
        #endregion
        [HttpGet]
        [ActionName("table")]
        public List<DataSourceTable> GetTables(int id, int formId)
        {
            // Passes only if the user designs the form and data source id is one the form's
            // process may use, so a designer cannot read tables of an unrelated source.
            if (!HasAdminRights(formId, id))
            {
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }

            var source = new DataSource(_WebApiContext.AppContext);

            return source.GetDataSource(id);
        }

        #region Service Doc => Ok. 12/2/2021.
        /**
        * @api {get} /webapi/datasource/{id}/storedprocedure Data Source Procedures
        * @apiName GetStoredProcedures
        * @apiGroup DataSource
        *
        * @apiParam {Number} id DataSource Id.
        * @apiParam {Number} formId Id of the form associated with the DataSource
        *
        * @apiSuccess {String} name Stored Procedure name
        */
        #endregion
        [HttpGet]
        [ActionName("storedprocedure")]
        public List<DataSourceTable> GetStoredProcudures(int id, int formId)
        {
            if (!HasAdminRights(formId, id))
            {
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }

            var source = new DataSource(_WebApiContext.AppContext);

            return source.GetStoredProcedures(id);
        }

        #region Service Doc => Ok. 12/2/2021.
        /**
        * @api {get} /webapi/datasource/{id}/table/{id2} Table Columns
        * @apiName GetTableColumns
        * @apiGroup DataSource
        *
        * @apiParam {Number} id DataSource Id.
        * @apiParam {Number} id2 DataSource Table Id.
        * @apiParam {Number} formId Id of the form associated with the DataSource
        *
        * @apiSuccess {String} name Column name
        */
        #endregion
        [HttpGet]
        [ActionName("table")]
        public List<DataSourceTableColumn> GetTableColumns(int id, int id2, int formId)
        {
            if (!HasAdminRights(formId, id))
            {
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }

            var source = new DataSource(_WebApiContext.AppContext);

            // id2 must be one of the tables returned for source id. If source 5 lists tables 11
            // and 12, a request for id2 13 is refused, so this path cannot reach columns of
            // another source's table.
            if (!source.GetDataSource(id).Any(s => s.sourceId == id2))
            {
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }

            return source.GetDataSourceColumns(id2);
        }

        #region Service Doc => Ok. 12/2/2021.
        /**
        * @api {get} /webapi/datasource/{id}/storedprocedure/{id2} Stored Procedure Column
        * @apiName GetDataSourceStoredProc
        * @apiGroup DataSource
        *
        * @apiParam {Number} id DataSource Id.
        * @apiParam {Number} id2 DataSource Stored Procedure Id.
        *
        * @apiSuccess {String} name Column name
        */
        #endregion
        [HttpGet]
        [ActionName("storedprocedure")]
        public List<DataSourceTableColumn> GetStoredProceduresParams(int id, int id2, int formId)
        {
            if (!HasAdminRights(formId, id))
            {
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }

            var source = new DataSource(_WebApiContext.AppContext);

            // This is the same ownership test as for tables, but run against the stored procedure
            // list of source id before its parameters are returned.
            if (!source.GetStoredProcedures(id).Any(s => s.sourceId == id2))
            {
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }

            return source.GetDataSourceStoredProc(id2);
        }

        [ActionName("Processes")]
        [HttpGet]
        public DataSourceProcessDataDC GetDataSourceProcesses(int id, int limit = 20, int offset = 0, string sort = "name_asc", string filter = "")
        {
            // Listing processes by data source is for system administrators only; form designer
            // rights do not count here.
            if (!CheckSystemAdminAuthority())
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.PermissionRequired);
            }

            // limit is clamped: 250 becomes 100, -5 becomes -1, and values from 0 to 100 stay as
            // given. A negative offset becomes 0.
            if (limit < 0) { limit = -1; }
            else if (limit > 100) { limit = 100; }
            if (offset < 0) { offset = 0; }

            var securityService = new DataSourceSecurityService(_WebApiContext.AppContext, LfFormsRoles.Current);
            // The data source id is checked through the security service before the process query
            // runs.
            securityService.CheckDataSourceExisted(id);

            var service = new BusinessProcessServices();
            return service.GetProcesesByDatasource(_WebApiContext.AppContext, id, limit, offset, sort, filter);
        }

        [ActionName("DeleteProcesses")]
        [HttpPost]
        public void DeleteDataSourceProcesses(int id, DataSourceProcessDataDC processData)
        {
            // A permission failure is audited before the throw, so refused attempts still leave a
            // trace when auditing is enabled.
            if (!CheckSystemAdminAuthority())
            {
                var errCode = FormsErrorCode.PermissionRequired;
                AuditDataSourceDeleteFail(id, processData, errCode);
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.PermissionRequired);
            }

            var securityService = new DataSourceSecurityService(_WebApiContext.AppContext, LfFormsRoles.Current);
            // Audit before data is deleted
            var dataSourceName = AuditBeforeDataSourceDelete(id); 

            // The list is handed to the service, and whatever it holds afterwards is passed to the
            // audit as the removed process names.
            var removedProcessNames = new List<string>();
            securityService.DeleteDataSourceBusinessProcesses(id, processData, removedProcessNames);

            // Audit after data is deleted
            AuditAfterDataSourceDelete(id, dataSourceName, removedProcessNames.ToArray());
        }

        [ActionName("Users")]
        [HttpGet]
        public DataSourceSecurityDCList GetDataSourceAccounts(int id)
        {
            if (!CheckSystemAdminAuthority())
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.PermissionRequired);
            }

            var service = new DataSourceSecurityService(_WebApiContext.AppContext, LfFormsRoles.Current);
            return service.GetDataSourceAccounts(id);
        }

        [ActionName("Users")]
        [HttpPost]
        public void AddDataSourceAccounts(int id, DataSourceSecurityDCList accounts)
        {
            // A refused add is audited as a failed grant for each account in the request, then the
            // permission exception is thrown.
            if (!CheckSystemAdminAuthority())
            {
                var errCode = FormsErrorCode.PermissionRequired;
                AuditDataSourceAccessRightsAddFail(id, accounts, errCode, isAdding: true);
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.PermissionRequired);
            }

            var service = new DataSourceSecurityService(_WebApiContext.AppContext, LfFormsRoles.Current);
            service.AddDataSourceAccounts(id, accounts);

            // The audit runs only after the service call returns, so an exception from
            // AddDataSourceAccounts skips the success events.
            AuditAccessRightAdd(id, accounts);
        }

        [ActionName("DeleteUsers")]
        [HttpPost]
        public void DeleteDataSourceAccounts(int id, DataSourceSecurityDCList accounts)
        {
            if (!CheckSystemAdminAuthority())
            {
                var errCode = FormsErrorCode.PermissionRequired;
                // isAdding false makes the failure audit record remove events instead of add
                // events.
                AuditDataSourceAccessRightsAddFail(id, accounts, errCode, isAdding: false);
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.PermissionRequired);
            }

            var service = new DataSourceSecurityService(_WebApiContext.AppContext, LfFormsRoles.Current);
            service.DeleteDataSourceAccounts(id, accounts);

            AuditAccessRightRemove(id, accounts);
        }

        #region help

        /// <summary>
        /// A form is mapped to its business process; rights are then judged on that process.
        /// </summary>
        private bool HasAdminRights(int formId)
        {
            var bp = _BusinessProcessRepository.GetBusinessProcessByFormId(formId);

            return HasAdminRights(bp);
        }

        /// <summary>Whether the user designs the form, and the form's process may read the external database <paramref name="databaseId"/>.</summary>
        private bool HasAdminRights(int formId, int databaseId)
        {
            // The && short-circuits, so the data source list is fetched only when the user already
            // has designer rights on the form.
            return HasAdminRights(formId) && new DataSourceSecurityService(_WebApiContext.AppContext, LfFormsRoles.Current).GetAvailableDataSourcesByForm(formId).Any(d => d.DBId == databaseId);
        }

        private bool HasAdminRights(cf_business_processes bp)
        {
            // A form with no business process raises NoPermissionToEditDataSource instead of
            // returning false.
            if (bp == null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.NoPermissionToEditDataSource);
            }

            return LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.FormDesigner, bp.bp_id);
        }

        private bool CheckSystemAdminAuthority()
        {
            // The check is made against the current forms app context rather than the web API
            // context.
            return LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.SystemAdministrator);
        }
        #endregion

        /// <summary>
        /// Returns the data source display name while it can still be read. When auditing is off it
        /// returns an empty string without any lookup.
        /// </summary>
        private string AuditBeforeDataSourceDelete(int sourceId)
        {
            if (!Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled) { return ""; }
            var users = new DataSource(FormsAppContext.Current);
            return users.GetDataSourceProfileById(sourceId, _WebApiContext.CurrentLogonUserStub.GetTimeZone()).displayName;
        }

        private void AuditAfterDataSourceDelete(int sourceId, string dataSourceName, string[] removedProcessNames)
        {
            if (!Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled) { return; }

            string userAgent = System.Web.HttpContext.Current.Request.UserAgent;
            System.Security.Principal.IIdentity userIdentity = System.Web.HttpContext.Current.User.Identity;
            // The event lists no added processes and only the removed names, and is recorded as a
            // success.
            Obnevio.AuditTrail.Models.V1.Forms.DataSourceProcessesAddOrRemove dataSourceProcessesAddOrRemoveEvent =
                Forms.Auditing.Event.FormsAuditEventFactory.DataSourceProcessesAddOrRemove(
                    userAgent, userIdentity, sourceId, dataSourceName, new string[0], removedProcessNames);
            dataSourceProcessesAddOrRemoveEvent.Record();
        }

        private void AuditAccessRightAdd(int id, DataSourceSecurityDCList accounts)
        {
            AuditAfterDataSourceAccessRightsChange(id, accounts, true);
        }

        private void AuditAccessRightRemove(int id, DataSourceSecurityDCList accounts)
        {
            AuditAfterDataSourceAccessRightsChange(id, accounts, false);
        }

        /// <summary>
        /// Writes one audit event per account, as a grant or a removal according to isAdding. An
        /// empty account list writes nothing.
        /// </summary>
        private void AuditAfterDataSourceAccessRightsChange(int id, DataSourceSecurityDCList accounts, bool isAdding)
        {
            if (!Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled) { return; }

            var dataSource = new DataSource(FormsAppContext.Current);
            string dataSourceName = dataSource.GetDataSourceProfileById(id, _WebApiContext.CurrentLogonUserStub.GetTimeZone()).displayName;

            string userAgent = System.Web.HttpContext.Current.Request.UserAgent;
            System.Security.Principal.IIdentity userIdentity = System.Web.HttpContext.Current.User.Identity;
            // One GUID is shared by every event written in this call, so events from a single
            // request can be grouped.
            Guid securityAccessRightsGroupId = Guid.NewGuid();
            foreach (DataSourceSecurityDC account in accounts)
            {
                if (isAdding)
                {
                    Obnevio.AuditTrail.Models.V1.Forms.DataSourceAccessRightsAdd dataSourcesAccessRightsAdd =
                        Forms.Auditing.Event.FormsAuditEventFactory.DataSourceAccessRightsAdd(
                            userAgent, userIdentity, id, dataSourceName, account.Name, account.Sid, account.IsGroup, securityAccessRightsGroupId);
                    dataSourcesAccessRightsAdd.Record();
                }
                else
                {
                    Obnevio.AuditTrail.Models.V1.Forms.DataSourceAccessRightsRemove dataSourcesAccessRightsRemove =
                        Forms.Auditing.Event.FormsAuditEventFactory.DataSourceAccessRightsRemove(
                            userAgent, userIdentity, id, dataSourceName, account.Name, account.Sid, account.IsGroup, securityAccessRightsGroupId);
                    dataSourcesAccessRightsRemove.Record();
                }
            }
        }

        /// <summary>
        /// Failure audit for refused grants or removals. It mirrors the success path but calls
        /// RecordFailure with the given error code.
        /// </summary>
        private void AuditDataSourceAccessRightsAddFail(int id, DataSourceSecurityDCList accounts, FormsErrorCode errorCode, bool isAdding)
        {
            if (!Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled) { return; }

            var dataSource = new DataSource(FormsAppContext.Current);
            string dataSourceName = dataSource.GetDataSourceProfileById(id, _WebApiContext.CurrentLogonUserStub.GetTimeZone()).displayName;

            string userAgent = System.Web.HttpContext.Current.Request.UserAgent;
            System.Security.Principal.IIdentity userIdentity = System.Web.HttpContext.Current.User.Identity;
            Guid securityAccessRightsGroupId = Guid.NewGuid(); // common unique id to identify either a grant or remove action.
            foreach (DataSourceSecurityDC account in accounts)
            {
                if (isAdding)
                {
                    // For grants, the SID is looked up from the stored user or group by the
                    // account Id; removals use account.Sid as it came in.
                    string accountSid = GetAccountSid(account);
                    Obnevio.AuditTrail.Models.V1.Forms.DataSourceAccessRightsAdd dataSourcesAccessRightsAdd =
                        Forms.Auditing.Event.FormsAuditEventFactory.DataSourceAccessRightsAdd(
                            userAgent, userIdentity, id, dataSourceName, account.Name, accountSid, account.IsGroup, securityAccessRightsGroupId);
                    dataSourcesAccessRightsAdd.RecordFailure(errorCode);
                }
                else
                {
                    Obnevio.AuditTrail.Models.V1.Forms.DataSourceAccessRightsRemove dataSourcesAccessRightsRemove =
                        Forms.Auditing.Event.FormsAuditEventFactory.DataSourceAccessRightsRemove(
                            userAgent, userIdentity, id, dataSourceName, account.Name, account.Sid, account.IsGroup, securityAccessRightsGroupId);
                    dataSourcesAccessRightsRemove.RecordFailure(errorCode);
                }
            }
        }

        /// <summary>
        /// Looks up a user or a group by Id, depending on IsGroup, and returns its stored SID.
        /// </summary>
        private string GetAccountSid(DataSourceSecurityDC account)
        {
            if (!account.IsGroup)
            {
                var user = cf_users.GetSingleUserById(FormsAppContext.Current, account.Id);
                if (user != null)
                {
                    return user.sid;
                }
            }
            else
            {
                var group = cf_usergroups.GetGroupById(FormsAppContext.Current, account.Id);
                if (group != null)
                {
                    return group.sid;
                }
            }
            // It returns null when no user or group matches the Id, and the audit event then
            // carries a null SID.
            return null;
        }

        private void AuditDataSourceDeleteFail(int sourceId, DataSourceProcessDataDC processData, FormsErrorCode errorCode)
        {
            if (!Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled) { return; }
            var dataSource = new DataSource(FormsAppContext.Current);
            string dataSourceName = dataSource.GetDataSourceProfileById(sourceId, _WebApiContext.CurrentLogonUserStub.GetTimeZone()).displayName;

            string userAgent = System.Web.HttpContext.Current.Request.UserAgent;
            System.Security.Principal.IIdentity userIdentity = System.Web.HttpContext.Current.User.Identity;
            // Both process arrays are empty because nothing was removed; the event only records
            // that the attempt failed with the error code.
            Obnevio.AuditTrail.Models.V1.Forms.DataSourceProcessesAddOrRemove dataSourceProcessesAddOrRemoveEvent =
                Forms.Auditing.Event.FormsAuditEventFactory.DataSourceProcessesAddOrRemove(
                    userAgent, userIdentity, sourceId, dataSourceName, new string[0], new string[0]);
            dataSourceProcessesAddOrRemoveEvent.RecordFailure(errorCode);
        }
    }
}
