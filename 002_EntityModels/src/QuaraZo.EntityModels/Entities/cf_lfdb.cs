namespace QuaraZo.EntityModels
{
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Linq;

    /// <summary>The repository this Forms installation works with (the one the Forms agent signs in to).</summary>
    [Table("cf_lfdb")]
    public partial class cf_lfdb : IAggregateRoot
    {
        /// <summary>The repository's data source id.</summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int lf_datasource { get; set; }
        public string lf_server { get; set; }
        public string lf_repo { get; set; }
        /// <summary>1 to connect over SSL.</summary>
        public short lf_ssl { get; set; }
        /// <summary>The repository account processes save their documents with (save to repository); none when unset.</summary>
        public string savetolf_account { get; set; }
        /// <summary>The repository folder under which each process saves its documents (in a folder of its name).</summary>
        public string root_folder { get; set; }

        /// <summary>The configured repository, or null when none is.</summary>
        public static cf_lfdb GetFirstLfDb(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_lfdb.FirstOrDefault();
        }
    }
}
