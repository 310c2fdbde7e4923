using System.Text.RegularExpressions;

namespace QuaraZo.CommonUtils.FormsValidation.FieldNameParsers
{
    /// <summary>A form post's field name read: "Field12(1)(3)_suffix" is field 12, rows "(1)(3)", suffix "_suffix".</summary>
    public class ParsedFieldValue
    {
        public int FieldId { get; set; }

        /// <summary>The rows of the repeating sets the value is in, as posted ("(1)(3)"); empty outside a repeating set.</summary>
        public string NestedCollectionIndices { get; set; }

        /// <summary>What follows the field and its rows: empty for the field's value itself.</summary>
        public string Suffix { get; set; }
    }

    /// <summary>Reads the names a form posts its fields' values under.</summary>
    public interface IFormsFieldNameParser
    {
        /// <summary>The field a posted name is for, or null where the name is no field's.</summary>
        ParsedFieldValue GetParsedFieldValue(string name);
    }

    /// <summary>Reads "Field{field id}" names, with "({row})" for each repeating set the field is in.</summary>
    public class FormsFieldParser : IFormsFieldNameParser
    {
        private static readonly Regex Name = new Regex(@"^Field(?<field>[0-9]+)(?<rows>(\([0-9]+\))*)(?<suffix>.*)$", RegexOptions.Compiled | RegexOptions.Singleline);

        public ParsedFieldValue GetParsedFieldValue(string name)
        {
            Match match = Name.Match(name ?? string.Empty);
            if (!match.Success)
            {
                return null;
            }
            return new ParsedFieldValue
            {
                FieldId = int.Parse(match.Groups["field"].Value),
                NestedCollectionIndices = match.Groups["rows"].Value,
                Suffix = match.Groups["suffix"].Value
            };
        }
    }
}
