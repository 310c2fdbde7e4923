/*
 * Manages logos: lists them all, finds one by Guid, checks whether it is used in a theme, and
 * deletes it with a file repository passed as object.
 */
using System;
using System.Linq;

namespace QuaraZo.EntityModels.Repositories
{
    public interface ILogoRepository :  IEntityRepository<logo>
    {
        void Delete(logo logoToDelete, object fileRepo);
        IQueryable<logo> All();
        bool IsUsedInTheme(int id);
        logo FindByUqid(Guid uqid);
    }
}
