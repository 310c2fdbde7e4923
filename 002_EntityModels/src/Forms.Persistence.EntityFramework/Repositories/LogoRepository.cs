using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The images of themes (logos); each keeps its file in the file table under its unique id.
    /// </summary>
    public class LogoRepository : BaseRepository<logo>, ILogoRepository
    {
        public LogoRepository(IEntityContext appContext) : base(appContext)
        {
        }

        /// <summary>Deletes the logo and, through the file repository given, its file.</summary>
        public void Delete(logo logoToDelete, object fileRepo)
        {
            var file = logoToDelete.file_table;
            Set.Remove(logoToDelete);
            if (file != null)
            {
                ((IFileRepository)fileRepo).Delete(file.id);
            }
        }

        IQueryable<logo> ILogoRepository.All()
        {
            return All;
        }

        public bool IsUsedInTheme(int id)
        {
            return Context.cf_theme.Any(t => t.logo_id == id);
        }

        public logo FindByUqid(Guid uqid)
        {
            return All.FirstOrDefault(l => l.unique_id == uqid);
        }
    }
}
