using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.XPath;

namespace QuaraZo.EntityModels.Helper
{
    /// <summary>
    /// Builds XPath strings over a document rooted at "dataset" and splits dotted member paths into
    /// member IDs and repeat IDs.
    /// </summary>
    public class VariableXPathBuilder
    {
        private const string XML_ROOT = "dataset";

        private static VariableXPathBuilder _VariableXPathBuilder { get; set; }

        internal VariableXPathBuilder() { }

        /// <summary>
        /// Creates one shared instance on first read and returns it afterwards; the builder keeps
        /// no state between calls.
        /// </summary>
        public static VariableXPathBuilder Current
        {
            get
            {
                if (_VariableXPathBuilder == null) { _VariableXPathBuilder = new VariableXPathBuilder(); }
                return _VariableXPathBuilder;
            }
        }

        /// <summary>
        /// Parses the string passed in to get the repeat IDs for the field name, we parse the string for something
        /// such as, "abc (1)(2)" which could be a case step name for example. For now we take this format where
        /// the numbers append to the end within parenthesis. We return these in a list in the order they appear.
        /// </summary>
        /// <param name="fieldName">The field name to parse for repeat IDs</param>
        /// <returns>A list of repeat IDs in the order they appear in the field name. The list may be empty.</returns>
        public List<int> FieldRepeatIdParser(string fieldName)
        {
            // Empty input yields an empty list, and a null fieldName makes Regex.Matches throw.
            var repeatIds = new List<int>();

            // Search for matching patterns
            var matches = Regex.Matches(fieldName, @"\(([0-9]+)\)");
            int id = -1;
            // Every "(digits)" group is taken wherever it appears, not only at the end, so "a (3)
            // b (4)" gives [3, 4].
            foreach (Match m in matches)
            {
                id = -1;
                // The pattern admits only digits, so parsing fails only when the number exceeds
                // int range, as in "(99999999999)", and that raises the exception.
                if (!Int32.TryParse(m.Groups[1].Value, out id) || id < 0)
                {
                    throw new Exception("Invalid field name/id.");
                }

                // Add the IDs to the list, they will already be in order
                repeatIds.Add(id);
            }
            return repeatIds;
        }

        /// <summary>
        /// A member path is a dotted list of member IDs followed by optional repeat indexes. The root of the path is always the top
        /// level variable. Some examples look like the follow,
        /// 
        /// <p/>
        /// "123.456", where 123 is the member ID of the sub-group variable (begin group) and 456 is the member ID of the variable.
        /// The repeat indexes are absent, so there are no repeat indexes in this path.
        /// 
        /// <p/>
        /// "123_0.456", the index that follows the first ID, "123", is the repeat index, and in this case it is 0, e.g. first group.
        /// 
        /// <p/>
        /// Note that the second ID does not have a repeat index since a group cannot have multiple repeats in this case since
        /// it is not in a repeatable group.
        /// 
        /// <p/>
        /// "123_0.456_1"
        /// The ID 456 refers to a variable in a group that is repeatable, and the variable is repeated, in this case the
        /// second repeat has its value selected.
        /// </summary>
        /// <param name="memberPath"></param>
        /// <param name="repeatIds"></param>
        /// <returns></returns>
        public string MemberPathToXPath(string memberPath, List<int> repeatIds = null)
        {
            var path = memberPath.Split('.');

            string xpath = XML_ROOT;
            var index = 0;

            // Go over the members in the path and construct the XPath
            foreach (var member in path)
            {
                var memberIdRepeatId = member.Split('_');

                // The member ID is inserted verbatim and unquoted.
                xpath += string.Format("/*[@m_id={0}]", memberIdRepeatId[0]);

                // If there is a independent repeat ID attached to the member ID, then it is not inherited
                if (memberIdRepeatId.Length == 2)
                {
                    // A trailing underscore with no digits takes the next value from repeatIds, so
                    // "123_.456_" with [2, 5] gives [@repeat_id=2] and then [@repeat_id=5]. index
                    // advances only when a value is consumed. If repeatIds is null or used up, the
                    // segment gets no repeat predicate. A segment with more than one underscore
                    // also gets none.
                    if (memberIdRepeatId[1].Length == 0
                        && repeatIds != null
                        && index < repeatIds.Count)
                    {
                        // Empty value, but we explicitly allow for it through an optional argument
                        xpath += string.Format("[@repeat_id={0}]", repeatIds[index++]);
                    }
                    else if (memberIdRepeatId[1].Length > 0)
                    {
                        xpath += string.Format("[@repeat_id={0}]", memberIdRepeatId[1]);
                    }
                }
            }

            return xpath;
        }

        /// <summary>
        /// A variable member path is a dotted list of member IDs that reference a particular variable. This list of
        /// member IDs includes its own ID in the last entry. This list of member IDs may also contain repeat
        /// identifiers that have explicit value, but only if the value isn't repeated since those variables are not repeatable.
        /// 
        /// <p/>
        /// Here are some examples,
        /// <code>
        /// "123.456", where 123 is the member ID of the sub-group variable (begin group) that the variable resides in
        ///            and 456 is the member ID of the variable.
        /// "123.234.456_2", The ID 456 refers to a variable in a group that is repeatable, and the variable is repeated, in 
        ///                  this case the second repeat has its value selected.
        /// </code>
        /// 
        /// <p/>
        /// In the case of "123.456", if path "123.456" is repeated, then "123.456_1" to refer to the second repeated variable 456.
        /// </summary>
        /// <param name="memberPath">The member path for a variable</param>
        /// <returns>The path in a tuple format, where the first item in the tuple is the member ID and the second item is
        /// the repeat ID. The repeat identifier may be null</returns>
        public List<Tuple<int, int?>> ParseMemberPath(string memberPath)
        {
            var path = new List<Tuple<int, int?>>();
            // An empty memberPath splits into one empty part, so int.Parse below throws
            // FormatException, as it does for any non-numeric member ID.
            var parts = memberPath.Split('.');

            // Parse the member path into a collection of member IDs and repeat IDs (nullable). Even though
            // there is a relationship between the parent ID and the repeat ID, we don't need to worry about it here
            // for the time being. It is simply a matter of deconstructing the memberPath.
            foreach (var p in parts)
            {
                var memberIdRepeatId = p.Split('_');
                var memberId = int.Parse(memberIdRepeatId[0]);
                int repeatId;

                // If there is a independent repeat ID attached to the member ID, then it is not inherited
                if (memberIdRepeatId.Length == 2)
                {
                    // Example: "123.234.456_2" yields (123, null), (234, null), (456, 2). An empty
                    // or non-numeric suffix, as in "456_" or "456_x", gives null instead of
                    // throwing.
                    if (int.TryParse(memberIdRepeatId[1], out repeatId))
                    {
                        path.Add(new Tuple<int, int?>(memberId, repeatId));
                    }
                    else 
                    {
                        path.Add(new Tuple<int, int?>(memberId, null));
                    }
                }
                else
                {
                    // Reached both with no underscore and with more than one, as in "456_1_2", and
                    // both cases give a null repeat ID.
                    path.Add(new Tuple<int, int?>(memberId, null));
                }
            }

            return path;
        }
    }
}
