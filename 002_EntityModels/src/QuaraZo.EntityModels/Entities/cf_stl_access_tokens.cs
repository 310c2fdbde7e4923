/*
 * Maps a cf_stl_access_tokens row: a string value keyed by a Guid token and tied to one
 * cf_sessions row, which has no key property here.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_stl_access_tokens")]
    public partial class cf_stl_access_tokens : IAggregateRoot
    {
        [Key]
        public Guid token { get; set; }
        public virtual cf_sessions cf_sessions { get; set; }
        public string value { get; set; }
    }
}
