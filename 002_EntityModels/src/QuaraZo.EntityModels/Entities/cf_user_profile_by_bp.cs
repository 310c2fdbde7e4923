namespace QuaraZo.EntityModels
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Linq;
    using Newtonsoft.Json;

    /// <summary>
    /// A user's settings for one business process: the columns the user shows in the process's report (instance list).
    /// </summary>
    [Table("cf_user_profile_by_bp")]
    public partial class cf_user_profile_by_bp : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public string sid { get; set; }
        public int bp_id { get; set; }
        /// <summary>The shown columns, a JSON list of their names.</summary>
        public string shown_column_list { get; set; }

        /// <summary>Keeps the columns the user (by SID) shows in the report of the business process, and saves them.</summary>
        public static void SetShownColumnList(IEntityContext appContext, int bpId, List<string> columns, string sid)
        {
            var db = appContext.GetPersistenceContext();
            var row = db.cf_user_profile_by_bp.FirstOrDefault(p => p.sid == sid && p.bp_id == bpId)
                ?? db.cf_user_profile_by_bp.Add(new cf_user_profile_by_bp { sid = sid, bp_id = bpId });
            row.shown_column_list = JsonConvert.SerializeObject(columns ?? new List<string>());
            db.SaveChanges();
        }

        /// <summary>The columns the user (by SID) shows in the report of the business process; none when the user chose none.</summary>
        public static List<string> GetShownColumnList(IEntityContext appContext, string sid, int? bpId)
        {
            var row = appContext.GetPersistenceContext().cf_user_profile_by_bp.FirstOrDefault(p => p.sid == sid && p.bp_id == bpId);
            return row == null || string.IsNullOrEmpty(row.shown_column_list) ? new List<string>() : JsonConvert.DeserializeObject<List<string>>(row.shown_column_list);
        }
    }
}
