using System;
using System.Data.Entity;
using QuaraZo.CommonUtils;

namespace QuaraZo.EntityModels
{
    /// <summary>The database's own functions that the queries call.</summary>
    public static class CustomDbFunctions
    {
        /// <summary>
        /// The seconds from <paramref name="start"/> to <paramref name="end"/> with the excluded days (weekends) left out;
        /// the database's function dbo.DiffSecondsSkipExcluded inside a query, this same count outside one.
        /// </summary>
        [DbFunction("CodeFirstDatabaseSchema", "DiffSecondsSkipExcluded")]
        public static long? DiffSecondsSkipExcluded(DateTime? start, DateTime? end)
        {
            if (!start.HasValue || !end.HasValue)
            {
                return null;
            }
            return (long)(DateTimeHelper.DateDiffExcludingWeekends(start.Value, end.Value) * 60);
        }
    }
}
