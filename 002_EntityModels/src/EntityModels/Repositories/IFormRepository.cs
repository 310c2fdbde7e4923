/*
 * Answers form-level questions over cf_forms. It finds the starting form of a business process or
 * instance and the form behind a submission or resume id. It also reads a form's signature field,
 * update time, attributes and type, and several of these lookups have Memoize twins.
 */
using System;
using System.Collections.Generic;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IFormRepository : IEntityRepository<cf_forms>
    {
        cf_forms GetStartingForm(int bpId);
        int GetStartingFormId(int bpId);
        void DeleteRuleFromForm(cf_forms form, cf_rules rule);
        cf_forms FindMemoize(object formId);
        bool HasSignatureField(int formId);
        bool HasSignatureFieldMemoize(int formId);
        DateTime? GetDateUpdatedByFormId(int formId);
        DateTime? GetDateUpdatedByFormIdMemoize(int formId);
        List<cf_bp_dataset> GetAttributesForForm(int formId);
        cf_forms GetFormFromSubmission(int submissionId);
        cf_forms GetStartingFormFromInstance(int instanceId);
        cf_forms GetFormFromResume(string resumeId);
        void SaveModernFormImageMapping(cf_forms form, string componentStr);
        FormType GetFormTypeByFormId(int formId);
    }
}
