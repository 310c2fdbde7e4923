/*
 * Serves the administration pages and JSON endpoints for system authorization, user management,
 * data sources, teams, landing pages, volumes, repository profiles and data retention. Nearly
 * every action first checks that the caller holds the configuration administrator system role,
 * sometimes scoped to the current tenant or globally, and throws a factory-built error otherwise.
 * Page actions return a view with a model; JSON actions build a view model or DataSource,
 * serialize the result with JavaScriptSerializer and return it through JsonContent. Changing
 * actions keep a fixed order: record a failure audit and throw when unauthorized, capture the
 * prior state for auditing, apply the change, call FormsAppContext.Current.Commit, then record the
 * success audit. Each audit helper returns at once while the audit event logger is disabled, so
 * paired before and after helpers skip together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.UI;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using static QuaraZo.CommonUtils.LicenseFeatures;
using QuaraZo.EntityModels;
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels;
using E_Forms.WebApi.Version1.QueryServices;
using FormsResource.Properties;
using Forms.Auditing.Event;
using Forms.Auditing.Service;
using System.Net.Http;
using Forms.Auditing.Model;
using FormsModel.SharedContracts;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.SharedServices.DataContracts;
using System.Net.Http.Headers;
using QuaraZo.EntityModels.PersistenceAbstraction;
using E_Forms.Classes;
using RoutingEngineServiceProxy = FormsModel.SharedContracts.RoutingEngineServiceProxy;
using LfFormsTenant = E_Forms.Infrastructure.Security.LfFormsTenant;

namespace E_Forms.Controllers
{
	/// <summary>
	/// The Authorization module controller
	/// </summary>
	public class AuthorizationController : _MasterController
    {
        private const string ErrorViewName = "Error";
        /// <summary>
        /// Matches a closing bracket followed by a character that is neither a space nor an opening
        /// bracket, and captures from there up to the last period in the text; for "[E12]Save
        /// failed." the group is "Save failed", while "[E12] Save failed." gives no match at that
        /// bracket because a space follows it.
        /// </summary>
        private const string ErrorPattern = @"\]([^ \[].*)\.";
		/// <summary>
		/// Counts attachment rows that are not flagged deleted and whose attachment_id appears in
		/// no mapping row, and sums their length as bigint. TRY_CONVERT yields NULL for a length
		/// that will not convert and SUM skips NULLs. With no matching rows count(*) is 0 but SUM
		/// is NULL, which is why AttachmentStat.totalSize is nullable and Retention falls back to
		/// 0. The aliases match the AttachmentStat property names.
		/// </summary>
		private const string GetUnreferencedAttachmentStatsQuery = @"
			select count(*) as totalCount, sum(TRY_CONVERT(bigint, length)) as totalSize
			from cf_bp_attachment_data
			where attachment_id not in (select distinct attachment_id from cf_bp_data_attachment_mapping)
			and is_deleted = 0";

	#region Authorization tab related methods

		/// <summary>
		/// [GET] Authorization tab that handles permission for Volume Management, Datasources,
		/// and Forms Web Client
		/// </summary>
		/// <returns>View that returns Authorization tab</returns>
		[HttpGet]
        public ActionResult Authorization()
		{
			// The system-level check takes no business process id, so only holders of the
			// configuration administrator role reach the page; everyone else gets an exception
			// rather than a redirect.
			if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
			{
				// -1 stands in place of a business process id; GetAuthUsers rejects id -1, so this
				// value is kept for the system-wide authorization list loaded on the next line.
				AuthorizationViewModel model = new AuthorizationViewModel(-1);
				model.GetSystemAuthorizedUsersAndGroups();
				return View(model);
			}
			else
			{
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.Unauthorized);
			}
		}
		
		/// <summary>
		/// Handles when the user does not have authority
		/// </summary>
		/// <returns></returns>
		[HttpGet]
		public ActionResult NoAuthority()
		{
			// Builds the same model and view as Authorization; the only difference is the
			// AccessDenied error code raised for callers without the role instead of Unauthorized.
			if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
			{
				AuthorizationViewModel model = new AuthorizationViewModel(-1);
				model.GetSystemAuthorizedUsersAndGroups();
				return View(model);
			}
			else
			{
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AccessDenied);
			}
		}

	#endregion

	#region JSON methods used by Authorization Tab

		/// <summary>
		/// [GET] Retrieve a list of the named users who have authority for a business process
		/// </summary>
		/// <param name="filter">Indicates which users to return</param>
		/// <param name="sort">Indicates how to sort the list</param>
		/// <param name="offset">Offset number</param>
		/// <param name="limit">The number of required items</param>
		/// <param name="include">Indicates which columns to return </param>
		/// <returns>Json content</returns>
		[HttpGet]
		[CacheControl(HttpCacheability.NoCache)]
		public ContentResult GetAuthNamedUsers(string filter = "", string sort = "name_asc", int offset = 0, int limit = 0, string include = "user,group")
		{
			// JSON endpoints raise NoAuthorityError rather than the page-style Unauthorized
			// exception, so the client receives the factory's no-authority error for a failed role
			// check.
			if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
			{
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
			}

			// The model is built for the system level (-1), and the filter, sort, paging and
			// include arguments pass straight through; limit defaults to 0 and include to both
			// users and groups.
			AuthorizationViewModel model = new AuthorizationViewModel(-1);
			model.GetAllNamedUsers(filter, sort, offset, limit, include);

			//Returns the result as {"accountsInRole": [] , "totalNumberOfAccounts" : 0}
			JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
			// MaxJsonLength is raised to Int32.MaxValue so a large account list is not rejected by
			// the serializer's default length limit; the anonymous object fixes the JSON field
			// names the client reads.
			return JsonContent(js.Serialize(new { accountsInRole = model.AccountsInRole, totalNumberOfAccounts = model.TotalNumberOfAccounts }));
		}

		/// <summary>
		/// [GET] Retrieve a list of LDAP and participant users who have authority for business processes
		/// </summary>
		/// <param name="filter">Indicates which users to return</param>
		/// <param name="sort">Indicates how to sort the list</param>
		/// <param name="offset">Offset number</param>
		/// <param name="limit">The number of required items</param>
		/// <param name="include">Indicates which columns to return </param>
		/// <returns>Json content</returns>
		[HttpGet]
        [CacheControl(HttpCacheability.NoCache)]
		public ContentResult GetAuthLDAPAndPUsers(string filter = "", string sort = "name_asc", int offset = 0, int limit = 0, string include = "user,group")
		{
			if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
			{
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
			}

			AuthorizationViewModel model = new AuthorizationViewModel(-1);
			// Fills AccountsInRole with LDAP and participant accounts only, using the same filter,
			// sort and paging rules as GetAuthNamedUsers.
			model.GetLDAPAndParticipantUsers(filter, sort, offset, limit, include);

            JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
            // Besides the accounts, the payload carries the user type of each returned account,
            // derived from the same AccountsInRole list, plus the participant license information
            // and a flag telling whether loading it hit a license error.
            return JsonContent(js.Serialize(new
            {
                accountsInRole = model.AccountsInRole,
                participantUserTypes = model.GetUserTypesOfAccounts(model.AccountsInRole),
                totalNumberOfAccounts = model.TotalNumberOfAccounts,
                participantLicenseInfo = model.ParticipantLicInfo,
                hasLicenseError = model.HasLicenseError
            }));
		}
		
        /// <summary>
        /// [GET] Retrieve a list of authorized users for a business process
        /// </summary>
        /// <param name="id">Business Process ID</param>
        /// <returns>Json content</returns>
        [HttpGet]
        [CacheControl(HttpCacheability.NoCache)]
        public ContentResult GetAuthUsers(int id)
        {
            // Unlike the other endpoints, this one checks the per-process authorize right with
            // global tenant scope, and refuses id -1 outright because -1 is the system-level id
            // rather than a real business process.
            if (id == -1 || !LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.AuthorizeBusinessProcess, id, TenantScope.Global))
            {
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }

            // Looks up the process by id and stores its IsTriggerPublic flag in ViewBag before the
            // authorized accounts are loaded.
            ViewBag.Auth = _BusinessRepo.GetBusinessProcessByBpId(id).IsTriggerPublic;

            // Loads the users and groups authorized for this one process; only the account list is
            // serialized, without totals or paging.
            AuthorizationViewModel model = new AuthorizationViewModel(id);

            model.GetAuthorizedUsersAndGroupsByBPId();

            JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
            return JsonContent(js.Serialize(model.AccountsInRole));
        }
		#endregion

	#region User Management related methods

		/// <summary>
		/// [GET] User management page
		/// </summary>
		/// <returns>View that returns  User Management page</returns>
		[HttpGet]
		public ViewResult UserManagement()
		{
			// The role check is scoped to the current tenant, so an administrator of another
			// tenant cannot open this tenant's user list.
			if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator, TenantScope.CurrentTenant))
			{
				return View(new UserManagementViewModel());
			}
			else
			{
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.Unauthorized);
			}
		}
		
	#endregion

	#region Datasource Tab related methods

		/// <summary>
		/// [GET] Datasource management page
		/// </summary>
		/// <returns>View that returns datasource management</returns>
		[HttpGet]
        public ViewResult Datasource()
        {
			// The license check runs before the role check, so on an install without database
			// integration every caller, administrator or not, gets the feature-unavailable error.
			if (!GlobalLicenseFeatures.HasFeature(FeatureList.DatabaseIntegration))
			{
				throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FeatureUnavailableCannotConfigureDb);
			}
			if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
			{
                // DataSource is constructed over the shared application context; the page view
                // receives it as its model, and the JSON data source endpoints below each create
                // their own instance.
                DataSource model = new DataSource(FormsAppContext.Current);
                return View(model);
			}
			else
			{
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.Unauthorized);
			}
        }


		/// <summary>
		/// [GET] Team management page
		/// </summary>
		/// <returns>View that returns team management</returns>
		[HttpGet]
		public ViewResult Team()
		{
			if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
			{
				// The string passed to AuthorizationBaseModel names the tab being shown; the view
				// name is given explicitly because it differs from the action name.
				var model = new AuthorizationBaseModel("team");
				return View(@"TeamManagement", model);
			}
			else
			{
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.Unauthorized);
			}
		}

		/// <summary>
		/// [GET] Landing page management page
		/// </summary>
		/// <returns>View that returns landing page management</returns>
		[HttpGet]
		public ViewResult Landing()
		{
			if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
			{
				var model = new AuthorizationBaseModel("landing");
                // GetHost derives the host path from the current request, and the view uses it
                // through ViewBag.VirDir; Landing, VolumeManagement and RepositoryProfiles all set
                // it the same way.
                ViewBag.VirDir = GetHostHelper.GetHost(FormsAppContext.Current, Request);
				return View(@"LandingManagement", model);
			}
			else
			{
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.Unauthorized);
			}
		}

		/// <summary>
		/// [GET] Volume management page
		/// </summary>
		/// <returns>View that returns volume management</returns>
		[HttpGet]
		public ViewResult VolumeManagement()
		{
			if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
			{
                var model = new AuthorizationBaseModel("volume");
                ViewBag.VirDir = GetHostHelper.GetHost(FormsAppContext.Current, Request);
				return View(@"VolumeManagement", model);
			}
			else
			{
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.Unauthorized);
			}
		}

		/// <summary>
		/// [GET] Data retention management page
		/// </summary>
		/// <returns>View that returns data retention management</returns>
		[HttpGet]
		public async Task<ViewResult> Retention()
		{
			if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
			{
				// Get retention settings from the DB
				ViewBag.InstanceDataRetentionEnabled = FormsAppContext.Current.OptionRepository.GetFormsOptions(OptionKeys.DataRetentionEnabled, true, "False");
				// Each option is read as a string with a fallback text passed last, "False" for
				// flags and "0" for day counts, the same fallbacks
				// AuditBeforeDataMaintenanceSettingsChange later parses with bool.Parse and
				// int.Parse.
				ViewBag.InstanceDataRetentionDays = FormsAppContext.Current.OptionRepository.GetFormsOptions(OptionKeys.DataRetentionDays, true, "0");
				ViewBag.InstanceStatsRetentionEnabled = FormsAppContext.Current.OptionRepository.GetFormsOptions(OptionKeys.DataRetentionIncludeStatsEnabled, true, "False");
				ViewBag.InstanceStatsRetentionDays = FormsAppContext.Current.OptionRepository.GetFormsOptions(OptionKeys.DataRetentionIncludeStatsDays, true, "0");

				ViewBag.FileRetentionEnabled = FormsAppContext.Current.OptionRepository.GetFormsOptions(OptionKeys.FileRetentionEnabled, true, "False");
				ViewBag.FileRetentionDays = FormsAppContext.Current.OptionRepository.GetFormsOptions(OptionKeys.FileRetentionDays, true, "0");

				// Unreferenced-file and draft settings come from dedicated repository getters
				// instead of raw option keys, so their values are already typed when placed in
				// ViewBag.
				ViewBag.UnreferencedFileRetentionEnabled = FormsAppContext.Current.OptionRepository.GetUnreferencedFileRetentionEnabled();
				ViewBag.UnreferencedFileRetentionDays = FormsAppContext.Current.OptionRepository.GetUnreferencedFileRetentionDays();

				ViewBag.AnonymousDraftsRetentionEnabled = FormsAppContext.Current.OptionRepository.GetAnonymousDraftsRetentionEnabled();
				ViewBag.AnonymousDraftsRetentionDays = FormsAppContext.Current.OptionRepository.GetAnonymousDraftsRetentionDays();

				ViewBag.AuthenticatedDraftsRetentionEnabled = FormsAppContext.Current.OptionRepository.GetAuthenticatedDraftsRetentionEnabled();
				ViewBag.AuthenticatedDraftsRetentionDays = FormsAppContext.Current.OptionRepository.GetAuthenticatedDraftsRetentionDays();

				ViewBag.LockInstanceData = FormsAppContext.Current.OptionRepository.GetFormsOptions(OptionKeys.LockInstanceData, true, "False");
				ViewBag.LockInstanceStats = FormsAppContext.Current.OptionRepository.GetFormsOptions(OptionKeys.LockInstanceStats, true, "False");
				ViewBag.LockFileUploads = FormsAppContext.Current.OptionRepository.GetFormsOptions(OptionKeys.LockFileUploads, true, "False");

				var clearingTime = FormsAppContext.Current.OptionRepository.GetDataRetentionScheduledTimeDateTime();
				// Formats the stored clearing time as 12-hour text with an AM/PM designator under
				// the invariant culture, so 14:30 becomes "02:30 PM" whatever the server culture
				// is; UpdateRetentionInfo parses this text back when settings are saved.
				ViewBag.ClearingTime = clearingTime.ToString("hh:mm tt", CultureInfo.InvariantCulture);
				ViewBag.EndTimeEnabled = FormsAppContext.Current.OptionRepository.GetFormsOptions(OptionKeys.DataRetentionScheduledEndTimeEnabled, true, "False");

				var endTime = FormsAppContext.Current.OptionRepository.GetDataRetentionScheduledEndTimeDateTime();
				ViewBag.EndTime = endTime.ToString("hh:mm tt", CultureInfo.InvariantCulture);

				//Get unreferenced attachment count and total size of unreferenced attachments
				var unreferencedAttStats = await GetUnreferencedAttsStats().ConfigureAwait(false);
				// count(*) without GROUP BY always returns exactly one row, so FirstOrDefault in
				// GetUnreferencedAttsStats gets a row even when no attachment is unreferenced.
				ViewBag.UnreferencedCount = unreferencedAttStats.totalCount;
				// totalSize is NULL when no row matched, because SUM over zero rows gives NULL;
				// the view then gets 0 bytes instead of a null.
				ViewBag.UnreferencedSize = unreferencedAttStats.totalSize ?? 0;

				var model = new AuthorizationBaseModel("retention");
				return View(@"DataRetention", model);
			}
			else
			{
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.Unauthorized);
			}
		}

        /// <summary>
        /// [GET] Repository profiles management page
        /// </summary>
        /// <returns>View that returns repository profiles managment</returns>
        [HttpGet]
        public ViewResult RepositoryProfiles()
        {
            if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
            {
                var model = new AuthorizationBaseModel("repository");
                ViewBag.VirDir = GetHostHelper.GetHost(FormsAppContext.Current, Request);
                return View(@"RepositoryProfiles", model);
            }
            else
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.Unauthorized);
            }
        }

	#endregion

	#region  JSON methods used by User Management Tab

		/// <summary>
		/// [GET] Retrieve a list of users who either have been invited or activated
		/// </summary>
		/// <returns>JSON content</returns>
		[HttpGet]
		[CacheControl(HttpCacheability.NoCache)]
		public ContentResult GetUserManagement()
		{
			if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator, TenantScope.CurrentTenant))
			{
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
			}

			// The tenant id comes from the signed-in identity, so the sign-up list is limited to
			// the caller's own tenant rather than one named in the request.
			int tenantId = (HttpContext.User.Identity as ObnevioIdentity).TenantId;
			UserManagementViewModel model = new UserManagementViewModel(tenantId);
			// Returns the invited and activated sign-up users of that tenant, serialized as-is.
			List<cf_v_signup_user_in_role> items = model.GetSignUpUsers();

			JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
			return JsonContent(js.Serialize(items));
		}

		/// <summary>
		/// [POST] Update the user's administrative role
		/// </summary>
		/// <param name="user">Object of type cf_v_signup_user_in_role</param>
		/// <returns>JSON content</returns>
		[HttpPost]
		[MVCValidateAntiForgeryToken]
		public ContentResult UpdateUser(cf_v_signup_user_in_role user)
		{
			if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator, TenantScope.CurrentTenant))
			{
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
			}

			int tenantId = (HttpContext.User.Identity as ObnevioIdentity).TenantId;
			UserManagementViewModel model = new UserManagementViewModel(tenantId);
			// The model applies the posted role change for the caller's tenant and reports the
			// outcome in Status, which is returned to the client instead of an exception for a
			// rejected update.
			model.UpdateUser(user);

			JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
			return JsonContent(js.Serialize(new { Status = model.Status }));
		}

		/// <summary>
		/// [POST] Remove user from tenant
		/// </summary>
		/// <param name="id">User SID integer</param>
		/// <param name="isActivated">Indicates whether specified user is activated</param>
		[HttpPost]
		[MVCValidateAntiForgeryToken]
		public void DeleteUser(int id, bool isActivated)
		{
			if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator, TenantScope.CurrentTenant))
			{
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
			}

			ObnevioIdentity identity = HttpContext.User.Identity as ObnevioIdentity;

			// Activated users are members of the tenant and must be removed from it; users who
			// have only been invited have no membership yet, so just their pending invitation is
			// deleted.
			if (isActivated)
			{
				// Passes the caller's tenant id and the caller's own SID along with the target
				// user id, so removal stays within the caller's tenant.
				LfFormsTenant.Current.RemoveUserFromTenant(FormsAppContext.Current, id, identity.TenantId, identity.SID);
			}
			else
			{
				cf_users_sign_up.DeleteInvitation(FormsAppContext.Current, id);
			}

			// Both branches only stage their change on the shared context; this Commit writes it,
			// and an exception in either branch leaves nothing committed.
			FormsAppContext.Current.Commit();
		}

	#endregion

	#region  JSON methods used by Datasource Tab

		/// <summary>
		/// [GET] Retrieve a list of datasource from repository
		/// </summary>
		/// <returns>JSON content</returns>
		[HttpGet]
        [CacheControl(HttpCacheability.NoCache)]
        public ContentResult DataSourceQueryDatasources()
        {
			if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
			{
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
			}

            JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
            DataSource model = new DataSource(FormsAppContext.Current);
            // The data source list is loaded with the caller's time zone, and allowOffline is 3
            // when AllowOracle() returns true and 2 otherwise.
            return JsonContent(js.Serialize(new
            {
                allUsers = model.LoadAllDataSources(GetTimeZone()),
                allowOffline = model.AllowOracle() ? 3 : 2
            }));
        }

        /// <summary>
        /// [POST] Test database connection given server, database, and user account info
        /// </summary>
        /// <param name="dbType">The ODBC type of the database</param>
        /// <param name="server">The database server</param>
        /// <param name="db">The name of the database</param>
        /// <param name="user">The user account</param>
        /// <param name="password">The password</param>
        /// <param name="dbId">The database id</param>
        /// <returns>JSON Content</returns>
        [HttpPost]
        [CacheControl(HttpCacheability.NoCache)]
        [MVCValidateAntiForgeryToken]
        public ActionResult TestDatasource(int dbType, string server, string db, string user, string password, int dbId = -1)
        {
            try
            {
                // The role check sits inside the try so that its LFFormsException takes the first
                // catch and keeps its AccessDenied code.
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AccessDenied);
                }

                DataSource model = new DataSource(FormsAppContext.Current);
                // The model performs the connection test with the given credentials; a failure
                // surfaces as an exception, so reaching the next line means the connection
                // succeeded.
                model.TestDatasource(dbId, dbType, server, db, user, password);

                JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                // The success message is filled with the database name and server, in that order.
                return JsonContent(js.Serialize(new { Status = String.Format(Resources.STR_DATASOURCE_CONNECTED, db, server) }));
            }
            catch (LFFormsException ex)
            {
                // LFFormsException instances are rethrown as they are, so errors already carrying
                // a Forms error code are not rewrapped by the general catch below.
                throw ex;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a driver or network failure, is logged and replaced
                // by a DataSourceTestConnectFail error.
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(ex, FormsErrorCode.DataSourceTestConnectFail);
            }
        }

        /// <summary>
        /// [GET] Test datasource connection for the row not opened
        /// </summary>
        /// <param name="dbId">Database ID</param>
        /// <returns></returns>
        [HttpGet]
        [CacheControl(HttpCacheability.NoCache)]
        public ActionResult DataSourceCheckDatasource(int dbId)
        {
			if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
			{
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
			}

            JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
            DataSource model = new DataSource(FormsAppContext.Current);
            // The response is always {Authorized: true} once the role check and
            // CheckIfDataSourceExists both return without throwing.
            model.CheckIfDataSourceExists(dbId);
            return JsonContent(js.Serialize(new { Authorized = true }));
        }
		
		/// <summary>
		/// [POST] Save offline tables whitelist preference
		/// </summary>
		/// <param name="tablesInDataSource">Available tables and settings for user</param>
		/// <param name="dbId">Database id</param>
		[HttpPost]
		[MVCValidateAntiForgeryToken]
		public void DataSourceSaveWhitelistPreference(List<DataSourceTable> tablesInDataSource, int dbId)
		{
			if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
			{
				// A failure audit is recorded before throwing; it looks up the data source's
				// display name by dbId, so it needs a valid id even on the denied path.
				AuditAddOrRemoveOfflineLookupTablesFail(dbId, FormsErrorCode.AccessDenied);
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
			}

			DataSource model = new DataSource(FormsAppContext.Current);

			// The stored table flags must be read before UpdateWhitelistInTables overwrites them,
			// otherwise the after-audit would compare the new settings with themselves; when
			// auditing is off an empty list is returned instead.
			List<DataSourceTable> originalDataSource = AuditBeforeAddOrRemoveOfflineLookupTables(model, dbId);

			model.UpdateWhitelistInTables(tablesInDataSource);

			// Diffs old and new offline flags table by table and records which tables were added
			// to or removed from offline lookup.
			AuditAfterAddOrRemoveOfflineLookupTables(model, dbId, originalDataSource, tablesInDataSource);
		}

        /// <summary>
        /// [POST] Save database connection given server, database, and user account info
        /// </summary>
        /// <param name="dbType">The ODBC type of the database</param>
        /// <param name="displayName">The display name of the datasource</param>
        /// <param name="server">The database server</param>
        /// <param name="db">The name of the database</param>
        /// <param name="user">The user account</param>
        /// <param name="pw">The pass word</param>
        /// <param name="edit"> Indicates wether a new datasource is being created or an existing one is being edited</param>
        /// <param name="dbId">Database ID</param>
        /// <returns>JSON Content</returns>
        [HttpPost]
        [CacheControl(HttpCacheability.NoCache)]
        [MVCValidateAntiForgeryToken]
        public ActionResult DataSourceSaveDatasource(int dbType, string displayName, string server, string db, string user, string pw, bool edit, int dbId = 0)
        {
            try
            {
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
                {
                    FormsErrorCode errorCode = FormsErrorCode.AccessDenied;

                    // The posted connection details are only used for the create-failure audit; an
                    // edit failure is audited by looking up the existing data source's name from
                    // dbId.
                    AuditDataSourceInfo newDataSourceInfo = new AuditDataSourceInfo(displayName, server, db, user);
                    if (edit)
                    {
						AuditChangeDataSourceFail(dbId, errorCode);
                    }
                    else
                    {
						AuditCreateDataSourceFail(newDataSourceInfo, errorCode);
                    }

                    throw LFFormsExceptionFactory.Current.NewException(errorCode);
                }

                // Calls the test action directly so a connection that cannot be opened aborts the
                // save before anything is registered; its JSON result is discarded and only its
                // exceptions matter.
                TestDatasource(dbType, server, db, user, pw, dbId);

				OdbcConnector.ClearRememberedColumns(); //Clear any cached column info for this repository since the ODBC type of this datasource might have been changed.

                DataSource model = new DataSource(FormsAppContext.Current);

                List<string> ruleNames = new List<string>();
                List<string> affectedRuleNames = new List<string>();

				var dataSourceInfo = new AuditDataSourceInfo();
				// Must run before RegisterDataSource: on an edit it copies the current name,
				// server, database and account into dataSourceInfo, which the change audit later
				// shows as the old values.
				AuditBeforeCreateOrChangeDataSource(model, dbId, edit, dataSourceInfo);

				// Add or edit the datasource and all its tables, columns, and stored procedures into the database. Also bring down lookup columns with exact name matches.
				DataSourceProfile results = model.RegisterDataSource(dbType, displayName, server, db, user, pw, edit, dbId, GetTimeZone(), ruleNames);

                //Update any LookUpRule metadata for this DB
                affectedRuleNames.AddRange(model.UpdateLookUpRules(dbId, results.caseSensitive));

                // Commit comes before any audit or response, so audit events are recorded only for
                // a save that was actually written; an exception in RegisterDataSource or
                // UpdateLookUpRules skips both the commit and the audits.
                FormsAppContext.Current.Commit();

                AuditDataSourceInfo auditAfter = new AuditDataSourceInfo(displayName, server, db, user);

                // This block audits when lookup rules were affected, and the last two branches
                // below audit when none were, so each successful save records exactly one create
                // or change event.
                if (ruleNames.Count > 0 || affectedRuleNames.Count > 0)
                {
                    if (edit)
                    {
                        AuditAfterChangeDataSource(dataSourceInfo, auditAfter, dbId, displayName);
                    }
                    else
                    {
                        AuditAfterCreateDataSource(results.dbId, displayName, auditAfter);
                    }
                }

                JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                // Three response shapes are built: with both kinds of affected rules Warning is a
                // list of two messages; with one kind it is a single message string; with none
                // there is no Warning and Status holds the added or updated text.
                if (ruleNames.Count > 0 && affectedRuleNames.Count > 0)
                {
                    List<string> info = new List<string>();
                    if (ruleNames.Count > 0)
                    {
                        // Distinct drops repeated rule names before joining; this combined case
                        // joins with "," while the single-kind branches below join with ", ".
                        info.Add(String.Format(Resources.WRN_BPS_LOOKUP_EFFECTED_SP, String.Join(",", ruleNames.Distinct().ToArray())));
                    }
                    if (affectedRuleNames.Count > 0)
                    {
                        info.Add(String.Format(Resources.WRN_BPS_LOOKUP_AFFECTED_COLUMN_CHANGE, String.Join(",", affectedRuleNames.Distinct().ToArray())));
                    }
                    // Both warnings are logged as one entry, separated by a CRLF line break.
                    FormsLoggingService.Current.LogWarning(FormsAppContext.Current, String.Join("\r\n", info), nameof(DataSourceSaveDatasource));

                    // Success is true on every warning branch and false on the two plain branches
                    // below; the client receives the registered profile as DataSource in all four.
                    return JsonContent(js.Serialize(new { Success = true, Warning = info, DataSource = results }));
                }
                else if (ruleNames.Count > 0)
                {
                    string warning = String.Format(Resources.WRN_BPS_LOOKUP_EFFECTED_SP, String.Join(", ", ruleNames.Distinct().ToArray()));
                    FormsLoggingService.Current.LogWarning(FormsAppContext.Current, warning.ToString(), nameof(DataSourceSaveDatasource));
                    return JsonContent(js.Serialize(new { Success = true, Warning = warning, DataSource = results }));
                }
                else if (affectedRuleNames.Count > 0)
                {
                    string warning2 = String.Format(Resources.WRN_BPS_LOOKUP_AFFECTED_COLUMN_CHANGE, String.Join(", ", affectedRuleNames.Distinct().ToArray()));
                    FormsLoggingService.Current.LogWarning(FormsAppContext.Current, warning2.ToString(), nameof(DataSourceSaveDatasource));
                    return JsonContent(js.Serialize(new { Success = true, Warning = warning2, DataSource = results }));
                }
                else if (edit)
                {
					AuditAfterChangeDataSource(dataSourceInfo, auditAfter, dbId, displayName);
                    return JsonContent(js.Serialize(new { Success = false, Status = String.Format(Resources.STR_DATASOURCE_UPDATED), DataSource = results }));
                }
                else
                {
					AuditAfterCreateDataSource(results.dbId, displayName, auditAfter);
                    return JsonContent(js.Serialize(new { Success = false, Status = String.Format(Resources.STR_DATASOURCE_ADDED), DataSource = results }));
                }
            }
            catch (Exception ex)
            {
                // Every exception from this action, including the AccessDenied raised above and
                // failures from the nested TestDatasource call, is logged and rethrown as
                // DataSourceTestConnectFail.
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(ex, FormsErrorCode.DataSourceTestConnectFail);
            }
        }

        /// <summary>
        /// [POST] Delete database connection
        /// </summary>
        /// <param name="sourceId">The database ID</param>
        [HttpPost]
        [CacheControl(HttpCacheability.NoCache)]
        [MVCValidateAntiForgeryToken]
        public ActionResult DataSourceDeleteDatasource(int sourceId)
        {
            try
            {
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
                {
                    FormsErrorCode errorCode = FormsErrorCode.AccessDenied;
                    // The failure audit reads the display name for sourceId before the exception
                    // is thrown, so the denied attempt is logged with a name.
                    AuditDataSourceDeleteFail(sourceId, errorCode);
                    throw LFFormsExceptionFactory.Current.NewException(errorCode);
                }

                DataSource model = new DataSource(FormsAppContext.Current);

                JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };

				// Reads the display name while the data source still exists so the delete audit
				// after Commit can still name it; returns an empty name when auditing is off.
				string dataSourceName = AuditBeforeDataSourceDelete(model, sourceId);

                model.DeleteDataSource(sourceId);
                // The delete is written here; the audit after it runs only if Commit succeeded.
                FormsAppContext.Current.Commit();

				AuditAfterDataSourceDelete(sourceId, dataSourceName);

                return JsonContent(js.Serialize(new { Status = String.Format(Resources.STR_DATASOURCE_DELETED) }));
            }
            catch (Exception ex)
            {
                // Any failure, including the AccessDenied above, is logged and replaced with
                // DataSourceDeleteFail.
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(ex, FormsErrorCode.DataSourceDeleteFail);
            }
        }

        /// <summary>
        /// [GET] Get columns for the datasource table by ID
        /// </summary>
        /// <param name="tableId">Datasource table ID</param>
        /// <returns></returns>
        [HttpGet]
        [CacheControl(HttpCacheability.NoCache)]
        public ContentResult DataSourceQueryColumns(int tableId)
        {
            try
            {
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AccessDenied);
                }

                JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                DataSource model = new DataSource(FormsAppContext.Current);
                return JsonContent(js.Serialize(new { Columns = model.GetDataSourceColumns(tableId) }));
            }
            catch (Exception ex)
            {
                // Failures in this read-only query are reported with the DataSourceSaveFail code,
                // as are those of the two metadata queries below.
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(ex, FormsErrorCode.DataSourceSaveFail);
            }
        }

		/// <summary>
		/// [GET] Get params for the datasource stored procedure by ID
		/// </summary>
		/// <param name="sourceId">Datasource stored procedure ID</param>
		/// <returns></returns>
		[HttpGet]
		[CacheControl(HttpCacheability.NoCache)]
		public ContentResult DataSourceQueryStoredProceduresParams(int sourceId)
		{
			try
			{
				if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
				{
					throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AccessDenied);
				}

				JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
				DataSource model = new DataSource(FormsAppContext.Current);
				return JsonContent(js.Serialize(new { Params = model.GetDataSourceStoredProc(sourceId) }));
			}
			catch (Exception ex)
			{
				throw LFFormsExceptionFactory.Current.NewExceptionToLog(ex, FormsErrorCode.DataSourceSaveFail);
			}
		}

        /// <summary>
        /// [GET] Get tables in datasource by ID
        /// </summary>
        /// <param name="dbId">Datasource ID</param>
        /// <returns></returns>
        [HttpGet]
        [CacheControl(HttpCacheability.NoCache)]
        public ContentResult DataSourceQueryMetadata(int dbId)
        {
            try
            {
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AccessDenied);
                }

                JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                DataSource model = new DataSource(FormsAppContext.Current);
                // Returns the tables and the stored procedures of one data source together, so the
                // client fills both lists from a single request.
                return JsonContent(js.Serialize(new { Tables = model.GetDataSource(dbId), StoredProcedures = model.GetStoredProcedures(dbId) }));
            }
            catch (Exception ex)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(ex, FormsErrorCode.DataSourceSaveFail);
            }
        }

        /// <summary>
        /// [GET] Return the business processes of the current tenant
        /// </summary>
        [HttpGet]
        [CacheControl(HttpCacheability.NoCache)]
        public ContentResult DataSourceQueryProcess()
        {
            if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AccessDenied);
            }

            JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
            ObnevioIdentity identity = HttpContext.User.Identity as ObnevioIdentity;
            DataSource model = new DataSource(FormsAppContext.Current);
            // The process list is taken for the caller's tenant from the identity, not from a
            // request argument.
            return JsonContent(js.Serialize(new { Processes = model.GetBPList(identity.TenantId) }));
        }

        /// <summary>
        /// [POST] Add or remove a business process from a datasource's process entries
        /// </summary>
		/// <param name="bpIds">Ids of the Business Processes</param>
        /// <param name="sourceId">ID of the datasource</param>
        [HttpPost]
        [CacheControl(HttpCacheability.NoCache)]
        [MVCValidateAntiForgeryToken]
        public ContentResult DataSourceAddRemoveProcess(int[] bpIds, int sourceId)
        {
            try
            {
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator))
                {
					FormsErrorCode errorCode = FormsErrorCode.AccessDenied;

					// As with the other failure audits, the data source's display name is looked
					// up by sourceId before throwing.
					AuditDataSourceProcessesAddOrRemoveFail(sourceId, errorCode);
                    throw LFFormsExceptionFactory.Current.NewException(errorCode);
                }

                JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                // The service receives the shared context and role provider, and fills the two
                // dictionaries with id to name entries for the processes whose link it removed or
                // added.
                DataSourceSecurityService model = new DataSourceSecurityService(FormsAppContext.Current, LfFormsRoles.Current, null);

                Dictionary<int, string> removedProcesses = new Dictionary<int, string>();
                Dictionary<int, string> addedProcesses = new Dictionary<int, string>();

                // queries the appropriate BPs and checks them appropriately and then adds or removes Datasource as needed
                model.UpdateDataSourceBusinessProcessLink(bpIds, sourceId, removedProcesses, addedProcesses);

                // updates the changes made to cf_data_source_business_process_link
                FormsAppContext.Current.Commit();

				// Auditing happens after Commit, using the name lists collected by
				// UpdateDataSourceBusinessProcessLink and the display name read again by id.
				if (FormsAuditingService.Current.AuditEventLoggerEnabled)
				{
					DataSource datasourceModel = new DataSource(FormsAppContext.Current);
					DataSourceProfile existingDataSource = datasourceModel.GetDataSourceProfileById(sourceId, GetTimeZone());

					FormsAuditEventFactory.DataSourceProcessesAddOrRemove(Request.UserAgent, HttpContext.User.Identity, sourceId, existingDataSource.displayName, removedProcesses.Values.ToArray(), addedProcesses.Values.ToArray()).Record();
				}

                return JsonContent(js.Serialize(new { addedProccesses = removedProcesses.Keys, removedProccesses = addedProcesses.Keys }));
            }
            catch (Exception ex)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(ex, FormsErrorCode.DataSourceAssociationFail);
            }
        }

	#endregion

	#region Methods used by Data Retention Tab

		/// <summary>
		/// [POST] Updates data retention settings
		/// </summary>
		/// <param name="policy">Object of type RetentionPolicyDC that holds the new settings</param>
		[HttpPost]
		[MVCValidateAntiForgeryToken]
		public void UpdateRetentionInfo(RetentionPolicyDC policy)
		{
			// Retention settings are global, so the role check uses global scope rather than the
			// current tenant.
			if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator, TenantScope.Global))
			{
				FormsErrorCode errorCode = FormsErrorCode.AccessDenied;
				AuditDataMaintenanceSettingsChangeFail(policy, errorCode);
                throw LFFormsExceptionFactory.Current.NewException(errorCode);
			}

			// Captures the current settings before any write so the audit can show old versus new
			// values; it is null when auditing is disabled.
			var oldModel = AuditBeforeDataMaintenanceSettingsChange();

			// These stay at DateTime.MinValue when the posted text does not parse; then the stored
			// time is left unchanged, but the audit model still receives MinValue.
			DateTime clearingTime = new DateTime();
			DateTime endTime = new DateTime();
			try
			{
				// The repository is created in a using block so it is disposed once all settings
				// are written, before the after-audit reads the user's time zone.
				using (var optionRepository = new OptionRepository(FormsAppContext.Current))
				{
					// Save UI changes to database
					optionRepository.SetFormsOptions(OptionKeys.DataRetentionEnabled, policy.InstanceDataRetentionEnabled.ToString(), true);
					// Values are stored with ToString(); a null day count from a nullable property
					// becomes an empty string rather than "0".
					optionRepository.SetFormsOptions(OptionKeys.DataRetentionDays, policy.InstanceDataRetentionDays.ToString(), true);

					optionRepository.SetFormsOptions(OptionKeys.DataRetentionIncludeStatsEnabled, policy.InstanceStatsRetentionEnabled.ToString(), true);
					optionRepository.SetFormsOptions(OptionKeys.DataRetentionIncludeStatsDays, policy.InstanceStatsRetentionDays.ToString(), true);

					optionRepository.SetFormsOptions(OptionKeys.FileRetentionEnabled, policy.FileRetentionEnabled.ToString(), true);
					optionRepository.SetFormsOptions(OptionKeys.FileRetentionDays, policy.FileRetentionDays.ToString(), true);

					optionRepository.SetFormsOptions(OptionKeys.UnreferencedFileRetentionEnabled, policy.UnreferencedFileRetentionEnabled.ToString(), true);
					optionRepository.SetFormsOptions(OptionKeys.UnreferencedFileRetentionDays, policy.UnreferencedFileRetentionDays.ToString(), true);

					optionRepository.SetFormsOptions(OptionKeys.AnonymousDraftsRetentionEnabled, policy.AnonymousDraftsRetentionEnabled.ToString(), true);
					optionRepository.SetFormsOptions(OptionKeys.AnonymousDraftsRetentionDays, policy.AnonymousDraftsRetentionDays.ToString(), true);

					optionRepository.SetFormsOptions(OptionKeys.AuthenticatedDraftsRetentionEnabled, policy.AuthenticatedDraftsRetentionEnabled.ToString(), true);
					optionRepository.SetFormsOptions(OptionKeys.AuthenticatedDraftsRetentionDays, policy.AuthenticatedDraftsRetentionDays.ToString(), true);

					optionRepository.SetFormsOptions(OptionKeys.LockInstanceData, policy.LockInstanceData.ToString(), true);
					optionRepository.SetFormsOptions(OptionKeys.LockInstanceStats, policy.LockInstanceStats.ToString(), true);
					optionRepository.SetFormsOptions(OptionKeys.LockFileUploads, policy.LockFileUploads.ToString(), true);

					// DateTime.TryParse reads the "hh:mm tt" text sent by the page under the
					// current culture; only the time of day is kept.
					if (DateTime.TryParse(policy.ClearingTime, out clearingTime))
					{
						// TimeSpan.ToString() writes the default 24-hour form, so "02:30 PM" is
						// stored as "14:30:00".
						optionRepository.SetFormsOptions(OptionKeys.DataRetentionScheduledTime, clearingTime.TimeOfDay.ToString(), true);
					}
					if (DateTime.TryParse(policy.EndTime, out endTime))
					{
						optionRepository.SetFormsOptions(OptionKeys.DataRetentionScheduledEndTime, endTime.TimeOfDay.ToString(), true);
					}

					// The end-time flag is written on every save, even when the end time itself
					// did not parse and was left unchanged.
					optionRepository.SetFormsOptions(OptionKeys.DataRetentionScheduledEndTimeEnabled, policy.EndTimeEnabled.ToString(), true);

					//Update active Routing Engine's retention times now. This will update the retention timer.
					var serviceProxy = new RoutingEngineServiceProxy();
					// The timer reset is only requested when the routing engine reports that it is
					// running; otherwise the new times are picked up from the stored options
					// later.
					if (serviceProxy.IsRoutingEngineRunning())
					{
						//It will call the routing engine to reset the retention timers as needed. If this call fails due to 
						//routing engine not running or communication error, we will ignore it as the timer will be refreshed when 
						//routing engine is restarted or the timer is scheduled to reset.
						serviceProxy.ResetDataRetentionTimer();
					}
				}
				// Runs after the using block has disposed the repository; its own time-zone lookup
				// can throw, and that is caught below like any write failure.
				AuditAfterDataMaintenanceSettingsChange(policy, oldModel, clearingTime, endTime);
			}
			catch (Exception ex)
			{
				// Any failure in writing, resetting the timer or auditing is logged and rethrown
				// as DataSourceAssociationFail; settings written before the failure are not rolled
				// back here.
				throw LFFormsExceptionFactory.Current.NewExceptionToLog(ex, FormsErrorCode.DataSourceAssociationFail);
			}
		}

		/// <summary>
		/// Row shape for the unreferenced attachment query; the lower-case property names match the
		/// column aliases totalCount and totalSize.
		/// </summary>
		class AttachmentStat
		{
			public int totalCount { get; set; }
			/// <summary>
			/// Nullable because SQL SUM returns NULL when no attachment is unreferenced.
			/// </summary>
			public long? totalSize { get; set; }
		}

		#endregion

		#region Private methods

		private async Task<AttachmentStat> GetUnreferencedAttsStats()
		{
			// The helper repeats the global role check itself, so it refuses callers without the
			// role even if called from an action that did not check first.
			if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ConfigurationTaskbarAdministrator, TenantScope.Global))
			{
				throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AccessDenied);
			}

			// Runs the raw SQL through the persistence context and maps each row to
			// AttachmentStat; ConfigureAwait(false) does not resume on the captured request
			// context.
			var results = (await FormsAppContext.Current.GetPersistenceContext().GetTypedDataFromDBAsync<AttachmentStat>(GetUnreferencedAttachmentStatsQuery).ConfigureAwait(false));
			// The aggregate query yields a single row, so FirstOrDefault returns that row rather
			// than null.
			return results.FirstOrDefault();
		}

		private List<DataSourceTable> AuditBeforeAddOrRemoveOfflineLookupTables(DataSource datasource, int dbId)
		{
			// Returns an empty list when auditing is off; the matching after-audit also returns
			// early then, so the empty list is never indexed.
			if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
			{
				// this is a pre-caution in case that audit is disabled at that point
				return new List<DataSourceTable>();
			}

			// Reads the tables as currently stored, with their offline flags, before the new
			// whitelist is saved.
			return datasource.GetDataSource(dbId);
		}

		private void AuditAfterAddOrRemoveOfflineLookupTables(DataSource datasource, int dbId, List<DataSourceTable> oldTableStatus, List<DataSourceTable> tablesInDataSource)
		{
			if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
			{
				return;
			}

			// Looks up the profile only to get the display name for the audit event.
			DataSourceProfile existingDataSource = datasource.GetDataSourceProfileById(dbId, GetTimeZone());

			List<string> addedTables = new List<string>();
			List<string> removedTables = new List<string>();
			// Pairs the posted and stored lists by index, so both must list the tables in the same
			// order and the stored list must be at least as long. Example: old [A off, B on] and
			// new [A on, B off] give added [A] and removed [B].
			for (int i = 0; i < tablesInDataSource.Count(); i++)
			{
				DataSourceTable oldTable = oldTableStatus[i];
				DataSourceTable currentTable = tablesInDataSource[i];
				if (!oldTable.allowOffline && currentTable.allowOffline)
				{
					// Names come from the stored table; a table whose flag did not change is in
					// neither list.
					addedTables.Add(oldTable.name);
				}
				if (oldTable.allowOffline && !currentTable.allowOffline)
				{
					removedTables.Add(oldTable.name);
				}
			}

			// Records one event for the data source holding both the added and removed table
			// names.
			FormsAuditEventFactory.OfflineLookupTablesAddOrRemove(Request.UserAgent, HttpContext.User.Identity, dbId, existingDataSource.displayName, addedTables.ToArray(), removedTables.ToArray()).Record();
		}

		private void AuditBeforeCreateOrChangeDataSource(DataSource dataSource, int dbId, bool edit, AuditDataSourceInfo oldDataSource)
		{
			if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
			{
				return;
			}

			// Get the original settings of the datasource, to be used when logging a change or update event.
			if (edit)
			{
				// Only edits have an earlier state to capture; for a create, oldDataSource stays
				// as constructed with no values.
				DataSourceProfile existingDataSource = dataSource.GetDataSourceProfileById(dbId, GetTimeZone());
				oldDataSource.DataSourceName = existingDataSource.displayName;
				oldDataSource.DataSourceServer = existingDataSource.server;
				oldDataSource.DataSourceDatabase = existingDataSource.db;
				oldDataSource.DataSourceAccount = existingDataSource.user;
			}
		}

		private void AuditAfterChangeDataSource(AuditDataSourceInfo oldDataSource, AuditDataSourceInfo newDataSource, int dbId, string displayName)
		{
			if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
			{
				return;
			}

			FormsAuditEventFactory.DataSourceChange(Request.UserAgent, HttpContext.User.Identity, dbId, displayName, oldDataSource, newDataSource).Record();
		}

		private void AuditAfterCreateDataSource(int dbId, string displayName, AuditDataSourceInfo dataSourceInfo)
		{
			if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
			{
				return;
			}

			FormsAuditEventFactory.DataSourceCreate(Request.UserAgent, HttpContext.User.Identity, dbId, displayName, dataSourceInfo).Record();
		}

		private string AuditBeforeDataSourceDelete(DataSource dataSource, int sourceId)
		{
			if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
			{
				// Returns an empty name when auditing is off; the after-delete audit also returns
				// early then, so this value is not recorded.
				return "";
			}

			DataSourceProfile sourceForQuery = dataSource.GetDataSourceProfileById(sourceId, GetTimeZone());
			return sourceForQuery.displayName;
		}

		private void AuditAfterDataSourceDelete(int sourceId, string dataSourceName)
		{
			if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
			{
				return;
			}

			FormsAuditEventFactory.DataSourceDelete(Request.UserAgent, HttpContext.User.Identity, sourceId, dataSourceName).Record();
		}

		private AduitDataMaintenanceModel AuditBeforeDataMaintenanceSettingsChange()
		{
			if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
			{
				// Returns null when auditing is off; AuditAfterDataMaintenanceSettingsChange also
				// returns early then and never reads it.
				return null;
			}

			AduitDataMaintenanceModel oldModel = new AduitDataMaintenanceModel();
			using (var optionRepository = new OptionRepository(FormsAppContext.Current))
			{
				// Get all original value
				oldModel.IsInstanceDataRetentionEnabled = bool.Parse(optionRepository.GetFormsOptions(OptionKeys.DataRetentionEnabled, true, "False"));
				oldModel.IsInstanceStatsRetentionEnabled = bool.Parse(optionRepository.GetFormsOptions(OptionKeys.DataRetentionIncludeStatsEnabled, true, "False"));
				oldModel.IsFileRetentionEnabled = bool.Parse(optionRepository.GetFormsOptions(OptionKeys.FileRetentionEnabled, true, "False"));
				oldModel.IsUnreferencedFileRetentionEnabled = optionRepository.GetUnreferencedFileRetentionEnabled();
				oldModel.IsAnonymousDraftsRetentionEnabled = optionRepository.GetAnonymousDraftsRetentionEnabled();
				oldModel.IsAuthenticatedDraftsRetentionEnabled = optionRepository.GetAuthenticatedDraftsRetentionEnabled();

				// Day counts are parsed with int.Parse, so an empty or non-numeric stored value
				// throws here.
				oldModel.InstanceDataRetentionDays = int.Parse(optionRepository.GetFormsOptions(OptionKeys.DataRetentionDays, true, "0"));
				oldModel.InstanceStatsRetentionDays = int.Parse(optionRepository.GetFormsOptions(OptionKeys.DataRetentionIncludeStatsDays, true, "0"));
				oldModel.FileRetentionDays = int.Parse(optionRepository.GetFormsOptions(OptionKeys.FileRetentionDays, true, "0"));
				oldModel.UnreferencedFileRetentionDays = optionRepository.GetUnreferencedFileRetentionDays();
				oldModel.AnonymousDraftsRetentionDays = optionRepository.GetAnonymousDraftsRetentionDays();
				oldModel.AuthenticatedDraftsRetentionDays = optionRepository.GetAuthenticatedDraftsRetentionDays();

				// Lock flags are held in the audit model as uint, 1 for true and 0 for false, via
				// convertToUnit.
				oldModel.IsLockInstanceDataEnabled = convertToUnit(bool.Parse(optionRepository.GetFormsOptions(OptionKeys.LockInstanceData, true, "False")));
				oldModel.IsLockInstanceStatsEnabled = convertToUnit(bool.Parse(optionRepository.GetFormsOptions(OptionKeys.LockInstanceStats, true, "False")));
				oldModel.IsLockFileUploadsEnabled = convertToUnit(bool.Parse(optionRepository.GetFormsOptions(OptionKeys.LockFileUploads, true, "False")));
				oldModel.IsRetentionScheduledEndTimeEnabled = bool.Parse(optionRepository.GetFormsOptions(OptionKeys.DataRetentionScheduledEndTimeEnabled, true, "False"));

				// The scheduled start and end times are read as DateTime values through dedicated
				// getters instead of parsing option strings.
				oldModel.RetentionScheduledTime = optionRepository.GetDataRetentionScheduledTimeDateTime();
				oldModel.RetentionScheduledEndTime = optionRepository.GetDataRetentionScheduledEndTimeDateTime();
			}

			return oldModel;
		}

		private void AuditAfterDataMaintenanceSettingsChange(RetentionPolicyDC policy, AduitDataMaintenanceModel oldModel, DateTime clearingTime, DateTime endTime)
		{
			if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
			{
				return;
			}

			// Builds the new-state model from the posted policy and the parsed times.
			AduitDataMaintenanceModel newModel = ConvertToAduitDataMaintenanceModel(policy, clearingTime, endTime);

			var repository = new UserRepository(FormsAppContext.Current);
			// Resolves the caller's time zone from their SID; FindSystemTimeZoneById throws
			// TimeZoneNotFoundException when the returned id is unknown to the system.
			TimeZoneInfo timezone = TimeZoneInfo.FindSystemTimeZoneById(repository.TryGetTimeZoneBySID(((ObnevioIdentity)HttpContext.User.Identity).SID));

			FormsAuditEventFactory.DataMaintenanceSettingsChange(Request.UserAgent, HttpContext.User.Identity, oldModel, newModel, timezone).Record();
		}

		private void AuditCreateDataSourceFail(AuditDataSourceInfo newDataSourceInfo, FormsErrorCode errorCode)
		{
			if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
			{
				return;
			}

			// The failure event uses the overload without a data source id, since none exists for
			// a creation that never happened.
			FormsAuditEventFactory.DataSourceCreate(Request.UserAgent, HttpContext.User.Identity, newDataSourceInfo).RecordFailure(errorCode);
		}

		private void AuditChangeDataSourceFail(int dbId, FormsErrorCode errorCode)
		{
			if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
			{
				return;
			}

			DataSource model = new DataSource(FormsAppContext.Current);
			DataSourceProfile existingDataSource = model.GetDataSourceProfileById(dbId, GetTimeZone());
			AuditDataSourceInfo newDataSourceInfo = new AuditDataSourceInfo();
			// The same empty info object is passed as both old and new values, so the failure
			// event carries only the id, display name and error code.
			FormsAuditEventFactory.DataSourceChange(Request.UserAgent, HttpContext.User.Identity, dbId, existingDataSource.displayName, newDataSourceInfo, newDataSourceInfo).RecordFailure(errorCode);
		}

		private void AuditAddOrRemoveOfflineLookupTablesFail(int dbId, FormsErrorCode errorCode)
		{
			if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
			{
				return;
			}

			DataSource datasource = new DataSource(FormsAppContext.Current);
			string displayName = datasource.GetDataSourceProfileById(dbId, GetTimeZone()).displayName;
			// Empty added and removed lists are recorded because nothing was changed on the denied
			// path.
			FormsAuditEventFactory.OfflineLookupTablesAddOrRemove(Request.UserAgent, HttpContext.User.Identity, dbId, displayName, new string[] { }, new string[] { }).RecordFailure(errorCode);
		}

		private void AuditDataSourceDeleteFail(int dataSourceId, FormsErrorCode errorCode)
		{
			if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
			{
				return;
			}

			DataSource datasource = new DataSource(FormsAppContext.Current);
			string displayName = datasource.GetDataSourceProfileById(dataSourceId, GetTimeZone()).displayName;
			FormsAuditEventFactory.DataSourceDelete(Request.UserAgent, HttpContext.User.Identity, dataSourceId, displayName).RecordFailure(errorCode);
		}

		private void AuditDataSourceProcessesAddOrRemoveFail(int sourceId, FormsErrorCode errorCode)
		{
			if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
			{
				return;
			}

			DataSource datasource = new DataSource(FormsAppContext.Current);
			string displayName = datasource.GetDataSourceProfileById(sourceId, GetTimeZone()).displayName;
			FormsAuditEventFactory.DataSourceProcessesAddOrRemove(Request.UserAgent, HttpContext.User.Identity, sourceId, displayName, new string[] { }, new string[] { }).RecordFailure(errorCode);
		}

		private void AuditDataMaintenanceSettingsChangeFail(RetentionPolicyDC policy, FormsErrorCode errorCode)
		{
			if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
			{
				return;
			}

			AduitDataMaintenanceModel emptyModel = new AduitDataMaintenanceModel();
			// Both models are empty and the time zone is null, since no settings were read or
			// written before the denial.
			FormsAuditEventFactory.DataMaintenanceSettingsChange(Request.UserAgent, HttpContext.User.Identity, emptyModel, emptyModel, null).RecordFailure(errorCode);
		}

		/// <summary>
		/// Maps true to 1 and false to 0 for the uint lock fields of the audit model.
		/// </summary>
		private uint convertToUnit(bool value)
		{
			return value ? 1u : 0u;
		}

		private AduitDataMaintenanceModel ConvertToAduitDataMaintenanceModel(RetentionPolicyDC policy, DateTime clearingTime, DateTime endTime)
		{
			// Null day counts become 0 in the audit, except UnreferencedFileRetentionDays, which
			// becomes 7; a policy with UnreferencedFileRetentionDays null and FileRetentionDays
			// null is audited as 7 and 0 days.
			AduitDataMaintenanceModel model = new AduitDataMaintenanceModel()
			{
				IsInstanceDataRetentionEnabled = policy.InstanceDataRetentionEnabled,
				InstanceDataRetentionDays = policy.InstanceDataRetentionDays ?? 0,

				IsInstanceStatsRetentionEnabled = policy.InstanceStatsRetentionEnabled,
				InstanceStatsRetentionDays = policy.InstanceStatsRetentionDays ?? 0,

				IsFileRetentionEnabled = policy.FileRetentionEnabled,
				FileRetentionDays = policy.FileRetentionDays ?? 0,

				IsUnreferencedFileRetentionEnabled = policy.UnreferencedFileRetentionEnabled,
				UnreferencedFileRetentionDays = policy.UnreferencedFileRetentionDays ?? 7,

				IsAnonymousDraftsRetentionEnabled = policy.AnonymousDraftsRetentionEnabled,
				AnonymousDraftsRetentionDays = policy.AnonymousDraftsRetentionDays ?? 0,

				IsAuthenticatedDraftsRetentionEnabled = policy.AuthenticatedDraftsRetentionEnabled,
				AuthenticatedDraftsRetentionDays = policy.AuthenticatedDraftsRetentionDays ?? 0,

				IsLockInstanceDataEnabled = convertToUnit(policy.LockInstanceData),
				IsLockInstanceStatsEnabled = convertToUnit(policy.LockInstanceStats),
				IsLockFileUploadsEnabled = convertToUnit(policy.LockFileUploads),

				IsRetentionScheduledEndTimeEnabled = policy.EndTimeEnabled,
				RetentionScheduledTime = clearingTime,
				RetentionScheduledEndTime = endTime
			};

			return model;
		}
		#endregion
	}
}
