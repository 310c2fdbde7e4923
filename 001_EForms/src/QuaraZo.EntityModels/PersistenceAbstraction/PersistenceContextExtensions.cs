using System.Collections.Generic;
using System.Data.Entity;
using System.Threading.Tasks;

namespace QuaraZo.EntityModels.PersistenceAbstraction
{
    /// <summary>Raw queries over the persistence context, their rows read into a type by column name.</summary>
    public static class PersistenceContextExtensions
    {
        /// <summary>Runs <paramref name="query"/> and returns its rows as <typeparamref name="T"/>.</summary>
        public static Task<List<T>> GetTypedDataFromDBAsync<T>(this FormsEntities db, string query, params object[] parameters)
        {
            return db.Database.SqlQuery<T>(query, parameters).ToListAsync();
        }
    }
}
