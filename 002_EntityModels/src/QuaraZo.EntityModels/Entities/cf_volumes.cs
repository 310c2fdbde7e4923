/*
 * Maps a cf_volumes row: a named volume with a description and the cf_business_processes rows
 * linked to it.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_volumes")]
    public partial class cf_volumes : IAggregateRoot
    {
        public cf_volumes()
        {
            // Starts the collection empty so a new volume can take processes before saving.
            this.cf_business_processes = new HashSet<cf_business_processes>();
        }

        [Key]
        public int volume_id { get; set; }
        public virtual ICollection<cf_business_processes> cf_business_processes { get; set; }
        public string description { get; set; }
        public string volume_name { get; set; }
    }
}
