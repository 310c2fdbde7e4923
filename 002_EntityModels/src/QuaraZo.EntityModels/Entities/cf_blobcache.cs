/*
 * Records one cached blob by its string key, with its tenant and creation time; the string key is
 * the primary key, so it must be unique.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_blobcache")]
    public partial class cf_blobcache : IAggregateRoot
    {
        [Key]
        public string unique_key { get; set; }
        public int tenant_id { get; set; }
        public DateTime date_created { get; set; }
    }
}
