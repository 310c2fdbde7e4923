using System;
using System.Collections.Generic;
using System.Linq;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels.Repositories;

namespace QuaraZo.EntityModels
{
    /// <summary>The forms and variables of a top-level process, as the designer's services change them.</summary>
    public partial class cf_bp_processes
    {
        /// <summary>The process's form with the given id, or null.</summary>
        public cf_forms GetFormByFormId(int formId)
        {
            return this.cf_forms.FirstOrDefault(f => f.form_id == formId);
        }

        /// <summary>
        /// Refuses (NAME_ALREADY_EXISTS) a form name that another form of the process has, letters' case and the
        /// spaces around it aside; the form <paramref name="formId"/> (the one renamed) does not count.
        /// </summary>
        public void CheckDuplicateFormName(string formName, int? formId = null)
        {
            string name = (formName ?? "").Trim();
            if (this.cf_forms.Any(f => f.form_id != formId && String.Equals((f.name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase)))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NAME_ALREADY_EXISTS, name);
            }
        }

        /// <summary>Renames the process's form (a name no other form has) and records the change on it and its business process.</summary>
        public void RenameForm(IEntityContext appContext, cf_users user, int formId, string newName)
        {
            cf_forms form = GetFormOrThrow(formId);
            if (String.IsNullOrWhiteSpace(newName))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NameIsMissing);
            }
            CheckDuplicateFormName(newName, formId);
            form.name = newName.Trim();
            cf_bp_worker_instnc_to_resume.UpdateFormName(appContext, formId, form.name);
            QuaraZo.EntityModels.cf_forms.UpdateFormMetadata(appContext, form, user, (short)FormPageType.NA);
            if (this.cf_business_processes != null && user != null)
            {
                this.cf_business_processes.UpdateBpMetaData(user, cf_business_processes.UpdateOption.NAME);
            }
        }

        /// <summary>The names of the steps of the business process that show the form.</summary>
        public IEnumerable<string> GetStepsInUse(IEntityContext appContext, int formId)
        {
            int? bpId = this.bp_id;
            return appContext.GetPersistenceContext().cf_bp_steps
                .Where(s => s.is_deleted == 0 && s.cf_bp_processes.bp_id == bpId && s.cf_bp_step_form_mapping != null && s.cf_bp_step_form_mapping.form_id == formId)
                .Select(s => s.name).ToList();
        }

        /// <summary>
        /// Deletes the process's form with its fields, rules, lookup settings and formulas; the steps that showed it
        /// show none. The deletion is recorded on the business process when <paramref name="updateBpMetaData"/>.
        /// The caller commits.
        /// </summary>
        public void DeleteForm(IEntityContext appContext, cf_users user, int formId, bool updateBpMetaData, IFormulaRepository formulaRepository)
        {
            cf_forms form = GetFormOrThrow(formId);
            FormsEntities db = appContext.GetPersistenceContext();
            var mappings = db.cf_bp_step_form_mapping.Where(m => m.form_id == formId).ToList();
            foreach (var mapping in mappings)
            {
                mapping.form_id = null;
                mapping.cf_forms = null;
            }
            formulaRepository?.DeleteFieldFormulas(form.cf_fields.Where(f => f.field_typed_formula_id != null).Select(f => f.field_typed_formula_id.Value).Distinct().ToList());
            db.cf_field_column_mapping.RemoveRange(db.cf_field_column_mapping.Where(m => m.form_id == formId).ToList());
            db.cf_lookup_tokens.RemoveRange(db.cf_lookup_tokens.Where(t => t.form_id == formId).ToList());
            foreach (cf_rules rule in form.cf_rules.ToList())
            {
                db.cf_rule_criterion.RemoveRange(rule.cf_rule_criterion.ToList());
                db.cf_rule_target.RemoveRange(rule.cf_rule_target.ToList());
                db.cf_rules.Remove(rule);
            }
            db.cf_fields.RemoveRange(form.cf_fields.ToList());
            db.cf_forms_updated_info.RemoveRange(form.cf_forms_updated_info.ToList());
            if (form.cf_thumbnails != null)
            {
                db.cf_thumbnails.Remove(form.cf_thumbnails);
            }
            this.cf_forms.Remove(form);
            db.cf_forms.Remove(form);
            if (updateBpMetaData && this.cf_business_processes != null && user != null)
            {
                this.cf_business_processes.UpdateBpMetaData(user, cf_business_processes.UpdateOption.DELETE_FORM);
            }
        }

        /// <summary>The variables of the process (the members of the entities its top-level process holds) that are not deleted.</summary>
        public List<member> GetActiveMembers(IEntityContext appContext)
        {
            int rootId = this.root_process_id ?? this.process_id;
            return appContext.GetPersistenceContext().member.Where(m => !m.is_deleted && m.parent_entity.top_level_process.process_id == rootId).ToList();
        }

        /// <summary>
        /// Deletes a variable of the process: the member and its attributes are marked deleted and the fields that
        /// filled it fill none. The change is recorded on the business process when a user is given. The caller commits.
        /// </summary>
        public void RemoveMemberVariable(IEntityContext appContext, cf_users user, int memberId)
        {
            member variable = GetActiveMembers(appContext).FirstOrDefault(m => m.id == memberId);
            if (variable == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BPDSMemberNoExist, memberId);
            }
            variable.is_deleted = true;
            foreach (cf_bp_dataset dataset in variable.cf_bp_dataset.ToList())
            {
                dataset.is_deleted = 1;
                foreach (cf_fields field in dataset.cf_fields.ToList())
                {
                    field.attribute_id = null;
                    field.cf_bp_dataset = null;
                }
            }
            if (this.cf_business_processes != null && user != null)
            {
                this.cf_business_processes.UpdateBpMetaData(user, cf_business_processes.UpdateOption.Variables);
            }
        }

        private cf_forms GetFormOrThrow(int formId)
        {
            cf_forms form = GetFormByFormId(formId);
            if (form == null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.FormNotFound, formId);
            }
            return form;
        }
    }
}
