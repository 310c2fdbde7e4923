using System;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_submissions
    {
        /// <summary>The submission with the given unique id, or null.</summary>
        public static cf_submissions GetSubmissionByUniqueId(IEntityContext appContext, Guid uniqueId)
        {
            return appContext.GetPersistenceContext().cf_submissions.FirstOrDefault(s => s.unique_id == uniqueId);
        }

        /// <summary>The form submission with the given id, or null (also when the submission is not made on a form).</summary>
        public static cf_form_submissions GetFormSubmissionById(IEntityContext appContext, int submissionId)
        {
            return appContext.GetPersistenceContext().cf_submissions.OfType<cf_form_submissions>().FirstOrDefault(s => s.submission_id == submissionId);
        }

        /// <summary>
        /// The form submission with the given id, or null; one the context already holds is taken without asking the
        /// database.
        /// </summary>
        public static cf_form_submissions GetFormSubmissionByIdMemoize(IEntityContext appContext, int submissionId)
        {
            return appContext.GetPersistenceContext().cf_submissions.Local.OfType<cf_form_submissions>().FirstOrDefault(s => s.submission_id == submissionId)
                ?? GetFormSubmissionById(appContext, submissionId);
        }

        /// <summary>Adds the submission (saved with the next commit).</summary>
        public void Add(IEntityContext appContext)
        {
            appContext.GetPersistenceContext().cf_submissions.Add(this);
        }
    }
}
