using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuaraZo.CommonUtils.DataFilter
{
    /// <summary>A node of a report builder's filter: an operator over nodes, or a condition on a column.</summary>
    [DataContract(Name = "dataFilterNode", Namespace = "")]
    [KnownType(typeof(DataFilterOperatorNode))]
    [KnownType(typeof(DataFilterConditionNode))]
    public abstract class DataFilterNode
    {
    }

    /// <summary>An operator ("AND" or "OR") over the nodes under it.</summary>
    [DataContract(Name = "operatorNode", Namespace = "")]
    public class DataFilterOperatorNode : DataFilterNode
    {
        [DataMember(Name = "operator", Order = 0)]
        public string Operator { get; set; }
        [DataMember(Name = "children", Order = 1)]
        public List<DataFilterNode> Children { get; set; } = new List<DataFilterNode>();
    }

    /// <summary>A condition on a regular column or a group of process variables: a comparison with a value.</summary>
    [DataContract(Name = "conditionNode", Namespace = "")]
    public class DataFilterConditionNode : DataFilterNode
    {
        [DataMember(Name = "regularColumnId", Order = 0, EmitDefaultValue = false)]
        public ReportRegularColumnName? RegularColumnId { get; set; }
        [DataMember(Name = "attributesGroupingId", Order = 1, EmitDefaultValue = false)]
        public Guid? AttributesGroupingId { get; set; }
        [DataMember(Name = "comparison", Order = 2)]
        public string Comparison { get; set; }
        [DataMember(Name = "value", Order = 3)]
        public string Value { get; set; }
    }

    /// <summary>Reads a filter node as the node it is: an operator where it has children, else a condition.</summary>
    public class DataFilterNodeConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DataFilterNode);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            var json = JObject.Load(reader);
            DataFilterNode node = json["children"] != null ? new DataFilterOperatorNode() : (DataFilterNode)new DataFilterConditionNode();
            serializer.Populate(json.CreateReader(), node);
            return node;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            JToken.FromObject(value).WriteTo(writer);
        }
    }

    /// <summary>The report builder's filter: its root operator.</summary>
    public partial class DataFilter
    {
        [DataMember(Name = "rootOperator", Order = 2, EmitDefaultValue = false)]
        public DataFilterOperatorNode RootOperator { get; set; }
    }

    public static partial class DataFilterUtils
    {
        /// <summary>Adds to <paramref name="guids"/> the variable groups that the conditions under <paramref name="node"/> name.</summary>
        public static void GetAllGuidFromFilter(DataFilterNode node, List<Guid> guids)
        {
            if (node is DataFilterOperatorNode op)
            {
                op.Children?.ForEach(child => GetAllGuidFromFilter(child, guids));
            }
            else if (node is DataFilterConditionNode condition && condition.AttributesGroupingId.HasValue)
            {
                guids.Add(condition.AttributesGroupingId.Value);
            }
        }
    }
}
