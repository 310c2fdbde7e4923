/*
 * Maps a draft_lockout_data row that holds only a submission_id, which the application supplies
 * since the database generates no key.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("draft_lockout_data")]
    public partial class draft_lockout_data : IAggregateRoot
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int submission_id { get; set; }
    }
}
