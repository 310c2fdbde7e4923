using System.Text.RegularExpressions;

namespace QuaraZo.CommonUtils.FormsValidation.FieldNameParsers
{
    /// <summary>A form post's field name read: the field and the row of its repeating set.</summary>
    public class ParsedFieldName
    {
        public int FieldId { get; set; }

        /// <summary>The row (the last index of the name, as "Field12(2)(3)" is row 3), 0 outside a repeating set.</summary>
        public int RepeatId { get; set; }
    }

    /// <summary>Reads the names of the choices a form posts for its choice fields.</summary>
    public interface IFormsChoiceNameParser
    {
        ParsedFieldName Parse(string name);
    }

    /// <summary>
    /// Reads "ScriptChoice{field id}" names, with "({row})" for each repeating set the field is in: the choices a script
    /// gave the field, posted beside its "Field{field id}..." value.
    /// </summary>
    public class FormsChoiceParser : IFormsChoiceNameParser
    {
        private static readonly Regex Name = new Regex(@"^ScriptChoice(?<field>[0-9]+)(\((?<row>[0-9]+)\))*$", RegexOptions.Compiled);

        public ParsedFieldName Parse(string name)
        {
            Match match = Name.Match(name ?? string.Empty);
            if (!match.Success)
            {
                throw Exceptions.LFFormsExceptionFactory.Current.NewExceptionToLog(Exceptions.FormsErrorCode.Convert, name);
            }
            var rows = match.Groups["row"].Captures;
            return new ParsedFieldName
            {
                FieldId = int.Parse(match.Groups["field"].Value),
                RepeatId = rows.Count == 0 ? 0 : int.Parse(rows[rows.Count - 1].Value)
            };
        }
    }
}
