/*
 * Loads every submission of one form into a serializable list. SubmissionListData.GetDataFromDb
 * opens a context in the inherited _DB field and fetches the form's submission ids in ascending
 * order. It then builds one Submission per id, each reading itself through that same context. When
 * the options ask for field structure, only the first submission carries it.
 */
using QuaraZo.Api.DataContract.Status;
using QuaraZo.Api.InternalObject;
using QuaraZo.Api.Models.ParameterOptions;
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;

namespace QuaraZo.Api.DataContract
{
    [DataContract(Name = "submissionData", Namespace = "")]
    public class SubmissionListData : BaseModel
    {
        /// <summary>
        /// Has no DataMember; it only selects which submissions are loaded.
        /// </summary>
        public int FormId { get; set; }

        [DataMember(Order = 0, Name = "submissions", EmitDefaultValue = false)]
        public SubmissionList SubmissionList { get; set; }

        /// <summary>
        /// Only the id constructors create SubmissionList, which every loader below adds to.
        /// </summary>
        public SubmissionListData() { }

        public SubmissionListData(int formId) : this()
        {
            FormId = formId;

            SubmissionList = new SubmissionList();
            parameterOptions = new SubmissionOptions();
        }

        /// <summary>
        /// Convert.ToInt32 turns a null string into 0 and throws FormatException on non-numeric
        /// text.
        /// </summary>
        public SubmissionListData(string formId) : this(Convert.ToInt32(formId)) { }

        public void GetDataFromDb()
        {
            using (_DB = new FormsEntities())
            {
                // Only cf_form_submissions rows whose step-form mapping points at this form are
                // taken, ordered by id.
                List<int> submissionIdList = _DB.cf_submissions.OfType<cf_form_submissions>().Where(
                    s => s.cf_bp_step_form_mapping.form_id == FormId).OrderBy(
                    s => s.submission_id).Select(
                    s => s.submission_id).ToList();
                if ((submissionIdList != null) && (submissionIdList.Count() > 0))
                {
                    if (HasParameterOptions)
                    {
                        SubmissionOptions submissionOptions = parameterOptions as SubmissionOptions;
                        if (submissionOptions.IncludeFieldStructure)
                        {
                            // With ids 5, 8 and 9, submission 5 is loaded with structure and
                            // removed from the list, the flag is cleared, and 8 and 9 load without
                            // structure.
                            GetFirstSubmission(submissionIdList[0], submissionOptions);
                            submissionIdList.RemoveAt(0);

                            // The flag is changed on the options object that all later submissions
                            // share.
                            submissionOptions.IncludeFieldStructure = false;
                            GetSubmissionsViaDbList(submissionIdList, submissionOptions);
                        }
                        else
                        {
                            GetSubmissionsViaDbList(submissionIdList, submissionOptions);
                        }
                    }
                    else
                    {
                        GetSubmissionsViaDbList(submissionIdList);
                    }
                }
            }
        }

        private void GetFirstSubmission(int submissionId, SubmissionOptions submissionOptions)
        {
            Submission submission = new Submission(submissionId);

            submission.HasParameterOptions = true;
            submission.parameterOptions = submissionOptions;
            // Reads through the shared _DB, so it only works inside GetDataFromDb's context scope.
            submission.GetDataFormDb(_DB);
            SubmissionList.Add(submission);
        }

        private void GetSubmissionsViaDbList(List<int> submissionIdList)
        {
            submissionIdList.ForEach(s =>
            {
                Submission submission = new Submission(s);
                submission.GetDataFormDb(_DB);
                SubmissionList.Add(submission);
            });
        }

        private void GetSubmissionsViaDbList(List<int> submissionIdList, SubmissionOptions submissionOptions)
        {
            submissionIdList.ForEach(s =>
            {
                // Every submission gets the same options instance.
                Submission submission = new Submission(s) { HasParameterOptions = true, parameterOptions = submissionOptions };
                submission.GetDataFormDb(_DB);
                SubmissionList.Add(submission);
            });
        }
    }

    /// <summary>
    /// Serializes as a submissions element with one submission child per item.
    /// </summary>
    [CollectionDataContract(Name = "submissions", ItemName = "submission", Namespace = "")]
    public class SubmissionList : BaseModelList<Submission>
    {
        public SubmissionList() : base() { }
    }
}
