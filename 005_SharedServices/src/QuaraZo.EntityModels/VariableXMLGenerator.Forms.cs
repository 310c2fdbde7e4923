using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using QuaraZo.DataObjects;
using WebCommonCtrls;

namespace QuaraZo.EntityModels
{
    /// <summary>Which data the data document of an instance holds.</summary>
    [Flags]
    public enum XMLListingMode
    {
        /// <summary>The latest value of each variable.</summary>
        Default = 0,
        /// <summary>Also the variables no submission wrote yet (empty).</summary>
        IncludeAllData = 0x1,
        /// <summary>Only what the last submission wrote.</summary>
        LastSubmission = 0x2,
        /// <summary>Each value with its variable's attributes (attribute id, row).</summary>
        Attributes = 0x4
    }

    public partial class VariableXMLGenerator
    {
        public VariableXMLGenerator(IEntityContext appContext, XMLListingMode listingMode)
            : this(appContext)
        {
            ListingMode = listingMode;
        }

        public XMLListingMode ListingMode { get; set; }

        /// <summary>
        /// Submissions not yet part of the instance's data (the draft of the task being resumed) whose values are laid over
        /// the data the generator writes.
        /// </summary>
        public List<cf_submissions> AddedSubmissions { get; set; }

        /// <summary>The data document of a new submission of form <paramref name="formId"/>: an empty element for each variable its fields hold (no form: an empty document).</summary>
        public XDocument GenerateEmptyXml(int? formId)
        {
            var variables = _AppContext.GetPersistenceContext().cf_fields
                .Where(f => f.form_id == formId && f.attribute_id != null)
                .Select(f => new { f.cf_bp_dataset.attribute_id, f.cf_bp_dataset.attribute_name, f.cf_bp_dataset.member_id })
                .Distinct().ToList();
            var root = new XElement("dataset");
            foreach (var variable in variables.OrderBy(v => v.attribute_id))
            {
                root.Add(new XElement(XmlConvert.EncodeLocalName(string.IsNullOrEmpty(variable.attribute_name) ? "a" + variable.attribute_id : variable.attribute_name),
                    new XAttribute("a_id", variable.attribute_id), new XAttribute("m_id", variable.member_id), new XAttribute("repeat_id", 0), ""));
            }
            return new XDocument(root);
        }

        /// <summary><see cref="GetLatestDataBySubmission(int, int?, int, cf_user_snapshot, DateTime?)"/> of a submission that may be none (null: the latest data).</summary>
        public XDocument GetLatestDataBySubmission(int routingInstanceId, int formId, int? submissionId)
        {
            return WithAddedSubmissions(GetLatestDataBySubmission(routingInstanceId, formId, submissionId ?? -1, null, null));
        }

        /// <summary>
        /// The data a submission shows: the instance's data as its previous submission <paramref name="prevSubmissionId"/>
        /// left it (none: nothing before it) with the values of submission <paramref name="submissionId"/> laid over it.
        /// </summary>
        public XDocument GetViewDataBySubmission(int routingInstanceId, int formId, int? prevSubmissionId, int submissionId)
        {
            var added = AddedSubmissions;
            try
            {
                AddedSubmissions = _AppContext.GetPersistenceContext().cf_submissions.Where(s => s.submission_id == submissionId).ToList();
                return prevSubmissionId.HasValue
                    ? GetLatestDataBySubmission(routingInstanceId, formId, prevSubmissionId)
                    : WithAddedSubmissions(GenerateEmptyXml(formId));
            }
            finally
            {
                AddedSubmissions = added;
            }
        }

        /// <summary><paramref name="data"/> with the values of <see cref="AddedSubmissions"/> laid over it (a value that is not there is added).</summary>
        private XDocument WithAddedSubmissions(XDocument data)
        {
            if (AddedSubmissions == null || data.Root == null)
            {
                return data;
            }
            foreach (cf_submissions submission in AddedSubmissions.Where(s => s != null))
            {
                int submissionId = submission.submission_id;
                string draft = (submission as cf_form_submissions)?.draft_contains;
                // a task's draft keeps its values in draft_contains (Submit.WriteSubmissionDraftToDatabase), not in cf_bp_data
                var rows = string.IsNullOrEmpty(draft)
                    ? _AppContext.GetPersistenceContext().cf_bp_data.Where(d => d.submission_id == submissionId)
                        .Select(d => new { d.attribute_id, d.repeat_id, d.value, d.cf_bp_dataset.attribute_name, d.cf_bp_dataset.member_id }).ToList()
                    : ((SubmissionDataSet)new DataContractJsonSerialization().DeserializeObject(typeof(SubmissionDataSet), draft)).AttributeDataSet
                        .Select(d => new { attribute_id = d.AttributeId, repeat_id = d.RepeatId, value = d.Value, attribute_name = (string)null, member_id = d.MemberId }).ToList();
                foreach (var row in rows)
                {
                    XElement element = data.Root.Elements().FirstOrDefault(e => (string)e.Attribute("a_id") == row.attribute_id.ToString() && ((string)e.Attribute("repeat_id") ?? "0") == row.repeat_id.ToString());
                    if (element == null)
                    {
                        element = new XElement(XmlConvert.EncodeLocalName(string.IsNullOrEmpty(row.attribute_name) ? "a" + row.attribute_id : row.attribute_name),
                            new XAttribute("a_id", row.attribute_id), new XAttribute("m_id", row.member_id), new XAttribute("repeat_id", row.repeat_id));
                        data.Root.Add(element);
                    }
                    element.RemoveNodes();
                    if (row.value != null && row.value.StartsWith(CHECKED))
                    {
                        element.Add(CheckboxChoices(row.value));
                    }
                    else
                    {
                        element.Value = row.value ?? "";
                    }
                }
            }
            return data;
        }
    }
}
