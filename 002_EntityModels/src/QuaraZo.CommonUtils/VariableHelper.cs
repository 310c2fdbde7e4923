using System;
using QuaraZo.CommonUtils.DataFilter;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils
{
    /// <summary>The .NET types of the values that report columns and process variables hold.</summary>
    public class VariableHelper
    {
        public static VariableHelper Current { get; } = new VariableHelper();

        /// <summary>The type of the values of a regular report column.</summary>
        /// <summary>
        /// The variable type of an attribute type of an older process file (its datasets): text, paragraph, number, currency,
        /// date, time, file; a table or collection (list), and the rest text.
        /// </summary>
        public virtual primitive_type getPrimitiveDataType(string attributeType)
        {
            switch ((attributeType ?? "").ToLowerInvariant())
            {
                case "paragraph": case "textarea": case "multiline": return primitive_type.paragraph;
                case "number": case "integer": case "int": return primitive_type.@int;
                case "decimal": case "float": case "single": return primitive_type.single;
                case "currency": case "money": return primitive_type.money;
                case "date": case "datetime": return primitive_type.date;
                case "time": case "tod": return primitive_type.tod;
                case "file": case "fileupload": case "signature": return primitive_type.file;
                case "table": case "collection": case "list": return primitive_type.List;
                default: return primitive_type.text;
            }
        }

        public virtual Type GetReportRegularColumnType(ReportRegularColumnName column)
        {
            switch (column)
            {
                case ReportRegularColumnName.INSTANCEID:
                case ReportRegularColumnName.RUNNINGSTATUS:
                    return typeof(int);
                case ReportRegularColumnName.STARTDATE:
                case ReportRegularColumnName.ENDDATE:
                case ReportRegularColumnName.LASTUPDATED:
                    return typeof(DateTime);
                case ReportRegularColumnName.DURATION:
                    return typeof(double);
                default:
                    return typeof(string);
            }
        }

        /// <summary>The type of the values of a process variable of the kind.</summary>
        public virtual Type GetAttributeTypeType(AttributeType attributeType)
        {
            switch (attributeType)
            {
                case AttributeType.NUMBER:
                case AttributeType.CURRENCY:
                    return typeof(double);
                case AttributeType.DATE:
                case AttributeType.DATE_TIME:
                case AttributeType.TIME:
                    return typeof(DateTime);
                default:
                    return typeof(string);
            }
        }
    }
}
