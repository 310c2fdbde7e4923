using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using QuaraZo.EntityModels;

namespace E_Forms.Classes
{
    /// <summary>
    /// Writes the values a form posts ("Field{id}", and "Field{id}(row)" inside tables and collections, one "(row)"
    /// per repeating level) as the submission XML that the formula evaluator reads: the root "dataset", one element
    /// per variable carrying its member id (m_id), attribute id (a_id) and type, and one element per row of a
    /// repeating group carrying the row's repeat_id, the row's variables inside it.
    /// </summary>
    public class PostVariableXmlGenerator
    {
        private static readonly Regex FieldKey = new Regex(@"^Field([0-9]+)(?:\(([0-9]+)\))*$");

        private readonly IEntityContext _AppContext;

        public PostVariableXmlGenerator(IEntityContext appContext)
        {
            _AppContext = appContext;
        }

        /// <summary>
        /// The XML of the posted values <paramref name="postData"/> of the form whose fields are <paramref name="fieldListOfForm"/>.
        /// Keys that name no field of the form, and fields bound to no variable, are left out.
        /// </summary>
        public XDocument GenerateXmlFromPostData(Dictionary<string, string> postData, IEnumerable<cf_fields> fieldListOfForm)
        {
            var fields = fieldListOfForm.ToList();
            var root = new XElement("dataset");
            foreach (KeyValuePair<string, string> item in postData)
            {
                Match key = FieldKey.Match(item.Key ?? "");
                if (!key.Success)
                {
                    continue;
                }
                int fieldId = int.Parse(key.Groups[1].Value);
                cf_fields field = fields.FirstOrDefault(f => f.field_id == fieldId);
                string path = field?.cf_bp_dataset?.member_path ?? field?.MemberPath;
                if (field?.cf_bp_dataset == null || string.IsNullOrEmpty(path))
                {
                    continue;
                }

                // the groups of the member path ("12_.34.56": 12 repeats), then the field's own variable
                List<string> rows = key.Groups[2].Captures.Cast<Capture>().Select(c => c.Value).ToList();
                string[] parts = path.Split('.');
                XElement parent = root;
                int level = 0;
                for (int i = 0; i < parts.Length; i++)
                {
                    bool repeating = parts[i].EndsWith("_");
                    string memberId = parts[i].TrimEnd('_');
                    string repeatId = repeating ? (level < rows.Count ? rows[level++] : "0") : null;
                    bool leaf = i == parts.Length - 1;
                    XElement element = leaf ? null : parent.Elements().FirstOrDefault(e =>
                        (string)e.Attribute("m_id") == memberId && (string)e.Attribute("repeat_id") == repeatId);
                    if (element == null)
                    {
                        element = leaf ? Variable(field, item.Value) : Group(int.Parse(memberId), fields);
                        if (repeatId != null)
                        {
                            element.Add(new XAttribute("repeat_id", repeatId));
                        }
                        parent.Add(element);
                    }
                    parent = element;
                }
            }
            return new XDocument(root);
        }

        // A repeating or nested group: named after its variable, its attribute id taken from the field bound to it.
        private XElement Group(int memberId, List<cf_fields> fields)
        {
            cf_bp_dataset dataset = fields.Select(f => f.cf_bp_dataset).FirstOrDefault(d => d != null && d.member_id == memberId);
            member variable = dataset?.member ?? _AppContext.GetPersistenceContext().member.FirstOrDefault(m => m.id == memberId);
            var element = new XElement(ElementName(variable?.name, memberId), new XAttribute("m_id", memberId), new XAttribute("type", "complex"));
            if (dataset != null)
            {
                element.Add(new XAttribute("a_id", dataset.attribute_id));
            }
            return element;
        }

        // The field's variable with its value; a checkbox lists its choices, the checked ones marked "checked".
        private static XElement Variable(cf_fields field, string value)
        {
            cf_bp_dataset dataset = field.cf_bp_dataset;
            string type = ValueType(field);
            var element = new XElement(ElementName(dataset.member?.name, dataset.member_id),
                new XAttribute("m_id", dataset.member_id), new XAttribute("a_id", dataset.attribute_id), new XAttribute("type", type));
            if (type == "list" && field.type == "checkbox")
            {
                foreach (string choice in (value ?? "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    element.Add(new XElement(ElementName(choice, 0), "checked"));
                }
            }
            else
            {
                element.Value = value ?? "";
            }
            return element;
        }

        // The value type the evaluator reads a value by: the variable's type, else the field's.
        private static string ValueType(cf_fields field)
        {
            switch ((primitive_type)(field.cf_bp_dataset.member?.member_type_id ?? 0))
            {
                case primitive_type.@int: return "int";
                case primitive_type.single: return "float";
                case primitive_type.money: return "currency";
                case primitive_type.date: return field.ShowTime ? "datetime" : "date";
                case primitive_type.tod: return "time";
                case primitive_type.file: return "file";
                case primitive_type.List: return "list";
                case primitive_type.text:
                case primitive_type.paragraph: return "string";
                default: return field.type == "checkbox" ? "list" : field.type ?? "string";
            }
        }

        private static string ElementName(string name, int memberId)
        {
            return XmlConvert.EncodeLocalName(string.IsNullOrEmpty(name) ? "_" + memberId : name.Trim());
        }
    }
}
