using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;

namespace QuaraZo.Routing
{
    /// <summary>
    /// Writes the data of a submission not yet saved (its SubmissionDataSet) as the data document the forms read: the root
    /// "dataset", one element per value named after its variable, with its attribute id (a_id), member id (m_id), member
    /// path (m_path), row (repeat_id) and type; a table's or collection's own value is a "complex" element.
    /// </summary>
    public class SubmissionXMLGenerator
    {
        private const string CHECKED = "<checked>";

        private readonly IEntityContext _AppContext;

        public SubmissionXMLGenerator(IEntityContext appContext)
        {
            _AppContext = appContext;
        }

        /// <summary>
        /// The document of <paramref name="submissionData"/>'s values. The values the submission does not save
        /// (IgnoredInsertData) come only with <paramref name="includeIgnoredData"/> (a form shown again as it was posted).
        /// </summary>
        public XDocument GenerateXmlFromSubmissionData(SubmissionDataSet submissionData, bool includeIgnoredData = false)
        {
            var root = new XElement("dataset");
            var values = (submissionData?.AttributeDataSet ?? new SubmissionAttributeData[0]).Where(d => includeIgnoredData || !d.IgnoredInsertData).ToList();
            List<int> attributeIds = values.Select(d => d.AttributeId).Distinct().ToList();
            Dictionary<int, string> names = _AppContext.GetPersistenceContext().cf_bp_dataset.Where(d => attributeIds.Contains(d.attribute_id))
                .Select(d => new { d.attribute_id, d.attribute_name }).ToList().ToDictionary(d => d.attribute_id, d => d.attribute_name);
            foreach (SubmissionAttributeData value in values.OrderBy(d => d.AttributeId).ThenBy(d => d.RepeatId))
            {
                string name;
                names.TryGetValue(value.AttributeId, out name);
                bool complex = value.Type == "table" || value.Type == "collection";
                var element = new XElement(XmlConvert.EncodeLocalName(string.IsNullOrEmpty(name) ? "a" + value.AttributeId : name),
                    new XAttribute("a_id", value.AttributeId), new XAttribute("m_id", value.MemberId), new XAttribute("m_path", value.MemberPath ?? ""),
                    new XAttribute("repeat_id", value.RepeatId), new XAttribute("type", complex ? "complex" : value.Type ?? ""));
                if (!complex && value.Value != null && value.Value.StartsWith(CHECKED))
                {
                    element.Add(VariableXMLGenerator.CheckboxChoices(value.Value));
                }
                else if (!complex)
                {
                    element.Value = value.Value ?? "";
                }
                root.Add(element);
            }
            return new XDocument(root);
        }
    }
}
