namespace QuaraZo.EntityModels
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Linq;

    /// <summary>
    /// A one-off key that lets a page be fetched without a sign-in (e.g. a chart rendered for a download or a
    /// scheduled report) until it expires.
    /// </summary>
    [Table("cf_download_authkey")]
    public partial class cf_download_authkey : IAggregateRoot
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public string authkey { get; set; }
        /// <summary>When the key stops being accepted (UTC).</summary>
        public DateTime expiry_date { get; set; }

        /// <summary>The key when it exists and has not expired yet, else null.</summary>
        public static cf_download_authkey Get(IEntityContext appContext, string authkey)
        {
            if (String.IsNullOrEmpty(authkey))
            {
                return null;
            }
            DateTime now = DateTime.UtcNow;
            return appContext.GetPersistenceContext().cf_download_authkey.FirstOrDefault(k => k.authkey == authkey && k.expiry_date > now);
        }
    }
}
