/*
 * Defines the generic repository shape that each repository here builds on; it is restricted to
 * IAggregateRoot types and is disposable, and ids are typed object. It also declares a file
 * repository that stores bytes and returns a Guid.
 */
using System;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IEntityRepository<T> : IDisposable where T:IAggregateRoot
    {
        T Find(object id);
        T FindIncluding(object id, params Expression<Func<T, object>>[] includeProperties);
        T FindIncludingOptimized(object id, params Expression<Func<T, object>>[] includeProperties);
        void InsertOrUpdate(T entity);
        void InsertGraph(T entity);
        void Delete(object id);
    }

    public interface IFileRepository:IEntityRepository<file_table>
    {
        Guid InsertNewFile(string fileName, string type, byte[] fileData, int userId);
    }
}
