/*
 * Maps one named session variable, kept as raw bytes, to its owning cf_sessions row through
 * session_id.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_session_variables")]
    public partial class cf_session_variables
    {
        [Key]
        public int id { get; set; }
        public int session_id { get; set; }
        public string variable_name { get; set; }
        /// <summary>
        /// Stored as bytes, so callers encode and decode the value themselves.
        /// </summary>
        public byte[] variable_value { get; set; }
        [ForeignKey("session_id")]
        public virtual cf_sessions cf_sessions { get; set; }
    }
}
