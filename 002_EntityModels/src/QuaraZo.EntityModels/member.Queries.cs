using System.Linq;
using System.Text.RegularExpressions;
using QuaraZo.CommonUtils;

namespace QuaraZo.EntityModels
{
    /// <summary>The kind of value a variable (member) holds.</summary>
    public enum PrimitiveType
    {
        String,
        Number,
        DateTime,
        File
    }

    public partial class member
    {
        private const int FileMemberTypeId = 8;

        /// <summary>The kind of value the variable holds: a file for an attachment, else by the type of its attribute.</summary>
        public PrimitiveType GetPrimitiveType()
        {
            if (member_type_id == FileMemberTypeId)
            {
                return PrimitiveType.File;
            }
            switch (cf_bp_dataset?.Select(d => d.attribute_type).FirstOrDefault())
            {
                case "number":
                case "currency":
                    return PrimitiveType.Number;
                case "date":
                case "datetime":
                case "time":
                    return PrimitiveType.DateTime;
                default:
                    return PrimitiveType.String;
            }
        }

        /// <summary>The repeat (1, 2 ...) of a collection that a variable's path names by its last index ("set[2]/field"), 0 outside a collection.</summary>
        public static int GetResumeIdFromMemberPath(string memberPath)
        {
            var indexes = Regex.Matches(memberPath ?? "", @"\[(\d+)\]");
            return indexes.Count == 0 ? 0 : int.Parse(indexes[indexes.Count - 1].Groups[1].Value);
        }

        /// <summary>The member (variable) with the given id, or null.</summary>
        public static member GetMemberById(IEntityContext appContext, int memberId)
        {
            return appContext.GetPersistenceContext().member.FirstOrDefault(m => m.id == memberId);
        }
    }
}
