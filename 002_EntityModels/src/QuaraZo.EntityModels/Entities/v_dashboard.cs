/*
 * Entity mapped to v_dashboard, whose columns give a dashboard's id, name, type string, process id
 * and process name, and whether it is a favorite.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("v_dashboard")]
    public partial class v_dashboard : IAggregateRoot
    {
        [Key]
        public int dash_id { get; set; }
        public int bp_id { get; set; }
        public bool is_favorite { get; set; }
        public string name { get; set; }
        public string process_name { get; set; }
        public string type { get; set; }
    }
}
