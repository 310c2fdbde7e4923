using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace QuaraZo.EntityModels
{
    /// <summary>
    /// Writes the data of a process instance as the XML the forms and the routing engine read: a "dataset" root with one
    /// element per value (named after its variable, with the attribute id "a_id", the member id "m_id" the forms find it by, and the row "repeat_id"); a checkbox value
    /// ("&lt;checked&gt;a,b&lt;unchecked&gt;c&lt;other&gt;text") becomes one child per choice ("checked"/"unchecked", "_other"
    /// and "_other_data"), a file value one "file" child per attachment with its "attachment_id".
    /// </summary>
    public partial class VariableXMLGenerator
    {
        private const string CHECKED = "<checked>";
        private const string UNCHECKED = "<unchecked>";
        private const string OTHER = "<other>";

        private readonly IEntityContext _AppContext;

        public VariableXMLGenerator(IEntityContext appContext)
        {
            _AppContext = appContext;
        }

        /// <summary>
        /// The latest data of the instance: each value as the newest submission that wrote it has it (a submission keeps only
        /// the values it changed).
        /// </summary>
        public XDocument GetLatestProcessData(int bpInstanceId)
        {
            var rows = _AppContext.GetPersistenceContext().cf_bp_data
                .Where(d => d.cf_submissions.bp_instance_id == bpInstanceId)
                .Select(d => new { d.submission_id, d.attribute_id, d.repeat_id, d.value, d.cf_bp_dataset.attribute_name, d.cf_bp_dataset.member_id, Files = d.cf_bp_attachment_data.Select(a => new { a.attachment_id, a.file_name }) })
                .ToList();
            var root = new XElement("dataset");
            foreach (var latest in rows.GroupBy(r => new { r.attribute_id, r.repeat_id }).Select(g => g.OrderByDescending(r => r.submission_id).First())
                .OrderBy(r => r.attribute_id).ThenBy(r => r.repeat_id))
            {
                var element = new XElement(XmlConvert.EncodeLocalName(string.IsNullOrEmpty(latest.attribute_name) ? "a" + latest.attribute_id : latest.attribute_name),
                    new XAttribute("a_id", latest.attribute_id), new XAttribute("m_id", latest.member_id), new XAttribute("repeat_id", latest.repeat_id));
                if (latest.Files.Any())
                {
                    element.Add(latest.Files.Select(f => new XElement("file", new XAttribute("attachment_id", f.attachment_id), f.file_name)));
                }
                else if (latest.value != null && latest.value.StartsWith(CHECKED))
                {
                    element.Add(CheckboxChoices(latest.value));
                }
                else
                {
                    element.Value = latest.value ?? "";
                }
                root.Add(element);
            }
            if (FillInUndefinedNumberData)
            {
                AddUndefinedNumbers(root, bpInstanceId);
            }
            return WithAddedSubmissions(new XDocument(root));
        }

        /// <summary>The choices of a checkbox value, one element each.</summary>
        internal static IEnumerable<XElement> CheckboxChoices(string value)
        {
            int uncheckedAt = value.IndexOf(UNCHECKED);
            int otherAt = value.IndexOf(OTHER);
            int checkedEnd = uncheckedAt >= 0 ? uncheckedAt : (otherAt >= 0 ? otherAt : value.Length);
            string checkedPart = value.Substring(CHECKED.Length, checkedEnd - CHECKED.Length);
            string uncheckedPart = uncheckedAt < 0 ? "" : value.Substring(uncheckedAt + UNCHECKED.Length, (otherAt >= 0 ? otherAt : value.Length) - uncheckedAt - UNCHECKED.Length);
            foreach (var choice in checkedPart.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                yield return new XElement(XmlConvert.EncodeLocalName(choice), "checked");
            }
            foreach (var choice in uncheckedPart.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                yield return new XElement(XmlConvert.EncodeLocalName(choice), "unchecked");
            }
            if (otherAt >= 0)
            {
                yield return new XElement("_other", "checked");
                yield return new XElement("_other_data", value.Substring(otherAt + OTHER.Length));
            }
        }
    }
}
