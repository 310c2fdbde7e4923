namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;

    /// <summary>
    /// A variable of a business process instance as the instance lists show it, with the group it belongs to.
    /// </summary>
    public class BPInstanceAttrItem
    {
        public int attribute_id { get; set; }
        public string attribute_grouping_name { get; set; }
        public Guid attribute_grouping_id { get; set; }
        public string attribute_name { get; set; }
        /// <summary>The attribute_type of the variable (<see cref="AttributeType"/>'s description).</summary>
        public string attribute_type { get; set; }
        /// <summary>The kind of value the variable holds (<see cref="PrimitiveType"/>).</summary>
        public string primitive_type { get; set; }
        /// <summary>The collection (group) the variable repeats in, and its id; none outside a collection.</summary>
        public string collection_name { get; set; }
        public int? parent_id { get; set; }
    }

    /// <summary>
    /// The filter of an instance list: what the database query cannot decide is applied afterwards through
    /// <see cref="postProcessingExpression"/>.
    /// </summary>
    public class BPInstancesFilter
    {
        /// <summary>Whether the filter's conditions contradict each other, so that no instance can match.</summary>
        public bool FilterConflict { get; set; }

        /// <summary>Whether weekends count in the durations the filter compares; null when the filter does not say.</summary>
        public bool? IncludeWeekends { get; set; }

        /// <summary>Whether <see cref="postProcessingExpression"/> must be applied to the query's results.</summary>
        public bool requiresPostProcessing { get; set; }

        /// <summary>The part of the filter applied to the instances after the database query.</summary>
        public Expression<Func<cf_bp_main_instances, bool>> postProcessingExpression { get; set; }

        /// <summary>Which instances the list drills down to: all, those at a step, or those at a milestone.</summary>
        public InstanceRetrievalMode RetrievalMode { get; set; }

        /// <summary>Whether the list keeps only the instances now at step <see cref="StepId"/>.</summary>
        public bool FilterOnStep { get; set; }

        public int StepId { get; set; }

        /// <summary>Whether the list keeps only the instances now at milestone <see cref="MilestoneId"/>.</summary>
        public bool FilterOnMilestone { get; set; }

        public int? MilestoneId { get; set; }

        /// <summary>The states the list keeps (the filter's "status" condition); null when the filter does not say.</summary>
        public List<RoutingMainInstanceStatus> Status { get; set; }

        /// <summary>The filter's conditions by column, as the lists' filters give them (column name to condition).</summary>
        public Dictionary<string, string> Conditions { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The time zone (its system id) the filter's dates and the list's dates are in; UTC when none is set.</summary>
        public string TimeZone { get; private set; }

        /// <summary>Sets the time zone the filter's and the list's dates are in.</summary>
        public void SetTimeZone(string timeZone)
        {
            TimeZone = string.IsNullOrEmpty(timeZone) ? "UTC" : timeZone;
        }

        /// <summary>
        /// Adds the conditions of <paramref name="filter"/>, a JSON object of column names and conditions ({"status":"1,2"}); a
        /// "status" condition lists the states kept, by number or name, separated by commas. An empty filter adds nothing.
        /// </summary>
        public void AppendFilter(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return;
            }
            foreach (var condition in Newtonsoft.Json.Linq.JObject.Parse(filter).Properties())
            {
                string value = condition.Value.Type == Newtonsoft.Json.Linq.JTokenType.Array
                    ? string.Join(",", condition.Value.Select(v => v.ToString())) : condition.Value.ToString();
                Conditions[condition.Name] = value;
                if (string.Equals(condition.Name, "status", StringComparison.OrdinalIgnoreCase))
                {
                    Status = value.Split(new[] { ',', '|', ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => (RoutingMainInstanceStatus)Enum.Parse(typeof(RoutingMainInstanceStatus), s.Trim(), true)).ToList();
                }
            }
        }
    }

    /// <summary>Which instances an instance list drills down to.</summary>
    public enum InstanceRetrievalMode
    {
        ALL,
        STEP,
        MILESTONE
    }

    /// <summary>
    /// A step of a business process instance that can still be acted on.
    /// </summary>
    public class BPStepDef
    {
        public int id;
        public string name;
    }

    /// <summary>
    /// A business process with the start event its landing page starts it through.
    /// </summary>
    public class BPWithStartEvt
    {
        public cf_business_processes bp { get; set; }
        public cf_bp_steps startEvt { get; set; }
    }
}
