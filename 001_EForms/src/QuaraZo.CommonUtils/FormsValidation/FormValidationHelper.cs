using QuaraZo.CommonUtils.FormsValidation.FieldNameParsers;
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuaraZo.CommonUtils.FormsValidation
{
    /// <summary>
    /// What the form's layout and rules tell the validation: the containers each field is in (by position, a "collection",
    /// "table", "section" or "geolocation" field up to its "-end"), the fields hidden at submission, the rules' own checks.
    /// </summary>
    public static class FormValidationHelper
    {
        /// <summary>
        /// The pattern is an optional "Field" or "q" prefix, the id, then any row indexes. For
        /// example, "Field12(0)(3)" gives id 12 and rows "(0)(3)". It is anchored only at the
        /// start, so trailing text is ignored.
        /// </summary>
        private static readonly Regex FieldIdPattern = new Regex(@"^(Field|q)?(?<id>[0-9]+)(?<rows>(\([0-9]+\))*)", RegexOptions.Compiled);

        /// <summary>For each field (by position), the containers of the given types it is in, outermost first.</summary>
        private static Dictionary<int, List<cf_fields>> GetContainers(IEnumerable<cf_fields> fields, params string[] containerTypes)
        {
            var result = new Dictionary<int, List<cf_fields>>();
            // The containers open at the current position, innermost last. All four container
            // types are tracked even when fewer are asked for, so each "-end" closes the right
            // one.
            var open = new List<cf_fields>();
            foreach (cf_fields field in fields.OrderBy(f => f.position))
            {
                // An end marker gets no entry of its own. It closes the innermost open container
                // of its start type, and an end with no open start is ignored.
                if (field.type != null && field.type.EndsWith("-end"))
                {
                    string startType = field.type.Substring(0, field.type.Length - 4);
                    int last = open.FindLastIndex(f => f.type == startType);
                    if (last >= 0)
                    {
                        open.RemoveAt(last);
                    }
                    continue;
                }
                // This is taken before the field itself is opened, so a container's list holds the
                // containers around it, never itself.
                result[field.field_id] = open.Where(f => containerTypes.Contains(f.type)).ToList();
                if (field.type == "collection" || field.type == "table" || field.type == "section" || field.type == "geolocation")
                {
                    open.Add(field);
                }
            }
            return result;
        }

        /// <summary>The collection and table fields with the attribute they keep their rows under.</summary>
        public static BiDictionary<int, int> ProcessCollectionFieldsForParentAttributeId(IEnumerable<cf_fields> fields)
        {
            var result = new BiDictionary<int, int>();
            foreach (cf_fields field in fields.Where(f => (f.type == "collection" || f.type == "table") && f.attribute_id.HasValue))
            {
                result.Add(field.field_id, field.attribute_id.Value);
            }
            return result;
        }

        /// <summary>
        /// The collections and tables whose rows a lookup makes: for each, the rows the lookup gives and whether it fills
        /// them (its values expand the collection).
        /// </summary>
        public static Dictionary<int, Tuple<int, bool>> FindLookupRowsToAdd(IEnumerable<cf_fields> fields, Dictionary<string, LookupProperties> lookupData, Dictionary<int, Dictionary<string, string>> lastSubmissionData)
        {
            var result = new Dictionary<int, Tuple<int, bool>>();
            Dictionary<int, List<cf_fields>> containers = GetContainers(fields, "collection", "table");
            foreach (var lookup in lookupData.Where(kv => kv.Value.ExpandColTable))
            {
                Match match = FieldIdPattern.Match(lookup.Key);
                // Lookups whose key is not a field id, or whose field is in no collection or
                // table, are skipped.
                if (!match.Success || !containers.TryGetValue(int.Parse(match.Groups["id"].Value), out List<cf_fields> parents) || parents.Count == 0)
                {
                    continue;
                }
                // The rows go to the innermost collection or table.
                int collectionId = parents.Last().field_id;
                // With 3 values and 5 expanded values, the lookup gives 5 rows.
                int rows = Math.Max(lookup.Value.ExpandedValidationFieldValues.Count, lookup.Value.ValidationFieldValues.Count);
                // When several lookups fill one collection, the largest row count is kept.
                if (!result.ContainsKey(collectionId) || result[collectionId].Item1 < rows)
                {
                    result[collectionId] = Tuple.Create(rows, true);
                }
            }
            return result;
        }

        /// <summary>
        /// For each field in collections or tables, the rows each allows (the collection's range_min/range_max), innermost on
        /// top; rows a previous submission or a lookup gave are allowed beyond the upper limit.
        /// </summary>
        public static Dictionary<int, Stack<CollectionRange>> ProcessFieldsForCollectionAttributes(IEnumerable<cf_fields> fields, Dictionary<int, Tuple<int, int?>> collectionRowCounts, Dictionary<int, Tuple<int, bool>> lookupRowsToAdd)
        {
            var result = new Dictionary<int, Stack<CollectionRange>>();
            // Only fields inside at least one collection or table get an entry.
            foreach (var entry in GetContainers(fields, "collection", "table").Where(kv => kv.Value.Count > 0))
            {
                var ranges = new Stack<CollectionRange>();
                // The containers come outermost first, so pushing them leaves the innermost on
                // top.
                foreach (cf_fields collection in entry.Value)
                {
                    // A missing minimum is 0. A null maximum means no upper limit, and it is never
                    // raised.
                    var range = new CollectionRange { collectionFieldId = collection.field_id, min = collection.range_min ?? 0, max = collection.range_max };
                    int keptRows = 0;
                    if (collectionRowCounts.TryGetValue(collection.field_id, out Tuple<int, int?> previous))
                    {
                        keptRows = previous.Item1;
                    }
                    // Lookup rows count only when the lookup fills the collection.
                    if (lookupRowsToAdd.TryGetValue(collection.field_id, out Tuple<int, bool> lookupRows) && lookupRows.Item2)
                    {
                        keptRows = Math.Max(keptRows, lookupRows.Item1);
                    }
                    // A maximum of 3 with 5 rows kept from before becomes 5. The minimum is never
                    // changed.
                    if (range.max.HasValue && keptRows > range.max.Value)
                    {
                        range.max = keptRows;
                    }
                    ranges.Push(range);
                }
                result[entry.Key] = ranges;
            }
            return result;
        }

        /// <summary>The fields of each geolocation field, with its label (they are reported as "label-part").</summary>
        public static Dictionary<int, string> processGeoLocationFieldsForFieldLabel(IEnumerable<cf_fields> fields)
        {
            return GetContainers(fields, "geolocation")
                .Where(kv => kv.Value.Count > 0)
                .ToDictionary(kv => kv.Key, kv => kv.Value.Last().label);
        }

        /// <summary>
        /// The fields hidden on the form when it was submitted (the form posts their names in HiddenFieldIgnore, and the
        /// sections and collections hidden in HiddenContainerIgnore): each with how it is treated and the rows hidden (none
        /// listed: the whole field). A field whose rule says to validate it hidden or not is validated all the same.
        /// </summary>
        public static Dictionary<int, Tuple<HiddenFieldValidationType, HashSet<string>>> GetAllFieldsToIgnoreValidationAndNotSave(IEnumerable<cf_fields> fields, IEnumerable<cf_rules> rules, string[] hiddenFields, string[] hiddenContainers, bool isModernForm)
        {
            var result = new Dictionary<int, Tuple<HiddenFieldValidationType, HashSet<string>>>();
            // Only enabled rules' targets decide how a hidden field is treated.
            var targets = (rules ?? Enumerable.Empty<cf_rules>()).Where(r => !r.is_disabled && r.cf_rule_target != null)
                .SelectMany(r => r.cf_rule_target).ToList();
            // AlwaysValidate wins if any target of the field asks for it, ignoring case. Otherwise
            // a field targeted by any rule is VisibilityRule, and any other field is
            // HiddenContainer.
            Func<int, HiddenFieldValidationType> treatment = fieldId =>
            {
                var fieldTargets = targets.Where(t => t.field_id == fieldId).ToList();
                if (fieldTargets.Any(t => string.Equals(t.hidden_behavior, HiddenFieldValidationType.AlwaysValidate.ToString(), StringComparison.OrdinalIgnoreCase)))
                {
                    return HiddenFieldValidationType.AlwaysValidate;
                }
                return fieldTargets.Count > 0 ? HiddenFieldValidationType.VisibilityRule : HiddenFieldValidationType.HiddenContainer;
            };
            // An always-validated field is never added. An empty row set means the whole field is
            // hidden. The first entry's type is kept. A whole-field entry stays whole, and a later
            // whole-field name clears any rows. For example, "Field5(1)" then "Field5(2)" gives
            // {"(1)", "(2)"}, and a later "Field5" empties it.
            Action<int, HiddenFieldValidationType, string> add = (fieldId, type, rows) =>
            {
                if (type == HiddenFieldValidationType.AlwaysValidate)
                {
                    return;
                }
                if (!result.TryGetValue(fieldId, out Tuple<HiddenFieldValidationType, HashSet<string>> entry))
                {
                    result[fieldId] = entry = Tuple.Create(type, new HashSet<string>());
                    if (!string.IsNullOrEmpty(rows))
                    {
                        entry.Item2.Add(rows);
                    }
                }
                else if (entry.Item2.Count > 0)
                {
                    if (string.IsNullOrEmpty(rows))
                    {
                        entry.Item2.Clear();
                    }
                    else
                    {
                        entry.Item2.Add(rows);
                    }
                }
            };
            foreach (string name in hiddenFields ?? new string[0])
            {
                // Names are trimmed, and names that are not field ids are skipped.
                Match match = FieldIdPattern.Match(name.Trim());
                if (match.Success)
                {
                    int fieldId = int.Parse(match.Groups["id"].Value);
                    add(fieldId, treatment(fieldId), match.Groups["rows"].Value);
                }
            }
            Dictionary<int, List<cf_fields>> containers = GetContainers(fields, "collection", "table", "section");
            foreach (string name in hiddenContainers ?? new string[0])
            {
                Match match = FieldIdPattern.Match(name.Trim());
                if (!match.Success)
                {
                    continue;
                }
                int containerId = int.Parse(match.Groups["id"].Value);
                HiddenFieldValidationType type = treatment(containerId);
                // A hidden container hides every field inside it at any depth, with the
                // container's row text. The container's own entry comes only from the hidden
                // fields or from an outer container.
                foreach (var entry in containers.Where(kv => kv.Value.Any(c => c.field_id == containerId)))
                {
                    // A field's own AlwaysValidate wins over the container. A container that is
                    // always validated keeps all its fields validated.
                    add(entry.Key, treatment(entry.Key) == HiddenFieldValidationType.AlwaysValidate ? HiddenFieldValidationType.AlwaysValidate : type, match.Groups["rows"].Value);
                }
            }
            return result;
        }

        /// <summary>The checks that the form's rules change, by field (a rule target's validation_type).</summary>
        public static Dictionary<int, List<DynamicFieldValidationType>> GetDynamicFieldRuleSettings(IEnumerable<cf_rules> rules, bool isModernForm)
        {
            var result = new Dictionary<int, List<DynamicFieldValidationType>>();
            foreach (cf_rule_target target in (rules ?? Enumerable.Empty<cf_rules>()).Where(r => !r.is_disabled && r.cf_rule_target != null).SelectMany(r => r.cf_rule_target))
            {
                // The validation type is parsed ignoring case, and unknown or null types are
                // skipped. The same type can be listed twice for a field.
                if (Enum.TryParse(target.validation_type, true, out DynamicFieldValidationType type))
                {
                    if (!result.TryGetValue(target.field_id, out List<DynamicFieldValidationType> types))
                    {
                        result[target.field_id] = types = new List<DynamicFieldValidationType>();
                    }
                    types.Add(type);
                }
            }
            return result;
        }
    }
}
