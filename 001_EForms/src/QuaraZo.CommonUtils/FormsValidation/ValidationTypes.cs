using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// How a field hidden at submission is treated (a rule target's hidden_behavior): validated all the same, or, hidden by a
    /// visibility rule, neither validated nor saved; hidden otherwise (a hidden section or collection), not validated.
    /// </summary>
    public enum HiddenFieldValidationType
    {
        AlwaysValidate,
        VisibilityRule,
        HiddenContainer
    }
}

namespace QuaraZo.CommonUtils.FormsValidation
{
    /// <summary>
    /// A field's validation that a rule changes on the form (a rule target's validation_type): the server leaves that check to
    /// the rule and does not hold the value to the field's own setting for it.
    /// </summary>
    public enum DynamicFieldValidationType
    {
        Required,
        Optional,
        Min,
        Max,
        MinAndMax,
        Char_Limit,
        Regex
    }

    /// <summary>The rows a collection or table may have: the lower and upper limits (no upper limit when null).</summary>
    public class CollectionRange
    {
        public int min { get; set; }

        public int? max { get; set; }

        /// <summary>The collection's field.</summary>
        public int collectionFieldId { get; set; }
    }

    /// <summary>An attachment uploaded during this session: its id, file name and size in bytes (as stored, text).</summary>
    public class AttachmentMetadata
    {
        public int attachment_id { get; set; }

        public string file_name { get; set; }

        public string size_limit { get; set; }
    }

    /// <summary>What a lookup rule gave a field: the values it may take (by row where the lookup fills a table or collection).</summary>
    public class LookupProperties
    {
        public LookupProperties(bool expandColTable, List<string> validationFieldValues, List<string> expandedValidationFieldValues)
        {
            ExpandColTable = expandColTable;
            ValidationFieldValues = validationFieldValues ?? new List<string>();
            ExpandedValidationFieldValues = expandedValidationFieldValues ?? new List<string>();
        }

        public bool ExpandColTable { get; private set; }

        public List<string> ValidationFieldValues { get; private set; }

        public List<string> ExpandedValidationFieldValues { get; private set; }

        /// <summary>Every value the lookup gave.</summary>
        public IEnumerable<string> AllValues()
        {
            return ValidationFieldValues.Concat(ExpandedValidationFieldValues);
        }
    }

    /// <summary>Pairs kept both ways: each first has its seconds and each second its firsts.</summary>
    public class BiDictionary<TFirst, TSecond>
    {
        private readonly Dictionary<TFirst, List<TSecond>> byFirst = new Dictionary<TFirst, List<TSecond>>();
        private readonly Dictionary<TSecond, List<TFirst>> bySecond = new Dictionary<TSecond, List<TFirst>>();

        public void Add(TFirst first, TSecond second)
        {
            if (!byFirst.TryGetValue(first, out List<TSecond> seconds))
            {
                byFirst[first] = seconds = new List<TSecond>();
            }
            seconds.Add(second);
            if (!bySecond.TryGetValue(second, out List<TFirst> firsts))
            {
                bySecond[second] = firsts = new List<TFirst>();
            }
            firsts.Add(first);
        }

        public IList<TSecond> GetByFirst(TFirst first)
        {
            return byFirst.TryGetValue(first, out List<TSecond> seconds) ? seconds : new List<TSecond>();
        }

        public IList<TFirst> GetBySecond(TSecond second)
        {
            return bySecond.TryGetValue(second, out List<TFirst> firsts) ? firsts : new List<TFirst>();
        }
    }
}
