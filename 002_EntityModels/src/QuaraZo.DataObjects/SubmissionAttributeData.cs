using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.DataObjects
{
    /// <summary>
    /// One submitted value: the variable (attribute and member, by path), the row of a repeating set, the
    /// field type and the value.
    /// </summary>
    [DataContract]
    public class SubmissionAttributeData
    {
        /// <summary>The variable (attribute).</summary>
        [DataMember]
        public int AttributeId { get; set; }

        /// <summary>The member of the variable.</summary>
        [DataMember]
        public int MemberId { get; set; }

        /// <summary>The path of the member within the variable.</summary>
        [DataMember]
        public string MemberPath { get; set; }

        /// <summary>The row of a repeating set (0: not repeating).</summary>
        [DataMember]
        public int RepeatId { get; set; }

        /// <summary>The field type (e.g. "RichText").</summary>
        [DataMember]
        public string Type { get; set; }

        /// <summary>The value.</summary>
        [DataMember]
        public string Value { get; set; }

        /// <summary>The form field the value came from.</summary>
        [DataMember]
        public string FieldLabel { get; set; }

        /// <summary>The row of the field in a table, where it has one.</summary>
        [DataMember]
        public int? PropRow { get; set; }

        /// <summary>Whether the value is kept out of what is saved.</summary>
        [DataMember]
        public bool IgnoredInsertData { get; set; }
    }

    /// <summary>
    /// Two submitted values are the same when they are for the same member path, variable and row.
    /// </summary>
    public class SubmissionAttributeDataComparer : IEqualityComparer<SubmissionAttributeData>
    {
        /// <inheritdoc/>
        public bool Equals(SubmissionAttributeData x, SubmissionAttributeData y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (x == null || y == null)
            {
                return false;
            }
            return x.AttributeId == y.AttributeId && x.RepeatId == y.RepeatId && string.Equals(x.MemberPath, y.MemberPath);
        }

        /// <inheritdoc/>
        public int GetHashCode(SubmissionAttributeData obj)
        {
            return obj == null ? 0 : (obj.MemberPath ?? string.Empty).GetHashCode() ^ (obj.AttributeId * 397) ^ obj.RepeatId;
        }
    }
}
