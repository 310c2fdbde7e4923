using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using QuaraZo.Routing;

namespace QuaraZo.EntityModels
{
    /// <summary>What a data document tells beside the values (the data API's "extendedInfo").</summary>
    [Flags]
    public enum ExtendedDataInfo
    {
        None = 0,
        /// <summary>Each value's submission_id: the submission that wrote it.</summary>
        Submission = 0x1
    }

    public partial class VariableXMLGenerator
    {
        /// <summary>
        /// Whether the process's number variables that hold no value yet come as "0" in <see cref="GetLatestProcessData"/>
        /// (the routing reads them so when no step has put the task's data into the database).
        /// </summary>
        public bool FillInUndefinedNumberData { get; set; }

        /// <summary>
        /// The data of the instance <paramref name="routingInstanceId"/> as it was when submission
        /// <paramref name="submissionId"/> was made (-1: its latest data), only the variables of form
        /// <paramref name="formId"/> when it is not 0, with the initiator's SID (XMLGenerator.GetLatestDataBySubmission).
        /// Without an instance (-1), only what the submission wrote. <paramref name="startDate"/> is the instance's start,
        /// which the data document does not carry.
        /// </summary>
        /// <summary>
        /// The data of instance <paramref name="routingInstanceId"/> as submission <paramref name="submissionId"/> (null: its
        /// latest data) left it, with <paramref name="submitter"/> and <paramref name="submissionDate"/> (the e-mail of a
        /// submitted form). The two last arguments are not known: the one caller passes null and -1, and nothing reads them.
        /// </summary>
        public XDocument GenerateXml(int routingInstanceId, int? formId, cf_user_snapshot submitter, int? submissionId, DateTime? submissionDate, object unknown6, int unknown7)
        {
            return GetLatestDataBySubmission(routingInstanceId, formId, submissionId ?? -1, submitter, submissionDate);
        }

        public XDocument GetLatestDataBySubmission(int routingInstanceId, int? formId, int submissionId, cf_user_snapshot initiator = null, DateTime? startDate = null)
        {
            FormsEntities db = _AppContext.GetPersistenceContext();
            int processId = routingInstanceId > 0
                ? db.cf_bp_main_instances.Where(m => m.bp_instance_id == routingInstanceId).Select(m => m.process_id).FirstOrDefault()
                : db.cf_bp_data.Where(d => d.submission_id == submissionId).Select(d => d.cf_bp_dataset.process_id).FirstOrDefault();
            bool onlySubmission = routingInstanceId <= 0 || OnlySingleSubmission;
            int lastSubmissionId = submissionId < 0 ? int.MaxValue : submissionId;
            XDocument doc = XMLGenerator.GetLatestDataBySubmission(routingInstanceId, processId, formId ?? 0, lastSubmissionId, initiator?.sid, onlySubmission);
            if (OnlySummaryVariables)
            {
                var summary = db.cf_bp_dataset.Where(d => d.process_id == processId && d.is_user_in_summary == 1).Select(d => d.attribute_id).ToList();
                doc.Root.Elements().Where(e => e.Attribute("a_id") != null && !summary.Contains((int)e.Attribute("a_id"))).Remove();
            }
            if ((ExtDataInfoOptions & ExtendedDataInfo.Submission) != 0)
            {
                var rows = (onlySubmission
                    ? db.cf_bp_data.Where(d => d.submission_id == submissionId)
                    : db.cf_bp_data.Where(d => d.cf_submissions.bp_instance_id == routingInstanceId && d.submission_id <= lastSubmissionId))
                    .Select(d => new { d.attribute_id, d.repeat_id, d.submission_id }).ToList();
                foreach (XElement element in doc.Root.Elements().Where(e => e.Attribute("a_id") != null))
                {
                    int attributeId = (int)element.Attribute("a_id");
                    int? repeatId = (int?)element.Attribute("repeat_id");
                    element.SetAttributeValue("submission_id", rows.Where(r => r.attribute_id == attributeId && (repeatId == null || r.repeat_id == repeatId))
                        .Select(r => (int?)r.submission_id).Max());
                }
            }
            return doc;
        }

        /// <summary>Only what the submission itself wrote in <see cref="GetLatestDataBySubmission(int, int?, int, cf_user_snapshot, DateTime?)"/>, not the instance's data as it stood then.</summary>
        public bool OnlySingleSubmission { get; set; }

        /// <summary>Only the variables shown in the instance's summary (is_user_in_summary).</summary>
        public bool OnlySummaryVariables { get; set; }

        /// <summary>What the data document tells beside the values.</summary>
        public ExtendedDataInfo ExtDataInfoOptions { get; set; }

        private void AddUndefinedNumbers(XElement root, int bpInstanceId)
        {
            int processId = _AppContext.GetPersistenceContext().cf_bp_main_instances.Where(m => m.bp_instance_id == bpInstanceId).Select(m => m.process_id).FirstOrDefault();
            var numbers = _AppContext.GetPersistenceContext().cf_bp_dataset
                .Where(d => d.process_id == processId && d.attribute_type == "number" && (d.is_deleted == null || d.is_deleted == 0)).ToList();
            foreach (cf_bp_dataset number in numbers.Where(n => !root.Elements().Any(e => (string)e.Attribute("a_id") == n.attribute_id.ToString())))
            {
                root.Add(new XElement(XmlConvert.EncodeLocalName(number.attribute_name), new XAttribute("a_id", number.attribute_id), new XAttribute("repeat_id", 0), "0"));
            }
        }
    }
}
