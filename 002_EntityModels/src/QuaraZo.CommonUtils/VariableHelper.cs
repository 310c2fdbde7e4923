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
