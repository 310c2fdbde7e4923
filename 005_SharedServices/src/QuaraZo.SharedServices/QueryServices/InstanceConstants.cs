using System.Collections.Generic;
using QuaraZo.CommonUtils.DataFilter;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>The fixed settings of the instance lists.</summary>
    public static class InstanceConstants
    {
        /// <summary>The columns the monitor of one business process shows unless the user picks others, in their order.</summary>
        public static readonly IReadOnlyList<ColumnParameter> DEFAULT_MONITOR_SINGLE_PROCESS_INSTANCE_COLUMNS = new List<ColumnParameter>
        {
            new ColumnParameter { RegularColumnId = ReportRegularColumnName.INSTANCENAME, Rank = 0 },
            new ColumnParameter { RegularColumnId = ReportRegularColumnName.INITIATOR, Rank = 1 },
            new ColumnParameter { RegularColumnId = ReportRegularColumnName.STARTDATE, Rank = 2 },
            new ColumnParameter { RegularColumnId = ReportRegularColumnName.CURRENTSTEPNAME, Rank = 3 },
            new ColumnParameter { RegularColumnId = ReportRegularColumnName.APPROVERLIST, Rank = 4 },
            new ColumnParameter { RegularColumnId = ReportRegularColumnName.RUNNINGSTATUS, Rank = 5 },
            new ColumnParameter { RegularColumnId = ReportRegularColumnName.LASTUPDATED, Rank = 6 }
        };
    }
}
