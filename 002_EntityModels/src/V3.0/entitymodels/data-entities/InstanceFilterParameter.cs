using System;
using System.Globalization;

namespace QuaraZo.EntityModels
{
    public class InstanceFilterParameter
    {
        public string Step { get; set; } // Step name
        public string Form { get; set; } // Form name
        public string StartTime { get; set; } // Intance start time in DateTime string (with Hour precision)
        public string EndTime { get; set; } // Instance end time in DateTime string (with Hour precision)
        public string Status { get; set; } // Intance status
        public int MainStatus { get; set; } // Instance MainStatus. 
        public DateTime StartTimeUtc { get; set; } // Intance start time in Utc
        public DateTime EndTimeUtc { get; set; } // Instance end time in Utc
        public bool FilterOnStep { get; set; }
        public bool FilterOnForm { get; set; }
        public bool FilterOnStartTime { get; set; }
        public bool FilterOnEndTime { get; set; }
        public bool FilterOnStatus { get; set; }

        // Resolve the parameters, return true if any parameter is set. 
        public bool Resolve()
        {
            if (!string.IsNullOrEmpty(Step))
            {
                FilterOnStep = true;
            }
            if (!string.IsNullOrEmpty(Form))
            {
                FilterOnForm = true;
            }
            if (!string.IsNullOrEmpty(StartTime))
            {
                FilterOnStartTime = true;
                // Accepts only the exact shape "yyyy-MM-dd HH" with a 24-hour hour, e.g.
                // "2024-03-05 14" becomes 14:00. Anything else throws FormatException. The result
                // has DateTimeKind.Unspecified and no time-zone conversion is applied.
                StartTimeUtc = DateTime.ParseExact(StartTime, "yyyy-MM-dd HH", CultureInfo.InvariantCulture);                
            }
            if (!string.IsNullOrEmpty(EndTime))
            {
                FilterOnEndTime = true;
                EndTimeUtc = DateTime.ParseExact(EndTime, "yyyy-MM-dd HH", CultureInfo.InvariantCulture);                
            }
            if (!string.IsNullOrEmpty(Status))
            {
                FilterOnStatus = true;
                // Throws FormatException on non-numeric text and OverflowException outside the int
                // range.
                MainStatus = int.Parse(Status);
            }
            return (FilterOnStep || FilterOnForm || FilterOnStartTime || FilterOnEndTime || FilterOnStatus);
        }
    }
}
