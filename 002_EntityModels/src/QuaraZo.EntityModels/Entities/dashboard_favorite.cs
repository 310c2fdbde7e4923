/*
 * Maps a dashboard_favorite row, pairing a dash_id with a user_id; both are plain ints with no
 * navigation.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("dashboard_favorite")]
    public partial class dashboard_favorite : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int dash_id { get; set; }
        public int user_id { get; set; }
    }
}
