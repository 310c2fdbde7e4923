/*
 * Maps a cf_v_user_performance row: for a bp_id and step_id within optional start and end dates, a
 * task_count and two average durations.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_v_user_performance")]
    public partial class cf_v_user_performance : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int bp_id { get; set; }
        public DateTime? end_date { get; set; }
        public DateTime? start_date { get; set; }
        public int step_id { get; set; }
        /// <summary>
        /// Held as text, so callers parse both durations themselves.
        /// </summary>
        public string avg_duration { get; set; }
        public string avg_duration_excl_weekends { get; set; }
        public int task_count { get; set; }
    }
}
