/*
 * Converts stored form entities into the FormDC contracts this Web API returns, and handles
 * creating, updating, deleting, renaming and saving both classic and modern forms, together with
 * their field rules, lookup rules, formulas and themes. The query parameters passed to a
 * constructor decide which sections get filled in: a sub-service is built for a section only when
 * its population mode is not None, and ConvertToDataContract skips any section whose sub-service
 * is null. The string "__NA" marks a name that was not selected or not supplied, and the create
 * and update paths treat it as no name. The save paths call AppContext.Commit at several points.
 * PerformTransaction wraps a group of steps in a single database transaction and runs nested calls
 * inline, so the modern conversion can chain Create, Get, the converter and SaveModernForm and
 * roll them back together.
 */
using E_Forms.Classes;
using E_Forms.Classes.FormConverter;
using E_Forms.Infrastructure;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using AngleSharp;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Attachments;
using QuaraZo.CommonUtils.Exceptions;
using PageType = QuaraZo.EntityModels.FormPageType;
using QuaraZo.FormulaParser;
using Rule = QuaraZo.Api.DataContract.Rule;
using AttributeDC = E_Forms.WebApi.Version1.DataContracts.AttributeDC;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Factories;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.EntityModels.Services;
using QuaraZo.SharedServices;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using E_Forms.WebApi.Version1.QueryServices.QueryParameters;
using WebCommonCtrls;
using E_Forms.Models.ViewModels.Design;
using ThemeModel = E_Forms.Models.ViewModels.Design.ThemeModel;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.Api.DataContract.Converters;
using static QuaraZo.EntityModels.cf_fields;
using FormDC = QuaraZo.SharedServices.DataContracts.FormDC;
using LogonUser = QuaraZo.SharedServices.QueryServices.LfFormsUser;
using FieldDC = E_Forms.WebApi.Version1.DataContracts.FieldDC;
using static QuaraZo.EntityModels.cf_bp_processes;
using static QuaraZo.EntityModels.cf_business_processes;
using T = QuaraZo.SharedServices.DataContracts;
using DataContract = QuaraZo.Api.DataContract;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public partial class FormServices : ApiQueryServices
    {
        #region Fields

        /// <summary>
        /// Holds the population modes and field selections for every section. Only the
        /// parameterless constructor leaves it null; in that case no sub-service is created and
        /// _FieldSelector returns null.
        /// </summary>
        private IFormQueryParameters _FormQueryParameters;
        /// <summary>
        /// Only the string-based constructor sets this, through InitialziePreLoadingMode. The
        /// IFormQueryParameters constructor leaves it at its type default, and Get passes it to
        /// QueryByKey to decide which related data is loaded with the form.
        /// </summary>
        private FormPreLoadingComponents _FormPreLoadingMode;
        /// <summary>
        /// These sub-services are non-null only when IntializeSubServices finds parameters for
        /// their section with a population mode other than None. A null one means that section is
        /// left out of every converted FormDC.
        /// </summary>
        private FieldServices _FieldServices;
        private FieldRuleServices _FieldRuleServices;
        private AttributeServices _AttributeService;
        private LookupRuleServices _LookupRuleServices;
        private ThemeServices _ThemeServices;
        private IFieldsSelector _fieldSelector;
        /// <summary>
        /// These are end markers that close container fields. Filtering them out keeps them from
        /// producing attribute entries or FieldDC rows.
        /// </summary>
        private static string[] ExcludedFieldType = { "table-end", "collection-end", "geolocation-end", "section-end" };
        /// <summary>
        /// The query parameters object also serves as the field selector. It is cast on first use
        /// and cached. If the parameters do not implement IFieldsSelector, the cast throws
        /// InvalidCastException.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                // Once cached, the selector is not re-read, even if _FormQueryParameters changes
                // later.
                if (_fieldSelector == null)
                {
                    if (_FormQueryParameters != null)
                    {
                        _fieldSelector = (IFieldsSelector)_FormQueryParameters;
                    }
                }
                return _fieldSelector;
            }
        }
        /// <summary>
        /// Every other constructor chains to the parameterless one through this(), so this query
        /// object always exists.
        /// </summary>
        FormQueryObject _FormQueryObject;
        #endregion

        #region Constructors
        /// <summary>
        /// This constructor creates no sub-services and no parameters. Any member that reads
        /// _FormQueryParameters or _FieldSelector through this instance depends on fields that stay
        /// null.
        /// </summary>
        public FormServices() : base()
        {
            _FormQueryObject = new FormQueryObject();
        }

        /// <summary>
        /// This constructor builds the sub-services from the given parameters but does not copy
        /// their PreLoadingComponents into _FormPreLoadingMode.
        /// </summary>
        public FormServices(IFormQueryParameters formQueryParameters) : this()
        {
            this._FormQueryParameters = formQueryParameters;
            IntializeSubServices();
        }

        /// <summary>
        /// The arguments come in mode/fields pairs for the form, field, attribute, variable and
        /// lookup rule sections. The field rule and theme sections take only a mode.
        /// </summary>
        public FormServices(string formMode, string formFields,
            string fieldMode, string fieldFields,
            string fieldRuleMode, 
            string attributeMode, string attribute_fields,
            string variableMode, string variable_fields,
            string lookupRuleMode, string lookupRuleField,
            string themeMode
            ) : this()
        {
            _FormQueryParameters = new FormQueryParameters(
                formMode, formFields,
                fieldMode, fieldFields,
                fieldRuleMode,
                attributeMode, attribute_fields,
                variableMode, variable_fields,
                lookupRuleMode, lookupRuleField,
                themeMode);
            // Sub-services are built first, then the preloading components are copied from the
            // same parameters object.
            IntializeSubServices();
            InitialziePreLoadingMode();
        }
        #endregion

        #region Properties
        /// <summary>
        /// This reads the form population mode directly, so it needs _FormQueryParameters to have
        /// been set by a constructor.
        /// </summary>
        public override bool IsPopulationNone
        {
            get
            {
                return this._FormQueryParameters.FormPopulationMode == FormListingMode.None;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// A section gets a service only when its parameters exist and its mode is not None. This
        /// lets ConvertToDataContract use a null check as its "skip" test.
        /// </summary>
        protected void IntializeSubServices()
        {
            if (_FormQueryParameters != null)
            {
                if (_FormQueryParameters.FieldQueryParameters != null && _FormQueryParameters.FieldQueryParameters.FieldPopulationMode != FieldListingMode.None)
                {
                    _FieldServices = new FieldServices(_FormQueryParameters.FieldQueryParameters);
                }

                if (_FormQueryParameters.FieldRuleQueryParameters != null && _FormQueryParameters.FieldRuleQueryParameters.FieldRulePopulationMode != FieldRuleListingMode.None)
                {
                    _FieldRuleServices = new FieldRuleServices(_FormQueryParameters.FieldRuleQueryParameters);
                }

                if (_FormQueryParameters.AttributeQueryParameters != null && _FormQueryParameters.AttributeQueryParameters.AttributePopulationMode != AttributeListingMode.None)
                {
                    _AttributeService = new AttributeServices(_FormQueryParameters.AttributeQueryParameters);
                }

                if (_FormQueryParameters.LookupRuleQueryParameters != null && _FormQueryParameters.LookupRuleQueryParameters.LookupRulePopulationMode != LookupRuleListingMode.None)
                {
                    _LookupRuleServices = new LookupRuleServices(_FormQueryParameters.LookupRuleQueryParameters);
                }

                if (_FormQueryParameters.ThemeQueryParameters != null && _FormQueryParameters.ThemeQueryParameters.ThemePopulationMode != ThemeListingMode.None)
                {
                    _ThemeServices = new ThemeServices(_FormQueryParameters.ThemeQueryParameters);
                }
            }
        }

        /// <summary>
        /// This copies the preloading choice so Get can pass it to QueryByKey.
        /// </summary>
        protected void InitialziePreLoadingMode()
        {
            _FormPreLoadingMode = _FormQueryParameters.PreLoadingComponents;
        }

        /// <summary>
        /// The result is built from the first updated-info row whose page_type matches pageType.
        /// When there is no such row, an empty LastModifiedInfoDC is returned with both properties
        /// unset.
        /// </summary>
        public LastModifiedInfoDC GetLastModifiedInfo(IWebApiContext webApiContext, cf_forms form, FormPageType pageType)
        {
            LastModifiedInfoDC renderDateTimeAndUser = new LastModifiedInfoDC();
            // Page types are stored as shorts, so the enum is cast for the comparison.
            cf_forms_updated_info lastRenderedInfo = form.cf_forms_updated_info.FirstOrDefault(f => f.page_type == (short)pageType);
            if (lastRenderedInfo != null)
            {
                if(lastRenderedInfo.updated_date != null)
                {
                    renderDateTimeAndUser.LastModifiedTime = DateTimeHelper.DateTimeToTimeStamp((DateTime)lastRenderedInfo.updated_date).ToString();
                }
                if(lastRenderedInfo.updated_by_snapshot_id != null)
                {
                    cf_user_snapshot renderedBy = cf_user_snapshot.GetSnapshot(webApiContext.AppContext, (int)lastRenderedInfo.updated_by_snapshot_id);
                    // When the snapshot has an empty display name, the username is used instead.
                    renderDateTimeAndUser.LastModifiedUser = string.IsNullOrEmpty(renderedBy.displayname) ? renderedBy.username : renderedBy.displayname;
                }
            }
            return renderDateTimeAndUser;
        }

        /// <summary>
        /// Get form by form Id
        /// </summary>
        /// <param name="webApiContext"></param>
        /// <param name="formId"></param>
        /// <returns></returns>
        public virtual FormDC Get(IWebApiContext webApiContext, int formId)
        {
            // The form is loaded with whatever related data _FormPreLoadingMode selects, then
            // converted with this instance's sub-services and field selector.
            IEntityContext context = webApiContext.AppContext;
            cf_forms form = this._FormQueryObject.QueryByKey(formId, this._FormPreLoadingMode, context);
            if (form == null)
            {
                // A missing id is logged and raised as FormNotFound, with the resource message
                // formatted with the id.
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.FormNotFound, new object[] { String.Format(FormsResource.Properties.Resources.ERR_FORM_NOT_EXIST, formId) });
            }

            return ConvertToDataContract(form);
        }

        /// <summary>
        ///  Get a list of forms
        /// </summary>
        /// <param name="formList"></param>
        /// <returns></returns>
        public FormDCList Get(IEnumerable<cf_forms> formList)
        {
            // When the form section is not requested, this returns null rather than an empty list,
            // so callers must handle null.
            if (_FormQueryParameters.FormPopulationMode == FormListingMode.None)
            {
                return null;
            }

            // The input is materialized once before conversion, so a deferred query is not
            // enumerated again while each item is converted.
            List<cf_forms> listCollection = formList.ToList();
            FormDCList formsList = new FormDCList();
            foreach (cf_forms form in listCollection)
            {
                formsList.Add(this.ConvertToDataContract(form));
            }

            return formsList;
        }

        /// <summary>
        /// Each section is filled only when its sub-service exists or the selector picks the
        /// property. The optional repository supplies the global file settings and storage
        /// location; without it those four properties stay unset. Settings, type, error message,
        /// pagination, CSS and script are always filled.
        /// </summary>
        public FormDC ConvertToDataContract(cf_forms form, IOptionRepository optionRepository = null)
        {
            FormDC FormDC = new FormDC();
            // An unselected name becomes "__NA" rather than null. Create, CreateModernForm and
            // Update treat that value as "no name".
            FormDC.Name = _FieldSelector.IsSelected(() => FormDC.Name) ? form.name : "__NA";
            if (_FieldSelector.IsSelected(() => FormDC.Id)) FormDC.Id = form.form_id;
            if (_FieldSelector.IsSelected(() => FormDC.DateUpdated)) FormDC.DateUpdated = form.date_updated;

            // Fields and their formulas come from the same cf_fields collection, so both are
            // either present or absent together.
            if (_FieldServices != null)
            {
                FormDC.FieldDCList = _FieldServices.Get(form.cf_fields);
				FormDC.FormulaList = _FieldServices.GetFormulas(form.cf_fields);
			}
            
            if (_FieldRuleServices != null)
            {
                FormDC.FieldRuleDCList = _FieldRuleServices.Get(form.cf_rules);
            }

            if (_AttributeService != null)
            {
                
                // Only real fields that have a dataset contribute an attribute, in layout position
                // order. This query does not remove duplicates when two fields share a dataset.
                FormDC.Attributes = _AttributeService.Get(form.cf_fields
                    .Where(i => !ExcludedFieldType.Contains(i.type) && i.cf_bp_dataset != null)
                    .OrderBy(i => i.position).Select(i => i.cf_bp_dataset));
            }

            if (_LookupRuleServices != null)
            {
                // Keying by lookup_rule_id collapses a rule used by several column mappings into
                // one entry. Rules mapped to field columns are added first, in field position
                // order.
                Dictionary<int, cf_lookup_rules> rulesDic = new Dictionary<int, cf_lookup_rules>();

                // adding rules already used in the form
                foreach (cf_fields field in form.cf_fields.OrderBy(i => i.position).ToList())
                {
                    foreach (cf_field_column_mapping col in field.cf_field_column_mapping.ToList())
                    {
                        // A later mapping to the same rule id overwrites the key with the same
                        // rule, so each rule appears once.
                        rulesDic[col.cf_lookup_rules.lookup_rule_id] = col.cf_lookup_rules;
                    }
                }

                // adding rules not being used
                foreach (cf_lookup_rules rule in form.cf_lookup_tokens.Where(i => i.cf_lookup_rules.cf_field_column_mapping.Count == 0).Select(z => z.cf_lookup_rules).ToList())
                {
                    // Tokens whose rule has no column mappings add rules that no field uses yet,
                    // so those rules are still returned to the designer.
                    rulesDic[rule.lookup_rule_id] = rule;
                }

                // Only the deduplicated values are passed on, so the returned list has one entry
                // per lookup rule id.
                FormDC.LookUpRulesList = _LookupRuleServices.Get(rulesDic.Values);
            }

            if (_ThemeServices != null)
            {
                FormDC.Theme = _ThemeServices.Get(form.cf_theme);
            }

            // Each file-related option needs both a repository and a selection of that property.
            // Without the repository they stay unset even when selected.
            if (optionRepository != null && _FieldSelector.IsSelected(() => FormDC.BlockedFileExtension))
            {
                FormDC.BlockedFileExtension = optionRepository.GetFileExtensionBlockingList();
            }
            if (optionRepository != null && _FieldSelector.IsSelected(() => FormDC.AllowedFileExtension))
            {
                FormDC.AllowedFileExtension = optionRepository.GetFileExtensionAllowingList();
            }
            if (optionRepository != null && _FieldSelector.IsSelected(() => FormDC.GlobalMaxFileSize))
            {
                FormDC.GlobalMaxFileSize = optionRepository.GetFileMaxSize();
            }
            if (optionRepository != null && _FieldSelector.IsSelected(() => FormDC.FileStorageLocation))
            {
                var bp = form.GetBusinessProcess();
                // A null storage type falls back to 0 before the cast to AttachmentStorageType.
                FormDC.FileStorageLocation = (AttachmentStorageType)(bp.storage_type ?? 0);
            }
			// The statements from here on ignore the field selector and always fill their
			// properties.
			FormDC.FormSettings = GetFormSetting(form);
            // The enum name is lowercased, so a Modern form reports "modern".
            FormDC.FormType = form.form_type.ToString().ToLower();
            FormDC.CustomErrorMsg = form.custom_error_msg;
            FormDC.paginationOptions = form.pagination_options;
			// Blank or whitespace-only CSS and script become null; anything else is trimmed. For
			// example, "  .a{}\n" becomes ".a{}".
			FormDC.FormCustomCss = String.IsNullOrWhiteSpace(form.custom_css) ? null : form.custom_css.Trim();
            FormDC.FormCustomScript = String.IsNullOrWhiteSpace(form.form_js) ? null : form.form_js.Trim();

			return FormDC;
        }

        /// <summary>
        ///  Handle form creation
        /// </summary>
        /// <param name="webApiContext"></param>
        /// <param name="topLevelProcess"></param>
        /// <param name="formDC"></param>
        /// <returns></returns>
        public ResourceCreatedResponseDC Create(IWebApiContext webApiContext, cf_bp_processes topLevelProcess, FormDC formDC)
        {
            // A null contract, the "__NA" marker, or a blank name all end in NameIsMissing. A form
            // is never created without a real name.
            string formName = null;
            if (formDC != null && formDC.Name != "__NA" && !String.IsNullOrWhiteSpace(formDC.Name))
                {
                    formName = formDC.Name;
                }
            else
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NameIsMissing);
            }

            // The duplicate check runs before anything is added, so a clash throws without
            // changing the process.
            topLevelProcess.CheckDuplicateFormName(formName);
            cf_users user = GetUserFromContext(webApiContext);
            cf_forms form = FormsFactory.Current.CreateForm(user, formName, topLevelProcess);

            topLevelProcess.cf_forms.Add(form);

            topLevelProcess.cf_business_processes.UpdateBpMetaData(user, UpdateOption.AddForm);

            // The form is committed before the screenshot and the response, because both read
            // form.form_id.
            webApiContext.AppContext.Commit();

            // The snapshot is started asynchronously and not awaited, so the response does not
            // wait for it.
            ScreenshotGenerator ssGen = new ScreenshotGenerator(form.form_id);
            ssGen.GenerateFormSnapShotAsync();

            return GenerateResourceCreatedResponseDC(form, webApiContext);
        }
        /// <summary>
        /// Resolves the stored user for the caller: by SID when the logon stub has one, otherwise
        /// as an active user matched by user name.
        /// </summary>
        private cf_users GetUserFromContext(IWebApiContext webApiContext)
        {
            LogonUser currentUser = webApiContext.CurrentLogonUserStub;
            cf_users user = null;
            // An empty SID, such as for a user without a directory SID, falls through to the name
            // lookup.
            if (!String.IsNullOrEmpty(currentUser.SID))
            {
                user = cf_users.GetUserBySID(webApiContext.AppContext, currentUser.SID);
            }
            else
            {
                user = cf_users.GetActiveUserByName(webApiContext.AppContext, currentUser.UserName);
            }
            return user;
        }

        protected ResourceCreatedResponseDC GenerateResourceCreatedResponseDC(cf_forms formCreated, IWebApiContext webApiContext)
        {
            // The response reports the form's creation time both as UTC and converted to the
            // caller's time zone.
            LogonUser logonUser = webApiContext.CurrentLogonUserStub;
            // user services is used to pass the context into the service construct and used for the converting the user timezone
            UserServices userServices = new UserServices(webApiContext, "all", "all", "", "", "", "", "none", "", "hide");
            ResourceCreatedResponseDC resp = new ResourceCreatedResponseDC
            {
                Id = formCreated.form_id,
                UTCDateUpdated = DateTimeHelper.SpecifyUTC((DateTime)formCreated.date_created),
                Name = formCreated.name,
                LocalDateUpdated = DateTimeHelper.ConvertUTCToLocalTimeWithOffset(formCreated.date_created, logonUser.GetTimeZone()) ?? DateTimeOffset.MaxValue,
                UpdateOption = BusinessProcessServices.GetUpdateOptionString((short)UpdateOption.AddForm),
                UpdatedBy = userServices.ConvertToDataContract(logonUser.GetUserObject().GetLatestSnapshot(), "")               
            };
            return resp;
        }

        /// <summary>
        /// Removes the form through the process and commits. The response is built from the owning
        /// business process rather than from the deleted form.
        /// </summary>
        public ResourceUpdatedResponseDC Delete(IWebApiContext webApiContext, cf_bp_processes topLevelProcess, int formId)
        {
            IEntityContext context = webApiContext.AppContext;
            cf_users user = GetUserFromContext(webApiContext);
            // The formula repository is passed in so the deletion can handle the formulas of the
            // removed form; the boolean flag is passed as true.
            topLevelProcess.DeleteForm(context, user, formId, true, webApiContext.FormulaRepository);
            webApiContext.AppContext.Commit();
            return GenerateResourceUpdatedResponse(topLevelProcess.cf_business_processes, webApiContext);
        }

        /// <summary>
        /// This delegates to BusinessProcessServices so that form and process updates report the
        /// same response shape.
        /// </summary>
        protected ResourceUpdatedResponseDC GenerateResourceUpdatedResponse(cf_business_processes businessProcess, IWebApiContext webApiContext)
        {
            BusinessProcessServices bpService = new BusinessProcessServices();
            return bpService.GenerateResourceUpdatedResponse(businessProcess, webApiContext, webApiContext.CurrentLogonUserStub);
        }

        /// <summary>
        /// Lists the steps of the process that use the given form, as reported by the process
        /// entity.
        /// </summary>
        public IEnumerable<string> GetStepsInUse(IWebApiContext webApiContext, cf_bp_processes topLevelProcess, int formId)
        {
            IEntityContext context = webApiContext.AppContext;
            return topLevelProcess.GetStepsInUse(context, formId);
        }

        /// <summary>
        /// Maps the stored form columns onto the settings contract. It applies the same 800 default
        /// width that UpdateFormSetting writes when none is given.
        /// </summary>
        public FormSettingsDC GetFormSetting(cf_forms form)
        {
            // A null stored width is reported as 800.
            FormSettingsDC settings = new FormSettingsDC
            {
                Title = form.title,
                Desc = form.description,
                FormWidth = form.form_width ?? 800,
                FormSaveMode = form.saveMode,
                LabelPos = form.label_pos,
                Name = form.name,
                ShowHeader = form.IsHeaderShown,
                IsResponsive = form.IsResponsive,
                LabelWidth = form.label_width,
                ValidationLevel = (QuaraZo.EntityModels.ValidationLevel?)form.validation_level, 
            };
            // Component and wrapper are returned only for modern forms. Classic forms leave them
            // null even if the columns hold values.
            if (form.form_type == FormType.Modern)
            {
                settings.Component = form.component;
                settings.Wrapper = form.wrapper;
            }
            return settings;
        }

        /// <summary>
        /// Applies the settings and the name from a save request. A null name leaves it unchanged,
        /// while an empty or blank name is rejected. UpdateFormSetting dereferences
        /// formDC.FormSettings, so the request must carry settings.
        /// </summary>
        public void SaveCommittedFormProperties(IWebApiContext webApiContext, cf_bp_processes topLevelProcess, cf_forms form, FormDC formDC)
        {
            // A null name means "unchanged", but a non-null blank name is an error.
            if (formDC.Name != null && String.IsNullOrWhiteSpace(formDC.Name))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NameIsMissing);
            }
            UpdateFormSetting(form, formDC);

            // checking if form name already exists (on load)
            var formName = form.form_type == FormType.Modern ? formDC.Name : formDC.FormSettings.Name;
            // Modern forms take their name from formDC.Name, while classic forms take it from
            // FormSettings.Name. A null value skips the rename.
            if (formName != null)
            {
                // Passing the form's own id excludes it from the duplicate check, so saving under
                // its current name passes.
                topLevelProcess.CheckDuplicateFormName(formName, form.form_id);
                form.name = formName;
                // Renames are also written to worker instances waiting to resume on this form, so
                // they show the new name.
                cf_bp_worker_instnc_to_resume.UpdateFormName(webApiContext.AppContext, form.form_id, form.name);
            }

            if (formDC.paginationOptions != null)
            {
                form.pagination_options = formDC.paginationOptions;
            }
        }

        /// <summary>
        /// Records the caller as the last modifier of the form with page type NA, meaning no
        /// specific designer page.
        /// </summary>
        public void UpdateMetadata(IWebApiContext webApiContext, cf_bp_processes topLevelProcess, cf_forms form)
        {
            cf_users user = GetUserFromContext(webApiContext);
            cf_forms.UpdateFormMetadata(webApiContext.AppContext, form, user, (short)PageType.NA);
        }

        /// <summary>
        /// Copies the request settings onto the entity. Title and description are kept when null.
        /// Width, save mode and label width fall back to 800, TextAndImage and 20. Header,
        /// component and wrapper are always overwritten, so a null component or wrapper clears the
        /// stored value.
        /// </summary>
        private void UpdateFormSetting(cf_forms form, FormDC formDC)
        {
            // Null means "keep the stored value", not "clear it".
            if (formDC.FormSettings.Title != null)
            {
                form.title = formDC.FormSettings.Title;
            }
            if (formDC.FormSettings.Desc != null)
            {
                form.description = formDC.FormSettings.Desc;
            }
            // A missing width resets to 800 rather than keeping the old width.
            if (formDC.FormSettings.FormWidth != null)
            {
                form.form_width = formDC.FormSettings.FormWidth;
            }
            else
            {
                form.form_width = 800;
            }
            // SaveMode.None means no mode was sent, and it resets to TextAndImage.
            if (formDC.FormSettings.FormSaveMode != SaveMode.None)
            {
                form.saveMode = formDC.FormSettings.FormSaveMode;
            }
            else
            {
                form.saveMode = SaveMode.TextAndImage;
            }
            if (formDC.FormSettings.LabelWidth != null)
            {
                form.label_width = formDC.FormSettings.LabelWidth;
            }
            else
            {
                form.label_width = 20;
            }
            // A null validation level becomes the enum's default value.
            form.validation_level = formDC.FormSettings.ValidationLevel.GetValueOrDefault();
            form.is_responsive = (short)(formDC.FormSettings.IsResponsive ? 1 : 0);
            if (formDC.FormSettings.LabelPos != null)
            {
                // The check ignores case, but the value is stored as sent, so "Top" is accepted
                // and saved as "Top". Any value other than left, top or right throws BadArgument
                // for labelpos.
                if (new String[] { "left", "top", "right" }.Contains(formDC.FormSettings.LabelPos, StringComparer.OrdinalIgnoreCase))
                {
                    form.label_pos = formDC.FormSettings.LabelPos;
                }
                else
                {
                    throw LFFormsExceptionFactory.Current.BadArgument("labelpos");
                }
            }
            // These three values are copied without a null check.
            form.IsHeaderShown = formDC.FormSettings.ShowHeader;
            form.component = formDC.FormSettings.Component;
            form.wrapper = formDC.FormSettings.Wrapper;

        }

        /// <summary>
        /// Saves a classic form's properties, fields and formulas as one transaction. The whole
        /// block is rolled back if any step throws, unless a caller's transaction is already open,
        /// in which case it runs inline inside that transaction.
        /// </summary>
        public void SaveCommittedFormInTransaction(IWebApiContext webApiContext, cf_bp_processes topLevelProcess, cf_forms form, FormDC formDC)
        {
            // The JSON is read before the transaction starts; the lambda only uses this captured
            // copy.
            String formDataToUpdate = formDC.JsonData;

            PerformTransaction(webApiContext, () =>
            {
                // Leftover draft data is cleared first, so the committed save does not sit beside
                // stale temporary data.
                if (form.HasTemporaryData())
                {
                    form.ResetTemporaryData();
                }
                SaveCommittedFormProperties(webApiContext, topLevelProcess, form, formDC);
                UpdateMetadata(webApiContext, topLevelProcess, form);
                IFormulaRepository formulaRepository = webApiContext.FormulaRepository;
                // The existing formula ids must be captured before the fields are rewritten,
                // because SaveFormulas deletes every id it does not find reused by a field.
                HashSet<int> fieldFormulaIds = new HashSet<int>(formulaRepository.ObtainFieldFormulaIds(form.form_id));

                // Rich-text default values are cleaned by the HTML sanitizer before the field
                // layout is written.
                var deserializedForm = DeserializeJsonDataWithRTFSanitize(formDataToUpdate);
                deserializedForm.Fields.WriteUpdateDataToDb(webApiContext.AppContext, form, topLevelProcess);
                // This runs after the fields are written, so datasets whose last field was removed
                // in this save are already unreferenced and get cleaned up.
                RemoveZombieUnknownAttributes(webApiContext, topLevelProcess);
                // Formulas come from the same deserialized payload as the fields, so field names
                // resolve against the layout just written.
                SaveFormulas(formulaRepository, fieldFormulaIds, form, topLevelProcess, deserializedForm.Formulas);
                
                webApiContext.AppContext.Commit();
            });
            return;
        }

        /// <summary>
        /// Finds the process datasets that have attribute type "unknown" and no field referencing
        /// them, removes their member variables, and commits.
        /// </summary>
        private void RemoveZombieUnknownAttributes(IWebApiContext webApiContext, cf_bp_processes topLevelProcess)
        {
            var activeDatasets = cf_bp_dataset.GetDatasetByProcess(webApiContext.AppContext, topLevelProcess.process_id);
            // A dataset counts as unused only if no field references it at all.
            var zombieAttrs = activeDatasets.Where(dataset => dataset.attribute_type == "unknown" && !dataset.cf_fields.Any());
            foreach (var dataset in zombieAttrs)
            {
                if (dataset?.member != null)
                {
                    topLevelProcess.RemoveMemberVariable(webApiContext.AppContext, null, dataset.member.id);
                }
            }

            // This commit also persists any pending changes made earlier in the same context.
            webApiContext.AppContext.Commit();
        }

        /// <summary>
        /// Reconciles stored formulas with the incoming list. Each incoming formula whose field
        /// exists and whose expression is non-empty becomes a mapping. A field that already has a
        /// formula keeps and updates that record, and its id is taken out of
        /// formulaIdsBeforeUpdate. Every id left in the set is deleted. For example, with stored
        /// {5,7} and an incoming formula for the field holding 5, only 7 is deleted. A null list
        /// deletes every stored formula.
        /// </summary>
        public void SaveFormulas(IFormulaRepository formulaRepository, HashSet<int> formulaIdsBeforeUpdate, cf_forms form, cf_bp_processes topLevelProcess, FormulaList formFormulaList)
        {
            //map fields to formulas from existing fields
            List<field_typed_formula> fieldFormulaList = formulaRepository.ObtainFieldFormula(form.cf_fields);
            // Only fields whose formula is being kept or created get a mapping. Fields with no
            // incoming formula end up with their old formula deleted.
            List<FieldFormulaMapping> mappings = new List<FieldFormulaMapping>();
            if (formFormulaList != null)
            {
                foreach (QuaraZo.Api.DataContract.Formula formula in formFormulaList)
                {
                    // Formulas that name a field the form does not contain are skipped without an
                    // error.
                    cf_fields field = form.FindField(formula.PopulatedField, false);
                    if (field != null && formula.Expression != null && formula.Expression != "")
                    {
                        FieldFormulaMapping fieldFormulaMapping = new FieldFormulaMapping(field, formula.Expression);
                        // Reusing the existing formula record keeps its id, so the mapping updates
                        // it instead of inserting a new row.
                        if (field.field_typed_formula_id.HasValue)
                        {
                            formulaIdsBeforeUpdate.Remove(field.field_typed_formula_id.Value);
                            // The caller's set is changed in place; removing the id here is what
                            // protects it from the deletion below.
                            fieldFormulaMapping.Formula = fieldFormulaList.FirstOrDefault(f => f.id == field.field_typed_formula_id.Value);
                        }
                        
                        mappings.Add(fieldFormulaMapping);
                    }

                }
            }
            // Deletions run before any writes, so the ids still in the set are the formulas that
            // no longer have a field.
            formulaRepository.DeleteFieldFormulas(formulaIdsBeforeUpdate.ToList());

            // Active member variables are passed to each write so formula expressions can resolve
            // process variables.
            List<member> activeMemberVariables = topLevelProcess.GetActiveMembers(FormsAppContext.Current);

            List<field_typed_formula> resultFormulas = new List<field_typed_formula>();
            foreach (FieldFormulaMapping mapping in mappings)
            {
                resultFormulas.Add(mapping.WriteFormulaToDatabase(formulaRepository, form, activeMemberVariables));
            }
            // Scheduling only runs when at least one formula was written.
            if (resultFormulas.Count > 0)
            {
                FormulaScheduler formulaScheduler = new FormulaScheduler();
                formulaScheduler.ScheduleFieldTypedFormulas(form.form_id, resultFormulas);

                // A dependency cycle is only logged as CircularDependency against the process's
                // business process id. The formulas are still saved, and no exception reaches the
                // caller.
                if (formulaScheduler.CycleExists())
                {
                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, LFFormsExceptionFactory.Current.NewExceptionToLog(topLevelProcess.bp_id.GetValueOrDefault(), FormsErrorCode.CircularDependency), "Form", form.name);
                }
            }
        }


        /// <summary>
        /// Runs the action inside one database transaction and rolls back on any exception.
        /// InATransaction makes nested calls, such as SaveModernForm inside ConvertToModernForm,
        /// run inline and join the outer transaction.
        /// </summary>
        private void PerformTransaction(IWebApiContext webApiContext, Action act)
        {
            // When a transaction is already open, the action runs inline and the outer caller owns
            // the commit and rollback.
            if (EntityModelHelper.InATransaction)
            {
                act();
                return;
            }

            // The previous SuspendExecutionStrategy value is kept so the finally block can restore
            // it.
            var suspendExecutionStrategiesToStartTransaction = EntityModelHelper.SuspendExecutionStrategy;
            EntityModelHelper.SuspendExecutionStrategy = true;
            // This flag is set before the transaction starts, so any PerformTransaction call made
            // inside the action takes the inline path.
            EntityModelHelper.InATransaction = true;
            using (var transaction = webApiContext.AppContext.GetPersistenceContext().BeginTransaction())
            {
                try
                {
                    act();
                    transaction.Commit();
                }
                catch
                {
                    // Any exception rolls back the whole transaction and is then rethrown
                    // unchanged.
                    if (transaction != null)
                    {
                        transaction.Rollback();
                    }
                    throw;
                }
                finally
                {
                    // The finally block resets InATransaction to false. That matches its value on
                    // entry, because this path only runs when no transaction was open.
                    EntityModelHelper.SuspendExecutionStrategy = suspendExecutionStrategiesToStartTransaction;
                    EntityModelHelper.InATransaction = false;
                }
            }
        }

        /// <summary>
        /// Applies a partial update. Each section is written only when its value is non-null.
        /// Exactly one metadata entry is recorded: CustomError when an error message is sent,
        /// otherwise NA.
        /// </summary>
        public ResourceUpdatedResponseDC Update(IWebApiContext webApiContext, cf_bp_processes topLevelProcess, int formId, FormDC formDC)
        {
            if (formDC.Name != null && String.IsNullOrWhiteSpace(formDC.Name))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NameIsMissing);
            }
            string formDCJson = formDC.JsonData;
            // The JSON is sanitized by deserializing it, cleaning rich-text defaults and
            // serializing it again. Invalid JSON throws SerializationException here, before the
            // form is looked up.
            formDC.JsonData = DeprecatedRTFDataSanitize(formDCJson);
            cf_users user = GetUserFromContext(webApiContext);
            // The form must belong to the given process. A form id from another process ends in a
            // General error.
            cf_forms form = topLevelProcess.GetFormByFormId(formId);
            if (form == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.General);
            }
            // "__NA" means the name was not selected, so it does not trigger a rename.
            if (formDC.Name != null && formDC.Name != "__NA")
            {
                topLevelProcess.RenameForm(webApiContext.AppContext, user, formId, formDC.Name);
            }
            // The sanitized JSON replaces the stored layout as a whole.
            if (formDC.JsonData != null)
            {
                form.json_data = formDC.JsonData;
            }
            // Sending an error message also stamps the CustomError page as last modified.
            if (formDC.CustomErrorMsg != null)
            {
                form.custom_error_msg = formDC.CustomErrorMsg;
                cf_forms.UpdateFormMetadata(webApiContext.AppContext, form, user, (short)PageType.CustomError);
            }

            if (formDC.paginationOptions != null)
            {
                form.pagination_options = formDC.paginationOptions;
            }

            // The name in the settings is checked for duplicates against other forms, is written
            // to the form and to waiting worker instances, and then the other settings are
            // applied.
            if (formDC.FormSettings != null)
            {
                if (formDC.FormSettings.Name != null)
                {
                    topLevelProcess.CheckDuplicateFormName(formDC.FormSettings.Name, formId);
                    form.name = formDC.FormSettings.Name;
                    cf_bp_worker_instnc_to_resume.UpdateFormName(webApiContext.AppContext, formId, form.name);
                }
                UpdateFormSetting(form, formDC);
            }

            // NA metadata is recorded only when no CustomError entry was made above.
            if (formDC.CustomErrorMsg == null)
            {
                cf_forms.UpdateFormMetadata(webApiContext.AppContext, form, user, (short)PageType.NA);
            }

            return GenerateResourceUpdatedResponse(topLevelProcess.cf_business_processes, webApiContext);
        }

        /// <summary>
        /// Copies a classic form into a new form, converts that copy to a modern layout and saves
        /// it, all inside one transaction. The source form must be classic. Any failure is logged
        /// and raised again as ConvertToModernFormFailed with the original message.
        /// </summary>
        public ResourceCreatedResponseDC ConvertToModernForm(IWebApiContext webApiContext, cf_bp_processes topLevelProcess, int sourceFormId, FormDC formDC)
        {
            IClassicToModernFormConverter converter = new ClassicToModernFormConverter();
            cf_forms sourceForm = webApiContext.FormRepository.Find(sourceFormId);
            ResourceCreatedResponseDC createResp = null;
            // Only classic forms can be converted; any other type throws ClassicFormRequired
            // before anything is created.
            if (sourceForm.form_type != FormType.Classic)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.ClassicFormRequired);
            }
            try
            {
                // If this call opened the transaction, everything inside it has been rolled back
                // by the time the catch block runs.
                PerformTransaction(webApiContext, () =>
                {
                    // Create Form
                    createResp = Create(webApiContext, topLevelProcess, sourceFormId, formDC, true, false);

                    // Clear cache
                    webApiContext.AppContext.GetPersistenceContext().DetachAllEntities();
                    // All tracked entities are detached first, so the process and the new form are
                    // read again from the database instead of from stale cached copies.
                    topLevelProcess = webApiContext.BusinessProcessRepository.GetProcessById(topLevelProcess.process_id, ProcessPreLoading.FormsAndFieldRulesAndTokens);

                    // Get created form
                    FormDC createdForm = Get(webApiContext, (int)createResp.Id);

                    // Convert to modern
                    FormDC retForm = converter.Convert(createdForm);

                    // Get cf_form database object
                    cf_forms modernForm = webApiContext.FormRepository.Find(createdForm.Id);

                    // Save and Commit
                    SaveModernForm(webApiContext, topLevelProcess, modernForm, retForm);

                });
            }
            catch (Exception ex)
            {
                FormsLoggingService.Current.HandleError(webApiContext.AppContext, ex);
                // The caught error is logged with its full detail, and the caller gets a
                // conversion error carrying only its message.
                throw LFFormsExceptionFactory.Current.NewException(topLevelProcess.bp_id.Value, FormsErrorCode.ConvertToModernFormFailed, ex.Message);
            }
            return createResp;
        }

        /// <summary>
        /// Returns the JSON unchanged when it is blank. Otherwise it returns a re-serialized Form
        /// whose rich-text defaults have been sanitized.
        /// </summary>
        private string DeprecatedRTFDataSanitize(string formDCJson)
        {
            string sanitizedJson = formDCJson;
            // Blank input is returned as given.
            if (!String.IsNullOrWhiteSpace(formDCJson))
            {
                DataContractJsonSerialization serializationService = new DataContractJsonSerialization();
                var deserializedForm = DeserializeJsonDataWithRTFSanitize(formDCJson);
                if (deserializedForm != null)
                {
                    sanitizedJson = serializationService.SerializeObject(typeof(QuaraZo.Api.DataContract.Form), deserializedForm);
                }
            }
            return sanitizedJson;
        }

        /// <summary>
        /// Returns null for blank input. JSON that does not deserialize into a Form throws
        /// SerializationException. Rich-text defaults are sanitized in place before the Form is
        /// returned.
        /// </summary>
        private QuaraZo.Api.DataContract.Form DeserializeJsonDataWithRTFSanitize(string formDCJson)
        {
            if (!String.IsNullOrWhiteSpace(formDCJson))
            {
                DataContractJsonSerialization serializationService = new DataContractJsonSerialization();
                var deserializedForm = (serializationService.DeserializeObject(typeof(QuaraZo.Api.DataContract.Form), formDCJson) as QuaraZo.Api.DataContract.Form);
                
                // A payload that is not a Form object is rejected here instead of returning null.
                if (deserializedForm == null)
                {
                    throw new SerializationException("formDCJson");
                }
                RTFSanitize(deserializedForm.Fields);
                return deserializedForm;
            }
            return null;
        }

        /// <summary>
        /// Only fields of type "richtext" with a non-empty default value are rewritten, and they
        /// are changed in place. A null list does nothing.
        /// </summary>
        private void RTFSanitize(FieldList fieldsList)
        {
            if (fieldsList != null)
            {
                for (int i = 0; i < fieldsList.Count; i++)
                {
                    // Other field types and empty defaults are left as they are.
                    if (fieldsList[i].Type == "richtext" &&
                            !String.IsNullOrEmpty(fieldsList[i].DefaultValue))
                    {
                        fieldsList[i].DefaultValue = RTFDataWhitelisted(fieldsList[i].DefaultValue);
                    }
                }
            }
        }

        /// <summary>
        /// All rich-text defaults go through the shared HTML sanitizer from FormDataProcessor.
        /// </summary>
        private string RTFDataWhitelisted(string RTFStr)
        {
            RTFStr = FormDataProcessor.GetHtmlSanitizer().Sanitize(RTFStr);
            return RTFStr;
        }

        /// <summary>
        /// Finds the container that holds a field. Geolocation is checked first, then table, then
        /// collection, and the first match wins. Sections are never reported as parents.
        /// </summary>
        private int? GetFieldParentId(cf_fields field, ICollection<cf_fields> fieldList)
        {
            // Table and collection start and end markers never get a parent, so they are not
            // nested under one another.
            if (new List<string>() { "table", "table-end", "collection", "collection-end" }.Contains(field.type))
            {
                return null;
            }

            // Geolocation is not excluded above, so a geolocation field can still report an
            // enclosing table or collection.
            List<string> nonSectionParentTypes = new List<string>();
            nonSectionParentTypes.Add("geolocation");
            nonSectionParentTypes.Add("table");
            nonSectionParentTypes.Add("collection");

            // The order of this list sets the priority between enclosing containers.
            foreach (string parentType in nonSectionParentTypes)
            {
                int? parentId = GetFieldParentOfType(field, fieldList, parentType);
                if (parentId != null)
                {
                    return parentId;
                }
            }
            return null;
        }

        /// <summary>
        /// A field is inside a container when the nearest earlier start of that type has no
        /// matching end marker after it. For example, with table@2, text@3, table-end@4, text@5,
        /// the field at 3 gets the table's id and the field at 5 gets null.
        /// </summary>
        private int? GetFieldParentOfType(cf_fields field, ICollection<cf_fields> fieldList, string parentType) {
            // Only fields before this one count, nearest first. The query is deferred and runs
            // once for each of the two lookups below.
            var orderedFields = fieldList.Where(f => f.position < field.position).OrderByDescending(f => f.position);
            var parentField = orderedFields.FirstOrDefault(f => f.type == parentType);
            var parentEndField = orderedFields.FirstOrDefault(f => f.type == GetParentEndType(parentType));

            // A start with no end before the field, or an end that came before the start, means
            // the field is still inside that container.
            if (parentField != null && (parentEndField == null || parentEndField.position < parentField.position))
            {
                return parentField.field_id;
            }
            return null;
        }

        /// <summary>
        /// Returns the end marker type for a container type. Any type other than table, geolocation
        /// or collection throws BadArgument.
        /// </summary>
        private string GetParentEndType(string parentType)
        {
            switch(parentType)
            {
                case "table":
                    return "table-end";
                case "geolocation":
                    return "geolocation-end";
                case "collection":
                    return "collection-end";
                default:
                    throw LFFormsExceptionFactory.Current.BadArgument(parentType);
            }
        }

        /// <summary>
        /// Builds the field, attribute and rule lists the rules editor needs. End markers are
        /// skipped, and fields come in position order. Details this list does not use are set to
        /// "__NA".
        /// </summary>
        public FieldsAndRulesDC GetFieldRuleList(cf_forms form)
        {
            // Default attribute parameters are used here, separate from this instance's query
            // parameters.
            AttributeQueryParameters attributeTokenParameters = new AttributeQueryParameters();
            FieldsAndRulesDC dc = new FieldsAndRulesDC();
            dc.fields = new List<FieldDC>();
            dc.rules = new List<Rule>();
            dc.attributes = new List<AttributeDC>();
            if (form != null)
            {
                // Filtering out end markers keeps them out of the editor. GetFieldParentId still
                // sees them, because it reads the full cf_fields collection.
                foreach (cf_fields field in form.cf_fields.Where(i => !ExcludedFieldType.Contains(i.type)).OrderBy(i => i.position).ToList())
                {
                    // A new AttributeServices is created for every field; each one uses the same
                    // default parameters.
                    AttributeServices attributeService = new AttributeServices(attributeTokenParameters);

                    if (field.cf_bp_dataset != null)
                    {
                        dc.attributes.Add(attributeService.ConvertToDataContract(field.cf_bp_dataset));
                    }
                    // A field with no choices gets a null Option_Label instead of an empty
                    // dictionary.
                    Dictionary<string, string> fieldChoiceDict = field.GetAndProcessFieldChoices();
                    string membername = null;
                    var newField = new FieldDC
                    {
                        Id = field.field_id,
                        ParentId = GetFieldParentId(field, form.cf_fields),
                        Label = field.label,
                        Type = field.type,
                        Format = field.format,
                        Option_Label = fieldChoiceDict.Count == 0 ? null : new OptionLabelDictionary(fieldChoiceDict),
                        AllowOther = field.IsOtherAllowed,
                        OtherChoice = field.other_choice,
                        AttributeMapped = field.attribute_id,
                        ClassNames = "__NA",
                        DefaultValue = "__NA",
                        FileExtension = "__NA",
                        Helptext = "__NA",
                        SubLabel = "__NA",
                        ToolTip = "__NA",
                        ValidationPattern = "__NA"
                    };
                    // A field with no label is shown as its variable name in parentheses, for
                    // example "(amount)". The fallback applies only when the member exists and has
                    // a name.
                    if (string.IsNullOrEmpty(newField.Label) && field.cf_bp_dataset != null && field.cf_bp_dataset.member != null) {
                        membername = field.cf_bp_dataset.member.name;

                        if (!string.IsNullOrEmpty(membername)) {
                            newField.Label = "(" + membername + ")";
                        
                        }
                    }
                    dc.fields.Add(newField);
                }

                // Rules are returned ordered by category, then by number.
                foreach (cf_rules rule in form.cf_rules.OrderBy(o => o.category).ThenBy(o => o.num).ToList())
                {
                    Rule formRule = new Rule(form.form_id);
                    // A rule is included only when GetDataFromDb reports it loaded successfully;
                    // other rules are left out without an error.
                    if (formRule.GetDataFromDb(rule))
                    {
                        dc.rules.Add(formRule);
                    }
                }
            }
            return dc;
        }

        /// <summary>
        /// Replaces all field rules on the form with validation, then records the caller as the
        /// last modifier of the FieldRules page.
        /// </summary>
        public ResourceUpdatedResponseDC SaveRuleList(IWebApiContext webContext, cf_business_processes bp, cf_forms form, QuaraZo.Api.DataContract.RuleList rulesList)
        {
            SaveRuleListAction(webContext, form, rulesList, true);
            cf_users user = GetUserFromContext(webContext);
            cf_forms.UpdateFormMetadata(webContext.AppContext, form, user, (short)PageType.FieldRules);
            return GenerateResourceUpdatedResponse(bp, webContext);
        }

        /// <summary>
        /// Replaces every existing rule with the given list. Rules are numbered from 0 in list
        /// order, optional validation runs, all stored rules are deleted, and the new ones are
        /// created.
        /// </summary>
        private void SaveRuleListAction(IWebApiContext webContext, cf_forms form, QuaraZo.Api.DataContract.RuleList rulesList, bool validate)
        {
            // Numbering must happen before validation, because the error message reports Number +
            // 1 as a 1-based rule position.
            int tempSaveCount = 0;
            foreach (QuaraZo.Api.DataContract.Rule rule in rulesList)
            {
                rule.Number = tempSaveCount++;
            }
            if (validate)
            {
                // The modern save path passes false, so its rules skip this field check.
                ValidateFieldRuleFields(webContext, form, rulesList);
            }
            // A copy is taken first because deleting rules changes form.cf_rules while it is being
            // enumerated.
            foreach (cf_rules rule in form.cf_rules.ToList())
            {
                webContext.FormRepository.DeleteRuleFromForm(form, rule);
            }
            // Every rule is stamped with this form's id before it is created, whatever FormId it
            // arrived with.
            foreach (QuaraZo.Api.DataContract.Rule rule in rulesList)
            {
                rule.FormId = form.form_id;
                rule.CreateDataInDb(form);
            }
        }

        /// <summary>
        /// Checks that every field referenced by a rule's criteria or targets exists on the form.
        /// The first missing field throws FieldRuleMissingConditionalField with the sorted 1-based
        /// rule positions. For example, a missing field 42 used by rules numbered 2 and 0 reports
        /// "1,3" and 42.
        /// </summary>
        private void ValidateFieldRuleFields(IWebApiContext webContext, cf_forms form, QuaraZo.Api.DataContract.RuleList rulesList)
        {
            // Rules whose CriteriaBool is "always" are skipped entirely, including their targets.
            // The query is deferred and runs again for each SelectMany.
            var flagedRules = rulesList.Where(x => x.CriteriaBool != "always");
            // Each pair is (field id, 1-based rule position).
            List<Tuple<int, int>> conditionalFields = flagedRules.SelectMany(x => x.RuleCriteria.Select(r => new Tuple<int, int>(r.ConditionalFieldId, x.Number + 1))).ToList();
            List<Tuple<int, int>> targetFields = flagedRules.SelectMany(x => x.Targets.Select(r => new Tuple<int, int>(r.TargetFieldId, x.Number + 1))).ToList();
            // Union removes identical pairs, so a field used as both criterion and target in one
            // rule lists that rule once.
            var reportingResults = from x in conditionalFields.Union(targetFields)
                                   group x by x.Item1;
            foreach (var ruleGrouping in reportingResults)
            {
                int fieldId = ruleGrouping.Key;
                // The first group whose field id is not on the form stops validation with an
                // exception.
                if (form.cf_fields.FirstOrDefault(f => f.field_id == fieldId) == null)
                {
                    // Distinct and the sort give a stable, duplicate-free list of rule positions
                    // for the message.
                    var issuesRuleOrder = ruleGrouping.Select(g => g.Item2).Distinct().OrderBy(i => i);
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.FieldRuleMissingConditionalField, string.Join(",", issuesRuleOrder), fieldId);
                }
            } 
        }

        /// <summary>
        /// Builds the lookup rule editor data for the form: its fields, tokens, the data sources
        /// the current roles may use, and its saved rules. A null form returns an empty contract.
        /// </summary>
        public SharedServices.DataContracts.FieldsAndLookupRulesDC GetLookupRuleList(IWebApiContext webContext, cf_forms form)
        {
            SharedServices.DataContracts.FieldsAndLookupRulesDC dc = new SharedServices.DataContracts.FieldsAndLookupRulesDC();
            if (form != null)
            {
                // The provider reads fields and tokens for this form id through the persistence
                // context.
                LookupServiceProvider lookupProvider = new LookupServiceProvider(form.form_id, webContext.AppContext.GetPersistenceContext());
                dc.Fields = lookupProvider.GetFieldList();
                dc.Tokens = lookupProvider.GetTokenList();
                DataSourceSecurityService securityService = new DataSourceSecurityService(webContext.AppContext, LfFormsRoles.Current);
                // Data sources are filtered by the current user's roles, so the list can differ
                // between callers for the same form.
                dc.DataSources = securityService.GetAvailableDataSourcesByForm(form.form_id);
                List<cf_lookup_rules> lookupRules = cf_lookup_rules.GetLookUpRulesByFormId(webContext.AppContext, form.form_id);
                dc.Rules = _LookupRuleServices.Get(lookupRules);
            }
            return dc;
        }

        /// <summary>
        /// Validates, links external data sources, replaces the rules, records LookUpRules metadata
        /// and reloads the rules. The second tuple item is null when no rule uses an external
        /// database.
        /// </summary>
        public (SharedServices.DataContracts.LookupRuleDCList, List<int>) SaveLookupRuleList(IWebApiContext webContext, cf_business_processes bp, cf_forms form, QuaraZo.Api.DataContract.LookupRuleList lookupRuleList)
        {
            // Validation comes first, so a rule that references a missing field stops the save
            // before any data source links are added.
            ValidateLookupRuleFields(form, lookupRuleList);
            List<int> bpContentIds = SaveLookupDataSourceAction(webContext, bp, lookupRuleList);
            SaveLookupRuleListAction(webContext.AppContext, form, lookupRuleList);
            cf_users user = GetUserFromContext(webContext);
            cf_forms.UpdateFormMetadata(webContext.AppContext, form, user, (short)PageType.LookUpRules);
            List<cf_lookup_rules> resultRules = cf_lookup_rules.GetLookUpRulesByFormId(webContext.AppContext, form.form_id);
            return (_LookupRuleServices.Get(resultRules), bpContentIds);
        }

        /// <summary>
        /// Same check as for field rules, using parent and populated field ids and the rule
        /// Position + 1. It reports the same FieldRuleMissingConditionalField code.
        /// </summary>
        private void ValidateLookupRuleFields(cf_forms form, QuaraZo.Api.DataContract.LookupRuleList lookupRuleList)
        {
            // Null parent or populated field entries are ignored rather than treated as missing.
            List<Tuple<int, int>> savedPopulatedParents = lookupRuleList.SelectMany(l => l.PopulatedParentFieldList.Where(r => r.ParentField != null).Select(r => new Tuple<int, int>((int)r.ParentField, l.Position + 1))).ToList();
            List<Tuple<int, int>> savedPopulatedFields = lookupRuleList.SelectMany(l => l.PopulatedParentFieldList.Where(r => r.FieldPopulated != null).Select(r => new Tuple<int, int>((int)r.FieldPopulated, l.Position + 1))).ToList();
            // Union removes duplicate pairs before grouping by field id.
            var reportingResults = from x in savedPopulatedParents.Union(savedPopulatedFields)
                                   group x by x.Item1;
            foreach (var ruleGrouping in reportingResults)
            {
                int fieldId = ruleGrouping.Key;
                if (form.cf_fields.FirstOrDefault(f => f.field_id == fieldId) == null)
                {
                    var issuesRuleOrder = ruleGrouping.Select(g => g.Item2).Distinct().OrderBy(i => i);
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.FieldRuleMissingConditionalField, string.Join(",", issuesRuleOrder), fieldId);
                }
            }
        }

        /// <summary>
        /// Returns null when there are no rules or none use an external database. Otherwise it
        /// checks access to every referenced data source, links them to the business process,
        /// commits and returns the link result.
        /// </summary>
        private List<int> SaveLookupDataSourceAction(IWebApiContext webContext, cf_business_processes bp, LookupRuleList lookupRuleList)
        {
            List<int> ret = null;
            if (lookupRuleList.Count > 0)
            {
                // An id of 0 is treated as "no external database" and skipped.
                List<int> contentIds = lookupRuleList.Where(r => r.ExternalDatabase != null && r.ExternalDatabase.Id != 0).Select(r => r.ExternalDatabase.Id).ToList();
                if (contentIds.Count() > 0)
                {
                    DataSourceSecurityService securityService = new DataSourceSecurityService(webContext.AppContext, LfFormsRoles.Current);
                    // Access is checked for all ids together, and any failure throws
                    // LookupNoAccess before a link is added.
                    if (!securityService.CheckTableStoredProcedureSecurity(bp.bp_id, contentIds))
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.LookupNoAccess);
                    }
                    ret = securityService.AddDataSourceBusinessProcessLink(bp, contentIds);
                    webContext.AppContext.Commit();
                }
            }
            return ret;
        }

        /// <summary>
        /// Syncs the stored lookup rules with the incoming list by rule id. Matching rules are
        /// updated, unmatched incoming rules are inserted, and stored rules not matched are
        /// removed. For example, stored {1,2} and incoming {2, new} update 2, insert the new one
        /// and remove 1.
        /// </summary>
        private void SaveLookupRuleListAction(IEntityContext appContext, cf_forms form, QuaraZo.Api.DataContract.LookupRuleList lookupRuleList)
        {
            // With no HTTP context or identity, the creator is recorded as an empty string.
            string currentUser = HttpContext.Current?.User?.Identity?.Name ?? string.Empty;
            IFormsEntities db = appContext.GetPersistenceContext();
            List<cf_lookup_rules> oldLookupRules = cf_lookup_rules.GetLookUpRulesByFormId(appContext, form.form_id);
            HashSet<int> newLookupRules = new HashSet<int>();

            foreach (QuaraZo.Api.DataContract.LookupRule lookupRule in lookupRuleList)
            {
                // An incoming id that matches no stored rule, such as a new rule, goes down the
                // insert path.
                cf_lookup_rules updateLookupRule = oldLookupRules.FirstOrDefault(lr => lr.lookup_rule_id == lookupRule.LookupRuleID);
                if (updateLookupRule == null)
                {
                    // The creation time is UTC, but its kind is set to Unspecified before it is
                    // stored.
                    updateLookupRule = new cf_lookup_rules() { created_by = currentUser, date_created = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified) };
                    lookupRule.WriteUpdateDataToDb(db, updateLookupRule, form, lookupRule.ExternalDatabase?.Id);
                    db.cf_lookup_rules.Add(updateLookupRule);
                }
                else
                {
                    lookupRule.WriteUpdateDataToDb(db, updateLookupRule, form, lookupRule.ExternalDatabase?.Id);
                    // Only ids of updated rules are recorded. Newly inserted rules are not in
                    // oldLookupRules, so the removal loop cannot touch them.
                    newLookupRules.Add(lookupRule.LookupRuleID);
                }
            }

            // Any stored rule whose id was not updated in this save is deleted.
            foreach (var e in oldLookupRules)
            {
                if (!newLookupRules.Contains(e.lookup_rule_id))
                {
                    db.cf_lookup_rules.Remove(e);
                }
            }
            appContext.Commit();
        }

        /// <summary>
        /// Same flow as Create, except that the factory builds a modern form. The name rules and
        /// the commit before the screenshot are the same.
        /// </summary>
        public ResourceCreatedResponseDC CreateModernForm(IWebApiContext webApiContext, cf_bp_processes topLevelProcess, FormDC formDC)
        {
            string formName = null;
            // Null contracts, the "__NA" marker and blank names are all rejected with
            // NameIsMissing.
            if (formDC != null && formDC.Name != "__NA" && !String.IsNullOrWhiteSpace(formDC.Name))
            {
                formName = formDC.Name;
            }
            else
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NameIsMissing);
            }
            topLevelProcess.CheckDuplicateFormName(formName);
            cf_users user = GetUserFromContext(webApiContext);
            // This factory call is the only difference from the classic Create path.
            cf_forms form = FormsFactory.Current.CreateModernForm(user, formName, topLevelProcess);

            topLevelProcess.cf_forms.Add(form);

            topLevelProcess.cf_business_processes.UpdateBpMetaData(user, UpdateOption.AddForm);

            webApiContext.AppContext.Commit();

            ScreenshotGenerator ssGen = new ScreenshotGenerator(form.form_id);
            ssGen.GenerateFormSnapShotAsync();

            return GenerateResourceCreatedResponseDC(form, webApiContext);

        }

        /// <summary>
        /// Based on working function SaveCommittedFormInTransaction. Does not support FormState.
        /// </summary>
        /// <param name="webApiContext"></param>
        /// <param name="topLevelProcess"></param>
        /// <param name="form"></param>
        /// <param name="formDC"></param>
        /// <returns></returns>
        public List<int> SaveModernForm(IWebApiContext webApiContext, cf_bp_processes topLevelProcess, cf_forms form, FormDC formDC)
        {
            // Saving through this path turns a form into a modern form, even if it was classic.
            if (form.form_type != FormType.Modern)
            {
                form.form_type = FormType.Modern;
            }

            // layout
            PerformTransaction(webApiContext, () =>
            {
                // Only the layout step is wrapped here, unless a caller such as
                // ConvertToModernForm already opened a transaction. The steps after it commit
                // separately.
                SaveModernFormLayout(webApiContext, topLevelProcess, form, formDC);
            });

            // This runs after the layout save, so datasets whose fields were dropped from the
            // layout are already unreferenced.
            RemoveZombieUnknownAttributes(webApiContext, topLevelProcess);

            // rules
            SaveModernFormRuleList(webApiContext, form, formDC);

            // lookup rules
            List<int> bpContentIds = SaveModernLookupRuleList(webApiContext, topLevelProcess.cf_business_processes, form, formDC);

            // theme and files
            SaveModernFormOthers(webApiContext, form, formDC);

            // Metadata is recorded with page type NA, and the final commit persists it with the
            // theme and file changes.
            UpdateMetadata(webApiContext, topLevelProcess, form);
            webApiContext.AppContext.Commit();

            // The form type is passed so the screenshot is generated for the modern layout.
            ScreenshotGenerator ssGen = new ScreenshotGenerator(form.form_id, form.form_type);
            ssGen.GenerateFormSnapShotAsync();

            return bpContentIds;
        }

        /// <summary>
        /// Writes a modern layout from the contract lists in the same order as the classic save:
        /// properties, then capture formula ids, then fields, then formulas. Unlike the classic
        /// path, it does not sanitize rich-text defaults or reset temporary data.
        /// </summary>
        public void SaveModernFormLayout(IWebApiContext webApiContext, cf_bp_processes topLevelProcess, cf_forms form, FormDC formDC)
        {
            // Save layout
            FieldList fieldList = DataContractConverter.ConvertFieldDCList(formDC.FieldDCList);
            // The contract lists are converted to the API types that WriteUpdateDataToDb and
            // SaveFormulas take.
            FormulaList formulaList = DataContractConverter.ConvertFormulaDCList(formDC.FormulaList);
            // SaveCommittedFormProperties reads formDC.Name because the form is modern, and it
            // needs FormSettings to be non-null.
            SaveCommittedFormProperties(webApiContext, topLevelProcess, form, formDC);
            // The ids must be captured before the fields are rewritten, for the same reason as in
            // SaveCommittedFormInTransaction.
            HashSet<int> fieldFormulaIds = new HashSet<int>(webApiContext.FormulaRepository.ObtainFieldFormulaIds(form.form_id));
            fieldList.WriteUpdateDataToDb(webApiContext.AppContext, form, topLevelProcess);
			// Formulas are reconciled against the fields just written, and ids that no field
			// reuses are deleted.
			SaveFormulas(webApiContext.FormulaRepository, fieldFormulaIds, form, topLevelProcess, formulaList);
			webApiContext.AppContext.Commit();
        }

        /// <summary>
        /// Replaces all field rules from the contract list without checking field ids, then
        /// commits.
        /// </summary>
        private void SaveModernFormRuleList(IWebApiContext webContext, cf_forms form, FormDC formDC)
        {
            // The contract rule list is converted to the API type that SaveRuleListAction takes.
            QuaraZo.Api.DataContract.RuleList ruleList = DataContractConverter.ConvertFieldRuleDCList(formDC.FieldRuleDCList);
            SaveRuleListAction(webContext, form, ruleList, false);
            webContext.AppContext.Commit();
        }

        /// <summary>
        /// Saves the lookup rules from the contract without ValidateLookupRuleFields. Data source
        /// access is still checked and linked, and the ids are returned.
        /// </summary>
        private List<int> SaveModernLookupRuleList(IWebApiContext webContext, cf_business_processes bp, cf_forms form, FormDC formDC)
        {
            // The contract list is converted to the API type that the shared save helpers take.
            QuaraZo.Api.DataContract.LookupRuleList lookupRuleList = DataContractConverter.ConvertLookupRuleDCList(formDC.LookUpRulesList);
            List<int> bpContentIds = SaveLookupDataSourceAction(webContext, bp, lookupRuleList);
            SaveLookupRuleListAction(webContext.AppContext, form, lookupRuleList);
            return bpContentIds;
        }

        /// <summary>
        /// Overwrites the error message, CSS and script, so null values clear them. It then saves
        /// image mappings for the component and applies the theme when one is sent.
        /// </summary>
        private void SaveModernFormOthers(IWebApiContext webContext, cf_forms form, FormDC formDC)
        {
            // Unlike Update, these three values are copied without null checks.
            form.custom_error_msg = formDC.CustomErrorMsg;
            form.custom_css = formDC.FormCustomCss;
            form.form_js = formDC.FormCustomScript;
            // The null-conditional access lets image mapping run with a null component when the
            // settings are missing.
            webContext.FormRepository.SaveModernFormImageMapping(form, formDC?.FormSettings?.Component);
            // When no theme is sent, the form's current theme is left unchanged.
            if (formDC.Theme != null)
            {
                ThemeModel theme = new ThemeModel(form.form_id);
                // Theme.Show is used when set; otherwise Theme.Id. The theme is applied with the
                // "apply" action, its CSS, JSON and logo id.
                theme.SaveTheme(formDC.Theme.Show ?? formDC.Theme.Id, null, formDC.Theme.Css, formDC.Theme.Json, "apply", formDC.Theme.LogoId);
            }
            webContext.AppContext.Commit();
        }
        #endregion
    }
}
