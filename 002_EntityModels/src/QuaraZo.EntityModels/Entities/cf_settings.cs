/*
 * Maps a cf_settings row, one string setting under an integer id.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_settings")]
    public partial class cf_settings : IAggregateRoot
    {
        /// <summary>
        /// The application assigns id itself; the database generates none.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int id { get; set; }
        public string setting { get; set; }
    }
}
