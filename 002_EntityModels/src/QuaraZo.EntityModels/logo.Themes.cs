using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class logo
    {
        /// <summary>The themes that show this logo.</summary>
        public virtual ICollection<cf_theme> cf_theme { get; set; }

        /// <summary>Whether a theme shows this logo.</summary>
        public bool IsUsedInTheme()
        {
            return cf_theme.Any();
        }
    }

    public partial class file_table
    {
        /// <summary>The file's type: the extension of its name, without the dot (as SQL Server's file tables give it).</summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string file_type
        {
            get { return string.IsNullOrEmpty(file_name) ? null : Path.GetExtension(file_name).TrimStart('.'); }
        }

        /// <summary>Deletes the file with the unique id <paramref name="guid"/> (a logo's image, an uploaded file) and saves.</summary>
        public void removeFileByGuid(IEntityContext appContext, string guid)
        {
            Guid uniqueId = Guid.Parse(guid);
            var files = appContext.GetPersistenceContext().file_table;
            foreach (file_table file in files.Where(f => f.unique_id == uniqueId).ToList())
            {
                files.Remove(file);
            }
            appContext.Commit();
        }
    }
}
