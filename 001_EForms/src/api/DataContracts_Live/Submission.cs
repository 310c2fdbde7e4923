/*
 * Carries one form submission as a serializable data contract and fills it from the forms database
 * through Entity Framework. Callers build it from an id, or from a process and step pair that is
 * resolved to an id, and then call GetDataFormDb or GetViewDataFormDb. Those set the shared _DB
 * context and route into GetSubmissionData, which loads the metadata and field entries.
 * GetRoutingData, GetLastSubmissionFromRoutingInstanceId and the private helpers read through _DB
 * without opening it, so they must follow one of those loaders; methods that wrap _DB in a using
 * block leave it disposed afterwards. GetAttachment and GenerateImageStream turn a submission into
 * streams for responses.
 */
using E_Forms.Classes;
using E_Forms.Designer;
using E_Forms.Handlers;
using QuaraZo.EntityModels;
using QuaraZo.Api.Models;
using QuaraZo.Api.Models.ParameterOptions;
using QuaraZo.Routing;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Objects;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using WebCommonCtrls.XML_Extensions;
using System.ServiceModel.Web;
using System.Drawing.Imaging;
using System.Web.Hosting;

namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// Serialized as "submission" with no namespace. Every member uses EmitDefaultValue=false, so
    /// null or zero values, such as a SubmissionId of 0, are left out of the output.
    /// </summary>
    [DataContract(Name = "submission", Namespace = "")]
    public class Submission : BaseModel
    {

        /// <summary>
        /// Primary Key for Datatables related to Submission
        /// </summary>
        [DataMember(Order = 0, Name = "submissionId", EmitDefaultValue = false)]
        public int SubmissionId
        {
            get;
            set;
        }

        /// <summary>
        /// Specific to CD and PS.  Used to file routing information to route a submission
        /// </summary>
        [DataMember(Order = 1, Name = "processId", EmitDefaultValue = false)]
        public Nullable<int> ProcessId
        {
            get;
            set;
        }

        /// <summary>
        /// Specific to CD and PS.  Used to file routing information to route a submission
        /// </summary>
        [DataMember(Order = 2, Name = "stepId", EmitDefaultValue = false)]
        public Nullable<int> StepId
        {
            get;
            set;
        }

        /// <summary>
        /// Specific to FE and PS
        /// </summary>
        [DataMember(Order = 3, Name = "formId", EmitDefaultValue = false)]
        public Nullable<int> FormId
        {
            get;
            set;
        }

        [DataMember(Order = 4, Name = "dateCreated", EmitDefaultValue = false)]
        public Nullable<DateTime> DateCreated
        {
            get;
            set;
        }

        [DataMember(Order = 5, Name = "createdBy", EmitDefaultValue = false)]
        public string CreatedBy
        {
            get;
            set;
        }

        [DataMember(Order = 6, Name = "dateUpdated", EmitDefaultValue = false)]
        public Nullable<DateTime> DateUpdated
        {
            get;
            set;
        }

        [DataMember(Order = 7, Name = "updatedBy", EmitDefaultValue = false)]
        public string UpdatedBy
        {
            get;
            set;
        }

        [DataMember(Order = 8, Name = "approver", EmitDefaultValue = false)]
        public string Approver
        {
            get;
            set;

        }

        [DataMember(Order = 9, Name = "status", EmitDefaultValue = false)]
        public string Status
        {
            get;
            set;
        }

        [DataMember(Order = 10, Name = "draftEmail", EmitDefaultValue = false)]
        public string DraftEmail
        {
            get;
            set;
        }

        [DataMember(Order = 11, Name = "isDraft", EmitDefaultValue = false)]
        public Nullable<bool> IsDraft
        {
            get;
            set;
        }

        [DataMember(Order = 12, Name = "action", EmitDefaultValue = false)]
        public string Action
        {
            get;
            set;
        }

        [DataMember(Order = 13, Name = "comment", EmitDefaultValue = false)]
        public string Comment
        {
            get;
            set;
        }

        /// <summary>
        /// Extension of the submission object with the data entered in forms.
        /// For CD approvals, this is the field context from the previous approval
        /// </summary>
        [DataMember(Order = 14, Name = "fieldData", EmitDefaultValue = false)]
        public FieldEntryList FieldEntryList
        {
            get;
            set;
        }

        /// <summary>
        /// CD and PS Only.  PreviousRoutingData contains the information for the prvious step.
        /// </summary>
        [DataMember(Order = 15, Name = "routingData", EmitDefaultValue = false)]
        public RoutingData PreviousRoutingData
        {
            get;
            set;

        }

        /// <summary>
        /// Field Structure for a given form
        /// </summary>
        [DataMember(Order = 16, Name = "fieldStructure", EmitDefaultValue = false)]
        public FieldList FieldStructure
        {
            get;
            set;

        }

        public Submission() : base()
        {
            // Stores a SubmissionOptions, which GetSubmissionData later casts back to read the
            // field selection and structure flags.
            parameterOptions = new SubmissionOptions();
        }

        public Submission(int submissionId)
            : this()
        {
            this.SubmissionId = submissionId;
        }

        /// <summary>
        /// int.Parse throws on text that is not a whole number, so "42" gives SubmissionId 42 while
        /// "abc" fails with a FormatException before anything is loaded.
        /// </summary>
        public Submission(string submissionId)
            : this(int.Parse(submissionId))
        {
        }

        public Submission(int processId, int stepId)
            : this()
        {
            //In the exceptional case where the database was updated before Stored Procs were updated
            //The stored proc is not able to recognize the submission id for submission search
            using (_DB = new FormsEntities())
            {
                this.ProcessId = processId;
                this.StepId = stepId;
                // The id is found by joining form submission rows with data submission rows on
                // submission_id and matching the process and step; StepId was assigned just above,
                // so it equals stepId. With no matching row FirstOrDefault yields 0, and
                // SubmissionId stays 0. The context is disposed when the block ends.
                SubmissionId = (_DB.cf_submissions.OfType<cf_form_submissions>() 
                        .Join(_DB.cf_submissions.OfType<cf_data_submissions>(),
                        u => u.submission_id,
                        ur => ur.submission_id,  
                        (u, ur) => new { submission_id = ur.submission_id, process_id = ur.process_id, step_id = ur.step_id })
                        .Where(u => u.process_id == processId && u.step_id == StepId)).Select(u => u.submission_id).FirstOrDefault();
            }
        }

        public int GetLastSubmissionFromRoutingInstanceId(int routingInstanceId)
        {
            // Reads _DB as it stands, so a loader must have opened it first. The result is the
            // highest submission id among data rows whose submission belongs to the given routing
            // instance.
            int submissionId = _DB.cf_bp_data.Where(d => d.cf_submissions.bp_instance_id == routingInstanceId).Max(d => d.submission_id);
            return submissionId;
        }

        public void GetViewDataFormDb(int routingInstanceId, int formId, FormsEntities _db = null)
        {
            // The passed context is adopted as is, and neither branch disposes the context, so _DB
            // stays open for later GetRoutingData or GetLastSubmissionFromRoutingInstanceId calls.
            if (_db != null)
            {
                // Use passed in FormsEntities object
                _DB = _db;
            }
            else
            {
                // Create new FormsEntities object
                _DB = new FormsEntities();
            }

            // FormId has to be set here because, with process data passed in, GetSubmissionData
            // skips the metadata read that would otherwise fill it, yet still reads FormId.Value.
            FormId = formId;
            // The routing instance's latest process data, converted to an XmlDocument, is handed
            // down as the source of field values instead of the submission's own rows.
            XmlDocument latestProcessData = new VariableXMLGenerator(E_Forms.Infrastructure.FormsAppContext.Current).GetLatestProcessData(routingInstanceId).ToXmlDocument();
            GetSubmissionData(latestProcessData);
        }

        public Nullable<int> GetSubmissionId(int processId, int stepId)
        {
            // Opening a new context here overwrites _DB and disposes it on exit, which is why
            // GetRoutingData saves and restores its own context around this call.
            using (_DB = new FormsEntities())
            {
                //just in case the database was not already updated, write the linq statement
                Nullable<int> submissionId = (_DB.cf_submissions.OfType<cf_form_submissions>() 
                        .Join(_DB.cf_submissions.OfType<cf_data_submissions>(),
                        u => u.submission_id,
                        ur => ur.submission_id,
                        (u, ur) => new { submission_id = ur.submission_id, process_id = ur.process_id, step_id = ur.step_id })
                        .Where(u => u.process_id == processId && u.step_id == stepId)).Select(u => (int?)u.submission_id).FirstOrDefault();
                // Because the Select casts to int?, this is null rather than 0 when no row matches
                // the process and step, which lets GetRoutingData stop early.
                return submissionId;
            }
        }

        public Stream GenerateImageStream()
        {
            Stream payload = null;
            // The base address is built from the current WCF web request's scheme, "://", host and
            // port, plus the application's virtual path, so the method only works inside such a
            // request.
            string url = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.Scheme + "://" + WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.Authority + HostingEnvironment.ApplicationVirtualPath;
            int? instance_id;
            using (_DB = new FormsEntities())
            {
                // Takes the routing instance id of the first data row for this submission; the
                // context is closed before the thumbnail is rendered.
                instance_id = _DB.cf_bp_data.Where(d => d.submission_id == this.SubmissionId).FirstOrDefault().cf_submissions.bp_instance_id;
            }
            if (instance_id != null)
            {
                // The thumbnail is rendered from the approval page for that instance, so instance
                // 17 gives a path ending in /form/approval/17.
                var thread = new WebPageThumbnail(url + string.Format("/form/approval/{0}", instance_id));
                payload = thread.GetWebSiteThumbnail("");
            }
            // Null when the submission's data carries no routing instance id.
            return payload;
        }

        public void CreateDataInDb(string actionBy)
        {
            using (_DB = new FormsEntities())
            {
            }

            return;
        }


        /// <summary>
        /// Retrieve information for an individual submission from the database
        /// </summary>
        public void GetDataFormDb(FormsEntities _db = null)
        {
            // Same context handling as GetViewDataFormDb: an injected context is used as is,
            // otherwise a new one is opened and left open on _DB.
            if (_db != null)
            {
                // Use passed in FormsEntities object
                _DB = _db;
            }
            else
            {
                // Create new FormsEntities object
                _DB = new FormsEntities();
            }

            // No process data is passed, so the submission's own rows supply both the metadata and
            // the field values.
            GetSubmissionData();
        }

        public void GetAllDataFromDb(cf_fields cfField, string[] elementsSelected = null)
        {
        }

        /// <summary>
        /// Builds the field entries for FormId. A new FieldEntryList replaces any earlier one, so
        /// repeated calls do not accumulate entries. Metadata is read only when no process data is
        /// given, and field values come either from that process data or from the stored rows.
        /// </summary>
        private void GetSubmissionData(XmlDocument latestProcessData = null)
        {
            // prepare FieldData
            FieldEntryList = new FieldEntryList();

            // Read the submission metadata when no process data was passed in
            if (latestProcessData == null)
            {
                // Finds the form submission for SubmissionId. GetMetadataOfSubmission fills FormId
                // from its step-form mapping, and the FormId.Value reads below depend on that.
                cf_form_submissions formsub = _DB.cf_submissions.OfType<cf_form_submissions>().Where(o => o.submission_id == SubmissionId).FirstOrDefault();
                GetMetadataOfSubmission(formsub);
            }

            // check for custom options
            if (HasParameterOptions)
            {
                // The cast relies on the constructor having stored a SubmissionOptions.
                SubmissionOptions options = parameterOptions as SubmissionOptions;
                // Passes the caller's field selection, whether to load field definitions and which
                // structure element to include, so the response can be narrowed.
                FieldEntryList.GetDataFromDb(FormId.Value, options.FieldIdSelected, options.IncludeFieldStructure, options.FieldStructureElement, latestProcessData);

                if (options.IncludeFieldStructure)
                {
                    // The definitions loaded with the entries are exposed as FieldStructure only
                    // on request; otherwise it stays null and is omitted from the serialized
                    // output.
                    this.FieldStructure = FieldEntryList.fieldDefinitionListData.FieldList;
                }
            }
            else
            {
                // Without options, no field selection, structure request or structure element is
                // passed.
                FieldEntryList.GetDataFromDb(FormId.Value, null, false, null, latestProcessData);
            }
        }

        /// <summary>
        /// Fills PreviousRoutingData from the step that leads into the current one. The transition
        /// targeting StepId gives the source step, that step's submission in the same process is
        /// looked up, and its record becomes the routing data. Each early return leaves
        /// PreviousRoutingData as it was.
        /// </summary>
        public void GetRoutingData()
        {
            if (StepId == null || ProcessId == null)
            {
                return;
            }

            // When several transitions lead into the same step, only the first one returned is
            // used.
            cf_bp_transitions transition = _DB.cf_bp_transitions.Where(t => t.process_id == ProcessId && t.target_step_id == StepId).FirstOrDefault();
            int? stepId = transition == null ? (int?)null : transition.source_step_id;
            if (stepId == null)
            {
                return;
            }

            // GetSubmissionId replaces _DB with its own context and disposes it, so the current
            // context is kept in db and put back for the query below.
            var db = _DB;
            int? subid = this.GetSubmissionId((int)ProcessId, (int)stepId);
            _DB = db;
            if (subid == null)
            {
                return;
            }

            cf_form_submissions formsub = _DB.cf_submissions.OfType<cf_form_submissions>().Where(o => o.submission_id == subid).FirstOrDefault();

            PreviousRoutingData = GetRoutingData(formsub);
        }

        private RoutingData GetRoutingData(cf_form_submissions formsub)
        {
            RoutingData data = new RoutingData();
            // When formsub is null, the returned object has every member null and serializes with
            // no child values.
            if (formsub != null)
            {
                // The current step name comes from this.StepId and the previous one from
                // formsub.step_id. A submission at step 5 reached from step 3 gets step 5's name
                // as CurrentStepName and step 3's as PreviousStepName.
                data.CurrentStepName = _DB.cf_bp_steps.Where(t => t.process_id == ProcessId && t.step_id == this.StepId).FirstOrDefault().name;//Overwrite with current stepid
                data.PreviousStepName = _DB.cf_bp_steps.Where(t => t.process_id == ProcessId && t.step_id == formsub.step_id).FirstOrDefault().name;
                data.PreviousAction = formsub.action;
                data.DateActioned = formsub.date_created;
                data.ActionedBy = formsub.created_by;
                data.ActionComment = formsub.comment;
            }

            return data;
        }

        /// <summary>
        /// Copies the record's columns onto the contract. FormId comes through the step-form
        /// mapping rather than a column of its own, and Status is turned into its string form.
        /// </summary>
        private void GetMetadataOfSubmission(cf_form_submissions formsub)
        {
            this.ProcessId = formsub.process_id;
            this.StepId = formsub.step_id;
            this.FormId = formsub.cf_bp_step_form_mapping.form_id;
            this.DateCreated = formsub.date_created;
            this.CreatedBy = formsub.created_by;
            this.Status = formsub.status.ToString();
            this.DraftEmail = formsub.draft_email;
            this.IsDraft = formsub.IsDraft;
            this.Action = formsub.action;
            this.Comment = formsub.comment;
        }

        public void Search(string field3Value)
        {
            using (_DB = new FormsEntities())
            {
                // Collects the submission ids of data rows whose value equals field3Value exactly.
                var listofSubid = from d in _DB.cf_bp_data.Where(d => d.value == field3Value) select d.submission_id;
                // SingleOrDefault gives 0 when nothing matches and throws
                // InvalidOperationException when more than one row matches, so the value must
                // identify a single data row.
                SubmissionId = listofSubid.SingleOrDefault();
            }
        }

        #region Responses

        /// <summary>
        /// Return an attachment as a stream.  Used if form mapping includes an attachment field
        /// </summary>
        /// <param name="bpInstanceId">If the user has a routing role and added an attachment, it belongs to this process.</param>
        /// <returns></returns>
        public Stream GetAttachment(string boundary, int bpInstanceId = 0)
        {
            // Builds a multipart-style body in memory. Each attachment gets a "--boundary" line,
            // Content-Id and Content-Length headers, a blank line, then the raw file bytes.
            MemoryStream outStream = new MemoryStream();
            StreamWriter writer = new StreamWriter(outStream);

            using (_DB = new FormsEntities())
            {
                // deleted_on is compared with submission ids, so in the first two cases an
                // attachment still counts when it was deleted at a later submission than this one.
                // Requiring the smallest linked submission_id to equal SubmissionId keeps only
                // attachments first added at this submission.
                List<cf_bp_attachment_data> attachment = null;
                // There are three selections. With no instance id, it takes attachments first
                // linked at this submission. With an instance id and a submission, it takes that
                // instance's attachments first linked here. With only an instance id, it takes
                // every undeleted attachment of the instance.
                if (bpInstanceId == 0)
                    attachment = _DB.cf_bp_attachment_data.Where(att =>
                        (att.deleted_on == null || att.deleted_on > SubmissionId) && //"open" submissions
                        att.cf_bp_data.Any(d => d.submission_id == SubmissionId) &&
                        att.cf_bp_data.Min(d => d.submission_id) == SubmissionId) //"open" submissions
                       .ToList();
                else if (this.SubmissionId != 0)
                    attachment = _DB.cf_bp_attachment_data.Where(att => (att.deleted_on == null || att.deleted_on > SubmissionId)
                            && att.cf_bp_data.Any(d => d.cf_submissions.bp_instance_id == bpInstanceId)
                            && att.cf_bp_data.Min(d => d.submission_id) == SubmissionId)
                       .ToList();
                else //Direct download from link
                    attachment = _DB.cf_bp_attachment_data.Where(att => (att.deleted_on == null) && att.cf_bp_data.Any(d => d.cf_submissions.bp_instance_id == bpInstanceId))
                               .ToList();

                if (attachment != null && attachment.Count > 0)
                {
                    string dashedBoundary = "--" + boundary;
                    foreach (var f in attachment)
                    {
                        // write MIME Header
                        writer.WriteLine(dashedBoundary);
                        writer.WriteLine("Content-Id:{0}", f.file_name);
                        // Content-Length is the byte count of the file itself, not of the header
                        // text.
                        writer.WriteLine("Content-Length:{0}", f.attachment.Length);
                        writer.WriteLine();
                        // The writer buffers text, so it is flushed before the bytes are copied
                        // straight into outStream; without the flush the headers would land after
                        // the file data.
                        writer.Flush();

                        //write file data
                        MemoryStream ms = new MemoryStream(f.attachment);
                        ms.CopyTo(outStream);
                    }
                    // The closing marker is written once, after the last file. With no attachments
                    // nothing is written and an empty stream is returned.
                    writer.WriteLine(boundary + "--");
                    writer.Flush();
                }
            }
            // Rewinds the stream so the caller reads from the first header rather than from the
            // end.
            outStream.Position = 0;
            return outStream;
        }
        #endregion

        /// <summary>
        /// Nested contract serialized as "routingData", describing the step before the current one
        /// and what was done there; it is filled only by the private GetRoutingData.
        /// </summary>
        [DataContract(Name = "routingData", Namespace = "")]
        public class RoutingData : BaseModel
        {
            public RoutingData() : base() { }

            /// <summary>
            /// Name of the routing step the user is on. Only if the submission was a back-and-forth submission
            /// </summary>
            [DataMember(Order = 1, Name = "currentStep", EmitDefaultValue = false)]
            public string CurrentStepName
            {
                get;
                set;
            }

            /// <summary>
            /// Name of the previous routing step. Only if the submission was a back-and-forth submission
            /// </summary>
            [DataMember(Order = 2, Name = "previousStep", EmitDefaultValue = false)]
            public string PreviousStepName
            {
                get;
                set;

            }

            [DataMember(Order = 3, Name = "previousAction", EmitDefaultValue = false)]
            public string PreviousAction
            {
                get;
                set;

            }

            [DataMember(Order = 4, Name = "actionDate", EmitDefaultValue = false)]
            public Nullable<DateTime> DateActioned
            {
                get;
                set;
            }

            [DataMember(Order = 5, Name = "actionedBy", EmitDefaultValue = false)]
            public string ActionedBy
            {
                get;
                set;
            }

            [DataMember(Order = 6, Name = "comment", EmitDefaultValue = false)]
            public string ActionComment
            {
                get;
                set;
            }
        }
    }
}
