/*
 * Turns process variables (members) into data contracts for API responses and applies edits to
 * them: renames, entity name and multiplicity changes, attachment retention, summary flags, and
 * bulk updates or deletes. It also reports which forms have fields that map to a variable and
 * whether those forms carry field rules or lookup rules on them. The query parameters from the
 * constructor act as the field selector, and unselected string fields come back as "__NA". Most
 * write paths find the current user through a lazily created user repository, change the entities,
 * and stamp the business process metadata. Rename and member updates also re-parse and re-schedule
 * the process formulas before a single Commit on the request's entity context.
 */
using FormsResource.Properties;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Extensions;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.EntityModels.Services;
using QuaraZo.FormulaParser;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using E_Forms.WebApi.Version1.QueryServices.QueryParameters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// Overrides IsPopulationNone from ApiQueryServices. The parameters given to the constructor
    /// decide both which contract fields are filled and whether group members are nested in the
    /// output.
    /// </summary>
    public class VariableService : QuaraZo.SharedServices.QueryServices.ApiQueryServices
    {
        #region Private Property Members

        /// <summary>
        /// Cache for the _FieldSelector getter. It is filled from _VariableQueryParameters on first
        /// access.
        /// </summary>
        private IFieldsSelector _fieldSelector;
        /// <summary>
        /// Set only by the parameterized constructors. IsPopulationNone and ConvertToDataContract
        /// read it without a null check, so build the service through one of those constructors
        /// before calling them.
        /// </summary>
        private IVariableQueryParameters _VariableQueryParameters;
        

        #endregion Private Property Members

        #region Class Properties

        /// <summary>
        /// Lets a caller inject a repository. When it is left null, the methods that resolve the
        /// current user create one from the request's AppContext on first use and keep it.
        /// </summary>
        public IUserRepository UserRepository
        {
            get
            {
                return _UserRepository;
            }
            set
            {
                this._UserRepository = value;
            }
        }


        #endregion Class Properties
        #region Private Variables

        /// <summary>
        /// Once created, this repository is reused by later calls on the same instance and stays
        /// bound to the AppContext it was first created with.
        /// </summary>
        private IUserRepository _UserRepository;
        /// <summary>
        /// Created lazily by GenerateResourceUpdatedResponse and reused for later responses.
        /// </summary>
        private BusinessProcessServices _BPServices;

        #endregion

        #region Constructor

        /// <summary>
        /// Leaves _VariableQueryParameters null. This form suits only calls that don't read the
        /// query parameters, such as the update and delete methods.
        /// </summary>
        public VariableService()
        {
        }

        public VariableService(IVariableQueryParameters variableQueryParameters)
        {
            _VariableQueryParameters = variableQueryParameters;
            IntializeSubServices();
        }

        #endregion Constructor

        #region Query Methods

        /// <summary>
        /// Create the service using variable and field query parameters
        /// </summary>
        /// <param name="variables"></param>
        /// <param name="variable_fields"></param>
        /// <param name="fieldMode"></param>
        /// <param name="field_fields"></param>
        public VariableService(string variables, string variable_fields, string fieldMode, string field_fields)
        {
            // Only the variable list and variable field strings are turned into query parameters
            // here.
            _VariableQueryParameters = new VariableQueryParameters(variables, variable_fields);
            IntializeSubServices();
        }

        public override bool IsPopulationNone
        {
            get
            {
                // Off means the caller asked for no variable population at all.
                return (_VariableQueryParameters.VariablePopulationMode == VariableListingMode.Off);
            }
        }

        protected void IntializeSubServices()
        {
        }

        /// <summary>
        /// FieldSelector for generating Data Contract, subclass should implement it
        /// if selectable fields are required.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            // The query parameters object itself is the selector, so the cast throws
            // InvalidCastException if the parameters type does not implement IFieldsSelector. It
            // returns null while no parameters are set.
            get
            {
                if (_fieldSelector == null && _VariableQueryParameters != null)
                {
                    _fieldSelector = (IFieldsSelector)_VariableQueryParameters;
                }

                return _fieldSelector;
            }
        }

        /// <summary>
        /// Builds one contract from a member. In Group listing mode it recurses through the
        /// associated entity's members, so the result can be a tree. parentPath becomes MemberPath,
        /// and dataset is the member's dataset row; it may be null, in which case the attribute,
        /// summary, unique id and retention fields are skipped or defaulted.
        /// </summary>
        public QuaraZo.SharedServices.DataContracts.VariableDC ConvertToDataContract(QuaraZo.EntityModels.member mem, String parentPath, cf_bp_dataset dataset)
        {
            var vars = new QuaraZo.SharedServices.DataContracts.VariableDC();

            // Collection members get a "_" suffix, so a member with path "12" passes "12_" to its
            // children, whose paths then read "12_.40".
            if (mem.multiplicity.HasValue)
            {
                parentPath += @"_";
            }

            // String fields that are not selected get the "__NA" marker; non-string fields that
            // are not selected keep their default values instead.
            vars.Name = _FieldSelector.IsSelected(() => vars.Name) ? mem.name : "__NA";
            vars.Type = _FieldSelector.IsSelected(() => vars.Type) ? (mem.GetDataTypeString()) : "__NA";

            if (_FieldSelector.IsSelected(() => vars.MemberId))
            {
                vars.MemberId = mem.id;
            }

            vars.DisplayName = _FieldSelector.IsSelected(() => vars.DisplayName) ? mem.display_name : "__NA";
            if (_FieldSelector.IsSelected(() => vars.Multiplicity))
            {
                vars.Multiplicity = mem.multiplicity;
            }

            // Entity fields are only available when the member is bound to an entity; otherwise
            // both string fields are marked "__NA".
            if (mem.entity_associated != null)
            {
                vars.EntityName = _FieldSelector.IsSelected(() => vars.EntityName) ? mem.entity_associated.name : "__NA";

                if (_FieldSelector.IsSelected(() => vars.EntityId))
                {
                    vars.EntityId = mem.entity_associated.id;
                }
                vars.EntityType = _FieldSelector.IsSelected(() => vars.EntityType) ? mem.entity_associated.type.ToString() : "__NA";
            }
            else
            {
                vars.EntityName = "__NA";
                vars.EntityType = "__NA";
            }

            // Nested members are listed only in Group mode. The filter drops deleted members, the
            // member itself, and members whose parent entity is a group named "Address". Each
            // child's path is parentPath + "." + child id, for example "12_" and 40 give "12_.40".
            // The child's dataset row is the one whose member_path equals that exact string, or
            // null if none matches.
            if (_VariableQueryParameters.VariablePopulationMode == VariableListingMode.Group && mem.entity_associated != null)
            {
                vars.Members = new QuaraZo.SharedServices.DataContracts.VariableDCList();
                vars.Members.AddRange(mem.entity_associated.members.Where(e => !e.is_deleted && e != mem && (e.parent_entity == null || e.parent_entity.type != QuaraZo.EntityModels.entity_type.group || e.parent_entity.name != "Address")).Select(t => this.ConvertToDataContract(t, parentPath + "." + t.id.ToString(), ((cf_bp_dataset)t.cf_bp_dataset.Where(d => d.member_path == parentPath + "." + t.id.ToString()).FirstOrDefault()))).ToList());
            }
            // A null parentPath yields "__NA" even when MemberPath is selected.
            vars.MemberPath = (_FieldSelector.IsSelected(() => vars.MemberPath) && parentPath != null)? parentPath : "__NA";

            // agkGuid comes from the first grouping map whose key has no subview id; it stays
            // unset when no such map exists.
            if (_FieldSelector.IsSelected(() => vars.AttributeId) && dataset != null)
                {
                vars.AttributeId = dataset.attribute_id;
                var g = dataset.attributes_grouping_map.FirstOrDefault(m => !m.attributes_grouping_key.subview_id.HasValue);
                if (g != null)
                {
                    vars.agkGuid = g.attributes_grouping_key_guid.ToString();
                }
            }

            if (_FieldSelector.IsSelected(() => vars.ParentEntityId))
            {
                vars.ParentEntityId = mem.parent_entity_id;
            }

            if (_FieldSelector.IsSelected(() => vars.IndexedOrderInSummary) && dataset != null)
            {
                vars.IndexedOrderInSummary = dataset.is_user_in_summary;
            }
            // A missing unique id is sent as an empty string rather than "__NA".
            if (_FieldSelector.IsSelected(() => vars.UniqueId)&&dataset!=null)
            {
                vars.UniqueId = mem.unique_id == null ? "" :mem.unique_id.ToString();
            }
            // Without a selection or a dataset row, retention reads as disabled with no day count.
            vars.RetentionEnabled = _FieldSelector.IsSelected(() => vars.RetentionEnabled) && dataset != null ? dataset.attachment_retention_enabled : false;
            vars.RetentionDays = _FieldSelector.IsSelected(() => vars.RetentionDays) && dataset != null ? dataset.attachment_retention_days : null;

            return vars;
        }

        public QuaraZo.SharedServices.DataContracts.VariableRelatedFormsListResponse GetVariableRelatedFormsList(IWebApiContext webApiContext, List<int> memberIds, cf_bp_processes topLevelProcess)
        {
            // For each requested member id, this finds its dataset row in the process and then the
            // fields on any form of the process that carry that row's attribute id. For each such
            // form it adds one detail with two flags. HasLookupRule is set when one of those
            // fields has a column mapping. HasFieldRule is set when a rule of that form names one
            // of those fields as a criterion or a target.
            QuaraZo.SharedServices.DataContracts.VariableRelatedFormsListResponse response = new QuaraZo.SharedServices.DataContracts.VariableRelatedFormsListResponse();

            IEntityContext appContext = webApiContext.AppContext;

            // Same lazy repository setup as _getUserAndSetUserRepo.
            if (_UserRepository == null)
            {
                _UserRepository = new UserRepository(appContext);
            }

            var currentLogonUserStub = webApiContext.CurrentLogonUserStub;

            // The SID is preferred; the user name lookup is used only when the stub has no SID.
            if (!string.IsNullOrEmpty(currentLogonUserStub.SID))
            {
                UserRepository.GetUserBySID(currentLogonUserStub.SID);
            }
            else
            {
                UserRepository.GetActiveUserByName(currentLogonUserStub.UserName);
            }

            // Keyed by member id, so a repeated id maps to one entry. The loop below still emits
            // one result per occurrence in memberIds.
            Dictionary<int, cf_bp_dataset> variables = new Dictionary<int, cf_bp_dataset>();

            foreach (var memberId in memberIds)
            {
                // Each id needs a dataset row in this process, because attribute_id and member are
                // read from the stored value below.
                variables[memberId] = topLevelProcess.cf_bp_dataset.Where(ds => ds.member_id == memberId).FirstOrDefault();
            }

            List<int> attributeIds = variables.Values.Select(v => v.attribute_id).ToList();

            // This query is deferred, so it is re-evaluated against the process forms on each use
            // inside the loop.
            var fieldsWhichMapToVariable = topLevelProcess.cf_forms.SelectMany((f) => f.cf_fields).Where((fi) => fi.attribute_id.HasValue && attributeIds.Contains(fi.attribute_id.Value));
            var lookupRelatedFormNames = new HashSet<string>();
            var fieldRelatedFormNames = new HashSet<string>();         

            // Get forms related to variable
            foreach (var memberId in memberIds)
            {
                int currentAttributeId = variables[memberId].attribute_id;

                QuaraZo.SharedServices.DataContracts.VariableRelatedForms forms = new QuaraZo.SharedServices.DataContracts.VariableRelatedForms();

                forms.VariableName = variables[memberId].member.name;
                forms.VariableId = memberId;

                var memberRelatedFields = fieldsWhichMapToVariable.Where((f) => f.attribute_id == currentAttributeId);
                
                // A field with at least one column mapping marks its form as having a lookup rule.
                lookupRelatedFormNames = new HashSet<string>(memberRelatedFields.Where((f) => f.cf_field_column_mapping.Count() > 0).Select(f => f.cf_forms.name).Distinct().ToList());
                fieldRelatedFormNames = new HashSet<string>();

                // Groups the variable's fields by form name, giving each form the ids of the
                // fields that map to this variable.
                var memberRelatedFormNameAndIdTuples = memberRelatedFields.GroupBy((f) => f.cf_forms.name, (f) => f.field_id, (k, g) => new { formName = k, fieldIds = g });
                var memberRelatedFormNames = memberRelatedFormNameAndIdTuples.Select((gf) => gf.formName);

                // Collects rules from every process form, keeps only those whose owning form is
                // one of the related forms, and groups them by that form name.
                var processFieldRulesByForm = topLevelProcess.cf_forms.SelectMany((f) => f.cf_rules.Where((r) => memberRelatedFormNames.Contains(r.cf_forms.name)))
                                                                      .GroupBy((fr) => fr.cf_forms.name);

                foreach (var memberRelatedFieldRules in processFieldRulesByForm)
                {
                    // These field ids are the ones used to match rule criteria and targets within
                    // this form.
                    var memberRelatedFieldIdsInForm = memberRelatedFormNameAndIdTuples.Where((gf) => gf.formName == memberRelatedFieldRules.Key)
                                                                                      .Select((gf) => gf.fieldIds)
                                                                                      .FirstOrDefault();
                    // A match on either a criterion or a target is enough; the target check runs
                    // only when no criterion matched.
                    if (memberRelatedFieldRules.SelectMany((fr) => fr.cf_rule_criterion.Where((frc) => memberRelatedFieldIdsInForm.Contains(frc.field_id))).FirstOrDefault() != null)
                    {
                        fieldRelatedFormNames.Add(memberRelatedFieldRules.Key);
                    }
                    else if (memberRelatedFieldRules.SelectMany((fr) => fr.cf_rule_target.Where((frt) => memberRelatedFieldIdsInForm.Contains(frt.field_id))).FirstOrDefault() != null)
                    {
                        fieldRelatedFormNames.Add(memberRelatedFieldRules.Key);
                    }
                }

                // Every related form gets a detail, even one with neither flag set.
                foreach (var formName in memberRelatedFormNameAndIdTuples.Select((gf) => gf.formName).ToList())
                {
                    forms.FormDetails.Add(new QuaraZo.SharedServices.DataContracts.VariableFormDetails() { FormName = formName, HasFieldRule = fieldRelatedFormNames.Contains(formName), HasLookupRule = lookupRelatedFormNames.Contains(formName) });
                }

                response.FormList.Add(forms);
            }

            return response;
        }

        public QuaraZo.SharedServices.DataContracts.VariableDC GetRetentionPolicy(IWebApiContext _WebApiContext, cf_bp_processes topLevelProcess, int id)
        {
            // Returns only the retention settings, taken from the first dataset row for member id
            // in the process.
            cf_bp_dataset variableDataRow = topLevelProcess.cf_bp_dataset.Where(ds => ds.member_id == id).FirstOrDefault();
            return new QuaraZo.SharedServices.DataContracts.VariableDC() { RetentionEnabled = variableDataRow.attachment_retention_enabled, RetentionDays = variableDataRow.attachment_retention_days };
        }

        public cf_users _getUserAndSetUserRepo(IWebApiContext webApiContext)
        {
            // Resolves the current user by SID, or by active user name when the SID is empty, and
            // creates _UserRepository first if it is unset. The other methods use it to get the
            // user, or just to make sure the repository exists.
            IEntityContext appContext = webApiContext.AppContext;
            cf_users currentUser = null;
            if (_UserRepository == null)
            {
                _UserRepository = new UserRepository(appContext);
            }

            var currentLogonUserStub = webApiContext.CurrentLogonUserStub;

            if (!string.IsNullOrEmpty(currentLogonUserStub.SID))
            {
                currentUser = UserRepository.GetUserBySID(currentLogonUserStub.SID);
            }
            else
            {
                currentUser = UserRepository.GetActiveUserByName(currentLogonUserStub.UserName);
            }
            return currentUser;
        }

        public QuaraZo.SharedServices.DataContracts.ResourceUpdatedResponseDC Delete(IWebApiContext webApiContext, cf_bp_processes topLevelProcess, int memberId)
        {
            // Removes one member variable with the current user, commits, and returns the
            // refreshed business process response.
            cf_users currentUser = null;
            currentUser = _getUserAndSetUserRepo(webApiContext);
            var appContext = webApiContext.AppContext;

            var currentLogonUserStub = webApiContext.CurrentLogonUserStub;

            topLevelProcess.RemoveMemberVariable(appContext, currentUser, memberId);

            appContext.Commit(QuaraZo.EntityModels.Enums.DecisionToSaveChanges.WhiteSpacePolicyDecision.Default);

            return GenerateResourceUpdatedResponse(topLevelProcess.cf_business_processes, webApiContext, currentLogonUserStub);
        }

        /// <param name="variablesToChange"> a list of action result objects</param>
        public QuaraZo.SharedServices.DataContracts.BulkActionResultDCList BulkUpdate(IWebApiContext webApiContext, List<QuaraZo.SharedServices.DataContracts.VariableComplex> variablesToChange, cf_bp_processes topLevelProcess, bool commit = true)
        {
            // Each item is updated on its own. An exception is stored under that item's variable
            // id instead of stopping the batch, and a later failure for the same id replaces an
            // earlier one. The result has one entry per input item, in input order, with its
            // stored exception or null.
            Dictionary<int, Exception> returnVariables = new Dictionary<int, Exception>();

            cf_users currentUser = null;
            // Called so that _UserRepository is set before the updates run.
            _getUserAndSetUserRepo(webApiContext);
            var appContext = webApiContext.AppContext;
            var currentLogonUserStub = webApiContext.CurrentLogonUserStub;

            for (int i = 0; i < variablesToChange.Count; i++)
            {
                try
                {
                    UpdateMemberVariable(appContext, currentUser, variablesToChange[i]);
                }
                catch (Exception ex)
                {
                    if (returnVariables.ContainsKey(variablesToChange[i].variableIds))
                    {
                        returnVariables[variablesToChange[i].variableIds] = ex;
                    }
                    else
                    {
                        returnVariables.Add(variablesToChange[i].variableIds, ex);
                    }
                }
            }

            // With commit false, the changes stay pending in appContext for the caller to commit
            // together with other work.
            if (commit)
            {
                appContext.Commit(QuaraZo.EntityModels.Enums.DecisionToSaveChanges.WhiteSpacePolicyDecision.Default);
            }

            QuaraZo.SharedServices.DataContracts.BulkActionResultDCList returnObject = new QuaraZo.SharedServices.DataContracts.BulkActionResultDCList();

            foreach (var returnItem in variablesToChange)
            {
                if (returnVariables.ContainsKey(returnItem.variableIds) && returnVariables[returnItem.variableIds] != null)
                {
                    returnObject.Add(new QuaraZo.SharedServices.DataContracts.BulkActionResultDC(returnItem.variableIds, returnVariables[returnItem.variableIds], QuaraZo.SharedServices.DataContracts.ScopeType.Variable));
                }
                else
                {
                    returnObject.Add(new QuaraZo.SharedServices.DataContracts.BulkActionResultDC(returnItem.variableIds, null, QuaraZo.SharedServices.DataContracts.ScopeType.Variable));
                }
            }

            return returnObject;
        }

        public QuaraZo.SharedServices.DataContracts.BulkActionResultDCList BulkDelete(IWebApiContext webApiContext, List<int> memberIds, cf_bp_processes topLevelProcess)
        {
            // Deletes each id in turn and records failures per id, like BulkUpdate. The Commit
            // runs even when some deletes failed, so the removals that succeeded are saved, and
            // each input id gets a result entry.
            Dictionary<int, Exception> returnVariables = new Dictionary<int, Exception>();
            IEntityContext appContext = webApiContext.AppContext;

            if (_UserRepository == null)
            {
                _UserRepository = new UserRepository(appContext);
            }

            var currentLogonUserStub = webApiContext.CurrentLogonUserStub;

            cf_users currentUser = null;

            // User resolution repeats _getUserAndSetUserRepo: SID first, then active user name.
            if (!string.IsNullOrEmpty(currentLogonUserStub.SID))
            {
                currentUser = UserRepository.GetUserBySID(currentLogonUserStub.SID);
            }
            else
            {
                currentUser = UserRepository.GetActiveUserByName(currentLogonUserStub.UserName);
            }

            foreach (var memberId in memberIds)
            {
                try
                {
                    topLevelProcess.RemoveMemberVariable(appContext, currentUser, memberId);
                }
                catch (Exception ex)
                {
                    if (returnVariables.ContainsKey(memberId))
                    {
                        returnVariables[memberId] = ex;
                    }
                    else
                    {
                        returnVariables.Add(memberId, ex);
                    }
                }
            }

            appContext.Commit(QuaraZo.EntityModels.Enums.DecisionToSaveChanges.WhiteSpacePolicyDecision.Default);

            QuaraZo.SharedServices.DataContracts.BulkActionResultDCList returnObject = new QuaraZo.SharedServices.DataContracts.BulkActionResultDCList();

            foreach (var returnItem in memberIds)
            {
                if (returnVariables.ContainsKey(returnItem))
                {
                    returnObject.Add(new QuaraZo.SharedServices.DataContracts.BulkActionResultDC(returnItem, returnVariables[returnItem], QuaraZo.SharedServices.DataContracts.ScopeType.Variable));
                }
                else
                {
                    returnObject.Add(new QuaraZo.SharedServices.DataContracts.BulkActionResultDC(returnItem, null, QuaraZo.SharedServices.DataContracts.ScopeType.Variable));
                }
            }

            return returnObject;
        }

        private void _UpdateFormulas(IEntityContext appContext, IEnumerable<field_typed_formula> formulasToUpdate, List<QuaraZo.EntityModels.member> memberList)
        {
            // First step: each formula is parsed against the current member list, and the set of
            // variable ids it references goes to DeleteFormulaOperands. If parsing throws, the
            // formula's parsed expression is cleared and the loop goes on. Second step: the
            // formulas are grouped by form and scheduled per form. Callers run this after renames
            // so that formulas reflect the new member names.
            IFormulaRepository formulaRepository = new FormulaRepository(appContext);

            QuaraZo.EntityModels.Services.IFormulaParsingService formulaParsingService = new FormulaGeneratorVisitor();

            // Parse the formula in it's current state, if it fails to parse assume that the variable needed is going to be deleted.
            foreach (var formula in formulasToUpdate)
            {
                // The form id for parsing comes from the first field the formula populates;
                // formulas with no populated field are skipped in the parse step.
                cf_fields field = formula.populated_fields.FirstOrDefault();
                if (field != null)  // Should never be null, should fail earlier on in the code.
                {
                    try
                    {
                        HashSet<int> referencedVariableIds = formulaParsingService.ParseFieldTyped(field.form_id, memberList, formula);
                        formulaRepository.DeleteFormulaOperands(formula, referencedVariableIds);
                    }
                    catch (Exception)
                    {
                        // A formula that no longer parses is kept, but its parsed_expression is
                        // set to null.
                        formula.parsed_expression = null;
                    }
                }
            }

            // Schedule formulas
            IFormulaSchedulingService service = new FormulaScheduler();

            // The grouping reads form_id from the first populated field directly, so every formula
            // passed in needs at least one populated field at this point.
            foreach (var group in formulasToUpdate.GroupBy((f) => f.populated_fields.FirstOrDefault().form_id))
            {
                service.ScheduleFieldTypedFormulas(group.Key, group.ToList());
            }
        }

        private void UpdateMemberVariable(IEntityContext appContext, cf_users user, QuaraZo.SharedServices.DataContracts.VariableComplex member)
        {
            // The member is looked up directly in the entity context by the contract's variable
            // id, and a missing member throws VARIABLE_NOT_EXIST.
            QuaraZo.EntityModels.member memberToUpdate = QuaraZo.EntityModels.EntityModelHelper.GetEntityContext(appContext).member.FirstOrDefault(m => m.id == member.variableIds);
            if (memberToUpdate == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.VARIABLE_NOT_EXIST, Resources.STR_VARIABLE_NOT_EXIST);
            }

            var objectsToUpdate = new List<cf_bp_dataset>();
            // Collects the member's own dataset rows plus, for each row whose member is bound to
            // an entity, every dataset row of that entity's members. The summary flag is then
            // copied to all of them.
            foreach (var datasetEntry in memberToUpdate.cf_bp_dataset.ToList())
            {
                objectsToUpdate.Add(datasetEntry);
                if (datasetEntry.member.entity_associated != null)
                {
                    objectsToUpdate.AddRange(datasetEntry.member.entity_associated.members.SelectMany((m) => m.cf_bp_dataset).ToList());
                }
            }

            // Set variables
            foreach (var objectToUpdate in objectsToUpdate)
            {
                objectToUpdate.is_user_in_summary = member.indexedOrderInSummary;
            }
        }

        public QuaraZo.SharedServices.DataContracts.ResourceUpdatedResponseDC UpdateSingleMember(IWebApiContext webApiContext, cf_bp_processes topLevelProcess, QuaraZo.EntityModels.member member, QuaraZo.SharedServices.DataContracts.VariableDC variableDC)
        {
            var appContext = webApiContext.AppContext;
            // Order matters: member changes first, then the business process stamp, then formula
            // re-parsing against the active members (so renamed variables are seen), and a single
            // Commit at the end.
            UpdateTopMember(member, variableDC);
            UpdateBusinessProcess(webApiContext, topLevelProcess.cf_business_processes);
            _UpdateFormulas(appContext, topLevelProcess.GetProcessFormulas(), topLevelProcess.GetActiveMembers(appContext));

            appContext.Commit(QuaraZo.EntityModels.Enums.DecisionToSaveChanges.WhiteSpacePolicyDecision.Default);
            return GenerateResourceUpdatedResponse(topLevelProcess.cf_business_processes, webApiContext, webApiContext.CurrentLogonUserStub);
        }

        public void UpdateMembers(IWebApiContext webApiContext, IMemberRepository mr, cf_bp_processes topLevelProcess, List<QuaraZo.SharedServices.DataContracts.VariableDC> variableDCList)
        {
            // Each contract's MemberId is resolved through the given repository. Any exception
            // thrown partway leaves every change made so far uncommitted by this method, because
            // Commit only runs after all members, the metadata stamp and formula scheduling
            // succeed.
            var appContext = webApiContext.AppContext;
            foreach (var variableDC in variableDCList)
            {
                UpdateTopMember(mr.Find(variableDC.MemberId), variableDC);
            }

            UpdateBusinessProcess(webApiContext, topLevelProcess.cf_business_processes);
            _UpdateFormulas(appContext, topLevelProcess.GetProcessFormulas(), topLevelProcess.GetActiveMembers(appContext));

            appContext.Commit(QuaraZo.EntityModels.Enums.DecisionToSaveChanges.WhiteSpacePolicyDecision.Default);
        }

        private void UpdateTopMember(QuaraZo.EntityModels.member member, QuaraZo.SharedServices.DataContracts.VariableDC variableDC)
        {
            // Updates the member itself first, then its child members. Child names are checked as
            // a whole set before any child is changed, so a swap such as A→B and B→A within one
            // request passes.
            UpdateMember(member, variableDC);

            if (variableDC.Members != null)
            {
                // Starts from the current names of the non-deleted children, so a child absent
                // from the request still counts in the uniqueness check. A non-null Members list
                // requires the member to have an associated entity.
                var names = new Dictionary<int, string>(member.entity_associated.members.Count);

                foreach (QuaraZo.EntityModels.member child in member.entity_associated.members.Where(m => !m.is_deleted))
                {
                    names[child.id] = child.name;
                }

                foreach (QuaraZo.SharedServices.DataContracts.VariableDC childDC in variableDC.Members)
                {
                    // Each child contract needs a MemberId. Its name is trimmed and validated with
                    // a 200 character limit before it replaces that child's entry.
                    names[childDC.MemberId.Value] = NameHelper.Current.GetVariableValidatedName<QuaraZo.EntityModels.member>(null, PropertyHelper<QuaraZo.EntityModels.member>.GetProperty((m) => m.name), childDC.Name.Trim(), true, 200);
                }

                List<string> duplicateNames;
                // Check for duplicate names.
                if (!NameHelper.Current.IsUniqueSet(names, (o) => o.Value.ToLowerInvariant(), out duplicateNames))
                {
                    // For each duplicated name, every matching value after the first in dictionary
                    // order is reported. For example, "City" and "city" report "city", and the
                    // message joins the distinct names with ", ".
                    var nameConflicts = duplicateNames.SelectMany((d) =>
                    {
                        var items = names.Select((n) => n.Value).Where((n) => n.Equals(d, StringComparison.InvariantCultureIgnoreCase)).ToList();
                        items.RemoveAt(0);
                        return items;
                    }).Distinct();

                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.MEMBER_ALREADY_EXISTS, string.Join(", ", nameConflicts));
                }

                foreach (QuaraZo.SharedServices.DataContracts.VariableDC childDC in variableDC.Members)
                {
                    // Children are updated with duplicate validation on, so a child rename is also
                    // checked against all other names in the process by RenameVariableInternal.
                    UpdateMember(member.entity_associated.members.FirstOrDefault(m => m.id == childDC.MemberId), childDC);
                }
            }
        }

        private void UpdateMember(QuaraZo.EntityModels.member member, QuaraZo.SharedServices.DataContracts.VariableDC variableDC, bool validateDuplicateName = true)
        {
            // Applies one contract to one member. The name changes only when it differs ignoring
            // case, so "total" to "Total" is not applied. The entity name is set unless it is null
            // or "__NA", and multiplicity is set only when it is given. Retention and summary
            // settings are applied last, to the dataset rows matching the contract's AttributeId.
            if (member == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.VARIABLE_NOT_EXIST, Resources.STR_VARIABLE_NOT_EXIST);
            }
            if (!string.Equals(member.name, variableDC.Name, StringComparison.OrdinalIgnoreCase))
            {
                RenameVariableInternal(member, variableDC.Name, validateDuplicateName);
            }

            if (variableDC.EntityName != null && variableDC.EntityName != "__NA")
            {
                member.entity_associated.name = variableDC.EntityName;
            }

            if (variableDC.Multiplicity != null)
            {
                member.multiplicity = variableDC.Multiplicity;
            }
            UpdateRetentionPolicyInternal(member, variableDC.AttributeId, variableDC.RetentionEnabled, variableDC.RetentionDays, variableDC.IndexedOrderInSummary);
        }

        private void RenameVariableInternal(QuaraZo.EntityModels.member member, String newName, bool validateDuplicateName)
        {
            // Candidate names come from the members of every dataset row in the member's top-level
            // process, leaving out members of the system default address and geolocation entities.
            // A null name, "__NA" or an all-whitespace name throws FORM_REGEX_ERROR.
            String validNewName = null;
            var objectsToUpdate = member.parent_entity.top_level_process.cf_bp_dataset.Select((ds) => ds.member).Where((m) =>
            {
                return !m.parent_entity.IsSystemDefaultAddressEntity() && !m.parent_entity.IsSystemDefaultGeolocationEntity();
            });

            if (newName != null && newName != "__NA")
            {
                newName = newName.Trim();

                if (newName.Length > 0)
                {
                    // The trimmed name is validated with a 200 character limit, and the result is
                    // what gets compared and stored.
                    validNewName = NameHelper.Current.GetVariableValidatedName<QuaraZo.EntityModels.member>(null, PropertyHelper<QuaraZo.EntityModels.member>.GetProperty((m) => m.name), newName, true, 200);
                    // The duplicate check ignores case, the member itself and deleted members.
                    if (validateDuplicateName && objectsToUpdate.Any((m) => m != member && !m.is_deleted && validNewName.Equals(m.name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        var old_member = objectsToUpdate.First((m) => m != member && !m.is_deleted && validNewName.Equals(m.name, StringComparison.InvariantCultureIgnoreCase));
                        // When the conflicting member's parent entity has references, the error
                        // prefixes the first reference's name, as in "Customer/Name"; otherwise it
                        // shows only the name.
                        var bName = (old_member.parent_entity.references.Count == 0) ? validNewName : old_member.parent_entity.references.First().name + @"/" + validNewName;
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.VARIABLE_ALREADY_EXISTS, bName);
                    }
                    // Name and display name are both set to the validated name.
                    member.name = validNewName;
                    member.display_name = validNewName;
                }
                else
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FORM_REGEX_ERROR);
                }
            }
            else
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FORM_REGEX_ERROR);
            }
        }

        /// <summary>
        /// Set the retention policy to the variable as well as all entity member variables
        /// </summary>
        /// <param name="member"></param>
        /// <param name="attributeId">attribute id of variable to match. May be null if indexedOrderInSummary or retentionEnabled and retentionDays should be applied to all variables in data set.</param>
        /// <param name="retentionEnabled"></param>
        /// <param name="retentionDays"></param>
        private void UpdateRetentionPolicyInternal(QuaraZo.EntityModels.member member, int? attributeId, bool retentionEnabled, int? retentionDays, short? indexedOrderInSummary)
        {
            // Picks dataset rows whose attribute id matches, or all rows when attributeId is null,
            // and for each picked row whose member has an entity also takes that entity's members'
            // rows. Retention settings are always overwritten on those rows, while the summary
            // flag changes only when a value is passed.
            var objectsToUpdate = new List<cf_bp_dataset>();
            foreach (var datasetEntry in member.cf_bp_dataset.ToList())
            {
                // With attributeId 7, only rows with attribute 7 are picked; with null, every row
                // of the member is.
                if (datasetEntry.attribute_id == attributeId || attributeId==null)
                {
                    objectsToUpdate.Add(datasetEntry);
                    if (datasetEntry.member.entity_associated != null)
                    {
                        objectsToUpdate.AddRange(datasetEntry.member.entity_associated.members.SelectMany((m) => m.cf_bp_dataset).ToList());
                    }
                }
            }

            // Set variables
            foreach (var objectToUpdate in objectsToUpdate)
            {
                if (indexedOrderInSummary.HasValue)
                {
                    objectToUpdate.is_user_in_summary = indexedOrderInSummary;
                }
                objectToUpdate.attachment_retention_enabled = retentionEnabled;
                objectToUpdate.attachment_retention_days = retentionDays;
            }
        }

        public QuaraZo.SharedServices.DataContracts.ResourceUpdatedResponseDC GenerateResourceUpdatedResponse(cf_business_processes businessProcess, IWebApiContext webApiContext, LfFormsUser currentLogonUserStub)
        {
            // Delegates to BusinessProcessServices, creating it on first use and reusing it for
            // later calls on this instance.
            if (_BPServices == null)
            {
                _BPServices = new BusinessProcessServices();
            }

            return _BPServices.GenerateResourceUpdatedResponse(businessProcess, webApiContext, currentLogonUserStub);
        }

        #endregion Query Methods

        private void UpdateBusinessProcess(IWebApiContext webApiContext, QuaraZo.EntityModels.cf_business_processes bp)
        {
            // Resolves the current user (SID first, then active user name) and stamps the business
            // process metadata with the Variables update option.
            if (_UserRepository == null)
            {
                _UserRepository = new UserRepository(webApiContext.AppContext);
            }

            var currentLogonUserStub = webApiContext.CurrentLogonUserStub;

            QuaraZo.EntityModels.cf_users currentUser = null;

            if (!string.IsNullOrEmpty(currentLogonUserStub.SID))
            {
                currentUser = _UserRepository.GetUserBySID(currentLogonUserStub.SID);
            }
            else
            {
                currentUser = _UserRepository.GetActiveUserByName(currentLogonUserStub.UserName);
            }
            bp.UpdateBpMetaData(currentUser, cf_business_processes.UpdateOption.Variables);
        }

        /// <summary>
        /// Rename the variable.
        /// </summary>
        /// <param name="member"></param>
        /// <param name="newName"></param>
        /// <param name="webApiContext"></param>
        public void RenameVariable(QuaraZo.EntityModels.member member, String newName, IWebApiContext webApiContext, cf_bp_processes topLevelProcess)
        {
            // Renames through the same validation as updates, with duplicate checking on. It then
            // stamps the business process, re-parses and re-schedules the process formulas so they
            // pick up the new name, and commits once.
            if (member == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.VARIABLE_NOT_EXIST, Resources.STR_VARIABLE_NOT_EXIST);
            }

            RenameVariableInternal(member, newName, true);

            UpdateBusinessProcess(webApiContext, topLevelProcess.cf_business_processes);

            var appContext = webApiContext.AppContext;
       

            _UpdateFormulas(appContext, topLevelProcess.GetProcessFormulas(), topLevelProcess.GetActiveMembers(appContext));

            appContext.Commit(QuaraZo.EntityModels.Enums.DecisionToSaveChanges.WhiteSpacePolicyDecision.Default);
        }

        /// <summary>
        /// Update the retention policy.
        /// </summary>
        /// <param name="member"></param>
        /// <param name="variableDataMaintenance"></param>
        /// <param name="webApiContext"></param>
        public void UpdateRetentionPolicy(QuaraZo.EntityModels.member member, QuaraZo.SharedServices.DataContracts.VariableDataMaintenanceDC variableDataMaintenance, IWebApiContext webApiContext, cf_bp_processes topLevelProcess)
        {
            // Passes a null attribute id so every dataset row of the member, plus its entity
            // members' rows, gets the retention settings; the summary flag is left unchanged.
            // Formulas are not re-parsed here because names do not change.
            if (member == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.VARIABLE_NOT_EXIST, Resources.STR_VARIABLE_NOT_EXIST);
            }

            UpdateRetentionPolicyInternal(member, null, variableDataMaintenance.RetentionEnabled, variableDataMaintenance.RetentionDays, null);

            UpdateBusinessProcess(webApiContext, topLevelProcess.cf_business_processes);

            webApiContext.AppContext.Commit(QuaraZo.EntityModels.Enums.DecisionToSaveChanges.WhiteSpacePolicyDecision.Default);
        }
    }
}
