/*
 * Converts a nullable UTC time into the time zone kept in the session, and holds small config and
 * count records.
 */
using System;
using System.Web;

namespace E_Forms.Classes
{
	public class DateTimeManipulation
	{
		/// <summary>
		/// A null input returns null without touching the session. Otherwise the zone stored in the
		/// session is used, and when none is stored yet the server's local zone is saved there and
		/// reused on later calls.
		/// </summary>
		public static DateTime? ConvertUTCtoTimezone(HttpSessionStateBase Session, DateTime? DateTime)
		{
			DateTime? result = null;
			if (DateTime.HasValue)
			{
				result = TimeZoneInfo.ConvertTimeFromUtc(DateTime.Value, GetTimezoneInfo(Session));
			}

			return result;
		}
		static TimeZoneInfo GetTimezoneInfo(HttpSessionStateBase Session)
		{
			TimeZoneInfo TZinfo = (TimeZoneInfo)Session["Timezone"];
			if (TZinfo == null)
			{
				TZinfo = TimeZoneInfo.Local;
				Session["Timezone"] = TZinfo;
			}
			return (TimeZoneInfo)Session["Timezone"];
		}

	}
	public class RepositoryFolderNavigatorConfig
	{
		public string FormId = "";
		public string PathTextId = "";
		public string PositionTop = "0px";
		public string PositionLeft = "0px";
	}
    public class EntryAnalysis
    {
        public int Year { get; set; }
        public int Mon { get; set; }
        public int Cnt { get; set; }
    }
}
