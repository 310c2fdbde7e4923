/*
 * Serves Web API endpoints that read from external data sources configured for forms. The two
 * form-facing actions run the same gate in order: license feature check, process lookup by form,
 * authority check, then a test that the requested data source id is reachable from an enabled,
 * offline-allowed lookup rule on that form. Only then do they fetch data or a definition through a
 * lazily created ExternalDatabaseServices, serialize it to JSON, encrypt it and return it as
 * Base64 in EncryptedDC. The table and stored-procedure actions return name lists without
 * encryption, gated either by the administrators role or by data source security checks.
 */
using E_Forms.Handlers;
using E_Forms.WebApi.Version1.QueryServices;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.SharedServices.QueryServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Web.Http;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class ExternalDatabaseController : MainController
    {
        #region svcs

        private ExternalDatabaseServices _ExternalDatabaseServices;

        #endregion svcs

        #region Repo

        private IBusinessProcessRepository _businessRepository;
        /// <summary>
        /// Created on first access from the current app context and reused afterwards by this
        /// controller instance.
        /// </summary>
        public IBusinessProcessRepository _BusinessRepository
        {
            get
            {
                if (_businessRepository == null)
                {
                    _businessRepository = new BusinessProcessRepository(_WebApiContext.AppContext);
                }
                return _businessRepository;
            }
        }

        #endregion Repo

        /// <summary>
        /// Returns the data source's data for a form; db_fields defaults to "all" here, whereas
        /// GetDefinition defaults to "id".
        /// </summary>
        [ActionName("DefaultWebApiAction")]
        public EncryptedDC Get(int id, int formId, string resumeId = null, string db_fields = "all")
        {
            LicenseFeatures license = StaticLicenseFeatures.GetLicenseFeatures();
            if (!license.HasFeature(LicenseFeatures.FeatureList.FORMS))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BUSINESS_APP_GENERIC);
            }

            // The process found for formId is handed to CheckAuthority below, which is called with
            // publishing right required and owner-role bypass set.
            cf_bp_processes process = _BusinessRepository.GetProcessByFormId(formId, ProcessPreLoading.OPTIONS);

            LFAuthService.CheckAuthority(
                appContext: _WebApiContext.AppContext,
                process: process,
                allowedFormIDs: formId,
                resumeID: resumeId,
                requirePublishingRight: true,
                bypassOwnerRole: true);

            // Walks every field's column mappings, drops mappings whose lookup rule is disabled,
            // keeps data sources with allow_offline equal to 1 and collects their distinct ids. A
            // form with no such mappings yields an empty list, so any id is refused below.
            var allowedDataSources = cf_forms.GetFormById(_WebApiContext.AppContext, formId).cf_fields
                .Select(f => f.cf_field_column_mapping)
                .SelectMany(x => x)
                .Where(m => !m.cf_lookup_rules.IsDisabled)
                .Select(mapping => mapping.cf_lookup_rules.cf_external_datasources)
                .Where(d => d.allow_offline == 1)
                .Select(d => d.datasource_id)
                .Distinct()
                .ToList();

            if (!allowedDataSources.Contains(id))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NO_PRIVILEGE);
            }
            // Built only while the field is still null, so the db_fields of whichever call creates
            // it is the one kept for later calls on the same instance.
            if (_ExternalDatabaseServices == null)
            {
                _ExternalDatabaseServices = new ExternalDatabaseServices(db_fields);
            }

            var data = _ExternalDatabaseServices.Get(_WebApiContext.AppContext, id);

            using (MemoryStream tempStream = new MemoryStream())
            {
                // The extra data is a plain concatenation with no separator: id 5, formId 17 and
                // resumeId "r9" give "517r9", and a null resumeId adds nothing, giving "517".
                LFEncryptionProvider.Encrypt(
                    text: JsonConvert.SerializeObject(data),
                    passPhrase: "<EXTERNAL_DB_QUERY_KEY>",
                    extraData: id.ToString() + formId.ToString() + resumeId,
                    stream: tempStream);

                // The encrypted bytes are read back from the memory stream and Base64-encoded so
                // they travel as a JSON string.
                return new EncryptedDC
                {
                    Data = Convert.ToBase64String(tempStream.ToArray()),
                };
            }
        }

        /// <summary>
        /// Same gate and encryption as Get, but returns the data source definition instead of its
        /// data.
        /// </summary>
        [ActionName("Definition")]
        public EncryptedDC GetDefinition(int id, int formId, string resumeId = null, string db_fields = "id")
        {
            LicenseFeatures license = StaticLicenseFeatures.GetLicenseFeatures();
            if (!license.HasFeature(LicenseFeatures.FeatureList.FORMS))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BUSINESS_APP_GENERIC);
            }

            cf_bp_processes process = _BusinessRepository.GetProcessByFormId(formId, ProcessPreLoading.OPTIONS);

            LFAuthService.CheckAuthority(
                appContext: _WebApiContext.AppContext,
                process: process,
                allowedFormIDs: formId,
                resumeID: resumeId,
                requirePublishingRight: true,
                bypassOwnerRole: true);

            var allowedDataSources = cf_forms.GetFormById(_WebApiContext.AppContext, formId).cf_fields
                .Select(f => f.cf_field_column_mapping)
                .SelectMany(x => x)
                .Where(m => !m.cf_lookup_rules.IsDisabled)
                .Select(mapping => mapping.cf_lookup_rules.cf_external_datasources)
                .Where(d => d.allow_offline == 1)
                .Select(d => d.datasource_id)
                .Distinct()
                .ToList();

            if (!allowedDataSources.Contains(id))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NO_PRIVILEGE);
            }
            if (_ExternalDatabaseServices == null)
            {
                _ExternalDatabaseServices = new ExternalDatabaseServices(db_fields);
            }

            var data = _ExternalDatabaseServices.GetDefinition(_WebApiContext.AppContext, id);

            using (MemoryStream tempStream = new MemoryStream())
            {
                LFEncryptionProvider.Encrypt(
                    text: JsonConvert.SerializeObject(data),
                    passPhrase: "<EXTERNAL_DB_QUERY_KEY>",
                    extraData: id.ToString() + formId.ToString() + resumeId,
                    stream: tempStream);

                return new EncryptedDC
                {
                    Data = Convert.ToBase64String(tempStream.ToArray()),
                };
            }
        }

        /// <summary>
        /// Takes raw server, database and user values from the query string, so only members of the
        /// administrators role, checked without tenant scoping, may call it.
        /// </summary>
        [ActionName("queryTables")]
        [HttpGet]
        public List<string> GetTables(string server, string db, string user)
        {
            if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsSystemRole.ADMINISTRATORS, TenantScope.SkipTenantScope))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NO_PRIVILEGE);
            }
            return BusinessProcessUtil.GetTablesFromTargetDB(server, db, user);
        }

        [ActionName("queryTablesById")]
        [HttpGet]
        public List<string> GetTablesById(int databaseId, int bpId)
        {
            var dsSecurity = new DataSourceSecurityService(_WebApiContext.AppContext, LfFormsRoles.Current, null);

            // Access is granted if the user passes the data source check directly. It is also
            // granted if bpId is positive, the user holds FILE_NAMER on that process and the
            // process passes the data source check. With bpId 0, only the direct user check can
            // succeed, and the && chain stops before the role lookup.
            if (!(dsSecurity.CheckDataSourceSecurityByUser(databaseId) || (
                (bpId > 0) &&
                LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.FILE_NAMER, bpId, TenantScope.SkipTenantScope) &&
                dsSecurity.CheckDataSourceSecurityByProcess(bpId, databaseId))))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NO_PRIVILEGE);
            }

            return BusinessProcessUtil.GetTablesFromTargetDB(_WebApiContext.AppContext, databaseId);
        }

        [ActionName("queryStoredProcedures")]
        [HttpGet]
        public List<string> GetStoredProcedures(string server, string db, string user)
        {
            if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsSystemRole.ADMINISTRATORS, TenantScope.SkipTenantScope))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NO_PRIVILEGE);
            }
            return BusinessProcessUtil.GetStoredProceduresFromTargetDB(server, db, user);
        }

        /// <summary>
        /// Same two-way access rule as GetTablesById, returning stored procedure names instead of
        /// table names.
        /// </summary>
        [ActionName("queryStoredProceduresById")]
        [HttpGet]
        public List<string> GetStoredProceduresById(int databaseId, int bpId)
        {
            var dsSecurity = new DataSourceSecurityService(_WebApiContext.AppContext, LfFormsRoles.Current, null);

            if (!(dsSecurity.CheckDataSourceSecurityByUser(databaseId) || (
                (bpId > 0) &&
                LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.FILE_NAMER, bpId, TenantScope.SkipTenantScope) &&
                dsSecurity.CheckDataSourceSecurityByProcess(bpId, databaseId))))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NO_PRIVILEGE);
            }

            return BusinessProcessUtil.GetStoredProceduresFromTargetDB(_WebApiContext.AppContext, databaseId);
        }

        #region DataContracts

        /// <summary>
        /// Wraps the Base64 ciphertext so it serializes as a single property named data.
        /// </summary>
        [DataContract]
        public class EncryptedDC
        {
            [DataMember(Name = "data")]
            public string Data { get; set; }
        }

        #endregion DataContracts
    }
}
