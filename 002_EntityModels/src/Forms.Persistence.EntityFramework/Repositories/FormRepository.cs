/*
 * Reads forms and the records that lead to them, and makes a few changes to forms; no method here
 * calls Save, so the caller must save those changes. A business process's starting form is found
 * through its process versions marked is_global. The lookups by submission, main instance or
 * resume each resolve one id first and then reuse Find or GetStartingForm, returning null when
 * that id is missing. The Memoize variants wrap the plain reads and pass the method name and
 * arguments along with the call.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    public class FormRepository : BaseRepository<cf_forms>, IFormRepository
    {
        /// <summary>The field type of a signature field.</summary>
        private const string SIGNATURE_FIELD_TYPE = "signature";

        public FormRepository(IEntityContext appContext) : base(appContext)
        {
        }

        /// <summary>The trigger (starting) form of the business process: the one of its main process that starts it.</summary>
        public cf_forms GetStartingForm(int bpId)
        {
            // SelectMany gathers the forms of every matching process version before the trigger
            // flag is tested, all in one query.
            return Context.cf_bp_processes
                .Where(p => p.bp_id == bpId && p.is_global == 1)
                .SelectMany(p => p.cf_forms)
                .FirstOrDefault(f => f.is_triggerform == 1);
        }

        public int GetStartingFormId(int bpId)
        {
            var form = GetStartingForm(bpId);
            // 0 stands for no starting form, so callers get a number rather than null.
            return form == null ? 0 : form.form_id;
        }

        /// <summary>Takes the rule off the form and deletes it with its criteria and targets.</summary>
        public void DeleteRuleFromForm(cf_forms form, cf_rules rule)
        {
            form.cf_rules.Remove(rule);
            // ToList copies the criteria and targets first, so removing them can change the rule's
            // collections without breaking the enumeration; the rule itself is removed last, after
            // its dependents.
            Context.cf_rule_criterion.RemoveRange(rule.cf_rule_criterion.ToList());
            Context.cf_rule_target.RemoveRange(rule.cf_rule_target.ToList());
            Context.cf_rules.Remove(rule);
        }

        public cf_forms FindMemoize(object formId)
        {
            return Memoize(() => Find(formId), nameof(Find), formId);
        }

        public bool HasSignatureField(int formId)
        {
            return Context.cf_fields.Any(f => f.form_id == formId && f.type == SIGNATURE_FIELD_TYPE);
        }

        public bool HasSignatureFieldMemoize(int formId)
        {
            return Memoize(() => HasSignatureField(formId), nameof(HasSignatureField), formId);
        }

        public DateTime? GetDateUpdatedByFormId(int formId)
        {
            // Only the date column is selected, so the whole form row is not loaded.
            return All.Where(f => f.form_id == formId).Select(f => f.date_updated).FirstOrDefault();
        }

        public DateTime? GetDateUpdatedByFormIdMemoize(int formId)
        {
            return Memoize(() => GetDateUpdatedByFormId(formId), nameof(GetDateUpdatedByFormId), formId);
        }

        /// <summary>The attributes (process data) that the form's fields fill.</summary>
        public List<cf_bp_dataset> GetAttributesForForm(int formId)
        {
            // attributeIds stays a query, so it becomes part of the single database query below.
            // Fields with no attribute are skipped, and an attribute filled by several fields
            // still comes back once.
            var attributeIds = Context.cf_fields.Where(f => f.form_id == formId && f.attribute_id != null).Select(f => f.attribute_id.Value);
            return Context.cf_bp_dataset.Where(d => attributeIds.Contains(d.attribute_id)).ToList();
        }

        public cf_forms GetFormFromSubmission(int submissionId)
        {
            var formId = Context.cf_form_submissions.Where(s => s.submission_id == submissionId).Select(s => s.form_id).FirstOrDefault();
            // form_id is nullable, so a missing submission, or one with no form, gives null
            // without calling Find.
            return formId == null ? null : Find(formId.Value);
        }

        /// <summary>The starting form of the business process that the main instance runs.</summary>
        public cf_forms GetStartingFormFromInstance(int instanceId)
        {
            var bpId = Context.cf_bp_main_instances.Where(i => i.bp_instance_id == instanceId).Select(i => i.cf_bp_processes.bp_id).FirstOrDefault();
            // Null when no instance has the id or its process version has no business process.
            return bpId == null ? null : GetStartingForm(bpId.Value);
        }

        /// <summary>The form of the task.</summary>
        public cf_forms GetFormFromResume(string resumeId)
        {
            var formId = Context.cf_bp_worker_instnc_to_resume.Where(r => r.resume_id == resumeId).Select(r => r.form_id).FirstOrDefault();
            return formId == null ? null : Find(formId.Value);
        }

        /// <summary>Keeps the modern form's component definition, which maps its images.</summary>
        public void SaveModernFormImageMapping(cf_forms form, string componentStr)
        {
            // Only null keeps the existing component; an empty string replaces it.
            if (componentStr != null)
            {
                form.component = componentStr;
            }
        }

        public FormType GetFormTypeByFormId(int formId)
        {
            // Gives default(FormType) when no form has the id.
            return All.Where(f => f.form_id == formId).Select(f => f.form_type).FirstOrDefault();
        }
    }
}
