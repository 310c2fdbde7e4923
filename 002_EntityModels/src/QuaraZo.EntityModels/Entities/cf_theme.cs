/*
 * Maps a cf_theme row: a named theme's CSS and JSON text, its type and sub-type, a show value and
 * an optional logo.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_theme")]
    public partial class cf_theme : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public string css { get; set; }
        public string json { get; set; }
        public virtual logo logo { get; set; }
        /// <summary>
        /// Nullable, so a theme may have no logo.
        /// </summary>
        public int? logo_id { get; set; }
        public string name { get; set; }
        public int? show { get; set; }
        public string theme_sub_type { get; set; }
        public string type { get; set; }
    }
}
