using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using QuaraZo.EntityModels;

namespace QuaraZo.Routing
{
    /// <summary>
    /// Builds the data document of a business process instance from its submissions' cf_bp_data rows: the root
    /// "dataset", one element per variable named after it and carrying its attribute id (a_id), its member id (m_id, which
    /// the forms find a field's value by) and type, one element per
    /// row (repeat_id) for a variable that repeats; a file variable lists its attachments (attachment_id), a checkbox its
    /// choices, each "checked" or "unchecked"; "_initiator_sid" holds the instance's initiator.
    /// </summary>
    public static class XMLGenerator
    {
        private const string XML_ROOT = "dataset";
        private const string INITIATOR_SID = "_initiator_sid";
        private const string CHECKED = "<checked>";

        /// <summary>
        /// The latest value of each variable of process <paramref name="processId"/> (only those bound to the fields of form
        /// <paramref name="formId"/> when it is not 0) as the instance <paramref name="routingInstanceId"/> held it when
        /// submission <paramref name="submissionId"/> was made: each value (a variable's row) as the last submission up to it
        /// that wrote it has it. With <paramref name="onlySubmission"/> (or no instance), only what that submission wrote.
        /// </summary>
        public static XDocument GetLatestDataBySubmission(int routingInstanceId, int processId, int formId, int submissionId, string initiator, bool onlySubmission)
        {
            using (FormsEntities db = new FormsEntities())
            {
                IQueryable<cf_bp_dataset> datasetQuery = db.cf_bp_dataset.Where(d => d.process_id == processId && (d.is_deleted == null || d.is_deleted == 0));
                if (formId != 0)
                {
                    IQueryable<int> formAttributes = db.cf_fields.Where(f => f.form_id == formId && f.attribute_id != null).Select(f => f.attribute_id.Value);
                    datasetQuery = datasetQuery.Where(d => formAttributes.Contains(d.attribute_id));
                }
                List<cf_bp_dataset> datasets = datasetQuery.OrderBy(d => d.attribute_id).ToList();

                IQueryable<cf_bp_data> dataQuery = (onlySubmission || routingInstanceId <= 0)
                    ? db.cf_bp_data.Where(d => d.submission_id == submissionId)
                    : db.cf_bp_data.Where(d => d.cf_submissions.bp_instance_id == routingInstanceId && d.submission_id <= submissionId);
                ILookup<int, cf_bp_data> dataByAttribute = dataQuery.ToList().ToLookup(d => d.attribute_id);

                XElement root = new XElement(XML_ROOT);
                if (!string.IsNullOrEmpty(initiator))
                {
                    root.Add(new XElement(INITIATOR_SID, initiator));
                }
                foreach (cf_bp_dataset dataset in datasets)
                {
                    List<cf_bp_data> rows = dataByAttribute[dataset.attribute_id].ToList();
                    if (rows.Count == 0)
                    {
                        continue;
                    }
                    // a submission keeps only the values it changed: each row as the last submission that wrote it has it
                    rows = rows.GroupBy(d => d.repeat_id).Select(g => g.OrderByDescending(d => d.submission_id).First()).OrderBy(d => d.repeat_id).ToList();
                    bool repeating = rows.Count > 1 || rows[0].repeat_id > 0 || (dataset.member_path ?? "").Split('.').Any(p => p.EndsWith("_"));
                    foreach (cf_bp_data row in rows)
                    {
                        XElement element = VariableElement(dataset, row);
                        if (repeating)
                        {
                            element.Add(new XAttribute("repeat_id", row.repeat_id));
                        }
                        root.Add(element);
                    }
                }
                return new XDocument(root);
            }
        }

        // One row of a variable: a file lists its attachments; a checkbox, whose value is stored as
        // "<checked>a,b<unchecked>c<other>text", one child per choice ("checked"/"unchecked", "_other" and "_other_data");
        // any other variable its value.
        private static XElement VariableElement(cf_bp_dataset dataset, cf_bp_data row)
        {
            XElement element = new XElement(XmlConvert.EncodeLocalName(dataset.attribute_name), new XAttribute("a_id", dataset.attribute_id), new XAttribute("m_id", dataset.member_id), new XAttribute("type", dataset.attribute_type ?? ""));
            string value = row.value ?? "";
            if (dataset.attribute_type == "file")
            {
                foreach (cf_bp_attachment_data attachment in row.cf_bp_attachment_data.Where(a => !a.is_deleted))
                {
                    element.Add(new XElement("file", new XAttribute("attachment_id", attachment.attachment_id), attachment.file_name));
                }
            }
            else if (value.StartsWith(CHECKED))
            {
                element.Add(VariableXMLGenerator.CheckboxChoices(value));
            }
            else
            {
                element.Value = value;
            }
            return element;
        }
    }
}
