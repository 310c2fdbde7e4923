using System;
using System.Collections.Generic;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;

namespace QuaraZo.CommonUtils.DataFilter
{
    /// <summary>The columns a report can show besides the process variables.</summary>
    public enum ReportRegularColumnName
    {
        INSTANCEID,
        INSTANCENAME,
        PROCESSNAME,
        INITIATOR,
        EMAIL,
        STARTDATE,
        ENDDATE,
        LASTUPDATED,
        RUNNINGSTATUS,
        DURATION,
        CURRENTSTEPNAME,
        CURRENTMILESTONENAME,
        APPROVERLIST
    }

    /// <summary>A column a report shows: a regular column or a group of process variables, at its rank.</summary>
    public class ColumnParameter
    {
        public ReportRegularColumnName? RegularColumnId { get; set; }
        public Guid? AttributesGroupingId { get; set; }
        public AttributeType? AttributeType { get; set; }
        public int Rank { get; set; }
        /// <summary>The name the report gives the column, when it renames it.</summary>
        public string DisplayName { get; set; }
    }

    /// <summary>A sort of a report: by a regular column or by a group of process variables (its attributes), in a direction.</summary>
    public class SortParameter
    {
        public ReportRegularColumnName? RegularColumnId { get; set; }
        public Guid? AttributesGroupingId { get; set; }
        public List<int> AttributesList { get; set; }
        public SortDirection Direction { get; set; }
    }
}
